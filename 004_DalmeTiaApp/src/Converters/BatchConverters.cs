/*
 * Turns the batch-rename enums into the Chinese labels shown in the UI. It also turns a visibility
 * flag into a star-sized grid length so that a panel can collapse to nothing. Both are WPF value
 * converters used from bindings. The label converter works one way only, while the grid-length
 * converter can also read a width back into a flag.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DalmeTia.App.ViewModels;
using DalmeTia.Core.Enums;

namespace DalmeTia.App.Converters;

/// <summary>把批量重命名相关的枚举转为中文文本。</summary>
public sealed class BatchEnumToChineseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Because value is typed as object, each arm checks the enum type as well as the member.
        // Members of different enums that share a number, such as FindTextMatchKind.Plain and
        // RuleInsertPosition.Prefix, therefore never collide. Anything not listed falls to the
        // last arm: another enum value shows its member name, and null gives an empty string.
        return value switch
        {
            FindTextMatchKind.Plain => "普通文本",
            FindTextMatchKind.Regex => "正则表达式",
            RuleInsertPosition.Prefix => "前缀",
            RuleInsertPosition.Suffix => "后缀",
            RuleInsertPosition.Custom => "自定义位置",
            NumberingResetKind.None => "不重置",
            NumberingResetKind.PerFolder => "按文件夹分组",
            NumberingResetKind.PerExtension => "按扩展名分组",
            RemoveKeywordScope.Range => "按位置区间",
            RemoveKeywordScope.KeywordOnly => "删除关键词",
            RemoveKeywordScope.BeforeKeyword => "删除关键词之前",
            RemoveKeywordScope.AfterKeyword => "删除关键词及之后",
            RemoveKeywordScope.ThroughKeyword => "删除关键词及之前",
            NumberingStyle.Decimal => "数字 1 2 3",
            NumberingStyle.UpperAlpha => "大写字母 A B C",
            NumberingStyle.LowerAlpha => "小写字母 a b c",
            NumberingStyle.UpperRoman => "大写罗马数字 I II III",
            NumberingStyle.LowerRoman => "小写罗马数字 i ii iii",
            CaseConversionKind.Upper => "全部大写",
            CaseConversionKind.Lower => "全部小写",
            CaseConversionKind.Title => "单词首字母大写",
            CaseConversionKind.Sentence => "整句首字母大写",
            CaseConversionKind.Toggle => "大小写互换",
            BatchItemState.Pending => "待处理",
            BatchItemState.Success => "成功",
            BatchItemState.Skipped => "跳过",
            BatchItemState.Failed => "失败",
            BatchRuleKind.FindReplace => "查找替换",
            BatchRuleKind.Insert => "插入文本",
            BatchRuleKind.Remove => "删除 / 保留",
            BatchRuleKind.Move => "字符移动",
            BatchRuleKind.Numbering => "自动编号",
            BatchRuleKind.ChangeCase => "大小写转换",
            BatchRuleKind.Extension => "扩展名",
            _ => value?.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// Labels cannot be mapped back to enum values, so this converter suits one-way bindings only;
    /// a two-way binding would throw here.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>把显隐的 bool 转为 GridLength，折叠时为 0 宽度。</summary>
public sealed class BoolToGridLengthConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true opens the panel at 1*. False, null or any other value gives 0*, so the row
    /// or column takes no space.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? new GridLength(1, GridUnitType.Star) : new GridLength(0, GridUnitType.Star);

    /// <summary>
    /// A width reads back as true only when it is star-sized and above zero; a pixel or Auto width
    /// of any size reads as false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is GridLength g && g.Value > 0 && g.GridUnitType == GridUnitType.Star;
}
