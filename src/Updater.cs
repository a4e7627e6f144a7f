// PLACEHOLDER
namespace Copyless {
    internal static class Updater {
        public static string CurrentText { get { return "1.0.0"; } }
        public static void CleanUp() { }
        public static ReleaseInfo GetLatest() { throw new System.Exception("x"); }
        public static bool IsNewer(ReleaseInfo i) { return false; }
        public static string Download(ReleaseInfo i) { return null; }
        public static void Install(string path) { }
    }
}
