using Serilog;

namespace DalmeTia.App.Services.Shell;

/// <summary>删除撤销还原结果（替代 Windows 对话框式提示）。</summary>
public sealed record DeleteUndoResult(int Restored, int Failed, string Message);
