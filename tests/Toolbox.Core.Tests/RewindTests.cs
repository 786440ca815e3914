/*
 * Tests rewind sessions saved by name under a temp root, recaps built from the text before “---
 * STOP HERE ---”, and the choice of context lines from a model ranking.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class RewindTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("toolbox-rewind").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void SavesSessionsAndRecapsOnlyWhatWasHeard()
    {
        var sessions = new RewindSessions(root);
        sessions.Save("Winter", "Snow fell.\n\nThe telescope turned.\n--- STOP HERE ---\nA silver mark.");
        sessions.Save("Ada", "Ada waited.\n--- STOP HERE ---\nRowan came.");
        Assert.Equal(["Ada", "Winter"], sessions.List());
        var (heard, context, full) = RewindSession.Build(sessions.Read("Winter").Source);
        Assert.Equal("Line 3 · “The telescope turned.”", heard);
        Assert.Equal("Line 1 · “Snow fell.”", context);
        Assert.DoesNotContain("silver", full);
        sessions.Delete("Ada");
        Assert.Equal(["Winter"], sessions.List());
    }

    [Fact]
    public void RankingPicksUpToThreeValidCandidates()
    {
        var draft = Rewind.Prepare("a\nb\nc\nd\ne\n--- STOP HERE ---");
        Assert.Equal(["b", "c", "d"], Rewind.Build(draft, null).Context.Select(quote => quote.Text));
        // Without a ranking, the three lines before the heard line “e” are used. With
        // [0,9,0,2,3,1], 9 is out of range and the repeated 0 is skipped, leaving a, c and d.
        Assert.Equal(["a", "c", "d"], Rewind.Build(draft, [0, 9, 0, 2, 3, 1]).Context.Select(quote => quote.Text));
    }

    [Theory]
    [InlineData("no marker")]
    [InlineData("\n--- STOP HERE ---\nafter")]
    public void RefusesSourcesWithoutHeardText(string source) =>
        Assert.Throws<RewindSourceException>(() => new RewindSessions(root).Save("Name", source));
}
