/*
 * Extraction targets: in place, smart, a named folder, or a folder the user picks.
 */
namespace DalmeTia.App.Services;

public enum ExtractMode
{
    Here,
    Smart,
    ToNamedFolder,
    PickFolder
}
