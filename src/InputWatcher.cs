// PLACEHOLDER - replaced by the real InputWatcher.
namespace Copyless {
    internal class InputWatcher {
        public InputWatcher(CopyEngine engine, TrayApp app) { }
        public volatile bool OcrDragging;
        public Native.POINT OcrStart, OcrCurrent;
        public void Start() { }
        public void Stop() { }
    }
}
