namespace Toolbox.Core;

/// <summary>Recognized text on a screenshot; position and size are percentages of the image.</summary>
public sealed record VisualRegion(string Text, float X, float Y, float Width, float Height);

/// <summary>A review rectangle in percentages of the image, with who added it and why.</summary>
public sealed record RedlineNote(string Owner, float X, float Y, float Width, float Height, string Reason);

public static class StudioVisual
{
    public const string Finder = "Toolbox";

    /// <summary>The recognized regions of the shipped redline-sample.png.</summary>
    public static readonly VisualRegion[] RedlineSample =
    [
        new("Checkout", 5, 4, 30, 8),
        new("Order total 48.00", 5, 20, 40, 6),
        new("Delivery date shown after payment", 5, 58, 60, 6),
        new("Pay now", 70, 84, 25, 9)
    ];

    /// <summary>Each region that shares a word of four or more letters with the task becomes a
    /// note; regions are kept in reading order.</summary>
    public static List<RedlineNote> Inspect(string task, IEnumerable<VisualRegion> regions)
    {
        var words = Words(task);
        return [.. regions.OrderBy(region => region.Y).ThenBy(region => region.X)
            .Select(region => (region, shared: Words(region.Text).Intersect(words).ToArray()))
            .Where(match => match.shared.Length > 0)
            .Select(match => new RedlineNote(Finder, match.region.X, match.region.Y, match.region.Width, match.region.Height,
                $"“{match.region.Text}” answers “{string.Join(", ", match.shared)}” from the task."))];
    }

    private static HashSet<string> Words(string text) => StudioText.Words(text);
}

public static class ScreenshotSearch
{
    private static string[] Terms(string query) =>
        query.ToLowerInvariant().Split([' ', '\t', '\n', '\r', '_', '-', '.'], StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Each query term found in the name scores 3, in the text 1; zero means no match.</summary>
    public static int Score(string query, string name, string text) =>
        Terms(query).Sum(term => (name.Contains(term, StringComparison.OrdinalIgnoreCase) ? 3 : 0) +
            (text.Contains(term, StringComparison.OrdinalIgnoreCase) ? 1 : 0));

    /// <summary>Why a file matches by name, or an empty string when it does not.</summary>
    public static string ReasonFor(string file, string query)
    {
        string name = Path.GetFileNameWithoutExtension(file);
        string[] found = [.. Terms(query).Where(term => name.Contains(term, StringComparison.OrdinalIgnoreCase))];
        return found.Length == 0 ? "" : $"File name contains {string.Join(", ", found.Select(term => $"“{term}”"))}";
    }

    /// <summary>At most length characters of text around the first query term, marked with … where cut.</summary>
    public static string Snippet(string query, string text, int length)
    {
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        int at = Terms(query).Select(term => text.IndexOf(term, StringComparison.OrdinalIgnoreCase))
            .Where(index => index >= 0).DefaultIfEmpty(0).Min();
        int start = Math.Max(0, Math.Min(at - length / 4, text.Length - length));
        string part = text.Substring(start, Math.Min(length, text.Length - start));
        return (start > 0 ? "…" : "") + part + (start + part.Length < text.Length ? "…" : "");
    }
}

public static class BoundedOcr
{
    /// <summary>Joins recognized lines into one excerpt of at most limit characters. The confidence
    /// is the share (0–100) of letters, digits and spaces in the text, since garbled OCR is mostly
    /// symbols.</summary>
    public static (string Text, int Confidence) Bound(IEnumerable<string> lines, int limit)
    {
        string text = string.Join(' ', lines.Select(line => line.Trim()).Where(line => line.Length > 0));
        if (text.Length == 0)
        {
            return ("", 0);
        }
        int confidence = 100 * text.Count(c => char.IsLetterOrDigit(c) || c == ' ') / text.Length;
        return (text.Length <= limit ? text : text[..(limit - 1)].TrimEnd() + "…", confidence);
    }
}
