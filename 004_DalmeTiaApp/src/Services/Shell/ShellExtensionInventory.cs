using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace DalmeTia.App.Services.Shell;

/// <summary>Explorer 注册表根键来源。</summary>
public sealed class ShellExtensionSource
{
    public string Hive { get; init; } = string.Empty; // HKCR / HKLM / HKCU
    public string View { get; init; } = string.Empty; // 64 / 32 / default
    public string Key { get; init; } = string.Empty;
}

/// <summary>一个已注册 Shell 扩展及其是否属于“可探测的菜单候选”。</summary>
public sealed class RegisteredShellExtension
{
    public ShellExtensionKind Kind { get; init; }
    public Guid Clsid { get; init; }
    /// <summary>
    /// Entries without a CLSID fall back to their registry key text.
    /// </summary>
    public string ClsidText => Clsid != Guid.Empty ? Clsid.ToString("B") : Key;
    public ShellExtensionScope Scope { get; init; }
    public string ScopeText => Scope switch
    {
        ShellExtensionScope.File => "文件",
        ShellExtensionScope.Folder => "文件夹",
        ShellExtensionScope.Background => "空白处",
        ShellExtensionScope.Drive => "驱动器",
        _ => Scope.ToString(),
    };
    public string Key { get; init; } = string.Empty;
    public List<ShellExtensionSource> Sources { get; } = new();
    public string ServerType { get; set; } = string.Empty;   // InprocServer32 / LocalServer32 / DelegateExecute / App
    public string ServerPath { get; set; } = string.Empty;   // DLL 路径或 LocalServer 命令行
    public string DisplayName { get; set; } = string.Empty;  // 官方 CLSID 显示名称
    public string Provider { get; set; } = string.Empty;     // 厂商
    public string ProductName { get; set; } = string.Empty;  // 产品
    public string Command { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public string VerbId { get; set; } = string.Empty;
    public string ItemType { get; set; } = string.Empty;
    public string VisibilityNote { get; set; } = string.Empty;
    /// <summary>
    /// Only RunnableCandidate counts as runnable. Unknown and every other status count as
    /// unavailable.
    /// </summary>
    public bool IsRunnableCandidate => Status == ShellExtensionStatus.RunnableCandidate;
    public ShellExtensionStatus Status { get; set; } = ShellExtensionStatus.Unknown;
    public string StatusDetail { get; set; } = string.Empty;
    public string StatusText => Status switch
    {
        ShellExtensionStatus.RunnableCandidate => "可探测",
        ShellExtensionStatus.ServerMissing => "服务器缺失",
        ShellExtensionStatus.BitnessMismatch => "位数不匹配",
        ShellExtensionStatus.Blocked => "已被系统阻止",
        _ => "状态未知",
    };
    public string MenuLabelTitle
    {
        get
        {
            // The title falls back from DisplayName to Provider to ClsidText.
            var title = !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName :
                !string.IsNullOrWhiteSpace(Provider) ? Provider : ClsidText;
            if (Kind == ShellExtensionKind.PackagedApp && Provider.Length > 0)
            {
                // The publisher is the text before the first '_', for example "Foo_1a2b" gives
                // "Foo". It is appended only when the title does not already contain it, ignoring
                // case.
                var publisher = Provider.Split('_')[0];
                if (!title.Contains(publisher, StringComparison.OrdinalIgnoreCase))
                    title = $"{title} · {publisher}";
            }
            return title;
        }
    }

    public string MenuLabelStatus
    {
        get
        {
            var note = VisibilityNote.Length > 0 ? $"，{VisibilityNote}" : string.Empty;
            return StatusText + note;
        }
    }

    /// <summary>
    /// Example: status RunnableCandidate with VisibilityNote "x" gives "Title（可探测，x）". An empty
    /// note leaves just "Title（可探测）".
    /// </summary>
    public string MenuLabel => $"{MenuLabelTitle}（{MenuLabelStatus}）";
}

/// <summary>A reusable registry inventory. Compare the signature before refreshing the list.</summary>
public sealed class ShellExtensionInventorySnapshot
{
    public required IReadOnlyList<RegisteredShellExtension> Items { get; init; }
    public required string Signature { get; init; }
    /// <summary>
    /// Both counts are recomputed on each access, and together they always equal Items.Count.
    /// </summary>
    public int RunnableCount => Items.Count(x => x.IsRunnableCandidate);
    public int UnavailableCount => Items.Count(x => !x.IsRunnableCandidate);
    public string HandlerSignature { get; init; } = string.Empty;
}
