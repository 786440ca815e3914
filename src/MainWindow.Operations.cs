/*
 * Builds the main window's tool pages for file work, rename presets, activity receipts, duplicate
 * search, folder snapshots and passage comparison, and loads the library artwork used on cards. In
 * the file tool page, the drop target and browse buttons fill the selection, "Preview changes"
 * builds a plan into the captured preview array, and "Apply selected changes" acts on the rows
 * ticked in choices. The folder snapshot page keeps its folder, baseline, baseline count and
 * comparison in window fields. Every change to those fields calls refreshSnapshotPage to redraw
 * the page. The smoke routines install a module, drive the same controls and throw
 * InvalidDataException when a visible result differs from the expected one.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Toolbox.Core;
using Forms = System.Windows.Forms;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow
{
    /// <summary>
    /// Builds the page for the file tool named by id. The read-only selection box accepts file
    /// drops, and for batch-renamer and drop-recipes the page adds pattern controls. The Preview
    /// and Apply handlers share the preview array and choices list captured here, so Apply sees the
    /// rows ticked after the latest preview.
    /// </summary>
    private void ShowFileTool(string id, string[] initial)
    {
        // A null initial list becomes empty; these files are shown as the first move choices when
        // the page is finished.
        var files = initial ?? [];
        // The box is read-only, so files reach it only through dropping or the two browse buttons.
        var selection = Input("Selected files", null, true, null);
        selection.IsReadOnly = true;
        selection.AllowDrop = true;
        var pattern = new ComboBox
        {
            ItemsSource = new[] { "Prefix", "Suffix", "Replace", "Sequence", "Date" },
            SelectedIndex = 0,
            MinWidth = 160,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(pattern, "Rename pattern");
        // These stay null unless id is batch-renamer or drop-recipes; the batch-renamer and
        // rename-first branches below read value.Text directly and rely on that branch having
        // created them.
        TextBox? value = null, replacement = null;
        CheckBox? reverseRecipe = null;
        var previews = new StackPanel();
        // Holds the plan from the latest preview; editing the pattern value or replacement text
        // empties it so an out-of-date plan is never shown.
        MoveRow[] preview = [];
        // Pairs each displayed row with its checkbox; SelectedRows reads the ticked ones when
        // changes are applied.
        var choices = new List<(MoveRow Row, CheckBox Selected)>();
        // Only a file list gets the Copy cursor; marking the event handled stops the text box's
        // own drag handling from replacing that effect.
        selection.PreviewDragOver += (_, args) =>
        {
            args.Effects = args.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            args.Handled = true;
        };
        selection.Drop += async (_, args) =>
        {
            // Drops that carry no file list, or a list of another type, are ignored.
            if (!args.Data.GetDataPresent(DataFormats.FileDrop) ||
                args.Data.GetData(DataFormats.FileDrop) is not string[] dropped)
            {
                return;
            }
            await RunJob(async token => await AddDroppedFilesAsync(dropped, token));
        };

        var browseButtons = ButtonRow(page);
        AddButton(browseButtons, "Choose files…", async () =>
        {
            var dialog = new Forms.OpenFileDialog { Multiselect = true, CheckFileExists = true };
            if (dialog.ShowDialog() == Forms.DialogResult.OK)
            {
                await RunJob(async token => await AddDroppedFilesAsync(dialog.FileNames, token));
            }
        });
        AddButton(browseButtons, "Choose folder…", async () =>
        {
            using var dialog = new Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == Forms.DialogResult.OK)
            {
                // The chosen folder itself is passed as a one-item list.
                await RunJob(async token => await AddDroppedFilesAsync([dialog.SelectedPath], token));
            }
        });

        if (id is "batch-renamer" or "drop-recipes")
        {
            // Only drop-recipes restores a saved recipe, so batch-renamer always starts from
            // Prefix with empty inputs.
            var recipe = id == "drop-recipes"
                ? ReadSetting<SavedRecipe>("recipe")
                : null;
            if (id == "drop-recipes")
            {
                AddCopy(page, "Recipe steps: sort by file type and rename. Only top-level files are included.");
                reverseRecipe = new CheckBox
                {
                    Content = "Run rename before sort",
                    IsChecked = recipe?.RenameFirst == true,
                    Margin = new Thickness(0, 4, 0, 6)
                };
                // Toggling the order saves the whole recipe at once, including the current pattern
                // and texts, so the choice persists without pressing Save this recipe.
                reverseRecipe.Click += (_, _) =>
                {
                    SaveSetting("recipe", new SavedRecipe(ModuleStore.StoredFiles(
                            selection.Text,
                            Current().Paths ?? ModuleStore.ParseFiles(selection.Text)),
                        reverseRecipe.IsChecked == true,
                        value?.Text ?? "",
                        (string)pattern.SelectedItem,
                        replacement?.Text ?? ""));
                    Status("The recipe steps were saved.");
                };
                page.Children.Add(reverseRecipe);
            }
            AddCopy(page, "Rename pattern");
            // Restores the saved pattern name, falling back to Prefix when no recipe was stored.
            pattern.SelectedItem = recipe?.Pattern ?? "Prefix";
            page.Children.Add(pattern);
            value = Input("Pattern value", recipe?.Value);
            replacement = Input("Replacement text", recipe?.Replacement);
            // A pattern change only adjusts the input controls; unlike the text boxes it does not
            // clear the preview.
            pattern.SelectionChanged += (_, _) => UpdatePatternControls(pattern, value, replacement);
            value.TextChanged += (_, _) => { preview = []; previews.Children.Clear(); };
            replacement.TextChanged += (_, _) => { preview = []; previews.Children.Clear(); };
            if (id == "batch-renamer")
            {
                var presets = new RenamePresets(dataRoot);
                AddCopy(page, "Rename presets", true);
                var presetList = new ComboBox
                {
                    DisplayMemberPath = nameof(RenamePreset.Name),
                    MinWidth = 200,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                AutomationProperties.SetName(presetList, "Saved rename presets");
                page.Children.Add(presetList);
                var presetName = Input("Preset name");
                var presetButtons = ButtonRow(page);
                // Setting the text boxes already clears the preview through their handlers, but a
                // pattern change does not, so the preview is cleared explicitly as well.
                Button load = AddButton(presetButtons, "Load preset", () =>
                {
                    if (presetList.SelectedItem is not RenamePreset chosen)
                    {
                        return;
                    }
                    pattern.SelectedItem = chosen.Pattern;
                    value.Text = chosen.Value;
                    replacement.Text = chosen.Replacement;
                    presetName.Text = chosen.Name;
                    UpdatePatternControls(pattern, value, replacement);
                    preview = [];
                    previews.Children.Clear();
                    Status("The preset was loaded. Preview the result before making changes.");
                });
                // The store returns the preset it kept, and its name is written back because it
                // may differ from the typed text.
                AddButton(presetButtons, "Save preset", () =>
                {
                    var recipe = new RenameRecipe((string)pattern.SelectedItem,
                        value.Text, replacement.Text);
                    var saved = presets.Save(presetName.Text, recipe);
                    presetName.Text = saved.Name;
                    presetList.ItemsSource = presets.Recipes;
                    presetList.SelectedItem = saved;
                    Status("The reusable rename preset was saved.");
                });
                // Deletion runs as a job so the confirmation and the store update share the job's
                // cancellation token.
                Button delete = AddButton(presetButtons, "Delete preset…", async () =>
                {
                    if (presetList.SelectedItem is not RenamePreset chosen)
                    {
                        return;
                    }

                    await RunJob(async token =>
                    {
                        // Yielding lets the dispatcher finish pending input before the modal box
                        // opens; cancellation is checked after the yield.
                        await Dispatcher.Yield();
                        token.ThrowIfCancellationRequested();
                        // In quiet mode the confirmation is skipped and the preset is deleted
                        // directly.
                        if (!Quiet && MessageBox.Show(this,
                                $"Delete “{chosen.Name}”? This cannot be undone.",
                                "Remove rename preset",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) != MessageBoxResult.Yes)
                        {
                            return;
                        }
                        presets.Delete(chosen.Name);
                        // The store is reloaded before rebinding so the list shows what remains on
                        // disk.
                        presets.Reload();
                        presetList.ItemsSource = presets.Recipes;
                        presetList.SelectedItem = null;
                        presetName.Clear();
                        Status("The rename preset was deleted.");
                    });
                });
                // Load and Delete both start disabled and are then enabled only while a preset is
                // selected in the list.
                load.IsEnabled = delete.IsEnabled = false;
                presetList.SelectionChanged += (_, _) =>
                    load.IsEnabled = delete.IsEnabled = presetList.SelectedItem is not null;
                // The initial load runs under Protect so a failing read of the preset store does
                // not stop the page from opening.
                Protect(() => presetList.ItemsSource = presets.Reload());
            }
            if (id == "drop-recipes")
            {
                AddButton(page, "Save this recipe", () =>
                {
                    // Paths from the current tool input take priority; otherwise the selection box
                    // text is parsed.
                    var paths = Current().Paths ?? ModuleStore.ParseFiles(selection.Text);
                    var selectedFiles = ModuleStore.StoredFiles(selection.Text, paths);
                    var recipe = new SavedRecipe(selectedFiles,
                        reverseRecipe?.IsChecked == true,
                        value?.Text ?? "",
                        (string)pattern.SelectedItem,
                        replacement?.Text ?? "");
                    SaveSetting("recipe", recipe);
                    Status("The recipe steps were saved.");
                });
            }
        }

        var buttons = ButtonRow(page);
        AddButton(buttons, "Preview changes", async () => await RunJob(async token =>
        {
            var paths = Current().Paths ?? ModuleStore.ParseFiles(selection.Text);
            var selectedFiles = ModuleStore.StoredFiles(selection.Text, paths);
            // Starts as every path; the drop-recipes branch replaces it with either no paths or
            // the existing files.
            string[] rename = paths;
            if (id == "batch-renamer")
            {
                // The rename plan is built on a worker thread from the choices read here; only the
                // result is assigned back to preview.
                string patternName = (string)pattern.SelectedItem, patternValue = value.Text,
                    replacementText = replacement.Text;
                preview = await Task.Run(() =>
                {
                    var renameFiles = new FileJobs(dataRoot);
                    return renameFiles.Plan(paths, patternName, patternValue, replacementText);
                }, token);
            }
            else if (id == "drop-recipes")
            {
                // With rename first, the rename plan is made before sorting, and the sort check
                // then uses the planned destination names instead of the original paths.
                var renameFirst = reverseRecipe?.IsChecked == true;
                var recipePaths = paths;
                if (renameFirst)
                {
                    string patternName = (string)pattern.SelectedItem, patternValue = value.Text,
                        replacementText = replacement.Text;
                    preview = await Task.Run(() =>
                    {
                        var renameFiles = new FileJobs(dataRoot);
                        return renameFiles.Plan(paths, patternName, patternValue, replacementText);
                    }, token);
                    recipePaths = [.. preview.Select(row => row.Destination)];
                    // The renames are already in the plan, so no separate rename list is kept.
                    rename = [];
                }
                else
                {
                    // Without rename first, only paths that exist as files are kept, turned into
                    // full paths on a worker thread.
                    rename = [.. await Task.Run(() => paths.Where(File.Exists).Select(Path.GetFullPath)
                        .ToArray(), token)];
                }
                var recipe = new SavedRecipe(selectedFiles, renameFirst, value.Text,
                    (string)pattern.SelectedItem, replacement.Text);
                SavedRecipe? missing = null;
                // The missing-folder check runs only when the recipe includes a Sort step.
                if (recipe.Steps.Any(step => step.Operation == RecipeOperation.Sort))
                {
                    recipe = new SavedRecipe(selectedFiles, renameFirst, value.Text,
                        (string)pattern.SelectedItem, replacement.Text);
                    missing = await Task.Run(() => FileRecipes.PreviewMissing(recipePaths,
                        recipe?.Sort ?? []), token);
                }
                // The recipe preview runs over the original paths; its Move rows replace the plan
                // and its dry-run summary is shown, and the early return skips the shared display
                // code below.
                var recipePreview = await Task.Run(() => FileRecipes.Preview(dataRoot,
                    paths, recipe.Steps, token), token);
                preview = recipePreview.Move;
                previews.Children.Clear();
                previews.Children.Add(DryRunSummary(recipePreview.DryRun));
                SaveChoices(choices, previews, token);
                return;
            }
            // A single path naming a folder gets an inventory dry run instead; every row is marked
            // NotReady, and preview is left as it was.
            if (paths.Length == 1 && Directory.Exists(Path.GetFullPath(paths[0])))
            {
                var inventory = await Task.Run(() => FileRecipes.InventoryDryRun(paths[0], token), token);
                var items = inventory.Select(item => new MoveRow(item.Source, item.Destination, "NotReady"))
                    .ToArray();
                ShowMoveChoices(items, previews, choices);
                return;
            }
            // Tools other than the two rename tools build their plan from PreviewCollect over the
            // rename list.
            if (id is not ("batch-renamer" or "drop-recipes"))
            {
                preview = await Task.Run(() => FileJobs.PreviewCollect(dataRoot, rename), token);
            }
            previews.Children.Clear();
            // For the rename tools the plan rows are displayed before the choices are saved; other
            // tools display them further down only when the plan is not empty.
            if (id is "batch-renamer" or "drop-recipes")
            {
                ShowMoveChoices(preview, previews, choices);
            }
            SaveChoices(choices, previews, token);
            if (id is "batch-renamer" or "drop-recipes")
            {
                ShowPlanStatus();
            }
            else if (preview.Length > 0)
            {
                ShowMoveChoices(preview, previews, choices);
            }
            else
            {
                var local = new FileJobs(dataRoot);
                var ready = local.Ready(paths);
                if (ready.Any(File.Exists))
                {
                    // Ready files are stored as the selection for the next tool.
                    SaveSelectedFiles(ModuleStore.StoredFiles(selection.Text, ready));
                    AddCopy(page, "These ready files are saved for the next step.");
                    if (local.ReadyJobs().Length > 0)
                    {
                        AddButton(page, "Run ready file job", async () =>
                            await Open(ToolCatalog.BatchJobRunner, new ToolInput(null, ready)));
                    }
                    // Audiobook actions appear only when a ready file has the .m4b extension,
                    // compared without regard to case.
                    if (ready.Any(path =>
                            string.Equals(Path.GetExtension(path), ".m4b", StringComparison.OrdinalIgnoreCase)))
                    {
                        AddButton(page, "Create Hermes audiobook note", async () =>
                        {
                            var note = await Task.Run(() => local.CreateReeltimexMetadataNote(ready), token);
                            Status($"Created {Path.GetFileName(note.NoteFile)} with {Pluralize(note.TracksStored, "track label")}.");
                        });
                        if (CanGenerateAudiobookReel())
                        {
                            // Only the .m4b files among the ready paths are passed on.
                            AddAudiobookReelControls(
                                ready.Where(path => string.Equals(
                                    Path.GetExtension(path), ".m4b", StringComparison.OrdinalIgnoreCase)),
                                token);
                        }
                    }
                }
            }
        }));
        // The suggestion button appears only for downloads-sorter and only when a model is
        // configured; its rows go into the same choices list as previewed rows.
        if (id == "downloads-sorter" && ModelConfigured())
        {
            AddButton(buttons, "Suggest categories with AI…", async () =>
            {
                var selected = Paths(selection);
                var suggestions = await Task.Run(async () => await new DownloadSorter(dataRoot)
                    .ClassifyWithModelAsync(selected));
                if (suggestions.Length > 0)
                {
                    ShowMoveChoices(suggestions, previews, choices);
                }
            });
        }
        AddButton(buttons, "Apply selected changes", async () => await RunJob(async token =>
        {
            var paths = Current().Paths ?? ModuleStore.ParseFiles(selection.Text);
            var rename = paths;
            // batch-renamer plans again at apply time from the current inputs, so editing after
            // the preview, which clears it, still applies the latest pattern.
            if (id == "batch-renamer")
            {
                string patternName = (string)pattern.SelectedItem, patternValue = value.Text,
                    replacementText = replacement.Text;
                await Task.Run(() =>
                {
                    var renameFiles = new FileJobs(dataRoot);
                    preview = renameFiles.Plan(paths, patternName, patternValue, replacementText);
                }, token);
            }
            else if (id == "drop-recipes")
            {
                // The recipe is rebuilt from the current controls, with empty text standing in for
                // controls that were never created.
                var recipe = new SavedRecipe(ModuleStore.StoredFiles(selection.Text, paths),
                    reverseRecipe?.IsChecked == true, value?.Text ?? "",
                    (string)pattern.SelectedItem, replacement?.Text ?? "");
                var renameFirst = recipe.RenameFirst;
                var recipePaths = paths;
                if (renameFirst)
                {
                    string patternName = (string)pattern.SelectedItem, patternValue = value.Text,
                        replacementText = replacement.Text;
                    preview = await Task.Run(() =>
                    {
                        var renameFiles = new FileJobs(dataRoot);
                        return renameFiles.Plan(paths, patternName, patternValue, replacementText);
                    }, token);
                    // The planned destinations are what the sort step will see, so the
                    // missing-folder check runs against them.
                    recipePaths = [.. preview.Select(row => row.Destination)];
                }
                else
                {
                    rename = [.. await Task.Run(() => paths.Where(File.Exists).Select(Path.GetFullPath)
                        .ToArray(), token)];
                }
                // Ticked rows are read before any long-running work starts.
                var selected = SelectedRows(choices);
                if (recipe.Steps.Any(step => step.Operation == RecipeOperation.Sort))
                {
                    var missing = await Task.Run(() => FileRecipes.PreviewMissing(recipePaths,
                        recipe.Sort), token);
                    // When sort folders are missing, the recipe goes to ApplyRecipe and the
                    // missing folders are shown, and the method returns before ApplyAsync runs.
                    if (missing is not null)
                    {
                        ApplyRecipe(recipe);
                        ShowMissingSortFolders(missing, value);
                        return;
                    }
                }
                var managed = new FileRecipes(dataRoot);
                // The Progress object is created inside the worker lambda, where there is no
                // dispatcher context, so each update is sent back to the UI thread with
                // BeginInvoke.
                await RunRecipeAsync(async progress =>
                    await Task.Run(() => managed.ApplyAsync(paths, rename, selected,
                        recipe.Steps,
                        new Progress<ProgressUpdate>(update => Dispatcher.BeginInvoke(() => Progress(update))),
                        token), token));
                // After a successful run the plan, choices and displayed rows are cleared so the
                // same rows cannot be applied twice.
                preview = [];
                choices.Clear();
                previews.Children.Clear();
                Status("The selected recipe steps are complete.");
                return;
            }
            if (id is not ("batch-renamer" or "drop-recipes"))
            {
                preview = FileJobs.PreviewCollect(dataRoot, rename);
            }
            var selectedRows = SelectedRows(choices);
            var filesForJob = new FileJobs(dataRoot);
            if (id == "batch-renamer")
            {
                var allFailures = new List<string>();
                // Each eligible group comes from the plan filtered by the ticked rows and is
                // collected separately; failures from all groups are gathered into one list.
                foreach (var group in EligibleGroups(preview, selectedRows, token))
                {
                    // The pattern is mapped to a kind: Prefix gives "prefix", Suffix gives
                    // "suffix", and other patterns give an empty kind; the trimmed pattern value
                    // goes with it. For Suffix with " -final " the call receives "suffix" and
                    // "-final".
                    var clean = FilesAndEvents.RemoveKind(DownloadSorter.RemovableSuffix, group,
                        [
                            (pattern.SelectedItem as string ?? "").Equals("Prefix",
                                StringComparison.OrdinalIgnoreCase)
                            ? "prefix" : (pattern.SelectedItem as string ?? "").Equals("Suffix",
                                StringComparison.OrdinalIgnoreCase)
                            ? "suffix" : ""
                        ],
                        value.Text.Trim());
                    // When paths are returned, they are collected first, and the folder of the
                    // last one is handed to EnsureGeneratedFolderIgnoredAsync, or an empty string
                    // when it has no folder.
                    if (clean.Length > 0)
                    {
                        await filesForJob.Collect(dataRoot, clean);
                        await EnsureGeneratedFolderIgnoredAsync(dataRoot,
                            Path.GetDirectoryName(clean[^1]) ?? "");
                    }
                    var result = await filesForJob.Collect(dataRoot, group);
                    allFailures.AddRange(result.Failures);
                }
                var failures = allFailures.ToArray();
                preview = [];
                choices.Clear();
                previews.Children.Clear();
                // With no failures a status is shown; otherwise error-log.txt in the data folder
                // receives one failure per line.
                if (failures.Length == 0)
                {
                    Status("All previewed renames are recorded for undo.");
                }
                else
                {
                    Error("error-log.txt");
                    File.WriteAllText(Path.Combine(dataRoot, "error-log.txt"), string.Join(Environment.NewLine, failures));
                }
            }
            else
            {
                rename = [.. paths.Where(File.Exists).Select(Path.GetFullPath)];
                // Only the ticked rows are collected, and the selection is stored for the next
                // tool.
                await filesForJob.Collect(dataRoot, SelectedRows(choices));
                SaveSelectedFiles(ModuleStore.StoredFiles(selection.Text, paths));
                // If any recovered job's name, after NormalizeExtension, matches RemovableSuffix,
                // a password prompt follows; otherwise the collect is completed.
                if (filesForJob.Recover().Any(job => DownloadSorter
                    .RemovableSuffix.IsMatch(job.Name.NormalizeExtension())))
                {
                    ShowPasswordPrompt(token);
                }
                else
                {
                    CompleteCollect();
                }
            }
            return;
        }));
        // The results panel goes below all buttons, and the files passed in are shown as choices
        // right away.
        page.Children.Add(previews);
        ShowMoveChoices(files, previews, choices);
    }

    /// <summary>
    /// Installs batch-renamer, saves two presets, then checks that loading a preset only previews.
    /// Final suffix leaves both files ready. With Review prefix, intro would become
    /// review-intro.txt, which already exists, so only outro stays ready. Applying renames outro
    /// alone, and undo brings it back while the existing copy keeps its content.
    /// </summary>
    internal async Task OpenRenamePresetSmoke()
    {
        var package = packages["batch-renamer"];
        var manifest = modules.Verify(package);
        // The module is installed with exactly the capabilities its verified manifest declares.
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        var root = Path.Combine(dataRoot, "reel-drafts");
        Directory.CreateDirectory(root);
        var intro = Path.Combine(root, "intro.txt");
        var outro = Path.Combine(root, "outro.txt");
        var conflict = Path.Combine(root, "review-intro.txt");
        var renamedOutro = Path.Combine(root, "review-outro.txt");
        File.WriteAllText(intro, "Opening clip.\n");
        File.WriteAllText(outro, "Closing clip.\n");
        // This file occupies the destination the Review prefix plan would give intro, which
        // produces the blocked row.
        File.WriteAllText(conflict, "Existing review copy.\n");
        var files = new ToolInput(null, [intro, outro]);
        OpenTool("batch-renamer", files);
        Selector pattern = FindCombo("Rename pattern");
        pattern.SelectedItem = "Suffix";
        FindText("Pattern value").Text = "-final";
        FindText("Preset name").Text = "Final suffix";
        ClickButton("Save preset");
        pattern.SelectedItem = "Prefix";
        FindText("Pattern value").Text = "review-";
        FindText("Preset name").Text = "Review prefix";
        ClickButton("Save preset");
        // Reopening the tool rebuilds the page, so the preset list is read back from the store.
        OpenTool("batch-renamer", files);
        await LoadPresetFor("Final suffix", "intro-final.txt");
        if (ReadyCount() != 2 || !File.Exists(intro) || !File.Exists(outro))
        {
            throw new InvalidDataException("Loading a saved preset should only prepare the preview.");
        }
        await LoadPresetFor("Review prefix", "review-outro.txt");
        if (ReadyCount() != 1 || !File.Exists(intro) || !File.Exists(outro) || File.Exists(renamedOutro))
        {
            throw new InvalidDataException("The preview did not block the existing destination.");
        }
        ClickButton("Apply selected changes");
        await WaitForBatchRenamer(() => File.Exists(renamedOutro));
        if (!File.Exists(intro) || File.Exists(outro) ||
            File.ReadAllText(conflict) != "Existing review copy.\n")
        {
            throw new InvalidDataException("The rename did not isolate the selected ready row.");
        }
        ClickButton("Undo completed rows");
        await WaitForBatchRenamer(() => File.Exists(outro));
        if (File.ReadAllText(outro) != "Closing clip.\n" ||
            File.ReadAllText(conflict) != "Existing review copy.\n")
        {
            throw new InvalidDataException("Undo did not restore the original file and preserve the existing copy.");
        }
        OpenTool("batch-renamer", files);
        await LoadPresetFor("Review prefix", "review-outro.txt");
    }

    /// <summary>
    /// Removes the batch-renamer module and throws unless the module store no longer reports it as
    /// installed.
    /// </summary>
    internal void FinishRenamePresetSmoke()
    {
        modules.Uninstall("batch-renamer");
        if (modules.Installed("batch-renamer") is not null)
        {
            throw new InvalidOperationException("Batch Renamer did not uninstall independently.");
        }
    }

    /// <summary>
    /// Lists the receipts of past file operations. While an operation is running, only a reload
    /// button is shown and the receipts are not read.
    /// </summary>
    private void ShowActivity()
    {
        ResetPage("Activity", "File receipts show the status and recovery options for each row.");
        if (operation is not null)
        {
            AddButton(page, "Reload activity", ShowActivity);
            return;
        }
        Protect(() => DisplayReceipts(jobs.Recover()));
    }

    /// <summary>
    /// Writes one heading per receipt with its creation time in local time, then one line per row
    /// with state, source, destination and detail.
    /// </summary>
    private void DisplayReceipts(IReadOnlyList<FileReceipt> receipts)
    {
        if (receipts.Count == 0)
        {
            AddCopy(page, "No file operations yet.");
        }
        foreach (var receipt in receipts)
        {
            AddCopy(page, $"Batch from {receipt.Created.LocalDateTime:g}", true);
            foreach (var row in receipt.Rows)
            {
                AddCopy(page, $"{row.State} · {row.Source} → {row.Destination} {row.Detail}");
            }
            // Undo is offered only for receipts with at least one row in the Moved or Replaced
            // state, and it runs on a worker thread inside a job.
            if (receipt.Rows.Any(row => row.State is "Moved" or "Replaced"))
            {
                AddButton(page, "Undo completed rows", async () =>
                    await RunJob(async token => await Task.Run(() => jobs.Undo(receipt), token)));
            }
        }
    }

    /// <summary>
    /// Builds a page that scans a typed or chosen folder for groups of exact duplicate files and
    /// lists each group by file name.
    /// </summary>
    private void ShowDuplicateFinder()
    {
        var folder = Input("Folder to scan");
        AddButton(page, "Choose folder…", () =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                folder.Text = dialog.SelectedPath;
            }
        });
        var rows = new StackPanel();
        AddButton(page, "Find exact duplicates", async () => await RunJob(async token =>
        {
            // The typed path is trimmed and made absolute; an empty entry makes GetFullPath throw
            // ArgumentException inside the job.
            var root = Path.GetFullPath(folder.Text.Trim());
            rows.Children.Clear();
            var groups = await Task.Run(() => FindDuplicateGroups(root, token), token);
            AddCopy(rows, groups.Length == 0
                ? "No exact duplicate files were found in this folder."
                : Pluralize(groups.Length, "group of exact duplicates"));
            foreach (var group in groups)
            {
                // Each group prints one file name per line, without folders, so two copies with
                // the same name in different subfolders look identical here.
                AddCopy(rows, string.Join(Environment.NewLine, group.Select(Path.GetFileName)));
            }
        }));
        page.Children.Add(rows);
    }

    /// <summary>
    /// Builds the folder snapshot page. The folder, baseline and comparison fields are reset on
    /// entry so a previous visit's state is not reused. Every control is then driven by the
    /// refreshSnapshotPage closure, which each setter below calls after changing a field.
    /// </summary>
    private void ShowFolderSnapshot()
    {
        snapshotFolder = snapshotBaseline = null;
        snapshotComparison = null;
        AddCopy(page, "Choose up to 10,000 files and 4 GiB. Symbolic links are skipped.");
        var source = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var baseline = new TextBlock { TextWrapping = TextWrapping.Wrap };
        page.Children.Add(source);
        var folderButtons = ButtonRow(page);
        AddButton(folderButtons, "Choose folder…", () =>
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SetSnapshotFolder(dialog.SelectedPath);
            }
        });
        // The save button stays disabled until a folder is chosen, so the default file name always
        // has a folder to show.
        Button save = AddButton(folderButtons, "Save snapshot…", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save file snapshot",
                FileName = $"{DisplayFolder(snapshotFolder)} files.toolboxsnapshot.json",
                DefaultExt = ".json",
                Filter = "Toolbox snapshot|*.json",
                AddExtension = true,
                OverwritePrompt = true,
                CheckFileExists = false
            };
            if (dialog.ShowDialog(this) == true)
            {
                // The save is started without awaiting; SaveSnapshot runs it as a job and checks
                // afterwards whether the page still matches.
                _ = SaveSnapshot(dialog.FileName);
            }
        });
        AddButton(folderButtons, "Open snapshot…", () =>
        {
            var dialog = new OpenFileDialog
            {
                Title = "Open file snapshot",
                Filter = "Toolbox snapshot|*.json;*.snapshot.json|All files|*",
                CheckFileExists = true,
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            // SetSnapshotBaseline loads the file before changing any field, so a file that fails
            // to load leaves the previous baseline in place.
            Protect(() => SetSnapshotBaseline(dialog.FileName));
        });
        page.Children.Add(baseline);
        var comparisonButtons = ButtonRow(page);
        // Compare is enabled only when both a folder and a baseline are set.
        Button compare = AddButton(comparisonButtons, "Compare folder", () =>
        {
            _ = CompareSnapshotAsync();
        });
        Button export = AddButton(comparisonButtons, "Export report…", () =>
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export folder comparison",
                FileName = $"{DisplayFolder(snapshotFolder)} comparison.txt",
                DefaultExt = ".txt",
                Filter = "Text report|*.txt",
                AddExtension = true,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) == true)
            {
                Protect(() => ExportSnapshotReport(dialog.FileName));
            }
        });
        var summary = new TextBlock { Margin = new Thickness(0, 10, 0, 6), FontWeight = FontWeights.SemiBold };
        page.Children.Add(summary);
        var filter = new ComboBox
        {
            ItemsSource = new[] { "All changes", "Added", "Removed", "Modified" },
            SelectedIndex = 0,
            MinWidth = 160,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(filter, "Filter file changes");
        page.Children.Add(filter);
        var empty = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        page.Children.Add(empty);
        var results = new ListBox
        {
            Background = ColorBrush(LibrarySurface),
            Foreground = Foreground,
            MaxHeight = 290
        };
        AutomationProperties.SetName(results, "File changes");
        page.Children.Add(results);

        // Recomputes all texts and enabled states from the snapshot fields. The filter keeps
        // changes whose Kind equals the chosen label, so "Added" with one match shows "Added ·
        // assets/new.txt" and renames export to "Export added · 1…".
        refreshSnapshotPage = () =>
        {
            bool choosen = snapshotFolder is not null;
            bool ready = choosen && snapshotBaseline is not null;
            source.Text = choosen ? "Folder: " + snapshotFolder : "No folder selected.";
            baseline.Text = snapshotBaseline is null ? "No baseline opened." :
                $"Baseline: {snapshotBaseline} · {Pluralize(snapshotBaselineCount, "file")}.";
            save.IsEnabled = choosen;
            compare.IsEnabled = ready;
            export.IsEnabled = snapshotComparison is not null;
            filter.IsEnabled = snapshotComparison is not null;
            summary.Text = snapshotComparison?.Summary ??
                (ready ? "Choose Compare to start." :
                choosen ? "Open a snapshot to compare this folder." :
                "Choose a folder first.");
            string label = (string)filter.SelectedItem;
            IEnumerable<FileChange> changes = snapshotComparison?.Changes ?? [];
            if (label != "All changes")
            {
                changes = changes.Where(change => change.Kind == label);
            }
            string[] visible = [.. changes.Select(change => $"{change.Kind} · {change.Path}")];
            results.ItemsSource = visible;
            // The empty note appears only when a comparison exists and the filter leaves no rows.
            empty.Text = snapshotComparison is null ? "" :
                visible.Length == 0 ? "No files match this filter." : "";
            empty.Tag = snapshotComparison is not null;
            export.Content = label == "All changes" || snapshotComparison is null ? "Export report…" :
                $"Export {label.ToLowerInvariant()} · {visible.Length}…";
        };
        filter.SelectionChanged += (_, _) => refreshSnapshotPage?.Invoke();
        refreshSnapshotPage();
    }

    /// <summary>
    /// Returns the last folder name for default file names: "C:\Clips\" is trimmed to "C:\Clips"
    /// and gives "Clips", while the root "C:\" keeps its separator, gives an empty name and is
    /// returned whole.
    /// </summary>
    private static string DisplayFolder(string folder)
    {
        string name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        return name.Length == 0 ? folder : name;
    }

    /// <summary>
    /// A new folder invalidates the comparison but keeps the opened baseline.
    /// </summary>
    private void SetSnapshotFolder(string folder)
    {
        snapshotFolder = folder;
        snapshotComparison = null;
        refreshSnapshotPage?.Invoke();
    }

    /// <summary>
    /// The snapshot is loaded first to count its entries, so the fields change only after a
    /// successful load.
    /// </summary>
    private void SetSnapshotBaseline(string path)
    {
        snapshotBaselineCount = FolderSnapshot.Load(path).Entries.Count;
        snapshotBaseline = path;
        snapshotComparison = null;
        refreshSnapshotPage?.Invoke();
        Status("Baseline snapshot opened.");
    }

    /// <summary>
    /// The folder is read before the job starts. When the save finishes, the result is used only if
    /// the snapshot module is still selected and the folder has not changed, and then the saved
    /// file becomes the baseline.
    /// </summary>
    private async Task SaveSnapshot(string path)
    {
        string? folder = snapshotFolder;
        if (folder is null)
        {
            return;
        }
        await RunJob(async token =>
        {
            int count = await Task.Run(() => FolderSnapshot.SaveAsync(folder, path, token), token);
            if (selectedModule != "folder-snapshot" || snapshotFolder != folder)
            {
                return;
            }
            snapshotBaseline = path;
            snapshotBaselineCount = count;
            snapshotComparison = null;
            refreshSnapshotPage?.Invoke();
            Status($"Saved a snapshot of {count} files.");
        });
    }

    /// <summary>
    /// Compares the folder with the baseline on a worker thread. The result is dropped if the
    /// module, folder or baseline changed while the comparison ran.
    /// </summary>
    private async Task CompareSnapshotAsync()
    {
        string? folder = snapshotFolder, baseline = snapshotBaseline;
        if (folder is null || baseline is null)
        {
            return;
        }
        await RunJob(async token =>
        {
            var result = await Task.Run(() => FolderSnapshot.CompareAsync(folder, baseline, token), token);
            if (selectedModule != "folder-snapshot" || snapshotFolder != folder ||
                snapshotBaseline != baseline)
            {
                return;
            }
            snapshotComparison = result;
            refreshSnapshotPage?.Invoke();
            Status(result.Summary);
        });
    }

    /// <summary>
    /// Throws when no comparison exists; otherwise writes the comparison's report text to the
    /// chosen path.
    /// </summary>
    private void ExportSnapshotReport(string path)
    {
        FolderComparison comparison = snapshotComparison ??
            throw new InvalidOperationException("Compare a folder with a snapshot first.");
        File.WriteAllText(path, comparison.Report());
        Status("Folder comparison exported.");
    }

    /// <summary>
    /// Installs folder-snapshot, saves a baseline of a "before" folder and compares an "after"
    /// folder against it. It expects three baseline files, one added, one removed and one modified
    /// change, one row for each filter, and an exported report with each change and a Before
    /// SHA-256 section that never contains the data folder path.
    /// </summary>
    internal async Task OpenFolderSnapshotSmoke(string report)
    {
        var package = packages["folder-snapshot"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        string before = PrepareSnapshotDemo("before", "Cut 01", "remove.txt", "Retired cue.");
        string after = PrepareSnapshotDemo("after", "Cut 02", "new.txt", "New cue.");
        string baseline = Path.Combine(dataRoot, "baseline.json");

        OpenTool("folder-snapshot");
        SetSnapshotFolder(before);
        await SaveSnapshot(baseline);
        OpenTool("folder-snapshot");
        SetSnapshotBaseline(baseline);
        SetSnapshotFolder(after);
        await CompareSnapshotAsync();

        var results = page.Children.OfType<ListBox>().Single();
        string[] allExpected =
        [
            "Added · assets/new.txt",
            "Modified · notes.txt",
            "Removed · remove.txt"
        ];
        // The unfiltered list must show the changes in exactly this order: added, modified,
        // removed.
        if (snapshotBaselineCount != 3 ||
            !results.Items.Cast<string>().SequenceEqual(allExpected))
        {
            throw new InvalidDataException("Folder Snapshot did not show all three expected changes.");
        }
        var filter = page.Children.OfType<ComboBox>().Single();
        foreach ((string kind, string path) in new[]
        {
            ("Added", "assets/new.txt"),
            ("Removed", "remove.txt"),
            ("Modified", "notes.txt")
        })
        {
            filter.SelectedItem = kind;
            if (!results.Items.Cast<string>().SequenceEqual([$"{kind} · {path}"]))
            {
                throw new InvalidDataException($"Folder Snapshot did not isolate the {kind.ToLowerInvariant()} result.");
            }
        }
        ExportSnapshotReport(report);
        string text = File.ReadAllText(report);
        if (snapshotComparison?.Summary != "1 added · 1 removed · 1 modified" ||
            !text.Contains("Added · assets/new.txt", StringComparison.Ordinal) ||
            !text.Contains("Removed · remove.txt", StringComparison.Ordinal) ||
            !text.Contains("Modified · notes.txt", StringComparison.Ordinal) ||
            !text.Contains("Before SHA-256", StringComparison.Ordinal) ||
            text.Contains(dataRoot, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The exported folder comparison was incomplete.");
        }
    }

    /// <summary>
    /// Removes the folder-snapshot module and throws unless the module store no longer reports it
    /// as installed.
    /// </summary>
    internal void FinishFolderSnapshotSmoke()
    {
        modules.Uninstall("folder-snapshot");
        if (modules.Installed("folder-snapshot") is not null)
        {
            throw new InvalidOperationException("Folder Snapshot did not uninstall independently.");
        }
    }

    /// <summary>
    /// Builds a page that finds word connections between two pasted passages separated by a marker
    /// line. Results are cleared whenever the text changes, and the copy buffer keeps the last
    /// result text.
    /// </summary>
    private void ShowIdeaCollisions(string initial)
    {
        AddCopy(page, "Paste the first passage, then --- SECOND TEXT --- on its own line, then the second passage.");
        var source = Input("Two passages", initial, true);
        var buttons = ButtonRow(page);
        var results = new StackPanel();
        // Holds the text for Copy connections; it stays empty until Find connections has run once.
        string copy = "";
        source.TextChanged += (_, _) =>
        {
            results.Children.Clear();
            AddCopy(results, "Choose Find connections to compare the first passage with the second.");
        };
        AddButton(buttons, "Load sample", () =>
            source.Text = "The audiobook lead should connect chapter notes to marker audit.\n--- SECOND TEXT ---\nA markdown file can keep chapter notes beside a marker audit.");
        AddButton(buttons, "Find connections", () =>
        {
            // Windows line endings are normalised first, and the split stops at the first marker,
            // so later markers stay inside the second passage.
            var blocks = source.Text.Replace("\r\n", "\n").Split("--- SECOND TEXT ---", 2);
            if (blocks.Length != 2)
            {
                // A missing marker appends this hint without clearing the earlier results.
                AddCopy(results, "Paste both passages and include the separate --- SECOND TEXT --- line.");
                return;
            }
            results.Children.Clear();
            var items = new IdeaConnectionFinder().Find(blocks[0], blocks[1]).ToArray();
            // Descriptions are joined with a blank line between them for the clipboard.
            copy = items.Length == 0
                ? "No useful word connection was found."
                : string.Join(Environment.NewLine + Environment.NewLine, items.Select(Describe));
            if (items.Length == 0)
            {
                AddCopy(results, "No useful word connection was found. Try longer passages.");
            }
            else
            {
                foreach (var item in items.Select(Describe))
                {
                    AddCopy(results, item);
                }
            }
        });
        AddButton(buttons, "Copy connections", () => CopyText(copy));
        page.Children.Add(results);
    }

    /// <summary>
    /// Formats one connection as three lines: the first passage's line number and text, the second
    /// passage's line number and text, and the shared terms joined by commas.
    /// </summary>
    private static string Describe(IdeaCollision item) =>
        $"First text, line {item.First.Line} · “{item.First.Text}”{Environment.NewLine}" +
        $"Second text, line {item.Second.Line} · “{item.Second.Text}”{Environment.NewLine}" +
        $"Shared: {string.Join(", ", item.SharedTerms)}";

    /// <summary>
    /// One catalog entry for library artwork; Rotate defaults to 0 and X and Y default to .5 when
    /// the JSON omits them.
    /// </summary>
    private record ArtEntry(string Id, string Category, string Accent,
        string ArtUrl, string Attribution, string Source,
        float Rotate = 0, double X = .5, double Y = .5);

    /// <summary>
    /// Reads LibraryArt/catalog.json beside the application. A missing or unreadable file or
    /// malformed JSON yields an empty array, and so does a JSON null; other exceptions propagate.
    /// </summary>
    private static ArtEntry[] LoadArtwork()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "LibraryArt", "catalog.json");
            return JsonSerializer.Deserialize<ArtEntry[]>(File.ReadAllText(path),
                LocalJson.Options) ?? [];
        }
        catch (Exception ex) when (ex is IOException || ex is JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Every id needs a category entry and a matching PNG, and header.png and mark.png must both
    /// exist; with no ids only those two files are checked.
    /// </summary>
    internal static bool VerifyLibraryArtwork(IEnumerable<string> ids)
    {
        string root = Path.Combine(AppContext.BaseDirectory, "LibraryArt");
        return ids.All(id => artCategory.ContainsKey(id) && File.Exists(Path.Combine(root, id + ".png"))) &&
            File.Exists(Path.Combine(root, "header.png")) && File.Exists(Path.Combine(root, "mark.png"));
    }

    /// <summary>
    /// Ids without a category entry fall back to Utilities.
    /// </summary>
    private static string ArtCategory(string id) => artCategory.GetValueOrDefault(id, "Utilities");

    /// <summary>
    /// Maps each known category to its accent colour; LibraryViolet is used only when artCategory
    /// holds a category outside these five.
    /// </summary>
    private static string ArtAccent(string id) => ArtCategory(id) switch
    {
        "Audio" => "#E2AB76",
        "Design" => "#8FCBBE",
        "Workflow" => "#D89CAC",
        "Files" => "#93AFD5",
        "Utilities" => "#BFBBA3",
        _ => LibraryViolet
    };

    /// <summary>
    /// Images are cached per id. A missing PNG falls back to header.png. If that is missing too,
    /// null is cached, so the disk is not checked again and the returned Image has no source.
    /// </summary>
    private Image ArtImage(string id, Stretch stretch = Stretch.UniformToFill)
    {
        if (!artImages.TryGetValue(id, out ImageSource? image))
        {
            string path = Path.Combine(AppContext.BaseDirectory, "LibraryArt", id + ".png");
            if (!File.Exists(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "LibraryArt", "header.png");
            }
            if (File.Exists(path))
            {
                var bitmap = new BitmapImage(new Uri(path, UriKind.Absolute));
                // Freezing makes the bitmap read-only so the same instance can be shared by every
                // Image built from the cache.
                bitmap.Freeze();
                image = bitmap;
            }
            artImages[id] = image!;
        }
        return new Image
        {
            Source = image,
            Stretch = stretch,
            Focusable = false
        };
    }
}
