namespace DalmeTia.Core.Models;

/// <summary>文件年龄的显示文本与 HSL 颜色。</summary>
public sealed record FileAgeInfo
{
    /// <summary>年龄文本，如 "3天"。</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>色相（0–360）。</summary>
    public double Hue { get; init; }

    /// <summary>饱和度（0–1）。</summary>
    public double Saturation { get; init; }

    /// <summary>亮度（0–1）。</summary>
    public double Lightness { get; init; }
}
