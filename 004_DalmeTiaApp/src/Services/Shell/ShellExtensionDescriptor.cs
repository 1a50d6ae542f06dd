/*
 * Three enums that classify a shell extension by its kind, the scope where it applies, and its
 * status.
 */
namespace DalmeTia.App.Services.Shell;

public enum ShellExtensionKind
{
    ComHandler,
    StaticVerb,
    ExplorerCommand,
    PackagedApp
}

public enum ShellExtensionScope
{
    File,
    Folder,
    Background,
    Drive
}

public enum ShellExtensionStatus
{
    RunnableCandidate,
    ServerMissing,
    BitnessMismatch,
    Blocked,
    Unknown
}
