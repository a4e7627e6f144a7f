// PLACEHOLDER
namespace System.Windows.Automation { public class AutomationElement { } }
