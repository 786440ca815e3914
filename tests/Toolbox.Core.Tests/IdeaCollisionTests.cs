/*
 * Tests the idea connection finder and the collision run over passages split by blank lines.
 * “Scales of justice matter.” and “Justice needs scales.” share both “scales” and “justice”, so
 * they connect. “Adjust the scales gently.” shares only “scales”, so its pair is unsupported. A
 * single passage is refused.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class IdeaCollisionTests
{
    [Fact]
    public void ConnectsLinesThatShareTwoTermsAndKeepsWeakerPairsApart()
    {
        var found = new IdeaConnectionFinder().Find("The lead should connect chapter notes to marker audit.", "A file can keep chapter notes beside a marker audit.").Single();
        Assert.Equal(["chapter", "notes", "marker", "audit"], found.SharedTerms);
        var report = IdeaCollisions.Run("Scales of justice matter.\n\nAdjust the scales gently.\nJustice needs scales.");
        Assert.Equal(2, Assert.Single(report.Connections).Second.Line);
        Assert.Equal(["scales"], Assert.Single(report.Unsupported).SharedTerms);
        Assert.Throws<FormatException>(() => IdeaCollisions.Run("Only one passage."));
    }
}
