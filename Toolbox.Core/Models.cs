/*
 * Connects the toolbox to a local model server and checks what it answers. ModelSettings reads the
 * endpoint and model name from model.json and builds a ModelClient, whose calls post JSON or a
 * recording and read back one field. The task classes build prompts, call CompleteAsync and pass
 * the raw text to ModelResults. ModelResults cuts the outermost JSON object out of that text and
 * keeps only entries that fit the offered items or the source text.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Toolbox.Core;

/// <summary>The local model endpoint (an Ollama-style /api/generate server) that the AI buttons use.
/// It is kept in model.json in the data folder.</summary>
public sealed record ModelSettings(string Endpoint, string Model)
{
    /// <summary>
    /// Returns null when model.json is absent, so callers can tell an unset model from a set one.
    /// </summary>
    public static ModelSettings? Load(string dataRoot)
    {
        string path = Path.Combine(dataRoot, "model.json");
        return File.Exists(path) ? LocalJson.Read<ModelSettings>(path) : null;
    }

    public ModelClient ModelClient(CancellationToken token) => new(new Uri(Endpoint), Model);
}

public sealed class ModelClient(Uri endpoint, string model)
{
    /// <summary>
    /// One client is shared by all instances; the two-minute timeout applies per request and
    /// surfaces as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

    /// <summary>Sends one prompt and returns the model's text.</summary>
    public async Task<string> CompleteAsync(string instructions, string input, CancellationToken token)
    {
        // stream = false makes the server reply with one JSON object instead of a stream of
        // chunks, and format = "json" asks it to put JSON in the response field.
        using var response = await Http.PostAsJsonAsync(new Uri(endpoint, "api/generate"),
            new { model, system = instructions, prompt = input, stream = false, format = "json" }, token);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(token);
        return body?["response"]?.GetValue<string>() ?? throw new InvalidDataException("The model returned no text.");
    }

    /// <summary>Asks the server to fetch the configured model.</summary>
    public async Task PullAsync(CancellationToken token)
    {
        using var response = await Http.PostAsJsonAsync(new Uri(endpoint, "api/pull"), new { model, stream = false }, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Sends a recording to the server's transcription route and returns the text.</summary>
    public async Task<string> TranscribeAsync(string audioPath, CancellationToken token)
    {
        // The whole recording is read into memory and sent as the multipart fields "model" and
        // "file", the latter carrying the original file name.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(model), "model" },
            { new ByteArrayContent(await File.ReadAllBytesAsync(audioPath, token)), "file", Path.GetFileName(audioPath) }
        };
        using var response = await Http.PostAsync(new Uri(endpoint, "v1/audio/transcriptions"), form, token);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonObject>(token);
        return body?["text"]?.GetValue<string>() ?? throw new InvalidDataException("The model returned no transcript.");
    }

    /// <summary>Runs a model task and turns an unreachable server or an unreadable answer into one
    /// message for the status line.</summary>
    public async Task<T> GuardedModelTaskAsync<T>(Func<ModelClient, Task<T>> task, CancellationToken token)
    {
        try
        {
            // The task receives this client. Exceptions of other types, cancellation included,
            // propagate unchanged.
            return await task(this);
        }
        catch (Exception error) when (error is HttpRequestException or JsonException or KeyNotFoundException or FormatException)
        {
            throw new InvalidOperationException($"The local model could not answer: {error.Message}", error);
        }
    }
}

/// <summary>Reads the JSON answers that the model prompts ask for.</summary>
public static class ModelResults
{
    internal static JsonNode Parse(string raw)
    {
        // Cuts from the first '{' to the last '}', so prose or code fences around the object are
        // ignored: "Sure: {"ranked":[1]} done" parses as {"ranked":[1]}.
        int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
        return start < 0 || end < start ? throw new InvalidDataException("The model did not return JSON.")
            : JsonNode.Parse(raw[start..(end + 1)]) ?? throw new InvalidDataException("The model returned empty JSON.");
    }

    /// <summary>The "ranked" indices, each within 0..count-1 and listed once.</summary>
    public static IReadOnlyList<int> ParseRanking(string raw, int count)
    {
        int[] ranked = [.. (Parse(raw)["ranked"] as JsonArray ?? throw new InvalidDataException("The answer has no ranked list."))
            .Select(node => node!.GetValue<int>())];
        // A ranking may be partial: with count 3, [1] and [] pass, while [3] and [2,2] are
        // refused.
        if (ranked.Any(index => index < 0 || index >= count) || ranked.Distinct().Count() != ranked.Length)
        {
            throw new InvalidDataException("The model ranked an item that was not offered.");
        }
        return ranked;
    }

    /// <summary>Category by file position; unknown categories and positions are dropped.</summary>
    public static IReadOnlyDictionary<int, string> ParseCategories(string raw, int count)
    {
        var result = new Dictionary<int, string>();
        foreach (var node in Parse(raw)["categories"] as JsonArray ?? [])
        {
            // A missing index becomes -1 so the range check drops it; a later entry for the same
            // index overwrites an earlier one.
            int index = node?["index"]?.GetValue<int>() ?? -1;
            string? category = FileSuggestions.Categories.FirstOrDefault(name =>
                name.Equals(node?["category"]?.GetValue<string>(), StringComparison.OrdinalIgnoreCase));
            if (index >= 0 && index < count && category is not null)
            {
                result[index] = category;
            }
        }
        return result;
    }

    /// <summary>Actions whose evidence quotes the notes exactly; the rest are dropped as unsupported.</summary>
    public static IReadOnlyList<ActionItem> ParseActions(string raw, string notes) =>
        [.. (Parse(raw)["actions"] as JsonArray ?? [])
            .Select(node => new ActionItem(node?["text"]?.GetValue<string>() ?? "", node?["evidence"]?.GetValue<string>() ?? "",
                node?["owner"]?.GetValue<string?>(), node?["deadline"]?.GetValue<string?>()))
            .Where(item => item.Text.Trim().Length > 0 && TextTools.HasSupportedEvidence(notes, item))];
}

public static class ModelReviewTasks
{
    /// <summary>
    /// The example JSON in the instructions names the fields that ParseActions reads.
    /// CancellationToken.None means the call runs until the server answers or the client times out.
    /// </summary>
    public static async Task<IReadOnlyList<ActionItem>> ExtractActions(string notes, ModelClient client) =>
        ModelResults.ParseActions(await client.CompleteAsync(
            "Extract only actions supported by the notes. Return {\"actions\":[{\"text\":\"review plan\",\"evidence\":\"an exact quote\",\"owner\":null,\"deadline\":null}]}.",
            notes, CancellationToken.None), notes);
}

public static class ScreenshotSemanticRanker
{
    /// <summary>Asks the model to order the candidates by relevance; returns positions in the
    /// given order.</summary>
    public static async Task<IReadOnlyList<int>> RankTask(string query, IEnumerable<(string Name, string Reason, int Confidence)> candidates,
        ModelClient client)
    {
        // Materialised once so the indices sent to the model and the count checked by ParseRanking
        // describe the same list.
        var list = candidates.ToArray();
        string input = JsonSerializer.Serialize(new
        {
            query,
            candidates = list.Select((item, index) => new { index, name = item.Name, reason = item.Reason, confidence = item.Confidence })
        }, LocalJson.Options);
        // For candidates A, B and C, an answer of {"ranked":[2,0,1]} returns [2,0,1], meaning C,
        // then A, then B.
        return ModelResults.ParseRanking(await client.CompleteAsync(
            "Rank the candidates by relevance to the query. Return {\"ranked\":[2,0,1]} with valid indices.", input,
            CancellationToken.None), list.Length);
    }
}

/// <summary>
/// RawResponse is null only when the server could not be reached; Lines is empty unless Accepted.
/// </summary>
public sealed record RewindDifficultRankingResult(bool Accepted, string Message, string? RawResponse, IReadOnlyList<string> Lines);

/// <summary>Asks the model to sort a Rewind recap's quotes into Hard, By Ear and Context.</summary>
public static class RewindDifficultRanking
{
    /// <summary>
    /// These strings are looked up as JSON property names exactly as written, including the space
    /// in "By Ear".
    /// </summary>
    public static readonly string[] Groups = ["Hard", "By Ear", "Context"];

    public static string Prompt(string recap) =>
        "Sort each quote of this recap into Hard, By Ear or Context. Use only quotes from the recap. " +
        "Return {\"Hard\":[\"quote\"],\"By Ear\":[],\"Context\":[]}.\n\n" + recap;

    public static async Task<RewindDifficultRankingResult> RankAsync(ModelClient client, string prompt, CancellationToken token)
    {
        string raw;
        try
        {
            raw = await client.CompleteAsync("You rank quotes from a listening recap.", prompt, token);
        }
        catch (HttpRequestException error)
        {
            // Only an unreachable server is turned into a result here; other failures of the call,
            // such as a missing response field or cancellation, propagate.
            return new(false, $"Ollama could not be reached: {error.Message}", null, []);
        }
        // Takes everything after the first blank line, which Prompt places before the recap;
        // without one, IndexOf gives -1 and the recap becomes the prompt minus its first
        // character.
        string recap = prompt[(prompt.IndexOf("\n\n", StringComparison.Ordinal) + 2)..];
        try
        {
            var answer = ModelResults.Parse(raw);
            var lines = new List<string>();
            foreach (string group in Groups)
            {
                string[] quotes = [.. (answer[group] as JsonArray ?? []).Select(node => node!.GetValue<string>())];
                // Each trimmed quote must occur verbatim in the recap (ordinal, case-sensitive),
                // and a single unsupported quote rejects the whole answer.
                if (quotes.Any(quote => quote.Trim().Length == 0 || !recap.Contains(quote.Trim(), StringComparison.Ordinal)))
                {
                    return new(false, $"The {group} list quoted text that is not in the recap.", raw, []);
                }
                lines.AddRange(quotes.Select(quote => $"{group}: {quote.Trim()}"));
            }
            return lines.Count == 0 ? new(false, "The model ranked no quotes.", raw, []) : new(true, $"{lines.Count} quotes ranked.", raw, lines);
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException or NullReferenceException)
        {
            // These cover malformed JSON, text with no object, and array elements that are null or
            // not strings; raw is kept so the reply can still be shown.
            return new(false, "The model's answer was not the JSON that was asked for.", raw, []);
        }
    }
}
