/*
 * Range is value zero, so an unset scope means Range.
 */
namespace DalmeTia.Core.Enums;

/// <summary>删除关键字的范围。</summary>
public enum RemoveKeywordScope
{
    Range,
    KeywordOnly,
    BeforeKeyword,
    AfterKeyword,
    ThroughKeyword
}
