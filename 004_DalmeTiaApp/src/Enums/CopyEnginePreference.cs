/*
 * The copy engine the user prefers: the system default or one of two alternatives.
 */
namespace DalmeTia.App.Enums;

public enum CopyEnginePreference
{
    SystemDefault,
    TeraCopy,
    FastCopy
}
