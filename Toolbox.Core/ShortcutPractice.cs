namespace Toolbox.Core;

/// <summary>
/// One practice round over a list of "action TAB shortcut" rows. A wrong answer moves on and the
/// missed action returns once, as a retry, after the ordinary prompts.
/// </summary>
public sealed class ShortcutRound
{
    readonly List<(string Action, string Chord, bool Retry)> queue;
    readonly Random random;

    /// <summary>Prompts keep the list's order; the random source only words the feedback.</summary>
    public ShortcutRound(string deck, Random random)
    {
        this.random = random;
        queue = ShortcutPractice.Parse(deck).Select(row => (row.Action, row.Chord, false)).ToList();
        Total = queue.Count;
    }

    public int Total { get; }
    public int Completed { get; private set; }
    public int Attempts { get; private set; }
    public int Misses { get; private set; }
    public string? Prompt => queue.Count > 0 ? queue[0].Action : null;
    public bool IsRetry => queue.Count > 0 && queue[0].Retry;
    public string? Feedback { get; private set; }
    public string Summary => $"{Completed} of {Total} done · {Misses} missed";

    public void Answer(string chord)
    {
        if (queue.Count == 0) return;
        Attempts++;
        var current = queue[0];
        queue.RemoveAt(0);
        if (ShortcutPractice.NormalizeChord(chord) == ShortcutPractice.NormalizeChord(current.Chord))
        {
            Completed++;
            Feedback = random.Next(2) == 0 ? $"Correct: {current.Chord}." : $"Yes, {current.Chord}.";
            return;
        }
        Misses++;
        Feedback = $"Not quite. {current.Action} is {current.Chord}.";
        if (!current.Retry) queue.Add((current.Action, current.Chord, true));
        else Completed++;
    }
}

public static class ShortcutPractice
{
    static readonly string[] Modifiers = ["Ctrl", "Alt", "Shift"];

    /// <summary>A round with the given answers already given, in order.</summary>
    public static ShortcutRound Review(string deck, IEnumerable<string> attempts)
    {
        var round = new ShortcutRound(deck, Random.Shared);
        foreach (var attempt in attempts) round.Answer(attempt);
        return round;
    }

    /// <summary>Writes modifiers as Ctrl, Alt, Shift in that order, so "shift+ctrl+j" is "Ctrl+Shift+J".</summary>
    public static string NormalizeChord(string chord)
    {
        var parts = (chord ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "";
        var modifiers = Modifiers.Where(name => parts[..^1].Any(part => part.Equals(name, StringComparison.OrdinalIgnoreCase)
            || (name == "Ctrl" && part.Equals("Control", StringComparison.OrdinalIgnoreCase))));
        var key = parts[^1].Length == 1 ? parts[^1].ToUpperInvariant() : char.ToUpperInvariant(parts[^1][0]) + parts[^1][1..];
        return string.Join("+", modifiers.Append(key));
    }

    internal static List<(string Action, string Chord)> Parse(string deck)
    {
        var rows = new List<(string, string)>();
        foreach (var line in (deck ?? "").Replace("\r\n", "\n").Split('\n').Where(line => line.Trim().Length > 0))
        {
            var cells = line.Split('\t', StringSplitOptions.TrimEntries);
            if (cells.Length != 2 || cells[0].Length == 0 || cells[1].Length == 0)
                throw new FormatException($"Write “{line.Trim()}” as an action, a tab and a shortcut.");
            rows.Add((cells[0], cells[1]));
        }
        return rows.Count > 0 ? rows : throw new FormatException("Paste at least one action and shortcut.");
    }
}
