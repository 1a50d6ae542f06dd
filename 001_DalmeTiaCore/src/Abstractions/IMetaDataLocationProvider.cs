namespace DalmeTia.Core.Abstractions;

/// <summary>
/// 元数据（缓存 / 标签）存储位置的唯一来源抽象。
/// 位置可在运行中改变，改变后触发 <see cref="LocationChanged"/>。
/// </summary>
public interface IMetaDataLocationProvider
{
    /// <summary>文件夹大小缓存所在目录。</summary>
    string FolderSizeCacheDirectory { get; }

    /// <summary>标签数据所在目录。</summary>
    string TagDirectory { get; }

    /// <summary>
    /// 位置被更改时的通知。
    /// </summary>
    event Action LocationChanged;
}
