using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Copyless
{
    /// <summary>
    /// Low-level mouse and keyboard hooks on a thread of their own. The hook procedures only
    /// read the event and hand gestures to the engine, so they return at once.
    /// </summary>
    internal class InputWatcher
    {
        private readonly CopyEngine engine;
        private readonly TrayApp app;
        // Kept in fields so the collector never frees delegates that native code calls.
        private readonly Native.HookProc mouseProc, keyProc;
        private IntPtr mouseHook, keyHook;
        private uint threadId;

        // Keys held down now.
        private readonly bool[] down = new bool[256];
        private bool keySelection, selectAll, shiftClick, middle;
        private Native.POINT downAt;
        private uint downTime;
        private int clicks;

        public volatile bool OcrDragging;
        public Native.POINT OcrStart, OcrCurrent;

        public InputWatcher(CopyEngine engine, TrayApp app)
        {
            this.engine = engine;
            this.app = app;
            mouseProc = MouseProc;
            keyProc = KeyProc;
        }

        public void Start()
        {
            new Thread(delegate()
            {
                threadId = Native.GetCurrentThreadId();
                var mod = Native.GetModuleHandle(null);
                mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, mod, 0);
                keyHook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, keyProc, mod, 0);
                // The hooks are called from inside GetMessage.
                Native.MSG msg;
                while (Native.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { }
                Native.UnhookWindowsHookEx(mouseHook);
                Native.UnhookWindowsHookEx(keyHook);
            })
            { IsBackground = true, Priority = ThreadPriority.Highest }.Start();
        }

        public void Stop()
        {
            Native.PostThreadMessage(threadId, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        }

        internal bool Held(int vk) { return down[vk]; }

        private IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var h = (Native.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.MSLLHOOKSTRUCT));
                if ((h.flags & Native.LLMHF_INJECTED) == 0 && OnMouse((uint)wParam, h.pt, h.time)) return (IntPtr)1;
            }
            return Native.CallNextHookEx(mouseHook, nCode, wParam, lParam);
        }

        private IntPtr KeyProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                var h = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                if (OnKey((uint)wParam, h.vkCode, (h.flags & Native.LLKHF_INJECTED) != 0)) return (IntPtr)1;
            }
            return Native.CallNextHookEx(keyHook, nCode, wParam, lParam);
        }

        // True holds the event back from the apps.
        internal bool OnMouse(uint msg, Native.POINT pt, uint time)
        {
            switch (msg)
            {
                case Native.WM_MOUSEMOVE:
                    if (OcrDragging) OcrCurrent = pt;
                    return false;
                case Native.WM_LBUTTONDOWN:
                    keySelection = selectAll = engine.PasteArmed = false;
                    var mods = Settings.ParseModifiers(Settings.OcrDragModifiers);
                    if (mods != null && mods.All(Held))
                    {
                        OcrStart = OcrCurrent = pt;
                        OcrDragging = true;
                        app.BeginOcrDrag();
                        return true;
                    }
                    // The system's double-click rule: within its time, inside a box around the last click.
                    var box = SystemInformation.DoubleClickSize;
                    bool again = time - downTime <= (uint)SystemInformation.DoubleClickTime
                        && Math.Abs(pt.X - downAt.X) <= box.Width / 2 && Math.Abs(pt.Y - downAt.Y) <= box.Height / 2;
                    clicks = again ? clicks + 1 : 1;
                    downAt = pt;
                    downTime = time;
                    shiftClick = down[0x10];
                    return false;
                case Native.WM_LBUTTONUP:
                    if (OcrDragging)
                    {
                        OcrDragging = false;
                        app.EndOcrDrag(OcrStart, pt);
                        return true;
                    }
                    int min = Settings.MinDragPixels;
                    if (Math.Abs(pt.X - downAt.X) >= min || Math.Abs(pt.Y - downAt.Y) >= min) engine.Selection(true, "drag");
                    else if (clicks == 2) engine.Selection(true, "double-click");
                    else if (clicks > 2) engine.Selection(true, "triple-click");
                    else if (shiftClick) engine.Selection(true, "shift+click");
                    return false;
                case Native.WM_MBUTTONDOWN:
                    engine.PasteArmed = false;
                    middle = Settings.MiddleClickPaste && Settings.Enabled && CopyEngine.IBeam();
                    if (middle) engine.MiddlePaste();
                    return middle;
                case Native.WM_MBUTTONUP:
                    return middle;
                case Native.WM_RBUTTONDOWN:
                    engine.PasteArmed = false;
                    return false;
            }
            return false;
        }

        internal bool OnKey(uint msg, uint vkCode, bool injected = false)
        {
            // Left and right Shift, Ctrl, Alt and Win count as the plain key.
            int vk = vkCode >= 0xA0 && vkCode <= 0xA5 ? 0x10 + (int)(vkCode - 0xA0) / 2 : vkCode == 0x5C ? 0x5B : (int)(vkCode & 0xFF);
            bool press = msg == Native.WM_KEYDOWN || msg == Native.WM_SYSKEYDOWN;
            down[vk] = press;
            // Injected keys only count for what is held: the engine lets go of a held Shift
            // before its Ctrl+C, and then no second release may come.
            if (injected) return false;
            if (!press)
            {
                if (vk == 0x10 && keySelection && Settings.KeyboardSelection) engine.Selection(false, "Shift selection");
                if (vk == 0x11 && selectAll && Settings.SelectAll) engine.Selection(false, "Ctrl+A");
                if (vk == 0x10) keySelection = false;
                if (vk == 0x11) selectAll = false;
                return false;
            }
            if (vk == 0x10 || vk == 0x11 || vk == 0x12 || vk == 0x5B) return false;

            // Any other key is typing: the selection is no longer fresh.
            bool smart = vk == 0x56 && down[0x11] && engine.PasteArmed && Settings.SmartPaste && Settings.Enabled;
            engine.PasteArmed = false;
            // Page Up/Down, End, Home and the arrows are 0x21..0x28.
            keySelection = vk >= 0x21 && vk <= 0x28 && down[0x10];
            selectAll = vk == 0x41 && down[0x11];
            if (smart) engine.SmartPaste();
            return smart;
        }
    }
}
