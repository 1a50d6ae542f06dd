/*
 * Describes one entry of the rendered menu, whether custom or taken from a native shell menu: its
 * text, icon or symbol, command, children, and state the menu code sets later such as status,
 * health and lazy expansion. DisplayText, HoverTip and IsActive derive what is shown from those
 * settable notes and flags. The three factory methods build separators, plain submenus and lazily
 * filled managed submenus.
 */
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 可在菜单中呈现的统一菜单项：包含元数据、图标和执行的命令。
/// </summary>
public sealed class ShellMenuItem
{
    public ShellMenuItemKind Kind { get; init; }

    public string? StatusNote { get; set; }

    /// <summary>
    /// Notes are appended as given, so "复制" with the status note "（已禁用）" shows as "复制（已禁用）".
    /// </summary>
    public string DisplayText => Text + StatusNote + HealthNote;

    /// <summary>
    /// 悬浮说明由状态提示和受管组件损坏原因组成。
    /// </summary>
    public string? HoverTip
    {
        // With both notes set, the tip is the status, a newline, then the health reason; with one
        // note, just that note; with none, null.
        get
        {
            var state = TrimNote(StatusNote);
            var health = TrimNote(HealthNote);
            return state is null ? health : health is null ? state : state + "\n" + health;
        }
    }

    private static string? TrimNote(string? note)
    {
        if (string.IsNullOrWhiteSpace(note)) return null;
        // Only full-width parentheses at the ends are removed: "（已禁用）" becomes "已禁用", while "(x)"
        // keeps its brackets.
        var trimmed = note.Trim().Trim('（', '）').Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    public bool HealthBlocked { get; set; }

    public string? HealthNote { get; set; }

    /// <summary>
    /// A health block makes the item inactive even while IsEnabled stays true.
    /// </summary>
    public bool IsActive => IsEnabled && !HealthBlocked;

    public ShellExtensionScope? ExtensionScope { get; set; }

    /// <summary>
    /// 对象级来源上下文，避免外部命令名、路径或字段变化误判为同一处理程序。
    /// </summary>
    public string? HealthContext { get; set; }

    /// <summary>
    /// 跨动态菜单刷新稳定的条目身份，用于把损坏计数绑定到处理程序而不是显示文字。
    /// </summary>
    public string? HealthItemKey { get; set; }

    public ShellExtensionKind? ExtensionKind { get; set; }

    public string? ExtensionClsid { get; set; }

    public string? ExtensionKey { get; set; }

    public ShellExtensionStatus? ExtensionStatus { get; set; }

    public string? ExtensionDetail { get; set; }

    internal string? MatchText { get; init; }

    public string Text { get; init; } = string.Empty;

    public BitmapSource? Icon { get; init; }

    public SymbolRegular? Symbol { get; init; }

    public string? ColorHex { get; init; }

    public uint CommandOffset { get; init; }

    public string? Verb { get; init; }

    internal string? HelpText { get; init; }

    /// <summary>
    /// Starts empty and never null, so HasChildren and AddRange need no null check.
    /// </summary>
    public List<ShellMenuItem> Children { get; init; } = [];

    public bool HasChildren => Children.Count > 0;

    internal IntPtr NativeSubMenuHandle { get; init; }

    internal uint NativeMenuPosition { get; init; }

    internal bool IsNativeLazySubMenu { get; init; }

    /// <summary>文件/文件夹托管菜单的动态子项。</summary>
    internal bool IsManagedLazySubMenu { get; init; }

    internal bool IsLazyExpanded { get; set; }

    public bool IsEnabled { get; set; } = true;

    public ICommand? Command { get; init; }

    public object? CommandParameter { get; init; }

    public static ShellMenuItem CreateSeparator() => new() { Kind = ShellMenuItemKind.Separator };

    public static ShellMenuItem CreateSubMenu(string text, BitmapSource? icon, IEnumerable<ShellMenuItem> children)
    {
        var item = new ShellMenuItem { Kind = ShellMenuItemKind.Custom, Text = text, Icon = icon };
        item.Children.AddRange(children);
        return item;
    }

    public static ShellMenuItem CreateLazySubMenu(string text, BitmapSource? icon, IEnumerable<ShellMenuItem> children)
    {
        // Same as CreateSubMenu except for the IsManagedLazySubMenu flag.
        var item = new ShellMenuItem
        {
            Kind = ShellMenuItemKind.Custom,
            Text = text,
            Icon = icon,
            IsManagedLazySubMenu = true
        };
        item.Children.AddRange(children);
        return item;
    }
}
