namespace DalmeTia.Core.Enums;

/// <summary>
/// 文件内容查找请求按哪种语义做匹配。
/// </summary>
public enum FindTextMatchKind
{
    /// <summary>Plain：纯文本子串匹配。</summary>
    Plain = 0,

    /// <summary>Regex：用户表达式做正则匹配。</summary>
    Regex = 1
}
