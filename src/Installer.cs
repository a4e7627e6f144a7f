/*
 * Install and Uninstall both check for admin rights first. Without them, each relaunches this
 * executable through a UAC prompt with the matching command-line flags and returns that child's
 * exit code, so the elevated run does the real work. Install copies the running exe into Dir
 * unless it already runs from there. It then registers the logon task through Startup, writes a
 * Start menu shortcut and an uninstall registry entry whose commands point back at the installed
 * exe, and starts the program. Uninstall undoes those steps and deletes the folder through a
 * delayed shell helper. Both return 0 on success and 1 when the user declines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Copyless
{
    // Installs to Program Files\Copyless (asks for admin once), adds an Apps & features entry,
    // a Start menu shortcut, and a highest-privilege logon task so the one running copy is always elevated.
    internal static class Installer
    {
        private const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Copyless";

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Copyless"); }
        }

        private static string Exe { get { return Path.Combine(Dir, "Copyless.exe"); } }

        private static string StartMenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Copyless.lnk"); }
        }

        /// <summary>
        /// GetFullPath resolves relative segments, and the case-insensitive match treats
        /// "copyless.EXE" and "Copyless.exe" as one file, as Windows does.
        /// </summary>
        public static bool IsInstalledCopy()
        {
            return string.Equals(
                Path.GetFullPath(Application.ExecutablePath),
                Path.GetFullPath(Exe),
                StringComparison.OrdinalIgnoreCase);
        }

        // Re-run ourselves with admin rights (UAC prompt). Returns the child's exit code.
        private static int Elevate(string args)
        {
            // The "runas" verb only works through the shell, hence UseShellExecute. WaitForExit
            // makes Install or Uninstall return only after the elevated child has finished its own
            // run.
            ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, args);
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            try
            {
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch { return 1; } // user cancelled the prompt
        }

        public static int Install(bool quiet)
        {
            // The quiet flag is forwarded, so an unattended install stays silent in the elevated
            // child as well.
            if (!Startup.IsAdmin()) return Elevate("--install" + (quiet ? " --quiet" : ""));

            // This comes before the copy below, which overwrites Copyless.exe in place; a file
            // image still running as a process would make that overwrite fail.
            Program.StopRunning();

            Directory.CreateDirectory(Dir);
            // When this process already is the installed exe, source and destination are the same
            // file, so the copy is skipped.
            if (!IsInstalledCopy()) File.Copy(Application.ExecutablePath, Exe, true);

            // startup: admin-level logon task (hotkey works in every window, UAC prompts too); drop the old HKCU Run entry
            Startup.CreateTask(Exe);
            // The Run value is dropped so that logon does not start the program both from the task
            // and from the registry.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                if (k != null && k.GetValue("Copyless") != null) k.DeleteValue("Copyless");

            // The shortcut starts the installed exe with --launch.
            CreateShortcut(StartMenuLink, Exe, "--launch", "Copy selected text automatically");

            // Apps & features entry
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "Copyless");
                k.SetValue("DisplayVersion", Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
                k.SetValue("Publisher", "Copyless");
                k.SetValue("DisplayIcon", Exe);
                k.SetValue("InstallLocation", Dir);
                k.SetValue("UninstallString", "\"" + Exe + "\" --uninstall");
                k.SetValue("QuietUninstallString", "\"" + Exe + "\" --uninstall --quiet");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in kilobytes and rounded up by one. For example, a 300,000-byte exe
                // gives 300000/1024 = 292, plus 1 = 293.
                k.SetValue("EstimatedSize", (int)(new FileInfo(Exe).Length / 1024) + 1, RegistryValueKind.DWord);
            }

            // If the scheduled task can't be started, the installed exe is launched directly
            // instead.
            if (!Startup.RunTask()) Process.Start(Exe);

            if (!quiet)
                MessageBox.Show("Copyless is installed and running.\n\n" +
                    "Select any text and it's copied. The icon is by the clock (click it to pause). It starts automatically with Windows.",
                    "Copyless", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        public static int Uninstall(bool quiet)
        {
            if (!Startup.IsAdmin()) return Elevate("--uninstall" + (quiet ? " --quiet" : ""));

            // Declining the confirmation returns 1 before anything is touched.
            if (!quiet && MessageBox.Show("Remove Copyless from this PC?", "Copyless",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;

            Program.StopRunning();
            // Each cleanup step has its own try, so a missing task, shortcut or key does not stop
            // the steps after it.
            try { Startup.Disable(); } catch { }
            try { File.Delete(StartMenuLink); } catch { }
            try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }

            // The exe is in use until we exit, so a helper process waits, removes the folder, and bails out.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"" + Dir + "\"");
            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);

            // Only Dir is deleted, so settings and log under Settings.Dir survive an uninstall.
            if (!quiet) MessageBox.Show("Copyless was removed.\nYour settings are still in " + Settings.Dir + " (delete that folder if you like).",
                "Copyless", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        /// <summary>
        /// Writes a .lnk file at path through the Windows Script Host shell object. Each property
        /// is set by name through reflection, and Save is what creates the file on disk.
        /// </summary>
        private static void CreateShortcut(string path, string target, string args, string desc)
        {
            // late-bound WScript.Shell COM so no reference is needed
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target });
            lt.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { args });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { desc });
            // ",0" selects the first icon resource inside the target exe.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { target + ",0" });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { Path.GetDirectoryName(target) });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }
    }
}
