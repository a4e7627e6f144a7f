using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Copyless.Tests
{
    public class AppTests
    {
        /// <summary>
        /// Creates the folder on every call, so whichever test runs first works; the file itself is
        /// not created, and Temp("") gives the folder's own path.
        /// </summary>
        private static string Temp(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "copyless-apptests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        // A feed file read through file:// as GetLatest reads the HTTP one.
        private static void Feed(string tag, string asset)
        {
            var feed = Temp("latest.json");
            File.WriteAllText(feed, "{\"tag_name\": \"" + tag + "\", \"assets\": [{\"browser_download_url\": \"" + new Uri(asset).AbsoluteUri + "\"}]}");
            Settings.UpdateUrl = new Uri(feed).AbsoluteUri;
        }

        [Fact]
        public void WriteIconOptionWritesALoadableIco()
        {
            var path = Temp("app.ico");
            // Runs the assembly's entry point by reflection with --write-icon and expects exit
            // code 0; Icons serves only to find the assembly.
            Assert.Equal(0, typeof(Icons).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--write-icon", path } }));
            // Loading the file as an icon at a requested 32x32 and reading back width 32 shows the
            // written file parses as an ICO.
            using (var icon = new Icon(path, 32, 32)) Assert.Equal(32, icon.Width);
        }

        [Fact]
        public void ToggleSavesAndShowsTheNote()
        {
            var app = new TrayApp(false);
            try
            {
                bool was = Settings.Enabled;
                // Toggle flips Settings.Enabled and saves it, so the settings file must hold the
                // new value; for example, was = true gives "Enabled=False".
                app.Toggle();
                Assert.Equal(!was, Settings.Enabled);
                Assert.Contains("Enabled=" + !was, File.ReadAllText(Settings.FilePath));
                // The most recently opened Toast must be showing after the toggle.
                Assert.True(Application.OpenForms.OfType<Toast>().Last().Visible);
                // The second toggle restores the original setting for the tests that follow.
                app.Toggle();
            }
            finally { app.Quit(); }
        }

        [Fact]
        public void NewerReleaseIsDownloadedAndCleanedUp()
        {
            // The asset is named with .exe because GetLatest rejects a release without one, as
            // ReleaseWithoutExeFails shows.
            var asset = Temp("Copyless.exe");
            File.WriteAllText(asset, "new build");
            Feed("v2.1", asset);
            var info = Updater.GetLatest();
            // The tag v2.1 must come back as 2.1.0. Version.ToString(3) throws on a two-part
            // Version, so GetLatest has to supply a build field of 0.
            Assert.Equal("2.1.0", info.Version.ToString(3));
            Assert.True(Updater.IsNewer(info));
            // Download copies the asset's content to a path of its own, which CleanUp then
            // deletes.
            var path = Updater.Download(info);
            Assert.Equal("new build", File.ReadAllText(path));
            Updater.CleanUp();
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void SameVersionTagIsNotNewer()
        {
            // A tag built from the running version, with the same v prefix, must not count as
            // newer.
            Feed("v" + Updater.CurrentText, Temp("Copyless.exe"));
            Assert.False(Updater.IsNewer(Updater.GetLatest()));
        }

        [Fact]
        public void ReleaseWithoutExeFails()
        {
            Feed("v9.0.0", Temp("notes.txt"));
            // Assert.Throws needs the exact type, so GetLatest must throw a plain Exception whose
            // message names the missing .exe.
            Assert.Contains("no .exe", Assert.Throws<Exception>(() => Updater.GetLatest()).Message);
        }

        [Fact]
        public void PausedIconIsGrey()
        {
            using (var on = Icons.Tray(true).ToBitmap())
            using (var off = Icons.Tray(false).ToBitmap())
            {
                // Samples the top-middle pixel of each icon: the enabled one must be strongly
                // blue, with B above R by more than 100, and the paused one grey, with R = G = B.
                Color a = on.GetPixel(on.Width / 2, 1), b = off.GetPixel(off.Width / 2, 1);
                Assert.True(a.B > a.R + 100);
                Assert.True(b.R == b.G && b.G == b.B);
            }
        }

        // The schtasks.exe and cmd.exe stand-ins from stubs/, keeping the tasks in a folder of the
        // tests' own.
        private static void UseStubs()
        {
            // Goes four levels up from the test output folder to reach the stubs folder.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // The stubs are prepended with the Unix PATH separator, so they are found before any
            // system command of the same name.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp("data"));
        }

        [Fact]
        public void StartWithWindowsAddsAndRemovesTheEntry()
        {
            UseStubs();
            Startup.Enable(Temp("Copyless.exe"));
            Assert.True(Startup.IsEnabled());
            Startup.Disable();
            Assert.False(Startup.IsEnabled());
        }

        [Fact]
        public void QuietUninstallRemovesTheTaskAndTheFolder()
        {
            UseStubs();
            // Saved so the finally block can restore the working directory that the rest of the
            // test run expects.
            var was = Environment.CurrentDirectory;
            // Under Mono, Program Files is "", so the install folder is ./Copyless.
            Environment.CurrentDirectory = Temp("");
            try
            {
                // Installer.Dir is resolved against the directory just set, giving a Copyless
                // folder inside the temp folder.
                var dir = Path.GetFullPath(Installer.Dir);
                Directory.CreateDirectory(dir);
                // Registers a task pointing into the install folder, so the uninstall has both a
                // task and a folder to remove.
                Startup.CreateTask(Path.Combine(dir, "Copyless.exe"));
                Assert.Equal(0, typeof(Icons).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--uninstall", "--quiet" } }));
                Assert.False(Startup.TaskExists());
                // The folder may still exist when the entry point returns, so its removal is
                // polled for up to 30 seconds.
                InputTests.Until(() => !Directory.Exists(dir));
            }
            finally { Environment.CurrentDirectory = was; }
        }

        [Fact]
        public void DontCopyInListsTheNotedAppsAndExcludesThem()
        {
            UseStubs();
            var app = new TrayApp(false);
            try
            {
                // The app is recorded by process name, and the menu must list it with .exe
                // appended.
                app.NoteApp("gedit");
                // The context menu is a private field, reached by reflection.
                var menu = (ContextMenuStrip)typeof(TrayApp).GetField("menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                // The menu is shown so its items get built.
                menu.Show(0, 0);
                var item = menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Don't copy in...").DropDownItems[0];
                Assert.Equal("gedit.exe", item.Text);
                // Clicking the entry must exclude the app and write it to the settings file; the
                // finally block undoes the exclusion.
                item.PerformClick();
                Assert.True(Settings.IsExcluded("gedit"));
                Assert.Contains("gedit", File.ReadAllText(Settings.FilePath));
                // A reference to an item from this opening, kept to check it is disposed after the
                // next opening.
                var title = menu.Items[0];
                menu.Close();
                // Reopening rebuilds the menu and disposes the items of the last opening.
                menu.Show(0, 0);
                Assert.True(title.IsDisposed);
                menu.Close();
            }
            finally { Settings.SetExcluded("gedit", false); app.Quit(); }
        }
    }
}
