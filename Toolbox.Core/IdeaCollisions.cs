using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>A line of one passage, numbered from 1 within that passage.</summary>
public sealed record IdeaQuote(int Line, string Text);

public sealed record IdeaCollision(IdeaQuote First, IdeaQuote Second, IReadOnlyList<string> SharedTerms);

public sealed record CollisionReport(IReadOnlyList<IdeaCollision> Connections, IReadOnlyList<IdeaCollision> Unsupported);

/// <summary>
/// Pairs each line of the first passage with each line of the second by the words of four letters
/// or more that both use, leaving out common filler words. Two shared terms support a connection.
/// </summary>
public sealed partial class IdeaConnectionFinder
{
    const int SupportedTerms = 2;
    static readonly HashSet<string> Filler = ["that", "this", "with", "from", "have", "when", "what", "which", "their", "there", "should", "would", "could", "about", "into", "than", "then", "they", "them", "were", "been", "every", "part", "also", "only"];

    public IEnumerable<IdeaCollision> Find(string first, string second) =>
        Pairs(first, second).Where(pair => pair.SharedTerms.Count >= SupportedTerms);

    internal static IEnumerable<IdeaCollision> Pairs(string first, string second) =>
        (from a in Quotes(first) from b in Quotes(second)
         let shared = Terms(a.Text).Intersect(Terms(b.Text)).ToList()
         where shared.Count > 0
         orderby shared.Count descending
         select new IdeaCollision(a, b, shared)).ToList();

    static IEnumerable<IdeaQuote> Quotes(string text) =>
        text.Replace("\r\n", "\n").Trim('\n').Split('\n').Select((line, index) => new IdeaQuote(index + 1, line.Trim()))
            .Where(quote => quote.Text.Length > 0);

    static IEnumerable<string> Terms(string text) =>
        Word().Matches(text.ToLowerInvariant()).Select(match => match.Value).Where(word => word.Length >= 4 && !Filler.Contains(word)).Distinct();

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex Word();
}

/// <summary>Compares the two paragraphs of one text: the first blank line separates them.</summary>
public static class IdeaCollisions
{
    public static CollisionReport Run(string text)
    {
        var parts = Regex.Split(text.Replace("\r\n", "\n").Trim(), @"\n\s*\n", RegexOptions.None, TimeSpan.FromSeconds(1));
        if (parts.Length < 2) throw new FormatException("Write two passages separated by a blank line.");
        var pairs = IdeaConnectionFinder.Pairs(parts[0], string.Join("\n", parts[1..])).ToList();
        return new(pairs.Where(pair => pair.SharedTerms.Count >= 2).ToList(), pairs.Where(pair => pair.SharedTerms.Count < 2).ToList());
    }
}
