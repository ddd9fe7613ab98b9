namespace WelveVo.Tests;

// OCR runs through stubs/WindowsOcr, which hands the bitmap to tesseract.
public class OcrTests
{
    [Fact]
    public async Task ReadsTheTextOfASnip()
    {
        using var bmp = new Bitmap(420, 90);
        using (var g = Graphics.FromImage(bmp))
        using (var font = new Font(FontFamily.GenericSansSerif, 36))
        {
            g.Clear(Color.White);
            g.DrawString("WELVEVO 42", font, Brushes.Black, 10, 10);
        }

        Assert.Equal("WELVEVO 42", await OcrService.ReadTextAsync(bmp));
    }

    [Fact]
    public async Task AThinStripWiderThanTheEngineLimitStillGivesABitmap()
    {
        // Shrinking 3000x1 to the 2600 limit would leave it 0 pixels high without the 1-pixel floor.
        using var bmp = new Bitmap(3000, 1);
        Assert.Equal("", await OcrService.ReadTextAsync(bmp));
    }
}
