/*
 * Turns asset credit lines into a review. ReadTsv converts a tab-separated file into the " ·
 * "-joined lines that Review parses. Review checks each line for a creator, a licence and a
 * source, then builds a summary count and a plain-text report. Review accepts either separator, so
 * lines from ReadTsv and lines typed by hand take the same path.
 */
using System.Text;

namespace Toolbox.Core;

public sealed record AssetCredit(string Asset, string Creator, string License, string Source, string[] Missing);

public sealed record AttributionReview(string Summary, IReadOnlyList<AssetCredit> Credits, string Report);

/// <summary>Reviews asset credits written one per line as "Asset · Creator · License · Source".</summary>
public static class AssetAttribution
{
    public const string Separator = " · ";

    /// <summary>Reads a tab-separated credits file (a header row starting with "Asset" is
    /// skipped) into the editor's one-line-per-asset form.</summary>
    public static string ReadTsv(string path) =>
        string.Join("\n", File.ReadAllLines(path).Where(line => line.Trim().Length > 0 &&
                !line.StartsWith("Asset\t", StringComparison.OrdinalIgnoreCase))
            .Select(line => string.Join(Separator, line.Split('\t').Select(cell => cell.Trim()))));

    /// <summary>Each credit needs a creator, a licence and a source; a CC0 or public-domain asset
    /// needs no creator.</summary>
    public static AttributionReview Review(string text)
    {
        var credits = text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).Select(line =>
        {
            // Lines with a tab are split on tabs, and all other lines on the bare dot, because
            // every cell is trimmed afterwards. The three empty strings added at the end make
            // cells 1 to 3 exist even when a line holds only an asset name.
            string[] cells = [.. line.Split(line.Contains('\t') ? "\t" : Separator.Trim()).Select(cell => cell.Trim()), "", "", ""];
            string asset = cells[0], creator = cells[1], license = cells[2], source = cells[3];
            bool open = license.Equals("CC0", StringComparison.OrdinalIgnoreCase) || license.Equals("Public domain", StringComparison.OrdinalIgnoreCase);
            // For example "logo.png · · CC0 ·" has an empty creator and an empty source, but CC0
            // excuses the creator, so Missing is just ["source"].
            string[] missing = [.. new[] { ("creator", creator.Length == 0 && !open), ("license", license.Length == 0), ("source", source.Length == 0) }
                .Where(field => field.Item2).Select(field => field.Item1)];
            return new AssetCredit(asset, creator, license, source, missing);
        }).ToArray();
        if (credits.Length == 0)
        {
            throw new InvalidDataException("Add one asset per line: Asset · Creator · License · Source.");
        }
        int incomplete = credits.Count(credit => credit.Missing.Length > 0);
        string summary = incomplete == 0 ? $"{credits.Length} assets are fully credited." : $"{incomplete} of {credits.Length} assets need more details.";
        var report = new StringBuilder("Asset credits\n\n");
        foreach (var credit in credits)
        {
            // Empty cells are left out, so an incomplete credit prints without dangling
            // separators.
            report.AppendLine(string.Join(Separator, new[] { credit.Asset, credit.Creator, credit.License, credit.Source }.Where(cell => cell.Length > 0)));
            if (credit.Missing.Length > 0)
            {
                report.AppendLine("  Missing: " + string.Join(", ", credit.Missing));
            }
        }
        return new(summary, credits, report.ToString());
    }
}
