/*
 * Exercises file renaming, sorting, recipes and rename presets against real files. Each test gets
 * its own temporary folder, and receipts are checked through Recover and Undo.
 */
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class FileJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fresh folder.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("toolbox-files").FullName;

    /// <summary>
    /// A recursive delete removes everything the test wrote under the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(root, true);

    string Write(string name, string text)
    {
        var path = Path.Combine(root, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void RenameIsRecordedAndUndoneWithoutTouchingAnExistingFile()
    {
        string intro = Write("intro.txt", "Opening."), outro = Write("outro.txt", "Closing.");
        // This file takes intro's prefixed name in advance, so intro's row must come out Blocked
        // while outro's is Ready.
        Write("review-intro.txt", "Existing copy.");
        var jobs = new FileJobs(root);
        var plan = jobs.Plan([intro, outro], "Prefix", "review-", "");
        Assert.Equal(["Blocked", "Ready"], plan.Select(row => row.State));

        // Only the Ready row is renamed, and the receipt is the one job Recover then finds.
        var receipt = jobs.Apply(plan);
        Assert.True(File.Exists(Path.Combine(root, "review-outro.txt")));
        Assert.Equal(receipt.Id, Assert.Single(jobs.Recover()).Id);

        // Undo must put outro back and leave the pre-existing review-intro.txt untouched. The
        // restored row is then recorded as Restored.
        jobs.Undo(receipt);
        Assert.Equal("Closing.", File.ReadAllText(outro));
        Assert.Equal("Existing copy.", File.ReadAllText(Path.Combine(root, "review-intro.txt")));
        Assert.Equal("Restored", jobs.Recover()[0].Rows[1].State);
    }

    [Fact]
    public void PreviewBlocksSharedDestinationsAndUndoKeepsATakenPath()
    {
        string a = Write("a.txt", "A"), b = Write("b.txt", "B");
        var jobs = new FileJobs(root);
        // Both rows aim at c.txt, so Preview flags the second one with a detail message.
        var rows = jobs.Preview([new(a, Path.Combine(root, "c.txt"), "Ready"), new(b, Path.Combine(root, "c.txt"), "Ready")]);
        Assert.Equal("Another row has the same destination.", rows[1].Detail);

        var receipt = jobs.Apply(rows);
        // A new a.txt now occupies the original path, so undo cannot move that row back. Its state
        // stays Moved and the new content survives.
        Write("a.txt", "New A");
        Assert.Equal("Moved", jobs.Undo(receipt.Id).Rows[0].State);
        Assert.Equal("New A", File.ReadAllText(a));
        // An unknown receipt id throws instead of being ignored.
        Assert.Throws<FileNotFoundException>(() => jobs.Undo("missing"));
    }

    [Fact]
    public void RenamePatternsAndRecipeOrder()
    {
        string clip = Write("clip.PNG", "");
        var jobs = new FileJobs(root);
        // The extension keeps its original case. Sequence numbering starts at 001, and a
        // replacement containing a slash blocks the row.
        Assert.Equal("clip-final.PNG", Path.GetFileName(jobs.Plan([clip], "Suffix", "-final", "").Single().Destination));
        Assert.Equal("shot-001.PNG", Path.GetFileName(jobs.Plan([clip], "Sequence", "shot", "").Single().Destination));
        Assert.Equal("Blocked", jobs.Plan([clip], "Replace", "clip", "a/b").Single().State);

        var sortFirst = FileRecipes.Preview(root, [clip], new SavedRecipe(false, "Prefix", "new-", "").Steps, default).Move.Single();
        // This recipe sends the file into an Images subfolder under its prefixed name.
        Assert.Equal(Path.Combine(root, "Images", "new-clip.PNG"), sortFirst.Destination);
        // PreviewMissing reports something while the Images folder is absent and returns null once
        // it exists.
        Assert.NotNull(FileRecipes.PreviewMissing([clip], new SavedRecipe(false, "Prefix", "", "").Sort));
        Directory.CreateDirectory(Path.Combine(root, "Images"));
        Assert.Null(FileRecipes.PreviewMissing([clip], FileSuggestions.Categories));
    }

    [Fact]
    public async Task DownloadsAreSortedAndARenameFirstRecipeRenamesEachFileOnce()
    {
        string photo = Write("photo.jpg", "P");
        var jobs = new FileJobs(root);
        // Collect moves photo.jpg into Images and records no failures.
        var sorted = await jobs.Collect(root, FileJobs.PreviewCollect(root, [photo]));
        Assert.Empty(sorted.Failures);
        Assert.True(File.Exists(Path.Combine(root, "Images", "photo.jpg")));

        // As the window calls it with "Run rename before sort": the chosen files, and them again
        // as the files named for renaming, with no ticked rows.
        string[] paths = [Write("a.txt", "A"), Write("b.png", "B")];
        var recipe = new SavedRecipe([], true, "x-", "Prefix", "");
        var plan = FileRecipes.Preview(root, paths, recipe.Steps, default);
        Assert.Equal([Path.Combine(root, "Documents", "x-a.txt"), Path.Combine(root, "Images", "x-b.png")], plan.Move.Select(row => row.Destination));
        Assert.All(plan.Move, row => Assert.Equal("Ready", row.State));
        // DryRun shows the rename at the original folder before sorting, while Move holds the
        // final sorted, renamed destination.
        Assert.Equal(Path.Combine(root, "x-a.txt"), plan.DryRun[0].Destination);
        // The chosen paths are passed twice with no ticked rows, yet each file is renamed only
        // once.
        var receipt = await new FileRecipes(root).ApplyAsync(paths, paths, [], recipe.Steps, new Progress<ProgressUpdate>(), default);
        Assert.Equal("B", File.ReadAllText(Path.Combine(root, "Images", "x-b.png")));
        // Two receipts: one from the Collect above and one from this recipe.
        Assert.Equal(2, jobs.Recover().Count);

        jobs.Undo(receipt);
        Assert.Equal("A", File.ReadAllText(paths[0]));
        Assert.False(File.Exists(Path.Combine(root, "Documents", "x-a.txt")));
    }

    [Fact]
    public void PresetsReplaceByNameAndRefuseABlankName()
    {
        var presets = new RenamePresets(root);
        // " Final " and "final" count as the same preset, so the second save replaces the first.
        // Reloading from disk leaves a single entry with -v2.
        presets.Save(" Final ", new RenameRecipe("Suffix", "-v1", ""));
        var saved = presets.Save("final", new RenameRecipe("Suffix", "-v2", ""));
        Assert.Equal("-v2", Assert.Single(new RenamePresets(root).Reload()).Value);
        // A name that is only whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => presets.Save("  ", new RenameRecipe("Prefix", "x", "")));
        presets.Delete(saved.Name);
        Assert.Empty(presets.Recipes);
    }
}
