/*
 * Builds the pages of several desktop tools inside the main window and runs their self-tests. Each
 * Show… method adds inputs and buttons to the shared page panel. It keeps its working state in
 * local variables that the button handlers capture; the text comparison also goes in the
 * textComparison field so ExportComparison can read it. Results and export buttons are cleared or
 * disabled whenever their inputs change, so a copy or export matches what was last checked. The
 * self-test entry points install a verified package with the capabilities its manifest lists, open
 * the tool, and then either call the Stay Awake methods directly or pass a report path so the page
 * clicks its own buttons and throws on any unexpected state. Stay Awake holds a Windows power
 * request through SetThreadExecutionState while a one-second dispatcher timer watches an optional
 * deadline.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Toolbox.Core;
using Forms = System.Windows.Forms;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Starts a session that keeps Windows awake, optionally for a fixed duration. A null duration
    /// means the session runs until StopStayAwake.
    /// </summary>
    private void StartStayAwake(TimeSpan? duration, bool keepDisplayOn)
    {
        // The module must be installed first, or the call throws before any power request is made.
        if (!IsInstalled(StayAwakeId))
        {
            throw new InvalidOperationException("Install Stay Awake before starting a session.");
        }

        // Calling again while a session runs does nothing. The duration and display choice of the
        // second call are ignored; the first session keeps its own deadline and flags.
        if (awakeTimer is not null)
        {
            return;
        }

        // These are the Win32 ES_CONTINUOUS, ES_SYSTEM_REQUIRED and ES_DISPLAY_REQUIRED flags.
        // ES_CONTINUOUS keeps the request in force until a later call on the same thread replaces
        // it. With keepDisplayOn the request is 0x80000003; without it, 0x80000001.
        const uint continuous = 0x80000000;
        const uint systemRequired = 0x00000001;
        const uint displayRequired = 0x00000002;
        var request = continuous | systemRequired | (keepDisplayOn ? displayRequired : 0);

        // SetThreadExecutionState returns the previous state, or zero on failure. The check comes
        // before any field is set, so a failure leaves the session off with no timer.
        if (NativeDesktop.SetThreadExecutionState(request) == 0)
        {
            throw new InvalidOperationException("Windows could not start Stay Awake.");
        }

        // The deadline is kept in UTC, so changes to the local clock offset do not move it.
        awakeDeadline = duration is null
            ? null
            : DateTimeOffset.UtcNow + duration.Value;

        // The one-second interval limits how precisely a timed session ends. A 500 ms session is
        // only noticed as expired on the first tick, about one second after the start.
        awakeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        awakeTimer.Tick += (_, _) =>
        {
            // When the deadline has passed, the tick stops the session and returns at once.
            // StopStayAwake refreshes the view itself, so no second refresh is needed here.
            if (awakeDeadline is { } deadline && deadline <= DateTimeOffset.UtcNow)
            {
                Protect(StopStayAwake);
                return;
            }

            // While the session runs, the view is refreshed once per tick. The callback is
            // optional, so a null one is skipped.
            refreshAwakeView?.Invoke();
        };

        // The timer starts only after Windows accepted the power request, so a running timer means
        // a request is held.
        awakeTimer.Start();
        tray.Text = "Cynofen Toolbox · Stay Awake is on";

        // The menu item may not exist yet, so it is updated only when present.
        if (stopAwakeMenuItem is not null)
        {
            stopAwakeMenuItem.Available = true;
        }

        refreshAwakeView?.Invoke();

        Status("Stay Awake is on.");
    }

    /// <summary>
    /// Ends the session by replacing the power request with ES_CONTINUOUS alone. That clears the
    /// system and display requirements that StartStayAwake set on this thread.
    /// </summary>
    private void StopStayAwake()
    {
        // Without a running session this is a no-op. That makes a second call harmless, for
        // example after a timed session already ended on a tick.
        if (awakeTimer is null)
        {
            return;
        }

        const uint continuous = 0x80000000;
        // If Windows refuses, the method throws before the timer is stopped. The session then
        // still counts as on, and a timed session retries the stop on every later tick.
        if (NativeDesktop.SetThreadExecutionState(continuous) == 0)
        {
            throw new InvalidOperationException(
                "Windows could not end Stay Awake. Quit Toolbox to release it.");
        }

        // A null awakeTimer is the flag that StartStayAwake and the self-test read as "no
        // session".
        awakeTimer.Stop();
        awakeTimer = null;
        awakeDeadline = null;
        tray.Text = "Cynofen Toolbox";

        if (stopAwakeMenuItem is not null)
        {
            stopAwakeMenuItem.Available = false;
        }

        refreshAwakeView?.Invoke();
        Status("Stay Awake is off.");
    }

    /// <summary>
    /// Rounds the remaining seconds up and clamps at zero. For example, 2.3 s left shows as 3 s,
    /// and a deadline that passed 1 s ago shows as 0.
    /// </summary>
    private static TimeSpan RemainingAwakeTime(DateTimeOffset deadline)
    {
        var seconds = (deadline - DateTimeOffset.UtcNow).TotalSeconds;
        return TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(seconds)));
    }

    /// <summary>
    /// Runs a self-test of Stay Awake: a timed session with the display kept on, then an open-ended
    /// system-only session, then a manual stop. Each step probes the thread execution state.
    /// </summary>
    internal async Task OpenAwakeSmoke()
    {
        const uint continuous = 0x80000000;
        const uint systemAndDisplay = 0x80000003;

        // Installs the package with the capabilities its verified manifest lists before the tool
        // is opened.
        var package = packages[StayAwakeId];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool(StayAwakeId);

        StartStayAwake(TimeSpan.FromMilliseconds(500), keepDisplayOn: true);
        // Calling again with the same flags returns the previous state and leaves the request
        // unchanged. Masking that state with all three flags confirms that continuous, system and
        // display were all set.
        if ((NativeDesktop.SetThreadExecutionState(systemAndDisplay) & systemAndDisplay) != systemAndDisplay)
        {
            throw new InvalidOperationException("Windows did not register both power requests.");
        }

        // Awaiting yields the UI thread so the dispatcher timer can tick. 1600 ms covers the first
        // tick at about one second, when the 500 ms deadline is seen as passed, plus a margin.
        await Task.Delay(1600);
        // The timer must be gone. Probing with ES_CONTINUOUS alone reads the previous state
        // without re-adding a request, and its low two bits are the system and display flags,
        // which must both be clear.
        if (awakeTimer is not null || (NativeDesktop.SetThreadExecutionState(continuous) & 0x3) != 0)
        {
            throw new InvalidOperationException("The timed power request did not expire.");
        }

        // An open-ended session without the display flag; its deadline stays null.
        StartStayAwake(null, keepDisplayOn: false);
        // 0x80000001 is ES_CONTINUOUS with ES_SYSTEM_REQUIRED.
        var systemFlags = 0x80000001u;
        // Masking with continuous, system and display and comparing to continuous with system
        // proves that the display bit was clear while the system bit was set.
        if ((NativeDesktop.SetThreadExecutionState(systemFlags) & systemAndDisplay) != systemFlags)
        {
            throw new InvalidOperationException("Windows did not register the system-only request.");
        }

        // A manual stop must leave neither the system nor the display bit in the previous state
        // probed next.
        StopStayAwake();
        if ((NativeDesktop.SetThreadExecutionState(continuous) & 0x3) != 0)
        {
            throw new InvalidOperationException(
                "Manually stopping Stay Awake left a power request registered.");
        }

        // Leaves a 30-minute session running so FinishAwakeSmoke can check that stopping and
        // uninstalling work while a session is active.
        StartStayAwake(TimeSpan.FromMinutes(30), keepDisplayOn: false);
    }

    internal void FinishAwakeSmoke()
    {
        // The session is stopped before the module is uninstalled, so no power request outlives
        // it.
        StopStayAwake();
        modules.Uninstall(StayAwakeId);

        // Installed returning anything but null means the uninstall did not remove the module.
        if (modules.Installed(StayAwakeId) is not null)
        {
            throw new InvalidOperationException("Stay Awake did not uninstall independently.");
        }
    }

    /// <summary>
    /// Builds a sample path under the catalog folder. For example, ("source-ledger", "evidence")
    /// gives "source-ledger-demo.evidence".
    /// </summary>
    private string StudioSample(string id, string extension = "txt") =>
        Path.Combine(catalogRoot, $"{id}-demo.{extension}");

    /// <summary>
    /// Builds one shared text-check page for three ids. The source-ledger id gets a second evidence
    /// box, Markdown export and a self-test. The mix-recall id and any other id differ only in
    /// which checker runs.
    /// </summary>
    private void ShowStudioText(string id, string? smokeReport = null)
    {
        var ledger = id == "source-ledger";
        // The input label depends on the mode: claims for the ledger, requirements for the other
        // ids.
        var input = Input(ledger ? "Draft claims, one per line" : "Requirements, one per line",
            multiline: true);
        var evidence = ledger
            ? Input("Source passages, one per line", multiline: true) : null;
        var actions = ButtonRow(page);
        var results = new StackPanel();
        page.Children.Add(results);
        var output = Input("Review or copy the result", multiline: true);
        // Holds the claims text from the last successful check. Export writes this snapshot, not
        // whatever is in the box now.
        string? reviewed = null;
        // This is declared before the handlers but assigned only further down, and only in ledger
        // mode. The lambdas capture the variable, so they see the later button, while for other
        // ids it stays null.
        Button? export = null;

        // Editing the claims after a check clears the results and disables export, so an export
        // never describes claims that changed. Edits made before any check have no results to
        // clear and do nothing.
        input.TextChanged += (_, _) =>
        {
            if (results.Children.Count > 0)
            {
                results.Children.Clear();
                reviewed = null;
                if (export is not null)
                {
                    export.IsEnabled = false;
                }

                Status("Claims changed. Check them again.");
            }
        };
        // Only the ledger has an evidence box. Its edits are handled the same way as claim edits.
        if (evidence is not null)
        {
            evidence.TextChanged += (_, _) =>
            {
                if (results.Children.Count > 0)
                {
                    results.Children.Clear();
                    reviewed = null;
                    if (export is not null)
                    {
                        export.IsEnabled = false;
                    }

                    Status("Source passages changed. Check them again.");
                }
            };
        }

        // Loading the sample first clears any result and export. The evidence sample file is
        // passed only in ledger mode.
        var sample = AddButton(actions, "Load sample", () =>
        {
            results.Children.Clear();
            reviewed = null;
            if (export is not null)
            {
                export.IsEnabled = false;
            }

            LoadFile(StudioSample(id),
                ledger ? StudioSample("source-ledger", "evidence") : null);
        });

        // Runs the checker for the current mode and shows the result as text in the output box and
        // as a read-only card.
        void Review()
        {
            results.Children.Clear();
            try
            {
                // In ledger mode evidence was created above, so the null-forgiving access is sound
                // there.
                var result = ledger ? SourceLedger.Review(input.Text, evidence!.Text)
                    : id == "mix-recall" ? MixRecall.Audit(input.Text)
                    : StudioChecks.ClosedCaptions(input.Text);
                // The snapshot and export are set only after the checker returned without
                // throwing.
                reviewed = input.Text;
                if (export is not null)
                {
                    export.IsEnabled = true;
                }

                // When the results panel has a first child that is a TextBox or TextBlock, its
                // text is reused. In every other case the result is formatted by FormatStudio.
                var text = results.Children.Count == 0 ? FormatStudio(result)
                    : results.Children[0] switch
                    {
                        TextBox box => box.Text, TextBlock message => message.Text,
                        _ => FormatStudio(result)
                    };
                output.Text = text;
                TextBox card = Input("Copy this result", text, multiline: true);
                card.IsReadOnly = true;
                results.Children.Add(card);
                Status(result.Summary);
            }
            catch (Exception error)
            {
                // On failure export is turned off, so the button is enabled only while a
                // successful check stands.
                if (export is not null)
                {
                    export.IsEnabled = false;
                }

                FriendlyError(ledger ? "Could not check claims" : id == "mix-recall"
                    ? "Could not compare captions" : "Could not read captions", error);
            }
        }

        // The run and sample buttons are kept in variables so the self-test can click them by
        // raising ClickEvent.
        var run = AddButton(actions, ledger ? "Check claims" : "Find conflicts", Review);
        AddButton(actions, "Copy result", () =>
        {
            Clipboard.SetText(output.Text);
            Status("Result copied.");
        });

        // Non-ledger pages end here, with no export button and no self-test.
        if (!ledger)
        {
            return;
        }

        // The export lambda writes the reviewed snapshot as Markdown. Any failure is shown to the
        // user instead of escaping the click.
        export = AddButton(actions, "Export Markdown…", () =>
        {
            try { ExportStudio(reviewed!, ".md", SourceLedger.Export); }
            catch (Exception error) { FriendlyError("Export was not saved", error); }
        });
        // Export starts off and is turned on only by a successful check.
        export.IsEnabled = false;

        // In the self-test, the page loads the sample, checks it and exports the report to the
        // given path. It then confirms that an edit disables export.
        if (smokeReport is not null)
        {
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            run.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (!export.IsEnabled)
            {
                throw new InvalidDataException("The sample review did not enable Markdown export.");
            }

            ExportStudio(reviewed!, ".md", SourceLedger.Export, smokeReport);

            // Appending a line fires TextChanged, which must clear results and disable export.
            var original = input.Text;
            input.Text += "\nExtra claim.";
            if (export.IsEnabled)
            {
                throw new InvalidDataException("Markdown export stayed enabled after the claims changed.");
            }

            // The text is restored and checked again, so the page ends in a checked state.
            input.Text = original;
            run.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    /// <summary>
    /// Self-test for Source Ledger: it installs the verified package and opens the page in
    /// self-test mode. It then reads the report that exists at the path once OpenTool returns.
    /// </summary>
    internal void OpenLedgerSmoke(string path)
    {
        var package = packages["source-ledger"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("source-ledger", smokeReport: path);
        var report = File.ReadAllText(path);
        // All six fragments must appear, compared ordinally: three numbered section headings plus
        // the sample lines they should contain.
        if (!report.Contains("## 1. Exact wording", StringComparison.Ordinal) ||
            !report.Contains("Line 1 · “The front desk opens at 7 a.m. on weekdays.”",
                StringComparison.Ordinal) ||
            !report.Contains("## 2. Review related passage", StringComparison.Ordinal) ||
            !report.Contains("Line 2 · “The east gate closes at 9 p.m.",
                StringComparison.Ordinal) ||
            !report.Contains("## 3. Source gap", StringComparison.Ordinal) ||
            !report.Contains("No matching passage.", StringComparison.Ordinal))
        {
            // The test fails if any of the three sample outcomes is missing from the Markdown.
            throw new InvalidDataException(
                "The Source Ledger Markdown file did not have all three sample outcomes.");
        }
    }

    /// <summary>
    /// Builds the logo preview page. source holds the loaded image and its swatches. assessment
    /// holds the result of the last "Update previews", and copying and export both read it.
    /// </summary>
    private void ShowBrand(string? smokeReport)
    {
        // Both start empty; nothing can be previewed until an image or the sample sets source.
        BrandAssessment? source = null, assessment = null;
        AddCopy(page, "Preview a wordmark on a thumbnail, package face, and storefront sign.");
        var actions = ButtonRow(page);
        Button? export = null;
        var foreground = Input("Foreground swatch (#RRGGBB)", "#51b59d");
        var background = Input("Background swatch (#RRGGBB)", "#182130");
        var previews = new WrapPanel();
        var findings = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };
        page.Children.Add(previews);
        page.Children.Add(findings);

        // A cancelled dialog returns null and leaves the page unchanged.
        var choose = AddButton(actions, "Choose PNG or JPEG…", () =>
        {
            var filename = ChooseImage();
            if (filename is null)
            {
                return;
            }

            // Inspect receives the file name, the decoded image, a reader over the file and the
            // current swatch texts. The swatch boxes then show the values it returns.
            source = BrandStress.Inspect(Path.GetFileName(filename), ReadImage(filename),
                new StreamReader(filename), foreground.Text, background.Text);
            foreground.Text = source.Foreground;
            background.Text = source.Background;
            // A new image invalidates the earlier assessment, so export is turned off.
            if (export is not null)
            {
                export.IsEnabled = false;
            }

            findings.Text = $"{source.Summary} Swatch contrast: {source.ContrastText}.";
            Status(source.Summary);
        });
        // Sample works like choosing a file: it replaces source, fills the swatches and turns
        // export off.
        var sample = AddButton(actions, "Load sample", () =>
        {
            source = BrandStress.Sample();
            foreground.Text = source.Foreground;
            background.Text = source.Background;
            findings.Text = source.Summary;
            if (export is not null)
            {
                export.IsEnabled = false;
            }
        });
        // Recomputes the assessment from the stored image and the swatch texts as currently typed.
        var update = AddButton(actions, "Update previews", () =>
        {
            // Without a loaded image there is nothing to assess, so only a status message appears.
            if (source is null)
            {
                Status("Choose or load an image first.");
                return;
            }

            try
            {
                // The record copy replaces only the swatches, trimmed. It is assessed with
                // withImageFindings set to false against the stored image.
                assessment = BrandStress.From(source with
                {
                    Foreground = foreground.Text.Trim(),
                    Background = background.Text.Trim()
                }, (BitmapSource)source.Image, withImageFindings: false);
                // The preview tiles are rebuilt from scratch, one per assessment row, each painted
                // with the assessment's colours.
                previews.Children.Clear();
                foreach (var row in assessment.Rows)
                {
                    previews.Children.Add(new Border
                    {
                        Width = 184,
                        Margin = new Thickness(0, 0, 12, 12),
                        Padding = new Thickness(10),
                        Background = ColorBrush(assessment.Background),
                        CornerRadius = new CornerRadius(8),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock
                                {
                                    Text = row.Title,
                                    FontSize = 11,
                                    Foreground = ColorBrush(assessment.Foreground),
                                    FontWeight = FontWeights.SemiBold
                                },
                                new TextBlock
                                {
                                    Text = "Brand Title",
                                    FontSize = row.Title == "Storefront" ? 26 : 20,
                                    FontWeight = FontWeights.Bold,
                                    Foreground = ColorBrush(assessment.Foreground),
                                    Margin = new Thickness(0, 8, 0, 0)
                                }
                            }
                        }
                    });
                }

                // Export is enabled only here, after the previews match the swatches.
                findings.Text = assessment.FullSummary;
                if (export is not null)
                {
                    export.IsEnabled = true;
                }

                Status(assessment.Summary);
            }
            catch (Exception error)
            {
                // A failed update turns export off.
                if (export is not null)
                {
                    export.IsEnabled = false;
                }

                FriendlyError("Swatches could not be checked", error);
            }
        });
        AddButton(actions, "Copy findings", () =>
        {
            try
            {
                // The missing-assessment case throws into this handler's own catch, so it appears
                // as a status message rather than going through FriendlyError.
                if (assessment is null)
                {
                    throw new InvalidDataException(
                        "Update the previews to check the swatches you are viewing.");
                }

                Clipboard.SetText(assessment.FullSummary);
                Status("Brand Stress Test findings copied.");
            }
            catch (Exception error)
            {
                Status(error.Message);
            }
        });

        // Shared by the export dialog and the self-test. It relies on export being enabled only
        // after a successful update, which sets assessment. A newline is appended to the report.
        void ExportBrand(string filename)
        {
            File.WriteAllText(filename, assessment!.Report() + "\n");
            Status("Brand Stress Test report saved.");
        }

        export = AddButton(actions, "Export report…", () =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Markdown|*.md",
                FileName = "brand-stress-test-report.md"
            };
            // Anything other than true means the dialog was cancelled, and nothing is written.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            ExportBrand(dialog.FileName);
        });
        // Editing either swatch disables export until the previews are updated, so a report never
        // mixes old results with new swatches.
        foreground.TextChanged += (_, _) => export.IsEnabled = false;
        background.TextChanged += (_, _) => export.IsEnabled = false;
        export.IsEnabled = false;

        // The self-test loads the sample and updates the previews, then sets both swatches to the
        // same colour and checks the update, and finally exports the report.
        if (smokeReport is not null)
        {
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            update.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The updated sample must produce exactly three preview tiles, with export enabled, titled
            // Thumbnail, Packaging and Storefront in that order.
            if (previews.Children.Count != 3 || !export.IsEnabled ||
                !(assessment?.Rows.Select(row => row.Title)
                    .SequenceEqual(["Thumbnail", "Packaging", "Storefront"]) ?? false))
            {
                throw new InvalidDataException(
                    "Brand Stress Test did not render all three sample contexts.");
            }

            var original = background.Text;
            // Setting the background equal to the foreground fires TextChanged, which must disable
            // export.
            background.Text = "#51b59d";
            if (export.IsEnabled)
            {
                throw new InvalidDataException(
                    "Brand Stress Test offered a report for swatches that were still being edited.");
            }

            update.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Two identical colours have equal luminance L, so their contrast ratio is
            // (L+0.05)/(L+0.05) = 1. The summary must therefore start with 1.00:1.
            if (!export.IsEnabled ||
                assessment?.Summary.StartsWith("Selected swatches contrast 1.00:1.",
                    StringComparison.Ordinal) != true)
            {
                throw new InvalidDataException(
                    "Updating the brand previews did not refresh the selected swatch contrast.");
            }

            // Restores the original background and updates the previews before exporting, so the
            // report shows the sample's real contrast.
            background.Text = original;
            update.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            ExportBrand(smokeReport);
        }
    }

    /// <summary>
    /// Self-test setup for the logo preview: installs the verified package and opens the page with
    /// the report path.
    /// </summary>
    internal void OpenBrandSmoke(string path)
    {
        var package = packages["brand-stress-test"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("brand-stress-test", smokeReport: path);
    }

    internal void FinishBrandSmoke()
    {
        // The uninstall must remove only this module; Installed must then return null for it.
        modules.Uninstall("brand-stress-test");
        if (modules.Installed("brand-stress-test") is not null)
        {
            throw new InvalidOperationException("Brand Stress Test did not uninstall independently.");
        }
    }

    /// <summary>
    /// Builds the demo script page. Screenshots are kept as paths, shown as thumbnails, and passed
    /// to DemoBuilder by file name together with the two text boxes.
    /// </summary>
    private void ShowDemoBuilder()
    {
        // Holds full paths. Each choose or sample replaces the whole list.
        List<string> screens = [];
        var actions = ButtonRow(page);
        var preview = new WrapPanel();
        page.Children.Add(preview);
        var project = Input("What does the project do?", multiline: true);
        var captions = Input("Action captions, one per screenshot", multiline: true);
        var output = Input("20-second script", multiline: true);

        // Rebuilds every thumbnail, 220 wide, by loading each path as an image URI.
        void Refresh()
        {
            preview.Children.Clear();
            foreach (var screen in screens)
            {
                var photo = new Image { Width = 220, Margin = new Thickness(0, 0, 12, 12) };
                photo.Source = new BitmapImage(new Uri(screen));
                preview.Children.Add(photo);
            }
        }

        // Clears a built script as soon as its inputs change, so the output never shows a script
        // for other inputs. The status appears only if there was a script to clear.
        void ResetGeneratedScript()
        {
            if (output.Text.Length > 0)
            {
                output.Clear();
                Status("The script is out of date. Build it again.");
            }
        }

        project.TextChanged += (_, _) => ResetGeneratedScript();
        captions.TextChanged += (_, _) => ResetGeneratedScript();

        AddButton(actions, "Choose screenshots…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Filter = "Images|*.png;*.jpg;*.jpeg"
            };
            // A cancelled dialog keeps the previous screenshots.
            if (dialog.ShowDialog(this) == true)
            {
                screens = [.. dialog.FileNames];
                ResetGeneratedScript();
                Refresh();
            }
        });
        AddButton(actions, "Load sample", () =>
        {
            // The sample uses three fixed screenshots and a sample text file, all from the catalog
            // folder.
            screens = [Path.Combine(catalogRoot, "demo-builder-01.png"),
                Path.Combine(catalogRoot, "demo-builder-02.png"),
                Path.Combine(catalogRoot, "demo-builder-03.png")];
            LoadFile(Path.Combine(catalogRoot, "demo-builder.txt"));
            ResetGeneratedScript();
            Refresh();
        });
        AddButton(actions, "Build script", () =>
        {
            try
            {
                // Only file names, not folders, reach DemoBuilder. Cast<string> drops the nullable
                // type that GetFileName returns.
                output.Text = DemoBuilder.Build(new DemoPackage(project.Text,
                    screens.Select(Path.GetFileName).Cast<string>().ToList(),
                    captions.Text)).Script;
                Status("Script ready.");
            }
            catch (Exception error)
            {
                FriendlyError("Could not build the script", error);
            }
        });
        AddButton(actions, "Copy script", () => { Clipboard.SetText(output.Text); Status("Script copied."); });
    }

    /// <summary>
    /// Builds the screenshot markup page. notes and list.Items stay parallel, index for index:
    /// every add, update and remove changes both at the same index, and selection handlers rely on
    /// that.
    /// </summary>
    private void ShowRedline()
    {
        // full holds the screenshot bytes and path its file path. Both are set together by choose
        // or sample.
        byte[]? full = null;
        string? path = null;
        var notes = new List<RedlineNote>();
        var actions = ButtonRow(page);
        var task = Input("Task to try", "Find the delivery date before paying");
        var canvas = new Canvas
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            ClipToBounds = true
        };
        page.Children.Add(canvas);
        var list = new ComboBox { Margin = new Thickness(0, 8, 0, 0), MinWidth = 220,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        page.Children.Add(list);
        var box = Input("Rectangle (%) as left, top, width, height", "10, 10, 20, 10");
        var note = Input("Annotation reason");
        var changes = ButtonRow(page);

        list.SelectionChanged += (_, _) =>
        {
            // The bounds check guards against no selection (-1) or a list that is out of step with
            // notes.
            if (list.SelectedIndex < 0 || list.SelectedIndex >= notes.Count)
            {
                return;
            }

            var selected = notes[list.SelectedIndex];
            // N0 rounds to a whole number in the current culture, so 12.6 shows as 13.
            box.Text = $"{selected.X:N0}, {selected.Y:N0}, {selected.Width:N0}, {selected.Height:N0}";
            note.Text = selected.Reason;
        };

        AddButton(actions, "Choose screenshot…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            path = dialog.FileName;
            full = File.ReadAllBytes(path);
            // A new screenshot drops all notes. Sizing the clipped canvas to zero hides the old
            // crop while keeping its children for reuse.
            notes.Clear();
            list.Items.Clear();
            canvas.Width = canvas.Height = canvas.MinWidth = canvas.MinHeight = 0;
            Status("Screenshot loaded. Find friction or add a review rectangle.");
        });
        AddButton(actions, "Load sample", () =>
        {
            var sample = Path.Combine(catalogRoot, "redline-sample.png");
            path = Path.GetFullPath(sample);
            full = File.ReadAllBytes(sample);
            notes.Clear();
            list.Items.Clear();
            canvas.Width = canvas.Height = canvas.MinWidth = canvas.MinHeight = 0;
            // The sample fills the task only when it is blank, so a typed task is kept.
            if (task.Text.Trim().Length == 0)
            {
                task.Text = "Find the delivery date before paying.";
            }

            Status("Sample screenshot loaded. Find friction or add a review rectangle.");
        });
        // Analyzes the screenshot and shows the part covered by all suggested rectangles, framed
        // by an overlay.
        AddButton(actions, "Find friction", () =>
        {
            try
            {
                if (full is null)
                {
                    Status("Choose or load a screenshot first.");
                    return;
                }

                RedlineReview? review = null;
                // review is read after With returns, so the callback must have run by then.
                PixelSizes.With(full, size =>
                {
                    review = Redline.Analyze(size, new StreamReader(path!), task.Text);
                });
                // Replaces every note, including ones the user added, with the analysis results.
                notes.Clear();
                notes.AddRange(review!.Notes);
                list.Items.Clear();
                foreach (var item in notes)
                {
                    list.Items.Add($"{item.Owner}: {item.X:N0}, {item.Y:N0}, {item.Width:N0}, {item.Height:N0}");
                }

                if (notes.Count == 0)
                {
                    // Clearing the children here means the image and overlay are created again on
                    // the next successful run.
                    canvas.Children.Clear();
                    Status("No clear rectangle yet. Add one around the detail you want reviewed.");
                    return;
                }

                // The rectangles are percentages, and the crop is their union converted to pixels.
                // For example, notes at X 10 width 20 and X 50 width 10 on a 1000 px image give
                // left 100 and right 600.
                var left = notes.Min(item => item.X) / 100.0 * review.Image.PixelWidth;
                var top = notes.Min(item => item.Y) / 100.0 * review.Image.PixelHeight;
                var right = notes.Max(item => item.X + item.Width) / 100.0 * review.Image.PixelWidth;
                var bottom = notes.Max(item => item.Y + item.Height) / 100.0 * review.Image.PixelHeight;
                // crop supplies the width and height used to size the image, overlay and canvas
                // below.
                var crop = PixelSizes.WithLimit(review.Image,
                    new PixelSize((int)Math.Floor(left), (int)Math.Floor(top),
                    (int)Math.Ceiling(right - left), (int)Math.Ceiling(bottom - top)));
                // Floor on the start and ceiling on the size widen the crop to whole pixels, so no
                // marked area is cut off.
                var cropped = new CroppedBitmap(review.Image,
                    new Int32Rect((int)Math.Floor(left), (int)Math.Floor(top),
                    (int)Math.Ceiling(right - left), (int)Math.Ceiling(bottom - top)));
                // The image and a magenta frame are created once and reused on later runs. The
                // frame ignores hit testing so it does not block clicks.
                if (canvas.Children.Count == 0)
                {
                    canvas.Children.Add(new Image());
                    canvas.Children.Add(new System.Windows.Shapes.Rectangle
                    {
                        Stroke = System.Windows.Media.Brushes.Magenta,
                        StrokeThickness = 3,
                        IsHitTestVisible = false
                    });
                }

                // Children[0] is the image and Children[1] the overlay, by the order they were
                // added above.
                if (canvas.Children[0] is Image screenshot)
                {
                    screenshot.Width = crop.Width;
                    screenshot.Height = crop.Height;
                }

                if (canvas.Children[1] is System.Windows.Shapes.Rectangle overlay)
                {
                    // The overlay sits at the canvas origin and frames the whole crop.
                    Canvas.SetLeft(overlay, 0);
                    Canvas.SetTop(overlay, 0);
                    overlay.Width = crop.Width;
                    overlay.Height = crop.Height;
                }

                canvas.Width = crop.Width;
                canvas.Height = crop.Height;
                // The minimum sizes match the crop, so layout cannot shrink the canvas below the
                // image.
                canvas.MinWidth = crop.Width;
                canvas.MinHeight = crop.Height;
                ((Image)canvas.Children[0]).Source = cropped;
                // Selecting the first note fills the rectangle and reason boxes through
                // SelectionChanged.
                list.SelectedIndex = 0;
                Status($"{notes.Count} review rectangle(s) ready. Copy the notes.");
            }
            catch (Exception error)
            {
                FriendlyError("Could not read the screenshot", error);
            }
        });
        // Adds a reviewer's rectangle that copies the selected note with new bounds and reason.
        // The original finding stays in the list.
        AddButton(changes, "Add region", () =>
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= notes.Count)
            {
                Status("Choose a review rectangle first.");
                return;
            }

            try
            {
                var selected = notes[list.SelectedIndex];
                var parts = box.Text.Split(',');
                // Exactly four comma-separated numbers are required. Each part is parsed with the
                // current culture after trimming.
                if (parts.Length != 4 || !parts.All(text => float.TryParse(text.Trim(), out _)))
                {
                    Status("Use left, top, width, and height as whole percentages.");
                    return;
                }

                // Rounding a float goes through Math.Round(double), which rounds halves to even:
                // 2.5 becomes 2 and 3.5 becomes 4.
                var values = parts.Select(text => (float)Math.Round(float.Parse(text.Trim())))
                    .ToArray();
                // Width and height are kept inside the image and at least 2. For X 90 and width
                // 20, the width is min(20, 10) = 10; for X 99 it is max(2, 1) = 2.
                notes.Add(selected with
                {
                    Owner = reviewer,
                    X = values[0],
                    Y = values[1],
                    Width = Math.Max(2, Math.Min(values[2], 100 - values[0])),
                    Height = Math.Max(2, Math.Min(values[3], 100 - values[1])),
                    Reason = note.Text.Trim().Length == 0 ? "Reviewer kept this detail." : note.Text.Trim()
                });
                // The list label shows the values as typed. The new item is selected so its boxes
                // show it.
                list.Items.Add($"Review kept: {values[0]:N0}, {values[1]:N0}, {values[2]:N0}, {values[3]:N0}");
                list.SelectedIndex = list.Items.Count - 1;
                Status("Review kept added beside the original finding.");
            }
            catch (Exception error)
            {
                FriendlyError("Could not add that rectangle", error);
            }
        });
        // Replaces the selected note's bounds and reason in place, at the same index in notes and
        // in the list.
        AddButton(changes, "Update region", () =>
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= notes.Count)
            {
                Status("Choose a review rectangle first.");
                return;
            }

            try
            {
                var parts = box.Text.Split(',');
                if (parts.Length != 4 || !parts.All(text => float.TryParse(text.Trim(), out _)))
                {
                    Status("Use left, top, width, and height as whole percentages.");
                    return;
                }

                var values = parts.Select(text => (float)Math.Round(float.Parse(text.Trim()))).ToArray();
                // The values are stored as typed and rounded, without the clamping that Add region
                // applies.
                notes[list.SelectedIndex] = notes[list.SelectedIndex] with
                {
                    X = values[0], Y = values[1], Width = values[2], Height = values[3],
                    Reason = note.Text.Trim().Length == 0 ? "Reviewer changed this rectangle." : note.Text.Trim()
                };
                list.Items[list.SelectedIndex] = $"{values[0]:N0}, {values[1]:N0}, {values[2]:N0}, {values[3]:N0}";
                Status("Rectangle updated.");
            }
            catch (Exception error)
            {
                FriendlyError("Could not update that rectangle", error);
            }
        });
        // Removes the selected rectangle from notes and the list together.
        AddButton(changes, "Remove region", () =>
        {
            if (list.SelectedIndex < 0 || list.SelectedIndex >= notes.Count)
            {
                Status("Choose a review rectangle first.");
                return;
            }

            // Only notes whose Owner equals reviewer may be removed, so the analysis findings
            // stay.
            if (notes[list.SelectedIndex].Owner != reviewer)
            {
                Status("Only your review rectangle can be removed.");
                return;
            }

            var index = list.SelectedIndex;
            notes.RemoveAt(index);
            list.Items.RemoveAt(index);
            // Keeps a nearby selection. Removing index 2 of 3 selects 1, and removing the only
            // item leaves -1, no selection.
            list.SelectedIndex = Math.Min(index, list.Items.Count - 1);
            Status("Rectangle removed.");
        });
        AddButton(changes, "Copy notes", () =>
        {
            // Copying needs a loaded screenshot, its path and at least one note.
            if (full is null || path is null || notes.Count == 0)
            {
                Status("Find friction before copying notes.");
                return;
            }

            PixelSizes.With(full, size =>
            {
                // Analyze runs again with the current notes, so the copied report includes added
                // and edited rectangles.
                var review = Redline.Analyze(size, new StreamReader(path), task.Text, notes);
                Clipboard.SetText(review.Report());
            });
            Status("Redline findings copied.");
        });
    }

    /// <summary>
    /// Returns the chosen image path, or null when the dialog is cancelled.
    /// </summary>
    private string? ChooseImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Loads the first frame of an image under both a file-size and a pixel-count limit.
    /// </summary>
    private static BitmapSource ReadImage(string path)
    {
        using var stream = File.OpenRead(path);
        // The 20 MB limit is checked on the stream length before any decoding.
        if (stream.Length > 20 * 1024 * 1024)
        {
            throw new ArgumentException("Use an image under 20 MB.");
        }

        var original = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.Default).Frames[0];
        // The product is computed as long so huge dimensions cannot overflow int. A 4000 x 4000
        // image (16,000,000 pixels) passes; 4001 x 4000 does not.
        if ((long)original.PixelWidth * original.PixelHeight > 16_000_000)
        {
            throw new ArgumentException("Use an image with at most 16 megapixels.");
        }

        // Copying into a WriteableBitmap reads the pixels while the stream is still open. Freeze
        // makes the result immutable and usable from other threads.
        var image = new WriteableBitmap(original);
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Formats the summary, a blank line, then each row as title, detail and optional evidence on
    /// separate lines, with blank lines between rows.
    /// </summary>
    private static string FormatStudio(StudioResult result) =>
        result.Summary + "\n\n" + string.Join("\n\n", result.Rows.Select(
            row => row.Title + "\n" + row.Detail + (row.Evidence is null ? "" : "\n" + row.Evidence)));

    /// <summary>
    /// Builds the subtitle check page. It runs SubtitleSafeArea.Review on the SRT and a bottom edge
    /// in pixels, and keeps the last review for copying.
    /// </summary>
    private void ShowSubtitleSafeArea(string initial, string? smokeReport = null)
    {
        AddCopy(page, "Check an SRT against a simulated 9:16 player. Caption " +
            "bounds use fixed character widths.");
        var source = Input("SRT subtitles", initial, multiline: true);
        // The default edge is written with the invariant culture, so it parses with the same
        // culture in Check.
        var edge = Input("Caption bottom edge in pixels",
            1480.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var actions = ButtonRow(page);
        var results = new StackPanel();
        // Holds the last successful review. Every edit and every new check resets it, so copied
        // results always match the inputs.
        SafeAreaReport? review = null;

        source.TextChanged += (_, _) =>
        {
            if (results.Children.Count > 0)
            {
                results.Children.Clear();
                review = null;
                Status("Subtitle text changed. Check those overlays again.");
            }
        };
        edge.TextChanged += (_, _) =>
        {
            if (results.Children.Count > 0)
            {
                results.Children.Clear();
                review = null;
                Status("Caption edge changed. Check those overlays again.");
            }
        };

        var sample = AddButton(actions, "Load sample", () =>
        {
            results.Children.Clear();
            review = null;
            // The sample loads an SRT file and an overlays file, then restores the default edge.
            LoadFile(StudioSample("subtitle-safe-area", "srt"),
                StudioSample("subtitle-safe-area", "overlays"));
            edge.Text = 1480.ToString(System.Globalization.CultureInfo.InvariantCulture);
        });

        void Check()
        {
            results.Children.Clear();
            review = null;
            try
            {
                // The edge must parse with the invariant culture and Float style. "1480.5" is
                // accepted; "1480,5" is rejected because thousands separators are not allowed.
                if (!double.TryParse(edge.Text.Trim(),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var bottomEdge))
                {
                    throw new InvalidDataException(
                        "Use the vertical pixel measured across the frame.");
                }

                // The review uses the fixed profile, the parsed edge and a case-insensitive
                // ordinal string comparer.
                review = SubtitleSafeArea.Review(source.Text, FixedSafeAreaProfile(),
                    bottomEdge, StringComparer.OrdinalIgnoreCase);
                results.Children.Add(new TextBox
                {
                    Text = SubtitleSafeArea.Summary(review), IsReadOnly = true,
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                });
                // The status counts the cues that need review.
                Status(Pluralize(review.Covered.Count, "cue needs player review"));
            }
            catch (Exception error)
            {
                FriendlyError("Could not check subtitle overlap", error);
            }
        }

        var check = AddButton(actions, "Check overlays", Check);
        AddButton(actions, "Copy results", () =>
        {
            try
            {
                if (review is null)
                {
                    throw new InvalidDataException("Check an SRT before copying results.");
                }

                Clipboard.SetText(SubtitleSafeArea.Summary(review));
                Status("Subtitle review results copied.");
            }
            catch (Exception error)
            {
                Status(error.Message);
            }
        });
        // Results are added after the buttons, so they appear below them.
        page.Children.Add(results);

        // The self-test checks the sample, then shortens cue 3 and checks again, then reloads the
        // sample.
        if (smokeReport is not null)
        {
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Nested property and list patterns require exactly one covered cue, index 3 with
            // those times, hit by exactly one overlay, "Action buttons". A null review also fails.
            if (review is not { Covered: [{ Index: 3, Start: "00:00:06,000",
                End: "00:00:09,400", Hits: [{ Overlay: "Action buttons" }] }] })
            {
                throw new InvalidDataException(
                    "Installed Subtitle Safe Area did not isolate cue 3.");
            }

            // The report is written before the edit, so it describes the unmodified sample.
            File.WriteAllText(smokeReport,
                SubtitleSafeArea.Summary(review) + "\n");

            // With fixed character widths, fewer characters mean smaller caption bounds. After the
            // edit, no cue may remain covered.
            source.Text = source.Text.Replace("Follow the cairns past the bridge",
                "Follow the cairns onward");
            check.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (review?.Covered.Count != 0)
            {
                throw new InvalidDataException(
                    "Shortening cue 3 did not clear the overlap.");
            }

            // Reloads and rechecks the sample, so the page ends showing its original review.
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            check.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    /// <summary>
    /// Installs the verified subtitle package and opens its page in self-test mode with the report
    /// path.
    /// </summary>
    internal void OpenSubtitleSafeAreaSmoke(string report)
    {
        var package = packages["subtitle-safe-area"];
        var manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("subtitle-safe-area", smokeReport: report);
    }

    /// <summary>
    /// Builds the draft comparison page: two side-by-side editors, highlighted results and a
    /// Markdown export. The result lives in textComparison for ExportComparison.
    /// </summary>
    private void ShowTextCompare()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var right = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        var before = Input("Original draft", multiline: true, container: left);
        var after = Input("Revised draft", multiline: true, container: right);
        // The editors sit in an expanded Expander, whose header uses the window's foreground
        // colour.
        var editor = new Expander
        {
            Header = new TextBlock
            {
                Text = "Edit drafts",
                Foreground = Foreground
            },
            IsExpanded = true,
            Content = grid
        };
        page.Children.Add(editor);
        var actions = ButtonRow(page);
        var results = new StackPanel();
        // Reset on every visit, so an export cannot use a comparison from an earlier page.
        textComparison = null;

        AddButton(actions, "Load sample", () =>
        {
            results.Children.Clear();
            textComparison = null;
            LoadFile(Path.Combine(catalogRoot, "text-compare-before.txt"),
                Path.Combine(catalogRoot, "text-compare-after.txt"));
        });
        // Created directly rather than through AddButton. It starts disabled and is appended after
        // Compare drafts further down.
        var save = new Button
        {
            Content = "Export report…",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = false
        };
        // The automation name omits the ellipsis shown on the button.
        System.Windows.Automation.AutomationProperties.SetName(save, "Export report");

        void ResetComparisonResult()
        {
            // Runs only when there is a result or an enabled export, so typing before any
            // comparison shows no status.
            if (results.Children.Count > 0 || save.IsEnabled)
            {
                results.Children.Clear();
                save.IsEnabled = false;
                textComparison = null;
                Status("Comparison controls changed. Compare the drafts again.");
            }
        }

        AddButton(actions, "Compare drafts", () =>
        {
            results.Children.Clear();
            save.IsEnabled = false;
            try
            {
                // Each draft may hold at most 200,000 characters. The editor is expanded so the
                // drafts are visible when the error appears.
                if (before.Text.Length > 200_000 || after.Text.Length > 200_000)
                {
                    editor.IsExpanded = true;
                    throw new InvalidDataException(
                        "Use drafts that total at most 400,000 characters.");
                }

                var comparison = TextCompare.Compare(before.Text, after.Text);
                // Stored before rendering so ExportComparison can read it.
                textComparison = comparison;

                results.Children.Add(TextPanel("Original with changes highlighted",
                    comparison.Original, original: true));
                results.Children.Add(TextPanel("Revised with changes highlighted",
                    comparison.Revised, original: false));
                // One two-column row per changed line. A side with no line shows "No line".
                foreach (var change in comparison.Changes.SelectMany(change => change.Lines()))
                {
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.Children.Add(DraftLine(change.Original ?? "No line",
                        change.OriginalLine, change.OriginalSpans, original: true));
                    var revised = DraftLine(change.Revised ?? "No line",
                        change.RevisedLine, change.RevisedSpans, original: false);
                    Grid.SetColumn(revised, 1);
                    row.Children.Add(revised);
                    results.Children.Add(row);
                }

                // Export is enabled only after the whole result has rendered.
                save.IsEnabled = true;
                Status(comparison.Summary);
            }
            catch (Exception error)
            {
                FriendlyError("Could not compare those drafts", error);
            }
        });
        save.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Markdown|*.md",
                FileName = "text-comparison.md"
            };
            // Anything other than true means the dialog was cancelled, and nothing is written.
            if (dialog.ShowDialog(this) == true)
            {
                ExportComparison(dialog.FileName);
                Status("Comparison exported where you chose.");
            }
        };
        actions.Children.Add(save);
        // Editing either draft after a comparison clears it and disables export.
        before.TextChanged += (_, _) => ResetComparisonResult();
        after.TextChanged += (_, _) => ResetComparisonResult();
        page.Children.Add(results);
    }

    /// <summary>
    /// Adds one labelled paragraph for a draft line. Changed spans get bold text on a side-specific
    /// background, and a spoken name lists the changed words.
    /// </summary>
    private static void AddDraftLine(
        Panel group, string text, int line, TextSpan[]? spans, bool original)
    {
        var label = original ? "Original" : "Revised";
        var paragraph = AddCopy(group, "");
        paragraph.Inlines.Add(new Run($"{label} · Line {line} · "));
        // Without spans, the line is shown plain, with no highlights and no automation name.
        if (spans is null)
        {
            paragraph.Inlines.Add(new Run(text));
            return;
        }

        var highlight = ColorBrush(original ? "#633745" : "#255947");
        foreach (var span in spans)
        {
            var run = new Run(span.Text);
            if (span.Changed)
            {
                run.Background = highlight;
                run.FontWeight = FontWeights.SemiBold;
            }

            paragraph.Inlines.Add(run);
        }

        var changedWords = string.Join(", ", spans
            .Where(span => span.Changed).Select(span => span.Text.Trim())
            .Where(word => word.Length > 0));
        // When no changed span has visible text, the name reports spacing or punctuation instead
        // of listing words.
        System.Windows.Automation.AutomationProperties.SetName(paragraph,
            $"{label}, line {line}. {text}" + (changedWords.Length == 0
                ? " Changed spacing or punctuation."
                : " Changed: " + changedWords + "."));
    }

    /// <summary>
    /// Writes the stored comparison's report and throws when no comparison has been made since the
    /// last reset.
    /// </summary>
    private void ExportComparison(string filename)
    {
        var comparison = textComparison
            ?? throw new InvalidOperationException("Compare both drafts first.");
        File.WriteAllText(filename, comparison.Report());
    }
}
