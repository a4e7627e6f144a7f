// PLACEHOLDER - replaced by the real CopyEngine.
namespace Copyless {
    internal class CopyEngine {
        public CopyEngine(TrayApp app) { }
        public InputWatcher Watcher;
        public void Start() { }
    }
}
