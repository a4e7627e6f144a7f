// PLACEHOLDER
namespace Copyless {
    internal class Toast { public void Pop(string title, string text, bool warn) { } }
}
