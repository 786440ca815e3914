using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>A run of text in a compared line; Changed marks words the other side lacks.</summary>
public sealed record TextSpan(string Text, bool Changed);

public sealed record WordChange(TextSpan[] Before, TextSpan[] After);

/// <summary>
/// A block of lines that differ. Changed pairs removed lines with the added lines that replace
/// them; BeforeStart and AfterStart are 1-based line numbers on each side.
/// </summary>
public sealed record TextChange(string Kind, string[] Before, string[] After, int BeforeStart, int AfterStart, WordChange?[]? WordChanges)
{
    public string? Original => Before.FirstOrDefault();
    public string? Revised => After.FirstOrDefault();
    public int OriginalLine => BeforeStart;
    public int RevisedLine => AfterStart;
    public TextSpan[]? OriginalSpans => WordChanges?[0]?.Before;
    public TextSpan[]? RevisedSpans => WordChanges?[0]?.After;

    /// <summary>The block as one change a line, each with its own line numbers and word changes.</summary>
    public IEnumerable<TextChange> Lines() => Enumerable.Range(0, Math.Max(Before.Length, After.Length)).Select(k =>
        new TextChange(Kind, Before.Length > k ? [Before[k]] : [], After.Length > k ? [After[k]] : [],
            Before.Length > k ? BeforeStart + k : 0, After.Length > k ? AfterStart + k : 0, WordChanges?[k..(k + 1)]));
}

public sealed class TextComparison(IReadOnlyList<TextChange> changes, TextSpan[] original, TextSpan[] revised)
{
    public IReadOnlyList<TextChange> Changes => changes;
    public TextSpan[] Original => original;
    public TextSpan[] Revised => revised;

    public string Summary =>
        $"{Count("Added")} added · {Count("Removed")} removed · {Count("Changed")} changed";

    public string Report() => string.Join("\n", new[] { Summary, "" }.Concat(changes.SelectMany(change =>
        new[] { change.Kind }
            .Concat(change.Before.Select((line, index) => $"Before {change.BeforeStart + index}: {line}"))
            .Concat(change.After.Select((line, index) => $"After {change.AfterStart + index}: {line}"))
            .Append("")))) ;

    int Count(string kind) => changes.Count(change => change.Kind == kind);
}

/// <summary>Compares two drafts line by line, and the words of each changed line pair.</summary>
public static partial class TextCompare
{
    public static TextComparison Run(string? before, string? after) => Compare(before, after);

    public static TextComparison Compare(string? before, string? after)
    {
        var a = Lines(before); var b = Lines(after);
        var changes = new List<TextChange>();
        var keptA = new bool[a.Length]; var keptB = new bool[b.Length];
        var pairs = Common(a, b);
        foreach (var (i, j) in pairs) { keptA[i] = true; keptB[j] = true; }
        int x = 0, y = 0;
        foreach (var (i, j) in pairs.Append((a.Length, b.Length)))
        {
            // Between two kept lines, x..i on the left were removed and y..j on the right added.
            var removed = a[x..i]; var added = b[y..j];
            var paired = Math.Min(removed.Length, added.Length);
            if (paired > 0)
                changes.Add(new("Changed", removed[..paired], added[..paired], x + 1, y + 1,
                    Enumerable.Range(0, paired).Select(k => (WordChange?)Words(removed[k], added[k])).ToArray()));
            if (removed.Length > paired) changes.Add(new("Removed", removed[paired..], [], x + paired + 1, 0, null));
            if (added.Length > paired) changes.Add(new("Added", [], added[paired..], 0, y + paired + 1, null));
            x = i + 1; y = j + 1;
        }
        if (a.Length + b.Length == 0) throw new ArgumentException("Paste both drafts first.");
        return new(changes, Whole(a, keptA), Whole(b, keptB));
    }

    static TextSpan[] Whole(string[] lines, bool[] kept) =>
        lines.Select((line, index) => new TextSpan(line + "\n", !kept[index])).ToArray();

    static WordChange Words(string before, string after)
    {
        var a = Token().Matches(before).Select(match => match.Value).ToArray();
        var b = Token().Matches(after).Select(match => match.Value).ToArray();
        var pairs = Common(a, b);
        return new(Spans(a, pairs.Select(pair => pair.Item1).ToHashSet()), Spans(b, pairs.Select(pair => pair.Item2).ToHashSet()));
    }

    /// <summary>Neighbouring tokens with the same state join into one span.</summary>
    static TextSpan[] Spans(string[] tokens, HashSet<int> kept)
    {
        var spans = new List<TextSpan>();
        for (var index = 0; index < tokens.Length; index++)
        {
            var changed = !kept.Contains(index);
            if (spans.Count > 0 && spans[^1].Changed == changed) spans[^1] = spans[^1] with { Text = spans[^1].Text + tokens[index] };
            else spans.Add(new(tokens[index], changed));
        }
        return [.. spans];
    }

    /// <summary>The index pairs of a longest common subsequence, in order.</summary>
    static List<(int, int)> Common(string[] a, string[] b)
    {
        var length = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                length[i, j] = a[i] == b[j] ? length[i + 1, j + 1] + 1 : Math.Max(length[i + 1, j], length[i, j + 1]);
        var pairs = new List<(int, int)>();
        for (int i = 0, j = 0; i < a.Length && j < b.Length;)
        {
            if (a[i] == b[j]) { pairs.Add((i, j)); i++; j++; }
            else if (length[i + 1, j] >= length[i, j + 1]) i++;
            else j++;
        }
        return pairs;
    }

    static string[] Lines(string? text) => (text ?? "").Replace("\r\n", "\n").TrimEnd('\n') is { Length: > 0 } trimmed ? trimmed.Split('\n') : [];

    [GeneratedRegex(@"\w+|\s+|[^\w\s]")]
    private static partial Regex Token();
}
