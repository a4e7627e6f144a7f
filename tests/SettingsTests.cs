/*
 * Tests the static Settings class: first-run defaults, reading and saving settings.ini, reporting
 * a save that fails, and parsing drag modifier names. A module initializer sends XDG_CONFIG_HOME
 * to a fresh temporary folder before any test runs. Tests run one at a time because they change
 * shared static fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

// The tests share the static Settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Declaring the attribute here lets the compiler accept [ModuleInitializer] on frameworks that
    /// do not provide it.
    /// </summary>
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Copyless.Tests
{
    internal static class TestHome
    {
        // Keeps the tests' settings.ini and log.txt out of the user's own folder (Mono reads
        // ApplicationData from XDG_CONFIG_HOME).
        [ModuleInitializer]
        internal static void Use()
        {
            // A new GUID gives each run its own empty folder.
            var home = Path.Combine(Path.GetTempPath(), "copyless-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void FirstLoadWritesDefaultsAndFileKeysMapToTheirFields()
        {
            // With no file, Load returns true and writes the defaults.
            if (File.Exists(Settings.FilePath)) File.Delete(Settings.FilePath);
            Settings.Enabled = true;
            Assert.True(Settings.Load());
            Assert.True(File.Exists(Settings.FilePath));

            // Keys are matched ignoring case, and values such as no, off and YES are accepted. The
            // '#' line and the line without '=' leave the settings untouched.
            File.WriteAllText(Settings.FilePath, "copyonctrla = no\nAccessibilityFallback=off\nDebugLog=YES\n" +
                "MinDragPixels=1\nExclude=Word.exe, gimp\n# Enabled=false\nbogus\n");
            Assert.False(Settings.Load());
            Assert.False(Settings.SelectAll);
            Assert.False(Settings.UiaFallback);
            Assert.True(Settings.Debug);
            Assert.True(Settings.Enabled);
            // The test expects a stored 1 to be read back as 6.
            Assert.Equal(6, Settings.MinDragPixels);
            // "WORD" matches "Word.exe" here, so case and the .exe ending are ignored.
            Assert.True(Settings.IsExcluded("WORD"));
            Assert.False(Settings.IsExcluded("mspaint"));

            Settings.Save();
            var text = File.ReadAllText(Settings.FilePath);
            Assert.Contains("CopyOnCtrlA=False", text);
            Assert.Contains("AccessibilityFallback=False", text);
            // Save writes the exclusions with the extension dropped, gimp first.
            Assert.Contains("Exclude=gimp, Word", text);
            // Puts back the values that later tests assume.
            Settings.SelectAll = Settings.UiaFallback = true;
            Settings.Debug = false;
            Settings.Exclude.Clear();
        }

        [Fact]
        public void SettingsThatCannotBeSavedAreReported()
        {
            // A folder where the file should be makes the write fail; the warning box is closed
            // from inside its own message loop.
            File.Delete(Settings.FilePath);
            Directory.CreateDirectory(Settings.FilePath);
            Form shown = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Copyless");
                if (box != null) { shown = box; box.Close(); }
            };
            timer.Start();
            try { Settings.Save(); }
            finally { timer.Dispose(); Directory.Delete(Settings.FilePath); }
            Assert.NotNull(shown);
        }

        [Fact]
        public void DragModifiersParseInAnyOrderAndNoneTurnsTheDragOff()
        {
            // The array follows the order of the input names, with surrounding spaces trimmed and
            // case ignored.
            Assert.Equal(new[] { 0x12, 0x11 }, Settings.ParseModifiers(" alt+Control "));
            Assert.Null(Settings.ParseModifiers("None"));
            // An unknown name also gives null.
            Assert.Null(Settings.ParseModifiers("Hyper"));
        }
    }
}
