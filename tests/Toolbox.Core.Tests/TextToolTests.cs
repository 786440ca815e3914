using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class TextToolTests
{
    [Fact]
    public void ExtractsMarkedActionsWithTheirMetadataAndExportsThem()
    {
        var notes = "Intro line\nTODO send the deck owner=Ana due=2027-01-04\n[ ] book room due=next-week\nAction: call Bo";
        var items = ActionExtractor.Extract(notes);
        Assert.Equal(["send the deck", "book room due=next-week", "call Bo"], items.Select(item => item.Title));
        Assert.Equal(("Ana", "2027-01-04"), (items[0].Owner, items[0].Due));
        // “due=next-week” is not taken as a due value and stays in the title.
        Assert.Null(items[1].Due);
        Assert.True(TextTools.HasSupportedEvidence(notes, items[2]));
        // Evidence fails once the title text no longer appears in the notes.
        Assert.False(TextTools.HasSupportedEvidence(notes.Replace("call Bo", "call Cy"), items[2]));
        Assert.Equal("# Action items\n\n- [ ] send the deck\n  - Owner: Ana\n  - Due: 2027-01-04\n", MarkdownExport.Actions([items[0]]));
    }

    [Fact]
    public void CleanTidiesSpacingAndBlankLines() =>
        Assert.Equal("a b\n\nc", TextTools.Clean("  a \t  b\u200B \r\n\r\n\r\n\r\nc  "));
}
