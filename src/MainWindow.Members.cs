/*
 * The window's shared state: the fields, constants and colours that the other parts of
 * MainWindow read, and the small helpers that tie them together (the clipboard history that
 * Clip Vault shows, the Stay Awake state the page reads, the cached catalog of imported modules).
 */
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Toolbox.Core;
using Forms = System.Windows.Forms;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow
{
    const string LibraryCanvas = "#15131B";
    const string LibraryInk = "#F1EEF7";
    const string LibraryMuted = "#A7A1B4";
    const string LibrarySurface = "#1F1C27";
    const string LibraryLine = "#342F40";
    const string LibraryViolet = "#A48BEA";
    const string LibraryBand = "#1A1722";
    const string LibraryRaised = "#2A2535";
    const string LibraryGreen = "#7FD3A2";
    const string LibraryError = "#F28B82";
    const uint DefaultLauncherKey = 0x20u;
    const string StayAwakeId = "stay-awake";
    const string CurrentRelease = "1.0.0";

    readonly string dataRoot;
    readonly string catalogRoot = Path.Combine(AppContext.BaseDirectory, "Catalog");
    readonly ModuleCatalog modules;
    readonly FileJobs jobs;
    readonly Dictionary<string, SignedPackage> packages = new(StringComparer.Ordinal);
    readonly Dictionary<string, SignedPackage> starterPackages = new(StringComparer.Ordinal);
    readonly List<ClipboardEntry> clips;
    readonly Forms.NotifyIcon tray;
    readonly Forms.ToolStripItem? stopAwakeMenuItem;
    readonly StackPanel page = new() { Margin = new(28, 22, 28, 28) };
    readonly TextBlock status = new();
    readonly ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Button cancelJob = new() { Content = "Cancel job", IsEnabled = false };
    readonly StackPanel installedNavigation = new();
    readonly Dictionary<string, Button> navButtons = new(StringComparer.Ordinal);
    readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    CancellationTokenSource? operation;
    string? selectedModule;
    uint preferredHotkey;
    int? activeLauncherId;
    HwndSource? handle;
    bool stopRegistered, clipboardListener, clipboardEnabled, closing;
    string libraryQuery = "";

    DispatcherTimer? awakeTimer;
    DateTimeOffset? awakeDeadline;
    int awakeDurationIndex;
    bool awakeDisplay;
    Action? refreshAwakeView;
    Action? refreshSnapshotPage;
    static readonly AwakeDuration[] AwakeDurations =
        [new("30 minutes", 30), new("1 hour", 60), new("2 hours", 120), new("Until turned off", null)];
    AwakeSession awakeState => new(this);
    sealed record AwakeChoice(int Duration, bool Display);

    string? snapshotFolder, snapshotBaseline;
    int snapshotBaselineCount;
    FolderComparison? snapshotComparison;
    TextComparison? textComparison;
    AudioReport? audioReport;
    System.Media.SoundPlayer? comparisonPlayback;
    DispatcherTimer? clickTimer;

    UpdateRelease? candidate;
    string updateStatus = "Updates have not been checked yet.";
    string publicUpdateStatus = "Updates have not been checked yet.";
    string publicReleaseNotes = "";
    TextBlock? publicStatusText, publicNotesText;
    Button? publicCheckButton;
    bool checkingPublicRelease;

    ClipboardVault? clipboardService => new(this);

    /// <summary>The Stay Awake page reads and drives the session through this view.</summary>
    private sealed class AwakeSession(MainWindow window)
    {
        public bool Active => window.awakeTimer is not null;
        public DateTimeOffset? ExpiresAt => window.awakeDeadline;
        public void Start(TimeSpan? duration, bool keepDisplayOn) => window.StartStayAwake(duration, keepDisplayOn);
        public void Stop() => window.StopStayAwake();
    }

    /// <summary>
    /// Clip Vault's view of the saved history in clips: entries are addressed by the hash of their
    /// text, and every change is saved as the "clipboard" setting.
    /// </summary>
    private sealed class ClipboardVault(MainWindow window)
    {
        public bool Enable()
        {
            if (window.clipboardEnabled) return false;
            window.StartClipboard();
            return window.clipboardEnabled;
        }

        public void Pause() => window.PauseClipboard();

        public IEnumerable<ClipboardItem> Snapshot() =>
            window.clips.Select(entry => new ClipboardItem(entry.Text, entry.Pinned, ClipboardHistory.Hash(entry.Text)));

        public void Pin(string hash, bool pinned)
        {
            var index = window.clips.FindIndex(entry => ClipboardHistory.Hash(entry.Text) == hash);
            if (index < 0) return;
            window.clips[index] = window.clips[index] with { Pinned = pinned };
            window.SaveSetting("clipboard", window.clips);
        }

        public void Delete(string hash)
        {
            window.clips.RemoveAll(entry => ClipboardHistory.Hash(entry.Text) == hash);
            window.SaveSetting("clipboard", window.clips);
        }

        public void Clear()
        {
            File.Delete(window.SettingsPath("clipboard"));
            window.clips.Clear();
        }
    }

    /// <summary>
    /// Imported packages are copied under the data folder and listed in the "catalog" setting, so
    /// they are offered again on the next start.
    /// </summary>
    void MergeCatalogPackage(SignedPackage package)
    {
        var id = modules.Verify(package).Id;
        packages[id] = package;
        var cache = ReadSetting<CachedCatalog>("catalog") ?? new(0, null, new());
        var path = Path.Combine(dataRoot, "catalog", id + ".toolboxmodule");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        ModuleCatalog.WritePackage(path, package);
        cache.Packages[id] = path;
        SaveSetting("catalog", cache with { Revision = cache.Revision + 1 });
    }

    /// <summary>
    /// Each cached package is read and verified on its own; one that fails is reported and skipped.
    /// </summary>
    void LoadCachedCatalog()
    {
        foreach (var (id, path) in ReadSetting<CachedCatalog>("catalog")?.Packages ?? [])
        {
            try
            {
                var package = ModuleCatalog.ReadPackage(path);
                packages[modules.Verify(package).Id] = package;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
            {
                Status($"Imported module {id} could not load. " + ex.Message);
            }
        }
    }
}
