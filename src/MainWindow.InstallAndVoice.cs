/*
 * Holds several tool actions for the main window, and they share state such as dataRoot,
 * catalogRoot, page and clickTimer. An update is downloaded into its own folder, checked against
 * its declared size and signed hash, then checked for an Authenticode publisher, and only then is
 * the installer launched and the window closed. The voice page wires its buttons to one captured
 * audio path and keeps the Markdown draft in step with the transcript. The static helpers expand
 * paths for batch renaming, poll for a workflow to finish, compare colours and scale safe-area
 * rectangles onto a canvas.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Toolbox.Core;

namespace Cynofen.Toolbox
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Refuses to run while clickTimer is set and asks for confirmation first. Inside RunJob,
        /// the download folder is deleted unless the installer actually started.
        /// </summary>
        private async Task LaunchUpdate(UpdateRelease release)
        {
            if (clickTimer is not null)
            {
                Status("Stop AutoClicker before applying an update.");
                return;
            }

            if (System.Windows.MessageBox.Show(this, "Save your work in Toolbox before continuing. The installer opens after verification.", "Install update",
                MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;

            await RunJob(async token =>
            {
                // A missing channel fails the job before any folder is created, because its
                // publisher certificate hashes are needed for the Authenticode check.
                var channel = ConfiguredChannel() ?? throw new IOException("The release configuration is missing.");
                // The "N" format gives 32 hex digits with no dashes, so each attempt gets a fresh
                // folder and FileMode.CreateNew below cannot collide with an earlier download.
                var destination = Path.Combine(dataRoot, "updates", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(destination);
                var installer = Path.Combine(destination, "Toolbox-" + release.Version + ".exe");
                var started = false;
                try
                {
                    // ResponseHeadersRead lets the Content-Length check reject a wrong size before
                    // any of the body is read.
                    using var response = await ReleaseHttp.GetAsync(UpdateVerifier.SecureUri(release.Installer), HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    // This check runs only when the server sends a length. The running count in
                    // the loop caps the size in every case.
                    if (response.Content.Headers.ContentLength is { } length && length != release.Bytes)
                        throw new InvalidDataException("Update installer size does not match.");
                    var input = await response.Content.ReadAsStreamAsync(token);
                    await using (input)
                    {
                        await using (var output = new FileStream(installer, FileMode.CreateNew, FileAccess.Write))
                        {
                            var buffer = new byte[128 * 1024];
                            long received = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, token)) > 0)
                            {
                                received += read;
                                // For example, with release.Bytes at 1000 and chunks of 600 and
                                // 500, received reaches 1100 and the second chunk is never
                                // written.
                                if (received > release.Bytes) throw new InvalidDataException("Update installer exceeds its declared size.");
                                await output.WriteAsync(buffer.AsMemory(0, read), token);
                                // Uses integer division, so 1,536,000 bytes received shows as
                                // "1,500 KiB".
                                Status($"Downloading verified update · {received / 1024:N0} KiB");
                            }
                        }
                        // Runs after the output stream's block has closed, so the hash is computed
                        // over the fully written file.
                        if (!await UpdateVerifier.MatchesInstaller(installer, release, token))
                            throw new InvalidDataException("Downloaded installer does not match its signed hash.");
                        // The token only stops the task from starting. The explicit check after it
                        // catches a cancel that arrives during verification.
                        await Task.Run(() => Authenticode.Verify(installer, channel.PublisherCertificateHashes), token);
                        token.ThrowIfCancellationRequested();
                        // Checked again because AutoClicker may have been started while the
                        // download ran.
                        if (clickTimer is not null) throw new InvalidOperationException("Stop AutoClicker before applying an update.");
                        if (Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true, ArgumentList = { "/NORESTART" } }) is null)
                            throw new InvalidOperationException("Windows did not start the installer.");
                        // Setting started keeps the finally block from deleting the installer that
                        // the new process is using.
                        started = true;
                        closing = true;
                        Close();
                    }
                }
                finally
                {
                    // After any failure or cancellation, the whole per-attempt folder is removed,
                    // including a partial installer.
                    if (!started) Directory.Delete(destination, true);
                }
            });
        }

        /// <summary>
        /// Builds the voice page on page. The audio path lives in a local variable that the choose,
        /// sample and transcribe buttons all share.
        /// </summary>
        private void ShowVoice(string id, string initial, bool demo = false)
        {
            AddCopy(page, "Use an English memo up to 10 minutes, or paste a transcript. Audio stays on this computer.", false);
            // Stays null until a file or the sample is chosen. Transcribe audio passes it on as
            // null if neither happened.
            string? audio = null;
            var file = new System.Windows.Controls.TextBlock { Text = "Choose a WAV, MP3, or M4A memo." };
            page.Children.Add(file);
            var audioButtons = ButtonRow(page);
            var workflow = ButtonRow(page);
            var transcript = Input("Editable transcript", initial, true);
            // In WPF, MaxLength limits only typed input, so a sample transcript assigned through
            // Text is not cut off.
            transcript.MaxLength = 32000;
            var copyRow = ButtonRow(page);
            var draft = Input("Review Markdown before sharing", null, true);
            // Rebuilds the draft on every edit. Unlike Build draft, it does not reject synthetic
            // transcripts.
            transcript.TextChanged += (_, _) =>
            {
                draft.Text = VoiceNotes.Draft(id, transcript.Text);
            };
            AddButton(audioButtons, "Choose audio…", () =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Audio memos (*.wav;*.mp3;*.m4a)|*.wav;*.mp3;*.m4a" };
                if (dialog.ShowDialog(this) != true) return;
                audio = dialog.FileName;
                file.Text = Path.GetFileName(audio);
                Status("Audio ready");
            });
            AddButton(audioButtons, "Load sample audio", () =>
            {
                // The existence of the sample file is not checked here.
                audio = Path.Combine(catalogRoot, id + "-demo.wav");
                file.Text = Path.GetFileName(audio);
                Status("Demo audio ready");
            });
            // File.ReadAllText throws if the demo transcript file is missing.
            AddButton(audioButtons, "Load sample transcript", () => transcript.Text = File.ReadAllText(Path.Combine(catalogRoot, id + "-demo.txt")));
            AddButton(workflow, "Download speech model", () => _ = DownloadModel(id));
            AddButton(workflow, "Transcribe audio", () => _ = TranscribeAudio(audio, transcript));
            AddButton(copyRow, "Build draft", () =>
            {
                // Leaves the current draft unchanged when the transcript is judged synthetic.
                if (VoiceNotes.IsSynthetic(transcript.Text))
                {
                    Status("Transcribe real audio or add words of your own.");
                    return;
                }
                draft.Text = VoiceNotes.Draft(id, transcript.Text);
                Status("Voice draft ready");
            });
            AddButton(copyRow, "Copy", () => { System.Windows.Clipboard.SetText(draft.Text); Status("Voice draft copied"); });
            AddButton(copyRow, "Export Markdown…", () =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Markdown files (*.md)|*.md", DefaultExt = ".md" };
                if (dialog.ShowDialog(this) != true) return;
                File.WriteAllText(dialog.FileName, draft.Text);
                Status("Voice draft exported");
            });
            // The initial transcript was set before the TextChanged handler was attached, so demo
            // mode has to build the draft explicitly.
            if (demo)
                draft.Text = VoiceNotes.Draft(id, transcript.Text);
        }

        /// <summary>
        /// packages[id] throws if the id is unknown. The package is verified before it is
        /// installed, and then the page is reset and filled with the demo transcript.
        /// </summary>
        internal void OpenVoiceSmoke(string id)
        {
            var loaded = packages[id];
            var manifest = modules.Verify(loaded);
            // Grants every capability the manifest declares, compared by exact ordinal spelling.
            modules.Install(loaded, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
            ResetPage(manifest.Title, manifest.Description);
            selectedModule = id;
            var transcript = File.ReadAllText(Path.Combine(catalogRoot, id + "-demo.txt"));
            ShowVoice(id, transcript, true);
        }

        private void VerifyPlayback(byte[] expected)
        {
            // The result is null when there is no playback or its stream is not a MemoryStream,
            // and both cases fail the check.
            var played = comparisonPlayback?.Stream as MemoryStream;
            // Compares the whole buffer byte for byte, so any difference in length or content
            // throws.
            if (played is null || !played.ToArray().AsSpan().SequenceEqual(expected))
                throw new InvalidDataException("The playback control chose a different region.");
        }

        /// <summary>
        /// Yields lazily. A directory contributes only its top-level files, paths that do not exist
        /// are dropped silently, and duplicates are kept.
        /// </summary>
        internal static IEnumerable<string> ExpandFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    // Skips junctions and symbolic-link directories instead of listing their
                    // targets.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.TopDirectoryOnly))
                        yield return file;
                }
                else if (File.Exists(path))
                {
                    yield return path;
                }
            }
        }

        internal static async Task WaitForBatchRenamer(Func<bool> complete)
        {
            // Polls at most 80 times at 100 ms, about 8 seconds, and stops early once complete
            // returns true.
            for (var attempt = 0; !complete() && attempt < 80; attempt++)
                await Task.Delay(100);
            // A final check means that finishing during the last delay still counts as success.
            if (!complete()) throw new InvalidOperationException("The native Batch Renamer workflow did not finish.");
        }

        private string PrepareSnapshotDemo(string name, string notes, string extra, string body)
        {
            var root = Path.Combine(dataRoot, "snapshot-demo", name);
            Directory.CreateDirectory(Path.Combine(root, "assets"));
            File.WriteAllText(Path.Combine(root, "notes.txt"), notes);
            File.WriteAllText(Path.Combine(root, "assets", "stable.txt"), "Shared cue.");
            // With name "before", extra goes at the root. Otherwise it goes under assets, so
            // "after" with "new.txt" writes root/assets/new.txt. Existing files are overwritten.
            File.WriteAllText(Path.Combine(root, name == "before" ? extra : Path.Combine("assets", extra)), body);
            return root;
        }

        internal static bool IdentifiesColor(string? applied, string input)
        {
            // Trims whitespace and any number of leading hashes, then adds one, so " ##ff8800 "
            // becomes "#ff8800" and matches "#FF8800" ignoring case. A null applied value never
            // matches.
            var expected = "#" + input.Trim().TrimStart('#');
            return string.Equals(applied, expected, StringComparison.OrdinalIgnoreCase);
        }

        internal static void AddSafeArea(Canvas frame, SafeAreaBox box, string color)
        {
            // Box coordinates use a 1080-unit-wide reference. A 360-wide frame gives a scale of
            // 1/3, so Left 90 and Right 990 become left 30 and width 300. Height uses the same
            // factor, which keeps the aspect ratio.
            var scale = frame.Width / 1080d;
            var area = new System.Windows.Shapes.Rectangle
            {
                Width = (box.Right - box.Left) * scale,
                Height = (box.Bottom - box.Top) * scale,
                Fill = ColorBrush(color)
            };
            Canvas.SetLeft(area, box.Left * scale);
            Canvas.SetTop(area, box.Top * scale);
            frame.Children.Add(area);
        }

        private sealed record AudioChoice(int Index, string Label);
        private sealed record CachedCatalog(
    long Revision,
    SignedPackage? Index,
    Dictionary<string, string> Packages);
        private sealed record ToolInput(string? Text = null, string[]? Files = null);
        private sealed record ClipboardEntry(string Text, DateTimeOffset Captured, bool Pinned);
    }
}
