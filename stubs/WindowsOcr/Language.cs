// A stand-in for the WinRT OCR API on Linux/Mono (Windows.Globalization.Language); the
// recognition itself is handed to tesseract.
namespace Windows.Globalization;

/// <summary>A BCP-47 language tag such as "en-GB".</summary>
public sealed class Language
{
    public Language(string languageTag)
    {
        // WinRT rejects an empty tag; callers treat the exception as "not available".
        if (string.IsNullOrWhiteSpace(languageTag)) throw new ArgumentException("Empty language tag.", nameof(languageTag));
        LanguageTag = languageTag;
    }

    /// <summary>The tag as given.</summary>
    public string LanguageTag { get; }
}
