/*
 * Runs the program's tray side on the UI thread. It owns a NotifyIcon whose menu is rebuilt from
 * Settings each time it opens, two global hotkeys delivered through a hidden message window, OCR
 * capture by modifier-drag or by a frozen-screen snip, and release checks. Work from other threads
 * reaches the UI through PostToUi or RunOnUi, which marshal onto a Control whose handle is forced
 * in the constructor; those threads are the input watcher, thread-pool waits on named events, the
 * update timer and the update workers. The constructor creates the icons, tray and hotkey window
 * before the engine and watcher start, and the signal listeners come last. The updating flag is
 * shared by the timed check, the menu check and the installer thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Copyless
{
    /// <summary>
    /// The tray icon, menu, hotkeys and signals from a second instance.
    /// </summary>
    internal class TrayApp : ApplicationContext
    {
        /// <summary>
        /// Marshalling target only. Its handle is created on the constructing thread, so Invoke and
        /// BeginInvoke run delegates on that thread's message loop.
        /// </summary>
        private readonly Control ui;
        private readonly NotifyIcon tray;
        private readonly ContextMenuStrip menu;
        /// <summary>
        /// Most-recent-first process names, at most 10. Written under its own lock by NoteApp and
        /// copied under the same lock by BuildMenu.
        /// </summary>
        private readonly List<string> recentApps = new List<string>();
        private readonly HotkeyWindow hotkeys;
        private readonly Toast toast;
        private readonly OcrBox ocrBox;
        private readonly Timer ocrTimer;
        /// <summary>
        /// Replaced together by LoadIcons. The previous pair is disposed only after the tray points
        /// at the new one.
        /// </summary>
        private Icon iconOn, iconOff;

        public readonly CopyEngine Engine;
        public readonly InputWatcher Watcher;

        /// <summary>
        /// Last "toggle|ocr" hotkey pair that was attempted. It lets RegisterHotkeys skip unchanged
        /// specs.
        /// </summary>
        private string registered = "";
        private Font bold;
        /// <summary>
        /// Set while a SnipForm is open or being created, so a second hotkey press doesn't stack
        /// overlays.
        /// </summary>
        private bool snipping;

        public TrayApp(bool firstRun)
        {
            // Reading Handle forces the window handle into existence now. Without it, BeginInvoke
            // from another thread would throw and InvokeRequired would report false.
            ui = new Control(); ui.CreateControl(); _ = ui.Handle;

            // Runs before the tray exists, so LoadIcons only fills the fields here. UpdateTray
            // applies them later.
            LoadIcons();
            // The handler only posts, so the icons are swapped on the UI thread whatever thread
            // raises the event.
            SystemEvents.UserPreferenceChanged += delegate
            {
                PostToUi(delegate { LoadIcons(); UpdateTray(); });
            };

            toast = new Toast();
            ocrBox = new OcrBox();
            // Polls the watcher about every 15 ms, roughly 66 redraws a second, only while a drag
            // is in progress.
            ocrTimer = new Timer { Interval = 15 };
            ocrTimer.Tick += delegate { UpdateOcrBox(); };

            menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
            // A ContextMenuStrip with no items cancels its own opening. The menu starts empty and
            // is filled by BuildMenu, so Cancel is forced back to false.
            menu.Opening += delegate(object s, System.ComponentModel.CancelEventArgs ev) { BuildMenu(); ev.Cancel = false; };
            tray = new NotifyIcon
            {
                ContextMenuStrip = menu,
                Visible = true,
            };
            // Only the left button toggles. The right button is left to the ContextMenuStrip.
            tray.MouseUp += delegate(object s, MouseEventArgs ev) { if (ev.Button == MouseButtons.Left) Toggle(); };
            UpdateTray();

            // Must exist before RegisterHotkeys, which registers against its handle.
            hotkeys = new HotkeyWindow(this);
            RegisterHotkeys();

            // The engine and the watcher reference each other, so the back-link is set before
            // either Start call.
            Engine = new CopyEngine(this);
            Watcher = new InputWatcher(Engine, this);
            Engine.Watcher = Watcher;
            Watcher.Start();
            Engine.Start();

            ListenForSignals();

            // A first run shows the intro balloon. Otherwise the update balloon appears only when
            // a version was stored before and it differs from the running one, so an empty
            // LastVersion never triggers it.
            if (firstRun)
            {
                tray.ShowBalloonTip(6000, "Copyless is on", "Select text anywhere and it's copied. " + Settings.OcrDragModifiers + "+drag (or " + Settings.OcrHotkey + ") grabs text from games and images. Click this icon to pause.", ToolTipIcon.Info);
            }
            else if (Settings.LastVersion.Length > 0 && Settings.LastVersion != Updater.CurrentText)
            {
                tray.ShowBalloonTip(4000, "Copyless updated", "Now running version " + Updater.CurrentText + ".", ToolTipIcon.Info);
            }
            // Storing the current version makes the "updated" balloon appear once per version.
            if (Settings.LastVersion != Updater.CurrentText)
            {
                Settings.LastVersion = Updater.CurrentText;
                Settings.Save();
            }

            // First check after 45 seconds, then every 6 hours, each on a thread-pool thread.
            // AutoUpdate therefore touches the tray only through PostToUi.
            updateTimer = new System.Threading.Timer(delegate { AutoUpdate(); }, null, TimeSpan.FromSeconds(45), TimeSpan.FromHours(6));
        }

        private System.Threading.Timer updateTimer;
        /// <summary>
        /// Read and written from the timer thread, the UI thread and update workers.
        /// </summary>
        private volatile bool updating;
        /// <summary>
        /// Tag of the last release announced by balloon, so each release is announced once per run.
        /// </summary>
        private string notifiedTag;

        // Checks for a newer release; on the admin install it installs itself.
        private void AutoUpdate()
        {
            Updater.CleanUp();
            // This return sits outside the try, so a flag already set by a menu-started install
            // isn't cleared by the finally below.
            if (!Settings.AutoUpdate || updating || !Installer.IsInstalledCopy()) return;
            try
            {
                var info = Updater.GetLatest();
                if (!Updater.IsNewer(info)) return;
                // Without admin rights the newer release is only announced and no download starts.
                if (!Startup.IsAdmin())
                {
                    // Auto mode is for the elevated install, which is what runs in games. Don't pop a UAC prompt out of the blue.
                    if (notifiedTag != info.Tag)
                    {
                        notifiedTag = info.Tag;
                        PostToUi(delegate
                        {
                            tray.ShowBalloonTip(5000, "Copyless " + info.Version.ToString(3) + " is available", "Right-click the tray icon and choose Check for updates to install it.", ToolTipIcon.Info);
                        });
                    }
                    // The finally still runs here and resets updating, which is harmless because
                    // it wasn't set on this path.
                    return;
                }
                updating = true;
                Log.Write("updating to " + info.Tag);
                // Download and install run synchronously on the timer thread. The flag stays set
                // until they return or throw.
                Updater.Install(Updater.Download(info));
            }
            catch (Exception e) { Log.Always("update: " + e.Message); }
            finally { updating = false; }
        }

        // Menu: asks on a worker so the UI never waits on the network.
        private void CheckForUpdates()
        {
            if (updating) return;
            // The network call runs on a background thread. The comparison, the message box and
            // the install decision are posted back to the UI.
            new System.Threading.Thread(delegate()
            {
                ReleaseInfo info;
                try { info = Updater.GetLatest(); }
                catch (Exception e) { PostToUi(delegate { toast.Pop("Couldn't check for updates", e.Message, true); }); return; }

                PostToUi(delegate
                {
                    if (!Updater.IsNewer(info))
                    {
                        toast.Pop("Copyless is up to date", "Version " + Updater.CurrentText, false);
                        return;
                    }
                    if (MessageBox.Show("Copyless " + info.Version.ToString(3) + " is available. You have " + Updater.CurrentText + ".\n\nInstall it now?",
                        "Copyless", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // Reached only after an explicit Yes in the modal box.
                    InstallUpdate(info);
                });
            })
            { IsBackground = true }.Start();
        }

        private void InstallUpdate(ReleaseInfo info)
        {
            // Set on the UI thread before the worker starts, so the menu shows "Updating..." and
            // disabled from the next opening on.
            updating = true;
            new System.Threading.Thread(delegate()
            {
                try { Updater.Install(Updater.Download(info)); }
                catch (Exception e) { PostToUi(delegate { toast.Pop("Update failed", e.Message, true); }); }
                finally { updating = false; }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Blocks the caller until the delegate has run on the UI thread. Exceptions from the
        /// delegate or from marshalling are logged, not rethrown.
        /// </summary>
        public void RunOnUi(Action a)
        {
            try { if (ui.InvokeRequired) ui.Invoke(a); else a(); }
            catch (Exception e) { Log.Always("ui: " + e.Message); }
        }

        /// <summary>
        /// Fire-and-forget. Any failure to queue is dropped silently, for example once the handle
        /// is gone after Quit.
        /// </summary>
        public void PostToUi(Action a)
        {
            try { ui.BeginInvoke(a); } catch { }
        }

        // Small commands from a second instance of the program.
        private void ListenForSignals()
        {
            // Named events shared with another instance. AutoReset means each Set releases one
            // wait.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowEventName);
            var quit = new EventWaitHandle(false, EventResetMode.AutoReset, Program.QuitEventName);
            // Timeout -1 waits forever, and executeOnlyOnce false re-arms the wait, so every show
            // signal gives a balloon.
            ThreadPool.RegisterWaitForSingleObject(show, delegate
            {
                PostToUi(delegate
                {
                    tray.ShowBalloonTip(3000, "Copyless is already running",
                        "It lives in the tray (^ next to the clock). " + (Settings.Enabled ? "It's ON." : "It's paused - click the icon."),
                        ToolTipIcon.Info);
                });
            }, null, -1, false);
            // Registered once. The quit runs on the UI thread because Quit disposes the tray and
            // ends the message loop.
            ThreadPool.RegisterWaitForSingleObject(quit, delegate { PostToUi(Quit); }, null, -1, true);
        }

        private void LoadIcons()
        {
            var oldOn = iconOn;
            var oldOff = iconOff;
            iconOn = Icons.Tray(true);
            iconOff = Icons.Tray(false);
            // The tray is switched to the new icon before the old ones are disposed, so it never
            // displays a disposed icon.
            if (tray != null) tray.Icon = Settings.Enabled ? iconOn : iconOff;
            if (oldOn != null) oldOn.Dispose();
            if (oldOff != null) oldOff.Dispose();
        }

        private void UpdateTray()
        {
            tray.Icon = Settings.Enabled ? iconOn : iconOff;
            // While ON the tooltip shows the toggle hotkey.
            tray.Text = Settings.Enabled ? "Copyless: ON (" + Settings.ToggleHotkey + ")" : "Copyless: paused";
        }

        public void Toggle()
        {
            // The third argument to Pop is true when the new state is paused.
            Settings.Enabled = !Settings.Enabled;
            Settings.Save();
            UpdateTray();
            toast.Pop(Settings.Enabled ? "Copyless ON" : "Copyless paused", Settings.ToggleHotkey + " to switch", !Settings.Enabled);
        }

        // The apps the user has been copying from, most recent first. Used to build the exclusion menu.
        public void NoteApp(string proc)
        {
            // Moves an existing entry to the front instead of duplicating it. For example, [a, b]
            // with NoteApp("b") gives [b, a], and an 11th distinct name drops the oldest.
            lock (recentApps)
            {
                recentApps.Remove(proc);
                recentApps.Insert(0, proc);
                if (recentApps.Count > 10) recentApps.RemoveAt(recentApps.Count - 1);
            }
        }

        // ---------------------------------------------------------------- menu

        private void BuildMenu()
        {
            // Rereads the settings file so hand edits take effect on the next opening. A failed
            // load keeps the values already in memory.
            try { Settings.Load(); } catch { }
            // Re-registers only if a hotkey spec changed in the reloaded settings.
            RegisterHotkeys();
            UpdateTray();

            // The items of the last opening are disposed, not only removed, so they don't pile up.
            var old = menu.Items.Cast<ToolStripItem>().ToList();
            menu.Items.Clear();
            foreach (var it in old) it.Dispose();

            var title = new ToolStripMenuItem("Copyless " + Updater.CurrentText) { Enabled = false };
            // The bold font is created on the first opening and reused afterwards.
            title.Font = bold ?? (bold = new Font(menu.Font, FontStyle.Bold));
            menu.Items.Add(title);

            // CheckOnClick has already flipped the item, so v is the new state. Enabled is set to
            // the opposite so that Toggle flips it to v and shows the toast. For example,
            // unchecking while ON gives v false, Enabled true, then Toggle makes it false.
            Check("Copy selected text automatically", Settings.ToggleHotkey, Settings.Enabled,
                delegate(bool v) { Settings.Enabled = !v; Toggle(); });

            menu.Items.Add(new ToolStripMenuItem("Grab text from screen (OCR)...", null, delegate { StartSnip(); }) { ShortcutKeyDisplayString = Settings.OcrHotkey });
            menu.Items.Add(new ToolStripSeparator());

            Check("Copy keyboard selections (Shift+arrows)", null, Settings.KeyboardSelection,
                delegate(bool v) { Settings.KeyboardSelection = v; });
            Check("Copy when pressing Ctrl+A", null, Settings.SelectAll,
                delegate(bool v) { Settings.SelectAll = v; });
            Check("Smart paste over a selection", null, Settings.SmartPaste,
                delegate(bool v) { Settings.SmartPaste = v; }).ToolTipText =
                "Select text and press Ctrl+V right away: it's replaced with what you copied before.";
            Check("Middle-click pastes (Linux style)", null, Settings.MiddleClickPaste,
                delegate(bool v) { Settings.MiddleClickPaste = v; });
            // Shown checked whenever the stored modifiers parse. Checking writes Ctrl+Alt and
            // unchecking writes None.
            Check("Live OCR with " + DragLabel() + "+drag", null, Settings.ParseModifiers(Settings.OcrDragModifiers) != null,
                delegate(bool v) { Settings.OcrDragModifiers = v ? "Ctrl+Alt" : "None"; });

            var lang = new ToolStripMenuItem("OCR language");
            // "auto" is the tag stored for automatic selection. Its label lists the installed
            // languages.
            AddLang(lang, "auto", "Auto (" + string.Join(" / ", Ocr.Languages()) + ")");
            foreach (var l in Ocr.Languages()) AddLang(lang, l, l);
            lang.DropDownItems.Add(new ToolStripSeparator());
            lang.DropDownItems.Add(new ToolStripMenuItem("Add more languages (Windows settings)...", null,
                delegate { Shell("ms-settings:regionlanguage"); }));
            menu.Items.Add(lang);

            var exclude = new ToolStripMenuItem("Don't copy in...");
            List<string> apps;
            // Copied under the lock so the menu items are built without holding it.
            lock (recentApps) apps = recentApps.ToList();
            foreach (var p in apps)
            {
                var proc = p;
                var it = new ToolStripMenuItem(proc + ".exe");
                it.Checked = Settings.IsExcluded(proc);
                it.CheckOnClick = true;
                // it.Checked already holds the toggled state when Click fires.
                it.Click += delegate { Settings.SetExcluded(proc, it.Checked); };
                exclude.DropDownItems.Add(it);
            }
            if (apps.Count == 0) exclude.DropDownItems.Add(new ToolStripMenuItem("(apps you select text in show up here)") { Enabled = false });
            exclude.DropDownItems.Add(new ToolStripSeparator());
            exclude.DropDownItems.Add(new ToolStripMenuItem("Edit full list / all settings...", null,
                delegate { Shell(Settings.FilePath); }));
            menu.Items.Add(exclude);

            menu.Items.Add(new ToolStripSeparator());

            // Runs as admin for two reasons: copying into admin apps, and catching keys/clipboard inside games.
            var startup = Startup.IsEnabled();
            // Start-with-Windows state is read from Startup, not Settings, each time the menu
            // opens.
            var boot = Check("Start with Windows", null, startup, delegate(bool v)
            {
                if (v) Startup.Enable(Application.ExecutablePath);
                else Startup.Disable();
            });
            // The tooltip appears only when this process has admin rights.
            boot.ToolTipText = Startup.IsAdmin() ? "Runs with admin rights so it also works in admin windows and games." : null;

            Check("Update automatically", null, Settings.AutoUpdate,
                delegate(bool v) { Settings.AutoUpdate = v; }).ToolTipText =
                "Checks for a new release every 6 hours and installs it.";

            // Reflects the flag as it was when the menu opened. It doesn't change while the menu
            // stays open.
            menu.Items.Add(new ToolStripMenuItem(updating ? "Updating..." : "Check for updates...", null,
                delegate { CheckForUpdates(); }) { Enabled = !updating });
            menu.Items.Add(new ToolStripMenuItem("How to use...", null, delegate { ShowHelp(); }));
            menu.Items.Add(new ToolStripMenuItem("Exit", null, delegate { Quit(); }));
        }

        /// <summary>
        /// Falls back to the text that checking the Live OCR item would write when the stored
        /// modifiers don't parse.
        /// </summary>
        private string DragLabel()
        {
            var m = Settings.OcrDragModifiers;
            return Settings.ParseModifiers(m) != null ? m : "Ctrl+Alt";
        }

        /// <summary>
        /// Adds a checkable item bound to a setter. CheckOnClick flips Checked before Click, so set
        /// receives the new value; every click then saves and refreshes the tray.
        /// </summary>
        private ToolStripMenuItem Check(string text, string keys, bool value, Action<bool> set)
        {
            var it = new ToolStripMenuItem(text);
            it.Checked = value;
            if (keys != null) it.ShortcutKeyDisplayString = keys;
            it.CheckOnClick = true;
            it.Click += delegate { set(it.Checked); Settings.Save(); UpdateTray(); };
            menu.Items.Add(it);
            return it;
        }

        /// <summary>
        /// No CheckOnClick here. The check mark moves to the chosen language when the menu is
        /// rebuilt on its next opening, and the match is case-insensitive.
        /// </summary>
        private void AddLang(ToolStripMenuItem parent, string tag, string label)
        {
            var it = new ToolStripMenuItem(label);
            it.Checked = Settings.OcrLanguage.Equals(tag, StringComparison.OrdinalIgnoreCase);
            it.Click += delegate { Settings.OcrLanguage = tag; Settings.Save(); };
            parent.DropDownItems.Add(it);
        }

        /// <summary>
        /// UseShellExecute lets both the ms-settings URI and the settings file path open in their
        /// associated handlers. Failures are ignored.
        /// </summary>
        private static void Shell(string target)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true }); }
            catch { }
        }

        private void ShowHelp()
        {
            MessageBox.Show(
                "SELECT = COPY\n" +
                "  - Drag over text, double-click a word, triple-click a line, Shift+click - it's copied.\n" +
                "  - Keyboard: Shift+arrows / Shift+Home/End / Ctrl+A - copied when you let go of Shift / Ctrl.\n" +
                "  - Paste anywhere with Ctrl+V. Ctrl+C still works normally.\n\n" +
                "TEXT IN GAMES, IMAGES AND VIDEOS\n" +
                "  - Hold " + DragLabel() + " and drag a box over it: the text is read with Windows OCR and copied.\n" +
                "    The game doesn't receive that click.\n" +
                "  - Or press " + Settings.OcrHotkey + " to freeze the screen and draw a box.\n" +
                "  - Fullscreen-exclusive games can't be captured: use Borderless / Windowed mode.\n\n" +
                "SMART PASTE\n" +
                "  - Select a word and press Ctrl+V right away: it's replaced with what you had copied before,\n" +
                "    like on Linux. Click or type first and Ctrl+V pastes the selection as usual.\n\n" +
                "ON / OFF\n" +
                "  - " + Settings.ToggleHotkey + " or left-click the tray icon. Grey icon = paused.\n" +
                "  - Right-click the tray icon for options and per-app exclusions.\n\n" +
                "Settings file: " + Settings.FilePath,
                "Copyless", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void RegisterHotkeys()
        {
            // Both specs go into one key, so a change in either one re-registers both.
            var key = Settings.ToggleHotkey + "|" + Settings.OcrHotkey;
            if (key == registered) return;
            // Stored before the attempt, so a failing hotkey gives one warning per spec change,
            // not one on every menu opening.
            registered = key;

            // Both ids are released first, because RegisterHotKey fails for an id already
            // registered on this window.
            Native.UnregisterHotKey(hotkeys.Handle, 1);
            Native.UnregisterHotKey(hotkeys.Handle, 2);
            var failed = new List<string>();
            if (!RegisterOne(1, Settings.ToggleHotkey)) failed.Add(Settings.ToggleHotkey);
            if (!RegisterOne(2, Settings.OcrHotkey)) failed.Add(Settings.OcrHotkey);
            if (failed.Count > 0)
                tray.ShowBalloonTip(5000, "Copyless", "Another app already uses " + string.Join(" and ", failed) + ". Change it in the settings file.", ToolTipIcon.Warning);
        }

        private bool RegisterOne(int id, string spec)
        {
            // An empty spec or "none" counts as success, since the hotkey is switched off and not
            // in conflict.
            if (string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
            // Win32 modifier flags: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8, and
            // MOD_NOREPEAT 0x4000.
            uint mod = 0x4000; // no repeat
            uint vk = 0;
            foreach (var part in spec.Split('+'))
            {
                var p = part.Trim().ToLowerInvariant();
                if (p == "ctrl" || p == "control") mod |= 0x0002;
                else if (p == "alt") mod |= 0x0001;
                else if (p == "shift") mod |= 0x0004;
                else if (p == "win") mod |= 0x0008;
                else
                {
                    // Keys names its digit keys D0 to D9, and a bare "5" would parse as the
                    // numeric value 5. So "Ctrl+Shift+5" becomes mod 0x4006 with vk Keys.D5
                    // (0x35).
                    if (Regex.IsMatch(p, "^[0-9]$")) p = "D" + p;
                    Keys k;
                    // Unknown parts are ignored, and when several key parts parse the last one
                    // wins.
                    if (Enum.TryParse(p, true, out k)) vk = (uint)k;
                }
            }
            // A spec made only of modifiers, such as "Ctrl+Alt", has no key and is reported as
            // failed.
            if (vk == 0) return false;
            return Native.RegisterHotKey(hotkeys.Handle, id, mod, vk);
        }

        /// <summary>
        /// Receives the hotkey messages for the ids registered in RegisterOne and forwards them to
        /// the TrayApp.
        /// </summary>
        private class HotkeyWindow : NativeWindow
        {
            private readonly TrayApp app;
            public HotkeyWindow(TrayApp app)
            {
                this.app = app;
                // Parent -3 is HWND_MESSAGE, so the window is never shown but still receives
                // WM_HOTKEY (0x0312). Its wParam carries the id passed to RegisterHotKey. Mono
                // can't make a message-only window or one with a null caption, so there it is a
                // hidden top-level window with an empty caption.
                CreateHandle(new CreateParams { Caption = "", Parent = Type.GetType("Mono.Runtime") == null ? new IntPtr(-3) : IntPtr.Zero }); // message-only on Windows
            }
            protected override void WndProc(ref Message m)
            {
                // The base call keeps default handling for every message, including WM_HOTKEY.
                if (m.Msg == 0x0312) app.OnHotkey(m.WParam.ToInt32());
                base.WndProc(ref m);
            }
        }

        public void OnHotkey(int id)
        {
            // Ids match those used in RegisterHotkeys: 1 toggles and 2 opens the snip.
            if (id == 1) Toggle();
            else if (id == 2) StartSnip();
        }

        // ---------------------------------------------------------------- OCR drag

        public void BeginOcrDrag()
        {
            // Only starts the polling timer. UpdateOcrBox reads the drag points from the watcher.
            PostToUi(delegate { ocrTimer.Start(); });
        }

        public void EndOcrDrag(Native.POINT a, Native.POINT b)
        {
            PostToUi(delegate
            {
                ocrTimer.Stop();
                ocrBox.Hide();
                // Corners may come in any order, and +1 makes the box include both end pixels. For
                // example, a = (100, 50) and b = (90, 80) give left 90, top 50, right 101, bottom
                // 81, which is 11 by 31.
                var r = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                    Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1);
                // Boxes under 6 pixels on either side are treated as a plain click and not
                // captured.
                if (r.Width < 6 || r.Height < 6) return;

                // Let the overlay go before reading the pixels under it.
                var t = new Timer { Interval = 60 };
                t.Tick += delegate
                {
                    // A one-shot timer that stops and disposes itself on its first tick.
                    t.Stop(); t.Dispose();
                    Bitmap shot = null;
                    try { shot = Ocr.CaptureScreen(r); }
                    catch (Exception e) { Log.Always("capture: " + e.Message); }
                    // A failed capture is only logged, and no toast is shown.
                    if (shot != null) RunOcr(shot);
                };
                t.Start();
            });
        }

        private void UpdateOcrBox()
        {
            // Stops itself once the watcher no longer reports a drag, even if EndOcrDrag hasn't
            // arrived yet.
            if (!Watcher.OcrDragging) { ocrTimer.Stop(); ocrBox.Hide(); return; }
            var a = Watcher.OcrStart; var b = Watcher.OcrCurrent;
            var r = Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X) + 1, Math.Max(a.Y, b.Y) + 1);
            // Appears from 3 pixels, before a box is big enough to be captured at 6.
            if (r.Width < 3 || r.Height < 3) return;
            ocrBox.ShowAt(r);
            ocrBox.Invalidate();
        }

        // ---------------------------------------------------------------- OCR snip

        public void StartSnip()
        {
            if (snipping) return;
            snipping = true;
            try
            {
                // VirtualScreen spans all monitors. It is captured before the form opens, so the
                // form shows a frozen image of the whole desktop.
                var area = SystemInformation.VirtualScreen;
                var shot = Ocr.CaptureScreen(area);
                var snip = new SnipForm(shot, area, delegate(Bitmap crop, Rectangle rect) { RunOcr(crop); });
                snip.FormClosed += delegate { snipping = false; };
                snip.Show();
                snip.Activate();
            }
            catch (Exception e) { snipping = false; Log.Always("snip: " + e.Message); }
        }

        // OCRs one image (a selection or a snip) and puts the text on the clipboard.
        private async void RunOcr(Bitmap img)
        {
            try
            {
                try
                {
                    // A blank capture and a missing OCR language are both reported before
                    // Recognize is called.
                    if (Ocr.LooksBlank(img))
                    {
                        toast.Pop("Couldn't see anything there", "Fullscreen games block capture - switch the game to Borderless/Windowed.", true);
                        return;
                    }
                    var langs = Ocr.Languages();
                    if (langs.Length == 0)
                    {
                        toast.Pop("No OCR language installed", "Add a language with OCR in Windows Settings > Language.", true);
                        return;
                    }
                    OcrOutcome outcome = await Ocr.Recognize(img);

                    if (string.IsNullOrWhiteSpace(outcome.Text)) { toast.Pop("No text found there", "Try a bigger box around the text.", true); return; }

                    // copy true keeps the text after the program exits. The clipboard is tried up
                    // to 10 times, 25 ms apart, when another process holds it.
                    Clipboard.SetDataObject(outcome.Text, true, 10, 25);
                }
                catch (Exception e) { Log.Always("ocr: " + e); toast.Pop("OCR failed", e.Message, true); }
            }
            finally { img.Dispose(); }
        }

        public void Quit()
        {
            // The watcher is stopped first and its errors are ignored, so shutdown carries on.
            try { Watcher.Stop(); } catch { }
            if (updateTimer != null) updateTimer.Dispose();
            // Hiding before Dispose removes the icon from the notification area. ExitThread then
            // ends the message loop that this context runs.
            tray.Visible = false;
            tray.Dispose();
            ExitThread();
        }
    }
}
