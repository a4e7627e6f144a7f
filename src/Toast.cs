using System;
using System.Drawing;
using System.Windows.Forms;

namespace Copyless
{
    // A small topmost note by the tray corner that never takes focus and hides itself.
    internal class Toast : Form
    {
        private readonly Timer timer = new Timer();
        private string title = "", text = "";
        private bool warn;

        public Toast()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = Color.FromArgb(40, 40, 40);
            ForeColor = Color.White;
            timer.Tick += delegate { timer.Stop(); Hide(); };
        }

        // The note must not pull focus from the window the user is typing in.
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
            get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x80 | 0x8; return cp; }
        }

        // A newer note replaces the one showing and restarts its time.
        public void Pop(string title, string text, bool warn)
        {
            this.title = title; this.text = text; this.warn = warn;
            using (var bold = new Font(Font, FontStyle.Bold))
            {
                var t = TextRenderer.MeasureText(title, bold);
                var b = TextRenderer.MeasureText(text, Font);
                Size = new Size(Math.Max(t.Width, b.Width) + 28, t.Height + b.Height + 20);
            }
            // The tray sits on the side where the working area stops short of the screen.
            var screen = Screen.PrimaryScreen;
            var wa = screen.WorkingArea;
            Location = new Point(wa.Left > screen.Bounds.Left ? wa.Left + 8 : wa.Right - Width - 8,
                wa.Top > screen.Bounds.Top ? wa.Top + 8 : wa.Bottom - Height - 8);
            Invalidate();
            Show();
            timer.Stop();
            timer.Interval = warn ? 4000 : 2500;
            timer.Start();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A coloured bar on the left: orange for a warning, blue otherwise.
            using (var bar = new SolidBrush(warn ? Color.FromArgb(230, 140, 0) : Color.FromArgb(0, 120, 215)))
                e.Graphics.FillRectangle(bar, 0, 0, 6, Height);
            using (var bold = new Font(Font, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, title, bold, new Point(16, 8), ForeColor);
                TextRenderer.DrawText(e.Graphics, text, Font, new Point(16, 10 + TextRenderer.MeasureText(title, bold).Height), Color.Gainsboro);
            }
        }
    }
}
