// A stand-in for the WinRT OCR API on Linux/Mono (Windows.Media.Ocr): recognition is handed to
// Debian's tesseract (packages tesseract-ocr, tesseract-ocr-eng) through its command line.
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

/// <summary>Recognises text in a bitmap for one language.</summary>
public sealed class OcrEngine
{
    readonly string _tessLang;

    OcrEngine(string tessLang) => _tessLang = tessLang;

    /// <summary>The largest side the engine works with; 2600 is what Windows reports.</summary>
    public static uint MaxImageDimension => 2600;

    /// <summary>An engine for the user's language, or null if it has no tesseract data here.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        // Mono's UI culture stands for the Windows profile language list (it comes from LANG).
        var name = CultureInfo.CurrentUICulture.Name;
        return name.Length == 0 ? null : TryCreateFromLanguage(new Language(name));
    }

    public static bool IsLanguageSupported(Language language) => TesseractLanguage(language) != null;

    public static OcrEngine? TryCreateFromLanguage(Language language) =>
        TesseractLanguage(language) is { } l ? new OcrEngine(l) : null;

    // Only English data is installed (tesseract-ocr-eng), and English is all the callers ask for.
    static string? TesseractLanguage(Language language) =>
        language.LanguageTag.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase) ? "eng" : null;

    /// <summary>Runs `tesseract in.png stdout -l eng` on the bitmap and returns its lines.</summary>
    public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Task.Run(() =>
    {
        var png = Path.Combine(Path.GetTempPath(), "welvevo-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            bitmap.Image.Save(png, ImageFormat.Png);
            var psi = new ProcessStartInfo("tesseract", $"\"{png}\" stdout -l {_tessLang}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var p = Process.Start(psi)!;
            // stderr is drained alongside so a chatty tesseract cannot block on a full pipe.
            var err = p.StandardError.ReadToEndAsync();
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new InvalidOperationException($"tesseract failed ({p.ExitCode}): {err.Result.Trim()}");
            // Windows reports only lines that hold text; tesseract adds blank lines between
            // blocks and a form feed at the end of the page.
            var lines = text.Split('\n')
                .Select(l => l.Trim('\r', '\f', ' ', '\t'))
                .Where(l => l.Length > 0)
                .Select(l => new OcrLine(l))
                .ToList();
            return new OcrResult(lines);
        }
        finally { File.Delete(png); }
    });
}

/// <summary>What the engine read.</summary>
public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;

    public IReadOnlyList<OcrLine> Lines { get; }
}

/// <summary>One line of recognised text, its words separated by spaces.</summary>
public sealed class OcrLine
{
    internal OcrLine(string text) => Text = text;

    public string Text { get; }
}
