/*
 * Builds three of the main window's card pages: a duplicate-file finder, an idea-connection
 * analyzer and an asset-credit reviewer. Slow work is moved to the thread pool, and results are
 * shown only if they still match the current page and input. Each page wires its controls through
 * local closures over shared state, such as the copy text or the current review. It then hands
 * everything to AddCard, which stacks the title, intro, numbered steps and result notes above the
 * page's controls and appends the card to the shared page panel.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Toolbox.Core;
using System.Text.Json;
using System.Threading;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Scans on a pool thread and then rebuilds the rows. The cancellation check after the await
    /// stops a cancelled scan from clearing or replacing the rows already shown.
    /// </summary>
    private async Task RefreshDuplicatesAsync(CancellationToken token)
    {
        string root = Path.GetFullPath(folder.Text.Trim());
        string[][] groups = await Task.Run(() => FindDuplicateGroups(root, token), token);
        token.ThrowIfCancellationRequested();
        rows.Children.Clear();
        foreach (string[] group in groups)
        {
            AddCopy(rows, $"{group.Length} identical files", true);
            foreach (string path in group)
            {
                AddCopy(rows, path, false);
                // Passing "/select," and the path as separate ArgumentList entries lets the
                // process API quote paths that contain spaces. Each foreach iteration captures its
                // own path, so each button reveals its own file.
                AddButton(rows, "Reveal in Explorer", () => Protect(() => Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select,", path } })));
            }
        }
        Status($"{groups.Length} group(s) of exact duplicates.");
    }

    /// <summary>
    /// Files are enumerated recursively, empty ones are dropped, and the rest are grouped by
    /// length; only lengths shared by at least two files are hashed with SHA-256. For example, with
    /// a and b at 10 bytes and c at 20 bytes, c is never read, and a and b form a group only if
    /// their hashes match. Groups are ordered by file size, largest first, and capped at 100.
    /// </summary>
    private static string[][] FindDuplicateGroups(string root, CancellationToken token) =>
        Directory.EnumerateFiles(root, "*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System
        }).Select(path => new FileInfo(path)).Where(info => info.Length > 0).GroupBy(info => info.Length)
            .Where(group => group.Take(2).Count() == 2)
            .SelectMany(group => group.Select(info =>
            {
                // Checked once per file before it is read, so cancellation takes effect between
                // hashes rather than only at the end.
                token.ThrowIfCancellationRequested();
                try
                {
                    // The write time is compared before and after hashing. If the file changed
                    // while being read, its hash is replaced by null and it drops out of all
                    // groups.
                    DateTime before = info.LastWriteTimeUtc;
                    using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                    return (info.FullName, File.GetLastWriteTimeUtc(info.FullName) == before ? hash : null);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Files that cannot be opened or read get a null hash and are filtered out, so
                    // one locked file does not abort the scan.
                    return (info.FullName, null);
                }
            }).Where(item => item.Item2 != null)
                .GroupBy(item => item.Item2!).Where(duplicates => duplicates.Count() > 1)
                .Select(duplicates => duplicates.Select(item => item.FullName).ToArray()))
            .OrderByDescending(group => new FileInfo(group.First()).Length)
            .Take(100).ToArray();

    private void ShowIdeaCollisions()
    {
        const string example = """
        Our scales of justice are helpful when every part is weighed clearly.

        The flexible answer is to adjust the scales gently and change the weighting when needed; this flexibility is part of our inclusive values.
        """;
        TextBox source = CodeEditor(example);
        StackPanel results = new() { Margin = new Thickness(0, 14, 0, 0) };
        // Holds the text for the copy button. It is reset on every edit so that stale connections
        // cannot be copied after the passage changes.
        string copy = "";
        source.TextChanged += (_, _) =>
        {
            copy = "";
            results.Children.Clear();
        };
        // Redraws both sections from a report. Only supported connections go into the copy text,
        // separated by blank lines, while unsupported ones are displayed but never copied.
        void refresh(CollisionReport report)
        {
            results.Children.Clear();
            AddCopy(results, "Supported connections", true);
            if (report.Connections.Count == 0)
                AddCopy(results, "No pair of sentences shares enough wording to support a connection.", false);
            foreach (IdeaCollision connection in report.Connections) AddCopy(results, Describe(connection), false);
            if (report.Unsupported.Count > 0)
            {
                AddCopy(results, "Not enough evidence", true);
                foreach (IdeaCollision connection in report.Unsupported) AddCopy(results, Describe(connection), false);
            }
            copy = string.Join(Environment.NewLine + Environment.NewLine, report.Connections.Select(Describe));
            Status($"{report.Connections.Count} supported connection(s). Each quote is copied exactly from its passage.");
        }
        Button load = Button("Load refinement demo", () => Protect(() =>
        {
            source.Text = File.ReadAllText(Path.Combine(catalogRoot, "idea-collisions-demo.txt"));
            Status("Sample loaded. Edit either passage, then find connections.");
        }), 12);
        Button analyze = Button("Find idea connections", async () => await RunJob(async token =>
        {
            // The text is read on the UI thread before Task.Run, because the TextBox cannot be
            // accessed from the worker. The snapshot is also used for the staleness check below.
            string snapshot = source.Text;
            CollisionReport report = await Task.Run(() => IdeaCollisions.Run(snapshot), token);
            token.ThrowIfCancellationRequested();
            // The report is shown only if the user is still on this module, this page's results
            // panel is still attached and the text is unchanged since the snapshot. Otherwise a
            // late report could land on another page or describe text that no longer exists.
            if (selectedModule == "idea-collisions" && page.Children.Contains(results) && source.Text == snapshot) refresh(report);
        }));
        Button copyResults = Small("Copy connections");
        copyResults.Click += (_, _) => CopyText(copy);
        Panel actions = Row(copyResults);
        actions.Margin = new Thickness(0, 14, 0, 0);
        AddCard("Connect distant ideas", "Branch Intelligence finds bridge phrases beyond exact pairwise mentions; portions without evidence of a pair stay unsupported.",
               ["Use one sentence and one brief passage", "Review the exact mentions", "Copy only verified connections"], ["Relationships stay local", "No external archive is consulted"],
               Panel(source, new Thickness(0, 12, 0, 0)), Panel(Row(analyze, load)), actions, results);
    }

    private void ShowAttribution()
    {
        TextBox input = CodeEditor("Texture · stone · CC0 · https://example.com/stone");
        // The last completed review. Export reads it, and any edit to the input sets it back to
        // null and disables export, so an exported notice always matches the reviewed text.
        AttributionReview? review = null;
        StackPanel results = new()
        {
            Height = 260,
            Margin = new Thickness(0, 14, 0, 0),
            Background = ColorBrush(LibrarySurface)
        };
        Button export = Small("Export");
        export.IsEnabled = false;
        input.TextChanged += (_, _) =>
        {
            review = null;
            results.Children.Clear();
            export.IsEnabled = false;
        };
        void exportCredits(string path)
        {
            // Guards against exporting without a current review, since the report would otherwise
            // come from null or outdated state.
            if (review == null) throw new InvalidOperationException("Review the credits before exporting.");
            File.WriteAllText(path, review.Report);
            Status("Asset credits exported.");
        }
        Button choose = Button("Choose TSV", () => Protect(() =>
        {
            var dialog = new OpenFileDialog { Filter = "Tab-separated credits|*.tsv;*.txt", CheckFileExists = true };
            if (dialog.ShowDialog(this) == true) input.Text = AssetAttribution.ReadTsv(dialog.FileName);
        }));
        Button load = Button("Load sample", () => Protect(() =>
            input.Text = AssetAttribution.ReadTsv(Path.Combine(catalogRoot, "asset-attribution-pack-demo.tsv"))), 12);
        Button reviewButton = Button("Review credits", () => Protect(() =>
        {
            // The review is stored before rendering so that export uses exactly the object whose
            // cards are displayed.
            review = AssetAttribution.Review(input.Text);
            results.Children.Clear();
            AddCopy(results, review.Summary, true);
            foreach (AssetCredit credit in review.Credits)
            {
                StackPanel card = new() { Background = ColorBrush(LibrarySurface), Margin = new Thickness(0, 3, 0, 2) };
                AddCopy(card, credit.Asset, true);
                if (credit.Creator.Length > 0) AddCopy(card, "Creator · " + credit.Creator, false);
                if (credit.License.Length > 0) AddCopy(card, "License · " + credit.License, false);
                if (credit.Source.Length > 0) AddCopy(card, "Source · " + credit.Source, false);
                // The property pattern matches only a non-null Missing array with at least one
                // entry, which is then listed in the highlight colour.
                if (credit.Missing is { Length: > 0 } missing)
                    AddCopy(card, "Missing · " + string.Join(", ", missing), true).Foreground = ColorBrush("#F0A486");
                results.Children.Add(card);
            }
            if (export != null) export.IsEnabled = true;
            Status(review.Summary);
        }));
        // Export goes through a save dialog, and cancelling the dialog writes nothing.
        export.Click += (_, _) => Protect(() =>
        {
            var dialog = new SaveFileDialog { Filter = "Text report|*.txt", FileName = "asset-credits.txt" };
            if (dialog.ShowDialog(this) == true) exportCredits(dialog.FileName);
        });
        AddCard("Asset credit review", "Prepare reproducible credits and license notices for assets you have already purchased or assembled; no commercial licence advice is appended.",
               ["Collect creator, licence, and source details", "Review each asset row", "Export a text notice"], ["Nothing leaves this computer", "No asset content is changed"],
               Row(choose, load), Panel(input, new Thickness(0, 12, 0, 0)), Panel(Row(reviewButton, export)),
               Panel(results, new Thickness(0, 14, 0, 0)));
    }

    /// <summary>
    /// Children are added in a fixed order: title, intro, numbered steps, a "Result" heading with
    /// its notes, and then the caller's content in the order given.
    /// </summary>
    private void AddCard(string title, string intro, string[] steps, string[] results, params UIElement[] content)
    {
        Border card = new()
        {
            Background = ColorBrush(LibrarySurface),
            BorderBrush = ColorBrush(LibraryLine),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(14)
        };
        StackPanel panel = new();
        panel.Children.Add(new TextBlock { Text = title, Foreground = ColorBrush("#F3F5F6"), FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.WrapWithOverflow });
        panel.Children.Add(Step(intro, false));
        // Steps are numbered from 1 using invariant culture, so three steps are labelled "1", "2"
        // and "3" whatever the UI culture.
        for (int i = 0; i < steps.Length; i++) panel.Children.Add(Step(steps[i], true, (i + 1).ToString(CultureInfo.InvariantCulture)));
        panel.Children.Add(new TextBlock { Text = "Result", Margin = new Thickness(0, 16, 0, 0), Foreground = ColorBrush(LibraryMuted), FontSize = 13 });
        foreach (string item in results) panel.Children.Add(new TextBlock
        {
            Text = item,
            Margin = new Thickness(0, 5, 0, 0),
            Foreground = ColorBrush(LibraryMuted),
            TextWrapping = TextWrapping.WrapWithOverflow
        });
        foreach (UIElement item in content) panel.Children.Add(item);
        card.Child = panel;
        page.Children.Add(card);
    }

    /// <summary>
    /// A fixed-height, multi-line, wrapping monospace editor shared by the pages for pasted text.
    /// </summary>
    private TextBox CodeEditor(string value) => new()
    {
        Text = value,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 230,
        Padding = new Thickness(10),
        Background = ColorBrush(LibrarySurface),
        Foreground = ColorBrush("#F3F5F6"),
        BorderBrush = ColorBrush(LibraryLine),
        CaretBrush = ColorBrush("#F3F5F6"),
        FontFamily = new FontFamily("Consolas"),
        FontSize = 13
    };
}
