namespace DalmeTia.Core.Enums;

/// <summary>增数的渲染方式。<see cref="DalmeTia.Core.Models.Batch.NumberingRule.Digits"/> 只在
/// <see cref="NumberingStyle.Decimal"/> 下有意义（左补零）；其它样式产出固定
/// 可读序列。</summary>
public enum NumberingStyle
{
    /// <summary>
    /// Decimal is the zero value, the default, and the only style that uses Digits.
    /// </summary>
    Decimal,
    UpperAlpha,
    LowerAlpha,
    UpperRoman,
    LowerRoman
}
