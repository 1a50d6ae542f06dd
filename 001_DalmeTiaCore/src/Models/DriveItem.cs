namespace DalmeTia.Core.Models;

/// <summary>一个逻辑驱动器（传统 2001-7：FileSystemAPI.pas GetDivAction）。</summary>
public sealed class DriveItem
{
    /// <summary>根路径，如 "C:\"。</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>卷标；未就绪时为 null。</summary>
    public string? VolumeLabel { get; init; }

    /// <summary>驱动器类型名（<see cref="DriveType"/> 的文本）。</summary>
    public string DriveType { get; init; } = string.Empty;

    /// <summary>总容量（字节）；未就绪时为 null。</summary>
    public long? TotalSize { get; init; }

    /// <summary>可用空间（字节）；未就绪时为 null。</summary>
    public long? AvailableFreeSpace { get; init; }

    /// <summary>是否就绪。</summary>
    public bool IsReady { get; init; }

    /// <summary>显示标题：有卷标时为 "卷标 (C:)"，否则为根路径。</summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(VolumeLabel)
        ? Name
        : $"{VolumeLabel} ({Name.TrimEnd('\\', '/')})";
}
