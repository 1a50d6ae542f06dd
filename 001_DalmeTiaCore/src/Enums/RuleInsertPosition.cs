/*
 * Placement choices for inserted text; NumberingRule defaults its Position to Suffix.
 */
namespace DalmeTia.Core.Enums;

public enum RuleInsertPosition
{
    Prefix,
    Suffix,
    Custom
}
