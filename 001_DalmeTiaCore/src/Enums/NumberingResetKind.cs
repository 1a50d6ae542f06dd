/*
 * When numbering restarts; None is both the enum default and NumberingRule's default.
 */
namespace DalmeTia.Core.Enums;

public enum NumberingResetKind
{
    None,
    PerFolder,
    PerExtension
}
