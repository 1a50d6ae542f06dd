namespace DalmeTia.Core.Enums;

/// <summary>文件标签颜色（传统 2001-7：FileTagUnit.pas 的 TFileTagColorType）。
/// <see cref="None"/> 即清除标签。</summary>
public enum FileTagColor
{
    /// <summary>无标签（清除）。</summary>
    None = 0,
    /// <summary>红底（传统 2001-7：CLColor_Red = clRed）。</summary>
    Red = 1,
    /// <summary>橙底（传统 2001-7：CLColor_Orange = $0055ff）。</summary>
    Orange = 2,
    /// <summary>黄底（传统 2001-7：CLColor_Yellow = clYellow）。</summary>
    Yellow = 3,
    /// <summary>绿底（传统 2001-7：CLColor_Green = clGreen）。</summary>
    Green = 4,
    /// <summary>蓝底（传统 2001-7：CLColor_Blue = clBlue）。</summary>
    Blue = 5,
    /// <summary>紫底（传统 2001-7：CLColor_Purple = $ff006e）。</summary>
    Purple = 6,
    /// <summary>灰底（传统 2001-7：CLColor_Gray = $606060）。</summary>
    Gray = 7,
}
