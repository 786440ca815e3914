/*
 * Windows OCR (WinRT) over image files and screen regions. Positions come back as percentages of
 * the image, as VisualRegion expects.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Toolbox.Core;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Cynofen.Toolbox;

internal static class ScreenOcr
{
    /// <summary>
    /// A new engine is built on each call from the user's profile languages. The null returned when
    /// none can be used becomes an exception, so callers never get a null engine.
    /// </summary>
    static OcrEngine Engine() => OcrEngine.TryCreateFromUserProfileLanguages() ??
        throw new InvalidOperationException("Windows has no OCR language installed.");

    /// <summary>
    /// Whatever the source encoding, the bitmap is converted to premultiplied Bgra8 so the engine
    /// always receives one fixed pixel format.
    /// </summary>
    static async Task<SoftwareBitmap> Decode(IRandomAccessStream stream) =>
        SoftwareBitmap.Convert(await (await BitmapDecoder.CreateAsync(stream)).GetSoftwareBitmapAsync(),
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

    /// <summary>
    /// The bitmap is returned with the result so callers can scale OCR coordinates by its pixel
    /// size.
    /// </summary>
    static async Task<(OcrResult Result, SoftwareBitmap Bitmap)> Read(string path)
    {
        // StorageFile needs an absolute path, so relative paths are resolved first.
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var bitmap = await Decode(stream);
        return (await Engine().RecognizeAsync(bitmap), bitmap);
    }

    /// <summary>
    /// Lines are joined with "\n", whereas RegionText joins with Environment.NewLine.
    /// </summary>
    internal static async Task<string> FileText(string path) =>
        string.Join("\n", (await Read(path)).Result.Lines.Select(line => line.Text));

    internal static async Task<VisualRegion[]> FileRegions(string path)
    {
        var (result, bitmap) = await Read(path);
        // Float sizes keep the percentage maths out of integer division.
        float width = bitmap.PixelWidth, height = bitmap.PixelHeight;
        return [.. result.Lines.Select(line =>
        {
            // A line's box is the union of its word boxes. For example, words spanning x 100–150
            // and 160–220 in a 1000-pixel-wide image give left 10% and width 12%.
            var words = line.Words.Select(word => word.BoundingRect).ToArray();
            double left = words.Min(r => r.X), top = words.Min(r => r.Y);
            double right = words.Max(r => r.X + r.Width), bottom = words.Max(r => r.Y + r.Height);
            return new VisualRegion(line.Text, (float)(left / width * 100), (float)(top / height * 100),
                (float)((right - left) / width * 100), (float)((bottom - top) / height * 100));
        })];
    }

    /// <summary>Captures the region of the screen in physical pixels and reads its text.</summary>
    internal static async Task<string> RegionText(Int32Rect region)
    {
        using var capture = new Bitmap(region.Width, region.Height);
        using (var graphics = Graphics.FromImage(capture))
            graphics.CopyFromScreen(region.X, region.Y, 0, 0, capture.Size);
        // The GDI+ capture is encoded as PNG and decoded again through the WinRT decoder, so both
        // OCR paths share Decode.
        using var memory = new MemoryStream();
        capture.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(memory.ToArray().AsBuffer());
        // Writing leaves the stream positioned at its end, so it is rewound before the decoder
        // reads it.
        stream.Seek(0);
        var result = await Engine().RecognizeAsync(await Decode(stream));
        return string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
    }
}
