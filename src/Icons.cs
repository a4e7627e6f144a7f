// PLACEHOLDER
namespace Copyless {
    internal static class Icons {
        public static System.Drawing.Icon Tray(bool on) { return System.Drawing.SystemIcons.Application; }
        public static void WriteIco(string path) { }
    }
}
