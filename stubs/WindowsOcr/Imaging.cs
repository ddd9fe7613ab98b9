// A stand-in for the WinRT OCR API on Linux/Mono (Windows.Graphics.Imaging); the recognition
// itself is handed to tesseract.
using System.Drawing;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>Pixel layouts (WinRT values).</summary>
public enum BitmapPixelFormat { Bgra8 = 87 }

/// <summary>Alpha handling (WinRT values).</summary>
public enum BitmapAlphaMode { Premultiplied = 0 }

/// <summary>Decodes an encoded image (PNG here) into a bitmap.</summary>
public sealed class BitmapDecoder
{
    readonly byte[] _data;

    BitmapDecoder(byte[] data) => _data = data;

    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        var inner = ((StreamAdapter)stream).Inner;
        var copy = new MemoryStream();
        inner.CopyTo(copy);
        return Task.FromResult(new BitmapDecoder(copy.ToArray()));
    }

    /// <summary>
    /// Decodes the image. The format and alpha mode are accepted for the callers' sake only:
    /// tesseract reads the bitmap from a PNG, so the in-memory layout makes no difference.
    /// </summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha)
    {
        // GDI+ needs its source stream for the bitmap's lifetime, so a copy is made and the
        // temporary stream let go.
        using var src = new Bitmap(new MemoryStream(_data));
        return Task.FromResult(new SoftwareBitmap(new Bitmap(src)));
    }
}

/// <summary>A decoded bitmap.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(Bitmap image) => Image = image;

    internal Bitmap Image { get; }

    public void Dispose() => Image.Dispose();
}
