// PLACEHOLDER
namespace Copyless {
    internal class ReleaseInfo { public string Tag; public System.Version Version; }
}
