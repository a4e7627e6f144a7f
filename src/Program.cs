using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Copyless {
    internal static class Program {
        public const string ShowEventName = @"Local\Copyless.Show";
        public const string QuitEventName = @"Local\Copyless.Quit";
        private const string MutexName = @"Local\Copyless.Instance";

        [STAThread]
        private static int Main(string[] args) {
            // Only the first argument selects a mode; --quiet is recognized only in the second
            // position.
            string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            bool quiet = args.Length > 1 && args[1].ToLowerInvariant() == "--quiet";
            try {
                switch(cmd) {
                case "--install":   return Installer.Install(quiet);
                case "--uninstall": return Installer.Uninstall(quiet);
                case "--write-icon":
                    // --write-icon and --ocr read further arguments without a count check; a
                    // missing one throws into the catch below and returns 1.
                    Icons.WriteIco(args[1]);
                    return 0;
                case "--quit":
                    Signal(QuitEventName);
                    return 0;
                case "--ocr":
                    // Recognizes an image file into a text file; never touches the instance mutex.
                    return OcrFile(args[1], args[2]);
                case "--launch":
                    // Hand the start over to the scheduled task when not already elevated.
                    if(!Startup.IsAdmin() && Startup.TaskExists() && Startup.RunTask()) return 0;
                    break;
                case "":
                    // Double-clicked EXE run from an arbitrary folder: offer to install instead of
                    // silently running unelevated once and evaporating. Falling through covers
                    // users who prefer the portable run.
                    if(!Installer.IsInstalledCopy()) {
                        var choice = MessageBox.Show(
                            "Install Copyless on this PC?\n\n" +
                            "  - Selected text is copied automatically, everywhere.\n" +
                            "  - Ctrl+Alt+drag (or Ctrl+Alt+O) copies text from games and images.\n" +
                            "  - Starts with Windows, with admin rights so it also works in admin apps and games.\n" +
                            "  - Uninstall any time from Settings > Apps.\n\n" +
                            "Yes = install (or update)     No = just run it this once",
                            "Copyless", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if(choice == DialogResult.Yes) return Installer.Install(false);
                        // Cancel exits without running; No falls through to a normal run.
                        if(choice == DialogResult.Cancel) return 0;
                    }
                    break;
                }
            } catch(Exception ex) {
                MessageBox.Show(ex.Message, "Copyless", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }

            bool created;
            // The mutex is requested as owned at creation, so created is true only for the first
            // instance in the session.
            var mutex = new Mutex(true, MutexName, out created);
            // A second start only brings the running copy forward and then exits.
            if(!created) { Signal(ShowEventName); return 0; }

            // Selection capture and OCR should stay responsive next to busy foreground apps.
            try {
                var self = System.Diagnostics.Process.GetCurrentProcess();
                // Raising the priority can fail without the needed rights; the app still runs at
                // normal priority then.
                self.PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
                self.PriorityBoostEnabled = true;
            } catch { }
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (s, e) => Log.Always("ui exception: " + e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Always("fatal: " + e.ExceptionObject);
            bool firstRun = Settings.Load();
            Application.Run(new TrayApp(firstRun));
            // The mutex is kept alive until the message loop ends, so the collector cannot release
            // the instance lock early.
            GC.KeepAlive(mutex);
            return 0;
        }

        private static void Signal(string name) {
            try { EventWaitHandle.OpenExisting(name).Set(); } catch { }
        }

        /// <summary>True if a copy is already running - used by the installer's upgrade path.</summary>
        public static bool IsRunning() {
            try {
                // The handle is only opened to test that the mutex exists and is closed right
                // away.
                using(Mutex.OpenExisting(MutexName)) return true;
            } catch { return false; }
        }

        /// <summary>Asks the running copy to exit and waits for it to release the instance lock.</summary>
        public static void StopRunning() {
            Signal(QuitEventName);
            // Waits up to 40 x 100 ms, four seconds, for the running copy to release the mutex.
            for(int i = 0; i < 40 && IsRunning(); i++) Thread.Sleep(100);
            // A stuck copy no longer answers events but still owns the mutex, so the replacement
            // would start and quit immediately. Force-close the lingering process so the upgrade
            // can proceed.
            int selfId = System.Diagnostics.Process.GetCurrentProcess().Id;
            // Every other process named Copyless is killed, whether or not it answered the quit
            // event.
            foreach(var p in System.Diagnostics.Process.GetProcessesByName("Copyless")) {
                if(p.Id == selfId) continue;
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
        }

        private static int OcrFile(string image, string output) {
            using(var bmp = new System.Drawing.Bitmap(image)) {
                // .Result blocks this thread until the whole OCR finishes.
                var r = Ocr.Recognize(bmp).Result;
                // The language tag comes first on its own line, then the text, as UTF-8 with no
                // BOM.
                File.WriteAllText(output, r.Language + "\n" + r.Text, new System.Text.UTF8Encoding(false));
            }
            return 0;
        }
    }
}
