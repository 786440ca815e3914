/*
 * Builds a tray-resident main window entirely in code. The constructor creates the data folder,
 * loads and verifies starter packages and saved settings, builds the tray menu and a
 * navigation-plus-page layout, and leaves hotkeys and the clipboard listener until the native
 * window exists. HandleNative sends hotkey presses to the launcher or to stopping clicks, and
 * turns clipboard changes into a capped history saved as a setting. Each screen redraws the shared
 * page panel: ResetPage runs first, then helpers such as Input, AddCopy and AddButton. Closing the
 * window only hides it; the tray Quit item and ExitSmoke set closing first, so the real shutdown
 * runs and releases hotkeys, listener, timer and tray icon.
 */
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Toolbox.Core;
namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// isolatedDataRoot redirects all storage (settings, modules, file journal); when it is null,
    /// data goes to a folder under the user's local application data.
    /// </summary>
    public MainWindow(string? isolatedDataRoot = null)
    {
        dataRoot = isolatedDataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cynofen", "Toolbox");
        Title = "Cynofen Toolbox";
        Width = 1250; Height = 790; MinWidth = 920; MinHeight = 620;
        Background = ColorBrush(LibraryCanvas);
        Foreground = ColorBrush(LibraryInk);
        FontFamily = new("Segoe UI");
        FontSize = 13;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The folder must exist before the catalog, the journal and the settings read from or
        // write under it; CreateDirectory does nothing when it is already there.
        Directory.CreateDirectory(dataRoot);
        modules = ModuleCatalog.FromStarterCatalog(Path.Combine(dataRoot, "modules"), catalogRoot);
        jobs = new FileJobs(dataRoot);
        // The Stay Awake page saves its duration and display choice; they hold from the start on.
        if (ReadSetting<AwakeChoice>("stay-awake") is { } awake) (awakeDurationIndex, awakeDisplay) = (awake.Duration, awake.Display);
        // Missing settings fall back to an empty clipboard history and DefaultLauncherKey, so a
        // first run needs no saved files.
        clips = ReadSetting<List<ClipboardEntry>>("clipboard") ?? [];
        preferredHotkey = ReadSetting<uint?>("hotkey") ?? DefaultLauncherKey;
        // Each starter file is read and verified on its own. Any exception, including a duplicate
        // id rejected by Dictionary.Add, is reported in the status bar and skips only that file.
        foreach (var file in Directory.EnumerateFiles(catalogRoot, "*.toolboxmodule"))
        {
            try
            {
                var package = ModuleCatalog.ReadPackage(file);
                var id = modules.Verify(package).Id;
                starterPackages.Add(id, package);
                packages.Add(id, package);
            }
            catch (Exception ex) { Status("Catalog entry could not load. " + ex.Message); }
        }
        LoadCachedCatalog();
        // The tray icon is visible from construction on, so the app stays reachable after the
        // window is hidden.
        tray = new()
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Cynofen Toolbox",
            Visible = true,
            ContextMenuStrip = new()
        };
        tray.ContextMenuStrip.Items.Add("Open Toolbox", null, (_, _) => OpenLauncher());
        // The stay-awake item is kept in a field and starts hidden.
        stopAwakeMenuItem = tray.ContextMenuStrip.Items.Add("Turn off Stay Awake", null, (_, _) => StopStayAwake());
        stopAwakeMenuItem.Available = false;
        // closing is set before Close so that OnClosing shuts down for real instead of hiding the
        // window.
        tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => { closing = true; Close(); });
        tray.DoubleClick += (_, _) => OpenLauncher();
        // A style keyed by typeof(TextBox) applies implicitly to every TextBox created in this
        // window.
        Resources.Add(typeof(TextBox), TextInputStyle());
        var original = new DockPanel();
        var navigation = LibraryNavigation();
        DockPanel.SetDock(navigation, Dock.Left);
        original.Children.Add(navigation);
        var shell = new DockPanel();
        var footer = new DockPanel { Background = ColorBrush(LibraryBand), LastChildFill = true };
        // The null-conditional makes the button a no-op when no operation is running.
        cancelJob.Click += (_, _) => operation?.Cancel();
        cancelJob.Margin = new(4, 3, 12, 3);
        DockPanel.SetDock(cancelJob, Dock.Right);
        footer.Children.Add(cancelJob);
        status.FontSize = 11;
        status.Foreground = ColorBrush(LibraryMuted);
        status.Margin = new(16, 6, 10, 6);
        status.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(status);
        // The footer is docked to the bottom and added before scroll, so scroll, as the last child
        // of a filling DockPanel, takes the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        shell.Children.Add(footer);
        shell.Children.Add(scroll);
        scroll.Content = page;
        original.Children.Add(shell);
        Content = original;
        // Hotkey registration and the clipboard listener need a window handle, which exists only
        // once SourceInitialized fires.
        SourceInitialized += (_, _) => InitializeNative();
        updateTimer.Tick += async (_, _) => await DueReleaseCheckAsync();
        // The stay-awake setting has three states. true starts it on either path. false does
        // nothing. null (never chosen) prompts the user only on the library path; a launcher start
        // leaves it unset.
        Loaded += async (_, _) =>
        {
            var launcherDefault = ReadSetting<bool?>("start-in-launcher") ?? false;
            var startAwake = ReadSetting<bool?>("stay-awake-enabled");
            if (launcherDefault)
            {
                ShowLauncher();
                if (startAwake == true) StartStayAwake(AwakeDurations[awakeDurationIndex].Span, awakeDisplay);
            }
            else
            {
                ShowCatalog();
                if (startAwake is null) await OfferStayAwakeAsync();
                else if (startAwake == true) StartStayAwake(AwakeDurations[awakeDurationIndex].Span, awakeDisplay);
            }
            Status("Toolbox ready.");
            // Release checks run once right away and then on each timer tick.
            updateTimer.Start();
            await DueReleaseCheckAsync();
        };
        // PreviewKeyDown sees keys before the focused control does, so shortcuts work while a text
        // box has focus.
        PreviewKeyDown += HandleShortcut;
        Status("Toolbox ready.");
        // The constructor already draws the same first page that Loaded draws again, so the window
        // has content before it loads.
        if (ReadSetting<bool?>("start-in-launcher") ?? false) ShowLauncher();
        else ShowCatalog();
    }

    /// <summary>
    /// Wires native messages to HandleNative and registers the saved launcher key. It also
    /// registers the fixed stop hotkey with id 2; the launcher uses only ids 1 and 3, so they never
    /// collide. clipboardListener records whether the listener was added, so OnClosing removes it
    /// only in that case.
    /// </summary>
    void InitializeNative()
    {
        handle = (HwndSource)PresentationSource.FromVisual(this);
        handle.AddHook(HandleNative);
        RegisterLauncher(preferredHotkey);
        stopRegistered = NativeDesktop.RegisterHotKey(
            handle.Handle, 2, 0x4006u, 0x7A);
        // When the stop shortcut is taken, only a status message is shown; the failure is kept in
        // stopRegistered.
        if (!stopRegistered)
            Status("Ctrl+Shift+F11 is in use. AutoClicker is disabled until the stop shortcut is available.");
        clipboardListener = NativeDesktop.AddClipboardFormatListener(handle.Handle);
    }

    /// <summary>
    /// Registers the new key before releasing the old one, swapping between ids 1 and 3 so the new
    /// registration never reuses the id still held. If registering or saving fails, the previous
    /// key keeps working. Example: active id 1 on Space, F8 requested with save; id 3 is registered
    /// with 0x77, the key is saved, id 1 is released, and activeLauncherId becomes 3.
    /// </summary>
    void RegisterLauncher(uint key, bool save = false)
    {
        // Before the handle exists this returns early; InitializeNative later registers
        // preferredHotkey.
        if (handle is null) return;
        var requested = "Ctrl+Shift+" + KeyLabel(key);
        // The fallback text is built before any state changes, so it still names the key that
        // stays active.
        var retained = activeLauncherId is null ? "Choose another shortcut in Settings." : "Ctrl+Shift+" + KeyLabel(preferredHotkey) + " is still active.";
        // Asking again for the key that is already active only reports it; on the first call
        // activeLauncherId is null, so the saved key is always registered.
        if (activeLauncherId is not null && preferredHotkey == key) { Status("Launcher shortcut: " + requested + "."); return; }
        var replacement = activeLauncherId == 1 ? 3 : 1;
        if (!NativeDesktop.RegisterHotKey(
                handle.Handle, replacement, 0x4006u, key))
        {
            Status(requested + " is unavailable. " + retained);
            return;
        }
        // When the save fails, the new registration is undone, so the active hotkey keeps matching
        // the stored setting.
        try { if (save) SaveSetting("hotkey", key); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NativeDesktop.UnregisterHotKey(handle.Handle, replacement);
            Status("Couldn’t save the Launcher shortcut. " + retained);
            return;
        }
        if (activeLauncherId is int active) NativeDesktop.UnregisterHotKey(handle.Handle, active);
        activeLauncherId = replacement;
        preferredHotkey = key;
        Status("Launcher shortcut: " + requested + ".");
    }

    /// <summary>
    /// Handles two messages. For 0x0312, wParam holds the id given to RegisterHotKey: 2 stops
    /// clicks, and the current launcher id opens the launcher, so an id already released is
    /// ignored. The clipboard branch runs only while clipboardEnabled is set.
    /// </summary>
    nint HandleNative(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == 0x0312)
        {
            handled = true;
            if (wParam == 2) StopClicks("Stopped with Ctrl+Shift+F11.");
            else if (activeLauncherId is int id && wParam == id) OpenLauncher();
        }
        else if (message == 0x031D && clipboardEnabled)
        {
            try
            {
                var text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                // Accepts non-empty text up to 16 × 1024 = 16384 characters that does not exactly
                // match any stored entry. Copying the same text again therefore leaves the history
                // unchanged.
                if (text.Length > 0 && text.Length <= 16 * 1024 && clips.All(item => item.Text != text))
                {
                    clips.Insert(0, new(text, DateTimeOffset.UtcNow, false));
                    // Over 200 entries, the last unpinned entry, which is the oldest, is removed.
                    // When every entry is pinned the loop stops and the list stays above 200.
                    while (clips.Count > 200)
                    { var removable = clips.FindLastIndex(item => !item.Pinned); if (removable < 0) break; clips.RemoveAt(removable); }
                    // An IOException while saving is caught below with the same message, and the
                    // entry stays in memory for this session.
                    SaveSetting("clipboard", clips);
                }
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or IOException)
                { Status("Clipboard was busy. The entry was skipped."); }
        }
        // Returns 0 for every message; handled is set only for hotkey messages, so other messages
        // still reach default processing.
        return 0;
    }
    internal void ExitSmoke()
    { closing = true; Close(); }
    /// <summary>
    /// Unless closing is set, the close is cancelled and the window hides into the tray. On real
    /// shutdown, running work is stopped first, then native registrations are released while handle
    /// is valid, then the tray icon is hidden and disposed so it leaves the notification area.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!closing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        operation?.Cancel();
        StopClicks("Toolbox is closing.");
        Protect(StopStayAwake);
        updateTimer.Stop();
        // handle stays null when the window never got a native handle, and then there is nothing
        // to unregister.
        if (handle is not null)
        {
            if (activeLauncherId is int id) NativeDesktop.UnregisterHotKey(handle.Handle, id);
            NativeDesktop.UnregisterHotKey(handle.Handle, 2);
            if (clipboardListener) NativeDesktop.RemoveClipboardFormatListener(handle.Handle);
            handle.RemoveHook(HandleNative);
        }
        tray.Visible = false;
        tray.ContextMenuStrip?.Dispose();
        tray.Dispose();
        base.OnClosing(e);
    }

    /// <summary>
    /// Show brings back a hidden window, and a minimized one is restored before Activate; the
    /// launcher page is then redrawn with a fresh, focused search box.
    /// </summary>
    void OpenLauncher()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        ShowLauncher();
    }

    void ShowLauncher()
    {
        ResetPage("Launcher", "Search installed commands. Enter opens the first match.");
        var query = Input("Search installed modules");
        var results = new StackPanel();
        page.Children.Add(results);
        TextBlock? first = null;
        // Keeps installed modules whose Title contains every space-separated word, ignoring case;
        // an empty query lists them all. Example: "clip va" keeps only titles containing both
        // "clip" and "va". first ends up as the top match in title order.
        void draw()
        {
            results.Children.Clear(); first = null;
            var words = query.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var manifest in Available().Where(manifest => IsInstalled(manifest.Id) && words.All(word => manifest.Title.Contains(word, StringComparison.OrdinalIgnoreCase))))
            {
                var label = new TextBlock { Text = manifest.Title + " — " + manifest.Description, Tag = manifest.Id, Margin = new(0, 6, 0, 6) };
                label.MouseLeftButtonUp += (_, _) => OpenTool(manifest.Id);
                first ??= label;
                results.Children.Add(label);
            }
        }
        query.TextChanged += (_, _) => draw(); draw();
        // With no matches, Enter passes an empty id, which OpenTool runs through its IsInstalled
        // check.
        query.KeyDown += (_, args) => { if (args.Key == Key.Enter) OpenTool(first?.Tag as string ?? ""); };
        // Focus is deferred to Loaded when the box is not yet in the visual tree, where Focus
        // would have no effect.
        if (query.IsLoaded) query.Focus();
        else query.Loaded += (_, _) => query.Focus();
    }

    /// <summary>
    /// Verifies each known package again on every call and sorts by title using current-culture
    /// rules.
    /// </summary>
    IEnumerable<ModuleManifest> Available() => packages.Values.Select(modules.Verify).OrderBy(manifest => manifest.Title, StringComparer.CurrentCulture);

    bool IsInstalled(string id)
    {
        // Any exception from the lookup is reported and counted as not installed, so callers can
        // branch on a plain bool.
        try { return modules.Installed(id) is not null; }
        catch (Exception ex) { Status("Module is unavailable. " + ex.Message); return false; }
    }

    void ShowCatalog()
    {
        ShowLibrary();
    }

    /// <summary>
    /// Refuses while a job runs, verifies the package, and shows its title, version and one bullet
    /// per requested capability. After OK, it installs with exactly those capabilities as an
    /// ordinal set, merges the package into the catalog and redraws the library.
    /// </summary>
    void ApproveInstall(SignedPackage package)
    {
        Protect(() =>
        {
            if (operation is not null) throw new InvalidOperationException("Wait for the current job to finish.");
            var manifest = modules.Verify(package);
            var requested = string.Join("\n", manifest.Capabilities.Select(capability => "• " + capability));
            if (MessageBox.Show(this, $"{manifest.Title} {manifest.Version}\n\n{requested}", "Install module", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
            MergeCatalogPackage(package);
            ShowCatalog(); Status($"Installed {manifest.Title} {manifest.Version}.");
        });
    }

    void ImportModule()
    {
        Protect(() =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Toolbox module|*.toolboxmodule" };
            // Cancelling the dialog does nothing; ApproveInstall handles the chosen file inside
            // its own Protect call.
            if (dialog.ShowDialog(this) == true) ApproveInstall(ModuleCatalog.ReadPackage(dialog.FileName));
        });
    }

    void Uninstall(ModuleManifest manifest)
    {
        Protect(() =>
        {
            if (operation is not null) throw new InvalidOperationException("Cancel or finish the current job first.");
            // Cancel aborts before anything stops. Both Yes and No stop the module's running
            // feature; only Yes also deletes its stored data. File.Delete does not throw when the
            // file is missing.
            var decision = MessageBox.Show(this, "Remove this module? Yes also clears its local settings. No keeps its data.", "Uninstall " + manifest.Title, MessageBoxButton.YesNoCancel);
            if (decision == MessageBoxResult.Cancel) return;
            if (manifest.Id == "autoclicker") StopClicks("AutoClicker was uninstalled.");
            if (manifest.Id == StayAwakeId) StopStayAwake();
            if (manifest.Id == "clip-vault") clipboardEnabled = false;
            if (decision == MessageBoxResult.Yes)
            {
                if (manifest.Id == "clip-vault")
                { File.Delete(SettingsPath("clipboard")); clips.Clear(); }
                if (manifest.Id == "drop-recipes") File.Delete(SettingsPath("recipe"));
            }
            // Running features are stopped before the module is removed, so none keeps running
            // after uninstall.
            modules.Uninstall(manifest.Id);
            ShowCatalog();
        });
    }

    /// <summary>
    /// Returns early when the module is not installed. ResetPage still stops audio and refreshes
    /// navigation, then the page is cleared so the art header replaces the plain title.
    /// selectedModule is set after ResetPage because ResetPage clears it. Ids with no switch case
    /// show only the header.
    /// </summary>
    void OpenTool(string id, ToolInput? input = null, string? smokeReport = null)
    {
        if (!IsInstalled(id)) { Status("Install this module before running it."); return; }
        var manifest = modules.Installed(id)!;
        ResetPage(manifest.Title, manifest.Description);
        selectedModule = id;
        page.Children.Clear();
        var header = new DockPanel { LastChildFill = true, Background = ColorBrush(LibrarySurface), Margin = new(0, 0, 0, 13) };
        var image = ArtImage(id, Stretch.UniformToFill);
        image.Width = 120; image.Height = 65; image.Margin = new(12);
        DockPanel.SetDock(image, Dock.Left);
        header.Children.Add(image);
        var titleStack = new StackPanel { Margin = new(0, 11, 12, 11) };
        titleStack.Children.Add(LibraryText(ArtCategory(id), 11, ArtAccent(id), true));
        titleStack.Children.Add(LibraryText(manifest.Title, 25, LibraryInk, true));
        titleStack.Children.Add(LibraryText(manifest.Description, 12, LibraryMuted));
        header.Children.Add(titleStack);
        page.Children.Add(header);
        switch (id)
        {
            case "rewind": ShowRewind(input?.Text, runDemo: false); break;
            case "text-compare": ShowTextCompare(); break;
            case "folder-snapshot": ShowFolderSnapshot(); break;
            case "spec-shredder":
            case "source-ledger": ShowStudioText(id, smokeReport); break;
            case "brand-stress-test": ShowBrand(smokeReport); break;
            case "demo-builder": ShowDemoBuilder(); break;
            case "screenshot-redline": ShowRedline(); break;
            case "mix-ab":
            case "sample-detective": ShowAudio(id); break;
            case "idea-collisions": ShowIdeaCollisions(input?.Text); break;
            case "memory-check": ShowMemoryCheck(input?.Text); break;
            case "shortcut-practice": ShowShortcutPractice(smokeReport); break;
            case "soundfont-program-audit": ShowSoundFontAudit(smokeReport); break;
            case "asset-attribution-pack": ShowAttribution(); break;
            case "reading-plan-reflow": ShowReadingPlan(smokeReport); break;
            case "subtitle-safe-area": ShowSubtitleSafeArea(input?.Text, smokeReport); break;
            case "margin-notes":
            case "bug-interview": ShowVoice(id, input?.Text, demo: false); break;
            case "region-ocr": ShowRegionOcr(); break;
            case "screenshot-finder": ShowScreenshotFinder(); break;
            case "clip-vault": ShowClipboard(); break;
            case "notes-to-actions": ShowActions(input?.Text); break;
            case "autoclicker": ShowAutoClicker(); break;
            case StayAwakeId: ShowStayAwake(); break;
            case "drop-recipes":
            case "batch-renamer":
            case "downloads-sorter": ShowFileTool(id, input?.Files); break;
            case "duplicate-finder": ShowDuplicateFinder(); break;
            case "text-cleaner": ShowTextCleaner(input?.Text); break;
        }
    }

    void ShowSettings()
    {
        ResetPage("Settings", "Choose how Toolbox opens, manage your shortcuts, and check for updates.");
        AddCopy(page, "Startup", true);
        var startup = new CheckBox
        { Content = new TextBlock { Text = "Open the Launcher when Toolbox starts", Foreground = Foreground }, IsChecked = ReadSetting<bool?>("start-in-launcher") ?? false, Margin = new(0, 3, 0, 6) };
        AutomationProperties.SetName(startup, "Open the Launcher when Toolbox starts");
        // The startup choice is saved on each click, without a separate save button.
        startup.Click += (_, _) => SaveSetting("start-in-launcher", startup.IsChecked == true);
        page.Children.Add(startup);
        AddCopy(page, "Keyboard shortcuts", true);
        AddCopy(page, "Launcher shortcut", false);
        var combo = new ComboBox { ItemsSource = new[] { "Space", "F8", "F9" }, Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(combo, "Launcher shortcut");
        combo.SelectedItem = KeyLabel(preferredHotkey);
        page.Children.Add(combo);
        var row = ButtonRow(page);
        // Maps the combo text back to the codes KeyLabel reads; any other selection becomes
        // DefaultLauncherKey, Space.
        AddButton(row, "Save launcher shortcut", () => RegisterLauncher(combo.SelectedItem switch { "F8" => 0x77u, "F9" => 0x78u, _ => DefaultLauncherKey }, true));
        AddButton(row, "Restore default", () => RegisterLauncher(DefaultLauncherKey, true)).ToolTip = "Ctrl+Shift+Space";
        AddCopy(page, "AutoClicker stops with Ctrl+Shift+F11.");
        AddCopy(page, "Storage", true);
        AddCopy(page, "Toolbox stores settings, installed modules, file receipts and opted-in clipboard history on this computer.");
        var storageRow = ButtonRow(page);
        AddButton(storageRow, "Open Toolbox data folder", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = dataRoot,
            UseShellExecute = true
        }));
        AddButton(storageRow, "Copy Toolbox version", () => { Clipboard.SetText(CurrentRelease.ToString()); Status("Version copied to the clipboard."); });
        var summaryPreview = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new(0, 4, 0, 8) };
        AutomationProperties.SetName(summaryPreview, "Troubleshooting summary");
        // Fills the read-only box, shows it, selects all of its text and copies it.
        AddButton(storageRow, "Copy troubleshooting summary", () =>
        {
            var text = ReadinessText(true);
            summaryPreview.Text = text;
            summaryPreview.Visibility = Visibility.Visible;
            summaryPreview.Focus();
            summaryPreview.SelectAll();
            CopyText(text);
        });
        AddCopy(page, $"Version {CurrentRelease} · Preview");
        page.Children.Add(summaryPreview);
        ShowUpdateSettings(page);
        // The release check starts without being awaited; the discard keeps the page from waiting
        // on it.
        Protect(() => _ = CheckForUpdates(quiet: true));
        ShowModelSettings(page);
    }

    /// <summary>
    /// Any code other than 0x77 or 0x78 shows as "Space", so a saved unknown key appears as Space
    /// in Settings.
    /// </summary>
    static string KeyLabel(uint key) => key switch { 0x77 => "F8", 0x78 => "F9", _ => "Space" };

    /// <summary>
    /// Every page starts here. It clears callbacks tied to the previous page, so snapshot and
    /// stay-awake refreshes stop once their page is gone. It also resets scrolling to the top and
    /// redraws the title and description.
    /// </summary>
    void ResetPage(string title, string description = "")
    {
        StopAudioPreview();
        refreshSnapshotPage = null;
        refreshAwakeView = null;
        selectedModule = null;
        page.Children.Clear();
        scroll.Content = page;
        scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        scroll.ScrollToTop();
        RefreshNavigation(title);
        page.Children.Add(new TextBlock { Text = title, FontSize = 32, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 8) });
        AddCopy(page, description);
    }

    /// <summary>
    /// Puts a label above a new box in container, or in page when none is given; the label doubles
    /// as the automation name. Multiline boxes accept Enter, wrap and start 95 tall, against 33 for
    /// single-line boxes.
    /// </summary>
    TextBox Input(string label, string? value = null, bool multiline = false, Panel? container = null)
    {
        var target = container ?? page;
        AddCopy(target, label);
        var box = new TextBox { Text = value ?? "", AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 95 : 33, VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden };
        AutomationProperties.SetName(box, label);
        target.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Adds a wrapping text block; bold renders it SemiBold for section headings.
    /// </summary>
    static TextBlock AddCopy(Panel target, string text, bool bold = false)
    {
        var block = new TextBlock { Text = text, Margin = new(0, 4, 0, 5), TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        target.Children.Add(block);
        return block;
    }

    static StackPanel ButtonRow(Panel target)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        target.Children.Add(row);
        return row;
    }

    /// <summary>
    /// The label doubles as the automation name, and each click calls action directly.
    /// </summary>
    static Button AddButton(Panel target, string label, Action action)
    {
        var button = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => action();
        target.Children.Add(button);
        return button;
    }

    static SolidColorBrush ColorBrush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));
}
