/*
 * Pairs a settings page with its title, which ToString returns for display.
 */
namespace DalmeTia.App.ViewModels;

/// <summary>
/// 设置导航条目：对应一个设置子页及其显示标题。
/// </summary>
public sealed record SettingsNavItem(
    SettingsPage Page,
    string Title)
{
    public override string ToString() => Title;
}
