/*
 * Checks the lines written above a marker line against the lines of a source note below it. Run
 * splits the text at the marker, numbers the non-blank lines of each half and pairs each recalled
 * line with the source line of highest word overlap. That overlap, together with a comparison of
 * the numbers in both lines, gives the verdict. Source lines that no recalled line reached at the
 * weak threshold are returned as Missing.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>
/// Line counts blank lines too and restarts at 1 after the marker, so it points into the recall
/// half or the source half, not into the whole text.
/// </summary>
public sealed record MemoryQuote(int Line, string Text);

/// <summary>Verdict is strong, weak or wrong; Evidence is the source line it was judged against.</summary>
public sealed record MemoryJudgment(string Verdict, MemoryQuote Recall, MemoryQuote? Evidence, string Reason);

public class MemoryReport
{
    public IReadOnlyList<MemoryJudgment> Judgments { get; init; } = [];
    public IReadOnlyList<MemoryQuote> Missing { get; init; } = [];
}

/// <summary>
/// Compares each recalled line with the source note's lines by shared words. A recalled line whose
/// numbers differ from its best source line is wrong even when the words match.
/// </summary>
public sealed partial class MemoryCheck : MemoryReport
{
    public const string Marker = "--- SOURCE NOTE ---";
    /// <summary>
    /// Thresholds on the ratio from Overlap: 0.6 or above is strong, from 0.3 up to 0.6 is weak,
    /// and below 0.3 the line is wrong with no evidence.
    /// </summary>
    const double StrongOverlap = 0.6, WeakOverlap = 0.3;

    public IReadOnlyList<MemoryJudgment> Results => Judgments;
    public IReadOnlyList<string> Notes { get; init; } = [];
    public int Strong => Judgments.Count(item => item.Verdict == "strong");
    public int Weak => Judgments.Count(item => item.Verdict == "weak");
    public int Wrong => Judgments.Count(item => item.Verdict == "wrong");

    public static MemoryCheck Run(string? text)
    {
        var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
        var split = Array.FindIndex(lines, line => line.Trim() == Marker);
        if (split < 0) throw new FormatException($"Put {Marker} on its own line between your recall and the source note.");
        var recall = Quotes(lines[..split]);
        var source = Quotes(lines[(split + 1)..]);
        if (recall.Count == 0 || source.Count == 0)
            throw new FormatException("Write what you remember above the marker and paste the source note below it.");
        var judgments = new List<MemoryJudgment>();
        var matched = new HashSet<MemoryQuote>();
        foreach (var item in recall)
        {
            // Source is never empty here, so MaxBy always yields a pair; on a tie it keeps the
            // earlier source line.
            var (best, overlap) = source.Select(quote => (quote, Overlap(item.Text, quote.Text))).MaxBy(pair => pair.Item2);
            // A source line counts as reached even when the recalled line is then judged wrong for
            // its numbers.
            if (overlap >= WeakOverlap) matched.Add(best);
            // Numbers only condemn a recalled line that has some: "met 3 times" against "met 4
            // times" shares {met, times} for an overlap of 1.0, but {3} and {4} differ, so it is
            // wrong. A recalled line with no digits passes whatever numbers the source holds.
            if (overlap < WeakOverlap)
                judgments.Add(new("wrong", item, null, "Nothing in the source note supports this."));
            else if (!Numbers(item.Text).SetEquals(Numbers(best.Text)) && Numbers(item.Text).Count > 0)
                judgments.Add(new("wrong", item, best, "The numbers differ from the source."));
            else
                judgments.Add(new(overlap >= StrongOverlap ? "strong" : "weak", item, best,
                    overlap >= StrongOverlap ? "Most of the source line's words are recalled." : "Only part of the source line is recalled."));
        }
        var missing = source.Where(quote => !matched.Contains(quote)).ToList();
        List<string> notes = missing.Count == 0 ? ["Every source line matched something you recalled."] : [];
        return new() { Judgments = judgments, Missing = missing, Notes = notes };
    }

    static List<MemoryQuote> Quotes(string[] lines) =>
        lines.Select((line, index) => new MemoryQuote(index + 1, line.Trim())).Where(quote => quote.Text.Length > 0).ToList();

    /// <summary>Shared words over the words of both lines, counting words of three letters or more.</summary>
    static double Overlap(string first, string second)
    {
        var a = Words(first); var b = Words(second);
        // Shared words over all words: "cats eat fish" against "cats eat mice" gives {cats, eat}
        // over {cats, eat, fish, mice}, 2/4 = 0.5, a weak match. The zero check keeps two wordless
        // lines from dividing by zero.
        return a.Count + b.Count == 0 ? 0 : a.Intersect(b).Count() / (double)a.Union(b).Count();
    }

    static HashSet<string> Words(string text) =>
        Word().Matches(text.ToLowerInvariant()).Select(match => match.Value).Where(word => word.Length >= 3).ToHashSet();

    static HashSet<string> Numbers(string text) => Number().Matches(text).Select(match => match.Value).ToHashSet();

    [GeneratedRegex(@"\p{L}+|\d+")]
    private static partial Regex Word();
    /// <summary>
    /// Numbers are compared as matched text, so "3.5", "3,5" and "3.50" count as different values.
    /// </summary>
    [GeneratedRegex(@"\d+(?:[.,]\d+)?")]
    private static partial Regex Number();
}
