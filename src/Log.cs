/*
 * Appends timestamped lines to log.txt in the settings folder. Write only passes them on while
 * Settings.Debug is set, and Always writes regardless.
 */
using System;
using System.IO;

namespace Copyless
{
    // %AppData%\Copyless\log.txt. Write only logs when DebugLog=true. Rolls at ~2 MB.
    internal static class Log
    {
        private static readonly object gate = new object();

        public static void Write(string msg)
        {
            if (!Settings.Debug) return;
            Always(msg);
        }

        public static void Always(string msg)
        {
            try
            {
                // The lock serialises writers in this process so lines from different threads
                // don't interleave. The outer catch means logging never throws into its caller.
                lock (gate)
                {
                    string path = Path.Combine(Settings.Dir, "log.txt");
                    // Once the file passes 2,000,000 bytes it is deleted, and this same line
                    // starts a fresh log.
                    if (File.Exists(path) && new FileInfo(path).Length > 2000000) File.Delete(path);
                    File.AppendAllText(path, DateTime.Now.ToString("HH:mm:ss.fff ") + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
