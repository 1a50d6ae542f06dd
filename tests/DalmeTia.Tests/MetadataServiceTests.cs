/*
 * Checks the folder size and file tag services, both built on the temporary folder, which also
 * supplies the cache location. Each test writes data, then builds a fresh service over the same
 * folder to prove the data was stored. It also checks how the services follow a cache change or a
 * rename.
 */
using DalmeTia.Core.Enums;
using DalmeTia.Infrastructure.Services.FolderSize;
using DalmeTia.Infrastructure.Services.Tags;
using Microsoft.Extensions.Logging.Abstractions;

namespace DalmeTia.Tests;

public sealed class MetadataServiceTests
{
    [Fact]
    public async Task Folder_sizes_are_computed_cached_persisted_and_follow_the_cache_location()
    {
        using var dir = new TempDir();
        dir.WithCache("cache-a");
        dir.File("parent/big/a.bin", new string('x', 300));
        dir.File("parent/big/inner/b.bin", new string('x', 200));
        dir.Folder("parent/empty");
        var service = new FolderSizeService(dir, NullLogger<FolderSizeService>.Instance);

        Assert.Null(service.GetCachedSize(dir["parent/big"]));
        var sizes = await service.ComputeAsync(dir["parent"], forceRefresh: false);
        // The upper-cased key still finds its entry, so the returned map ignores case. The size
        // adds 300 and 200 bytes, so the nested file counts.
        Assert.Equal(500, sizes[dir["parent/big"].ToUpperInvariant()]);
        Assert.Equal(0, sizes[dir["parent/empty"]]);

        // Without a forced refresh the cached value stands; a forced one measures again.
        dir.File("parent/big/c.bin", new string('x', 100));
        Assert.Equal(500, (await service.ComputeAsync(dir["parent"], false))[dir["parent/big"]]);
        Assert.Equal(600, (await service.ComputeAsync(dir["parent"], true))[dir["parent/big"]]);

        // After the cache is released, both this instance and a new one still report 600, so the
        // size was persisted.
        service.ReleaseCache();
        Assert.Equal(600, service.GetCachedSize(dir["parent/big"]));
        Assert.Equal(600, new FolderSizeService(dir, NullLogger<FolderSizeService>.Instance).GetCachedSize(dir["parent/big"]));

        // Pointing at another cache location leaves this instance with no stored size for the
        // folder.
        dir.WithCache("cache-b");
        Assert.Null(service.GetCachedSize(dir["parent/big"]));
    }

    [Fact]
    public void Tags_are_set_reloaded_moved_on_rename_and_cleared()
    {
        using var dir = new TempDir();
        var tags = new FileTagService(dir, NullLogger<FileTagService>.Instance);
        var changes = 0;
        // The handler is attached only to this first instance. Its two SetTag calls make the
        // expected total of two, and changes made on the reloaded instance are never counted.
        tags.TagsChanged += () => changes++;

        tags.SetTag(dir["a.txt"], FileTagColor.Red);
        tags.SetTag(dir["folder/b.txt"], FileTagColor.Blue);
        Assert.Equal(FileTagColor.Red, tags.GetTag(dir["A.TXT"]));

        var reloaded = new FileTagService(dir, NullLogger<FileTagService>.Instance);
        Assert.Equal(2, reloaded.GetAllTags().Count);

        // Renaming a folder moves the tags of paths under it to the new folder name.
        reloaded.OnRenamed(dir["folder"], dir["renamed"]);
        reloaded.OnRenamed(dir["a.txt"], dir["c.txt"]);
        Assert.Equal(FileTagColor.Blue, reloaded.GetTag(dir["renamed/b.txt"]));
        Assert.Equal(FileTagColor.Red, reloaded.GetTag(dir["c.txt"]));
        Assert.Equal(FileTagColor.None, reloaded.GetTag(dir["a.txt"]));

        // Setting None removes the tag, so a fresh service loads only the one left.
        reloaded.SetTag(dir["c.txt"], FileTagColor.None);
        Assert.Single(new FileTagService(dir, NullLogger<FileTagService>.Instance).GetAllTags());
        Assert.Equal(2, changes);
    }
}
