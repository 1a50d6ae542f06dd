/*
 * Keeps favorite groups, their items and access tasks in three in-memory lists backed by one
 * indented JSON file. LoadAsync reads the file once under a semaphore and then makes sure a drive
 * group exists. The Add, Rename and Remove methods change only the lists, and nothing reaches disk
 * until SaveAsync writes all three lists back together. The read-only properties expose the live
 * lists, so callers see edits immediately.
 */
using System.Text.Json;
using DalmeTia.Core.Abstractions;
using DalmeTia.Core.Models;

namespace DalmeTia.Infrastructure.Services;

public sealed class BookmarkService : IBookmarkService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _filePath;
    private readonly List<FavoriteGroup> _groups = [];
    private readonly List<FavoriteItem> _items = [];
    private readonly List<AccessTask> _tasks = [];
    /// <summary>
    /// Lets only one LoadAsync run at a time, so concurrent first calls cannot fill the lists
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    /// <summary>
    /// Set only after a load completes, so later LoadAsync calls return without rereading the file.
    /// </summary>
    private bool _loaded;

    public BookmarkService(string filePath)
    {
        _filePath = filePath;
    }

    public IReadOnlyList<FavoriteGroup> Groups => _groups;

    public IReadOnlyList<FavoriteItem> Items => _items;

    public IReadOnlyList<AccessTask> Tasks => _tasks;

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        await _loadLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_loaded)
            {
                return;
            }

            // A missing file is not an error: the lists stay as they are and only the drive group
            // is added.
            if (File.Exists(_filePath))
            {
                await using var stream = File.OpenRead(_filePath);
                var data = await JsonSerializer.DeserializeAsync<BookmarkData>(stream, JsonOptions, cancellationToken)
                    .ConfigureAwait(false);
                // Each list is cleared before refilling, so entries added before loading are
                // replaced by the file's contents.
                if (data is not null)
                {
                    _groups.Clear();
                    _groups.AddRange(data.Groups);
                    _items.Clear();
                    _items.AddRange(data.Items);
                    _tasks.Clear();
                    _tasks.AddRange(data.Tasks);
                }
            }

            // Runs even when the file is missing or deserializes to null, so Groups holds a drive
            // group after every completed load.
            EnsureDriveGroup();
            _loaded = true;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // Creates the parent folder first because File.Create needs it; a bare file name has no
        // directory and skips this step.
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates any existing file, so each save rewrites the whole state.
        var data = new BookmarkData { Groups = _groups, Items = _items, Tasks = _tasks };
        await using var stream = File.Create(_filePath);
        await JsonSerializer.SerializeAsync(stream, data, JsonOptions, cancellationToken).ConfigureAwait(false);
    }

    private void EnsureDriveGroup()
    {
        // Inserted at index 0 with SortOrder 0 so the drive group leads the list.
        if (!_groups.Any(group => group.IsDriveGroup))
        {
            _groups.Insert(0, new FavoriteGroup { Name = "此电脑", IsDriveGroup = true, SortOrder = 0 });
        }
    }

    /// <summary>添加分组。</summary>
    public FavoriteGroup AddGroup(string name)
    {
        // SortOrder is the count before adding: with groups at 0 and 1, the new one gets 2.
        var group = new FavoriteGroup { Name = name, SortOrder = _groups.Count };
        _groups.Add(group);
        return group;
    }

    /// <summary>重命名分组。</summary>
    public void RenameGroup(Guid groupId, string name)
    {
        var group = _groups.FirstOrDefault(g => g.Id == groupId);
        if (group is not null)
        {
            group.Name = name;
        }
    }

    /// <summary>删除分组（磁盘分组不可删除）。</summary>
    public void RemoveGroup(Guid groupId)
    {
        var group = _groups.FirstOrDefault(g => g.Id == groupId);
        // The drive group cannot be removed, and an unknown id is ignored.
        if (group is null || group.IsDriveGroup)
        {
            return;
        }

        _groups.Remove(group);
        // Items that belong to the removed group are dropped with it.
        _items.RemoveAll(item => item.GroupId == groupId);
    }

    /// <summary>在分组下添加快捷方式。</summary>
    public FavoriteItem AddItem(Guid groupId, string fullPath, string? alias = null)
    {
        // SortOrder counts only the items already in the same group, so numbering starts at 0 in
        // each group; groupId is not checked against Groups.
        var item = new FavoriteItem { GroupId = groupId, FullPath = fullPath, Alias = alias, SortOrder = _items.Count(i => i.GroupId == groupId) };
        _items.Add(item);
        return item;
    }

    /// <summary>删除分组下的快捷方式。</summary>
    public void RemoveItem(Guid itemId)
    {
        _items.RemoveAll(item => item.Id == itemId);
    }

    /// <summary>添加访问任务。</summary>
    public AccessTask AddTask(string fullPath, string? alias = null)
    {
        var task = new AccessTask { FullPath = fullPath, Alias = alias, SortOrder = _tasks.Count };
        _tasks.Add(task);
        return task;
    }

    /// <summary>删除访问任务。</summary>
    public void RemoveTask(Guid taskId)
    {
        _tasks.RemoveAll(task => task.Id == taskId);
    }

    /// <summary>书签持久化数据结构。</summary>
    private sealed class BookmarkData
    {
        /// <summary>
        /// The initializers leave empty lists when a key is absent from the JSON.
        /// </summary>
        public List<FavoriteGroup> Groups { get; set; } = [];

        public List<FavoriteItem> Items { get; set; } = [];

        public List<AccessTask> Tasks { get; set; } = [];
    }
}
