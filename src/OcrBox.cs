using System;
using System.Drawing;
using System.Windows.Forms;

namespace Copyless
{
    /// <summary>
    /// The frame shown around the box of a live OCR drag. It never takes the focus or the mouse.
    /// </summary>
    internal class OcrBox : Form
    {
        private const int Border = 2;

        // The box itself is the top edge; these are the left, right and bottom edges. Separate
        // strips leave the inside uncovered, also where a window region only clips the painting
        // (Mono).
        private readonly OcrBox[] edges;

        public OcrBox() : this(3) { }

        private OcrBox(int more)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.DeepSkyBlue;
            edges = new OcrBox[more];
            for (int i = 0; i < more; i++) edges[i] = new OcrBox(0);
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE: clicks
                // fall through to the window below and it stays out of Alt+Tab.
                var cp = base.CreateParams;
                cp.ExStyle |= 0x8 | 0x80 | 0x20 | 0x08000000;
                return cp;
            }
        }

        public void ShowAt(Rectangle r)
        {
            Place(this, r.X, r.Y, r.Width, Border);
            Place(edges[0], r.X, r.Y, Border, r.Height);
            Place(edges[1], r.Right - Border, r.Y, Border, r.Height);
            Place(edges[2], r.X, r.Bottom - Border, r.Width, Border);
        }

        private static void Place(Form f, int x, int y, int w, int h)
        {
            f.Bounds = new Rectangle(x, y, w, h);
            if (!f.Visible) f.Show();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Hiding the box hides its edges.
            if (!Visible) foreach (var f in edges) f.Hide();
        }
    }
}
