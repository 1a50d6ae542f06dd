using DalmeTia.Core.Enums;

namespace DalmeTia.Core.Models.Batch;

/// <summary>
/// 描述批量重命名规则的基础类型。
/// </summary>
public abstract record RenameRule;

/// <summary>
/// 表示查找替换规则。
/// </summary>
public sealed record FindReplaceRule(
    string FindText,
    string ReplaceText,
    FindTextMatchKind MatchKind = FindTextMatchKind.Plain,
    bool CaseSensitive = false,
    bool AllOccurrences = true,
    bool IgnoreWidth = false) : RenameRule;

/// <summary>
/// 表示插入规则。
/// </summary>
public sealed record InsertRule(
    string Text,
    RuleInsertPosition Position = RuleInsertPosition.Suffix,
    int Index = 0) : RenameRule;

/// <summary>
/// 表示删除规则。
/// </summary>
public sealed record RemoveRule(
    int StartIndex,
    int Length,
    bool FromEnd = false,
    bool KeepOnly = false,
    string? Keyword = null,
    RemoveKeywordScope Scope = RemoveKeywordScope.Range,
    bool KeywordCaseSensitive = false) : RenameRule;

/// <summary>
/// 表示移动规则。
/// </summary>
public sealed record MoveRule(
    int StartIndex,
    int Length,
    int DestinationIndex) : RenameRule;
