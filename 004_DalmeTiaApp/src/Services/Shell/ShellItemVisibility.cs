/*
 * Keeps an in-memory, case-insensitive set of hidden top-level menu items, keyed by a scope plus
 * the item text with its access suffix and all whitespace removed.
 */
using System.Text;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 顶层菜单项隐藏偏好，按项目可见文字匹配。
/// </summary>
public static class ShellItemVisibility
{
    private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase);

    public static int HiddenCount => Hidden.Count;

    public static bool IsHidden(string? text, string scope) => Hidden.Contains(Key(text, scope));

    public static void MarkHidden(string? text, string scope)
    {
        var key = Key(text, scope);
        if (key.Length > 0) Hidden.Add(key);
    }

    public static int RestoreAll()
    {
        var count = Hidden.Count;
        Hidden.Clear();
        return count;
    }

    private static string Key(string? text, string scope)
    {
        var normalized = Normalize(text);
        // For example, "打开 (&O)" in scope "file" becomes "file|打开". Text that normalizes to empty
        // gives an empty key, which MarkHidden never stores, so such items are never hidden.
        return normalized.Length == 0 ? string.Empty : scope + "|" + normalized;
    }

    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var stripped = ShellTextUtility.StripAccessSuffix(text);
        var builder = new StringBuilder(stripped.Length);
        foreach (var ch in stripped)
            if (!char.IsWhiteSpace(ch)) builder.Append(ch);
        return builder.ToString();
    }
}
