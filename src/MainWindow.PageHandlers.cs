/*
 * Connects the main window's tool pages to the core toolbox services. Each nested class holds the
 * controls it drives, mostly alongside its owner window. It turns clicks, keystrokes and text
 * edits into core calls, then rebuilds its results panel. Most button handlers pass a worker
 * method to owner.Protect, and text-change handlers throw away earlier output so Copy and Export
 * cannot use results that no longer match the inputs. The Rewind page remembers the loaded session
 * name and the last saved text so it can choose between overwriting and asking first. The shortcut
 * page rebuilds its round from the deck and every attempt after each answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using Microsoft.Win32;
using Toolbox.Core;
using Forms = System.Windows.Forms;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace Cynofen.Toolbox;

public sealed partial class MainWindow : Window
{
    private sealed partial class LibrarySearch
    {
        /// <summary>
        /// Only installed modules can match. The title test is a case-insensitive substring check
        /// under the current culture, so an empty query matches every installed module.
        /// </summary>
        internal bool Matches(ModuleManifest item)
        => owner.IsInstalled(item.Id) && item.Title.Contains(query.Text, StringComparison.CurrentCultureIgnoreCase);

        internal void OnQueryChanged(object sender, TextChangedEventArgs e)
        => refresh();

        /// <summary>
        /// Enter opens the top match, but only when there is one. Marking the event handled keeps
        /// the text box from also processing the key.
        /// </summary>
        internal void OnQueryKeyDown(object sender, WpfKeyEventArgs args)
        {
            if (args.Key == Key.Enter && first != null)
            {
                args.Handled = true;
                owner.OpenTool(first);
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        => query.Focus();
    }

    private sealed class ModuleTile
    {
        public ModuleManifest module;
        public LibrarySearch search;

        /// <summary>
        /// The tile keeps no window reference of its own; it reaches the window through the search
        /// object it was built with.
        /// </summary>
        internal void Open()
        => search.owner.OpenTool(module.Id);
    }

    private sealed class SettingsPage
    {
        public MainWindow owner;
        public CheckBox startup;
        public ComboBox combo;
        public TextBox summaryPreview;

        /// <summary>
        /// If saving throws, the checkbox is reset to the value read back from settings, so the box
        /// does not show a preference that was never stored.
        /// </summary>
        internal void OnStartupChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                owner.SaveSetting<bool>("start-in-launcher", startup.IsChecked.GetValueOrDefault());
                owner.Status("Startup preference saved.");
            }
            catch (Exception error)
            {
                startup.IsChecked = owner.ReadSetting<bool?>("start-in-launcher").GetValueOrDefault();
                owner.Status(error.Message);
            }
        }

        internal void OnHotkeySelected()
        {
            // The selected label is mapped to a numeric key code. A missing selection or any
            // unknown label falls back to DefaultLauncherKey.
            uint key = (combo.SelectedItem as string) switch
            {
                "F8" => 119u,
                "F9" => 120u,
                _ => DefaultLauncherKey
            };
            ApplyHotkey(key);
        }

        internal void ResetHotkey()
        => ApplyHotkey(DefaultLauncherKey);

        /// <summary>
        /// The combo is set again from owner.preferredHotkey, not from the requested key, so it
        /// shows whatever value RegisterLauncher left there.
        /// </summary>
        internal void ApplyHotkey(uint key)
        {
            owner.RegisterLauncher(key, true);
            combo.SelectedItem = KeyLabel(owner.preferredHotkey);
        }

        internal void OpenDataFolder()
        => owner.Protect(StartDataFolder);

        internal void StartDataFolder()
        => Process.Start(new ProcessStartInfo(owner.dataRoot) { UseShellExecute = true });

        internal void CopyVersion()
        => owner.CopyText(CurrentRelease.ToString());

        internal void CopySummary()
        => owner.Protect(BuildSummary);

        internal void BuildSummary()
        {
            // The full summary goes to the clipboard. The preview shows the same text with
            // trailing whitespace trimmed.
            string summary = TroubleshootingSummary.Create(ToolboxPlatform.Windows, owner.BackgroundUpdateChecksEnabled, owner.modules);
            summaryPreview.Text = summary.TrimEnd();
            summaryPreview.Visibility = Visibility.Visible;
            owner.CopyText(summary);
        }

        internal void OpenUpdateSettings()
        => owner.ShowUpdateSettings(owner.page);
    }

    private sealed class MemoryCheckPage
    {
        public string copy;
        public StackPanel results;
        public MainWindow owner;
        public TextBox source;

        /// <summary>
        /// Clearing the cached report means Copy cannot put a report for older source text on the
        /// clipboard.
        /// </summary>
        internal void OnSourceChanged(object sender, TextChangedEventArgs e)
        {
            copy = "";
            results.Children.Clear();
        }

        /// <summary>
        /// The two headings go only into the panel. The copied report joins the judgment lines and
        /// then the missing-quote lines, with a blank line between entries.
        /// </summary>
        internal void Show(MemoryReport report)
        {
            results.Children.Clear();
            AddCopy(results, "Recalled details", true);
            foreach (MemoryJudgment judgment in report.Judgments)
                AddCopy(results, Describe(judgment), false);
            AddCopy(results, "Not recalled", true);
            // When nothing is missing, a single reassurance line stands under the "Not recalled"
            // heading so the section is never empty.
            if (report.Missing.Count == 0)
                AddCopy(results, "Every source sentence matched something you recalled.", false);
            foreach (MemoryQuote quote in report.Missing)
                AddCopy(results, DescribeMissing(quote), false);
            copy = string.Join(
                Environment.NewLine + Environment.NewLine,
                report.Judgments.Select(judgment => Describe(judgment))
                    .Concat(report.Missing.Select(quote => DescribeMissing(quote))));
            owner.Status($"{report.Judgments.Count} recalled detail(s) checked, {report.Missing.Count} source detail(s) not recalled.");
        }

        internal void LoadSample()
        => owner.Protect(ReadSample);

        /// <summary>
        /// The sample file is read from the catalog folder. Setting the text raises the
        /// source-change handler if one is attached, which clears any earlier report.
        /// </summary>
        internal void ReadSample()
        {
            source.Text = File.ReadAllText(Path.Combine(owner.catalogRoot, "memory-check-demo.txt"));
            owner.Status("Sample loaded. Edit your recall or the source note, then check it.");
        }

        internal void Check()
        => owner.Protect(RunCheck);

        internal void RunCheck()
        => Show(MemoryCheck.Run(source.Text));

        internal void CopyReport()
        => owner.CopyText(copy);
    }

    private sealed class ReadingPlanPage
    {
        public MainWindow owner;
        public TextBox total;
        public TextBox completed;
        public TextBox days;
        public ReadingPlanResult plan;
        public StackPanel results;
        public Button copy;

        internal void LoadSample()
        => owner.Protect(ReadSample);

        internal void ReadSample()
        {
            string[] sample = ReadingPlan.ReadSample(owner.catalogRoot);
            total.Text = sample[0];
            completed.Text = sample[1];
            days.Text = sample[2].TrimEnd();
            owner.Status("Sample loaded.");
        }

        internal void BuildPlan()
        => owner.Protect(ShowPlan);

        /// <summary>
        /// The result is stored in plan before anything is drawn, so CopyPlan uses the same result
        /// the panel shows.
        /// </summary>
        internal void ShowPlan()
        {
            ReadingPlanResult result = ReadingPlan.Build(total.Text, completed.Text, days.Text);
            plan = result;
            results.Children.Clear();
            AddCopy(results, result.Summary, true);
            foreach (ReadingDay day in result.Days)
            {
                var row = new DockPanel();
                results.Children.Add(row);
                // Maximum is at least 1, so a day with a cap of 0 still gets a usable bar; its
                // value is the number of pages assigned that day.
                var bar = new ProgressBar
                {
                    Width = 96,
                    Height = 5,
                    Maximum = Math.Max(1, day.Cap),
                    Value = day.Pages,
                    Margin = new Thickness(0, 4, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ColorBrush(LibraryViolet)
                };
                AutomationProperties.SetName(bar, $"{day.Label}: {day.Pages} assigned out of {day.Cap}");
                DockPanel.SetDock(bar, Dock.Left);
                row.Children.Add(bar);
                AddCopy(row, $"{day.Label} · {day.Pages} / {day.Cap} pages · {day.Assignment}", false);
            }
            // Pages beyond the schedule are listed as one range. For example, with LastPageRead
            // 40, Assigned 100 and TotalPages 200, the line reads "Pages 141–200".
            if (result.Shortfall > 0)
                AddCopy(results, $"Unscheduled · Pages {result.LastPageRead + result.Assigned + 1}–{result.TotalPages}", false);
            // The copy button is optional and checked for null; it is enabled only once a plan
            // exists.
            if (copy != null)
                copy.IsEnabled = true;
            owner.Status(result.Summary);
        }

        /// <summary>
        /// With no plan, an empty string is copied.
        /// </summary>
        internal void CopyPlan()
        => owner.CopyText(plan?.Report ?? "");

        internal void OnTotalChanged(object sender, TextChangedEventArgs e)
        => ClearPlan();

        internal void OnCompletedChanged(object sender, TextChangedEventArgs e)
        => ClearPlan();

        internal void OnDaysChanged(object sender, TextChangedEventArgs e)
        => ClearPlan();

        /// <summary>
        /// All three inputs call this method, so any edit drops the stored plan, empties the panel
        /// and disables copying until the plan is built again.
        /// </summary>
        internal void ClearPlan()
        {
            plan = null;
            results.Children.Clear();
            if (copy != null)
                copy.IsEnabled = false;
        }
    }

    private sealed class RewindPage
    {
        public string copy;
        public StackPanel results;
        public ComboBox sessionPicker;
        public RewindSessions sessions;
        public TextBox sessionName;
        public string loadedName;
        public TextBox source;
        public string savedSource;
        public MainWindow owner;
        public Button openSession;
        public Button deleteSession;
        public Expander editor;

        internal void OnSourceChanged(object sender, TextChangedEventArgs e)
        {
            copy = "";
            results.Children.Clear();
        }

        /// <summary>
        /// Rebinding ItemsSource reloads the saved names. The selection is then set to the given
        /// name, or cleared when none is passed.
        /// </summary>
        internal void RefreshSessions(string selection = null)
        {
            sessionPicker.ItemsSource = sessions.List();
            sessionPicker.SelectedItem = selection;
        }

        internal void SaveSession()
        {
            string name = sessionName.Text.Trim();
            // The overwrite flag is true only when the typed name equals the session already
            // loaded. The name returned by Save becomes the loaded name and is written back into
            // the name box.
            loadedName = sessions.Save(name, source.Text, name == loadedName);
            // Recording the saved text lets ConfirmReplace skip its prompt while the source has
            // not changed since this save.
            savedSource = source.Text;
            sessionName.Text = loadedName;
            RefreshSessions(loadedName);
            owner.Status($"Saved “{loadedName}” on this device.");
        }

        internal void OpenSession(string name)
        {
            RewindSession session = sessions.Open(name);
            // The recap is built before the text box is changed, so a failure in Rewind.Run leaves
            // the editor as it was. ShowRecap runs after the assignment, which matters if the
            // source-change handler clears the results panel.
            RewindRecap recap = Rewind.Run(session.Source);
            source.Text = session.Source;
            loadedName = session.Name;
            savedSource = source.Text;
            sessionName.Text = session.Name;
            ShowRecap(recap);
            owner.Status($"Opened “{session.Name}” at its saved listening marker.");
        }

        internal void OpenSelected()
        => owner.Protect(OpenSelectedSession);

        internal void OpenSelectedSession()
        {
            // Opening needs a selected name and either unchanged text or the user's consent to
            // discard it.
            if (sessionPicker.SelectedItem is string name && ConfirmReplace())
                OpenSession(name);
        }

        internal void DeleteSelected()
        => owner.Protect(DeleteSelectedSession);

        internal void DeleteSelectedSession()
        {
            // The dialog defaults to Cancel, and anything other than OK leaves the session in
            // place.
            if (sessionPicker.SelectedItem is not string name
                || MessageBox.Show(owner, $"Delete the saved copy of “{name}” from this device?", "Delete Rewind session", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                return;
            sessions.Delete(name);
            // Forgetting the loaded name means a later save under that name is no longer treated
            // as an overwrite.
            if (loadedName == name)
                loadedName = null;
            RefreshSessions();
            owner.Status($"Deleted the saved copy of “{name}”.");
        }

        internal void OnSessionSelected(object sender, SelectionChangedEventArgs e)
        {
            // Open and Delete are enabled only while the picker holds a string selection.
            bool selected = sessionPicker.SelectedItem is string;
            openSession.IsEnabled = selected;
            deleteSession.IsEnabled = selected;
        }

        internal void ReloadSessions()
        => RefreshSessions();

        /// <summary>
        /// The checks run in order and stop at the first true one. Empty text and text equal to the
        /// last saved or loaded copy pass without a prompt; otherwise the user must choose OK.
        /// </summary>
        internal bool ConfirmReplace()
        => string.IsNullOrWhiteSpace(source.Text)
            || source.Text == savedSource
            || MessageBox.Show(owner, "Replace the current text without saving it as a session?", "Replace Rewind source", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) == MessageBoxResult.OK;

        internal void ShowRecap(RewindRecap recap)
        {
            // The editor is collapsed so the recap is what the user sees.
            editor.IsExpanded = false;
            results.Children.Clear();
            AddCopy(results, "Where you left off", true);
            AddCopy(results, Quote(recap.Latest), false);
            if (recap.Context.Count > 0)
            {
                AddCopy(results, "Earlier context", true);
                foreach (RewindQuote quote in recap.Context)
                    AddCopy(results, Quote(quote), false);
            }
            // The copied text has one quote per line, latest first, then the context quotes in
            // order.
            copy = string.Join(Environment.NewLine, new[] { Quote(recap.Latest) }.Concat(recap.Context.Select(item => Quote(item))));
            owner.Status("Recap ready. Quotes come from before your listening marker.");
        }

        internal void LoadSample()
        => owner.Protect(ReadSample);

        internal void ReadSample()
        {
            if (!ConfirmReplace())
                return;
            source.Text = File.ReadAllText(Path.Combine(owner.catalogRoot, "rewind-demo.txt"));
            loadedName = null;
            // The sample counts as saved, so loading another sample or session right away does not
            // prompt.
            savedSource = source.Text;
            sessionName.Clear();
            sessionPicker.SelectedItem = null;
            editor.IsExpanded = true;
            copy = "";
            results.Children.Clear();
            owner.Status("Sample loaded. Keep or move the listening marker, then build the recap.");
        }

        internal void Save()
        => owner.Protect(SaveSession);

        internal void BuildRecap()
        => owner.Protect(RunRecap);

        internal void RunRecap()
        => ShowRecap(Rewind.Run(source.Text));

        internal async void RankContext()
        {
            await owner.RunJob(RankContextAsync);
        }

        internal async Task RankContextAsync(CancellationToken token)
        {
            // The text is captured before the await so the reply can later be checked against what
            // the user has now.
            string text = source.Text;
            RewindDraft draft = Rewind.Prepare(text);
            // With fewer than two candidates there is nothing to rank, so the recap is built with
            // no ranking and the model is not called.
            if (draft.Candidates.Count < 2)
            {
                ShowRecap(Rewind.Build(draft, null));
                return;
            }
            // Candidates are sent with their list positions, which are the indices the model is
            // asked to return.
            string payload = JsonSerializer.Serialize(new
            {
                Latest = draft.Latest.Text,
                Candidates = draft.Candidates.Select((item, index) => new { Index = index, item.Text })
            }, LocalJson.Options);
            string reply = await owner.RequestModel(
                "Choose up to three candidate indices useful for understanding the latest quote. Return only JSON with a ranked array of integers. All supplied excerpts precede the listening cutoff.",
                payload,
                "up to 13 existing quotes from before the listening marker",
                token);
            // The reply is applied only if one came back, the rewind module is still selected, and
            // the source is unchanged. This keeps a late reply from replacing a recap built for
            // other text. ParseRanking gets the candidate count to bound the indices.
            if (reply != null && owner.selectedModule == "rewind" && source.Text == text)
                ShowRecap(Rewind.Build(draft, ModelResults.ParseRanking(reply, draft.Candidates.Count)));
        }

        internal void CopyRecap()
        => owner.CopyText(copy);
    }

    private sealed class ShortcutPracticePage
    {
        public Button capture;
        public MainWindow owner;
        public TextBox deck;
        public ShortcutRound round;
        public List<string> attempts;
        public TextBox answer;
        public StackPanel editor;
        public Button load;
        public StackPanel body;
        public Button edit;
        public Button start;
        public TextBlock summary;
        public TextBlock prompt;
        public TextBlock feedback;
        public Button check;

        internal void OnLoaded(object sender, RoutedEventArgs e)
        => capture.Focus();

        internal void LoadSample()
        => owner.Protect(ReadSample);

        internal void ReadSample()
        => deck.Text = File.ReadAllText(Path.Combine(owner.catalogRoot, "shortcut-practice-demo.tsv"));

        internal void StartRound()
        => owner.Protect(BeginRound);

        /// <summary>
        /// A new round starts from the deck with no attempts. Focus moves to the capture control so
        /// the first chord can be pressed at once.
        /// </summary>
        internal void BeginRound()
        {
            round = ShortcutPractice.Review(deck.Text, Array.Empty<string>());
            attempts.Clear();
            answer.Clear();
            Refresh();
            capture.Focus();
        }

        internal void CheckAnswer()
        => owner.Protect(SubmitAnswer);

        internal void SubmitAnswer()
        => Submit(answer.Text);

        internal void OnDeckChanged(object sender, TextChangedEventArgs e)
        => ResetRound();

        internal void OnCaptureKeyDown(object sender, WpfKeyEventArgs args)
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so that
            // key is used instead.
            string chord = PracticeChord(args.Key == Key.System ? args.SystemKey : args.Key, Keyboard.Modifiers);
            // When PracticeChord returns null, the event is left unhandled and the key behaves
            // normally.
            if (chord == null)
                return;
            // The event is marked handled even for auto-repeats, but only the first press is
            // submitted. Holding a chord therefore records a single attempt.
            args.Handled = true;
            if (!args.IsRepeat)
                owner.Protect(() => Submit(chord));
        }

        internal void OnAnswerKeyDown(object sender, WpfKeyEventArgs args)
        {
            if (args.Key != Key.Enter)
                return;
            args.Handled = true;
            owner.Protect(SubmitTypedAnswer);
        }

        internal void SubmitTypedAnswer()
        => Submit(answer.Text);

        /// <summary>
        /// Answers are ignored when there is no round or the round has no current prompt.
        /// </summary>
        internal void Submit(string chord)
        {
            if (round?.Prompt == null)
                return;
            string normalized = ShortcutPractice.NormalizeChord(chord);
            attempts.Add(normalized);
            // The round is rebuilt from the deck text and the whole attempt history, not updated
            // in place.
            round = ShortcutPractice.Review(deck.Text, attempts);
            answer.Clear();
            Refresh();
        }

        internal void ResetRound()
        {
            round = null;
            attempts.Clear();
            answer.Clear();
            Refresh();
        }

        /// <summary>
        /// The editor and Load show only while no round exists; the round body and the optional
        /// Edit button show only while one does.
        /// </summary>
        internal void Refresh()
        {
            editor.Visibility = load.Visibility = round == null ? Visibility.Visible : Visibility.Collapsed;
            body.Visibility = round == null ? Visibility.Collapsed : Visibility.Visible;
            if (edit != null)
                edit.Visibility = body.Visibility;
            if (start != null)
            {
                string label = round == null ? "Start round" : "Restart round";
                start.Content = label;
                AutomationProperties.SetName(start, label);
            }
            summary.Text = round?.Summary ?? "";
            string current = round?.Prompt;
            // With no prompt, equal Completed and Total counts read as "Round complete", otherwise
            // "Round ended". With no round both counts are null and compare equal, but the body is
            // hidden then anyway.
            prompt.Text = current == null
                ? (round?.Completed == round?.Total ? "Round complete" : "Round ended")
                : round.IsRetry ? "Retry · " + current : current;
            feedback.Text = round?.Feedback ?? "";
            // Both answer inputs, and the optional Check button, are enabled only while a prompt
            // is waiting.
            capture.IsEnabled = answer.IsEnabled = round?.Prompt != null;
            if (check != null)
                check.IsEnabled = capture.IsEnabled;
        }
    }

    private sealed partial class SoundFontAuditPage
    {
        public MainWindow owner;
        public TextBox original;
        public TextBox replacement;
        public UniformGrid inputs;
        public ProgramAudit audit;
        public TextBlock summary;
        public ListBox results;
        public Button export;

        internal void LoadSample()
        => owner.Protect(ReadSamples);

        internal void ReadSamples()
        {
            // Both demo lists are loaded through SoundFontAudit.ReadList, the same reader the Open
            // TSV buttons use.
            original.Text = SoundFontAudit.ReadList(Path.Combine(owner.catalogRoot, "soundfont-original-demo.tsv"));
            replacement.Text = SoundFontAudit.ReadList(Path.Combine(owner.catalogRoot, "soundfont-replacement-demo.tsv"));
        }

        internal void Compare()
        => owner.Protect(RunCompare);

        internal void RunCompare()
        => compareLists();

        internal void Export()
        => owner.Protect(SaveReport);

        internal void SaveReport()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Text report|*.txt",
                FileName = "soundfont-program-mapping.txt"
            };
            // The report is written only when the dialog returns true; cancelling writes nothing.
            if (dialog.ShowDialog(owner).GetValueOrDefault())
                exportMapping(dialog.FileName);
        }

        internal void OnOriginalChanged(object sender, TextChangedEventArgs e)
        => ClearAudit();

        internal void OnReplacementChanged(object sender, TextChangedEventArgs e)
        => ClearAudit();

        /// <summary>
        /// Adds a labelled list input to the inputs grid, fixes its height, and puts an Open TSV
        /// button under it. The button's accessible name includes the lower-cased label. The new
        /// text box is returned so the caller can keep it.
        /// </summary>
        internal TextBox AddList(string label, Thickness margin)
        {
            var panel = new StackPanel { Margin = margin };
            inputs.Children.Add(panel);
            TextBox input = owner.Input(label, null, true, panel);
            input.Height = 116;
            AutomationProperties.SetName(AddButton(ButtonRow(panel), "Open TSV…", () => owner.Protect(() =>
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Tab-separated program list|*.tsv;*.txt",
                    CheckFileExists = true
                };
                // A file the user picks replaces the box's text. Any text-change handler attached
                // to the box then runs as it would for typing.
                if (dialog.ShowDialog(owner).GetValueOrDefault())
                    input.Text = SoundFontAudit.ReadList(dialog.FileName);
            })), "Open " + label.ToLowerInvariant() + " TSV");
            return input;
        }

        /// <summary>
        /// Dropping the audit hides the summary and results, unbinds the list and disables the
        /// optional Export button until the lists are compared again.
        /// </summary>
        internal void ClearAudit()
        {
            audit = null;
            summary.Visibility = results.Visibility = Visibility.Collapsed;
            results.ItemsSource = null;
            if (export != null)
                export.IsEnabled = false;
        }
    }
}
