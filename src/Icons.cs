using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Copyless
{
    // The icon is drawn in code: a rounded square holding a "C", blue when on, grey when paused.
    internal static class Icons
    {
        public static Icon Tray(bool on)
        {
            int s = SystemInformation.SmallIconSize.Width;
            return new Icon(new MemoryStream(Ico(new[] { s }, on, LightTaskbar())), s, s);
        }

        public static void WriteIco(string path)
        {
            File.WriteAllBytes(path, Ico(new[] { 16, 24, 32, 48, 256 }, true, false));
        }

        // The taskbar is light only when the theme says so; dark is the Windows default.
        private static bool LightTaskbar()
        {
            using (var k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
                return k != null && k.GetValue("SystemUsesLightTheme") is int v && v == 1;
        }

        private static Bitmap Draw(int s, bool on, bool light)
        {
            // The blue square with a white C reads on both taskbars; the paused grey is darker on a
            // light taskbar and lighter on a dark one.
            Color back = on ? Color.FromArgb(0, 120, 215) : light ? Color.FromArgb(110, 110, 110) : Color.FromArgb(170, 170, 170);
            Color fore = on || light ? Color.White : Color.FromArgb(40, 40, 40);
            var bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            using (var pen = new Pen(fore, Math.Max(2f, s / 7f)))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float r = s / 4f, e = s - 1;
                path.AddArc(0, 0, r, r, 180, 90);
                path.AddArc(e - r, 0, r, r, 270, 90);
                path.AddArc(e - r, e - r, r, r, 0, 90);
                path.AddArc(0, e - r, r, r, 90, 90);
                path.CloseFigure();
                using (var b = new SolidBrush(back)) g.FillPath(b, path);
                float m = s * 0.26f;
                g.DrawArc(pen, m, m, s - 2 * m, s - 2 * m, 45, 270);
            }
            return bmp;
        }

        // An .ico with one 32-bit DIB image per size (alpha in the pixels, an empty AND mask).
        private static byte[] Ico(int[] sizes, bool on, bool light)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
            var images = new byte[sizes.Length][];
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++)
            {
                int s = sizes[i];
                images[i] = Dib(s, on, light);
                // 256 is written as 0 in the one-byte width and height.
                w.Write((byte)(s & 255)); w.Write((byte)(s & 255)); w.Write((short)0);
                w.Write((short)1); w.Write((short)32); w.Write(images[i].Length); w.Write(offset);
                offset += images[i].Length;
            }
            foreach (var img in images) w.Write(img);
            return ms.ToArray();
        }

        private static byte[] Dib(int s, bool on, bool light)
        {
            int mask = ((s + 31) / 32) * 4 * s;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // BITMAPINFOHEADER; the height counts the colour rows and the mask rows.
            w.Write(40); w.Write(s); w.Write(2 * s); w.Write((short)1); w.Write((short)32);
            w.Write(0); w.Write(s * s * 4 + mask); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            using (var bmp = Draw(s, on, light))
            {
                var data = bmp.LockBits(new Rectangle(0, 0, s, s), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                var px = new byte[s * 4];
                // DIB rows go bottom-up.
                for (int y = s - 1; y >= 0; y--)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, 0, px.Length);
                    w.Write(px);
                }
                bmp.UnlockBits(data);
            }
            w.Write(new byte[mask]);
            return ms.ToArray();
        }
    }
}
