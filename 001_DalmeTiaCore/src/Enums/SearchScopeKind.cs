namespace DalmeTia.Core.Enums;

/// <summary>搜索目标的来源选择器（互斥的单选：当前目录 / 所有驱动器 / 指定驱动器 / 自定义目录）。</summary>
public enum SearchScopeKind
{
    /// <summary>当前目录。</summary>
    CurrentDirectory = 0,

    /// <summary>所有驱动器。</summary>
    AllDrives = 1,

    /// <summary>指定驱动器。</summary>
    SpecificDrives = 2,

    /// <summary>自定义目录。</summary>
    CustomFolder = 3
}
