/*
 * Describes one file, folder or drive for binding to lists; every property is fixed at creation
 * except the tag colour and the folder-size text, which go through SetField so a bound view is
 * told when they change after the item is shown.
 */
using System.ComponentModel;
using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models;

/// <summary>
/// 文件系统中的一个条目（文件、文件夹或驱动器）。列表绑定后仍会改变的
/// <see cref="TagColor"/> 与 <see cref="FolderSizeText"/> 会通知界面。
/// </summary>
public sealed class FileSystemItem : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field of TagColor, written only through SetField.
    /// </summary>
    private FileTagColor _tagColor;
    /// <summary>
    /// Backing field of FolderSizeText; stays null until a size text is assigned.
    /// </summary>
    private string? _folderSizeText;

    /// <summary>完整路径。</summary>
    public string FullPath { get; init; } = string.Empty;

    /// <summary>名称（含扩展名）。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>条目种类。</summary>
    public FileSystemItemKind Kind { get; init; }

    /// <summary>小写并带点的扩展名；文件夹为 null。</summary>
    public string? Extension { get; init; }

    /// <summary>文件大小（字节）；文件夹为 null。</summary>
    public long? Size { get; init; }

    /// <summary>所在目录的完整路径。</summary>
    public string? DirectoryPath { get; init; }

    /// <summary>是否隐藏。</summary>
    public bool IsHidden { get; init; }

    /// <summary>是否为系统文件。</summary>
    public bool IsSystem { get; init; }

    /// <summary>是否只读。</summary>
    public bool IsReadOnly { get; init; }

    /// <summary>创建时间。</summary>
    public DateTime CreationTime { get; init; }

    /// <summary>最后修改时间。</summary>
    public DateTime LastWriteTime { get; init; }

    /// <summary>最后访问时间。</summary>
    public DateTime LastAccessTime { get; init; }

    /// <summary>是否按文件夹处理（文件夹与驱动器）。</summary>
    public bool IsFolder => Kind != FileSystemItemKind.File;

    /// <summary>标签颜色。</summary>
    public FileTagColor TagColor
    {
        get => _tagColor;
        set => SetField(ref _tagColor, value, nameof(TagColor));
    }

    /// <summary>文件夹大小的显示文本；未计算时为 null。</summary>
    public string? FolderSizeText
    {
        get => _folderSizeText;
        set => SetField(ref _folderSizeText, value, nameof(FolderSizeText));
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Stores the value and raises PropertyChanged with the given name only when it differs under
    /// the type's default equality, so assigning the same colour or text again fires no event; the
    /// event is raised on whatever thread calls the setter.
    /// </summary>
    private void SetField<T>(ref T field, T value, string propertyName)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
