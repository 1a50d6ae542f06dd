/*
 * Outcome states of one batch item; Pending is value zero, so it is the default.
 */
namespace DalmeTia.Core.Enums;

public enum BatchItemState
{
    Pending,
    Success,
    Skipped,
    Failed
}
