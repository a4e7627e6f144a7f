using System;
using System.Drawing;
using System.Windows.Forms;

namespace Copyless
{
    /// <summary>
    /// Covers the screen with a frozen screenshot; the box drawn with the left button is cropped
    /// and handed on. Escape or a right click closes it without a crop.
    /// </summary>
    internal class SnipForm : Form
    {
        private readonly Bitmap shot;
        private readonly Action<Bitmap, Rectangle> done;
        private Point start;
        private Rectangle box;
        private bool drawing;

        // shot is a capture of area and belongs to the form from now on.
        public SnipForm(Bitmap shot, Rectangle area, Action<Bitmap, Rectangle> done)
        {
            this.shot = shot;
            this.done = done;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = area;
            TopMost = true;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.DrawImageUnscaled(shot, 0, 0);
            if (drawing)
                using (var pen = new Pen(Color.DeepSkyBlue, 2)) e.Graphics.DrawRectangle(pen, box);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            start = e.Location;
            box = new Rectangle(start, Size.Empty);
            drawing = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!drawing) return;
            // Both corner pixels belong to the box, as in the live drag.
            box = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y),
                Math.Max(start.X, e.X) + 1, Math.Max(start.Y, e.Y) + 1);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Closed on the button's release: Mono keeps routing the mouse to a form closed
            // while the button is down.
            if (e.Button == MouseButtons.Right) { Close(); return; }
            if (!drawing || e.Button != MouseButtons.Left) return;
            OnMouseMove(e);
            drawing = false;
            Invalidate();
            // Too small to read, as the live drag's 6-pixel minimum: the user draws again.
            if (box.Width < 6 || box.Height < 6) return;
            var crop = shot.Clone(box, shot.PixelFormat);
            var rect = new Rectangle(box.X + Left, box.Y + Top, box.Width, box.Height);
            Close();
            done(crop, rect);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            shot.Dispose();
        }
    }
}
