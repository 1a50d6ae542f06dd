/*
 * Saves groups, favourites and a task through one BookmarkService, reads them back with a second
 * over the same file and checks ids, names and removal. A first load already holds the drive
 * group, which survives removal.
 */
using DalmeTia.Infrastructure.Services;

namespace DalmeTia.Tests;

public sealed class BookmarkServiceTests
{
    [Fact]
    public async Task Favourites_and_access_tasks_survive_a_save_and_a_new_load()
    {
        using var dir = new TempDir();
        var file = dir["config/bookmarks.json"];
        var first = new BookmarkService(file);
        await first.LoadAsync();
        Assert.Single(first.Groups, g => g.IsDriveGroup);

        var work = first.AddGroup("工作");
        var item = first.AddItem(work.Id, "/data/projects", "项目");
        // With no display name given, the name is the last path segment with the trailing slash
        // ignored, hence "other".
        first.AddItem(work.Id, "/data/other/");
        var task = first.AddTask("/data/inbox");
        first.RenameGroup(work.Id, "工作区");
        await first.SaveAsync();

        var second = new BookmarkService(file);
        await second.LoadAsync();
        Assert.Equal(["此电脑", "工作区"], second.Groups.Select(g => g.Name));
        Assert.Equal(item.Id, second.Items[0].Id);
        Assert.Equal("项目", second.Items[0].DisplayName);
        Assert.Equal("other", second.Items[1].DisplayName);
        Assert.Equal(task.Id, second.Tasks.Single().Id);

        // Removing the drive group has no effect, so one group remains; removing the work group
        // takes its favourites with it.
        second.RemoveGroup(second.Groups[0].Id);
        second.RemoveGroup(work.Id);
        second.RemoveTask(task.Id);
        Assert.Single(second.Groups);
        Assert.Empty(second.Items);
        Assert.Empty(second.Tasks);
    }
}
