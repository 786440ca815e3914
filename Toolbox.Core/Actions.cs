using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>
/// One action found in notes. Evidence is the note line it came from, so an export can check that
/// the notes still hold it.
/// </summary>
public sealed record ActionItem(string Title, string? Owner, string? Due)
{
    public ActionItem(string text, string evidence, string? owner, string? deadline) : this(text, owner, deadline) =>
        Evidence = evidence;

    public string Id { get; init; } = "";
    public string Evidence { get; init; } = "";
    public string Text => Title;
    public string? Deadline => Due;
}

/// <summary>
/// Reads lines marked TODO, Action or [ ] as actions. owner=Name and due=YYYY-MM-DD are taken out
/// of the title as metadata; a due value that is not a real date stays in the title.
/// </summary>
public static partial class ActionExtractor
{
    public static IReadOnlyList<ActionItem> Extract(string? notes)
    {
        var items = new List<ActionItem>();
        var lines = (notes ?? "").Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].Trim();
            var marker = Marker().Match(line);
            if (!marker.Success) continue;
            var title = line[marker.Length..];
            string? owner = null, due = null;
            if (Owner().Match(title) is { Success: true } ownerMatch)
            { owner = ownerMatch.Groups[1].Value; title = title.Remove(ownerMatch.Index, ownerMatch.Length); }
            if (Due().Match(title) is { Success: true } dueMatch && DateOnly.TryParseExact(dueMatch.Groups[1].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            { due = dueMatch.Groups[1].Value; title = title.Remove(dueMatch.Index, dueMatch.Length); }
            title = Regex.Replace(title, @"\s{2,}", " ").Trim();
            if (title.Length > 0)
                items.Add(new ActionItem(title, line, owner, due) { Id = "line-" + (index + 1).ToString(CultureInfo.InvariantCulture) });
        }
        return items;
    }

    [GeneratedRegex(@"^(?:[-*]\s*)?(?:TODO\b:?|Action\b:?|\[ \])\s*", RegexOptions.IgnoreCase)]
    private static partial Regex Marker();
    [GeneratedRegex(@"\bowner=(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex Owner();
    [GeneratedRegex(@"\bdue=(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex Due();
}

public static class MarkdownExport
{
    /// <summary>A checklist line per action; owner and due become indented sub-items.</summary>
    public static string Actions(IEnumerable<ActionItem> items)
    {
        var lines = new List<string> { "# Action items", "" };
        foreach (var item in items)
        {
            lines.Add("- [ ] " + item.Title.Trim());
            if (item.Owner is { } owner) lines.Add("  - Owner: " + owner.Trim());
            if (item.Due is { } due) lines.Add("  - Due: " + due.Trim());
        }
        return string.Join("\n", lines) + "\n";
    }
}

public static partial class TextTools
{
    public static IReadOnlyList<ActionItem> ExtractActions(string? notes) => ActionExtractor.Extract(notes);

    /// <summary>An action is supported while its non-blank evidence still appears in the notes.</summary>
    public static bool HasSupportedEvidence(string? notes, ActionItem item) =>
        item.Evidence.Trim().Length > 0 && (notes ?? "").Contains(item.Evidence.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Tidies pasted text: line endings become \n, zero-width characters go, runs of spaces and
    /// tabs become one space, lines lose their edge spaces and blank runs shrink to one blank line.
    /// </summary>
    public static string Clean(string? text)
    {
        var normalized = ZeroWidth().Replace((text ?? "").Replace("\r\n", "\n").Replace('\r', '\n'), "");
        var lines = normalized.Split('\n').Select(line => Spaces().Replace(line, " ").Trim());
        return BlankRuns().Replace(string.Join("\n", lines), "\n\n").Trim();
    }

    [GeneratedRegex("[\u200B\u200C\u200D\uFEFF]")]
    private static partial Regex ZeroWidth();
    [GeneratedRegex("[ \t\u00A0]+")]
    private static partial Regex Spaces();
    [GeneratedRegex("\n{3,}")]
    private static partial Regex BlankRuns();
}
