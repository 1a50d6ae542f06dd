/*
 * Cleans shell menu labels by removing a trailing access-key hint such as "(&F)" and, for display,
 * single ampersand markers.
 */
using System.Text.RegularExpressions;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// Shell 菜单文本工具：去除尾缀访问键提示。
/// </summary>
public static class ShellTextUtility
{
    private static readonly Regex AccessSuffixRegex = new(@"\(&[A-Za-z0-9]\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>剥离 <c>(&amp;A)</c> 形式的尾缀访问键提示。</summary>
    public static string StripAccessSuffix(string? text)
    {
        // Null comes back as null and "" as "". "新建(&W) " becomes "新建", but a hint that is not at
        // the end is left in place.
        return string.IsNullOrEmpty(text) ? text! : AccessSuffixRegex.Replace(text, string.Empty).TrimEnd();
    }

    /// <summary>
    /// 菜单显示文本：去掉尾缀访问键提示，再去掉单个 &amp; 标记（"&amp;&amp;" 还原为 "&amp;"）。
    /// </summary>
    public static string StripAccessKeys(string? text) =>
        StripAccessSuffix(text ?? string.Empty).Replace("&&", "\u0001").Replace("&", string.Empty).Replace("\u0001", "&");
}
