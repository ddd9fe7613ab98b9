using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace WelveVo.Core;

/// <summary>
/// Reads text out of a screen selection using the OCR engine built into Windows. It uses the
/// user's profile languages, falling back to English (UK, then US) where that is installed.
/// </summary>
public static class OcrService
{
    public static async Task<string> ReadTextAsync(Bitmap image)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
                  ?? TryLang("en-GB") ?? TryLang("en-US")
                  ?? throw new InvalidOperationException(
                      "Windows text recognition (OCR) is not installed on this computer.\r\n" +
                      "Ask IT to add the English OCR language feature (Language.OCR~~~en-GB~0.0.1.0).");

        // Small rendered text recognises far better larger. OCR caps the working size, so scale no
        // further than it accepts or a selection would come back empty.
        double s = image.Width < 900 ? 2.0 : 1.0;
        int maxDim = (int)OcrEngine.MaxImageDimension;
        // The image is shrunk when a side is larger than the engine's maximum. For example,
        // 850x5000 with a limit of 2600 gives a scale of 0.52 instead of 2.0.
        s = Math.Min(s, Math.Min(maxDim / (double)image.Width, maxDim / (double)image.Height));

        // Each side is at least 1 pixel, so a very thin selection still produces a valid bitmap.
        using var scaled = new Bitmap(Math.Max(1, (int)(image.Width * s)),
                                      Math.Max(1, (int)(image.Height * s)),
                                      PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(scaled))
        { g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic; g.DrawImage(image, 0, 0, scaled.Width, scaled.Height); }

        using var ms = new MemoryStream();
        // A PNG round-trip turns the GDI+ bitmap into a stream the WinRT decoder accepts.
        scaled.Save(ms, ImageFormat.Png);
        ms.Position = 0;
        using IRandomAccessStream stream = ms.AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(bitmap);

        // Lines are joined with CRLF to match the line endings used elsewhere, then sanitised and
        // trimmed.
        return TextTokens.Sanitise(string.Join("\r\n", result.Lines.Select(l => l.Text))).Trim();
    }

    static OcrEngine? TryLang(string tag)
    {
        try
        {
            var lang = new Language(tag);
            // Any failure, including an invalid tag, gives null, so the caller moves on to the
            // next fallback language.
            return OcrEngine.IsLanguageSupported(lang) ? OcrEngine.TryCreateFromLanguage(lang) : null;
        }
        catch { return null; }
    }
}
