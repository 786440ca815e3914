/*
 * Builds the pages of several reading and practice tools inside the shared window. Each Show
 * method adds inputs, buttons and a results area to the page panel and wires them together through
 * local closures. Each page keeps its current result in a captured local (a copy string, plan,
 * round or audit) and clears it whenever an input changes, so Copy and Export act only on output
 * built from the current text. Model calls go through RunJob, which allows one job at a time, and
 * errors appear in the status line. The Open…Smoke methods verify and install a signed package,
 * then open its page with a report path; the page clicks its own buttons, checks the results and
 * writes a report, throwing InvalidDataException on a mismatch.
 */
using System.Globalization;
using System.IO;
using Cynofen.Toolbox.Resources;
using Toolbox.Core;

namespace Cynofen.Toolbox;

/// <summary>Hosts catalog-selected Toolbox tools inside the core shell.</summary>
public sealed partial class MainWindow : Window {
    /// <summary>
    /// Builds a shared TextBox style from the library palette: surface background, ink text and
    /// caret, a border in the line color, and fixed padding and margin.
    /// </summary>
    private static Style TextInputStyle() {
        Style style = new(typeof(TextBox));
        style.Setters.Add(new Setter(BackgroundProperty, ColorBrush(LibrarySurface)));
        style.Setters.Add(new Setter(ForegroundProperty, ColorBrush(LibraryInk)));
        style.Setters.Add(new Setter(BorderBrushProperty, ColorBrush(LibraryLine)));
        style.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, ColorBrush(LibraryInk)));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 5, 8, 5)));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(0, 2, 0, 7)));
        return style;
    }

    /// <summary>
    /// Shows a message in the status bar; only Error severity uses the error color, and every other
    /// severity is drawn muted.
    /// </summary>
    internal void Status(string text, StatusSeverity severity = StatusSeverity.Info) {
        status.Text = text;
        status.Foreground = ColorBrush(severity == StatusSeverity.Error ? LibraryError : LibraryMuted);
    }

    /// <summary>
    /// Runs an action and turns any exception into a status message instead of passing it to the
    /// caller, so a failing step such as listing saved sessions leaves the page usable.
    /// </summary>
    private void Protect(Action action) {
        try {
            action();
        } catch(Exception error) {
            Status(error.Message);
        }
    }

    /// <summary>
    /// Runs one cancelable background job at a time; the operation field doubles as the busy flag,
    /// so a call made while a job runs only reports a status message and returns.
    /// </summary>
    private async Task RunJob(Func<CancellationToken, Task> work) {
        if(operation is not null) {
            Status("A job is already running. Wait or cancel it first.");
            return;
        }
        // A fresh source is made for each job; it stays in operation for the job's lifetime and is
        // disposed in finally, whether the job succeeds, is canceled or fails.
        CancellationTokenSource source = new();
        try {
            operation = source;
            cancelJob.IsEnabled = true;
            await work(source.Token);
        } catch(OperationCanceledException) {
            Status("Job canceled.");
        } catch(Exception error) {
            Status(error.Message);
        } finally {
            // Clearing operation and disabling the cancel button in finally means the next RunJob
            // call is accepted even after a failed job.
            operation = null;
            cancelJob.IsEnabled = false;
            source.Dispose();
        }
    }

    /// <summary>
    /// Maps a setting name to a JSON file in the data root, e.g. "stay-awake" becomes
    /// stay-awake.json in that folder.
    /// </summary>
    private string SettingsPath(string name) => Path.Combine(dataRoot, name + ".json");

    /// <summary>
    /// Returns the stored setting, or default when the file does not exist or cannot be read or
    /// parsed; only IO and JSON errors are swallowed, and any other exception reaches the caller.
    /// </summary>
    private T? ReadSetting<T>(string name) {
        string path = SettingsPath(name);
        try {
            return !File.Exists(path) ? default : LocalJson.Read<T>(path);
        } catch(Exception error) when(error is IOException or System.Text.Json.JsonException) {
            return default;
        }
    }

    private void SaveSetting<T>(string name, T value) => LocalJson.Write(SettingsPath(name), value, true);

    /// <summary>
    /// Builds the memory-check page: the user's recall and the source note are pasted into one box,
    /// split by the separator line, and each recalled line is judged against the source.
    /// </summary>
    private void ShowMemoryCheck(string initial) {
        AddCopy(page, "Write what you remember, then --- SOURCE NOTE --- on its own line, then paste the original note.", false);
        TextBox source = Input("Recall and source note", initial, true, null);
        StackPanel buttons = ButtonRow(page);
        StackPanel results = new();
        // Plain text for the Copy button; each check rebuilds it, and it is emptied whenever the
        // input changes or a sample loads, so Copy does nothing until a fresh check has run.
        string copy = "";
        source.TextChanged += (_, _) => {
            copy = "";
            results.Children.Clear();
        };
        AddButton(buttons, "Load sample", () => {
            source.Text = File.ReadAllText(Path.Combine(catalogRoot, "memory-check-demo.txt"));
            copy = "";
            results.Children.Clear();
        });
        AddButton(buttons, "Check recall", () => {
            copy = "";
            results.Children.Clear();
            // Run parses the combined text; judgments are appended with a blank line between them,
            // and missed source lines with a single newline.
            MemoryCheck check = MemoryCheck.Run(source.Text);
            foreach(string note in check.Notes) AddCopy(results, note, true);
            foreach(MemoryJudgment item in check.Results) {
                AddCopy(results, Describe(item), false);
                copy += Describe(item) + Environment.NewLine + Environment.NewLine;
            }
            foreach(MemoryQuote missed in check.Missing) {
                AddCopy(results, DescribeMissing(missed), false);
                copy += DescribeMissing(missed) + Environment.NewLine;
            }
            // The status line counts each verdict, plus the source lines the recall left out.
            Status($"Strong {check.Strong} · Weak {check.Weak} · Wrong {check.Wrong} · Missing {check.Missing.Count}");
        });
        AddButton(buttons, "Copy results", () => {
            // An empty copy string means there are no current results, so the clipboard is left
            // untouched.
            if(copy.Length > 0) {
                Clipboard.SetText(copy);
                Status(ToolboxModuleResources.MemoryCopied);
            }
        });
        page.Children.Add(results);
    }

    /// <summary>
    /// Formats one judgment: the verdict with its first letter upper-cased ("weak" becomes "Weak"),
    /// the recalled line, the matching source line when Evidence is present, then the reason.
    /// Verdict must be non-empty, since its first character is indexed.
    /// </summary>
    private static string Describe(MemoryJudgment item) =>
        $"{char.ToUpperInvariant(item.Verdict[0])}{item.Verdict[1..]} · recall line {item.Recall.Line} · “{item.Recall.Text}”{Environment.NewLine}"
        + (item.Evidence is null ? "" : $"Source line {item.Evidence.Line} · “{item.Evidence.Text}”{Environment.NewLine}")
        + item.Reason;

    /// <summary>
    /// Formats a source line that the recall did not cover, giving its line number and quoted text.
    /// </summary>
    private static string DescribeMissing(MemoryQuote item) =>
        $"Missing · source line {item.Line} · “{item.Text}”";

    /// <summary>
    /// Builds the reading-plan page: book length, last page read and a list of days with page
    /// limits go to ReadingPlan.Build, and the plan's overview, days and notes are shown. When a
    /// report path is given, the page runs a self-check on the sample.
    /// </summary>
    private void ShowReadingPlan(string? smokeReport) {
        AddCopy(page, "Allocate the rest of a book across the days you have. A page limit of 0 marks a day off.", false);
        UniformGrid row = new() { Columns = 2 };
        page.Children.Add(row);
        StackPanel totalColumn = new() { Margin = new Thickness(0, 0, 10, 0) };
        StackPanel completedColumn = new();
        row.Children.Add(totalColumn);
        row.Children.Add(completedColumn);
        TextBox total = Input("Book length in pages", null, false, totalColumn);
        TextBox completed = Input("Last page read", null, false, completedColumn);
        TextBox days = Input("Days and page limits, one per line · Monday | 80", null, true);
        days.Height = 116;
        StackPanel buttons = ButtonRow(page);
        StackPanel results = new() { Margin = new Thickness(0, 10, 0, 0) };
        // Holds the last built plan for the Copy button; each build replaces it, and it is copied
        // only while Copy is enabled.
        ReadingPlan? plan = null;
        Button sample = AddButton(buttons, "Load sample", () => {
            total.Text = "360";
            completed.Text = "190";
            days.Text = ToolboxModuleResources.ReadingSampleDays;
            results.Children.Clear();
        });
        // Declared ahead of its button because the Build handler enables it; that handler only
        // runs after the assignment below.
        Button copy = null!;
        Button build = AddButton(buttons, "Build plan", () => {
            results.Children.Clear();
            plan = ReadingPlan.Build(total.Text, completed.Text, days.Text);
            AddCopy(results, ReadingModuleText.Overview(plan), false);
            AddCopy(results, ToolboxModuleResources.ReadingScheduleHeading, true);
            foreach(ReadingDay day in plan.Days) {
                AddCopy(results, ReadingModuleText.Day(day), false);
            }
            foreach(string note in plan.Notes) {
                AddCopy(results, ReadingModuleText.Note(note), true);
            }
            // Copy becomes available only after a successful build; any edit to the three inputs
            // disables it again through the handlers below.
            copy.IsEnabled = true;
            Status(plan.Summary);
        });
        copy = AddButton(buttons, "Copy plan", () => {
            if(plan is not null) Clipboard.SetText(plan.Report);
        });
        copy.IsEnabled = false;
        page.Children.Add(results);
        total.TextChanged += (_, _) => {
            results.Children.Clear();
            copy.IsEnabled = false;
        };
        completed.TextChanged += (_, _) => {
            results.Children.Clear();
            copy.IsEnabled = false;
        };
        days.TextChanged += (_, _) => {
            results.Children.Clear();
            copy.IsEnabled = false;
        };
        // Self-check on the sample of 360 pages with 190 already read: the second day must cover
        // pages 191 to 220, starting one past the last page read, with 240 pages assigned and no
        // shortfall.
        if(smokeReport is not null) {
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            build.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if(plan is null || plan.Assigned != 240 || plan.Shortfall != 0 ||
                plan.Days[1] is not { Pages: 30, FirstPage: 191, LastPage: 220 }) {
                throw new InvalidDataException("Reading Plan Reflow assigned the wrong sample page ranges.");
            }
            File.WriteAllText(smokeReport, plan.Report);
            // Lowering an 80-page limit to 60 must first disable Copy through the TextChanged
            // handler, and the rebuilt plan must then report a 30-page shortfall covering pages
            // 331–360.
            days.Text = days.Text.Replace("| 80", "| 60");
            if(copy.IsEnabled) {
                throw new InvalidDataException("Copy stayed enabled after changing the plan.");
            }
            build.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if(plan is null || plan.Shortfall != 30 || !plan.Report.Contains("331–360", StringComparison.Ordinal)) {
                throw new InvalidDataException("Reading Plan Reflow did not report the sample shortfall.");
            }
            // Reloads and rebuilds the sample so the page is left showing the original plan.
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            build.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    /// <summary>
    /// Verifies the reading-plan package, installs it with every capability its manifest declares,
    /// then opens the tool with the report path so the page runs its self-check.
    /// </summary>
    internal void OpenReadingPlanSmoke(string path) {
        SignedPackage package = packages["reading-plan-reflow"];
        ModuleManifest manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("reading-plan-reflow", null, path);
    }

    /// <summary>
    /// Builds the Rewind page: a picker of sessions saved on this device, a source editor with a
    /// stop marker, and a recap of what was heard before the marker. With runDemo set, the page
    /// saves two sessions and checks that each recap uses its own marker.
    /// </summary>
    private void ShowRewind(string initial, bool runDemo = false) {
        RewindSessions sessions = new(dataRoot);
        // Name of the session last opened or saved; RefreshRewindPicker reselects it after
        // reloading the list.
        string? loadedName = null;
        string? savedSource = null;
        AddCopy(page, "Saved sessions", true);
        AddCopy(page, "Save a book’s source and listening marker on this device.", false);
        ComboBox sessionPicker = new() {
            Width = 270,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(sessionPicker, "Saved Rewind session");
        page.Children.Add(sessionPicker);
        StackPanel library = ButtonRow(page);
        TextBox sessionName = Input("Session name", null, false, null);
        AddCopy(page, "Paste notes or a transcript. Place --- STOP HERE --- on its own line at the point you reached.", false);
        StackPanel editorBody = new();
        TextBox source = Input("Source text and listening marker", initial, true, editorBody);
        Expander editor = new() {
            Header = new TextBlock { Text = "Edit source", Foreground = Foreground },
            IsExpanded = true,
            Content = editorBody
        };
        AutomationProperties.SetName(editor, "Edit source");
        page.Children.Add(editor);
        StackPanel buttons = ButtonRow(page);
        StackPanel results = new();
        string copy = "";
        source.TextChanged += (_, _) => {
            copy = "";
            results.Children.Clear();
        };
        Button openSession = AddButton(library, "Open session", () => {
            // The button is enabled only while a string item is selected, so the cast always has a
            // session name to read.
            RewindSession session = sessions.Read((string)sessionPicker.SelectedItem);
            sessionName.Text = session.Name;
            source.Text = session.Source;
            savedSource = session.Source;
            loadedName = session.Name;
        });
        Button deleteSession = AddButton(library, "Delete saved session…", () => {
            // With nothing selected, this throws a RewindSourceException carrying the prompt text,
            // and nothing is deleted.
            string selected = sessionPicker.SelectedItem?.ToString()
                ?? throw new RewindSourceException("Load a saved session to delete");
            MessageBoxResult confirmed = MessageBox.Show(
                "This deletes the saved session only. Your book and audio files are unchanged.",
                "Delete Rewind session?", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Any answer other than OK leaves the session in place.
            if(confirmed != MessageBoxResult.OK) return;
            sessions.Delete(selected);
            // The deleted session is forgotten as the loaded one, so the refreshed picker does not
            // try to reselect it.
            savedSource = null;
            loadedName = null;
            results.Children.Clear();
            copy = "";
            RefreshRewindPicker();
            Status(ToolboxModuleResources.RewindSessionDeleted);
        });
        // Open and Delete stay disabled until the picker holds a selection.
        openSession.IsEnabled = false;
        deleteSession.IsEnabled = false;
        sessionPicker.SelectionChanged += (_, _) => {
            bool selected = sessionPicker.SelectedItem is string;
            openSession.IsEnabled = selected;
            deleteSession.IsEnabled = selected;
        };

        // Reloads the saved names and then reselects the loaded session, so the current session
        // stays selected after the list is replaced.
        void RefreshRewindPicker() {
            sessionPicker.ItemsSource = sessions.List();
            if(loadedName is not null) sessionPicker.SelectedItem = loadedName;
        }

        // Saves under the typed name and marks that session as loaded before refreshing, so the
        // picker shows it selected; old results are cleared because they may predate the saved
        // text.
        void saveSession() {
            RewindSession session = sessions.Save(sessionName.Text, source.Text);
            savedSource = session.Source;
            loadedName = session.Name;
            copy = "";
            results.Children.Clear();
            RefreshRewindPicker();
        }

        // Splits the source at its marker into the heard lines, the recall context and the full
        // recap, and shows each under its heading. The copy text is built from the same parts,
        // with the heard part copied without its heading.
        void buildRecap() {
            copy = "";
            results.Children.Clear();
            (string heard, string context, string full) = RewindSession.Build(source.Text);
            AddCopy(results, ToolboxModuleResources.RewindHeard, true);
            AddCopy(results, heard, false);
            AddCopy(results, ToolboxModuleResources.RewindRecall, true);
            AddCopy(results, context, false);
            AddCopy(results, ToolboxModuleResources.RewindFull, true);
            AddCopy(results, full, false);
            copy = $"{heard}\n\n{ToolboxModuleResources.RewindRecall}\n{context}\n\n{ToolboxModuleResources.RewindFull}\n{full}\n";
            Status(ToolboxModuleResources.RewindRecap);
        }

        // Reads a saved session into the editor and builds its recap directly, without going
        // through the picker.
        void openAndBuild(string name) {
            RewindSession session = sessions.Read(name);
            sessionName.Text = session.Name;
            source.Text = session.Source;
            savedSource = session.Source;
            loadedName = session.Name;
            buildRecap();
        }

        // Opens a session the way a user would: select it in the picker, then click Open, which
        // reads the selected item. The selection must come first, and the recap is built
        // afterwards from the loaded text.
        void pickAndBuild(string name) {
            sessionPicker.SelectedItem = name;
            openSession.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            buildRecap();
        }

        // Listing is wrapped so that a failure to read saved sessions shows in the status bar
        // instead of stopping the page.
        Protect(RefreshRewindPicker);
        AddButton(buttons, "Load sample", () => {
            source.Text = File.ReadAllText(Path.Combine(catalogRoot, "rewind-demo.txt"));
            sessionName.Text = ToolboxModuleResources.RewindSampleName;
            savedSource = null;
            copy = "";
            results.Children.Clear();
        });
        AddButton(buttons, "Save session", () => {
            saveSession();
            Status(ToolboxModuleResources.RewindSessionSaved);
        });
        AddButton(buttons, "Build recap", buildRecap);
        // The AI ranking button appears only when a model is configured.
        if(ModelConfigured()) {
            AddButton(buttons, "Rank quotes with AI…", () => {
                string recap;
                // The recap is built before the job starts, so a source error such as a missing
                // marker is shown at once and no job is started.
                try {
                    (_, _, recap) = RewindSession.Build(source.Text);
                } catch(RewindSourceException error) {
                    Status(error.Message);
                    return;
                }
                copy = "";
                results.Children.Clear();
                // The job is not awaited; RunJob reports its own errors and refuses to start while
                // another job runs, and the ranked lines are added to the cleared panel when they
                // arrive.
                _ = RunJob(async token => {
                    RewindDifficultRankingResult result = await RewindDifficultRanking.RankAsync(
                        ModelClient(), RewindDifficultRanking.Prompt(recap), token);
                    // A rejected ranking shows the message and the raw model reply, or fixed text
                    // when there is none, and leaves the copy text empty.
                    if(!result.Accepted) {
                        AddCopy(results, result.Message, true);
                        AddCopy(results, result.RawResponse ?? "Ollama did not return model text.", false);
                        Status(result.Message);
                        return;
                    }
                    foreach(string line in result.Lines) {
                        AddCopy(results, line, false);
                        copy += line + Environment.NewLine;
                    }
                    // The longer message is used only when model text came back.
                    Status(result.RawResponse is null ? result.Message : $"Hard, By Ear, And Context were ranked by local AI. {result.Message}");
                });
            });
        }
        AddButton(buttons, "Copy recap", () => {
            if(copy.Length > 0) {
                Clipboard.SetText(copy);
                Status(ToolboxModuleResources.RewindCopied);
            }
        });
        page.Children.Add(results);
        // Demo: saves the current text and a second demo source under two names, then checks that
        // the saved list holds exactly those two names in that order.
        if(runDemo) {
            sessionName.Text = "Ada at the Harbor";
            saveSession();
            source.Text = File.ReadAllText(Path.Combine(catalogRoot, "rewind-sessions-demo.txt"));
            sessionName.Text = "Winter Observatory";
            saveSession();
            if(!sessions.List().SequenceEqual(["Ada at the Harbor", "Winter Observatory"])) {
                throw new InvalidDataException("Expected both named Rewind sessions.");
            }
            // Each recap must start with the line just before that session's own marker and
            // contain nothing from the other session, which shows that sessions do not share a
            // marker.
            openAndBuild("Winter Observatory");
            if(!copy.StartsWith(
                    "Line 2 · “The telescope was pointed at the north ridge.”",
                    StringComparison.Ordinal)
                || copy.Contains("silver mark", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("The second Rewind session used the wrong listening marker.");
            }
            openAndBuild("Ada at the Harbor");
            // Opening the session directly and then through the picker must give the same first
            // quote.
            pickAndBuild("Ada at the Harbor");
            if(!copy.StartsWith(
                    "Line 5 · “She folded the chart and waited for the lighthouse bell.”",
                    StringComparison.Ordinal)
                || copy.Contains("Rowan", StringComparison.Ordinal)) {
                throw new InvalidDataException("The first Rewind session used the wrong listening marker.");
            }
        }
    }

    /// <summary>
    /// Verifies and installs the Rewind package, resets the page to its title, marks it as the
    /// selected module, and shows Rewind with the demo text and the two-session self-check.
    /// </summary>
    internal void OpenRewindSmoke() {
        SignedPackage package = packages["rewind"];
        ModuleManifest manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        ResetPage(manifest.Title, manifest.Description);
        selectedModule = "rewind";
        ShowRewind(File.ReadAllText(Path.Combine(catalogRoot, "rewind-demo.txt")), true);
    }

    /// <summary>
    /// Formats a quote as its line number followed by its text in curly quotes.
    /// </summary>
    private static string Quote(RewindQuote item) => $"Line {item.Line} · “{item.Text}”";

    /// <summary>
    /// Builds the shortcut-practice page: a list of actions and chords becomes a round shuffled
    /// with the shared random source. Answers come either from a key press on the capture button or
    /// from typed text, and the editor and the round area are never visible together.
    /// </summary>
    private void ShowShortcutPractice(string? smokeReport) {
        StackPanel editor = new();
        page.Children.Add(editor);
        AddCopy(editor, "Paste one action and shortcut per row, separated by a tab. Write chords like Shift+J.", false);
        TextBox deck = Input("Shortcut list", null, true, editor);
        deck.Height = 142;

        StackPanel toolbar = ButtonRow(page);
        StackPanel body = new() { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
        page.Children.Add(body);
        TextBlock summary = AddCopy(body, "", true);
        TextBlock prompt = AddCopy(body, "", true);
        prompt.FontSize = 22;
        TextBlock feedback = AddCopy(body, "", false);
        Button capture = new() { Content = "Press a shortcut here", HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(capture, "Focus shortcut practice");
        body.Children.Add(capture);
        capture.Click += (_, _) => capture.Focus();
        TextBox answer = Input("Or type the chord", null, false, body);
        // Every answer submitted in the current round; it is cleared whenever the round is rebuilt
        // or dropped.
        List<string> attempts = [];
        // Null means no round is running; renderCurrent derives the visibility and enabled state
        // of every control from it.
        ShortcutRound? round = null;
        // Declared before creation because renderCurrent reads them and the handlers refer to each
        // other.
        Button check = null!;
        Button edit = null!;
        Button start = null!;
        Button load = AddButton(toolbar, "Load sample", () => {
            deck.Text = File.ReadAllText(Path.Combine(catalogRoot, "shortcut-practice-demo.txt"));
            attempts.Clear();
            round = null;
            summary.Text = prompt.Text = feedback.Text = "";
            answer.Text = "";
            editor.Visibility = Visibility.Visible;
            body.Visibility = Visibility.Collapsed;
        });
        start = AddButton(toolbar, "Start round", () => {
            round = new ShortcutRound(deck.Text, Random.Shared);
            attempts.Clear();
            answer.Text = "";
            renderCurrent();
        });
        edit = AddButton(toolbar, "Edit list", () => {
            editor.Visibility = Visibility.Visible;
            body.Visibility = Visibility.Collapsed;
            summary.Text = prompt.Text = feedback.Text = "";
            attempts.Clear();
            round = null;
        });
        check = AddButton(ButtonRow(body), "Check answer", () => submit(answer.Text));
        // Any edit to the list drops the running round, so answers are never checked against an
        // outdated list.
        deck.TextChanged += (_, _) => {
            attempts.Clear();
            round = null;
            summary.Text = prompt.Text = feedback.Text = answer.Text = "";
            editor.Visibility = Visibility.Visible;
            body.Visibility = Visibility.Collapsed;
            renderCurrent();
        };
        capture.PreviewKeyDown += (_, keyEvent) => {
            // Marking the key handled stops it from activating the focused button or reaching
            // other handlers, so Space and Enter count as answers.
            keyEvent.Handled = true;
            // Alt combinations arrive as Key.System with the real key in SystemKey, so that key is
            // used instead.
            string? chord = PracticeChord(keyEvent.Key == Key.System ? keyEvent.SystemKey : keyEvent.Key, keyEvent.KeyboardDevice.Modifiers);
            if(chord is null) {
                feedback.Text = ToolboxModuleResources.ShortcutUnsupported;
                return;
            }
            submit(chord);
        };
        answer.KeyDown += (_, keyEvent) => {
            if(keyEvent.Key != Key.Enter) return;
            keyEvent.Handled = true;
            submit(answer.Text);
        };

        void submit(string chord) {
            // Answers are ignored when no round exists or the round has no prompt left, which is
            // its finished state.
            if(round is null || round.Prompt is null) return;
            attempts.Add(chord);
            round.Answer(chord);
            answer.Text = "";
            renderCurrent();
        }

        // Syncs the whole view with round: during a round the editor hides and the prompt, score
        // and feedback show. Start needs a non-empty list, Edit needs a round, and Check needs an
        // open prompt.
        void renderCurrent() {
            bool active = round is not null;
            editor.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            body.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            summary.Text = round?.Summary ?? "";
            prompt.Text = round?.Prompt ?? "";
            feedback.Text = round?.Feedback ?? "";
            start.IsEnabled = deck.Text.Length > 0;
            edit.IsEnabled = active;
            check.IsEnabled = round?.Prompt is not null;
        }

        renderCurrent();
        // Self-check: load the sample, start a round, and confirm that the editor is hidden while
        // the round runs.
        if(smokeReport is not null) {
            load.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            start.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if(editor.Visibility != Visibility.Collapsed) {
                throw new InvalidDataException("Shortcut Practice showed the answer list during a round.");
            }
            // A synthetic O press on the capture button must be scored as a miss and move on to
            // the next prompt with feedback.
            capture.RaiseEvent(new KeyEventArgs(
                Keyboard.PrimaryDevice, PresentationSource.FromVisual(this)!, 0, Key.O) {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            });
            if(round is not { Prompt: "Mark out point", Misses: 1, Feedback: { } firstFeedback }) {
                throw new InvalidDataException("Shortcut Practice did not score a wrong key from the practice control.");
            }
            // A wrong shortcut returns once at the end of the ordinary round.
            foreach(string attempt in new[] { "O", "M", "S", "Shift+J" }) {
                // Four typed answers finish the ordinary prompts; the missed action must then come
                // back as a retry, with four actions completed.
                answer.Text = attempt;
                check.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            if(round is not { Prompt: "Mark in point", IsRetry: true, Completed: 4 } retry) {
                throw new InvalidDataException("Shortcut Practice did not bring back the missed action.");
            }
            submit("I");
            if(round is not { Prompt: null, Completed: 5, Attempts: 6, Misses: 1 } completed) {
                throw new InvalidDataException("The corrected shortcut did not finish the round.");
            }
            // The report records the first feedback, the retried prompt and both summaries.
            File.WriteAllText(smokeReport, $"{firstFeedback}\nRetry · {retry.Prompt}\n{retry.Summary}\n{completed.Summary}\n");
            round = retry;
            renderCurrent();
            Status("One missed shortcut returned for practice.");
        }
    }

    /// <summary>
    /// Turns a key and its modifiers into the chord text the lists use, or returns null for
    /// unsupported keys or any chord with the Windows key. Modifiers are always written in the
    /// order Ctrl, Alt, Shift: D5 with Shift and Control gives "Ctrl+Shift+5", and NumPad3 alone
    /// gives "3".
    /// </summary>
    private static string? PracticeChord(Key key, ModifierKeys modifiers) {
        // Letters and function keys use the enum name, top-row and keypad digits become the digit
        // itself, and a few named keys get fixed text.
        string? name = key switch {
            >= Key.A and <= Key.Z => key.ToString(),
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture),
            >= Key.NumPad0 and <= Key.NumPad9 => ((int)key - (int)Key.NumPad0).ToString(CultureInfo.InvariantCulture),
            >= Key.F1 and <= Key.F24 => key.ToString(),
            Key.Space => "Space",
            Key.Enter => "Enter",
            Key.Back => "Backspace",
            Key.Delete => "Delete",
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Up => "Up",
            Key.Down => "Down",
            _ => null
        };
        if(name is null || modifiers.HasFlag(ModifierKeys.Windows)) return null;
        return $"{(modifiers.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "")}{(modifiers.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")}{(modifiers.HasFlag(ModifierKeys.Shift) ? "Shift+" : "")}{name}";
    }

    /// <summary>
    /// Verifies and installs the shortcut-practice package with its declared capabilities, then
    /// opens it with the report path for its self-check.
    /// </summary>
    internal void OpenShortcutPracticeSmoke(string path) {
        SignedPackage package = packages["shortcut-practice"];
        ModuleManifest manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("shortcut-practice", null, path);
    }

    /// <summary>
    /// Uninstalls only this module and fails if it still shows as installed afterwards.
    /// </summary>
    internal void FinishShortcutPracticeSmoke() {
        modules.Uninstall("shortcut-practice");
        if(modules.Installed("shortcut-practice") is not null) throw new InvalidOperationException("Shortcut Practice did not uninstall independently.");
    }

    /// <summary>
    /// Builds the program-audit page: ProgramAudit.Build compares two program lists, each change is
    /// listed, and the mapping can be exported as TSV. The audit is dropped on any edit, so a
    /// mapping from older text is never exported.
    /// </summary>
    private void ShowSoundFontAudit(string? smokeReport) {
        AddCopy(page, "Compare exported program lists. Open a UTF-8 TSV or paste Bank, Program, and Name columns.", false);
        UniformGrid inputs = new() { Columns = 2 };
        page.Children.Add(inputs);

        // Creates a labeled multi-line input in its own column of the two-column grid.
        TextBox listInput(string label, Thickness margin) {
            StackPanel column = new() { Margin = margin };
            inputs.Children.Add(column);
            return Input(label, null, true, column);
        }

        TextBox original = listInput("Original program list", new Thickness(0, 0, 10, 0));
        TextBox replacement = listInput("Replacement program list", new Thickness(0));
        StackPanel buttons = ButtonRow(page);
        TextBlock summary = AddCopy(page, "", true);
        summary.Visibility = Visibility.Collapsed;
        ListBox results = new() { MaxHeight = 285, Background = ColorBrush(LibrarySurface), Foreground = Foreground, Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(results, "Program mappings");
        page.Children.Add(results);
        ProgramAudit? audit = null;
        Button sample = AddButton(buttons, "Load sample", () => {
            original.Text = File.ReadAllText(Path.Combine(catalogRoot, "soundfont-program-audit-original.txt"));
            replacement.Text = File.ReadAllText(Path.Combine(catalogRoot, "soundfont-program-audit-replacement.txt"));
            results.Items.Clear();
        });
        // Declared early because the Compare handler enables it.
        Button export = null!;
        Button compare = AddButton(buttons, "Compare programs", () => {
            results.Items.Clear();
            audit = ProgramAudit.Build(original.Text, replacement.Text);
            summary.Text = audit.Summary;
            summary.Visibility = Visibility.Visible;
            foreach(ProgramChange change in audit.Changes) results.Items.Add(ProgramLabel(change));
            results.Visibility = Visibility.Visible;
            export.IsEnabled = true;
            Status(audit.Summary);
        });
        export = AddButton(buttons, "Export mapping…", () => {
            Microsoft.Win32.SaveFileDialog dialog = new() { Filter = "Tab-separated values|*.tsv|All files|*.*", DefaultExt = ".tsv" };
            // Canceling the dialog writes nothing.
            if(dialog.ShowDialog(this) != true) return;
            exportMapping(dialog.FileName);
            Status("Program mapping exported.");
        });
        export.IsEnabled = false;
        // Editing either list discards the audit and hides the results, keeping export tied to the
        // text that was compared.
        original.TextChanged += (_, _) => {
            results.Items.Clear();
            audit = null;
            export.IsEnabled = false;
            results.Visibility = summary.Visibility = Visibility.Collapsed;
        };
        replacement.TextChanged += (_, _) => {
            results.Items.Clear();
            audit = null;
            export.IsEnabled = false;
            results.Visibility = summary.Visibility = Visibility.Collapsed;
        };

        // Writes the current audit's export text; when there is no audit, nothing is written.
        void exportMapping(string path) {
            if(audit is not null) File.WriteAllText(path, audit.Export);
        }

        // Self-check on the sample: expects one program of each kind, with program 048 missing and
        // Glass Lead renamed to Glass Lead Mk II, then writes the mapping as the report.
        if(smokeReport is not null) {
            sample.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            compare.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if(audit?.Summary != "1 missing · 1 renamed · 1 added · 1 unchanged"
                || results.Items.Cast<string>().All(row => !row.Contains("Program 048 · Missing", StringComparison.Ordinal))
                || results.Items.Cast<string>().All(row => !row.Contains("Glass Lead → Glass Lead Mk II", StringComparison.Ordinal))) {
                throw new InvalidDataException("SoundFont Program Audit did not show the expected missing and renamed programs.");
            }
            exportMapping(smokeReport);
            // Emptying the replacement list must disable export and hide the results; the text is
            // then restored and compared again, so the page ends showing a current audit.
            string temporary = replacement.Text;
            replacement.Text = "";
            if(export.IsEnabled || results.Visibility != Visibility.Collapsed) {
                throw new InvalidDataException("Editing the input did not clear the old program mapping.");
            }
            replacement.Text = temporary;
            compare.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Status("Program mapping exported.");
        }
    }

    /// <summary>
    /// Verifies and installs the program-audit package with its declared capabilities, then opens
    /// it with the report path for its self-check.
    /// </summary>
    internal void OpenSoundFontAuditSmoke(string path) {
        SignedPackage package = packages["soundfont-program-audit"];
        ModuleManifest manifest = modules.Verify(package);
        modules.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        OpenTool("soundfont-program-audit", null, path);
    }

    /// <summary>
    /// Uninstalls only this module and fails if it still shows as installed afterwards.
    /// </summary>
    internal void FinishSoundFontAuditSmoke() {
        modules.Uninstall("soundfont-program-audit");
        if(modules.Installed("soundfont-program-audit") is not null) throw new InvalidOperationException("SoundFont Program Audit did not uninstall independently.");
    }

    /// <summary>
    /// Builds the stay-awake page: a toggle starts or stops the shared awake state with the chosen
    /// duration and display option. The duration and display choices are saved as the stay-awake
    /// setting.
    /// </summary>
    private void ShowStayAwake() {
        CheckBox toggle = new() { Content = "Stay awake", Foreground = Foreground };
        TextBlock state = new() {
            Margin = new Thickness(0, 8, 0, 12),
            TextWrapping = TextWrapping.Wrap
        };
        ComboBox duration = new() {
            ItemsSource = AwakeDurations,
            DisplayMemberPath = "Label",
            SelectedIndex = awakeDurationIndex,
            Width = 200,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(duration, "Duration");
        CheckBox display = new() {
            Content = "Keep display on too",
            Foreground = Foreground,
            IsChecked = awakeDisplay,
            Margin = new Thickness(0, 10, 0, 0)
        };
        page.Children.Add(toggle);
        page.Children.Add(state);
        AddCopy(page, "Duration", true);
        page.Children.Add(duration);
        page.Children.Add(display);
        AddCopy(page, "You can turn it off from the Toolbox tray menu. Quitting Toolbox ends the session.", false);
        // Stored in the refreshAwakeView field rather than a local, so any code holding it can
        // redraw this page's toggle and text; a null expiry reads as lasting until this session
        // ends.
        refreshAwakeView = () => {
            bool active = awakeState.Active;
            toggle.IsChecked = active;
            state.Text = active
                ? "Awake until " + (awakeState.ExpiresAt?.ToLocalTime().ToString("g") ?? "this session ends") + "."
                : "Idle sleep and display sleep can run normally.";
        };
        refreshAwakeView();
        duration.SelectionChanged += (_, _) => {
            // Ignores a cleared selection or an index outside AwakeDurations before storing and
            // saving it.
            if(duration.SelectedIndex < 0 || duration.SelectedIndex >= AwakeDurations.Length) return;
            awakeDurationIndex = duration.SelectedIndex;
            SaveSetting("stay-awake", new { Duration = awakeDurationIndex, Display = awakeDisplay });
        };
        display.Click += (_, _) => {
            awakeDisplay = display.IsChecked == true;
            SaveSetting("stay-awake", new { Duration = awakeDurationIndex, Display = awakeDisplay });
        };
        toggle.Click += (_, _) => {
            // Starting uses the duration and display choice current at the click; stopping also
            // saves those choices.
            if(toggle.IsChecked == true) {
                awakeState.Start(AwakeDurations[awakeDurationIndex].Span, awakeDisplay);
                Status("Stay awake started.");
            } else {
                awakeState.Stop();
                SaveSetting("stay-awake", new { Duration = awakeDurationIndex, Display = awakeDisplay });
                Status("Stay awake stopped.");
            }
            // Redraws after Start or Stop so the text shows the new expiry or the idle state.
            refreshAwakeView?.Invoke();
        };
    }
}
