/*
 * Fields a file list can sort by; Name is value zero, the default.
 */
namespace DalmeTia.Core.Enums;

public enum FileSortField
{
    Name,
    DateModified,
    DateCreated,
    Size,
    ItemType,
    Extension,
    Duration
}
