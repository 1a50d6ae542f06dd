/*
 * Menu entry kinds: a separator, a shell-provided item or a custom item.
 */
namespace DalmeTia.App.Services.Shell;

public enum ShellMenuItemKind
{
    Separator,
    Shell,
    Custom
}
