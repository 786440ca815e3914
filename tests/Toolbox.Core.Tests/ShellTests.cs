/*
 * Covers shell pieces: settings written through LocalJson and reloaded, a troubleshooting summary
 * with one installed shipped module, clipboard search and voice note drafts. Model-backed ranking
 * runs against an HttpListener on 127.0.0.1. That listener answers one request with a JSON body
 * whose response field holds what the test callback returns, so prompt building and answer parsing
 * run end to end.
 */
using System.Net;
using System.Text.Json.Nodes;
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ShellTests
{
    [Fact]
    public void SettingsRoundTripAndSummaryListsInstalledModules()
    {
        var root = Directory.CreateTempSubdirectory("toolbox-shell").FullName;
        var path = Path.Combine(root, "model.json");
        LocalJson.Write(path, new ModelSettings("http://127.0.0.1:1/", "llama"), true);
        Assert.Equal("llama", ModelSettings.Load(root)!.Model);
        // No file named path plus “.tmp” may be left behind by the write.
        Assert.False(File.Exists(path + ".tmp"));

        var shipped = Path.Combine(AppContext.BaseDirectory, "Catalog");
        var catalog = ModuleCatalog.FromStarterCatalog(Path.Combine(root, "modules"), shipped);
        var package = ModuleCatalog.ReadPackage(Path.Combine(shipped, "rewind.toolboxmodule"));
        // Grants exactly the capabilities the verified manifest asks for, so install is not
        // refused for a missing grant.
        catalog.Install(package, catalog.Verify(package).Capabilities.ToHashSet());
        var summary = TroubleshootingSummary.Create(ToolboxPlatform.Windows, false, catalog);
        Assert.Contains("Background update checks: off", summary);
        Assert.Contains("- rewind 1.0.0", summary);
        // The summary must not reveal the temp root path.
        Assert.DoesNotContain(root, summary);
        Directory.Delete(root, true);
    }

    [Fact]
    public void ClipVaultSearchPutsPinsFirstAndVoiceDraftsSortExpectations()
    {
        // The query is trimmed and matched regardless of case. The pinned “INVOICE 2” comes before
        // “Invoice 1”, and “note” is left out.
        var found = ClipboardHistory.Search([new("Invoice 1", false, ""), new("note", false, ""), new("INVOICE 2", true, "")], " invoice ");
        Assert.Equal(["INVOICE 2", "Invoice 1"], found.Select(item => item.Text));

        var draft = VoiceNotes.Draft("bug-interview", "Export froze. It should save the file.");
        // The first sentence lands under What happened and the “should” sentence under Expected;
        // line endings are normalized before comparing.
        Assert.Contains("## What happened\n- Export froze.\n\n## Expected\n- It should save the file.", draft.ReplaceLineEndings("\n"));
        Assert.True(VoiceNotes.IsSynthetic("[synthetic sample] Hello."));
        Assert.False(VoiceNotes.IsSynthetic("Hello."));
    }

    /// <summary>A model server on this machine that answers one request from what it was sent.</summary>
    static Uri LocalModel(Func<JsonNode, string> answer)
    {
        // Random.Next excludes its upper bound, so the port falls in 20000–59999.
        int port = Random.Shared.Next(20000, 60000);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The handler runs unawaited in the background, serves exactly one request and then closes
        // the listener, so each endpoint answers only once.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var request = JsonNode.Parse(context.Request.InputStream)!;
            var body = new JsonObject { ["response"] = answer(request) }.ToJsonString();
            await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
            context.Response.Close();
            listener.Close();
        });
        return new Uri($"http://127.0.0.1:{port}/");
    }

    [Fact]
    public async Task ScreenshotRankingGoesThroughTheConfiguredModel()
    {
        var endpoint = LocalModel(request =>
        {
            // Counts the candidates in the JSON prompt the client sent and ranks them in reverse;
            // with 3 candidates it returns [2,1,0].
            var count = JsonNode.Parse(request["prompt"]!.GetValue<string>())!["candidates"]!.AsArray().Count;
            return new JsonObject { ["ranked"] = new JsonArray([.. Enumerable.Range(0, count).Reverse().Select(i => (JsonNode)i)]) }.ToJsonString();
        });
        var client = new ModelSettings(endpoint.ToString(), "llama").ModelClient(default);
        var ranked = await client.GuardedModelTaskAsync(c => ScreenshotSemanticRanker.RankTask("invoice",
            [("a.png", "name", 1), ("b.png", "text", 2), ("c.png", "", 1)], c), default);
        Assert.Equal([2, 1, 0], ranked);
    }

    [Fact]
    public async Task RewindRankingRefusesQuotesThatAreNotInTheRecap()
    {
        // The quote the model returns is not in the recap text, so the result is not accepted, yet
        // the raw response is kept.
        var endpoint = LocalModel(_ => "{\"Hard\":[\"a line never heard\"],\"By Ear\":[],\"Context\":[]}");
        var result = await RewindDifficultRanking.RankAsync(new ModelSettings(endpoint.ToString(), "llama").ModelClient(default),
            RewindDifficultRanking.Prompt("> The bell rang twice."), default);
        Assert.False(result.Accepted);
        Assert.NotNull(result.RawResponse);
        // No test server listens on port 9, so no raw response is recorded.
        var offline = await RewindDifficultRanking.RankAsync(new ModelClient(new Uri("http://127.0.0.1:9/"), "llama"), "x\n\ny", default);
        Assert.Null(offline.RawResponse);
    }
}
