// Stand-in for UI Automation (System.Windows.Automation in UIAutomationClient/UIAutomationTypes),
// only the members CopyEngine calls. On X11 the focused element's selected text is the PRIMARY
// selection, read with Debian's xclip.
using System.Diagnostics;
using System.Text;

namespace System.Windows.Automation
{
    public class AutomationPattern
    {
        internal AutomationPattern() { }
    }

    public class AutomationElement
    {
        private AutomationElement() { }

        // X has one selection owner at a time, so whatever has focus exposes it.
        public static AutomationElement FocusedElement { get { return new AutomationElement(); } }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == TextPattern.Pattern ? new TextPattern() : null;
            return patternObject != null;
        }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        internal TextPattern() { }

        public TextPatternRange[] GetSelection()
        {
            var psi = new ProcessStartInfo("xclip", "-o -selection primary")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (var p = Process.Start(psi))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // xclip fails when nothing is selected: an empty selection, as UIA gives.
                return p.ExitCode == 0 && text.Length > 0 ? new[] { new TextPatternRange(text) } : new TextPatternRange[0];
            }
        }
    }

    public class TextPatternRange
    {
        private readonly string text;

        internal TextPatternRange(string text) { this.text = text; }

        // -1 means the whole range.
        public string GetText(int maxLength)
        {
            return maxLength < 0 || maxLength >= text.Length ? text : text.Substring(0, maxLength);
        }
    }
}
