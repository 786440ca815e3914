using System.Security.Cryptography;
using System.Text;

namespace Toolbox.Core;

/// <summary>One saved clipboard text as Clip Vault lists it; Hash addresses it.</summary>
public sealed record ClipboardItem(string Text, bool Pinned, string Hash);

public static class ClipboardHistory
{
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Pinned entries first, each group in saved order; an empty query matches every entry and the
    /// match ignores case.
    /// </summary>
    public static IReadOnlyList<ClipboardItem> Search(IEnumerable<ClipboardItem> entries, string? query) =>
        entries.Where(entry => entry.Text.Contains(query?.Trim() ?? "", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(entry => entry.Pinned).ToList();
}
