/*
 * Tests practice rounds from the shipped demo deck, where a missed shortcut is asked once more at
 * the end, and chord normalization into a fixed modifier order.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ShortcutPracticeTests
{
    [Fact]
    public void AMissedShortcutReturnsOnceAfterTheRound()
    {
        var deck = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Catalog", "shortcut-practice-demo.txt"));
        var round = ShortcutPractice.Review(deck, ["O", "O", "M", "S", "shift+j"]);
        // After five answers with one miss, “Mark in point” returns as a retry. Answering it ends
        // the round with 5 completed over 6 attempts.
        Assert.Equal(("Mark in point", true, 4, 1), (round.Prompt, round.IsRetry, round.Completed, round.Misses));
        round.Answer("I");
        Assert.Equal((null, 5, 6), (round.Prompt, round.Completed, round.Attempts));
    }

    [Fact]
    public void ChordsAndListsAreCheckedInTheirOwnForm()
    {
        Assert.Equal("Ctrl+Alt+Shift+F5", ShortcutPractice.NormalizeChord("shift + f5".Insert(0, "alt+control+")));
        Assert.Throws<FormatException>(() => new ShortcutRound("Save Ctrl+S", Random.Shared));
    }
}
