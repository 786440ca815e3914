/*
 * Turns a book length, the last page read and a list of "label | limit" lines into a day-by-day
 * page schedule. Build checks the inputs and walks the days in order, giving each one the next run
 * of unread pages up to its limit. It returns the totals and notes, and their Summary and Report
 * render the schedule through ReadingModuleText.
 */
using System.Globalization;

namespace Toolbox.Core;

/// <summary>One day of a reading plan: its page limit and the pages it was given.</summary>
public sealed record ReadingDay(string Label, int Cap, int Pages, int FirstPage, int LastPage)
{
    /// <summary>
    /// A zero-page day is told apart by its limit: a limit of 0 is a day off, while a positive
    /// limit with no pages means the book ran out first.
    /// </summary>
    public string Assignment => Pages == 0 ? (Cap == 0 ? "Day off" : "Nothing left to read") : $"Pages {FirstPage}–{LastPage}";
}

public class ReadingPlanResult
{
    public int TotalPages { get; init; }
    public int LastPageRead { get; init; }
    public int Assigned { get; init; }
    public int Shortfall { get; init; }
    public IReadOnlyList<ReadingDay> Days { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];

    public string Summary => $"{Assigned} of {TotalPages - LastPageRead} pages planned over {Days.Count(day => day.Pages > 0)} day(s)"
        + (Shortfall > 0 ? $" · {Shortfall} unscheduled." : ".");

    /// <summary>
    /// The unscheduled range starts right after the last assigned page: with 300 pages, 120 read
    /// and 80 assigned, it is Pages 201–300.
    /// </summary>
    public string Report => string.Join("\n", new[] { Summary }
        .Concat(Days.Select(ReadingModuleText.Day))
        .Concat(Shortfall > 0 ? [$"Unscheduled · Pages {LastPageRead + Assigned + 1}–{TotalPages}"] : [])
        .Concat(Notes)) + "\n";
}

/// <summary>
/// Spreads the pages after the last one read over the listed days in order: each day takes as
/// many as its limit allows, and what no day can hold is the shortfall.
/// </summary>
public sealed class ReadingPlan : ReadingPlanResult
{
    public static ReadingPlan Build(string totalText, string lastReadText, string daysText)
    {
        var total = Number(totalText, "Book length");
        var lastRead = Number(lastReadText, "Last page read");
        if (total < 1) throw new FormatException("Book length must be at least 1 page.");
        if (lastRead > total) throw new FormatException("Last page read is past the end of the book.");
        var lines = (daysText ?? "").Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        if (lines.Length == 0) throw new FormatException("List at least one day, like Monday | 80.");
        var days = new List<ReadingDay>();
        var next = lastRead + 1;
        foreach (var line in lines)
        {
            var parts = line.Split('|');
            if (parts.Length != 2 || parts[0].Trim().Length == 0)
                throw new FormatException($"Write “{line}” as a day and a page limit, like Monday | 80.");
            var cap = Number(parts[1], parts[0].Trim());
            // total - next + 1 is the count of unread pages and never drops below zero, so every
            // day after the book runs out gets 0 pages. With 300 pages and 120 read, Mon | 80 gets
            // 121–200 and Tue | 150 gets only 201–300.
            var pages = Math.Min(cap, total - next + 1);
            days.Add(new(parts[0].Trim(), cap, pages, pages > 0 ? next : 0, pages > 0 ? next + pages - 1 : 0));
            next += pages;
        }
        // next ends one past the last assigned page, so this counts the pages handed out.
        var assigned = next - lastRead - 1;
        var shortfall = total - lastRead - assigned;
        List<string> notes = [];
        if (lastRead == total) notes.Add("The book is finished; there is nothing left to plan.");
        if (shortfall > 0) notes.Add($"{shortfall} pages do not fit. Raise a limit or add a day.");
        return new() { TotalPages = total, LastPageRead = lastRead, Assigned = assigned, Shortfall = shortfall, Days = days, Notes = notes };
    }

    /// <summary>The sample file holds the book length, the last page read, then the days.</summary>
    public static string[] ReadSample(string catalogRoot)
    {
        var lines = File.ReadAllLines(Path.Combine(catalogRoot, "reading-plan-reflow-demo.txt"));
        // A file with fewer than two lines throws IndexOutOfRangeException.
        return [lines[0], lines[1], string.Join("\n", lines.Skip(2))];
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so a sign, a separator or a value beyond int range
    /// fails as a FormatException naming the field.
    /// </summary>
    static int Number(string? text, string name) =>
        int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value : throw new FormatException($"{name} must be a whole number of pages.");
}

public static class ReadingModuleText
{
    public static string Overview(ReadingPlanResult plan) => plan.Summary;
    public static string Day(ReadingDay day) => $"{day.Label} · {day.Pages} / {day.Cap} pages · {day.Assignment}";
    public static string Note(string note) => "Note · " + note;
}
