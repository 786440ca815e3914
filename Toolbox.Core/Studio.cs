/*
 * Text checks for a writing studio, each returning rows with an optional evidence string. The
 * shared StudioText helpers cut input into trimmed non-empty lines and into sets of lowercase
 * words of four or more characters. Several checks are built from these helpers: claim support
 * against sources, opposite requirements, and repeated mix notes. Alongside them, BrandStress
 * rates logo colours with the WCAG contrast formula and reads PNG or JPEG sizes, and DemoBuilder
 * times a 20-second script.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record StudioRow(string Title, string Detail, string? Evidence = null);

public sealed record StudioResult(string Summary, IReadOnlyList<StudioRow> Rows);

internal static partial class StudioText
{
    /// <summary>
    /// Trimming also removes the \r of Windows line breaks.
    /// </summary>
    public static string[] Lines(string text) =>
        [.. text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0)];

    /// <summary>
    /// Only runs of four or more letters or digits count, so short words such as "no" or "the"
    /// never take part in any comparison.
    /// </summary>
    public static HashSet<string> Words(string text) =>
        [.. WordPattern().Matches(text.ToLowerInvariant()).Select(match => match.Value).Where(word => word.Length > 3)];

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex WordPattern();
}

/// <summary>Checks each draft claim against the source passages: a claim is supported when one
/// passage holds at least 60% of its words of four letters or more.</summary>
public static class SourceLedger
{
    public static StudioResult Review(string claims, string passages)
    {
        string[] claimLines = StudioText.Lines(claims), sources = StudioText.Lines(passages);
        if (claimLines.Length == 0 || sources.Length == 0)
        {
            throw new InvalidDataException("Enter at least one claim and one source passage.");
        }
        var rows = claimLines.Select(claim =>
        {
            var words = StudioText.Words(claim);
            // The share is the fraction of the claim's distinct words that also occur in the
            // source. For "Revenue grew twelve percent", a source holding revenue, grew and
            // percent scores 3/4 = 0.75. A claim with no qualifying words scores 0 and so needs a
            // source. MaxBy keeps the first source among equal best shares.
            var best = sources.Select(source => (source, share: words.Count == 0 ? 0 :
                    (double)words.Count(StudioText.Words(source).Contains) / words.Count))
                .MaxBy(match => match.share);
            return best.share >= 0.6
                ? new StudioRow("Supported", claim, best.source)
                : new StudioRow("Needs a source", claim);
        }).ToArray();
        return new($"{rows.Count(row => row.Evidence is not null)} of {rows.Length} claims supported.", rows);
    }

    /// <summary>The reviewed claims as a Markdown checklist, one line per claim.</summary>
    public static string Export(string claims) =>
        "# Source ledger\n\n" + string.Join("\n", StudioText.Lines(claims).Select(claim => "- [ ] " + claim)) + "\n";
}

public static partial class StudioChecks
{
    /// <summary>Finds requirement pairs that say opposite things about the same subject: one line
    /// forbids (must not, never, no) what another asks for, with most of their words shared.</summary>
    public static StudioResult ClosedCaptions(string requirements)
    {
        string[] lines = StudioText.Lines(requirements);
        if (lines.Length == 0)
        {
            throw new InvalidDataException("Enter the requirements, one per line.");
        }
        var rows = new List<StudioRow>();
        for (int i = 0; i < lines.Length; i++)
        {
            for (int j = i + 1; j < lines.Length; j++)
            {
                if (Negative(lines[i]) == Negative(lines[j]))
                {
                    continue;
                }
                // Negation phrases are blanked before comparing, so that the forbidding word
                // itself never counts as shared.
                var first = StudioText.Words(Negation().Replace(lines[i], " "));
                var second = StudioText.Words(Negation().Replace(lines[j], " "));
                int shared = first.Count(second.Contains);
                // At least half of the smaller word set must be shared. "Videos must show
                // captions" gives videos, must, show, captions, and "Videos must not show
                // captions" gives videos, show, captions. Those share 3, and 6 ≥ min(4, 3), so the
                // pair is a conflict.
                if (shared > 0 && shared * 2 >= Math.Min(first.Count, second.Count))
                {
                    // The line numbers count non-empty lines only, since blank lines were dropped
                    // by StudioText.Lines.
                    rows.Add(new StudioRow($"Lines {i + 1} and {j + 1} conflict", lines[i], lines[j]));
                }
            }
        }
        return new(rows.Count == 0 ? "No conflicting requirements found." : $"{rows.Count} possible conflicts.", rows);
    }

    private static bool Negative(string line) => Negation().IsMatch(line);

    [GeneratedRegex(@"\b(must not|mustn't|should not|shouldn't|never|cannot|can't|no)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Negation();
}

public static class MixRecall
{
    /// <summary>Lists the lines that repeat, which a recalled mix note should not.</summary>
    public static StudioResult Audit(string notes)
    {
        // Case is ignored when grouping, and each row shows the text of the first occurrence.
        var repeated = StudioText.Lines(notes).GroupBy(line => line, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => new StudioRow("Repeated", group.Key, $"{group.Count()} times")).ToArray();
        return new(repeated.Length == 0 ? "No repeated lines." : $"{repeated.Length} repeated lines.", repeated);
    }
}

public sealed record BrandRow(string Title, string Detail);

/// <summary>A logo and its swatches. Image is the app's decoded picture; Core only reads the file's
/// header for its size.</summary>
public sealed record BrandAssessment(string Name, object? Image, string Foreground, string Background,
    int Width, int Height, IReadOnlyList<BrandRow> Rows, IReadOnlyList<string> Findings)
{
    /// <summary>
    /// This is recomputed on each read, and it throws FormatException when a swatch is not #RRGGBB.
    /// </summary>
    public double Contrast => BrandStress.ContrastRatio(Foreground, Background);

    public string ContrastText => Contrast.ToString("0.00", CultureInfo.InvariantCulture) + ":1";

    public string Summary => $"Selected swatches contrast {ContrastText}." +
        (Contrast < 4.5 ? " Small text needs 4.50:1." : " Small text stays readable.");

    public string FullSummary => string.Join(" ", [Summary, .. Findings, .. Rows.Select(row => $"{row.Title}: {row.Detail}")]);

    public string Report() =>
        $"# Brand Stress Test: {Name}\n\n{Summary}\n\n" +
        string.Join("\n", Rows.Select(row => $"- **{row.Title}:** {row.Detail}")) +
        (Findings.Count == 0 ? "" : "\n\n" + string.Join("\n", Findings.Select(finding => "- " + finding)));
}

public static class BrandStress
{
    /// <summary>Each context, the height the wordmark gets there, and the contrast it needs.</summary>
    private static readonly (string Title, int Height, double Needed)[] Contexts =
        [("Thumbnail", 48, 4.5), ("Packaging", 120, 4.5), ("Storefront", 600, 3.0)];

    public static BrandAssessment Inspect(string name, object? image, StreamReader file, string foreground, string background)
    {
        using (file)
        {
            var (width, height) = ImageSize(file.BaseStream);
            // Disposing the reader also closes its stream, after ImageSize has read the header.
            return From(new BrandAssessment(name, image, foreground.Trim(), background.Trim(), width, height, [], []), image, true);
        }
    }

    public static BrandAssessment Sample() =>
        From(new BrandAssessment("Sample wordmark", null, "#51b59d", "#182130", 1200, 400, [], []), null, true);

    /// <summary>Rates the swatches in each context; with image findings, also how far the logo is
    /// scaled down for the thumbnail.</summary>
    public static BrandAssessment From(BrandAssessment source, object? image, bool withImageFindings)
    {
        double contrast = ContrastRatio(source.Foreground, source.Background);
        var rows = Contexts.Select(context => new BrandRow(context.Title,
            contrast >= context.Needed ? $"Readable at {context.Height}px." :
                $"Contrast {contrast.ToString("0.00", CultureInfo.InvariantCulture)}:1 is below {context.Needed.ToString("0.0", CultureInfo.InvariantCulture)}:1 at {context.Height}px.")).ToArray();
        var findings = new List<string>();
        // The height check keeps the thumbnail width from dividing by zero. A 1200×400 image gives
        // 1200 * 48 / 400 = 144, so it becomes 144×48. Integer division rounds down, and Math.Max
        // keeps a very tall image at least 1 wide.
        if (withImageFindings && source.Height > 0)
        {
            findings.Add($"The {source.Width}×{source.Height} image shrinks to {Math.Max(1, source.Width * 48 / source.Height)}×48 on a thumbnail.");
            if (source.Height < 120)
            {
                findings.Add("The image is shorter than the packaging size and will be upscaled.");
            }
        }
        return source with { Image = image, Rows = rows, Findings = findings };
    }

    /// <summary>The WCAG contrast ratio of two #RRGGBB colours.</summary>
    public static double ContrastRatio(string first, string second)
    {
        double a = Luminance(first), b = Luminance(second);
        // Ratios run from 1 for equal colours up to 21 for white on black, which is (1 + 0.05) /
        // (0 + 0.05).
        return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
    }

    private static double Luminance(string colour)
    {
        string hex = colour.Trim().TrimStart('#');
        if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
        {
            throw new FormatException($"“{colour}” is not a #RRGGBB colour.");
        }
        double Channel(int shift)
        {
            double c = (value >> shift & 0xFF) / 255.0;
            // This is the sRGB linearisation: a dark channel scales linearly, and a brighter one
            // follows the 2.4 power curve.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(16) + 0.7152 * Channel(8) + 0.0722 * Channel(0);
    }

    /// <summary>Width and height from a PNG's IHDR or a JPEG's start-of-frame marker.</summary>
    public static (int Width, int Height) ImageSize(Stream stream)
    {
        using var reader = new BinaryReader(stream, Encoding.ASCII, true);
        byte[] head = reader.ReadBytes(24);
        // A PNG starts with 0x89 then "PNG". Its IHDR chunk stores width and height as big-endian
        // 32-bit values at bytes 16 and 20.
        if (head.Length == 24 && head[0] == 0x89 && head[1] == (byte)'P')
        {
            return (BigEndian(head, 16), BigEndian(head, 20));
        }
        if (head.Length >= 4 && head[0] == 0xFF && head[1] == 0xD8)
        {
            // Seeks just past the JPEG start-of-image marker and scans segment by segment. Bytes
            // other than 0xFF are stepped over one at a time.
            stream.Position = 2;
            while (stream.Position < stream.Length)
            {
                if (reader.ReadByte() != 0xFF)
                {
                    continue;
                }
                byte marker = reader.ReadByte();
                byte[] length = reader.ReadBytes(2);
                // SOF0–SOF3 markers begin with one precision byte, then height and width, each two
                // bytes big-endian.
                if (marker is >= 0xC0 and <= 0xC3)
                {
                    byte[] frame = reader.ReadBytes(5);
                    return (frame[3] << 8 | frame[4], frame[1] << 8 | frame[2]);
                }
                // A segment's length includes its own two length bytes, which have already been
                // read, so the remaining payload is skipped.
                stream.Position += (length[0] << 8 | length[1]) - 2;
            }
        }
        throw new InvalidDataException("Choose a PNG or JPEG image.");
    }

    private static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
}

public sealed record DemoPackage(string Project, List<string> Screens, string Captions);

public sealed record DemoScript(string Script);

/// <summary>Turns a project description and one caption per screenshot into a 20-second script:
/// a 3-second opening, the screenshots sharing 14 seconds, and a 3-second close. A screenshot
/// without a caption is named from its file.</summary>
public static class DemoBuilder
{
    public static DemoScript Build(DemoPackage package)
    {
        string project = string.Join(' ', StudioText.Lines(package.Project));
        string[] captions = StudioText.Lines(package.Captions);
        if (project.Length == 0 || package.Screens.Count == 0)
        {
            throw new InvalidDataException("Describe the project and choose at least one screenshot.");
        }
        if (captions.Length > package.Screens.Count)
        {
            throw new InvalidDataException($"Write one caption per screenshot: {package.Screens.Count} screenshots, {captions.Length} captions.");
        }
        var script = new StringBuilder().AppendLine($"0:00–0:03 · {project}");
        // The screens share 14 seconds evenly, and Time rounds half to even. With four screens
        // each gets 3.5 s, giving 0:03–0:06, 0:06–0:10, 0:10–0:14 and 0:14–0:17, since 6.5 rounds
        // to 6 and 13.5 to 14.
        double each = 14.0 / package.Screens.Count;
        for (int i = 0; i < package.Screens.Count; i++)
        {
            // When there are fewer captions than screens, the later screens take "Show" plus their
            // file name.
            string caption = i < captions.Length ? captions[i] : "Show " + Path.GetFileNameWithoutExtension(package.Screens[i]);
            script.AppendLine($"{Time(3 + i * each)}–{Time(3 + (i + 1) * each)} · {package.Screens[i]} · {caption}");
        }
        return new(script.AppendLine("0:17–0:20 · Try it today.").ToString());
    }

    /// <summary>
    /// The minute is fixed at 0, which holds because every time here stays within 0–20 seconds.
    /// </summary>
    private static string Time(double seconds) => $"0:{(int)Math.Round(seconds):00}";
}
