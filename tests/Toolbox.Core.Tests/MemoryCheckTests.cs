/*
 * Tests the recall check: lines above “--- SOURCE NOTE ---” are recall and lines below are the
 * source. Each recall line gets a verdict and possibly evidence, and source lines nobody recalled
 * are listed as missing.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class MemoryCheckTests
{
    [Fact]
    public void JudgesRecallAgainstTheSourceAndListsWhatWasMissed()
    {
        var check = MemoryCheck.Run("The bridge opened in 1932.\nThe bridge opened in 1934.\nDragons guard it.\n--- SOURCE NOTE ---\nThe bridge opened in 1932.\nIts span is 503 metres.");
        Assert.Equal(["strong", "wrong", "wrong"], check.Results.Select(item => item.Verdict));
        Assert.Equal(1, check.Results[1].Evidence!.Line);
        Assert.Null(check.Results[2].Evidence);
        Assert.Equal(new MemoryQuote(2, "Its span is 503 metres."), Assert.Single(check.Missing));
    }

    [Theory]
    [InlineData("No marker here")]
    [InlineData("--- SOURCE NOTE ---\nOnly a source.")]
    public void RefusesInputWithoutBothParts(string text) => Assert.Throws<FormatException>(() => MemoryCheck.Run(text));
}
