using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Abstractions.Tags;

/// <summary>文件标签服务（传统 2001-7：FileTagUnit.pas TFileTag）。元数据
/// 存放目录由 <see cref="IMetaDataLocationProvider"/> 提供。</summary>
public interface IFileTagService
{
    /// <summary>读取某路径的标签；没有则 <see cref="FileTagColor.None"/>。</summary>
    FileTagColor GetTag(string path);

    /// <summary>设置某路径的标签；传入 <see cref="FileTagColor.None"/> 即清除。</summary>
    void SetTag(string path, FileTagColor color);

    /// <summary>当前的全部标签快照（路径 → 色）。</summary>
    IReadOnlyDictionary<string, FileTagColor> GetAllTags();

    /// <summary>标签映射变更后触发。</summary>
    event Action TagsChanged;

    /// <summary>标签键路径被外部重命名或移动后的迁移入口。</summary>
    void OnRenamed(string oldPath, string newPath);
}
