namespace Toolbox.Core;

public sealed class RewindSourceException(string message) : Exception(message);

/// <summary>A source line by its 1-based line number in the pasted text.</summary>
public sealed record RewindQuote(int Line, string Text);

/// <summary>Latest is the last line before the marker; Candidates are up to 12 lines before it.</summary>
public sealed record RewindDraft(RewindQuote Latest, IReadOnlyList<RewindQuote> Candidates);

public sealed record RewindRecap(RewindQuote Latest, IReadOnlyList<RewindQuote> Context);

/// <summary>
/// Builds a recap of what was heard up to the --- STOP HERE --- line. Nothing after the marker is
/// ever read into a recap.
/// </summary>
public static class Rewind
{
    public const string Marker = "--- STOP HERE ---";
    const int MaximumCandidates = 12, ContextSize = 3;

    public static RewindRecap Run(string? source) => Build(Prepare(source), null);

    public static RewindDraft Prepare(string? source)
    {
        var heard = Heard(source);
        return new(heard[^1], heard[Math.Max(0, heard.Count - 1 - MaximumCandidates)..^1]);
    }

    /// <summary>
    /// Without a ranking the context is the last three candidates. A ranking picks up to three
    /// candidates by index, skipping repeats and indices out of range.
    /// </summary>
    public static RewindRecap Build(RewindDraft draft, IReadOnlyList<int>? ranking) =>
        new(draft.Latest, ranking is null
            ? draft.Candidates.TakeLast(ContextSize).ToList()
            : ranking.Where(index => index >= 0 && index < draft.Candidates.Count).Distinct().Take(ContextSize)
                .Select(index => draft.Candidates[index]).ToList());

    internal static List<RewindQuote> Heard(string? source)
    {
        var lines = (source ?? "").Replace("\r\n", "\n").Split('\n');
        var marker = Array.FindIndex(lines, line => line.Trim() == Marker);
        if (marker < 0) throw new RewindSourceException($"Place {Marker} on its own line at the point you reached.");
        var heard = lines[..marker].Select((line, index) => new RewindQuote(index + 1, line.Trim()))
            .Where(quote => quote.Text.Length > 0).ToList();
        return heard.Count > 0 ? heard : throw new RewindSourceException($"Add the text you heard above {Marker}.");
    }

    internal static string Quote(RewindQuote quote) => $"Line {quote.Line} · “{quote.Text}”";
}

public sealed record RewindSession(string Name, string Source)
{
    /// <summary>The last heard line, its context, and every heard line, each as quoted lines.</summary>
    public static (string Heard, string Context, string Full) Build(string? source)
    {
        var recap = Rewind.Run(source);
        return (Rewind.Quote(recap.Latest), string.Join("\n", recap.Context.Select(Rewind.Quote)),
            string.Join("\n", Rewind.Heard(source).Select(Rewind.Quote)));
    }
}

/// <summary>Named sessions saved in one JSON file under the data folder.</summary>
public sealed class RewindSessions(string dataRoot)
{
    readonly string path = Path.Combine(dataRoot, "rewind-sessions.json");

    public IReadOnlyList<string> List() => Load().Keys.Order(StringComparer.CurrentCultureIgnoreCase).ToList();

    public RewindSession Read(string name) =>
        Load().TryGetValue(name, out var source) ? new(name, source) : throw new RewindSourceException($"No saved session is named “{name}”.");

    public RewindSession Open(string name) => Read(name);

    public RewindSession Save(string name, string source)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) throw new RewindSourceException("Name the session before saving it.");
        Rewind.Heard(source);
        var sessions = Load();
        sessions[name] = source;
        LocalJson.Write(path, sessions, true);
        return new(name, source);
    }

    /// <summary>Saves and returns the stored name: unless replace is set, a taken name gets a
    /// number, as in "Lecture (2)".</summary>
    public string Save(string name, string source, bool replace)
    {
        var taken = Load();
        string stored = (name ?? "").Trim();
        for (int number = 2; !replace && taken.ContainsKey(stored); number++)
        {
            stored = $"{name!.Trim()} ({number})";
        }
        return Save(stored, source).Name;
    }

    public void Delete(string name)
    {
        var sessions = Load();
        if (sessions.Remove(name)) LocalJson.Write(path, sessions, true);
    }

    Dictionary<string, string> Load() =>
        File.Exists(path) ? LocalJson.Read<Dictionary<string, string>>(path) ?? [] : [];
}
