using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Copyless
{
    // Reads the "latest release" feed (Settings.UpdateUrl), downloads the release's .exe to the
    // temp folder and starts it as a quiet installer.
    internal static class Updater
    {
        private const string Prefix = "Copyless-update-";

        public static string CurrentText
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        public static ReleaseInfo GetLatest()
        {
            string json;
            using (var c = Client()) json = c.DownloadString(Settings.UpdateUrl);
            // Only two fields are needed, so a Regex stands in for a JSON parser.
            var tag = Regex.Match(json, "\"tag_name\"\\s*:\\s*\"([^\"]*)\"");
            var url = Regex.Match(json, "\"browser_download_url\"\\s*:\\s*\"([^\"]*\\.exe)\"", RegexOptions.IgnoreCase);
            var num = Regex.Match(tag.Groups[1].Value, "\\d+(\\.\\d+)+");
            if (!num.Success) throw new Exception("The release feed names no version.");
            if (!url.Success) throw new Exception("Release " + tag.Groups[1].Value + " has no .exe to download.");
            var v = Version.Parse(num.Value);
            // Three parts, like CurrentText: "v1.2" is 1.2.0, and ToString(3) always works.
            return new ReleaseInfo { Tag = tag.Groups[1].Value, Version = new Version(v.Major, v.Minor, Math.Max(v.Build, 0)), Url = url.Groups[1].Value };
        }

        // Compared in three parts: the assembly's 1.0.0.0 would be above a feed's 1.0.0.
        public static bool IsNewer(ReleaseInfo info) { return info.Version > Version.Parse(CurrentText); }

        public static string Download(ReleaseInfo info)
        {
            string path = Path.Combine(Path.GetTempPath(), Prefix + info.Version.ToString(3) + ".exe");
            using (var c = Client()) c.DownloadFile(info.Url, path);
            return path;
        }

        // The installer stops this copy, installs itself and starts the new one.
        public static void Install(string path) { Process.Start(path, "--install --quiet"); }

        public static void CleanUp()
        {
            foreach (var f in Directory.GetFiles(Path.GetTempPath(), Prefix + "*.exe"))
            {
                // A download still running as the installer is locked; it goes next time.
                try { File.Delete(f); } catch { }
            }
        }

        private static WebClient Client()
        {
            // GitHub's API wants TLS 1.2 and a User-Agent.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var c = new WebClient();
            c.Headers[HttpRequestHeader.UserAgent] = "Copyless/" + CurrentText;
            return c;
        }
    }
}
