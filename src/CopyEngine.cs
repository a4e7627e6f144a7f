using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

namespace Copyless
{
    /// <summary>
    /// Does what the input watcher's gestures ask for, one at a time on a thread of its own:
    /// copies the selection, smart paste and middle-click paste.
    /// </summary>
    internal class CopyEngine
    {
        private readonly TrayApp app;
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public InputWatcher Watcher;

        // Set after a copy; a click or a key clears it. While set, Ctrl+V pastes `before`.
        public volatile bool PasteArmed;
        // What the clipboard held before the engine's copy, and the sequence number its own copy
        // left, so a second selection in a row keeps the text copied before the first.
        private string before;
        private uint? ownSeq;

        public CopyEngine(TrayApp app)
        {
            this.app = app;
        }

        public void Start()
        {
            new Thread(delegate()
            {
                foreach (var a in work.GetConsumingEnumerable())
                {
                    try { a(); }
                    catch (Exception e) { Log.Always("engine: " + e.Message); }
                }
            })
            { IsBackground = true }.Start();
        }

        public void Selection(bool mouse, string what) { work.Add(delegate { Copy(mouse, what); }); }

        public void SmartPaste()
        {
            work.Add(delegate
            {
                string text = before;
                app.RunOnUi(delegate { Clipboard.SetDataObject(text, true, 10, 25); });
                ownSeq = Native.GetClipboardSequenceNumber();
                Log.Write("smart paste: earlier clipboard text over the selection");
                CtrlKey(0x56);
            });
        }

        public void MiddlePaste()
        {
            work.Add(delegate
            {
                // A left click where the pointer is puts the caret there.
                Send(new[] { Mouse(Native.MOUSEEVENTF_LEFTDOWN), Mouse(Native.MOUSEEVENTF_LEFTUP) });
                Log.Write("middle-click paste");
                CtrlKey(0x56);
            });
        }

        private void Copy(bool mouse, string what)
        {
            if (!Settings.Enabled) { Log.Write(what + ": paused"); return; }
            IntPtr hwnd = Native.GetForegroundWindow();
            string proc = ProcessName(hwnd);
            what += " in " + proc;
            // Excluded apps are noted too, so the "Don't copy in..." menu can untick them.
            if (proc != null) app.NoteApp(proc);
            if (Settings.IsExcluded(proc)) { Log.Write(what + ": excluded"); return; }

            uint seq = Native.GetClipboardSequenceNumber();
            if (seq != ownSeq) app.RunOnUi(delegate { before = Clipboard.ContainsText() ? Clipboard.GetText() : null; });

            bool copied = false;
            var cls = new StringBuilder(256);
            Native.GetClassName(hwnd, cls, cls.Capacity);
            // Ctrl+C would interrupt the program running in a console.
            if (cls.ToString() != "ConsoleWindowClass")
            {
                // A drag without the text cursor is a window, icon or drawing being moved.
                if (mouse && !Settings.IsForced(proc) && !IBeam()) { Log.Write(what + ": not over text"); return; }
                CtrlKey(0x43);
                for (int i = 0; i < 20 && !copied; i++)
                {
                    Thread.Sleep(20);
                    copied = Native.GetClipboardSequenceNumber() != seq;
                }
            }
            string how = "Ctrl+C";
            if (!copied)
            {
                if (!Settings.UiaFallback) { Log.Write(what + ": Ctrl+C copied nothing"); return; }
                string text = ReadSelection();
                if (string.IsNullOrEmpty(text)) { Log.Write(what + ": no selection"); return; }
                app.RunOnUi(delegate { Clipboard.SetDataObject(text, true, 10, 25); });
                how = "accessibility";
            }
            ownSeq = Native.GetClipboardSequenceNumber();
            PasteArmed = before != null;
            Log.Write(what + ": copied by " + how);
        }

        private static string ReadSelection()
        {
            var el = AutomationElement.FocusedElement;
            object p;
            if (el == null || !el.TryGetCurrentPattern(TextPattern.Pattern, out p)) return null;
            return string.Concat(((TextPattern)p).GetSelection().Select(r => r.GetText(-1)));
        }

        private static string ProcessName(IntPtr hwnd)
        {
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            try { return Process.GetProcessById((int)pid).ProcessName; }
            catch { return null; }
        }

        internal static bool IBeam()
        {
            var ci = new Native.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO)) };
            return Native.GetCursorInfo(ref ci) && (ci.flags & Native.CURSOR_SHOWING) != 0
                && ci.hCursor == Native.LoadCursor(IntPtr.Zero, (IntPtr)Native.IDC_IBEAM);
        }

        // Ctrl+key. A Shift still held (Shift+click) is let go first, as Ctrl+Shift+C means
        // something else in many apps; a Ctrl the user holds is used as it is.
        private void CtrlKey(ushort vk)
        {
            var keys = new List<Native.INPUT>();
            if (Watcher.Held(0x10)) keys.Add(Key(0x10, true));
            bool ctrl = !Watcher.Held(0x11);
            if (ctrl) keys.Add(Key(0x11, false));
            keys.Add(Key(vk, false));
            keys.Add(Key(vk, true));
            if (ctrl) keys.Add(Key(0x11, true));
            Send(keys.ToArray());
        }

        private static Native.INPUT Key(ushort vk, bool up)
        {
            var i = new Native.INPUT { type = Native.INPUT_KEYBOARD };
            i.u.ki.wVk = vk;
            i.u.ki.dwFlags = up ? Native.KEYEVENTF_KEYUP : 0;
            return i;
        }

        private static Native.INPUT Mouse(uint flags)
        {
            var i = new Native.INPUT { type = Native.INPUT_MOUSE };
            i.u.mi.dwFlags = flags;
            return i;
        }

        private static void Send(Native.INPUT[] inputs)
        {
            Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Native.INPUT)));
        }
    }
}
