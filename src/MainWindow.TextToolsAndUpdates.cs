/*
 * Builds each tool page inside the shared `page` panel: region text recognition, screenshot search
 * with optional model ranking, notes-to-actions extraction with Markdown export, clipboard
 * history, text cleaning and update settings. Update checks take one of two paths, depending on
 * whether a channel file sits beside the executable. One path is a verified manifest check that
 * stores `candidate` and `updateStatus`. The other is a public release check whose status, notes
 * and button are refreshed through ShowPublicUpdateResult. The self-test routines drive the same
 * controls by raising Click events on controls found by label or automation name, and throw when
 * the visible state, saved settings or written files differ from fixed expected values.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows.Threading;
using Toolbox.Core;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Installs the text-compare package with exactly the capabilities its verified manifest lists,
    /// drives the tool through its own buttons, then checks the summary, group order, highlighted
    /// words and the exported report.
    /// </summary>
    internal void OpenTextCompareSmoke(string reportPath)
    {
        var package = packages["text-compare"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("text-compare");
        Press("Load sample");
        Press("Compare drafts");
        // The comparison output is taken as the last StackPanel on the page, so it must be
        // appended after the button rows that Press searches.
        var comparison = page.Children.OfType<StackPanel>().Last();
        // The three groups must appear as Changed, Removed, Added, judged by the first TextBlock
        // in each group.
        if (textComparison?.Summary != "1 added · 1 removed · 1 changed" ||
            !comparison.Children.OfType<StackPanel>().Select(group => group.Children.OfType<TextBlock>().First().Text).SequenceEqual(["Changed", "Removed", "Added"]))
            throw new InvalidDataException("Text Compare did not display the three expected changes.");

        // Only the first group (Changed) is scanned, and a Run counts as highlighted when it has
        // any Background. For the sample pair "within two business days" and "within one business
        // day", the before words come first and then the after words, giving two, days, one, day.
        ReadOnlySpan<string> highlighted = [.. comparison.Children.OfType<StackPanel>().First().Children.OfType<TextBlock>()
            .SelectMany(line => line.Inlines.OfType<Run>())
            .Where(run => run.Background is not null)
            .Select(run => run.Text)];
        ReadOnlySpan<string> expected = ["two", "days", "one", "day"];
        if (!highlighted.SequenceEqual(expected))
            throw new InvalidDataException("Text Compare did not highlight the four expected words.");
        // The report is read back from disk so the written file is what gets checked. Each side
        // keeps its own line numbers: the changed line is Before 2 and After 2, the removed line
        // has only a Before number and the added line only an After number.
        ExportComparison(reportPath);
        var report = File.ReadAllText(reportPath);
        if (!report.Contains("Before 2: Review requests within two business days.", StringComparison.Ordinal) ||
            !report.Contains("After 2: Review requests within one business day.", StringComparison.Ordinal) ||
            !report.Contains("Before 4: Email the weekly status reminder.", StringComparison.Ordinal) ||
            !report.Contains("After 5: Add a support link to the download page.", StringComparison.Ordinal))
            throw new InvalidDataException("The Text Compare export lost an exact source line.");

        // Single throws when no button or more than one button carries the label, so a duplicate
        // label also fails the test. RaiseEvent fires Click without any mouse input.
        void Press(string name)
        {
            var button = page.Children.OfType<StackPanel>().SelectMany(row => row.Children.OfType<Button>())
                .Single(button => Equals(button.Content, name));
            button.RaiseEvent(new(ButtonBase.ClickEvent));
        }
    }

    internal void FinishTextCompareSmoke()
    {
        // Success means Installed returns null for this id after uninstalling.
        modules.Uninstall("text-compare");
        if (modules.Installed("text-compare") is not null)
            throw new InvalidOperationException("Text Compare did not uninstall independently.");
    }

    /// <summary>
    /// The buttons read `result.Text` when clicked, so edits made in the box are what get copied or
    /// forwarded. Forwarding buttons are added only if the target module is installed when the page
    /// is built.
    /// </summary>
    private void ShowRegionOcr()
    {
        var result = Input("Recognized text", multiline: true);
        var row = ButtonRow(page);
        AddButton(row, "Select screen region", () => CaptureRegionOcr());
        AddButton(row, "Copy text", () => CopyText(result.Text));
        if (IsInstalled("notes-to-actions")) AddButton(row, "Send to Notes to Actions", () => ShowActions(result.Text));
        if (IsInstalled("text-cleaner")) AddButton(row, "Send to Text Cleaner", () => ShowTextCleaner(result.Text));
    }

    private void ShowScreenshotFinder()
    {
        // The folder box starts from the last saved folder setting.
        var folder = Input("Screenshot folder", ReadSetting<string>("screenshot-folder"));
        AddButton(page, "Choose folder…", () => PickFolder(folder));
        var query = Input("Remembered words or filename");
        var results = new StackPanel();
        // `searchedFor` and `displayed` record the last completed search, so that ranking acts
        // only on the list the user can see.
        var searchedFor = "";
        List<(string Path, string Reason, int Confidence)> displayed = [];
        AddButton(page, "Search screenshots", () => Protect(() =>
        {
            results.Children.Clear();
            // A relative path is rejected even when it exists relative to the current directory.
            if (!Path.IsPathFullyQualified(folder.Text) || !Directory.Exists(folder.Text)) throw new DirectoryNotFoundException("Choose an existing folder.");
            // The folder is saved only after it has passed validation.
            SaveSetting("screenshot-folder", folder.Text);
            // Only files directly in the folder are enumerated. Each image gets an excerpt and a
            // match reason. Files with an empty reason are dropped, and the rest are ordered
            // newest-first by last write time and capped at 50.
            var matches = Directory.EnumerateFiles(folder.Text)
                .Where(IsImage)
                .Select(file =>
                {
                    var (bounded, confidence) = BoundedOcr(file);
                    return (Path: file, Reason: ScreenshotSearch.ReasonFor(file, query.Text), Bounded: bounded, Confidence: confidence);
                })
                .Where(candidate => candidate.Reason.Length > 0)
                .OrderByDescending(candidate => File.GetLastWriteTimeUtc(candidate.Path))
                .Take(50)
                .ToList();
            foreach (var match in matches)
            {
                var row = ButtonRow(results);
                var name = new TextBlock { Text = Path.GetFileName(match.Path) };
                // The accessible name carries the reason, so a screen reader hears why each file
                // matched.
                AutomationProperties.SetName(name, $"Screenshot {Path.GetFileName(match.Path)}, {match.Reason}");
                row.Children.Add(name);
                AddCopy(results, match.Reason);
                if (match.Bounded.Length > 0) AddCopy(results, "Text excerpt: " + match.Bounded);
                AddButton(row, "Open image", () => OpenPath(match.Path));
                AddButton(row, "Copy excerpt", () => CopyText(match.Bounded));
                if (IsInstalled("text-cleaner")) AddButton(row, "Send to Text Cleaner", () => ShowTextCleaner(match.Bounded));
            }
            // The query and list are recorded only after the rows are built. A search that throws
            // leaves the previous record in place.
            searchedFor = query.Text;
            displayed = [.. matches.Select(match => (match.Path, match.Reason, match.Confidence))];
            if (results.Children.Count == 0) AddCopy(results, "No sampled match on this unchanged Windows account. Update the search text when the wording has changed.");
        }));
        // The ranking button exists only if a model was configured when the page was built.
        if (ModelConfigured()) AddButton(page, "Rank these matches with AI…", async () =>
        {
            // Ranking is refused if the query was edited since the last search. For example,
            // searching "invoice" and then typing "invoices" blocks ranking until the user
            // searches again.
            if (query.Text != searchedFor || displayed.Count == 0) throw new InvalidOperationException("Search first, then rank the displayed results.");
            // Yielding lets the click handler return before the model request starts; the rest
            // runs as a later continuation.
            await Task.Yield();
            // Candidates are sent in `displayed` order, so the returned indices refer to positions
            // in that list.
            var indices = await modelSettings!.ModelClient(default).GuardedModelTaskAsync(c => ScreenshotSemanticRanker.RankTask(
                query.Text, displayed.Select(c => (Probe(c.Path), c.Reason, c.Confidence)), c), default);
            // Both checks run again after the await, because the query may have been edited while
            // the model worked. With three displayed results, index 3 or −1 is rejected.
            if (query.Text != searchedFor || indices.Any(index => index < 0 || index >= displayed.Count)) throw new InvalidDataException("The model returned a result outside the displayed list.");
            results.Children.Clear();
            // Rows are rebuilt in the order the model returned.
            foreach (var index in indices)
            {
                var match = displayed[index];
                var row = ButtonRow(results);
                var name = new TextBlock { Text = Path.GetFileName(match.Path) };
                AutomationProperties.SetName(name, $"Ranked screenshot {Path.GetFileName(match.Path)}, {match.Reason}");
                row.Children.Add(name);
                AddCopy(results, match.Reason);
                AddButton(row, "Open image", () => OpenPath(match.Path));
            }
        });
        page.Children.Add(results);
    }

    /// <summary>
    /// The extension is lowercased first, so "Shot.PNG" matches. A file with no extension yields an
    /// empty string and is skipped.
    /// </summary>
    private static bool IsImage(string file) => Path.GetExtension(file).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".bmp" or ".tif" or ".tiff" or ".gif";

    private void ShowActions(string seed)
    {
        // `seed` lets other tools open this page prefilled, such as recognized text or a
        // screenshot excerpt.
        var source = Input("Notes", seed, true);
        AddCopy(page, "The local mode reads lines marked TODO, Action, or [ ]. Use owner=Name and due=YYYY-MM-DD for explicit metadata.");
        var rows = new StackPanel();
        // Keeps the editable controls for each action so that export reads the user's current
        // edits, not the extracted values.
        var items = new List<(CheckBox Select, TextBox Title, TextBox Owner, TextBox Due, string Id)>();
        AddButton(page, "Extract actions locally", () => Protect(() => Show(ActionExtractor.Extract(source.Text))));
        // Both the local and the model extraction replace the list through Show.
        if (ModelConfigured()) AddButton(page, "Extract with AI…", async () => Show(await modelSettings!.ModelClient(default).GuardedModelTaskAsync(c => ModelReviewTasks.ExtractActions(source.Text, c), default)));
        AddButton(page, "Export selected Markdown…", () => Protect(() =>
        {
            // Takes checked rows whose title is not blank. Blank owner or due fields become null,
            // while the title is passed as typed, without trimming. A row titled "  " is skipped.
            var selected = items.Where(i => i.Select.IsChecked == true && i.Title.Text.Trim().Length > 0).Select(i => new ActionItem(i.Title.Text, string.IsNullOrWhiteSpace(i.Owner.Text) ? null : i.Owner.Text, string.IsNullOrWhiteSpace(i.Due.Text) ? null : i.Due.Text)).ToArray();
            if (selected.Length == 0) throw new InvalidOperationException("Select at least one action.");
            var dialog = new SaveFileDialog { FileName = "actions.md", Filter = "Markdown|*.md" };
            // Nothing is written if the save dialog is cancelled.
            if (dialog.ShowDialog(this) == true) File.WriteAllText(dialog.FileName, MarkdownExport.Actions(selected));
        }));
        page.Children.Add(rows);

        // Clears `rows` and `items` together so the two stay in step. Every new action starts
        // checked for export.
        void Show(IEnumerable<ActionItem> extracted)
        {
            rows.Children.Clear(); items.Clear();
            foreach (var item in extracted)
            {
                var row = ButtonRow(rows);
                var select = new CheckBox { IsChecked = true }; AutomationProperties.SetName(select, "Export " + item.Title);
                var title = new TextBox { Text = item.Title, MinWidth = 260 }; AutomationProperties.SetName(title, "Action title");
                var owner = new TextBox { Text = item.Owner ?? "", Width = 140 }; AutomationProperties.SetName(owner, "Owner");
                var due = new TextBox { Text = item.Due ?? "", Width = 120 }; AutomationProperties.SetName(due, "Due date");
                row.Children.Add(select); row.Children.Add(title); row.Children.Add(owner); row.Children.Add(due);
                items.Add((select, title, owner, due, item.Id));
            }
        }
    }

    private void ShowClipboard()
    {
        var row = ButtonRow(page);
        var query = Input("Search clipboard history");
        var rows = new StackPanel(); page.Children.Add(rows);
        // Enable returns true only when it switched capture on. Any other result shows the
        // "already on" message.
        AddButton(row, "Enable capture for this session", () => Protect(() => Status(clipboardService?.Enable() == true ? "Clipboard capture is on for this session." : "Clipboard capture is already on.")));
        AddButton(row, "Pause capture", () => Protect(() => { clipboardService?.Pause(); Status("Clipboard capture is paused."); }));
        AddButton(row, "Refresh", Refresh);
        AddButton(row, "Clear history, including pins", () => Protect(() => { clipboardService!.Clear(); Status("Removed all clipboard text from the encrypted history."); Refresh(); }));
        // The list is rebuilt on every keystroke in the search box.
        query.TextChanged += (_, _) => Refresh();
        Refresh();

        void Refresh()
        {
            // Leaves the list untouched when the clipboard history isn’t available.
            if (clipboardService is null) return;
            rows.Children.Clear();
            foreach (var entry in ClipboardHistory.Search(clipboardService.Snapshot(),query.Text))
            {
                var entryRow = ButtonRow(rows);
                var text = new TextBox { Text = entry.Text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 56, MaxWidth = 420 };
                // The accessible name uses at most the first 30 characters. A 12-character entry
                // uses all 12.
                AutomationProperties.SetName(text, "Clipboard entry " + entry.Text[..Math.Min(30, entry.Text.Length)]);
                entryRow.Children.Add(text);
                AddButton(entryRow, "Copy", () => CopyText(entry.Text));
                // Pinning sets the opposite of the state captured when the row was built, then
                // rebuilds the list so the labels match the new state.
                AddButton(entryRow, entry.Pinned ? "Unpin" : "Pin for 30 days", () => Protect(() => { clipboardService.Pin(entry.Hash,!entry.Pinned); Refresh(); }));
                // Entries are addressed by their hash, not by their position in the list.
                AddButton(entryRow, "Delete", () => Protect(() => { clipboardService.Delete(entry.Hash); Refresh(); }));
            }
            if (rows.Children.Count == 0) AddCopy(rows,"No clipboard text captured yet.");
        }
    }

    private void ShowTextCleaner(string seed)
    {
        var original = Input("Original text", seed, true);
        var preview = Input("Cleaned preview", multiline: true);
        preview.IsReadOnly = true;
        // Copy takes the preview, not the original, so nothing cleaned is copied until Preview has
        // been pressed. An empty preview makes CopyText refuse.
        AddButton(page, "Preview clean text", () => preview.Text = TextTools.Clean(original.Text));
        AddButton(page, "Copy cleaned text", () => CopyText(preview.Text));
    }

    private void CopyText(string text) => Protect(() =>
    {
        // Null and empty strings are refused before the clipboard is touched. Whitespace-only text
        // is still copied.
        if (string.IsNullOrEmpty(text)) throw new InvalidOperationException("There is no text to copy.");
        Clipboard.SetText(text); Status("Copied.");
    });

    private void PickFolder(TextBox field)
    {
        var dialog = new OpenFolderDialog();
        // The field keeps its text if the dialog is cancelled.
        if (dialog.ShowDialog(this) == true) field.Text = dialog.FolderName;
    }

    private void OpenPath(string path) => Protect(() =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }));

    /// <summary>
    /// The presence of this file, next to the executable, selects the verified channel path over
    /// the public preview path.
    /// </summary>
    private static string ChannelPath => Path.Combine(
        AppContext.BaseDirectory, "Release", "update-channel.json");

    private UpdateChannel? ConfiguredChannel() => File.Exists(ChannelPath)
        ? LocalJson.Read<UpdateChannel>(ChannelPath)
        : null;

    /// <summary>
    /// A saved choice always wins. With no saved value, checks default to on only when no channel
    /// file exists: a preview install checks, a channel install does not.
    /// </summary>
    private bool BackgroundUpdateChecksEnabled =>
        ReadSetting<bool?>("check-updates") ?? !File.Exists(ChannelPath);

    private void StartBackgroundUpdateChecks()
    {
        if (!BackgroundUpdateChecksEnabled) return;
        // Runs one quiet check at once, and the timer schedules the later ones.
        _ = CheckForUpdates(quiet: true);
        updateTimer.Start();
    }

    private void ShowUpdateSettings(Panel target)
    {
        // `preview` means no channel file exists, so the public release path is used.
        var preview = !File.Exists(ChannelPath);
        AddCopy(target, "Updates", bold: true);
        if (!preview) AddCopy(target, updateStatus);
        var backgroundChecks = new CheckBox
        {
            Content = new TextBlock { Text = "Check for updates in the background", Foreground = Foreground }
        };
        backgroundChecks.IsChecked = BackgroundUpdateChecksEnabled;
        AutomationProperties.SetName(backgroundChecks, "Check for updates in the background");
        target.Children.Add(backgroundChecks);
        // The click saves the new state. Turning checks on runs an immediate check and starts the
        // timer; turning them off only stops the timer.
        backgroundChecks.Click += (_, _) => Protect(() =>
        {
            SaveSetting("check-updates", backgroundChecks.IsChecked == true);
            if (backgroundChecks.IsChecked == true) StartBackgroundUpdateChecks();
            else updateTimer.Stop();
        });
        var check = AddButton(target, "Check for updates", async () => await CheckForUpdates(quiet: false));
        if (preview)
        {
            AddCopy(target, "Toolbox checks cynofen.com for releases. Preview updates are installed from the website.");
            // The text blocks and button are kept in fields so that CheckPublicRelease can update
            // them later through ShowPublicUpdateResult.
            publicStatusText = AddCopy(target, publicUpdateStatus);
            publicNotesText = AddCopy(target, publicReleaseNotes);
            publicCheckButton = check;
            ShowPublicUpdateResult();
            AddButton(target, "Open Cynofen downloads", () => Protect(() =>
                Process.Start(new ProcessStartInfo("https://cynofen.com/apps/toolbox/#downloads") { UseShellExecute = true })));
        }
        else if (candidate is { } release)
        {
            AddCopy(target, "Version " + release.Version + " is available.", bold: true);
            if (!string.IsNullOrWhiteSpace(release.Notes)) AddCopy(target, release.Notes);
            AddButton(target, "Download and install verified update", async () =>
                await LaunchUpdate(release));
        }
    }

    private async Task CheckForUpdates(bool quiet)
    {
        var channel = ConfiguredChannel();
        // Without a channel file the public path runs, and `quiet` has no effect there.
        if (channel is null)
        {
            await CheckPublicRelease();
            return;
        }
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await client.GetAsync(channel.ManifestUrl);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The update channel returned HTTP {(int)response.StatusCode}.");
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The manifest size is checked after download, against UpdateChecker's limit.
            if (bytes.LongLength > UpdateChecker.MaximumManifestBytes)
                throw new InvalidDataException("The update manifest is too large.");
            // `candidate` becomes null when the manifest holds nothing newer than CurrentRelease,
            // and that null status is shown as up to date.
            candidate = UpdateChecker.NewVersion(bytes, channel, CurrentRelease);
            updateStatus = candidate is null
                ? "You have the latest verified release. Last checked " + DateTimeOffset.Now.ToString("g") + "."
                : "Version " + candidate.Version + " is available.";
            Status(updateStatus);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Failures are always stored for the settings page, but are shown on the status line
            // only for checks the user asked for.
            updateStatus = "Couldn’t check for updates right now. You can try again later.";
            if (!quiet) Status(updateStatus, StatusSeverity.Error);
        }
    }

    private async Task CheckPublicRelease()
    {
        // The flag stops overlapping checks: a second call during a check returns at once.
        // ShowPublicUpdateResult also disables the check button while the flag is set.
        if (checkingPublicRelease) return;
        checkingPublicRelease = true;
        publicUpdateStatus = "Checking cynofen.com…";
        publicReleaseNotes = "";
        ShowPublicUpdateResult();
        try
        {
            var result = await PublicReleases.Check("win-x64", default);
            // Notes stay empty when there is no update, which hides the notes block.
            publicReleaseNotes = result.Update is null ? "" : string.Join(Environment.NewLine, result.Update.Notes);
            publicUpdateStatus = (result.Update is null
                ? "You have the latest preview for Windows x64."
                : "Toolbox " + result.Update.Version + " is available.") + $" Checked {DateTime.Now:g}.";
        }
        catch
        {
            publicUpdateStatus = "Couldn’t check for updates. Try again or open Cynofen downloads.";
        }
        finally
        {
            // Runs even when the check fails, so the button is re-enabled and the error text is
            // shown.
            checkingPublicRelease = false;
            ShowPublicUpdateResult();
        }
    }

    private void ShowPublicUpdateResult()
    {
        // Each control is null until the preview settings section has been built. Until then only
        // the string fields change.
        if (publicCheckButton is not null) publicCheckButton.IsEnabled = !checkingPublicRelease;
        if (publicStatusText is not null) publicStatusText.Text = publicUpdateStatus;
        if (publicNotesText is not null)
        {
            publicNotesText.Text = publicReleaseNotes;
            publicNotesText.Visibility = publicReleaseNotes.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    internal async Task OpenUpdatesSmoke(string summaryPath)
    {
        // The first TextBlock on the page must read "Launcher", which shows the saved startup
        // preference opened that page.
        if (page.Children.OfType<TextBlock>().FirstOrDefault()?.Text != "Launcher")
            throw new InvalidOperationException("The saved Launcher preference did not take effect at startup.");
        // Installing rewind gives the summary exactly one module to list.
        var package = packages["rewind"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        ShowSettings();
        var startup = page.Children.OfType<CheckBox>().Single(box =>
            AutomationProperties.GetName(box) == "Open the Launcher when Toolbox starts");
        if (startup.IsChecked != true) throw new InvalidOperationException("The startup checkbox did not restore the saved value.");
        // RaiseEvent does not toggle the checkbox, so IsChecked is set first to match a real user
        // click.
        startup.IsChecked = false;
        startup.RaiseEvent(new(ButtonBase.ClickEvent));
        if (ReadSetting<bool?>("start-in-launcher") is not false)
            throw new InvalidOperationException("The startup checkbox did not save its preference.");
        // Runs a real public check. Any status without " Checked " is a failure, and that status
        // becomes the exception message.
        await CheckPublicRelease();
        if (!publicUpdateStatus.Contains(" Checked ", StringComparison.Ordinal))
            throw new InvalidOperationException(publicUpdateStatus);
        VerifyLauncherShortcutConflict();
        VerifyDefaultLauncherRestore();
        var background = page.Children.OfType<CheckBox>().Single(box =>
            AutomationProperties.GetName(box) == "Check for updates in the background");
        // Turns background checks off so that the summary must read "Off".
        background.IsChecked = false;
        background.RaiseEvent(new(ButtonBase.ClickEvent));
        // Stores a setting that must not leak into the summary. Exact equality with `expected`
        // proves that only the allowed fields were copied.
        SaveSetting("private-fixture", "fixture-key-that-must-not-appear");
        SettingsButton("Copy troubleshooting summary").RaiseEvent(new(ButtonBase.ClickEvent));
        // Line endings are normalized so the comparison doesn't depend on the clipboard's newline
        // form.
        var copied = Clipboard.GetText().ReplaceLineEndings("\n");
        var expected = "Cynofen Toolbox troubleshooting summary\n" +
            $"Toolbox version: {CurrentRelease}\nPlatform: Windows x64\n" +
            "Background update checks: Off\nInstalled modules: rewind\n";
        if (copied != expected) throw new InvalidOperationException("The copied troubleshooting summary did not match the allowed fields.");
        File.WriteAllText(summaryPath, copied);
    }

    private void VerifyLauncherShortcutConflict()
    {
        // Tries the probe keys in order and stops at the first that gives an active Launcher. If
        // 119 registers, the other keys are never tried.
        uint[] probes = [119, 120, DefaultLauncherKey];
        foreach (var key in probes)
        {
            if (activeLauncherId is not null) break;
            RegisterLauncher(key, save: true);
        }
        if (handle is null || activeLauncherId is not { } originalId) throw new InvalidOperationException("The fixture requires an active Launcher shortcut.");
        var originalKey = preferredHotkey;
        // Saves the original key so the later checks can compare against a persisted value.
        SaveSetting("hotkey", originalKey);
        // Reserves, under id 4 on the same window, the first other probe key that can be
        // registered. FirstOrDefault stops at the first success, so only one key is held, and 0
        // means none could be reserved.
        var externalKey = probes.FirstOrDefault(key =>
            key != originalKey && NativeDesktop.RegisterHotKey(handle.Handle, 4, 16390u, key));
        if (externalKey == 0) throw new InvalidOperationException("Couldn’t reserve a second hotkey for the conflict fixture.");
        var combo = page.Children.OfType<ComboBox>().Single(box =>
            AutomationProperties.GetName(box) == "Launcher shortcut");
        var save = SettingsButton("Save launcher shortcut");
        var click = new RoutedEventArgs(ButtonBase.ClickEvent);
        try
        {
            // Saving an occupied key must leave everything as it was: the Launcher id, the
            // preferred key, the saved setting and the combo selection, with a status saying the
            // old shortcut is still active.
            combo.SelectedItem = KeyLabel(externalKey);
            save.RaiseEvent(click);
            if (activeLauncherId != originalId || preferredHotkey != originalKey ||
                ReadSetting<uint?>("hotkey") != originalKey ||
                !Equals(combo.SelectedItem, KeyLabel(originalKey)) ||
                !status.Text.Contains("is still active.", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The conflict did not preserve the original Launcher shortcut.");
            }
            // Registering the original key without a window should fail while the Launcher holds
            // it. If it succeeds, the stray registration is undone before throwing.
            if (NativeDesktop.RegisterHotKey(IntPtr.Zero, 4, 16390u, originalKey))
            {
                NativeDesktop.UnregisterHotKey(IntPtr.Zero, 4);
                throw new InvalidOperationException("The original hotkey is no longer registered with Windows.");
            }
        }
        finally { NativeDesktop.UnregisterHotKey(handle.Handle, 4); }

        // With the key now free, the same save must move the Launcher to a new registration and
        // persist the key.
        combo.SelectedItem = KeyLabel(externalKey);
        save.RaiseEvent(new(ButtonBase.ClickEvent));
        if (activeLauncherId == originalId || preferredHotkey != externalKey ||
            ReadSetting<uint?>("hotkey") != externalKey)
        {
            throw new InvalidOperationException("The released shortcut was not activated and saved.");
        }
    }

    /// <summary>
    /// Uses the same single-match lookup as Press, so a missing or duplicated label throws.
    /// </summary>
    private Button SettingsButton(string label) => page.Children.OfType<StackPanel>()
        .SelectMany(row => row.Children.OfType<Button>())
        .Single(button => Equals(button.Content, label));

    private void VerifyDefaultLauncherRestore()
    {
        if (handle is null) throw new InvalidOperationException("The shortcut fixture needs a native window.");
        // Falls back to 120 when 119 didn't become the active preferred key. Either way the test
        // needs a non-default shortcut to be active.
        RegisterLauncher(119, save: true);
        if (preferredHotkey != 119 || activeLauncherId is null) RegisterLauncher(120, save: true);
        if (preferredHotkey == DefaultLauncherKey || activeLauncherId is not { } customId)
            throw new InvalidOperationException("Couldn’t activate a custom Launcher shortcut.");
        var customKey = preferredHotkey;
        var combo = page.Children.OfType<ComboBox>().Single(box =>
            AutomationProperties.GetName(box) == "Launcher shortcut");
        // The combo is set to the custom key so that a kept shortcut leaves the selection matching
        // it.
        combo.SelectedItem = KeyLabel(customKey);
        var restore = SettingsButton("Restore default");
        // Occupies the default key under id 4 before Restore is pressed.
        if (!NativeDesktop.RegisterHotKey(handle.Handle, 4, 16390u, DefaultLauncherKey))
        {
            throw new InvalidOperationException("Couldn’t reserve the default shortcut for the conflict fixture.");
        }
        try
        {
            // Restore with the default occupied must keep the custom id, key, saved setting and
            // selection, and report that the shortcut is still active.
            restore.RaiseEvent(new(ButtonBase.ClickEvent));
            if (activeLauncherId != customId || preferredHotkey != customKey ||
                ReadSetting<uint?>("hotkey") != customKey ||
                !Equals(combo.SelectedItem, KeyLabel(customKey)) ||
                !status.Text.Contains("is still active.", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Restoring an occupied default did not keep the custom shortcut.");
            }
        }
        finally { NativeDesktop.UnregisterHotKey(handle.Handle, 4); }

        // With the default released, Restore must register it under a new id and save it as the
        // hotkey setting.
        restore.RaiseEvent(new(ButtonBase.ClickEvent));
        if (activeLauncherId is null || activeLauncherId == customId || preferredHotkey != DefaultLauncherKey ||
            ReadSetting<uint?>("hotkey") != DefaultLauncherKey ||
            !Equals(combo.SelectedItem, KeyLabel(DefaultLauncherKey)))
        {
            throw new InvalidOperationException("The released default was not activated and saved.");
        }
    }
}
