/*
 * Runs the sidebar, task bar, batch rename and search view models against real services inside the
 * harness, feeding dialog answers through a queue, then checks that the settings store persists,
 * rejects and clears what it should. Persistence is checked by building a fresh BookmarkService or
 * StorageManager over the same file, so assertions read what reached disk rather than the live
 * instance's memory.
 */
using DalmeTia.App.Services.Storage;
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models.Search;
using DalmeTia.Infrastructure.Services;

namespace DalmeTia.App.Tests;

/// <summary>The jobs of the sidebar, the task bar, the search and batch windows, and the settings store.</summary>
public sealed class WindowJobTests : IDisposable
{
    private readonly AppHarness _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task Sidebar_favourites_and_task_bar_tasks_are_kept_by_the_bookmark_service()
    {
        var sidebar = _app.Get<SidebarViewModel>();
        var taskBar = _app.Get<TaskBarViewModel>();
        // Both view models report navigation into one list, so its order shows which action
        // navigated where.
        var navigated = new List<string>();
        sidebar.NavigationRequested += navigated.Add;
        taskBar.NavigationRequested += navigated.Add;
        var work = _app.Folder("work");

        // Each dialog answer is queued before the command that asks for it; the group must be
        // found under the trimmed name.
        _app.Dialogs.Answers.Enqueue(" 项目 ");
        await sidebar.AddGroupCommand.ExecuteAsync(null);
        var group = sidebar.Groups.Single(g => g.Name == "项目");
        _app.Dialogs.Answers.Enqueue(work);
        await sidebar.AddItemCommand.ExecuteAsync(group);
        // Opening the favourite raises NavigationRequested with its folder, the first recorded
        // entry.
        sidebar.OpenItemCommand.Execute(group.Items.Single().Item);

        _app.Dialogs.Answers.Enqueue(_app.Browse);
        // A new task takes its folder from the dialog, becomes the active task and navigates
        // there.
        await taskBar.NewTaskCommand.ExecuteAsync(null);
        Assert.Equal(_app.Browse, taskBar.ActiveTask!.FullPath);
        Assert.Equal([work, _app.Browse], navigated);
        _app.Dialogs.Answers.Enqueue(work);
        await taskBar.NewTaskCommand.ExecuteAsync(null);
        // Closing the active work task makes the remaining Browse task active again and navigates
        // to it, so the list gains work and then Browse.
        await taskBar.CloseCommand.ExecuteAsync(taskBar.ActiveTask);
        Assert.Equal([work, _app.Browse, work, _app.Browse], navigated);

        // No save is called here, so a separate instance over the same file only sees what the
        // commands wrote themselves.
        var reloaded = new BookmarkService(Path.Combine(_app.Root, "config", "bookmarks.json"));
        await reloaded.LoadAsync();
        // The favourite's display name is the last segment of its folder path.
        Assert.Equal("work", reloaded.Items.Single().DisplayName);
        Assert.Equal(_app.Browse, reloaded.Tasks.Single().FullPath);

        // Closing the last task leaves none active, and removing the favourite empties both lists
        // on disk.
        await taskBar.CloseCommand.ExecuteAsync(taskBar.Tasks.Single());
        await sidebar.RemoveItemCommand.ExecuteAsync(group.Items.Single());
        reloaded = new BookmarkService(Path.Combine(_app.Root, "config", "bookmarks.json"));
        await reloaded.LoadAsync();
        Assert.Empty(reloaded.Tasks);
        Assert.Empty(reloaded.Items);
        Assert.Null(taskBar.ActiveTask);
    }

    [Fact]
    public async Task Batch_rename_previews_applies_and_undoes_through_the_view_model()
    {
        _app.File("one.txt", "1");
        _app.File("two.txt", "2");
        var items = await _app.Get<IFileSystemService>().EnumerateAsync(_app.Browse);
        var batch = _app.Get<BatchViewModel>();

        batch.LoadTargets(items);
        batch.SelectedRuleKind = BatchRuleKind.Insert;
        // The draft rule exists before it is added, and its edits already feed the plan preview.
        batch.EnsureDraftRule();
        batch.DraftRule!.InsertText = "new-";
        batch.DraftRule.InsertPosition = RuleInsertPosition.Prefix;
        Assert.Equal(["new-one.txt", "new-two.txt"], batch.PlanItems.Select(p => p.NewName));

        // AddRule commits the draft; ApplyRename then renames both files and makes undo available.
        batch.AddRuleCommand.Execute(null);
        await batch.ApplyRenameCommand.ExecuteAsync(null);
        Assert.Equal(2, batch.SuccessCount);
        Assert.True(File.Exists(Path.Combine(_app.Browse, "new-one.txt")));
        Assert.True(batch.CanUndo);

        // Undo restores the original names with their contents and leaves no renamed file behind.
        await batch.UndoCommand.ExecuteAsync(null);
        Assert.Equal("2", File.ReadAllText(Path.Combine(_app.Browse, "two.txt")));
        Assert.False(File.Exists(Path.Combine(_app.Browse, "new-two.txt")));
        batch.Dispose();
    }

    [Fact]
    public async Task Search_finds_names_in_a_folder_with_Everything_unavailable()
    {
        // The match lies in a subfolder and differs in case from the query, so the search must
        // recurse and ignore case.
        _app.File("deep/Report-2024.txt");
        _app.File("notes.txt");
        var search = _app.Get<SearchViewModel>();

        search.SearchText = "report";
        search.ScopeKind = SearchScopeKind.CustomFolder;
        search.CustomFolderPath = _app.Browse;
        await search.RunSearchCommand.ExecuteAsync(null);

        Assert.Equal(["Report-2024.txt"], search.Results.Select(r => r.Item.Name));
        // The status text is expected to carry the marker shown.
        Assert.Contains("实时检索", search.StatusText);
        search.Dispose();
    }

    [Fact]
    public void Settings_are_saved_and_read_back_by_a_new_store()
    {
        var file = Path.Combine(_app.Root, "config", "store.json");
        var store = new StorageManager(file);
        var cacheChanged = 0;
        // The counter shows that only the cache directory change raises CacheChanged, exactly
        // once.
        store.CacheChanged += () => cacheChanged++;

        store.SaveViewPreferences(Enums.FileViewMode.Thumbnails, FileSortField.Size, SortDirection.Descending,
            false, true, false, false, true, true);
        store.SaveAppearancePreferences(15, 5, false, "dd/MM/yyyy", "HH:mm:ss");
        store.SetConfirmBeforeDelete(false);
        store.SetCacheDirectory(Path.Combine(_app.Root, "cache"));

        // A second store over the same file reads every value back, so each setter wrote it at
        // once.
        var again = new StorageManager(file);
        Assert.Equal(Enums.FileViewMode.Thumbnails, again.DefaultViewMode);
        Assert.Equal(FileSortField.Size, again.DefaultSortField);
        Assert.True(again.ViewIncludeHidden);
        Assert.Equal(15, again.ItemFontSize);
        Assert.Equal("dd/MM/yyyy", again.DateFormat);
        Assert.False(again.ConfirmBeforeDelete);
        // ThumbnailDirectory is the "thumbnails" folder under the chosen cache directory.
        Assert.Equal(Path.Combine(_app.Root, "cache", "thumbnails"), again.ThumbnailDirectory);
        Assert.Equal(1, cacheChanged);

        // ResetToDefaults restores delete confirmation but leaves the cache directory as set.
        again.ResetToDefaults();
        Assert.True(again.ConfirmBeforeDelete);
        Assert.Equal(Path.Combine(_app.Root, "cache"), again.CacheDirectory);
    }

    [Fact]
    public void A_rejected_cache_directory_throws_and_null_means_the_default()
    {
        var store = new StorageManager(Path.Combine(_app.Root, "config", "store.json"));

        // A relative path and a volume root are refused with InvalidOperationException, and
        // IsSafeLocation also refuses the application's own folder and gives a reason.
        Assert.Throws<InvalidOperationException>(() => store.SetCacheDirectory("relative/cache"));
        Assert.Throws<InvalidOperationException>(() => store.SetCacheDirectory(Path.GetPathRoot(_app.Root)!));
        Assert.False(store.IsSafeLocation(AppContext.BaseDirectory, out var reason));
        Assert.NotEmpty(reason);

        store.SetCacheDirectory(Path.Combine(_app.Root, "cache"));
        // Null returns the cache directory to AppPaths.DefaultCacheDirectory.
        store.SetCacheDirectory(null);
        Assert.Equal(Services.AppPaths.DefaultCacheDirectory, store.CacheDirectory);
    }

    [Fact]
    public void Clearing_the_cache_deletes_only_the_apps_own_files()
    {
        var store = new StorageManager(Path.Combine(_app.Root, "config", "store.json"));
        var cache = Path.Combine(_app.Root, "cache");
        store.SetCacheDirectory(cache);
        // Writes a one-character file under the cache, creating its folders, and returns its path.
        string Put(string relative)
        {
            var path = Path.Combine(cache, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
            return path;
        }

        // Each owned file matches the app's own naming in its subfolder: a 32-hex-digit thumbnail
        // name, the folder-size file and a copy-engine file with the app's prefix.
        var owned = new[]
        {
            Put("thumbnails/0123456789ABCDEF0123456789ABCDEF.png"),
            Put("folder-size/folder-sizes.json"),
            Put("copy-engine/dalmetia-teracopy-20261215-1.txt"),
        };
        // Foreign files sit in the same subfolders under other names, plus one at the cache root;
        // ClearCache must keep them all.
        var foreign = new[] { Put("thumbnails/holiday.png"), Put("folder-size/notes.json"), Put("copy-engine/list.txt"), Put("mine.txt") };

        store.ClearCache();
        Assert.All(owned, path => Assert.False(File.Exists(path)));
        Assert.All(foreign, path => Assert.True(File.Exists(path)));
    }
}
