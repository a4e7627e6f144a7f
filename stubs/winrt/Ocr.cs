// Stand-in for Windows.Globalization and Windows.Media.Ocr (WinRT): recognition is handed to
// Debian's tesseract (tesseract-ocr, tesseract-ocr-eng), whose language codes (eng, deu...)
// map to language tags through CultureInfo and back.
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
    public class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }

        public string LanguageTag { get; }
    }
}

namespace Windows.Media.Ocr
{
    public class OcrLine
    {
        public string Text { get; internal set; }
    }

    public class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public class OcrEngine
    {
        private string code;

        public static uint MaxImageDimension { get { return 10000; } }

        // Installed codes that name no culture (osd, equ) are left out.
        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get
            {
                var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
                return Tesseract("--list-langs", null).Skip(1)
                    .Select(c => cultures.FirstOrDefault(x => x.ThreeLetterISOLanguageName == c))
                    .Where(x => x != null).Select(x => new Language(x.Name)).ToList();
            }
        }

        // en-US and en both give eng; null when it is not installed.
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            string code = new CultureInfo(language.LanguageTag).ThreeLetterISOLanguageName;
            return Tesseract("--list-langs", null).Contains(code) ? new OcrEngine { code = code } : null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Operation<OcrResult>(() => new OcrResult
            {
                Lines = Tesseract("stdin stdout -l " + code, bitmap).Select(l => new OcrLine { Text = l }).ToList()
            });
        }

        // Runs tesseract with the image as PNG on stdin and returns the non-empty lines it
        // prints; a failed run throws with what it wrote on stderr.
        private static string[] Tesseract(string args, SoftwareBitmap image)
        {
            using (var p = Process.Start(new ProcessStartInfo("tesseract", args)
            {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            }))
            {
                if (image != null) image.Pixels.Save(p.StandardInput.BaseStream, ImageFormat.Png);
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                var lines = p.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim('\f', '\r', ' '));
                p.WaitForExit();
                if (p.ExitCode != 0) throw new System.InvalidOperationException("tesseract: " + err.Result.Trim());
                return lines.Where(l => l.Length > 0).ToArray();
            }
        }
    }
}
