using System.Security.Cryptography;
using System.Text;

namespace Toolbox.Core;

public sealed record SnapshotEntry(long Size, string Sha256);

/// <summary>A change between a baseline and the folder now. Kind is Added, Removed or Modified;
/// Path is relative, with forward slashes.</summary>
public sealed record FileChange(string Kind, string Path, string? Before, string? After);

public sealed record FolderComparison(IReadOnlyList<FileChange> Changes)
{
    public string Summary => Changes.Count == 0 ? "No changes" :
        string.Join(" · ", new[] { "Added", "Removed", "Modified" }.Select(kind => $"{Changes.Count(change => change.Kind == kind)} {kind.ToLowerInvariant()}"));

    /// <summary>The changes with their hashes; folders are named relative to the snapshot root.</summary>
    public string Report()
    {
        var text = new StringBuilder("Folder comparison\n").AppendLine(Summary).AppendLine().AppendLine("Change\tBefore SHA-256\tAfter SHA-256");
        foreach (var change in Changes)
        {
            text.AppendLine($"{change.Kind} · {change.Path}\t{change.Before ?? "-"}\t{change.After ?? "-"}");
        }
        return text.ToString();
    }
}

/// <summary>Hashes every file under a folder (up to 10,000 files and 4 GiB, symbolic links
/// skipped) so that a later comparison can say what was added, removed or modified.</summary>
public sealed record FolderSnapshot(DateTimeOffset Created, Dictionary<string, SnapshotEntry> Entries)
{
    public const int MaximumFiles = 10_000;
    public const long MaximumBytes = 4L << 30;

    public static FolderSnapshot Load(string path) =>
        LocalJson.Read<FolderSnapshot>(path) is { Entries: not null } snapshot ? snapshot
            : throw new InvalidDataException("This file is not a folder snapshot.");

    public static async Task<FolderSnapshot> TakeAsync(string folder, CancellationToken token)
    {
        var entries = new Dictionary<string, SnapshotEntry>(StringComparer.Ordinal);
        long total = 0;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            token.ThrowIfCancellationRequested();
            total += file.Length;
            if (entries.Count == MaximumFiles || total > MaximumBytes)
            {
                throw new InvalidDataException("Choose a folder with at most 10,000 files and 4 GiB.");
            }
            await using var stream = file.OpenRead();
            entries[Path.GetRelativePath(folder, file.FullName).Replace('\\', '/')] =
                new(file.Length, Convert.ToHexString(await SHA256.HashDataAsync(stream, token)));
        }
        return new(DateTimeOffset.Now, entries);
    }

    /// <summary>Writes the folder's snapshot to path and returns how many files it holds.</summary>
    public static async Task<int> SaveAsync(string folder, string path, CancellationToken token)
    {
        var snapshot = await TakeAsync(folder, token);
        LocalJson.Write(path, snapshot, true);
        return snapshot.Entries.Count;
    }

    public static async Task<FolderComparison> CompareAsync(string folder, string baselinePath, CancellationToken token)
    {
        var before = Load(baselinePath).Entries;
        var after = (await TakeAsync(folder, token)).Entries;
        return new([.. before.Keys.Union(after.Keys)
            .Select(path => (path, a: before.GetValueOrDefault(path), b: after.GetValueOrDefault(path)))
            .Where(item => item.a?.Sha256 != item.b?.Sha256)
            .Select(item => new FileChange(item.a is null ? "Added" : item.b is null ? "Removed" : "Modified", item.path, item.a?.Sha256, item.b?.Sha256))
            .OrderBy(change => change.Kind, StringComparer.Ordinal).ThenBy(change => change.Path, StringComparer.Ordinal)]);
    }
}
