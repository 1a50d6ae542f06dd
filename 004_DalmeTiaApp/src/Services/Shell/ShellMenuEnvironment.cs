/*
 * Builds one string from every source that can change the top-level menu, each part tagged and
 * joined with "|", so callers compare signatures instead of separate states. The first overload
 * computes the shell part from the selected paths on each call. The second takes both the shell
 * part and the inventory part from a prepared snapshot.
 */
namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 计算菜单任一来源变化时必须失效的签名；前台命令与“更多”枚举共用，避免两套环境判定漂移。
/// 签名只反映影响顶层项数量或状态的环境，不包含菜单点击后的临时输出。
/// </summary>
public static class ShellMenuEnvironment
{
    /// <summary>
    /// A null argument adds only its tag, so a null folder and an empty folder both give "folder:",
    /// and an omitted inventory signature gives "inventory:".
    /// </summary>
    public static string ComputeSignature(
        string? folderPath,
        bool isSelection,
        IReadOnlyList<string> selectedPaths,
        string? bandizipSignature,
        string? shellExtensionsSignature = null)
    {
        var shellSignature = ShellContextMenuHandlerEnumerator.ComputeMenuSignature(selectedPaths, isBackground: !isSelection);
        return string.Join("|", [
            "folder:" + folderPath,
            "bandizip:" + bandizipSignature,
            "beyond:" + BeyondCompareService.AvailabilitySignature,
            "copy:" + CopyEngineService.AvailabilitySignature,
            "defender:" + DefenderService.AvailabilitySignature,
            "terminal:" + ProcessLauncher.WindowsTerminalSignature,
            "shell:" + shellSignature,
            "inventory:" + (shellExtensionsSignature ?? string.Empty)
        ]);
    }

    /// <summary>
    /// 签名由处理程序登记快照的签名参与；处理程序增删也必须使构建作废。
    /// </summary>
    public static string ComputeSignature(
        string? folderPath,
        bool isSelection,
        ShellSelectionDescriptor selection,
        string? bandizipSignature,
        ShellExtensionInventorySnapshot inventory) =>
        string.Join("|", [
            "folder:" + folderPath,
            "bandizip:" + bandizipSignature,
            "beyond:" + BeyondCompareService.AvailabilitySignature,
            "copy:" + CopyEngineService.AvailabilitySignature,
            "defender:" + DefenderService.AvailabilitySignature,
            "terminal:" + ProcessLauncher.WindowsTerminalSignature,
            "shell:" + inventory.HandlerSignature,
            "inventory:" + inventory.Signature
        ]);
}
