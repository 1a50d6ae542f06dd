/*
 * Seven batch rule kinds, such as find-replace, numbering and case change.
 */
namespace DalmeTia.App.ViewModels;

public enum BatchRuleKind
{
    FindReplace,
    Insert,
    Remove,
    Move,
    Numbering,
    ChangeCase,
    Extension
}
