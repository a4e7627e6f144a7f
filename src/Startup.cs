/*
 * Decides how the program starts at logon and manages both mechanisms. With admin rights it
 * registers a scheduled task at the highest available run level, built from XML and passed to
 * schtasks.exe. Without them it writes a per-user Run registry value instead. IsEnabled counts
 * either one, and Disable removes the Run value and, when it can, the task. Every task operation
 * runs schtasks.exe and reads its exit code, 0 meaning success.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Copyless
{
    // Start at logon. Prefers a highest-privilege logon task (runs elevated, hotkey works in every app);
    // falls back to HKCU Run when there's no admin rights to create one.
    internal static class Startup
    {
        private const string TaskName = "Copyless";
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        public static bool IsAdmin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Output is redirected and read to the end so the console tool runs without a window, and
        /// its text is discarded; only the exit code is used.
        /// </summary>
        private static int Schtasks(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                return p.ExitCode;
            }
        }

        /// <summary>
        /// These query and run the task by its fixed name, "Copyless", shared with the Run value
        /// name.
        /// </summary>
        public static bool TaskExists() { return Schtasks("/query /tn " + TaskName) == 0; }

        public static bool RunTask() { return Schtasks("/run /tn " + TaskName) == 0; }

        private static bool RunKeyExists()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue(TaskName) != null;
        }

        /// <summary>
        /// Reads the Run value first, so the slower schtasks query only runs when that value is
        /// absent.
        /// </summary>
        public static bool IsEnabled() { return RunKeyExists() || TaskExists(); }

        /// <summary>
        /// In the admin branch a failing CreateTask throws before RemoveRunKey, so an existing Run
        /// entry stays in place. The registry path is quoted so spaces in it survive.
        /// </summary>
        public static void Enable(string exe)
        {
            if (IsAdmin())
            {
                CreateTask(exe);
                RemoveRunKey();
            }
            else
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    k.SetValue(TaskName, "\"" + exe + "\"");
            }
        }

        /// <summary>
        /// Without admin rights an elevated task can't be deleted, so the user is told how to
        /// remove it instead.
        /// </summary>
        public static void Disable()
        {
            RemoveRunKey();
            if (IsAdmin()) Schtasks("/delete /tn " + TaskName + " /f");
            else if (TaskExists())
                MessageBox.Show("The startup task was created with admin rights. Remove it from Apps & features (uninstall), or run Copyless as administrator once and untick this again.", TaskName);
        }

        private static void RemoveRunKey()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (k != null && k.GetValue(TaskName) != null) k.DeleteValue(TaskName);
        }

        public static void CreateTask(string exe)
        {
            string user = WindowsIdentity.GetCurrent().Name;
            // The logon trigger and principal both use the current account, and IgnoreNew stops a
            // second instance from starting. ExecutionTimeLimit PT0S removes the run-time limit,
            // and the user name and exe path are escaped before they go into the XML.
            string xml =
"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n" +
"<Task version=\"1.3\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n" +
"  <RegistrationInfo><Description>Copyless: selected text is copied to the clipboard automatically.</Description></RegistrationInfo>\n" +
"  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + Esc(user) + "</UserId></LogonTrigger></Triggers>\n" +
"  <Principals><Principal id=\"Author\"><UserId>" + Esc(user) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\n" +
"  <Settings>\n" +
"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n" +
"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n" +
"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n" +
"    <AllowHardTerminate>true</AllowHardTerminate>\n" +
"    <StartWhenAvailable>false</StartWhenAvailable>\n" +
"    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\n" +
"    <IdleSettings><StopOnIdleEnd>false</StopOnIdleEnd><RestartOnIdle>false</RestartOnIdle></IdleSettings>\n" +
"    <AllowStartOnDemand>true</AllowStartOnDemand>\n" +
"    <Enabled>true</Enabled>\n" +
"    <Hidden>false</Hidden>\n" +
"    <RunOnlyIfIdle>false</RunOnlyIfIdle>\n" +
"    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n" +
"    <Priority>1</Priority>\n" +
"  </Settings>\n" +
"  <Actions Context=\"Author\"><Exec><Command>\"" + Esc(exe) + "\"</Command></Exec></Actions>\n" +
"</Task>";
            string tmp = Path.Combine(Path.GetTempPath(), "Copyless.task.xml");
            // Encoding.Unicode writes UTF-16 to match the encoding named in the XML declaration.
            File.WriteAllText(tmp, xml, System.Text.Encoding.Unicode);
            // /f replaces any existing task of that name. The temp file is deleted before the exit
            // code is checked, so it does not linger on failure.
            int code = Schtasks("/create /tn " + TaskName + " /xml \"" + tmp + "\" /f");
            try { File.Delete(tmp); } catch { }
            if (code != 0) throw new Exception("Could not create the startup task (schtasks exit " + code + ").");
        }

        /// <summary>
        /// Replaces the XML special characters, such as &amp; and &lt;, so names and paths
        /// containing them stay valid XML.
        /// </summary>
        private static string Esc(string s) { return SecurityElement.Escape(s); }
    }
}
