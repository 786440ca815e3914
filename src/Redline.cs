/*
 * Screenshot Redline's image side: decoding the screenshot, keeping crops inside it, and joining
 * the decoded image with the review notes that Toolbox.Core finds.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Toolbox.Core;

namespace Cynofen.Toolbox;

/// <summary>A pixel rectangle; the decoded image rides along when it is a whole screenshot.</summary>
internal sealed record PixelSize(int X, int Y, int Width, int Height)
{
    public BitmapSource? Image { get; init; }
}

internal static class PixelSizes
{
    public static void With(byte[] data, Action<PixelSize> use)
    {
        var image = BitmapFrame.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        use(new PixelSize(0, 0, image.PixelWidth, image.PixelHeight) { Image = image });
    }

    /// <summary>The crop clipped to the image and at least one pixel each way.</summary>
    public static PixelSize WithLimit(BitmapSource image, PixelSize crop)
    {
        int x = Math.Clamp(crop.X, 0, image.PixelWidth - 1), y = Math.Clamp(crop.Y, 0, image.PixelHeight - 1);
        return new(x, y, Math.Clamp(crop.Width, 1, image.PixelWidth - x), Math.Clamp(crop.Height, 1, image.PixelHeight - y));
    }
}

internal sealed record RedlineReview(BitmapSource Image, string Task, List<RedlineNote> Notes)
{
    public string Report() =>
        $"Task: {Task}{Environment.NewLine}" + string.Join(Environment.NewLine, Notes.Select(note =>
            $"{note.Owner} · {note.X:N0}, {note.Y:N0}, {note.Width:N0}, {note.Height:N0} · {note.Reason}"));
}

internal static class Redline
{
    /// <summary>Given notes are kept as they are; otherwise the screenshot's text is matched
    /// against the task (the shipped sample uses its known regions).</summary>
    public static RedlineReview Analyze(PixelSize size, StreamReader screenshot, string task, List<RedlineNote>? notes = null)
    {
        using (screenshot)
        {
            string path = ((FileStream)screenshot.BaseStream).Name;
            if (notes is null)
            {
                VisualRegion[] regions = Path.GetFileName(path) == "redline-sample.png" ? StudioVisual.RedlineSample
                    : Task.Run(() => ScreenOcr.FileRegions(path)).GetAwaiter().GetResult();
                notes = StudioVisual.Inspect(task, regions);
            }
            return new(size.Image!, task, [.. notes]);
        }
    }
}
