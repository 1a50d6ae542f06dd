/*
 * Runs FileSystemService against a temporary folder to check listing order and filters, a missing
 * folder, drives, copy and move under each conflict action, permanent delete, rename and creation.
 * Each test instance owns a TempDir, deleted in Dispose, and its indexer builds paths inside it.
 */
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models;
using DalmeTia.Infrastructure.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalmeTia.Tests;

public sealed class FileSystemServiceTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FileSystemService _fs = new(NullLogger<FileSystemService>.Instance);

    public void Dispose() => _dir.Dispose();

    private static List<string> Names(IEnumerable<FileSystemItem> items) => items.Select(i => i.Name).ToList();

    [Fact]
    public async Task Listing_puts_folders_first_in_natural_order_and_filters_hidden_and_pattern()
    {
        // Natural order compares digit runs as numbers and letters without case, so d9 precedes
        // d10, a2 precedes a10 and B1 follows a10; folders come first and the dot file is hidden.
        _dir.File("a10.txt"); _dir.File("a2.txt"); _dir.File("B1.txt"); _dir.File(".hidden");
        _dir.Folder("z"); _dir.Folder("d10"); _dir.Folder("d9");

        var items = await _fs.EnumerateAsync(_dir.Path, new QueryOptions { FoldersFirst = true, TreatDotFilesAsHidden = true });
        Assert.Equal(["d9", "d10", "z", "a2.txt", "a10.txt", "B1.txt"], Names(items));
        Assert.True(items[0].IsFolder);
        Assert.Equal(".txt", items[3].Extension);
        Assert.Equal(_dir.Path, items[3].DirectoryPath);

        // IncludeHidden alone brings the dot file into the listing.
        var withHidden = await _fs.EnumerateAsync(_dir.Path, new QueryOptions { IncludeHidden = true });
        Assert.Contains(".hidden", Names(withHidden));

        // Descending order with pattern "a*" and no folder grouping reverses the natural order, so
        // a10 comes before a2.
        var descending = await _fs.EnumerateAsync(_dir.Path, new QueryOptions
        {
            SortDirection = SortDirection.Descending, FoldersFirst = false, SearchPattern = "a*",
        });
        Assert.Equal(["a10.txt", "a2.txt"], Names(descending));
    }

    [Fact]
    public async Task Listing_a_missing_folder_faults()
    {
        // The error surfaces from the awaited task as DirectoryNotFoundException.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => _fs.EnumerateAsync(_dir["missing"]));
    }

    [Fact]
    public async Task Drives_include_the_root_of_this_machine()
    {
        var drives = await _fs.GetDrivesAsync();
        // The root of the temp folder's volume must be among the drives and report ready.
        Assert.Contains(drives, d => d.Name == Path.GetPathRoot(_dir.Path) && d.IsReady);
    }

    [Fact]
    public async Task Copy_copies_trees_and_applies_the_conflict_action()
    {
        var src = _dir.File("src/tree/leaf.txt", "new");
        var file = _dir.File("src/note.txt", "new");
        _dir.File("dst/note.txt", "old");

        // Rename keeps the existing destination file and writes the copy as "note (1).txt";
        // ItemsAffected counts the 2 top-level sources, not the files inside the tree.
        var result = await _fs.CopyAsync([_dir["src/tree"], file], _dir["dst"], ConflictAction.Rename);
        Assert.True(result.Success);
        Assert.Equal(2, result.ItemsAffected);
        Assert.Equal("new", File.ReadAllText(_dir["dst/tree/leaf.txt"]));
        Assert.Equal("old", File.ReadAllText(_dir["dst/note.txt"]));
        Assert.Equal("new", File.ReadAllText(_dir["dst/note (1).txt"]));
        // Copying leaves the source in place.
        Assert.True(File.Exists(src));

        // Skip still reports success but leaves the destination file untouched.
        Assert.True((await _fs.CopyAsync([file], _dir["dst"], ConflictAction.Skip)).Success);
        Assert.Equal("old", File.ReadAllText(_dir["dst/note.txt"]));

        await _fs.CopyAsync([file], _dir["dst"], ConflictAction.Overwrite);
        Assert.Equal("new", File.ReadAllText(_dir["dst/note.txt"]));
    }

    [Fact]
    public async Task Move_moves_files_and_folders_and_skips_conflicts_on_request()
    {
        var file = _dir.File("a/one.txt", "1");
        var folder = _dir.File("a/sub/x.txt");
        var clash = _dir.File("a/two.txt", "mine");
        _dir.File("b/two.txt", "theirs");
        _dir.File("a/merge/kept.txt", "mine");
        _dir.File("b/merge/kept.txt", "theirs");

        // Sources are a file, a folder, a file clashing with b/two.txt and a folder whose file
        // clashes with b/merge/kept.txt; with Skip, 3 items count as affected, while both clashing
        // files keep their content on both sides.
        var result = await _fs.MoveAsync([file, Path.GetDirectoryName(folder)!, clash, _dir["a/merge"]], _dir["b"], ConflictAction.Skip);

        Assert.Equal(3, result.ItemsAffected);
        Assert.Equal("mine", File.ReadAllText(_dir["a/merge/kept.txt"]));
        Assert.True(File.Exists(_dir["b/one.txt"]));
        Assert.True(File.Exists(_dir["b/sub/x.txt"]));
        Assert.False(Directory.Exists(_dir["a/sub"]));
        Assert.Equal("mine", File.ReadAllText(clash));
        Assert.Equal("theirs", File.ReadAllText(_dir["b/two.txt"]));
    }

    [Fact]
    public async Task Permanent_delete_removes_files_and_folders()
    {
        var file = _dir.File("gone.txt");
        var folder = Path.GetDirectoryName(_dir.File("tree/inner.txt"))!;

        // A path that never existed still counts as completed, so all three are listed and the
        // result is a success.
        var result = await _fs.DeleteAsync([file, folder, _dir["never-there"]], DeleteMode.Permanent);

        Assert.True(result.Success);
        Assert.Equal(3, result.CompletedPaths!.Count);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public async Task Rename_renames_and_refuses_an_existing_name()
    {
        var file = _dir.File("old.txt", "x");
        _dir.File("taken.txt");

        // RenameAsync takes a bare new name in the same folder, and a taken name throws
        // IOException instead of returning a failed result.
        var result = await _fs.RenameAsync(file, "new.txt");
        Assert.True(result.Success);
        Assert.Equal("x", File.ReadAllText(_dir["new.txt"]));

        await Assert.ThrowsAsync<IOException>(() => _fs.RenameAsync(_dir["new.txt"], "taken.txt"));
    }

    [Fact]
    public async Task New_file_and_new_folder_are_created_once()
    {
        var file = await _fs.CreateFileAsync(_dir.Path, "empty.txt");
        Assert.True(file.Success);
        Assert.Equal(0, new FileInfo(_dir["empty.txt"]).Length);
        // Creating the same file or folder a second time returns an unsuccessful result instead of
        // throwing.
        Assert.False((await _fs.CreateFileAsync(_dir.Path, "empty.txt")).Success);

        var folder = await _fs.CreateFolderAsync(_dir.Path, "made");
        Assert.True(folder.Success);
        Assert.True(_fs.IsFolder(_dir["made"]));
        Assert.False((await _fs.CreateFolderAsync(_dir.Path, "made")).Success);
    }
}
