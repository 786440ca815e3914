/*
 * Manages the saved rename presets, previews proposed file moves, and applies or undoes the rows
 * the user ticks. A preview snapshots the chosen files and input controls and can ask a model to
 * categorize the file names. It computes proposals off the UI thread and shows them only if
 * nothing changed in the meantime; each ready row gets a checkbox recorded in choices. ApplyMoves
 * reads those checkboxes against the stored preview, so a preview must come first. The later
 * helpers find controls by accessible name or content, click buttons and poll for completion.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Toolbox.Core;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The chained assignment enables both buttons together, and only while a preset is selected.
    /// </summary>
    void PresetSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        load.IsEnabled = delete.IsEnabled = presetList.SelectedItem is RenamePreset;

    void RefreshPresets(string? selected = null)
    {
        var list = presets.List();
        presetList.ItemsSource = list;
        // When selected is null or names no listed preset, FirstOrDefault yields null and the
        // selection is cleared.
        presetList.SelectedItem = list.FirstOrDefault(preset => preset.Name == selected);
    }

    async Task LoadPreset()
    {
        // Refuses to load while a job runs, so the inputs are not overwritten under a running
        // preview or apply.
        if (operation is not null)
        {
            Status("Wait for the current job to finish."); return;
        }

        if (presetList.SelectedItem is not RenamePreset preset)
        {
            return;
        }

        loadedName = presetName.Text = preset.Name;
        pattern.SelectedItem = preset.Pattern;
        value.Text = preset.Value;
        replacement.Text = preset.Replacement;
        ClearPreview();
        if (files.Length == 0)
        {
            Status($"Loaded “{preset.Name}”. Choose files to preview.");
            return;
        }

        // The preview uses the inputs just written, without the model.
        await PreviewMoves(false);
    }

    Task PreviewMoves(bool useAi) => RunJob(async token =>
    {
        if (files.Length == 0)
        {
            throw new InvalidOperationException("Choose or drop files first.");
        }

        // The files and inputs are copied before any await; the check after the background work
        // compares against these copies.
        var snapshot = files.ToArray();
        var mode = (string)pattern.SelectedItem;
        var argument = value?.Text ?? "";
        var replace = replacement?.Text ?? "";
        var renameFirst = reverseRecipe?.IsChecked == true;
        ClearPreview();
        IReadOnlyDictionary<int, string>? suggestions = null;
        if (useAi)
        {
            // A request with 101 files is rejected before any model call is made.
            if (snapshot.Length > 100)
            {
                throw new InvalidOperationException("Select up to 100 files for AI categorization.");
            }

            // Each entry pairs a position with the bare file name, so the answer can refer to
            // files by index without seeing their folders.
            var names = JsonSerializer.Serialize(
                snapshot.Select((file, index) => new { index, file = Path.GetFileName(file) }), LocalJson.Options);
            if (await RequestModel("Suggest categories only from Images, Documents, Archives, Video, Audio, Installers, Other. " +
                    "Return {\"categories\":[{\"index\":0,\"category\":\"Documents\"}]}.",
                    names, $"{snapshot.Length} filenames without containing folder paths", token) is not { } answer)
            {
                // When no answer comes back, the job ends without building a preview.
                return;
            }

            suggestions = ModelResults.ParseCategories(answer, snapshot.Length);
        }

        var proposed = await Task.Run(() =>
        {
            // Any module other than the two named ones sorts, using the model suggestions, which
            // are null when useAi is false.
            var proposals = id switch
            {
                "batch-renamer" => FileSuggestions.Rename(snapshot, mode, argument, replace),
                "drop-recipes" => FileSuggestions.Recipe(snapshot,
                    new SavedRecipe(renameFirst, mode, argument, replace)),
                _ => FileSuggestions.Sort(snapshot, "", suggestions)
            };
            // The Select is lazy, so cancellation is checked each time Preview pulls the next
            // proposal.
            return jobs.Preview(proposals.Select(proposal =>
            {
                token.ThrowIfCancellationRequested(); return proposal;
            }));
        }, token);
        // This discards a stale result. If the user edits the value box or switches module while
        // proposals are computed, the result no longer matches the screen and is dropped.
        if (selectedModule != id || !snapshot.SequenceEqual(files) || argument != (value?.Text ?? "") ||
            replace != (replacement?.Text ?? "") || mode != (string)pattern.SelectedItem ||
            renameFirst != (reverseRecipe?.IsChecked == true))
        {
            return;
        }

        preview = proposed;
        foreach (var row in proposed)
        {
            if (row.State == "Ready")
            {
                // Only Ready rows can be chosen, and each starts ticked.
                var selectBox = new CheckBox
                {
                    Content = "Apply this change", IsChecked = true, Margin = new Thickness(0, 9, 0, 3)
                };
                previews.Children.Add(selectBox);
                choices.Add((row, selectBox));
            }

            AddCopy(previews, $"{row.State}: {row.Source}", false);
            AddCopy(previews, $"→ {row.Destination}", false);
            if (row.Detail is { } detail)
            {
                AddCopy(previews, detail, false);
            }
        }

        // For example, 5 proposals with 3 Ready give "3 ready. 2 blocked."
        Status($"{choices.Count} ready. {proposed.Count - choices.Count} blocked.");
    });

    async Task<(int SelectedCount, FileReceipt? Completed)> ApplyMoves()
    {
        var selectedCount = 0;
        FileReceipt? completed = null;
        await RunJob(async token =>
        {
            // Rows go into a HashSet; because rows support with, they are records, so Contains
            // compares them by value.
            var selected = choices.Where(choice => choice.Selected.IsChecked == true).Select(choice => choice.Row).ToHashSet();
            selectedCount = selected.Count;
            if (selectedCount == 0)
            {
                throw new InvalidOperationException("Preview the batch and select at least one ready row.");
            }

            // Ready rows that are unticked become Skipped; rows that are already blocked pass
            // through unchanged. With 3 Ready rows and one unticked, 2 are applied.
            var approved = preview.Select(row => row.State == "Ready" && !selected.Contains(row)
                ? row with { State = "Skipped", Detail = "Not selected." } : row).ToArray();
            completed = await Task.Run(() => jobs.Apply(approved, token));
        });
        // The values are captured inside the job; if it stops at the selection check, this returns
        // 0 and null.
        return (selectedCount, completed);
    }

    async Task Undo(FileReceipt receipt)
    {
        await RunJob(async token => await Task.Run(() => jobs.Undo(receipt.Id), token));
        // Refreshes the activity view after the undo job has returned.
        ShowActivity();
    }

    /// <summary>
    /// True once the renamed file exists, no job runs, and the page shows the undo button.
    /// </summary>
    bool MoveFinished(string renamedOutro) =>
        File.Exists(renamedOutro) && operation is null &&
        page.Children.OfType<Button>().Any(button => Equals(button.Content, "Undo completed rows"));

    /// <summary>
    /// True when the renamed file is gone and the original path exists again.
    /// </summary>
    bool UndoFinished(string renamedOutro, string outro) =>
        !File.Exists(renamedOutro) && File.Exists(outro) && operation is null;

    /// <summary>
    /// Searches only direct children of page; Single throws when zero or several match.
    /// </summary>
    ComboBox FindCombo(string name) =>
        page.Children.OfType<ComboBox>().Single(box => AutomationProperties.GetName(box) == name);

    TextBox FindText(string name) =>
        page.Children.OfType<TextBox>().Single(box => AutomationProperties.GetName(box) == name);

    /// <summary>
    /// Flattens StackPanels one level deep; deeper nesting is not searched.
    /// </summary>
    IEnumerable<FrameworkElement> Elements() =>
        page.Children.OfType<FrameworkElement>().SelectMany(element =>
        {
            if (element is StackPanel panel)
            {
                return panel.Children.OfType<FrameworkElement>();
            }

            IEnumerable<FrameworkElement> single = [element];
            return single;
        });

    /// <summary>
    /// Raising Click runs the button's handlers as a real click would.
    /// </summary>
    void ClickButton(string name) =>
        Elements().OfType<Button>().Single(button => Equals(button.Content, name))
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Counts the selection checkboxes that PreviewMoves adds for Ready rows.
    /// </summary>
    int ReadyCount() =>
        Elements().OfType<CheckBox>().Count(box => Equals(box.Content, "Apply this change"));

    async Task LoadPresetFor(string name, string destination)
    {
        var presetBox = FindCombo("Saved rename presets");
        presetBox.SelectedItem = presetBox.Items.OfType<RenamePreset>().Single(preset => preset.Name == name);
        ClickButton("Load preset");
        // The preview line for each row ends with its destination, so this waits until the job
        // ends and that row is shown.
        await WaitForBatchRenamer(() => operation is null &&
                              Elements().OfType<TextBlock>().Any(text => text.Text.EndsWith(destination)));
    }
}
