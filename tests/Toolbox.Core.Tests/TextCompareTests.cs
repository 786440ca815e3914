/*
 * Tests line and word comparison of two drafts, using the shipped sample files and an inline case.
 * Changes come as Changed, Removed or Added. Each change expands into rows with original and
 * revised line numbers, and changed lines carry word spans.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class TextCompareTests
{
    static readonly string Catalog = Path.Combine(AppContext.BaseDirectory, "Catalog");

    [Fact]
    public void ComparesTheSampleDraftsIntoChangedRemovedAndAddedLines()
    {
        var comparison = TextCompare.Compare(File.ReadAllText(Path.Combine(Catalog, "text-compare-before.txt")),
            File.ReadAllText(Path.Combine(Catalog, "text-compare-after.txt")));
        Assert.Equal("1 added · 1 removed · 1 changed", comparison.Summary);
        Assert.Equal(["Changed", "Removed", "Added"], comparison.Changes.Select(change => change.Kind));
        var words = comparison.Changes[0].WordChanges![0]!;
        Assert.Equal(["two", "days", "one", "day"], words.Before.Concat(words.After).Where(span => span.Changed).Select(span => span.Text));
        Assert.Contains("Before 4: Email the weekly status reminder.", comparison.Report());
        Assert.Contains("After 5: Add a support link to the download page.", comparison.Report());
    }

    [Fact]
    public void EveryChangedLineIsARowWithItsOwnNumbersAndWords()
    {
        var comparison = TextCompare.Compare("one\ntwo old\nthree old\nfour\nfive", "one\ntwo new\nthree new\nfive\nsix");
        var rows = comparison.Changes.SelectMany(change => change.Lines()).ToArray();
        Assert.Equal([(2, 2), (3, 3), (4, 0), (0, 5)], rows.Select(row => (row.OriginalLine, row.RevisedLine)));
        // Word spans keep trailing spaces, so “three old” splits into “three ” and “old”.
        Assert.Equal(["three ", "old"], rows[1].OriginalSpans!.Select(span => span.Text));
        Assert.Equal(["two old", "three old", "four", "six"], rows.Select(row => row.Original ?? row.Revised));
        // A removed row has no revised spans.
        Assert.Null(rows[2].RevisedSpans);
    }

    /// <summary>
    /// A draft that is empty and one holding only a newline both count as empty.
    /// </summary>
    [Fact]
    public void RefusesTwoEmptyDrafts() => Assert.Throws<ArgumentException>(() => TextCompare.Run("", "\n"));
}
