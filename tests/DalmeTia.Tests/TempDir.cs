using DalmeTia.Core.Abstractions;

namespace DalmeTia.Tests;

/// <summary>A fresh folder under the system temp folder, deleted on dispose.</summary>
internal sealed class TempDir : IDisposable, IMetaDataLocationProvider
{
    public TempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dalmetia-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    public string File(string relative, string content = "")
    {
        var full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, content);
        return full;
    }

    public string Folder(string relative) => Directory.CreateDirectory(this[relative]).FullName;

    // As a metadata location provider: both locations live under this folder, and the folder-size
    // cache can be moved to another one.
    public string FolderSizeCacheDirectory { get; private set; } = "";

    public string TagDirectory => this["tags"];

    public event Action? LocationChanged;

    public TempDir WithCache(string relative)
    {
        FolderSizeCacheDirectory = this[relative];
        LocationChanged?.Invoke();
        return this;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
