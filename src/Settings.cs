/*
 * Holds every user option as static fields that the rest of the program reads directly. Load fills
 * them from settings.ini, and Save writes them all back with explanatory comment lines. On first
 * run Load writes the defaults and reports that it did so. Exclude and ForceKeystroke are
 * process-name sets matched without regard to case. Both are replaced whole rather than edited, so
 * code already holding a set never sees it change. ParseModifiers turns the OCR drag modifier text
 * into a key-code array for the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Copyless
{
    // %AppData%\Copyless\settings.ini . Created with defaults on first load.
    internal static class Settings
    {
        /// <summary>
        /// These flags are volatile so that threads other than the one that loaded or toggled them
        /// see the new value.
        /// </summary>
        public static volatile bool Enabled = true;
        public static volatile bool KeyboardSelection = true;
        public static volatile bool SelectAll = true;
        public static volatile bool SmartPaste = true;
        public static volatile bool MiddleClickPaste = false;
        public static volatile bool UiaFallback = true;
        public static volatile bool Debug = false;
        public static volatile bool AutoUpdate = true;
        public static string LastVersion = "";
        public static string UpdateUrl = "https://api.github.com/repos/copyless/copyless/releases/latest";

        public static string ToggleHotkey = "Ctrl+Alt+C";
        public static string OcrHotkey = "Ctrl+Alt+O";
        public static string OcrDragModifiers = "Ctrl+Alt"; // hold these + drag with left mouse to OCR the box, or "None"
        public static string OcrLanguage = "auto";            // BCP-47 tag (for example en-US) or "auto"
        public static int MinDragPixels = 6;

        private static readonly string[] DefaultExclude = { "mspaint", "paintdotnet", "photoshop", "illustrator",
            "afterfx", "gimp", "gimp-2.10", "krita", "inkscape", "blender", "clipstudiopaint", "aseprite",
            "affinity photo", "photo", "designer", "paintstudio.view", "mypaint", "pinta", "copyless" };

        private static readonly string[] DefaultForce = { "winword", "powerpnt", "onenote", "acrord32",
            "acrobat", "foxitpdfreader", "foxitphantompdf" };

        /// <summary>
        /// Both sets ignore case, so "WINWORD" in the ini matches a process reported as "winword".
        /// </summary>
        public static HashSet<string> Exclude = new HashSet<string>(DefaultExclude, StringComparer.OrdinalIgnoreCase);
        public static HashSet<string> ForceKeystroke = new HashSet<string>(DefaultForce, StringComparer.OrdinalIgnoreCase);

        public static bool IsExcluded(string proc) { return proc != null && Exclude.Contains(proc); }
        public static bool IsForced(string proc) { return proc != null && ForceKeystroke.Contains(proc); }

        /// <summary>
        /// The edit is made on a copy, and the reference is then swapped, so readers mid-lookup
        /// keep a consistent set. Every call also rewrites the ini, which can show the save-failure
        /// warning.
        /// </summary>
        public static void SetExcluded(string proc, bool excluded)
        {
            HashSet<string> n = new HashSet<string>(Exclude, StringComparer.OrdinalIgnoreCase);
            if (excluded) n.Add(proc); else n.Remove(proc);
            Exclude = n;
            Save();
        }

        public static string Dir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Copyless"); }
        }

        public static string FilePath { get { return Path.Combine(Dir, "settings.ini"); } }

        /// <summary>
        /// Returns true only when no file existed and the defaults were just written, which marks a
        /// first run; an existing file gives false. Unknown keys are ignored, and a key repeated
        /// later in the file overrides the earlier line.
        /// </summary>
        public static bool Load()
        {
            if (!File.Exists(FilePath)) { Save(); return true; }
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                // Lines starting with # or ; are comments, and lines without '=' are skipped.
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                // Only the key is lowercased, so keys are case-insensitive while values keep their
                // case.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    // Some ini keys differ from field names: CopyOnCtrlA sets SelectAll,
                    // AccessibilityFallback sets UiaFallback, DebugLog sets Debug, and ForceCtrlC
                    // sets ForceKeystroke. Renaming one side means updating both Load and Save.
                    case "enabled": Enabled = Bool(val, Enabled); break;
                    case "keyboardselection": KeyboardSelection = Bool(val, KeyboardSelection); break;
                    case "copyonctrla": SelectAll = Bool(val, SelectAll); break;
                    case "smartpaste": SmartPaste = Bool(val, SmartPaste); break;
                    case "middleclickpaste": MiddleClickPaste = Bool(val, MiddleClickPaste); break;
                    case "accessibilityfallback": UiaFallback = Bool(val, UiaFallback); break;
                    case "debuglog": Debug = Bool(val, Debug); break;
                    case "autoupdate": AutoUpdate = Bool(val, AutoUpdate); break;
                    case "lastversion": LastVersion = val; break;
                    case "updateurl": UpdateUrl = val; break;
                    case "togglehotkey": ToggleHotkey = val; break;
                    case "ocrhotkey": OcrHotkey = val; break;
                    case "ocrdragmodifiers": OcrDragModifiers = val; break;
                    // A blank value falls back to "auto" rather than storing an empty tag.
                    case "ocrlanguage": OcrLanguage = string.IsNullOrWhiteSpace(val) ? "auto" : val; break;
                    case "mindragpixels":
                        int mdp;
                        // Values below 2 or non-numbers leave the current value. For example,
                        // "MinDragPixels=1" keeps 6.
                        if (int.TryParse(val, out mdp) && mdp >= 2) MinDragPixels = mdp;
                        break;
                    // These lines replace the whole default set, so "Exclude=" with nothing after
                    // it leaves no process excluded.
                    case "exclude": Exclude = List(val); break;
                    case "forcectrlc": ForceKeystroke = List(val); break;
                }
            }
            return false;
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Copyless settings. Edit and save; changes apply when you reopen the tray menu.");
                // bool.ToString writes "True" or "False", which Bool accepts on reload after
                // lowercasing.
                sb.AppendLine("Enabled=" + Enabled);
                sb.AppendLine("# Shift+Arrow / Shift+Home / Ctrl+Shift+End selections are copied when Shift is released.");
                sb.AppendLine("KeyboardSelection=" + KeyboardSelection);
                sb.AppendLine("CopyOnCtrlA=" + SelectAll);
                sb.AppendLine("# Select text and press Ctrl+V right away = replace it with what you had copied before.");
                sb.AppendLine("SmartPaste=" + SmartPaste);
                sb.AppendLine("# Linux-style: middle-click over a text field pastes.");
                sb.AppendLine("MiddleClickPaste=" + MiddleClickPaste);
                sb.AppendLine("# Read selections through Windows UI Automation when Ctrl+C can't be used (terminals, odd apps).");
                sb.AppendLine("AccessibilityFallback=" + UiaFallback);
                sb.AppendLine("ToggleHotkey=" + ToggleHotkey);
                sb.AppendLine("# Frozen-screen OCR snip. Works on games, images, videos, anything on screen.");
                sb.AppendLine("OcrHotkey=" + OcrHotkey);
                sb.AppendLine("# Hold these and drag with the left mouse button to OCR a box live (games). 'None' disables.");
                sb.AppendLine("OcrDragModifiers=" + OcrDragModifiers);
                sb.AppendLine("# auto, or a language tag such as en-US or bg");
                sb.AppendLine("OcrLanguage=" + OcrLanguage);
                sb.AppendLine("MinDragPixels=" + MinDragPixels);
                sb.AppendLine("# Process names (without .exe), comma separated. Selection is never copied in these.");
                // The names are sorted so that the saved file comes out in the same order every
                // time.
                sb.AppendLine("Exclude=" + string.Join(", ", Exclude.OrderBy(s => s)));
                sb.AppendLine("# Apps with their own I-beam cursor: always send Ctrl+C after a drag.");
                sb.AppendLine("ForceCtrlC=" + string.Join(", ", ForceKeystroke.OrderBy(s => s)));
                sb.AppendLine("# Check for new releases every 6 hours and install them automatically.");
                sb.AppendLine("AutoUpdate=" + AutoUpdate);
                sb.AppendLine("# Where new releases are looked up (a GitHub-style latest release feed).");
                sb.AppendLine("UpdateUrl=" + UpdateUrl);
                sb.AppendLine("DebugLog=" + Debug);
                sb.AppendLine("LastVersion=" + LastVersion);
                // UTF8Encoding(false) writes no byte-order mark, so the first line starts cleanly
                // with '#'.
                File.WriteAllText(FilePath, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception e)
            {
                // The change stays in memory for this run; the user is told it will not last.
                MessageBox.Show("The settings could not be saved to " + FilePath + ":\n" + e.Message,
                    "Copyless", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Accepts true/1/yes/on and false/0/no/off in any case; anything else keeps def, so
        /// "maybe" leaves the current setting unchanged.
        /// </summary>
        private static bool Bool(string v, bool def)
        {
            v = v.ToLowerInvariant();
            if (v == "true" || v == "1" || v == "yes" || v == "on") return true;
            if (v == "false" || v == "0" || v == "no" || v == "off") return false;
            return def;
        }

        /// <summary>
        /// Splits on commas, trims each part, strips a trailing ".exe" and drops empties. For
        /// example, "Notepad.exe, , code" gives {Notepad, code}.
        /// </summary>
        private static HashSet<string> List(string v)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in v.Split(','))
            {
                string s = part.Trim();
                if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 4);
                if (s.Length > 0) set.Add(s);
            }
            return set;
        }

        // "None" (or empty) disables the live drag. Order in the ini doesn't matter.
        public static int[] ParseModifiers(string spec)
        {
            // null is the "disabled" result; the same null comes back when no part is recognised,
            // so "Foo" also disables the drag.
            if (string.IsNullOrWhiteSpace(spec) || spec.Trim().Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            List<int> m = new List<int>();
            // Parts are taken in written order and unknown words are skipped. For example,
            // "Shift+Ctrl" gives [0x10, 0x11], and "control" is accepted like "ctrl".
            foreach (string part in spec.Split('+'))
            {
                string k = part.Trim().ToLowerInvariant();
                if (k == "ctrl" || k == "control") m.Add(0x11);
                else if (k == "alt") m.Add(0x12);
                else if (k == "shift") m.Add(0x10);
                else if (k == "win") m.Add(0x5B);
            }
            return m.Count > 0 ? m.ToArray() : null;
        }
    }
}
