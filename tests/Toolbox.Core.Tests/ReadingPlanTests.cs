/*
 * Tests day-by-day page allocation starting after the pages already read, and the refusal of
 * malformed totals, days and day lines.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ReadingPlanTests
{
    [Fact]
    public void FillsDaysInOrderAndReportsTheUnscheduledRange()
    {
        var plan = ReadingPlan.Build("360", "190", "Monday | 0\nTuesday | 30\nWednesday | 60\nThursday | 50");
        Assert.Equal(new ReadingDay("Tuesday", 30, 30, 191, 220), plan.Days[1]);
        // 360 pages with 190 read leaves 170. The days give 0, 30 (pages 191–220), 60 and 50, so
        // 140 are assigned and 30 pages (331–360) stay unscheduled.
        Assert.Equal((140, 30), (plan.Assigned, plan.Shortfall));
        Assert.Contains("Unscheduled · Pages 331–360", plan.Report);
    }

    [Theory]
    [InlineData("abc", "0", "Monday | 10")]
    [InlineData("100", "120", "Monday | 10")]
    [InlineData("100", "0", "Monday 10")]
    [InlineData("100", "0", "")]
    public void RefusesMalformedInput(string total, string read, string days) =>
        Assert.Throws<FormatException>(() => ReadingPlan.Build(total, read, days));
}
