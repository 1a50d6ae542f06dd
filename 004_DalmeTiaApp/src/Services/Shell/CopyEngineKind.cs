/*
 * Copy engine kinds, with None as the default zero value.
 */
namespace DalmeTia.App.Services.Shell;

public enum CopyEngineKind
{
    None,
    TeraCopy,
    FastCopy
}
