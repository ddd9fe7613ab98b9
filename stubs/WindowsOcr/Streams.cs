// A stand-in for the WinRT OCR API on Linux/Mono (Windows.Storage.Streams); the recognition
// itself is handed to tesseract.
namespace Windows.Storage.Streams;

/// <summary>A WinRT stream; here only a wrapper that the bitmap decoder reads.</summary>
public interface IRandomAccessStream : IDisposable { }

/// <summary>The wrapper AsRandomAccessStream returns over a .NET stream.</summary>
sealed class StreamAdapter(Stream inner) : IRandomAccessStream
{
    public Stream Inner { get; } = inner;

    // As on Windows, closing the WinRT view closes the stream beneath it.
    public void Dispose() => Inner.Dispose();
}
