/*
 * Holds the Stay Awake duration choices. The nested AudioToolControls binds one audio module's panels. It shares the window's
 * audioReport field between analysis, preview, copy and export, and it drops an analysis result if
 * the selection changed while the analysis ran.
 */
namespace Cynofen.Toolbox;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using global::Toolbox.Core;

public sealed partial class MainWindow : Window
{
	private sealed record AwakeDuration(string Label, int? Minutes)
	{
		public TimeSpan? Span => Minutes is int m ? TimeSpan.FromMinutes(m) : null;
	}

	private sealed class AudioToolControls
	{
		private readonly MainWindow window;
		private readonly string id;
		private readonly bool mix;
		private readonly StackPanel summary;
		private readonly ComboBox regions;
		private readonly TextBlock clipLocation;
		private readonly TextBlock files;
		private string? pathA;
		private string? pathB;

		public AudioToolControls(MainWindow window, string id, bool mix, StackPanel summary, ComboBox regions, TextBlock clipLocation, TextBlock files)
		{
			this.window = window;
			this.id = id;
			this.mix = mix;
			this.summary = summary;
			this.regions = regions;
			this.clipLocation = clipLocation;
			this.files = files;
		}

		public void Apply(AudioReport result)
		{
			window.audioReport = result;
			summary.Children.Clear();
			AddCopy(summary, result.Summary);
			if(mix) {
				// Each label uses the region's position in Differences as its index; a region from
				// 1.25 to 2.5 s at position 0 reads "Region 1 · A 1.250–2.500 s".
				var choices = result.Differences.Select((region, index) => new AudioChoice(index, $"Region {index + 1} · A {region.Start:F3}–{region.End:F3} s")).ToArray();
				// With no differences, a single choice with index -1 stands in, so SelectedPreview
				// returns null and playback falls back to the whole-file previews.
				regions.ItemsSource = choices.Length == 0 ? [new AudioChoice(-1, "Aligned opening")] : choices;
				regions.SelectedIndex = 0;
				foreach(var choice in choices) {
					var region = result.Differences[choice.Index];
					// The three-section format always shows a sign on non-zero values, so 2.34
					// appears as "+2.3" and -1 as "-1.0".
					AddCopy(summary, $"{choice.Label} · Peak B level {region.LevelChange:+0.0;-0.0;0.0} dB · "
						+ $"brightness {region.ToneChange:+0.0;-0.0;0.0} dB");
				}
			}
			window.Status("Analysis ready.");
		}

		public void Choose(bool second)
		{
			var dialog = new OpenFileDialog { Filter = "WAV audio|*.wav", CheckFileExists = true };
			if(dialog.ShowDialog(window) != true)
				return;
			if(second)
				pathB = dialog.FileName;
			else
				pathA = dialog.FileName;
			// Picking a file discards the old report and regions, so stale regions cannot be
			// played against the new input.
			window.StopAudioPreview();
			window.audioReport = null;
			regions.ItemsSource = null;
			clipLocation.Text = "";
			summary.Children.Clear();
			// Path.GetFileName returns null for a path not yet chosen, which shows the placeholder
			// text.
			files.Text = mix
				? $"A: {Path.GetFileName(pathA) ?? "Choose A"} · B: {Path.GetFileName(pathB) ?? "Choose B"}"
				: Path.GetFileName(pathA);
		}

		public async Task Analyze(bool demo)
		{
			await window.RunJob(async token => {
				// The paths are copied before the await so that the check after analysis can tell
				// whether the user picked other files in the meantime.
				var localA = pathA;
				var localB = pathB;
				if(!demo) {
					if(localA is null || (mix && localB is null))
						throw new ArgumentException(mix ? "Choose both WAV bounces first." : "Choose a WAV loop first.");
				}
				// A demo passes an empty path list.
				var paths = demo ? [] : mix ? new[] { localA!, localB! } : new[] { localA! };
				var result = await Task.Run(() => AudioModules.Run(id, paths), token);
				token.ThrowIfCancellationRequested();
				// The result is dropped if the user switched modules, if the page no longer holds
				// this summary, or if either path changed during analysis.
				if(window.selectedModule != id || !window.page.Children.Contains(summary) || localA != pathA || localB != pathB) {
					return;
				}
				// A demo clears the chosen paths so that the file label describes the synthetic
				// input, not the earlier files.
				if(demo) {
					pathA = null;
					pathB = null;
					files.Text = mix ? "Synthetic original and revised bounces" : "Synthetic eight-bar drum and keys loop";
				}
				window.StopAudioPreview();
				Apply(result);
			});
		}

		public void Choose()
		{
			Choose(false);
		}

		public void ChooseSecond()
		{
			Choose(true);
		}

		public async void Demo()
		{
			await Analyze(true);
		}

		public async void Analyze()
		{
			await Analyze(false);
		}

		public void SelectionChanged(object? sender, SelectionChangedEventArgs args)
		{
			window.StopAudioPreview();
			// Before any analysis the text is empty. Once a report exists but the placeholder is
			// selected, a hint is shown instead.
			clipLocation.Text = SelectedPreview()?.Location ?? (window.audioReport is null ? "" : "No flagged regions. Listen to the aligned opening.");
		}

		public void PlayA()
		{
			// If no region is selected, the whole-file preview from the report is played.
			window.Protect(() => window.PlayAudioPreview(SelectedPreview()?.A ?? window.audioReport?.PreviewA));
		}

		public void PlayB()
		{
			window.Protect(() => window.PlayAudioPreview(SelectedPreview()?.B ?? window.audioReport?.PreviewB));
		}

		public void Copy()
		{
			// Without a report, an empty string is copied.
			window.CopyText(window.audioReport?.ReportText() ?? "");
		}

		public void Export()
		{
			window.Protect(() => {
				if(window.audioReport is null)
					throw new InvalidOperationException("Run the analysis before exporting.");
				var dialog = new SaveFileDialog { Filter = "Text report|*.txt", FileName = mix ? "mix-ab-report.txt" : "sample-detective-arrangements.txt" };
				if(dialog.ShowDialog(window) == true)
					window.ExportAudioReport(dialog.FileName);
			});
		}

		private AudioPreview? SelectedPreview()
		{
			// Index >= 0 excludes the placeholder. RegionPreviews is read with the Differences
			// index, so the two lists are treated as parallel.
			return regions.SelectedItem is AudioChoice { Index: >= 0 } choice
				? window.audioReport?.RegionPreviews?[choice.Index]
				: null;
		}
	}
}
