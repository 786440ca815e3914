/*
 * Checks that parsed model answers are held to what was offered. Ranking indexes must fall within
 * the candidate count, categories need a valid index, and actions need evidence found in the
 * notes. The file also covers screenshot search scoring, snippet trimming, OCR bounding and
 * inspection of the redline sample.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ModelResultTests
{
    [Fact]
    public void AnswersAreCheckedAgainstWhatWasOffered()
    {
        // The JSON is found even after leading prose; with 3 candidates, index 3 is out of range
        // and throws, as does text with no JSON.
        Assert.Equal([2, 0], ModelResults.ParseRanking("Sure: {\"ranked\":[2,0]}", 3));
        Assert.Throws<InvalidDataException>(() => ModelResults.ParseRanking("{\"ranked\":[3]}", 3));
        Assert.Throws<InvalidDataException>(() => ModelResults.ParseRanking("no json", 3));
        // With 2 items offered, index 5 is dropped, and “video” comes back as “Video”.
        var categories = ModelResults.ParseCategories("{\"categories\":[{\"index\":0,\"category\":\"video\"},{\"index\":5,\"category\":\"Audio\"}]}", 2);
        Assert.Equal("Video", Assert.Single(categories).Value);
        // The action whose evidence does not occur in the notes is dropped.
        var action = Assert.Single(ModelResults.ParseActions(
            "{\"actions\":[{\"text\":\"Send deck\",\"evidence\":\"Ana sends the deck\"},{\"text\":\"Invented\",\"evidence\":\"not in notes\"}]}",
            "Ana sends the deck on Friday."));
        Assert.Equal("Send deck", action.Text);
    }

    [Fact]
    public void ScreenshotSearchScoresNamesAboveTextAndTrimsSnippets()
    {
        // “invoice” matching both the name and the text scores 4; a query matching neither scores
        // 0.
        Assert.Equal(4, ScreenshotSearch.Score("invoice", "invoice-march", "Invoice 8841"));
        Assert.Equal(0, ScreenshotSearch.Score("receipt", "invoice", ""));
        Assert.Equal("", ScreenshotSearch.ReasonFor("C:/shots/cat.png", "invoice"));
        var snippet = ScreenshotSearch.Snippet("total", new string('x', 100) + " total due " + new string('y', 100), 40);
        Assert.Contains("total", snippet);
        Assert.True(snippet.Length <= 42);
        Assert.Equal(("a b", 100), BoundedOcr.Bound([" a ", "", "b"], 10));
    }

    [Fact]
    public void RedlineInspectionMatchesTaskWords()
    {
        var notes = StudioVisual.Inspect("Find the delivery date before paying.", StudioVisual.RedlineSample);
        Assert.Equal("Delivery date shown after payment", Assert.Single(notes).Reason.Split('”')[0].TrimStart('“'));
    }
}
