using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DalmeTia.App.Services.Shell;

/// <summary>
/// 选中项的外壳上下文菜单（进程内 IContextMenu）：把原生 HMENU 转成 <see cref="ShellMenuItem"/>
/// 树，子菜单在第一次展开时才向处理程序索取；按命令偏移执行。用完须 Dispose，释放菜单与 COM 对象。
/// </summary>
public sealed class ShellContextMenuBuilder : IDisposable
{
    private const uint IdFirst = 1;
    private const uint IdLast = 0x7FFF;
    private const uint CmfNormal = 0x0;
    private const uint WmInitMenuPopup = 0x0117;
    private const uint MiimState = 0x1, MiimId = 0x2, MiimSubmenu = 0x4, MiimString = 0x40, MiimBitmap = 0x80, MiimFtype = 0x100;
    private const uint MftSeparator = 0x800;
    private const uint MfsDisabled = 0x3;
    private const uint GcsVerbW = 0x4, GcsHelpTextW = 0x5;
    private const uint CmicMaskUnicode = 0x4000, CmicMaskPtInvoke = 0x20000000;
    private static readonly Guid IidIShellFolder = new("000214E6-0000-0000-C000-000000000046");
    private static readonly Guid IidIContextMenu = new("000214E4-0000-0000-C000-000000000046");

    /// <summary>原生项文本或动词已由自建菜单提供时，原生项不再重复出现。</summary>
    private static readonly HashSet<string> CoveredSelectionVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "rename", "openas", "cut", "copy", "delete", "properties", "link", "copyaspath", "windows.share", "share",
    };

    private static readonly HashSet<string> CoveredBackgroundVerbs = new(StringComparer.OrdinalIgnoreCase)
    {
        "refresh", "paste", "pastelink", "properties", "undo",
    };

    private static readonly HashSet<string> CoveredSelectionTexts = new(StringComparer.OrdinalIgnoreCase)
    {
        "重命名", "打开方式", "剪切", "复制", "删除", "属性", "复制文件地址", "复制为路径", "共享", "发送到", "创建快捷方式",
        "使用MicrosoftDefender扫描...", "压缩为ZIP文件", "打包成ZIP",
        "Rename", "Openwith", "Cut", "Copy", "Delete", "Properties", "Copyaspath", "Share", "Sendto", "Createshortcut",
        "ScanwithMicrosoftDefender...", "CompresstoZIPfile",
    };

    private static readonly HashSet<string> CoveredBackgroundTexts = new(StringComparer.OrdinalIgnoreCase)
    {
        "查看", "排序方式", "分组依据", "刷新", "粘贴", "粘贴快捷方式", "新建", "属性", "撤销删除", "在终端中打开",
        "View", "Sortby", "Groupby", "Refresh", "Paste", "Pasteshortcut", "New", "Properties", "UndoDelete", "OpeninTerminal",
    };

    private readonly IntPtr _ownerHwnd;
    private readonly string _folderPath;
    private IContextMenu3? _menu3;
    private IContextMenu2? _menu2;
    private IContextMenu? _menu;
    private IntPtr _hmenu;

    public ShellContextMenuBuilder(IntPtr ownerHwnd, string folderPath)
    {
        _ownerHwnd = ownerHwnd;
        _folderPath = folderPath;
    }

    /// <summary>为 <paramref name="paths"/>（都在构建器的文件夹内）生成菜单；外壳不给菜单时返回 null。</summary>
    public List<ShellMenuItem>? Build(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0 || SHParseDisplayName(_folderPath, IntPtr.Zero, out var folderPidl, 0, out _) != 0)
        {
            return null;
        }

        var childPidls = new List<IntPtr>();
        IShellFolder? folder = null;
        try
        {
            folder = BindFolder(folderPidl);
            foreach (var path in paths)
            {
                uint attributes = 0;
                if (folder.ParseDisplayName(_ownerHwnd, IntPtr.Zero, Path.GetFileName(path.TrimEnd('\\')), out _, out var child, ref attributes) == 0)
                {
                    childPidls.Add(child);
                }
            }

            if (childPidls.Count == 0)
            {
                return null;
            }

            var iid = IidIContextMenu;
            if (folder.GetUIObjectOf(_ownerHwnd, (uint)childPidls.Count, [.. childPidls], ref iid, IntPtr.Zero, out var menuPointer) != 0)
            {
                return null;
            }

            _menu = (IContextMenu)Marshal.GetObjectForIUnknown(menuPointer);
            Marshal.Release(menuPointer);
            _menu2 = _menu as IContextMenu2;
            _menu3 = _menu as IContextMenu3;
            _hmenu = CreatePopupMenu();
            if (_menu.QueryContextMenu(_hmenu, 0, IdFirst, IdLast, CmfNormal) < 0)
            {
                return null;
            }

            return ReadMenu(_hmenu);
        }
        finally
        {
            foreach (var child in childPidls)
            {
                CoTaskMemFree(child);
            }

            if (folder is not null)
            {
                Marshal.ReleaseComObject(folder);
            }

            CoTaskMemFree(folderPidl);
        }
    }

    /// <summary>第一次展开子菜单时让处理程序填充它并读出子项；之后返回 false。</summary>
    public bool EnsureSubMenuExpanded(ShellMenuItem node)
    {
        if (!node.IsNativeLazySubMenu || node.IsLazyExpanded || node.NativeSubMenuHandle == IntPtr.Zero)
        {
            return false;
        }

        node.IsLazyExpanded = true;
        var lParam = (IntPtr)node.NativeMenuPosition;
        if (_menu3 is not null)
        {
            _menu3.HandleMenuMsg2(WmInitMenuPopup, node.NativeSubMenuHandle, lParam, out _);
        }
        else
        {
            _menu2?.HandleMenuMsg(WmInitMenuPopup, node.NativeSubMenuHandle, lParam);
        }

        node.Children.AddRange(ReadMenu(node.NativeSubMenuHandle));
        return true;
    }

    /// <summary>执行一项；失败时抛出 <see cref="COMException"/>。</summary>
    public void Invoke(ShellMenuItem node)
    {
        if (_menu is null)
        {
            throw new InvalidOperationException("菜单尚未构建");
        }

        var directory = Marshal.StringToHGlobalUni(_folderPath);
        var infoPointer = IntPtr.Zero;
        try
        {
            GetCursorPos(out var point);
            var info = new CmInvokeCommandInfoEx
            {
                cbSize = Marshal.SizeOf<CmInvokeCommandInfoEx>(),
                fMask = CmicMaskUnicode | CmicMaskPtInvoke,
                hwnd = _ownerHwnd,
                lpVerb = (IntPtr)node.CommandOffset,
                lpVerbW = (IntPtr)node.CommandOffset,
                lpDirectory = directory,
                lpDirectoryW = directory,
                nShow = 1,
                ptInvoke = point,
            };
            infoPointer = Marshal.AllocHGlobal(info.cbSize);
            Marshal.StructureToPtr(info, infoPointer, false);
            var hr = _menu.InvokeCommand(infoPointer);
            if (hr != 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
        finally
        {
            if (infoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(infoPointer);
            }

            Marshal.FreeHGlobal(directory);
        }
    }

    /// <summary>原生项是否已有对应的自建项（按规范动词或去掉访问键与空白后的文本判断）。</summary>
    public static bool IsCoveredByCustomItem(ShellMenuItem item, bool isBackground, bool bandizipAvailable, bool beyondCompareAvailable)
    {
        var text = new string(ShellTextUtility.StripAccessKeys(item.MatchText ?? item.Text).Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (bandizipAvailable && text.Contains("Bandizip", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (beyondCompareAvailable && (text.Contains("BeyondCompare", StringComparison.OrdinalIgnoreCase) || text.Contains("Compare", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return isBackground
            ? (item.Verb is not null && CoveredBackgroundVerbs.Contains(item.Verb)) || CoveredBackgroundTexts.Contains(text)
            : (item.Verb is not null && CoveredSelectionVerbs.Contains(item.Verb)) || CoveredSelectionTexts.Contains(text);
    }

    public void Dispose()
    {
        if (_hmenu != IntPtr.Zero)
        {
            DestroyMenu(_hmenu);
            _hmenu = IntPtr.Zero;
        }

        if (_menu is not null)
        {
            Marshal.ReleaseComObject(_menu);
            _menu = null;
            _menu2 = null;
            _menu3 = null;
        }
    }

    private static IShellFolder BindFolder(IntPtr folderPidl)
    {
        Marshal.ThrowExceptionForHR(SHGetDesktopFolder(out var desktop));
        var iid = IidIShellFolder;
        // The desktop itself has an empty PIDL and can't be bound to; it is its own folder.
        if (Marshal.ReadInt16(folderPidl) == 0)
        {
            return desktop;
        }

        try
        {
            Marshal.ThrowExceptionForHR(desktop.BindToObject(folderPidl, IntPtr.Zero, ref iid, out var folderPointer));
            var folder = (IShellFolder)Marshal.GetObjectForIUnknown(folderPointer);
            Marshal.Release(folderPointer);
            return folder;
        }
        finally
        {
            Marshal.ReleaseComObject(desktop);
        }
    }

    private List<ShellMenuItem> ReadMenu(IntPtr hmenu)
    {
        var nodes = new List<ShellMenuItem>();
        var count = GetMenuItemCount(hmenu);
        for (uint position = 0; position < count; position++)
        {
            var buffer = new StringBuilder(260);
            var info = new MenuItemInfo
            {
                cbSize = (uint)Marshal.SizeOf<MenuItemInfo>(),
                fMask = MiimFtype | MiimState | MiimId | MiimSubmenu | MiimString | MiimBitmap,
                dwTypeData = Marshal.AllocHGlobal(buffer.Capacity * 2),
                cch = (uint)buffer.Capacity,
            };
            try
            {
                if (!GetMenuItemInfo(hmenu, position, true, ref info))
                {
                    continue;
                }

                if ((info.fType & MftSeparator) != 0)
                {
                    nodes.Add(ShellMenuItem.CreateSeparator());
                    continue;
                }

                var raw = Marshal.PtrToStringUni(info.dwTypeData) ?? string.Empty;
                if (raw.Length == 0)
                {
                    continue;
                }

                var isSubMenu = info.hSubMenu != IntPtr.Zero;
                var offset = info.wID - IdFirst;
                nodes.Add(new ShellMenuItem
                {
                    Kind = ShellMenuItemKind.Shell,
                    Text = ShellTextUtility.StripAccessKeys(raw),
                    MatchText = raw,
                    CommandOffset = offset,
                    Verb = isSubMenu ? null : CommandString(offset, GcsVerbW),
                    HelpText = isSubMenu ? null : CommandString(offset, GcsHelpTextW),
                    Icon = ToBitmap(info.hbmpItem),
                    IsEnabled = (info.fState & MfsDisabled) == 0,
                    IsNativeLazySubMenu = isSubMenu,
                    NativeSubMenuHandle = info.hSubMenu,
                    NativeMenuPosition = position,
                });
            }
            finally
            {
                Marshal.FreeHGlobal(info.dwTypeData);
            }
        }

        return nodes;
    }

    private string? CommandString(uint offset, uint type)
    {
        if (_menu is null)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(512 * 2);
        try
        {
            Marshal.WriteInt16(buffer, 0);
            return _menu.GetCommandString((IntPtr)offset, type, IntPtr.Zero, buffer, 512) == 0
                ? Marshal.PtrToStringUni(buffer) is { Length: > 0 } value ? value : null
                : null;
        }
        catch (Exception ex) when (ex is COMException or AccessViolationException)
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>菜单项位图（HBMMENU_* 的系统占位值不是真位图，跳过）。</summary>
    private static BitmapSource? ToBitmap(IntPtr hbitmap)
    {
        if (hbitmap.ToInt64() is >= -1 and <= 11)
        {
            return null;
        }

        try
        {
            var source = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MenuItemInfo
    {
        public uint cbSize;
        public uint fMask;
        public uint fType;
        public uint fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public IntPtr dwItemData;
        public IntPtr dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CmInvokeCommandInfoEx
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public IntPtr lpVerb;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr lpTitle;
        public IntPtr lpVerbW;
        public IntPtr lpParametersW;
        public IntPtr lpDirectoryW;
        public IntPtr lpTitleW;
        public NativePoint ptInvoke;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [ComImport]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolder
    {
        [PreserveSig]
        int ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out uint pchEaten, out IntPtr ppidl, ref uint pdwAttributes);
        [PreserveSig]
        int EnumObjects(IntPtr hwnd, int grfFlags, out IntPtr ppenumIDList);
        [PreserveSig]
        int BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [PreserveSig]
        int BindToStorage(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
        [PreserveSig]
        int CompareIDs(IntPtr lParam, IntPtr pidl1, IntPtr pidl2);
        [PreserveSig]
        int CreateViewObject(IntPtr hwndOwner, ref Guid riid, out IntPtr ppv);
        [PreserveSig]
        int GetAttributesOf(uint cidl, [In] IntPtr[] apidl, ref uint rgfInOut);
        [PreserveSig]
        int GetUIObjectOf(IntPtr hwndOwner, uint cidl, [In] IntPtr[] apidl, ref Guid riid, IntPtr rgfReserved, out IntPtr ppv);
    }

    [ComImport]
    [Guid("000214E4-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu
    {
        [PreserveSig]
        int QueryContextMenu(IntPtr hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig]
        int InvokeCommand(IntPtr pici);
        [PreserveSig]
        int GetCommandString(IntPtr idCmd, uint uType, IntPtr pReserved, IntPtr pszName, int cchMax);
    }

    /// <summary>COM dispatch goes by vtable slot, so the inherited methods are declared first.</summary>
    [ComImport]
    [Guid("000214F4-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu2
    {
        [PreserveSig]
        int QueryContextMenu(IntPtr hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig]
        int InvokeCommand(IntPtr pici);
        [PreserveSig]
        int GetCommandString(IntPtr idCmd, uint uType, IntPtr pReserved, IntPtr pszName, int cchMax);
        [PreserveSig]
        int HandleMenuMsg(uint uMsg, IntPtr wParam, IntPtr lParam);
    }

    [ComImport]
    [Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IContextMenu3
    {
        [PreserveSig]
        int QueryContextMenu(IntPtr hMenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
        [PreserveSig]
        int InvokeCommand(IntPtr pici);
        [PreserveSig]
        int GetCommandString(IntPtr idCmd, uint uType, IntPtr pReserved, IntPtr pszName, int cchMax);
        [PreserveSig]
        int HandleMenuMsg(uint uMsg, IntPtr wParam, IntPtr lParam);
        [PreserveSig]
        int HandleMenuMsg2(uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr plResult);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

    [DllImport("shell32.dll")]
    private static extern int SHGetDesktopFolder(out IShellFolder ppshf);

    [DllImport("ole32.dll")]
    private static extern void CoTaskMemFree(IntPtr pv);

    [DllImport("user32.dll")]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll")]
    private static extern int GetMenuItemCount(IntPtr hMenu);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetMenuItemInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetMenuItemInfo(IntPtr hMenu, uint item, [MarshalAs(UnmanagedType.Bool)] bool fByPosition, ref MenuItemInfo lpmii);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out NativePoint lpPoint);
}
