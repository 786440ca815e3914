using System.Text.Json;

namespace Toolbox.Core;

/// <summary>The JSON options that settings, packages and the file journal share.</summary>
public static class LocalJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static T? Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);

    /// <summary>
    /// With atomic set, the text goes to a temporary file that then replaces the target, so a
    /// failed write leaves the old file whole.
    /// </summary>
    public static void Write<T>(string path, T value, bool atomic = false)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var text = JsonSerializer.Serialize(value, Options);
        if (!atomic) { File.WriteAllText(path, text); return; }
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, true);
    }
}
