/*
 * Estimates where each SRT caption sits on a 1080×1920 frame and reports which named overlays it
 * runs into. Parse turns the pasted blocks into cues with millisecond times. Review then gives
 * each cue a box sized from its character and line counts and intersects it with every distinct
 * overlay. Summary lists the cues that have any overlap.
 */
using System.Globalization;
using System.Text;

namespace Toolbox.Core;

/// <summary>A box on a 1080×1920 (9:16) frame, in pixels.</summary>
public sealed record SafeAreaBox(double Left, double Top, double Right, double Bottom)
{
    public SafeAreaBox? Intersect(SafeAreaBox other)
    {
        var box = new SafeAreaBox(Math.Max(Left, other.Left), Math.Max(Top, other.Top),
            Math.Min(Right, other.Right), Math.Min(Bottom, other.Bottom));
        // Edges that only touch do not count as overlap. A caption ending at y = 1700 and the
        // description starting at 1700 give Top == Bottom, so the result is null.
        return box.Right > box.Left && box.Bottom > box.Top ? box : null;
    }
}

public sealed record SafeAreaOverlay(string Name, SafeAreaBox Box);

public sealed record SafeAreaHit(string Overlay, SafeAreaBox Overlap);

public sealed record SafeAreaCue(int Index, string Start, string End, long StartMs, long EndMs, string Text,
    SafeAreaBox Box, IReadOnlyList<SafeAreaHit> Hits);

public sealed record SafeAreaReport(IReadOnlyList<SafeAreaCue> Cues, IReadOnlyList<SafeAreaOverlay> Overlays, long DurationMs)
{
    public IReadOnlyList<SafeAreaCue> Covered => [.. Cues.Where(cue => cue.Hits.Count > 0)];
}

/// <summary>Checks SRT captions against a short-video player's overlays. Caption bounds use a fixed
/// 30 px per character and 60 px per line, centred, with the last line at the bottom edge.</summary>
public static class SubtitleSafeArea
{
    public const double FrameWidth = 1080, CharacterWidth = 30, LineHeight = 60;

    /// <summary>The fixed player profile: status bar, action buttons on the right, description.</summary>
    public static readonly IReadOnlyList<SafeAreaOverlay> Profile =
    [
        new("Status bar", new(0, 0, 1080, 120)),
        new("Action buttons", new(930, 900, 1080, 1700)),
        new("Description", new(0, 1700, 1080, 1920))
    ];

    public static SafeAreaReport Run(string srt, int bottomEdge) =>
        Review(srt, Profile, bottomEdge, StringComparer.OrdinalIgnoreCase);

    /// <summary>Overlays with the same name under the comparer count once.</summary>
    public static SafeAreaReport Review(string srt, IReadOnlyList<SafeAreaOverlay> overlays, double bottomEdge, StringComparer names)
    {
        // DistinctBy keeps the first overlay of each name.
        var layers = overlays.DistinctBy(overlay => overlay.Name, names).ToArray();
        var cues = Parse(srt).Select(cue =>
        {
            string[] lines = cue.Text.Split('\n');
            double width = Math.Min(FrameWidth, lines.Max(line => line.Length) * CharacterWidth);
            var box = new SafeAreaBox((FrameWidth - width) / 2, bottomEdge - lines.Length * LineHeight, (FrameWidth + width) / 2, bottomEdge);
            return cue with
            {
                Box = box,
                Hits = [.. layers.Select(layer => (layer.Name, overlap: box.Intersect(layer.Box)))
                    .Where(hit => hit.overlap is not null).Select(hit => new SafeAreaHit(hit.Name, hit.overlap!))]
            };
        }).ToArray();
        // Parse throws on empty input, so Max always has cues. The duration floor of 1 ms keeps it
        // positive.
        return new(cues, layers, Math.Max(1, cues.Max(cue => cue.EndMs)));
    }

    public static string Summary(SafeAreaReport report)
    {
        var text = new StringBuilder($"{report.Covered.Count} of {report.Cues.Count} cues overlap the player overlays.");
        foreach (var cue in report.Covered)
        {
            text.Append($"\nCue {cue.Index} ({cue.Start} → {cue.End}) is under {string.Join(", ", cue.Hits.Select(hit => hit.Overlay))}: {cue.Text.Replace('\n', ' ')}");
        }
        return text.ToString();
    }

    private static IEnumerable<SafeAreaCue> Parse(string srt)
    {
        // Carriage returns are dropped so that blank lines split the blocks. Because Parse is an
        // iterator, these errors surface while Review enumerates it.
        var blocks = srt.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(block => block.Trim('\n')).Where(block => block.Trim().Length > 0).ToArray();
        if (blocks.Length == 0)
        {
            throw new InvalidDataException("Paste SRT subtitles first.");
        }
        foreach (var block in blocks)
        {
            string[] lines = block.Split('\n');
            string[] times = lines.Length < 3 ? [] : lines[1].Split("-->", StringSplitOptions.TrimEntries);
            // A block needs an integer index line, a "start --> end" line and at least one text
            // line.
            if (!int.TryParse(lines[0].Trim(), out int index) || times.Length != 2)
            {
                throw new InvalidDataException($"This SRT block is not an index, a time range and text: “{lines[0]}”.");
            }
            yield return new SafeAreaCue(index, times[0], times[1], Milliseconds(times[0]), Milliseconds(times[1]),
                string.Join('\n', lines[2..].Select(line => line.Trim())), new(0, 0, 0, 0), []);
        }
    }

    /// <summary>
    /// This needs the exact hh:mm:ss,fff form, so "00:01:02,500" becomes 62500.
    /// </summary>
    private static long Milliseconds(string time) =>
        TimeSpan.TryParseExact(time, @"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture, out var span)
            ? (long)span.TotalMilliseconds : throw new InvalidDataException($"“{time}” is not an SRT time.");
}
