/*
 * Holds the editable fields of one batch-rename rule of a fixed kind and turns them into an
 * immutable Core rule record on demand. Kind is set once through Create and never changes.
 * BuildRule therefore reads only the field group that matches it, and the other groups keep their
 * initial values. Every property change is forwarded through Changed after the normal
 * notification.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DalmeTia.Core.Enums;
using DalmeTia.Core.Models.Batch;

namespace DalmeTia.App.ViewModels;

/// <summary>
/// 批量重命名中一条规则的编辑状态：每种规则的字段各有一个可编辑属性（初值与 Core 规则记录的默认值
/// 一致），<see cref="BuildRule"/> 按 <see cref="Kind"/> 生成对应的规则记录。任何字段改动都会触发
/// <see cref="Changed"/>，让预览重新生成。
/// </summary>
public partial class BatchRuleEditVm : ObservableObject
{
    /// <summary>
    /// Private, so instances come only from Create.
    /// </summary>
    private BatchRuleEditVm(BatchRuleKind kind)
    {
        Kind = kind;
    }

    /// <summary>任何字段改动后触发。</summary>
    public event Action? Changed;

    public BatchRuleKind Kind { get; }

    /// <summary>
    /// Fixed for the instance's lifetime because Kind never changes. Any kind not listed gets the
    /// last label, matching the fallback under which BuildRule builds an ExtensionRule.
    /// </summary>
    public string DisplayName => Kind switch
    {
        BatchRuleKind.FindReplace => "查找替换",
        BatchRuleKind.Insert => "插入文本",
        BatchRuleKind.Remove => "删除 / 保留",
        BatchRuleKind.Move => "字符移动",
        BatchRuleKind.Numbering => "自动编号",
        BatchRuleKind.ChangeCase => "大小写转换",
        _ => "扩展名",
    };

    /// <summary>删除规则的关键词范围选项。</summary>
    public static IReadOnlyList<RemoveKeywordScope> RemoveScopes { get; } = Enum.GetValues<RemoveKeywordScope>();

    /// <summary>编号样式选项。</summary>
    public static IReadOnlyList<NumberingStyle> NumberingStyles { get; } = Enum.GetValues<NumberingStyle>();

    // 查找替换
    [ObservableProperty] private string _findText = string.Empty;
    [ObservableProperty] private string _replaceText = string.Empty;
    [ObservableProperty] private FindTextMatchKind _matchKind = FindTextMatchKind.Plain;
    [ObservableProperty] private bool _caseSensitive;
    [ObservableProperty] private bool _allOccurrences = true;
    [ObservableProperty] private bool _ignoreWidth;

    // 插入
    [ObservableProperty] private string _insertText = string.Empty;
    [ObservableProperty] private RuleInsertPosition _insertPosition = RuleInsertPosition.Suffix;
    [ObservableProperty] private int _insertIndex;

    // 删除 / 保留
    [ObservableProperty] private int _removeStartIndex;
    [ObservableProperty] private int _removeLength;
    [ObservableProperty] private bool _fromEnd;
    [ObservableProperty] private bool _keepOnly;
    /// <summary>
    /// BuildRule passes an empty keyword as null but passes a keyword of only spaces unchanged.
    /// NewExtension differs: whitespace alone counts as empty there, so " " becomes null.
    /// </summary>
    [ObservableProperty] private string _keyword = string.Empty;
    [ObservableProperty] private RemoveKeywordScope _removeScope = RemoveKeywordScope.Range;
    [ObservableProperty] private bool _keywordCaseSensitive;

    // 移动
    [ObservableProperty] private int _moveStartIndex;
    [ObservableProperty] private int _moveLength;
    [ObservableProperty] private int _destinationIndex;

    // 编号
    [ObservableProperty] private long _start = 1;
    /// <summary>
    /// Start and Step are long while Digits is int, and all of them go to NumberingRule unchanged,
    /// with no range check here.
    /// </summary>
    [ObservableProperty] private long _step = 1;
    [ObservableProperty] private int _digits = 2;
    [ObservableProperty] private RuleInsertPosition _numberPosition = RuleInsertPosition.Suffix;
    [ObservableProperty] private int _numberIndex;
    /// <summary>
    /// Defaults to a single space and is passed as given, so an empty separator is kept as well.
    /// </summary>
    [ObservableProperty] private string _separator = " ";
    [ObservableProperty] private NumberingResetKind _reset = NumberingResetKind.None;
    [ObservableProperty] private NumberingStyle _style = NumberingStyle.Decimal;

    // 大小写
    [ObservableProperty] private CaseConversionKind _conversion = CaseConversionKind.Lower;
    [ObservableProperty] private bool _applyToExtension;

    // 扩展名
    [ObservableProperty] private string _newExtension = string.Empty;
    [ObservableProperty] private bool _lowercase = true;
    [ObservableProperty] private bool _append;
    [ObservableProperty] private bool _removeExtension;

    public static BatchRuleEditVm Create(BatchRuleKind kind) => new(kind);

    /// <summary>按当前字段生成规则记录；空的关键词与新扩展名视为未填写。</summary>
    public RenameRule BuildRule() => Kind switch
    {
        BatchRuleKind.FindReplace => new FindReplaceRule(FindText, ReplaceText, MatchKind, CaseSensitive, AllOccurrences, IgnoreWidth),
        BatchRuleKind.Insert => new InsertRule(InsertText, InsertPosition, InsertIndex),
        BatchRuleKind.Remove => new RemoveRule(RemoveStartIndex, RemoveLength, FromEnd, KeepOnly,
            string.IsNullOrEmpty(Keyword) ? null : Keyword, RemoveScope, KeywordCaseSensitive),
        BatchRuleKind.Move => new MoveRule(MoveStartIndex, MoveLength, DestinationIndex),
        BatchRuleKind.Numbering => new NumberingRule(Start, Step, Digits, NumberPosition, NumberIndex, Separator, Reset, Style),
        BatchRuleKind.ChangeCase => new ChangeCaseRule(Conversion, ApplyToExtension),
        _ => new ExtensionRule(string.IsNullOrWhiteSpace(NewExtension) ? null : NewExtension, Lowercase, Append, RemoveExtension),
    };

    /// <summary>
    /// Every generated property setter ends up here. The generated setters skip notification when
    /// the new value equals the old one, so assigning a field its current value does not raise
    /// Changed.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Invoked after the base call, so PropertyChanged subscribers run before Changed
        // subscribers.
        Changed?.Invoke();
    }
}
