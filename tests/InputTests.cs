using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Copyless.Tests
{
    // The program's own TrayApp with its watcher and engine; the hook events are handed to the
    // watcher as its hook procedures would. Outside WithTextField no app has focus, so Ctrl+C
    // copies nothing and the accessibility fallback reads the selection (the X PRIMARY selection
    // under Mono).
    public class InputTests
    {
        /// <summary>
        /// Short names for the key-down and key-up messages used in every OnKey call.
        /// </summary>
        private const uint Down = Native.WM_KEYDOWN, Up = Native.WM_KEYUP;

        private static void Select(string text)
        {
            // With no -o, xclip reads stdin and takes ownership of the PRIMARY selection with that
            // text.
            var p = Process.Start(new ProcessStartInfo("xclip", "-selection primary") { UseShellExecute = false, RedirectStandardInput = true });
            p.StandardInput.Write(text);
            p.StandardInput.Close();
            p.WaitForExit();
        }

        // Pumps the UI thread, which the engine's clipboard work runs on.
        internal static void Until(Func<bool> done)
        {
            // Fails the test with "never happened" once 30 seconds pass; each turn runs queued UI
            // messages, then sleeps 10 ms.
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "never happened");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static string LogSince(long start)
        {
            // The log lives at Settings.Dir/log.txt; an empty string is returned while there is
            // none.
            var path = Path.Combine(Settings.Dir, "log.txt");
            if (!File.Exists(path)) return "";
            // FileShare.ReadWrite lets the test read the log while the program still has it open
            // for writing.
            using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The offset is clamped to the current length, so a log shorter than start reads
                // as empty.
                f.Seek(Math.Min(start, f.Length), SeekOrigin.Begin);
                return new StreamReader(f).ReadToEnd();
            }
        }

        private static void ShiftRight(InputWatcher w)
        {
            // Left Shift (0xA0) down, Right arrow (0x27) down and up, then Shift up: a keyboard
            // selection that ends when Shift is let go.
            w.OnKey(Down, 0xA0); w.OnKey(Down, 0x27); w.OnKey(Up, 0x27); w.OnKey(Up, 0xA0);
        }

        [Fact]
        public void ShiftSelectionIsCopiedWhenShiftIsLetGo()
        {
            var app = new TrayApp(false);
            try
            {
                Select("five!");
                ShiftRight(app.Watcher);
                // The PRIMARY text must reach the clipboard once Shift comes up.
                Until(() => Clipboard.GetText() == "five!");
            }
            finally { app.Quit(); }
        }

        [Fact]
        public void CtrlAIsCopiedWhenCtrlIsLetGo()
        {
            var app = new TrayApp(false);
            try
            {
                Select("all of it");
                // Left Ctrl (0xA2) held while A (0x41) goes down and up; with Ctrl still held,
                // nothing may be copied yet.
                app.Watcher.OnKey(Down, 0xA2); app.Watcher.OnKey(Down, 0x41); app.Watcher.OnKey(Up, 0x41);
                Assert.NotEqual("all of it", Clipboard.GetText());
                // Letting go of Ctrl is what triggers the copy.
                app.Watcher.OnKey(Up, 0xA2);
                Until(() => Clipboard.GetText() == "all of it");
            }
            finally { app.Quit(); }
        }

        [Fact]
        public void SmartPastePutsTheEarlierTextBackOnlyRightAway()
        {
            var app = new TrayApp(false);
            try
            {
                // Puts an earlier text on the clipboard first, for smart paste to restore.
                Clipboard.SetText("earlier");
                Assert.Equal("earlier", Clipboard.GetText());
                Select("fresh");
                ShiftRight(app.Watcher);
                // Waits until the engine has copied "fresh" and is ready to treat the next Ctrl+V
                // as a request for the earlier text.
                Until(() => app.Engine.PasteArmed);
                Assert.Equal("fresh", Clipboard.GetText());
                // Ctrl+V is held back and sent again once the earlier text is on the clipboard.
                app.Watcher.OnKey(Down, 0xA2);
                // With Ctrl held, V (0x56) returns true, so the paste key is swallowed.
                Assert.True(app.Watcher.OnKey(Down, 0x56));
                // The earlier text must be back on the clipboard before the held-back paste goes
                // out again.
                Until(() => Clipboard.GetText() == "earlier");
                // A second Ctrl+V, like one after typing or a click, pastes as usual.
                Assert.False(app.Watcher.OnKey(Down, 0x56));
            }
            finally { app.Quit(); }
        }

        [Fact]
        public void CtrlAltDragIsTheOcrDragAndHeldBack()
        {
            var app = new TrayApp(false);
            try
            {
                var w = app.Watcher;
                // Ctrl, then left Alt (0xA4); Alt arrives as a system key message, as the hook
                // delivers it.
                w.OnKey(Down, 0xA2); w.OnKey(Native.WM_SYSKEYDOWN, 0xA4);
                // With both keys held, the left-button press is swallowed and starts an OCR drag
                // at the press point.
                Assert.True(w.OnMouse(Native.WM_LBUTTONDOWN, new Native.POINT { X = 10, Y = 20 }, 1000));
                Assert.True(w.OcrDragging);
                w.OnMouse(Native.WM_MOUSEMOVE, new Native.POINT { X = 90, Y = 60 }, 1010);
                // The drag start stays at the press point and the current corner follows the move.
                Assert.Equal(new[] { 10, 20, 90, 60 }, new[] { w.OcrStart.X, w.OcrStart.Y, w.OcrCurrent.X, w.OcrCurrent.Y });
                // The release is swallowed too and ends the drag.
                Assert.True(w.OnMouse(Native.WM_LBUTTONUP, new Native.POINT { X = 90, Y = 60 }, 1020));
                Assert.False(w.OcrDragging);
            }
            finally { app.Quit(); }
        }

        // The running program with the pointer over a text field (the I-beam) that has the focus.
        private static void WithTextField(Action<TrayApp, TextBox> run)
        {
            var app = new TrayApp(false);
            try
            {
                // A borderless 300x60 form at 200,200, so the point 250,220 falls inside its text
                // box.
                using (var f = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new System.Drawing.Rectangle(200, 200, 300, 60) })
                {
                    var field = new TextBox { Text = "words in a field", Multiline = true, Dock = DockStyle.Fill };
                    f.Controls.Add(field);
                    f.Show();
                    Cursor.Position = new System.Drawing.Point(250, 220);
                    // Retries until the box holds focus and the engine sees the I-beam cursor
                    // under the pointer.
                    Until(() => field.Focus() && CopyEngine.IBeam());
                    run(app, field);
                }
            }
            finally { app.Quit(); }
        }

        [Fact]
        public void DoubleClickInATextFieldIsCopied()
        {
            WithTextField((app, field) =>
            {
                // A known clipboard value, so the test can see when the copy replaces it.
                Clipboard.SetText("before");
                field.SelectAll();
                var pt = new Native.POINT { X = 250, Y = 220 };
                // Two clicks at the same point 100 ms apart make a double-click; with the whole
                // field selected, the copy takes its full text.
                app.Watcher.OnMouse(Native.WM_LBUTTONDOWN, pt, 1000); app.Watcher.OnMouse(Native.WM_LBUTTONUP, pt, 1010);
                app.Watcher.OnMouse(Native.WM_LBUTTONDOWN, pt, 1100); app.Watcher.OnMouse(Native.WM_LBUTTONUP, pt, 1110);
                Until(() => Clipboard.GetText() == "words in a field");
            });
        }

        [Fact]
        public void MiddleClickPastesOverTextAndPassesOnElsewhere()
        {
            // The old setting is saved and middle-click paste turned on, then restored in the
            // finally block.
            bool old = Settings.MiddleClickPaste;
            Settings.MiddleClickPaste = true;
            try
            {
                WithTextField((app, field) =>
                {
                    Clipboard.SetText(" pasted");
                    // Over the text field, the middle press is swallowed and the clipboard text is
                    // pasted into the field.
                    Assert.True(app.Watcher.OnMouse(Native.WM_MBUTTONDOWN, new Native.POINT { X = 250, Y = 220 }, 1000));
                    Until(() => field.Text.Contains(" pasted"));
                    // Moving the pointer outside the form must clear the I-beam; after that the
                    // middle press passes on, so OnMouse returns false.
                    Cursor.Position = new System.Drawing.Point(5, 5);
                    Until(() => !CopyEngine.IBeam());
                    Assert.False(app.Watcher.OnMouse(Native.WM_MBUTTONDOWN, new Native.POINT { X = 5, Y = 5 }, 2000));
                });
            }
            finally { Settings.MiddleClickPaste = old; }
        }

        [Fact]
        public void ShortDragNoTextCursorOrPausedCopiesNothing()
        {
            var app = new TrayApp(false);
            // Debug turns on logging. Start is the log's current size, so only this test's lines
            // are read.
            Settings.Debug = true;
            long start = File.Exists(Path.Combine(Settings.Dir, "log.txt")) ? new FileInfo(Path.Combine(Settings.Dir, "log.txt")).Length : 0;
            try
            {
                var w = app.Watcher;
                // A drag of 3 pixels is a click; one of 10 reaches the engine, which finds no
                // text cursor here.
                w.OnMouse(Native.WM_LBUTTONDOWN, new Native.POINT { X = 100, Y = 100 }, 5000);
                // A 3-pixel move between press and release counts as a click and logs nothing
                // about a drag.
                w.OnMouse(Native.WM_LBUTTONUP, new Native.POINT { X = 103, Y = 100 }, 5100);
                w.OnMouse(Native.WM_LBUTTONDOWN, new Native.POINT { X = 100, Y = 300 }, 9000);
                // A 10-pixel move is a drag and reaches the engine.
                w.OnMouse(Native.WM_LBUTTONUP, new Native.POINT { X = 110, Y = 300 }, 9100);
                Until(() => LogSince(start).Contains(": not over text"));
                // Exactly one logged line mentions a drag, so only the second press-and-release
                // counted as one.
                Assert.Equal(1, LogSince(start).Split('\n').Count(l => l.Contains("drag")));
                // While paused, the Shift selection is logged as paused and not copied; the
                // finally block turns copying back on.
                Settings.Enabled = false;
                ShiftRight(w);
                Until(() => LogSince(start).Contains("Shift selection: paused"));
            }
            finally { Settings.Enabled = true; Settings.Debug = false; app.Quit(); }
        }
    }
}
