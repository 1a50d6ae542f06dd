/*
 * Sort order; Ascending is value zero, so an unset direction is Ascending.
 */
namespace DalmeTia.Core.Enums;

public enum SortDirection
{
    Ascending,
    Descending
}
