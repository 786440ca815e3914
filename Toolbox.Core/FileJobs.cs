namespace Toolbox.Core;

/// <summary>One planned or finished file move. State is Ready, Blocked, Skipped, NotReady, Moved,
/// Failed or Restored.</summary>
public sealed record MoveRow(string Source, string Destination, string State, string? Detail = null);

public sealed record FileReceipt(string Id, DateTimeOffset Created, MoveRow[] Rows)
{
    public string Name => Rows.Length == 0 ? Id : Path.GetFileName(Rows[^1].Destination);
}

public sealed record CollectResult(FileReceipt Receipt, string[] Failures);

public sealed record MetadataNote(string NoteFile, int TracksStored);

public static class FileNames
{
    /// <summary>Lower-cases the extension so that suffix rules match regardless of case.</summary>
    public static string NormalizeExtension(this string name) =>
        Path.ChangeExtension(name, Path.GetExtension(name).ToLowerInvariant());
}

/// <summary>
/// Moves files and keeps a journal of every batch under the data folder, so that each completed
/// row can be undone. The receipt is written before any file moves and again after each row.
/// </summary>
public sealed class FileJobs(string root)
{
    private readonly string journal = Path.Combine(root, "file-journal");

    /// <summary>Marks each proposal Ready, or Blocked with the reason it cannot run.</summary>
    public IReadOnlyList<MoveRow> Preview(IEnumerable<MoveRow> proposals)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<MoveRow>();
        foreach (var row in proposals)
        {
            string? reason = row.State != "Ready" ? row.Detail ?? "Not ready." :
                !File.Exists(row.Source) ? "The source file no longer exists." :
                string.Equals(Path.GetFullPath(row.Source), Path.GetFullPath(row.Destination),
                    StringComparison.OrdinalIgnoreCase) ? "The name would not change." :
                File.Exists(row.Destination) || Directory.Exists(row.Destination) ? "The destination already exists." :
                !taken.Add(Path.GetFullPath(row.Destination)) ? "Another row has the same destination." : null;
            rows.Add(reason is null ? row with { State = "Ready", Detail = null } :
                row with { State = row.State is "Ready" ? "Blocked" : row.State, Detail = reason });
        }
        return rows;
    }

    /// <summary>Plans a rename of each file with one of the Prefix, Suffix, Replace, Sequence or
    /// Date patterns.</summary>
    public MoveRow[] Plan(string[] paths, string pattern, string value, string replacement) =>
        [.. Preview(FileSuggestions.Rename(paths, pattern, value, replacement))];

    /// <summary>Moves every Ready row; the other rows are kept in the receipt as they are.</summary>
    public FileReceipt Apply(IEnumerable<MoveRow> rows, CancellationToken token = default)
    {
        var receipt = new FileReceipt(Guid.NewGuid().ToString("N"), DateTimeOffset.Now, [.. rows]);
        Save(receipt);
        for (int i = 0; i < receipt.Rows.Length; i++)
        {
            var row = receipt.Rows[i];
            if (row.State != "Ready")
            {
                continue;
            }
            token.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(row.Destination))
                {
                    throw new IOException("The destination already exists.");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(row.Destination))!);
                File.Move(row.Source, row.Destination);
                receipt.Rows[i] = row with { State = "Moved", Detail = null };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                receipt.Rows[i] = row with { State = "Failed", Detail = error.Message };
            }
            Save(receipt);
        }
        return receipt;
    }

    /// <summary>Moves each Moved or Replaced row back, unless something now stands in its place.</summary>
    public FileReceipt Undo(string id)
    {
        var receipt = Recover().FirstOrDefault(item => item.Id == id) ??
            throw new FileNotFoundException("No file receipt has this id.", id);
        for (int i = receipt.Rows.Length - 1; i >= 0; i--)
        {
            var row = receipt.Rows[i];
            if (row.State is not ("Moved" or "Replaced"))
            {
                continue;
            }
            if (File.Exists(row.Source) || !File.Exists(row.Destination))
            {
                receipt.Rows[i] = row with { Detail = "Not restored: the original path is taken or the file is gone." };
                continue;
            }
            File.Move(row.Destination, row.Source);
            receipt.Rows[i] = row with { State = "Restored", Detail = null };
            Save(receipt);
        }
        Save(receipt);
        return receipt;
    }

    public FileReceipt Undo(FileReceipt receipt) => Undo(receipt.Id);

    /// <summary>Every receipt in the journal, newest first.</summary>
    public IReadOnlyList<FileReceipt> Recover() => !Directory.Exists(journal) ? [] :
        [.. Directory.GetFiles(journal, "*.json").Select(LocalJson.Read<FileReceipt>).OfType<FileReceipt>()
            .OrderByDescending(receipt => receipt.Created)];

    /// <summary>The given files that exist, as full paths.</summary>
    public string[] Ready(IEnumerable<string> paths) =>
        [.. paths.Where(File.Exists).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Receipts that still hold rows that were planned and not run.</summary>
    public FileReceipt[] ReadyJobs() => [.. Recover().Where(receipt => receipt.Rows.Any(row => row.State == "Ready"))];

    /// <summary>Plans sorting each file into the category folder beside it, as the downloads
    /// sorter shows it.</summary>
    public static MoveRow[] PreviewCollect(string root, IEnumerable<string> paths) =>
        [.. new FileJobs(root).Preview(FileSuggestions.Sort([.. paths.Select(Path.GetFullPath)], "", null))];

    /// <summary>Runs the Ready rows and records them for undo.</summary>
    public Task<CollectResult> Collect(string root, IEnumerable<MoveRow> rows) => Task.Run(() =>
    {
        var receipt = Apply(rows);
        return new CollectResult(receipt,
            [.. receipt.Rows.Where(row => row.State == "Failed").Select(row => $"{row.Source}: {row.Detail}")]);
    });

    public Task<CollectResult> Collect(string root, IEnumerable<string> paths) => Collect(root, PreviewCollect(root, paths));

    /// <summary>Writes a note beside the first audiobook that lists each .m4b file as a track label.</summary>
    public MetadataNote CreateReeltimexMetadataNote(IEnumerable<string> paths)
    {
        string[] tracks = [.. paths.Where(path => Path.GetExtension(path).Equals(".m4b", StringComparison.OrdinalIgnoreCase))];
        if (tracks.Length == 0)
        {
            throw new InvalidOperationException("Choose at least one .m4b audiobook.");
        }
        string note = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(tracks[0]))!, "audiobook-note.txt");
        File.WriteAllLines(note, tracks.Select((path, index) => $"{index + 1:00} {Path.GetFileNameWithoutExtension(path)}"));
        return new MetadataNote(note, tracks.Length);
    }

    private void Save(FileReceipt receipt) =>
        LocalJson.Write(Path.Combine(journal, receipt.Id + ".json"), receipt, true);
}
