// A stand-in for the WinRT OCR API on Linux/Mono (the System.IO stream bridge from
// System.Runtime.WindowsRuntime); the recognition itself is handed to tesseract.
using Windows.Storage.Streams;

namespace System.IO;

/// <summary>Turns .NET streams into the WinRT streams the decoder takes.</summary>
public static class WindowsRuntimeStreamExtensions
{
    public static IRandomAccessStream AsRandomAccessStream(this Stream stream) =>
        new StreamAdapter(stream ?? throw new ArgumentNullException(nameof(stream)));
}
