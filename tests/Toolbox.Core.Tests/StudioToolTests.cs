/*
 * Runs studio checks on small inline samples. These cover subtitle cues against an overlay
 * profile, program list audits, asset credit lines, claim support against a source, and caption
 * requirements. Also tested are brand colour contrast, a demo script, audio mix comparison and
 * arrangement, and folder snapshots compared with a saved JSON baseline.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class StudioToolTests
{
    /// <summary>
    /// Cue 1 runs from 0 to 2 s and cue 2 from 2 to 5 s, which makes DurationMs 5000.
    /// </summary>
    const string Srt = "1\n00:00:00,000 --> 00:00:02,000\nTrail day three\n\n2\n00:00:02,000 --> 00:00:05,000\nFollow the cairns past the bridge\n";

    [Fact]
    public void SafeAreaFlagsOnlyTheCueUnderTheActionButtons()
    {
        var report = SubtitleSafeArea.Review(Srt, SubtitleSafeArea.Profile, 1480, StringComparer.OrdinalIgnoreCase);
        var covered = Assert.Single(report.Covered);
        Assert.Equal(2, covered.Index);
        Assert.Equal("Action buttons", Assert.Single(covered.Hits).Overlay);
        Assert.Equal(5000, report.DurationMs);
        // With cue 2 shortened to “Follow the cairns onward”, no cue is covered.
        Assert.Empty(SubtitleSafeArea.Review(Srt.Replace("past the bridge", "onward"), SubtitleSafeArea.Profile, 1480, StringComparer.OrdinalIgnoreCase).Covered);
        Assert.Throws<InvalidDataException>(() => SubtitleSafeArea.Review("1\nnot a time\nText", SubtitleSafeArea.Profile, 1480, StringComparer.OrdinalIgnoreCase));
    }

    [Fact]
    public void ProgramAuditCountsEachKindAndRefusesARepeatedSlot()
    {
        var audit = ProgramAudit.Build("Bank\tProgram\tName\n0\t1\tPiano\n0\t48\tStrings\n0\t81\tGlass Lead",
            "0\t1\tPiano\n0\t81\tGlass Lead Mk II\n0\t90\tPad");
        // Piano is unchanged, Strings at 0/48 is missing, Glass Lead at 0/81 is renamed and Pad at
        // 0/90 is added.
        Assert.Equal("1 missing · 1 renamed · 1 added · 1 unchanged", audit.Summary);
        // The export pads bank and program to three digits and tab-separates the kind and the old
        // and new names.
        Assert.Contains("000\t081\tRenamed\tGlass Lead\tGlass Lead Mk II", audit.Export);
        // Two names in the same bank and program slot are refused.
        Assert.Throws<InvalidDataException>(() => ProgramAudit.Build("0\t1\tA\n0\t1\tB", "0\t1\tA"));
    }

    [Fact]
    public void AttributionNeedsCreatorUnlessPublicDomain()
    {
        var review = AssetAttribution.Review("Stone · · CC0 · https://example.com/stone\nWood · · CC BY 4.0 ·");
        // CC0 needs no creator, while the CC BY 4.0 line lacks both creator and source.
        Assert.Equal(["creator", "source"], review.Credits[1].Missing);
        Assert.Empty(review.Credits[0].Missing);
        Assert.Equal("1 of 2 assets need more details.", review.Summary);
    }

    [Fact]
    public void LedgerBrandAndRequirementChecks()
    {
        var ledger = SourceLedger.Review("Sales grew twelve percent in spring\nThe moon is cheese",
            "Quarterly report: spring sales grew by twelve percent.");
        // Only the sales claim is supported by the quarterly report line.
        Assert.Equal("1 of 2 claims supported.", ledger.Summary);
        Assert.Single(StudioChecks.ClosedCaptions("Exports must include captions\nExports must not include captions\nShip on Friday").Rows);

        Assert.Equal("1.00:1", BrandStress.From(BrandStress.Sample() with { Background = "#51b59d" }, null, false).ContrastText);
        // Black on white gives the maximum ratio of 21, checked to two decimals; a colour name
        // such as “teal” is refused.
        Assert.Equal(21, BrandStress.ContrastRatio("#000000", "#ffffff"), 2);
        Assert.Throws<FormatException>(() => BrandStress.ContrastRatio("teal", "#ffffff"));
    }

    [Fact]
    public void DemoScriptSharesFourteenSecondsAndNamesUncaptionedScreens()
    {
        var script = DemoBuilder.Build(new DemoPackage("Plans trips.", ["a.png", "b.png"], "Pick a trail")).Script;
        // Fourteen seconds over two screens gives each seven, so b.png runs 0:10–0:17 and, lacking
        // a caption, is named “Show b”.
        Assert.Contains("0:10–0:17 · b.png · Show b", script);
        Assert.Throws<InvalidDataException>(() => DemoBuilder.Build(new DemoPackage("Plans trips.", ["a.png"], "One\nTwo")));
    }

    [Fact]
    public void MixComparisonFindsTheLouderSecondAndPreviewsIt()
    {
        var report = AudioModules.Run("mix-ab", []);
        var region = Assert.Single(report.Differences);
        // The synthetic A/B pair differs only from 1.0 to 2.0 s, with a level change of about 6.0.
        // Adding the length of B's preview to the start lands on the region's end.
        Assert.Equal((1.0, 2.0), (region.Start, region.End));
        Assert.Equal(6.0, region.LevelChange, 1);
        Assert.Equal(region.End, PcmAudio.Read(report.RegionPreviews![0].B).Seconds + region.Start, 3);
        // A header that stops after “fmt ” is refused.
        Assert.Throws<InvalidDataException>(() => PcmAudio.Read("RIFF0000WAVEfmt "u8.ToArray()));
        Assert.Equal("2 distinct part(s) across 8 bars.", AudioModules.Arrangement(AudioModules.Synthetic(1, 2)).Summary);
    }

    [Fact]
    public async Task FolderSnapshotReportsAddedRemovedAndModified()
    {
        var root = Directory.CreateTempSubdirectory("toolbox-snapshot").FullName;
        Directory.CreateDirectory(Path.Combine(root, "assets"));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "Cut 01");
        File.WriteAllText(Path.Combine(root, "remove.txt"), "Old");
        var baseline = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // The baseline records two files; the empty assets directory is not counted.
        Assert.Equal(2, await FolderSnapshot.SaveAsync(root, baseline, default));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "Cut 02");
        File.Delete(Path.Combine(root, "remove.txt"));
        File.WriteAllText(Path.Combine(root, "assets", "new.txt"), "New");
        var comparison = await FolderSnapshot.CompareAsync(root, baseline, default);
        Assert.Equal("1 added · 1 removed · 1 modified", comparison.Summary);
        // Paths are relative to root and use forward slashes, and the root itself must not appear
        // in the report.
        Assert.Equal(["Added · assets/new.txt", "Modified · notes.txt", "Removed · remove.txt"],
            comparison.Changes.Select(change => $"{change.Kind} · {change.Path}"));
        Assert.DoesNotContain(root, comparison.Report());
        Directory.Delete(root, true);
        File.Delete(baseline);
    }
}
