/*
 * Runs the main window's tool actions: screenshot text search with optional model re-ranking,
 * extraction, review and Markdown export of action items, clipboard history display and pinning,
 * and voice memo input setup. A screenshot search stores its top matches in displayed and its
 * query in searchedFor, and re-ranking uses them only while the query box still holds that query.
 * Action items go from the notes text into the items list, whose controls export reads back. After
 * awaiting a model, the code checks selectedModule and the current input, so a late reply cannot
 * overwrite another tool's view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Toolbox.Core;
using WinForms = System.Windows.Forms;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Passes the delegate to RunJob and awaits it, so callers that need a void method can still
    /// start a cancellable job.
    /// </summary>
    async void Run(Func<CancellationToken, Task> action) => await RunJob(action);

    /// <summary>
    /// Only the top level of the folder is scanned, and each image's OCR text is cached by full
    /// path. A match needs a positive score from the file name plus the text, and at most 30
    /// matches are shown.
    /// </summary>
    async Task FindScreenshots(CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(query.Text))
            throw new ArgumentException("Enter words or a filename to search for.");
        var root = Path.GetFullPath(folder.Text.Trim());
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("Choose a screenshot folder.");
        SaveSetting("screenshot-folder", root);
        var search = query.Text.Trim();
        results.Children.Clear();
        // Files are listed off the UI thread and sorted without regard to case, so "a.png" comes
        // before "B.png" and the scan order stays the same from run to run.
        var files = await Task.Run(() => Directory.EnumerateFiles(root)
            .Where(IsImage).Order(StringComparer.OrdinalIgnoreCase).ToArray(), token);
        var matched = new List<(string Path, string Text, int Score)>();
        int ocrFailures = 0;
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            // The position is 1-based, so the third of ten files shows "3 of 10".
            Status($"Searching screenshot {Array.IndexOf(files, file) + 1} of {files.Length}…");
            try
            {
                var changed = File.GetLastWriteTimeUtc(file);
                // OCR runs again only when the file is new to the cache or its last-write time
                // differs from the cached one.
                if (!imageIndex.TryGetValue(file, out var cached) || cached.Modified != changed)
                    imageIndex[file] = (changed, await ScreenOcr.FileText(file));
                var text = imageIndex[file].Text;
                var name = Path.GetFileNameWithoutExtension(file);
                var score = ScreenshotSearch.Score(search, name, text);
                if (score > 0) matched.Add((file, text, score));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is COMException || ex is InvalidOperationException)
            {
                // A score of 1 is the lowest positive score, so an image matched only by name
                // ranks with the weakest OCR matches.
                ocrFailures++;
                // Keep image searchable by its file name if OCR cannot read this file.
                if (ScreenshotSearch.Score(search, Path.GetFileNameWithoutExtension(file), "") > 0)
                    matched.Add((file, "", 1));
            }
        }
        token.ThrowIfCancellationRequested();
        // If the user switched tools during the scan, the results are dropped without being shown.
        if (selectedModule != "screenshot-finder") return;
        searchedFor = search;
        // OrderByDescending is stable, so equal scores keep the alphabetical file order.
        displayed = matched.OrderByDescending(item => item.Score).Take(30).ToList();
        RenderScreenshotMatches(displayed);
        // The count covers every match, including those beyond the 30 shown.
        Status($"{matched.Count} match(es). {ocrFailures} image(s) could only be searched by name.");
    }

    async Task RefineScreenshotMatches(CancellationToken token)
    {
        if (displayed.Count == 0 || searchedFor != query.Text.Trim())
            throw new InvalidOperationException("Search locally before re-ranking.");
        // Only the first 12 shown matches are sent, each cut to 1500 characters, and each is
        // identified by its position in sample rather than by its path.
        var sample = displayed.Take(12).ToArray();
        var input = JsonSerializer.Serialize(new { query = searchedFor,
            textFromCandidates = sample.Select((item, index) => new { index, text = item.Text[..Math.Min(item.Text.Length, 1500)] }) },
            LocalJson.Options);
        // A null reply ends the re-rank and leaves the current view as it is.
        var raw = await RequestModel(
            "Rank candidate OCR text by relevance to the query. Return {\"ranked\":[2,0,1]} with valid indices.",
            input, $"the current query and OCR text from up to {sample.Length} shown matches, without file paths", token);
        if (raw is null) return;
        token.ThrowIfCancellationRequested();
        // The candidate count is passed in, so the returned order refers to positions 0 through
        // sample.Length - 1.
        var order = ModelResults.ParseRanking(raw, sample.Length);
        // Do not overwrite a different tool's workflow if the model finishes late.
        if (selectedModule != "screenshot-finder" || searchedFor != query.Text.Trim()) return;
        IEnumerable<(string Path,string Text,int Score)> Selected () => order.Select(index => sample[index]);
        var sameCandidates = Selected().ToList();
        // Matches the model did not rank keep their score order after the ranked ones. For
        // example, with 30 shown and a ranking of [2,0,1], those three lead and the other 27
        // follow.
        var remainder = displayed.Except(sameCandidates).ToList();
        RenderScreenshotMatches(Selected().Concat(remainder));
        Status("Results re-ranked. The original files were unchanged.");
    }

    /// <summary>
    /// Extracts the action items with TextTools alone, without a model request.
    /// </summary>
    void ExtractActionItems() => ShowActionItems(TextTools.ExtractActions(source.Text));

    async Task ReviewActionItems(CancellationToken token)
    {
        // The notes are captured before the await so the reply can be compared with the text as it
        // was sent.
        var notes = source.Text;
        var raw = await RequestModel(
            "Extract only actions supported by the notes. Return {\"actions\":[{\"text\":\"review plan\",\"evidence\":\"an exact quote\",\"owner\":null,\"deadline\":null}]}. Use null for unspecified or ambiguous metadata and ISO dates only when stated.",
            notes, "the text visible in the Notes field", token);
        if (raw is null) return;
        token.ThrowIfCancellationRequested();
        var reviewed = ModelResults.ParseActions(raw, notes);
        // Discard edited text, module changes, and late responses.
        if (selectedModule == "notes-to-actions" && source.Text == notes) ShowActionItems(reviewed);
    }

    /// <summary>
    /// Each item gets a checkbox that starts checked, editable task, owner and deadline boxes, and
    /// a source line. The items list keeps these controls so export reads the edited values.
    /// </summary>
    void ShowActionItems(IReadOnlyList<ActionItem> values) {
        rows.Children.Clear();
        items.Clear();
        foreach (var item in values)
        {
            var task = new CheckBox { IsChecked = true, Content = "Include this task", Margin = new Thickness(0, 8, 0, 2) };
            rows.Children.Add(task);
            var text = Input("Task", item.Text, false, rows);
            var owner = Input("Owner", item.Owner, false, rows);
            var deadline = Input("Deadline", item.Deadline, false, rows);
            AddCopy(rows, "Source: " + item.Evidence);
            items.Add((task, text, owner, deadline, item.Evidence));
        }
        Status($"{items.Count} action(s).");
    }

    void ExportActionItems() => Protect(() =>
    {
        var selected = items.Where(item => item.Task.IsChecked == true).ToArray();
        if (selected.Length == 0) throw new InvalidOperationException("Select at least one task.");
        // Each selected item's evidence must still be found in the current notes. The temporary
        // ActionItem carries only that evidence.
        if (selected.Any(item => !TextTools.HasSupportedEvidence(source.Text,
            new ActionItem("", item.Evidence, null, null))))
            throw new InvalidOperationException("The source notes changed. Extract the actions again before exporting.");
        var save = new SaveFileDialog { Filter = "Markdown|*.md", FileName = "actions.md" };
        // Cancelling the dialog returns without writing a file.
        if (save.ShowDialog(this) != true) return;
        var lines = new List<string> { "# Action items", "" };
        foreach (var item in selected)
        {
            // Writes Markdown checklist lines. Owner and deadline become indented sub-items, such
            // as "  - Owner: Ana".
            lines.Add("- [ ] " + item.Text.Text.Trim());
            if (!string.IsNullOrWhiteSpace(item.Owner.Text)) lines.Add("  - Owner: " + item.Owner.Text.Trim());
            if (!string.IsNullOrWhiteSpace(item.Deadline.Text)) lines.Add("  - Deadline: " + item.Deadline.Text.Trim());
            lines.Add("  - Source: " + item.Evidence);
        }
        File.WriteAllLines(save.FileName, lines);
        Status($"Exported {selected.Length} task(s).");
    });

    /// <summary>
    /// Capture turns on only when clipboardListener is true; otherwise the status reports that
    /// monitoring is unavailable.
    /// </summary>
    void StartClipboard() { clipboardEnabled = clipboardListener; Status(clipboardEnabled ? "Clipboard capture enabled." : "Windows clipboard monitoring is unavailable."); }
    void PauseClipboard() { clipboardEnabled = false; Status("Clipboard capture paused."); }

    void ClearClipboard() => Protect(() =>
    {
        // Ask before erasing saved data.
        if (MessageBox.Show(this, "Clear all saved clipboard entries, including pins?", "Clip Vault", MessageBoxButton.OKCancel, MessageBoxImage.Question) is not MessageBoxResult.OK)
            return;
        // The saved file is deleted first, then the in-memory list is cleared, so the history does
        // not come back on the next load.
        File.Delete(SettingsPath("clipboard"));
        clips.Clear();
        ShowClipboard();
    });

    /// <summary>
    /// Only builds the form controls, so it returns a completed task.
    /// </summary>
    Task NewVoiceMemo(CancellationToken token)
    {
        Input("Name", "Review meeting memo");
        var transcript = Input("Transcript", "Call Sarah Wednesday at 9:30am.\nRemember invoice 8841 from billing@example.com.", true);
        // Any edit to the transcript clears the draft.
        transcript.TextChanged += (_, _) => draft.Clear();
        var audio = "";
        var file = new TextBlock { Text = "No recording selected.", Margin = new Thickness(0, 8, 0, 0) };
        categoryPanel.Children.Add(file);
        // Choosing a recording also empties the transcript, so text from an earlier source does
        // not stay with the new audio.
        void UseAudio(string path){ audio = path; file.Text = Path.GetFileName(path); transcript.Clear(); }
        AddButton(categoryPanel, "Choose recording…", () => {
            var dialog = new OpenFileDialog { Filter = "Voice memos|*.wav;*.mp3;*.m4a", CheckFileExists = true };
            if (dialog.ShowDialog(this) == true) UseAudio(dialog.FileName); });
        // The demo recording path is built from catalogRoot and id.
        AddButton(categoryPanel, "Use synthetic audio demo", () => UseAudio(Path.Combine(catalogRoot, id + "-demo.wav")));
        AddButton(categoryPanel, "Use sample transcript", () => Protect(() => {
            transcript.Text = File.ReadAllText(Path.Combine(catalogRoot, id + "-demo.txt"));
            // Loading the sample transcript clears the chosen recording.
            audio = null;
            file.Text = "Sample transcript loaded.";
        }));
        return Task.CompletedTask;
    }
}
