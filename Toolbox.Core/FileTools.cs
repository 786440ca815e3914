using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public enum RecipeOperation { Sort, Rename }

/// <summary>One step of a drop recipe; a rename step carries its pattern.</summary>
public sealed record RecipeStep(RecipeOperation Operation, string Pattern = "", string Value = "", string Replacement = "");

public sealed record RenameRecipe(string Pattern, string Value, string Replacement);

public sealed record RenamePreset(string Name, string Pattern, string Value, string Replacement);

public sealed record ProgressUpdate(int Done, int Total, string Message);

public sealed record RecipePreview(MoveRow[] Move, MoveRow[] DryRun);

/// <summary>A drop recipe: sort the files into category folders and rename them, in either order.</summary>
public sealed record SavedRecipe(string[] Files, bool RenameFirst, string Value, string Pattern, string Replacement)
{
    [JsonConstructor]
    public SavedRecipe(bool renameFirst, string pattern, string value, string replacement)
        : this([], renameFirst, value, pattern, replacement) { }

    /// <summary>The category folders that the sort step files into.</summary>
    [JsonIgnore]
    public string[] Sort => FileSuggestions.Categories;

    [JsonIgnore]
    public RecipeStep[] Steps
    {
        get
        {
            var rename = new RecipeStep(RecipeOperation.Rename, Pattern, Value, Replacement);
            var sort = new RecipeStep(RecipeOperation.Sort);
            return RenameFirst ? [rename, sort] : [sort, rename];
        }
    }
}

public static class FileSuggestions
{
    public static readonly string[] Categories = ["Images", "Documents", "Archives", "Video", "Audio", "Installers", "Other"];

    private static readonly Dictionary<string, string> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "Images", [".jpg"] = "Images", [".jpeg"] = "Images", [".gif"] = "Images", [".bmp"] = "Images", [".webp"] = "Images",
        [".pdf"] = "Documents", [".txt"] = "Documents", [".md"] = "Documents", [".doc"] = "Documents", [".docx"] = "Documents",
        [".xlsx"] = "Documents", [".csv"] = "Documents", [".pptx"] = "Documents",
        [".zip"] = "Archives", [".7z"] = "Archives", [".rar"] = "Archives", [".tar"] = "Archives", [".gz"] = "Archives",
        [".mp4"] = "Video", [".mov"] = "Video", [".mkv"] = "Video", [".avi"] = "Video",
        [".mp3"] = "Audio", [".wav"] = "Audio", [".flac"] = "Audio", [".m4a"] = "Audio", [".m4b"] = "Audio",
        [".exe"] = "Installers", [".msi"] = "Installers", [".msix"] = "Installers"
    };

    public static string Category(string path) => Kinds.GetValueOrDefault(Path.GetExtension(path), "Other");

    /// <summary>Proposes the new name of each file; a name that cannot be made is Blocked.</summary>
    public static IEnumerable<MoveRow> Rename(string[] paths, string pattern, string value, string replacement) =>
        paths.Select((path, index) =>
        {
            string name = Path.GetFileName(path), stem = Path.GetFileNameWithoutExtension(path), extension = Path.GetExtension(path);
            string renamed = pattern switch
            {
                "Prefix" => value + name,
                "Suffix" => stem + value + extension,
                "Replace" => value.Length == 0 ? name : name.Replace(value, replacement, StringComparison.Ordinal),
                "Sequence" => $"{(value.Length == 0 ? stem : value)}-{index + 1:000}{extension}",
                "Date" => $"{File.GetLastWriteTime(path):yyyy-MM-dd}{(value.Length == 0 ? " " : value)}{name}",
                _ => throw new ArgumentException($"Unknown rename pattern “{pattern}”.", nameof(pattern))
            };
            string destination = Path.Combine(Path.GetDirectoryName(path) ?? "", renamed);
            return renamed.Trim().Length == 0 || renamed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                ? new MoveRow(path, destination, "Blocked", "The new name is not a valid file name.")
                : new MoveRow(path, destination, "Ready");
        });

    /// <summary>Files each path into a category folder under root, or beside the file when root is
    /// empty. A suggested category by position wins over the extension.</summary>
    public static IEnumerable<MoveRow> Sort(string[] paths, string root, IReadOnlyDictionary<int, string>? suggestions) =>
        paths.Select((path, index) =>
        {
            string category = suggestions?.GetValueOrDefault(index) ?? Category(path);
            string folder = root.Length == 0 ? Path.GetDirectoryName(path) ?? "" : root;
            return new MoveRow(path, Path.Combine(folder, category, Path.GetFileName(path)), "Ready");
        });

    /// <summary>Runs the recipe's steps in order, each from where the previous one left the file.</summary>
    public static IEnumerable<MoveRow> Recipe(string[] paths, SavedRecipe recipe) =>
        FileRecipes.Chain(paths, recipe.Steps);
}

/// <summary>Runs drop recipes through the file journal so they can be undone.</summary>
public sealed class FileRecipes(string dataRoot)
{
    internal static MoveRow[] Chain(string[] paths, IEnumerable<RecipeStep> steps)
    {
        var rows = paths.Select(path => new MoveRow(path, path, "Ready")).ToArray();
        foreach (var step in steps)
        {
            string[] current = [.. rows.Select(row => row.Destination)];
            var next = (step.Operation == RecipeOperation.Sort
                ? FileSuggestions.Sort(current, "", null)
                : FileSuggestions.Rename(current, step.Pattern, step.Value, step.Replacement)).ToArray();
            rows = [.. rows.Select((row, i) => row with
            {
                Destination = next[i].Destination,
                State = row.State == "Ready" ? next[i].State : row.State,
                Detail = row.Detail ?? next[i].Detail
            })];
        }
        return rows;
    }

    /// <summary>The sort folders that do not exist yet beside the files, as a recipe whose Files
    /// list them; null when none is missing.</summary>
    public static SavedRecipe? PreviewMissing(IEnumerable<string> paths, string[] sort)
    {
        string[] missing = [.. paths.Select(path => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,
                FileSuggestions.Category(path)))
            .Where(folder => sort.Contains(Path.GetFileName(folder)) && !Directory.Exists(folder))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
        return missing.Length == 0 ? null : new SavedRecipe(missing, false, "", "Prefix", "");
    }

    /// <summary>The whole plan checked against the disk, and each step's rows as a dry run.</summary>
    public static RecipePreview Preview(string dataRoot, string[] paths, RecipeStep[] steps, CancellationToken token)
    {
        var dryRun = new List<MoveRow>();
        string[] current = paths;
        foreach (var step in steps)
        {
            token.ThrowIfCancellationRequested();
            var rows = Chain(current, [step]);
            dryRun.AddRange(rows);
            current = [.. rows.Select(row => row.Destination)];
        }
        return new RecipePreview([.. new FileJobs(dataRoot).Preview(Chain(paths, steps))], [.. dryRun]);
    }

    /// <summary>Where each top-level file of the folder would be sorted to.</summary>
    public static MoveRow[] InventoryDryRun(string folder, CancellationToken token) =>
        [.. FileSuggestions.Sort([.. Directory.EnumerateFiles(folder).Order(StringComparer.OrdinalIgnoreCase)
            .TakeWhile(_ => !token.IsCancellationRequested)], "", null)];

    /// <summary>Applies the recipe to the selected rows and to the paths named for renaming.</summary>
    public Task<FileReceipt> ApplyAsync(string[] paths, string[] rename, IEnumerable<MoveRow> selected,
        RecipeStep[] steps, IProgress<ProgressUpdate> progress, CancellationToken token)
    {
        var chosen = selected.Select(row => Path.GetFullPath(row.Source)).Concat(rename.Select(Path.GetFullPath))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var plan = Preview(dataRoot, paths, steps, token).Move
            .Where(row => chosen.Count == 0 || chosen.Contains(Path.GetFullPath(row.Source))).ToArray();
        progress.Report(new ProgressUpdate(0, plan.Length, "Applying the recipe…"));
        var receipt = new FileJobs(dataRoot).Apply(plan, token);
        progress.Report(new ProgressUpdate(plan.Length, plan.Length, "The recipe is applied."));
        return Task.FromResult(receipt);
    }
}

/// <summary>Named rename presets, stored as one JSON file under the data folder.</summary>
public sealed class RenamePresets(string dataRoot)
{
    private readonly string path = Path.Combine(dataRoot, "rename-presets.json");

    public IReadOnlyList<RenamePreset> Recipes { get; private set; } = [];

    public IReadOnlyList<RenamePreset> Reload() =>
        Recipes = File.Exists(path) ? LocalJson.Read<RenamePreset[]>(path) ?? [] : [];

    public IReadOnlyList<RenamePreset> List() => Reload();

    /// <summary>Saves under the trimmed name, replacing a preset of the same name.</summary>
    public RenamePreset Save(string name, RenameRecipe recipe)
    {
        name = name.Trim();
        if (name.Length == 0)
        {
            throw new ArgumentException("Name the preset first.", nameof(name));
        }
        var preset = new RenamePreset(name, recipe.Pattern, recipe.Value, recipe.Replacement);
        Write([.. Reload().Where(item => !item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)), preset]);
        return preset;
    }

    public void Delete(string name) => Write([.. Reload().Where(item => item.Name != name)]);

    private void Write(RenamePreset[] presets)
    {
        LocalJson.Write(path, presets.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToArray(), true);
        Reload();
    }
}

/// <summary>Reads the file lists that the file tools keep in their selection box.</summary>
public static class ModuleStore
{
    public static string[] ParseFiles(string text) =>
        [.. text.Split('\n').Select(line => line.Trim().Trim('"')).Where(line => line.Length > 0)];

    /// <summary>The given paths, or those in the text when none are given, as distinct full paths.</summary>
    public static string[] StoredFiles(string text, string[] paths) =>
        [.. (paths.Length > 0 ? paths : ParseFiles(text)).Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)];
}

public static class ToolCatalog
{
    /// <summary>The tool that runs a saved batch of ready files.</summary>
    public const string BatchJobRunner = "drop-recipes";
}

public sealed class DownloadSorter(string dataRoot)
{
    /// <summary>Leftovers of unfinished downloads.</summary>
    public static readonly Regex RemovableSuffix = new(@"\.(crdownload|part|partial|download|tmp)$", RegexOptions.IgnoreCase);

    /// <summary>Asks the configured model for a category per file name, then plans the sort.</summary>
    public async Task<MoveRow[]> ClassifyWithModelAsync(string[] paths, CancellationToken token = default)
    {
        var settings = ModelSettings.Load(dataRoot) ?? throw new InvalidOperationException("Set up a local model first.");
        string names = string.Join('\n', paths.Select((path, index) => $"{index}: {Path.GetFileName(path)}"));
        string answer = await settings.ModelClient(token).CompleteAsync(
            $"Suggest categories only from {string.Join(", ", FileSuggestions.Categories)}. " +
            "Return {\"categories\":[{\"index\":0,\"category\":\"Documents\"}]}.", names, token);
        return [.. new FileJobs(dataRoot).Preview(FileSuggestions.Sort(paths, "", ModelResults.ParseCategories(answer, paths.Length)))];
    }
}

public static class FilesAndEvents
{
    /// <summary>Files beside the rows' sources whose names match the pattern and, by kind, start
    /// ("prefix") or end ("suffix") with the value before that match.</summary>
    public static string[] RemoveKind(Regex pattern, IEnumerable<MoveRow> rows, string[] kinds, string value) =>
        [.. rows.Select(row => Path.GetDirectoryName(Path.GetFullPath(row.Source))!).Distinct()
            .Where(Directory.Exists)
            .SelectMany(Directory.EnumerateFiles)
            .Where(file => pattern.IsMatch(Path.GetFileName(file)))
            .Where(file =>
            {
                string stem = pattern.Replace(Path.GetFileName(file), "");
                return kinds.All(kind => kind switch
                {
                    "prefix" => stem.StartsWith(value, StringComparison.OrdinalIgnoreCase),
                    "suffix" => Path.GetFileNameWithoutExtension(stem).EndsWith(value, StringComparison.OrdinalIgnoreCase),
                    _ => true
                });
            })];
}
