using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Copyless.Tests
{
    public class OcrTests
    {
        private static Bitmap TextImage(string text)
        {
            // 520x70, the size of the shown window, with the text drawn at 10,15 in a 24-point
            // sans-serif font.
            var b = new Bitmap(520, 70);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                g.DrawString(text, new Font(FontFamily.GenericSansSerif, 24), Brushes.Black, 10, 15);
            }
            return b;
        }

        // Program.Main as the command line runs it, on a thread without a synchronization context.
        private static string OcrFile(string text)
        {
            // Two temp files: the first receives the rendered image, the second the program's
            // output.
            string png = Path.GetTempFileName(), txt = Path.GetTempFileName();
            TextImage(text).Save(png);
            // Main is non-public, so it is found and invoked by reflection.
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // Task.Run puts Main on a pool thread; Result waits for it and yields the boxed exit
            // code, which must be 0.
            Assert.Equal(0, Task.Run(() => main.Invoke(null, new object[] { new[] { "--ocr", png, txt } })).Result);
            // The output is the language tag, a newline, then the recognized text, as the two
            // tests below expect.
            return File.ReadAllText(txt);
        }

        private static void Mouse(Form f, string what, MouseButtons b, int x, int y)
        {
            // Calls a protected mouse handler such as OnMouseDown by name, simulating one left or
            // right button event at x,y without real input.
            typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(f, new object[] { new MouseEventArgs(b, 1, x, y, 0) });
        }

        // The running program with a window showing a line of text at 50,600; the test's box
        // runs from 45,595 to 574,674. Ends with that text on the clipboard.
        private static void WithApp(Action<TrayApp> drawBox)
        {
            // Installs a Windows Forms context on the test thread, so work posted to it runs when
            // Until pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var shown = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(50, 600, 520, 70), BackgroundImage = TextImage("Grab this text please") })
            {
                shown.Show();
                var app = new TrayApp(false);
                try
                {
                    Clipboard.SetText("before");
                    // OCR would read nothing until the window is actually painted, so the test
                    // waits for a non-blank capture of its bounds.
                    InputTests.Until(() => !Ocr.LooksBlank(Ocr.CaptureScreen(shown.Bounds)));
                    drawBox(app);
                    InputTests.Until(() => Clipboard.GetText() != "before");
                    Assert.Equal("Grab this text please", Clipboard.GetText());
                }
                finally { app.Quit(); }
            }
        }

        [Fact]
        public void OcrModeWritesTagAndText()
        {
            // The expected output is the tag "en", then the text.
            Assert.Equal("en\nHello brave new world", OcrFile("Hello brave new world"));
        }

        [Fact]
        public void OcrModeWritesEmptyTextForBlankImage()
        {
            // A blank image still gives the tag, followed by empty text.
            Assert.Equal("en\n", OcrFile(""));
        }

        [Fact]
        public void SnipCopiesTheBoxText()
        {
            WithApp(app =>
            {
                // StartSnip opens the snip form, which is looked up among the open forms.
                app.StartSnip();
                var snip = Application.OpenForms.OfType<SnipForm>().Single();
                Mouse(snip, "OnMouseDown", MouseButtons.Left, 45, 595);
                Mouse(snip, "OnMouseUp", MouseButtons.Left, 574, 674);
                // After a full-size box the snip form hides itself.
                Assert.False(snip.Visible);
            });
        }

        [Fact]
        public void LiveDragShowsTheBoxAndCopiesItsText()
        {
            // The query is evaluated anew at each use, so every check sees the forms open at that
            // moment.
            var box = Application.OpenForms.OfType<OcrBox>();
            WithApp(app =>
            {
                var w = app.Watcher;
                // Sets the watcher's drag state as the mouse hook would, then starts the live box.
                w.OcrStart = new Native.POINT { X = 45, Y = 595 };
                w.OcrCurrent = new Native.POINT { X = 574, Y = 674 };
                w.OcrDragging = true;
                app.BeginOcrDrag();
                // The box's width 530 is 574 − 45 + 1.
                InputTests.Until(() => box.Any(b => b.Visible && b.Bounds == new Rectangle(45, 595, 530, 2)));
                w.OcrDragging = false;
                // Ending the drag with its two corners runs recognition of the boxed screen area.
                app.EndOcrDrag(w.OcrStart, w.OcrCurrent);
            });
            // Once the drag has ended, no box may stay visible.
            Assert.DoesNotContain(box, b => b.Visible);
        }

        [Fact]
        public void SnipIgnoresATinyBoxAndRightClickClosesIt()
        {
            int crops = 0;
            // A snip over a blank image whose callback only counts the crops it receives.
            var snip = new SnipForm(TextImage(""), new Rectangle(0, 0, 520, 70), (c, r) => crops++);
            snip.Show();
            Mouse(snip, "OnMouseDown", MouseButtons.Left, 10, 10);
            // A 4x30 box is ignored and leaves the form open.
            Mouse(snip, "OnMouseUp", MouseButtons.Left, 14, 40);
            Assert.True(snip.Visible);
            // A right-button release closes the form without any crop.
            Mouse(snip, "OnMouseUp", MouseButtons.Right, 10, 10);
            Assert.False(snip.Visible);
            Assert.Equal(0, crops);
        }

        // A pinned tag is used through its tesseract code; one not installed falls back to all.
        [Fact]
        public void PinnedLanguageIsUsedOnlyWhenInstalled()
        {
            // The pinned language is saved and restored in the finally block.
            var was = Settings.OcrLanguage;
            try
            {
                Settings.OcrLanguage = "en-US";
                // en-US maps to tesseract's eng, so the result reports the pinned tag unchanged.
                Assert.Equal("en-US", Task.Run(() => Ocr.Recognize(TextImage("Hello"))).Result.Language);
                Settings.OcrLanguage = "de";
                // The assertion expects German data to be absent; recognition then falls back and
                // the English text reports en.
                Assert.Equal("en", Task.Run(() => Ocr.Recognize(TextImage("Hello"))).Result.Language);
            }
            finally { Settings.OcrLanguage = was; }
        }
    }
}
