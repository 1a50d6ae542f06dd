namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 把原生菜单项对应到登记清单里的扩展：有 CLSID 的按 CLSID，否则按规范动词或文本中出现的扩展
/// 名称 / 厂商名。对上的项带上扩展身份与状态，供健康记录与"扩展发现清单"使用；不可运行的扩展
/// （服务器缺失、位数不符或被阻止；状态未知的不算）所提供的项被禁用并注明原因。
/// </summary>
public static class ShellExtensionMenuMapper
{
    public static void Annotate(IReadOnlyList<ShellMenuItem> nodes, ShellExtensionInventorySnapshot? inventory, bool isBackground)
    {
        if (inventory is null)
        {
            return;
        }

        var candidates = inventory.Items
            .Where(item => isBackground ? item.Scope == ShellExtensionScope.Background : item.Scope != ShellExtensionScope.Background)
            .ToList();
        foreach (var node in nodes)
        {
            if (node.Kind != ShellMenuItemKind.Shell)
            {
                continue;
            }

            var match = FindMatch(node, candidates);
            if (match is null)
            {
                continue;
            }

            node.ExtensionKind = match.Kind;
            node.ExtensionClsid = match.Clsid == Guid.Empty ? node.ExtensionClsid : match.Clsid.ToString("B");
            node.ExtensionKey = match.Key;
            node.ExtensionScope = match.Scope;
            node.ExtensionStatus = match.Status;
            node.ExtensionDetail = match.StatusDetail;
            if (match.Status is ShellExtensionStatus.ServerMissing or ShellExtensionStatus.BitnessMismatch or ShellExtensionStatus.Blocked)
            {
                node.IsEnabled = false;
                node.StatusNote = "（" + match.StatusText + "）";
            }
        }
    }

    private static RegisteredShellExtension? FindMatch(ShellMenuItem node, List<RegisteredShellExtension> candidates)
    {
        if (Guid.TryParse(node.ExtensionClsid, out var clsid)
            && candidates.FirstOrDefault(c => c.Clsid == clsid) is { } byClsid)
        {
            return byClsid;
        }

        if (!string.IsNullOrEmpty(node.Verb)
            && candidates.FirstOrDefault(c => string.Equals(c.VerbId, node.Verb, StringComparison.OrdinalIgnoreCase)) is { } byVerb)
        {
            return byVerb;
        }

        // Very short names would match nearly everything, so a display name needs more than one
        // character and a provider more than two, as in the inventory submenu.
        var text = ShellItemVisibility.Normalize(node.Text) + ShellItemVisibility.Normalize(node.HelpText);
        return candidates.FirstOrDefault(c =>
            ShellItemVisibility.Normalize(c.DisplayName) is { Length: > 1 } display && text.Contains(display, StringComparison.OrdinalIgnoreCase)
            || ShellItemVisibility.Normalize(c.Provider) is { Length: > 2 } provider && text.Contains(provider, StringComparison.OrdinalIgnoreCase));
    }
}
