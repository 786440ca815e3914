using System.Globalization;
using System.Text;

namespace Toolbox.Core;

/// <summary>One program slot compared between two lists. Kind is Missing, Renamed, Added or Unchanged.</summary>
public sealed record ProgramChange(int Bank, int Program, string Kind, string? Before, string? After);

/// <summary>Compares two exported SoundFont program lists (Bank, Program, Name per line) by slot.</summary>
public sealed record ProgramAudit(IReadOnlyList<ProgramChange> Changes)
{
    public static readonly string[] Kinds = ["Missing", "Renamed", "Added", "Unchanged"];

    public string Summary => string.Join(" · ", Kinds.Select(kind => $"{Changes.Count(change => change.Kind == kind)} {kind.ToLowerInvariant()}"));

    /// <summary>The mapping as TSV, one row per slot.</summary>
    public string Export => "Bank\tProgram\tStatus\tOriginal\tReplacement\n" + string.Concat(Changes.Select(change =>
        $"{change.Bank:000}\t{change.Program:000}\t{change.Kind}\t{change.Before}\t{change.After}\n"));

    public static ProgramAudit Build(string original, string replacement)
    {
        var before = SoundFontAudit.Parse(original);
        var after = SoundFontAudit.Parse(replacement);
        return new([.. before.Keys.Union(after.Keys).Order().Select(slot =>
        {
            string? a = before.GetValueOrDefault(slot), b = after.GetValueOrDefault(slot);
            string kind = a is null ? "Added" : b is null ? "Missing" : a == b ? "Unchanged" : "Renamed";
            return new ProgramChange(slot.Bank, slot.Program, kind, a, b);
        })]);
    }
}

public static class SoundFontAudit
{
    /// <summary>Reads a program list as UTF-8 text, refusing bytes that are not UTF-8.</summary>
    public static string ReadList(string path)
    {
        try
        {
            return new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException("Save the program list as UTF-8 text.");
        }
    }

    /// <summary>Tab- or comma-separated Bank, Program, Name rows; a header row is skipped. Each
    /// slot may appear once.</summary>
    public static Dictionary<(int Bank, int Program), string> Parse(string text)
    {
        var slots = new Dictionary<(int Bank, int Program), string>();
        foreach (var (line, number) in text.Split('\n').Select((line, index) => (line.Trim(), index + 1)))
        {
            string[] cells = line.Split(line.Contains('\t') ? '\t' : ',', 3, StringSplitOptions.TrimEntries);
            if (line.Length == 0 || cells[0].Equals("Bank", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (cells.Length < 3 || !int.TryParse(cells[0], CultureInfo.InvariantCulture, out int bank) ||
                !int.TryParse(cells[1], CultureInfo.InvariantCulture, out int program) || bank is < 0 or > 16383 || program is < 0 or > 127)
            {
                throw new InvalidDataException($"Line {number} needs a bank (0–16383), a program (0–127) and a name.");
            }
            if (!slots.TryAdd((bank, program), cells[2]))
            {
                throw new InvalidDataException($"Line {number} repeats bank {bank:000} program {program:000}.");
            }
        }
        return slots.Count > 0 ? slots : throw new InvalidDataException("Paste or open a program list first.");
    }
}
