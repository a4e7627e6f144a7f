using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Copyless {
    /// <summary>
    /// In-process OCR through the Windows.Media.Ocr WinRT API. The image size is capped by the
    /// API, so captures are scaled to fit before recognition.
    /// </summary>
    internal static class Ocr {
        public static string[] Languages() {
            try {
                return OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToArray();
            } catch {
                // Any failure while listing languages counts as no languages, and RecognizeBest
                // then yields an empty outcome.
                return new string[0];
            }
        }

        // Engines are cached per language tag; a tag whose engine cannot be created caches null.
        private static readonly Dictionary<string, OcrEngine> engines = new Dictionary<string, OcrEngine>();

        private static OcrEngine Engine(string tag) {
            OcrEngine e;
            if(engines.TryGetValue(tag, out e)) return e;
            try {
                e = OcrEngine.TryCreateFromLanguage(new Language(tag));
            } catch {
                e = null;
            }
            // Failures are stored as null so a missing language is not retried on every call.
            engines[tag] = e;
            return e;
        }

        /// <summary>
        /// Reads a bitmap and returns its text in reading order (lines joined with CRLF).
        /// Picks the language pass that suits the text best.
        /// </summary>
        public static async Task<OcrOutcome> Recognize(Bitmap source) {
            var best = new OcrOutcome();
            using(var big = Prepare(source, false)) {
                best = await RecognizeBest(big);
                // Two letters or digits are enough to accept the normal pass, so the inverted pass
                // only runs when the first one finds almost nothing.
                if(Letters(best.Text) >= 2) return best;
            }
            // Too little text - the inverted pass catches light text on a dark background,
            // which the recognizer otherwise reads as blank.
            using(var inverted = Prepare(source, true)) {
                var r = await RecognizeBest(inverted);
                // Only a strictly larger count replaces the first result, so a tie keeps the
                // non-inverted reading.
                if(Letters(r.Text) > Letters(best.Text)) best = r;
            }
            return best;
        }

        private static async Task<OcrOutcome> RecognizeBest(Bitmap bmp) {
            using(var sb = await ToSoftwareBitmap(bmp)) {
                var tags = new List<string>();
                string setting = Settings.OcrLanguage;
                // A pinned setting is used only when its engine can be created; otherwise every
                // installed language is tried.
                if(!string.IsNullOrEmpty(setting) && !setting.Equals("auto", StringComparison.OrdinalIgnoreCase)
                   && Engine(setting) != null) {
                    // A chosen recognizer is pinned, so an English UI does not pull Japanese ahead
                    // on the strength of a handful of glyphs.
                    tags.Add(setting);
                } else {
                    tags.AddRange(Languages());
                }
                var results = new List<OcrOutcome>();
                foreach(var tag in tags) {
                    var eng = Engine(tag);
                    if(eng == null) continue;
                    try {
                        var r = await Await(eng.RecognizeAsync(sb));
                        string txt = string.Join("\r\n", r.Lines.Select(l => l.Text));
                        results.Add(new OcrOutcome { Text = txt.Trim(), Language = tag });
                    } catch {
                        // Try the next one.
                    }
                }
                // An empty outcome comes back when no tag has an engine or every recognition
                // threw.
                if(results.Count == 0) return new OcrOutcome();
                if(results.Count == 1) return results[0];
                // A recognizer returns fluent output infected with Latin letters for CJK text,
                // so letter count alone hands the capture to English - pick the pass whose own
                // language the text is written in.
                OcrOutcome foreignPass = null;
                foreach(var x in results) {
                    // A pass counts as foreign only when over 60% of its letters lie beyond
                    // U+024F, the end of Latin Extended-B.
                    if(NonLatinShare(x.Text) <= 0.6) continue;
                    if(foreignPass == null || Letters(x.Text) > Letters(foreignPass.Text)) foreignPass = x;
                }
                if(foreignPass != null) return foreignPass;
                // Passes with no letters sort last at 2.0, behind any real share, which ranges
                // from 0 to 1; among the rest, the lowest non-Latin share wins, and then the most
                // letters.
                return results.OrderBy(r => Letters(r.Text) == 0 ? 2.0 : NonLatinShare(r.Text))
                              .ThenByDescending(r => Letters(r.Text))
                              .First();
            }
        }

        private static int Letters(string s) { return s.Count(char.IsLetterOrDigit); }

        private static double NonLatinShare(string s) {
            int letters = 0, beyond = 0;
            foreach(char c in s) {
                if(!char.IsLetter(c)) continue;
                letters++;
                // U+024F is the last Latin Extended-B character, so anything above it is counted
                // as non-Latin.
                if(c > '\u024f') beyond++;
            }
            // A string with no letters scores 0, never a division by zero.
            return letters == 0 ? 0.0 : (double)beyond / letters;
        }

        /// <summary>
        /// Upscales small captures (little text is the main reason a screen grab reads badly) and
        /// optionally inverts.
        /// </summary>
        private static Bitmap Prepare(Bitmap src, bool invert) {
            int cap = (int)Math.Min(OcrEngine.MaxImageDimension, 8000u);
            // Smaller captures get a larger factor: 40 px tall becomes 160, 150 becomes 450, 500
            // becomes 1000, and 600 or taller stays at 1.
            float scale = src.Height < 60 ? 4f : src.Height < 200 ? 3f : src.Height < 600 ? 2f : 1f;
            // The factor is then cut so the longer side fits the cap; an 800x5000 source with a
            // cap of 8000 gives at most 1.6.
            scale = Math.Min(scale, (float)cap / Math.Max(src.Width, src.Height));
            int w = Math.Max(1, (int)(src.Width * scale)), h = Math.Max(1, (int)(src.Height * scale));
            var dst = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using(var g = Graphics.FromImage(dst)) {
                // Bicubic keeps the glyph shapes smooth when upscaling.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                using(var ia = new ImageAttributes()) {
                    // TileFlipXY avoids the dark halo that edge sampling leaves around the capture.
                    ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    // Each channel becomes 1 - c, so white turns black and black turns white,
                    // while alpha stays as it is.
                    if(invert) ia.SetColorMatrix(new ColorMatrix(new[] {
                        new[] { -1f, 0, 0, 0, 0 }, new[] { 0, -1f, 0, 0, 0 }, new[] { 0, 0, -1f, 0, 0 },
                        new[] { 0, 0, 0, 1f, 0 }, new[] { 1f, 1f, 1f, 0, 1f }
                    }));
                    g.DrawImage(src, new Rectangle(0, 0, w, h), 0, 0, src.Width, src.Height,
                                GraphicsUnit.Pixel, ia);
                }
            }
            return dst;
        }

        private static async Task<SoftwareBitmap> ToSoftwareBitmap(Bitmap bmp) {
            byte[] bytes;
            using(var ms = new MemoryStream()) {
                // The GDI+ bitmap is sent through BMP bytes so the WinRT decoder can read it;
                // Bgra8 premultiplied is the format requested for the recognizer.
                bmp.Save(ms, ImageFormat.Bmp);
                bytes = ms.ToArray();
            }
            using(var stream = new InMemoryRandomAccessStream()) {
                var writer = new DataWriter(stream.GetOutputStreamAt(0));
                writer.WriteBytes(bytes);
                await Await(writer.StoreAsync());
                // The stream is detached before the writer goes away, so the decoder can still read it
                // after rewinding.
                writer.DetachStream();
                stream.Seek(0);
                var decoder = await Await(BitmapDecoder.CreateAsync(stream));
                return await Await(decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied));
            }
        }

        // Bridges a WinRT async operation to a Task.
        private static Task<T> Await<T>(Windows.Foundation.IAsyncOperation<T> op) {
            var tcs = new TaskCompletionSource<T>();
            op.Completed = (o, status) => {
                try {
                    // TrySet calls are used so a second completion callback cannot throw.
                    if(status == Windows.Foundation.AsyncStatus.Completed) tcs.TrySetResult(o.GetResults());
                    else if(status == Windows.Foundation.AsyncStatus.Error)
                        tcs.TrySetException(o.ErrorCode ?? new Exception("WinRT operation failed"));
                    else tcs.TrySetCanceled();
                } catch(Exception ex) {
                    tcs.TrySetException(ex);
                }
            };
            return tcs.Task;
        }

        /// <summary>Captures a screen rectangle exactly as the raster has it.</summary>
        public static Bitmap CaptureScreen(Rectangle r) {
            // Width and height must be positive, or the Bitmap constructor throws.
            var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
            using(var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, CopyPixelOperation.SourceCopy);
            return bmp;
        }

        /// <summary>
        /// True when a bitmap, sampled on a coarse grid, is a single colour - such frames must not
        /// be handed to OCR, which reads them back as meaningless letters.
        /// </summary>
        public static bool LooksBlank(Bitmap b) {
            var first = b.GetPixel(0, 0);
            // A stride of one 24th of each side samples about a 24x24 grid, but at least every
            // pixel on images smaller than 24.
            int sw = Math.Max(1, b.Width / 24), sh = Math.Max(1, b.Height / 24);
            for(int y = 0; y < b.Height; y += sh)
                for(int x = 0; x < b.Width; x += sw)
                    if(b.GetPixel(x, y).ToArgb() != first.ToArgb()) return false;
            return true;
        }
    }
}
