/*
 * Drives one shell context-menu handler from the command line. It parses a folder path and
 * optional file paths into PIDLs, wraps the files in a data object, creates the handler by CLSID
 * and lets it fill a popup menu. It then either lists the menu's items or finds one by its caption
 * and invokes it. ActivateAndFind returns a FoundItem that carries both the handler and the
 * still-live menu handle, and InvokeItem or the probe branch destroys that menu afterwards. A
 * separate dump mode builds the shell's default menu for a folder background instead of one
 * handler's menu, and results go to standard output as COUNT, ITEM, MATCH and INVOKE lines while
 * diagnostics go to standard error.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DalmeTia.ShellHelper;

internal static class Program
{
    /// <summary>
    /// HRESULT success value; the shell functions are compared against it exactly, while COM method
    /// results are treated as failures only when negative.
    /// </summary>
    private const int S_OK = 0;
    /// <summary>
    /// With this flag the handler reads the W string fields of the extended invoke structure; the
    /// next flag makes it read ptInvoke.
    /// </summary>
    private const uint CMIC_MASK_UNICODE = 0x00004000;
    private const uint CMIC_MASK_PTINVOKE = 0x20000000;
    /// <summary>
    /// First command ID given to QueryContextMenu, with 0xFFFF as the last; subtracting it gives
    /// the handler-relative offset used as the invoke verb, so an item with ID 0x8003 has offset 3.
    /// </summary>
    private const uint IdFirst = 0x8000;
    private const int SW_SHOWNORMAL = 1;
    private const uint MF_BYPOSITION = 0x00000400;
    /// <summary>
    /// Sent through HandleMenuMsg2 after QueryContextMenu so a handler that fills items on popup
    /// can add them before the items are read.
    /// </summary>
    private const uint WM_INITMENUPOPUP = 0x0117;
    private static readonly Guid IID_IShellFolder = new("000214E6-0000-0000-C000-000000000046");
    private static readonly Guid IID_IDataObject = new("0000010E-0000-0000-C000-000000000046");
    private static readonly Guid IID_IContextMenu = new("000214E4-0000-0000-C000-000000000046");
    /// <summary>
    /// Matches a trailing access-key mnemonic such as "(&amp;N)" plus any trailing whitespace;
    /// exactly one ASCII letter or digit is accepted inside the parentheses.
    /// </summary>
    private static readonly Regex AccessSuffixRegex = new(@"\(&[A-Za-z0-9]\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The main thread joins a single-threaded apartment, which the COM objects created here are
    /// then used from.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Any exception that escapes Run is written with its full text and becomes exit code 99
        // instead of an unhandled crash.
        try
        {
            return Run(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FATAL: " + ex);
            return 99;
        }
    }

    /// <summary>
    /// Exit codes: 0 success, 10 no matching item, 11 InvokeCommand did not return S_OK, 12 bad
    /// arguments or a failed setup step; the dump modes return their own codes.
    /// </summary>
    private static int Run(string[] args)
    {
        string? folderPath = null;
        string? targetText = null;
        string? clsidStr = null;
        List<string> files = new();
        bool background = false;
        bool probeOnly = false;
        bool dump = false;
        bool dumpOne = false;
        IntPtr ownerHwnd = IntPtr.Zero;

        // A value option given as the last argument makes args[++i] throw
        // IndexOutOfRangeException, which Main turns into exit code 99.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--folder":
                    folderPath = args[++i];
                    break;
                case "--text":
                    targetText = args[++i];
                    break;
                case "--clsid":
                    clsidStr = args[++i];
                    break;
                case "--hwnd":
                    // The window handle is given as a decimal integer; long.Parse throws on
                    // anything else, again ending as 99.
                    ownerHwnd = new IntPtr(long.Parse(args[++i]));
                    break;
                case "--file":
                    files.Add(args[++i]);
                    break;
                case "--background":
                    background = true;
                    break;
                case "--probe":
                    probeOnly = true;
                    break;
                case "--dump":
                    dump = true;
                    break;
                case "--dump-one":
                    dumpOne = true;
                    break;
                default:
                    Console.Error.WriteLine("未知参数: " + args[i]);
                    return 12;
            }
        }

        // Dump mode is checked first and needs only --folder; --clsid, --text and --file are not
        // used by it.
        if (dump)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                Console.Error.WriteLine("--dump 需要 --folder");
                return 12;
            }
            return RunDumpBackground(folderPath, ownerHwnd);
        }

        if (dumpOne && string.IsNullOrEmpty(folderPath))
        {
            Console.Error.WriteLine("--dump-one 需要 --folder");
            return 12;
        }

        // --text is required only outside dump-one mode; clsid is parsed here and used only once
        // this whole check passes.
        if (string.IsNullOrEmpty(folderPath) || string.IsNullOrEmpty(clsidStr) || !Guid.TryParse(clsidStr, out var clsid) ||
            (!dumpOne && string.IsNullOrEmpty(targetText)))
        {
            Console.Error.WriteLine("缺少或非法 --folder/--text/--clsid");
            return 12;
        }
        // With --background no data object is built and the handler is initialized with only the
        // folder PIDL.
        if (!background && files.Count == 0)
        {
            Console.Error.WriteLine("非背景菜单必须至少提供一个 --file");
            return 12;
        }

        if (SHParseDisplayName(folderPath, IntPtr.Zero, out var folderPidl, 0, out _) != S_OK || folderPidl == IntPtr.Zero)
        {
            Console.Error.WriteLine("解析文件夹 pidl 失败: " + folderPath);
            return 12;
        }

        List<IntPtr> childPidls = new();
        // Each child ID points into its file PIDL, so those stay alive until the data object is
        // made and used; the finally block frees them.
        List<IntPtr> filePidls = new();
        IntPtr dataObject = IntPtr.Zero;
        try
        {
            if (!background)
            {
                // A file that fails to parse is skipped; a file whose parent bind fails is still
                // added to filePidls so it gets freed, but adds no child ID.
                foreach (var file in files)
                {
                    if (SHParseDisplayName(file, IntPtr.Zero, out var filePidl, 0, out _) != S_OK || filePidl == IntPtr.Zero)
                    {
                        Console.Error.WriteLine("解析文件 pidl 失败，跳过: " + file);
                        continue;
                    }
                    var iid = IID_IShellFolder;
                    int hr = SHBindToParent(filePidl, ref iid, out var psf, out var child);
                    filePidls.Add(filePidl);
                    if (hr != S_OK)
                    {
                        Console.Error.WriteLine($"SHBindToParent 失败 0x{hr:X8} {file}");
                        continue;
                    }
                    // Only the child ID is needed, so the parent folder interface is released at
                    // once.
                    Marshal.Release(psf);
                    childPidls.Add(child);
                }

                // If every file was skipped the run stops with 12 before any handler is created.
                if (childPidls.Count == 0)
                {
                    Console.Error.WriteLine("无可用相对 pidl");
                    return 12;
                }

                var iidData = IID_IDataObject;
                // The data object is built relative to folderPidl from all collected child IDs; if
                // creation fails it stays zero and the handler is initialized without one instead
                // of aborting.
                if (SHCreateDataObject(folderPidl, (uint)childPidls.Count, childPidls.ToArray(), IntPtr.Zero, ref iidData, out dataObject) != S_OK)
                {
                    dataObject = IntPtr.Zero;
                }
            }

            if (dumpOne)
            {
                return RunDumpOne(clsid, folderPidl, dataObject);
            }

            // targetText is non-null here because the argument check requires it outside dump-one
            // mode.
            var found = ActivateAndFind(clsid, folderPidl, dataObject, targetText!);
            if (found == null)
            {
                Console.Error.WriteLine("未找到匹配项: " + targetText);
                return 10;
            }

            // The probe branch skips InvokeItem, so the menu that came with the found item has to
            // be destroyed here.
            if (probeOnly)
            {
                Console.WriteLine("MATCH clsid=" + clsid);
                DestroyMenu(found.PopupMenu);
                return 0;
            }

            // folderPath becomes the working directory of the invoked command.
            int hrInvoke = InvokeItem(found, ownerHwnd, folderPath);
            Console.WriteLine($"INVOKE hr=0x{hrInvoke:X8}");
            return hrInvoke == S_OK ? 0 : 11;
        }
        finally
        {
            // The data object is released before the PIDLs it was built from are freed; child IDs
            // are not freed separately.
            if (dataObject != IntPtr.Zero) Marshal.Release(dataObject);
            foreach (var filePidl in filePidls) ILFree(filePidl);
            ILFree(folderPidl);
        }
    }

    /// <summary>
    /// Lists the shell's default context menu for a folder background, with no selected items. The
    /// steps are: folder PIDL, the folder's IShellFolder bound from the desktop, association info
    /// for "Directory", then SHCreateDefaultContextMenu. Every interface and the menu are released
    /// in finally, whichever step fails.
    /// </summary>
    private static int RunDumpBackground(string folderPath, IntPtr ownerHwnd)
    {
        if (SHParseDisplayName(folderPath, IntPtr.Zero, out var folderPidl, 0, out _) != S_OK || folderPidl == IntPtr.Zero)
        {
            Console.Error.WriteLine("[dump] 解析文件夹 pidl 失败");
            return 12;
        }

        IntPtr psf = IntPtr.Zero;
        IntPtr assoc = IntPtr.Zero;
        IntPtr dcm = IntPtr.Zero;
        IntPtr menu = IntPtr.Zero;
        IntPtr dcmPtr = IntPtr.Zero;
        try
        {
            int hrDesktop = SHGetDesktopFolder(out var desktop);
            Console.Error.WriteLine($"[dump] SHGetDesktopFolder hr=0x{hrDesktop:X8}");
            if (hrDesktop < 0 || desktop == IntPtr.Zero)
            {
                return 12;
            }
            var desktopObj = (IShellFolderBind)Marshal.GetObjectForIUnknown(desktop);
            // The runtime object holds its own reference, so the raw one is released here.
            Marshal.Release(desktop);
            var iidSf = IID_IShellFolder;
            // Parsed PIDLs are absolute, that is relative to the desktop, so binding from the
            // desktop folder yields the folder's own IShellFolder.
            int hrBind = desktopObj.BindToObject(folderPidl, IntPtr.Zero, ref iidSf, out psf);
            Console.Error.WriteLine($"[dump] BindToObject hr=0x{hrBind:X8} psf=0x{psf:X}");
            if (hrBind < 0 || psf == IntPtr.Zero)
            {
                return 12;
            }

            var assocCls = new Guid("A07034FD-6CAA-4954-AC3F-97A27216F98A");
            // The created object becomes the menu's association info.
            var assocIid = typeof(IQueryAssociations).GUID;
            int hrAssoc = AssocCreate(assocCls, ref assocIid, out assoc);
            Console.Error.WriteLine($"[dump] AssocCreate hr=0x{hrAssoc:X8}");
            if (hrAssoc < 0 || assoc == IntPtr.Zero)
            {
                return 12;
            }

            var assocObj = (IQueryAssociations)Marshal.GetObjectForIUnknown(assoc);
            // No flags and no ProgID key; a negative result ends the dump with 12.
            int hrInitQa = assocObj.Init(0, "Directory", IntPtr.Zero, ownerHwnd);
            Console.Error.WriteLine($"[dump] AssocInit hr=0x{hrInitQa:X8}");
            if (hrInitQa < 0)
            {
                return 12;
            }

            // cidl 0 with a null apidl describes a menu with no selection; no callback and no
            // extra keys are given, so item lookup relies on the association object.
            var dcmInfo = new DefContextMenu
            {
                hwnd = ownerHwnd,
                pcmcb = IntPtr.Zero,
                pidlFolder = folderPidl,
                psf = psf,
                cidl = 0,
                apidl = IntPtr.Zero,
                punkAssociationInfo = assoc,
                cKeys = 0,
                aKeys = IntPtr.Zero
            };
            // The import takes a raw pointer, so the structure is copied into unmanaged memory,
            // which finally frees after the call.
            dcmPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DefContextMenu>());
            Marshal.StructureToPtr(dcmInfo, dcmPtr, false);
            var iidCm = IID_IContextMenu;
            int hrDcm = SHCreateDefaultContextMenu(dcmPtr, ref iidCm, out dcm);
            Console.Error.WriteLine($"[dump] DefCM hr=0x{hrDcm:X8} cm=0x{dcm:X}");
            if (hrDcm < 0 || dcm == IntPtr.Zero)
            {
                return 12;
            }

            var cm = (IContextMenu)Marshal.GetObjectForIUnknown(dcm);
            menu = CreatePopupMenu();
            Console.Error.WriteLine("[dump] 即将 QueryContextMenu...");
            // The result is only logged; the item listing runs even if the query failed.
            int hrQ = cm.QueryContextMenu(menu, 0, IdFirst, 0xFFFF, 0);
            Console.Error.WriteLine($"[dump] QueryContextMenu hr=0x{hrQ:X8}");
            // The cast queries for IContextMenu3; a menu object without it simply skips the popup
            // message.
            if (cm is IContextMenu3 cm3)
            {
                cm3.HandleMenuMsg2(WM_INITMENUPOPUP, menu, IntPtr.Zero, out _);
            }
            int cnt = GetMenuItemCount(menu);
            Console.WriteLine($"COUNT={cnt}");
            // GetMenuItemID returns uint.MaxValue for an item that opens a submenu, reported as
            // sub=1; the printed id is raw, not made relative to IdFirst as in dump-one.
            for (uint i = 0; i < cnt; i++)
            {
                var id = GetMenuItemID(menu, (int)i);
                bool sub = id == uint.MaxValue;
                var sb = new StringBuilder(512);
                // Captions are read by position into a 512-character buffer, so longer ones are
                // cut off.
                GetMenuString(menu, i, sb, 512, MF_BYPOSITION);
                Console.WriteLine($"ITEM id={id} sub={(sub ? 1 : 0)} text={sb}");
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[dump] 异常: " + ex.Message);
            return 99;
        }
        finally
        {
            if (dcmPtr != IntPtr.Zero) Marshal.FreeHGlobal(dcmPtr);
            if (dcm != IntPtr.Zero) Marshal.Release(dcm);
            if (assoc != IntPtr.Zero) Marshal.Release(assoc);
            if (psf != IntPtr.Zero) Marshal.Release(psf);
            if (menu != IntPtr.Zero) DestroyMenu(menu);
            ILFree(folderPidl);
        }
    }

    /// <summary>
    /// Creates the handler for clsid, initializes it with the folder and data object, fills a fresh
    /// popup menu and prints each top-level item. A failed Initialize is only logged, as in
    /// ActivateAndFind, but a failed QueryContextMenu prints COUNT=0 and returns 11. A handler
    /// lacking either interface makes its cast throw, which is reported as 99.
    /// </summary>
    private static int RunDumpOne(Guid clsid, IntPtr folderPidl, IntPtr dataObject)
    {
        IntPtr menu = IntPtr.Zero;
        try
        {
            var type = Type.GetTypeFromCLSID(clsid);
            var instance = type == null ? null : Activator.CreateInstance(type);
            if (instance == null)
            {
                Console.Error.WriteLine("[one] 创建实例失败");
                return 12;
            }
            var init = (IShellExtInit)instance;
            int hrInit = init.Initialize(folderPidl, dataObject, IntPtr.Zero);
            Console.Error.WriteLine($"[one] Init hr=0x{hrInit:X8}");
            var cm = (IContextMenu)instance;
            menu = CreatePopupMenu();
            int hr = cm.QueryContextMenu(menu, 0, IdFirst, 0xFFFF, 0);
            Console.Error.WriteLine($"[one] Query hr=0x{hr:X8}");
            if (hr < 0)
            {
                Console.WriteLine("COUNT=0");
                return 11;
            }
            if (instance is IContextMenu3 cm3)
            {
                cm3.HandleMenuMsg2(WM_INITMENUPOPUP, menu, IntPtr.Zero, out _);
            }
            int cnt = GetMenuItemCount(menu);
            Console.WriteLine("COUNT=" + cnt);
            for (uint i = 0; i < cnt; i++)
            {
                var id = GetMenuItemID(menu, (int)i);
                bool sub = id == uint.MaxValue;
                var sb = new StringBuilder(512);
                GetMenuString(menu, i, sb, 512, MF_BYPOSITION);
                // Example: ID 0x8005 prints rel=5, the same offset InvokeItem would pass as the
                // verb; submenu entries print -1.
                long rel = sub ? -1 : (long)id - IdFirst;
                Console.WriteLine("ITEM rel=" + rel + " sub=" + (sub ? 1 : 0) + " text=" + sb);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[one] 异常: " + ex.Message);
            return 99;
        }
        finally
        {
            if (menu != IntPtr.Zero) DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Returns the item whose normalized caption equals the normalized target, or null on no match
    /// or any failure. An exact match wins over a case-insensitive one. Among several exact matches
    /// the last one wins, because exact is overwritten on each hit, while the first
    /// case-insensitive match is kept.
    /// </summary>
    private static FoundItem? ActivateAndFind(Guid clsid, IntPtr folderPidl, IntPtr dataObject, string targetText)
    {
        object? instance;
        try
        {
            // Creation failures are caught on their own and give null, which Run reports as no
            // match with exit code 10.
            var type = Type.GetTypeFromCLSID(clsid);
            instance = type != null ? Activator.CreateInstance(type) : null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("创建失败 " + clsid + ": " + ex.Message);
            return null;
        }
        if (instance == null)
        {
            return null;
        }

        IntPtr menu = IntPtr.Zero;
        FoundItem? found = null;
        try
        {
            var init = (IShellExtInit)instance;
            int hrInit = init.Initialize(folderPidl, dataObject, IntPtr.Zero);
            // A failed Initialize is only logged; the menu is still queried.
            if (hrInit < 0)
            {
                Console.Error.WriteLine("IShellExtInit 失败 " + clsid + " 0x" + hrInit.ToString("X8"));
            }

            var cm = (IContextMenu)instance;
            menu = CreatePopupMenu();
            int hrQuery = cm.QueryContextMenu(menu, 0, IdFirst, 0xFFFF, 0);
            if (hrQuery < 0)
            {
                Console.Error.WriteLine("QueryContextMenu 失败 " + clsid + " 0x" + hrQuery.ToString("X8"));
                return null;
            }

            if (instance is IContextMenu3 cm3)
            {
                cm3.HandleMenuMsg2(WM_INITMENUPOPUP, menu, IntPtr.Zero, out _);
            }

            FoundItem? exact = null, ciMatch = null;
            string targetNorm = NormalizeForMatch(targetText);
            int count = GetMenuItemCount(menu);
            for (uint i = 0; i < count; i++)
            {
                var id = GetMenuItemID(menu, (int)i);
                // Submenu entries are skipped, so items inside submenus are never searched.
                if (id == uint.MaxValue)
                {
                    continue;
                }
                var sb = new StringBuilder(256);
                GetMenuString(menu, i, sb, 256, MF_BYPOSITION);
                string text = sb.ToString();
                // Every candidate shares the same handler and menu handle; only the returned one
                // keeps them in use.
                var candidate = new FoundItem { Menu = cm, PopupMenu = menu, RelativeOffset = id - IdFirst, Text = text };
                string candidateNorm = NormalizeForMatch(text);
                if (candidateNorm == targetNorm)
                {
                    exact = candidate;
                }
                else if (ciMatch == null && string.Equals(candidateNorm, targetNorm, StringComparison.OrdinalIgnoreCase))
                {
                    ciMatch = candidate;
                }
            }

            found = exact ?? ciMatch;
            return found;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("激活异常 " + clsid + ": " + ex.Message);
            return null;
        }
        finally
        {
            // A found item takes the menu along and it is destroyed once the item is used; on no
            // match or any failure it is destroyed here.
            if (found == null && menu != IntPtr.Zero) DestroyMenu(menu);
        }
    }

    // 忽略尾部的访问键助记符 `(&X)` 与空白差异。
    private static string NormalizeForMatch(string text)
    {
        // Null or empty text normalizes to the empty string.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // Example: "Send to (&N)" loses "(&N)" here, giving "Send to ", and the loop below removes
        // the spaces, giving "Sendto", which equals the normalized target "Send to".
        string stripped = AccessSuffixRegex.Replace(text, string.Empty);
        var sb = new StringBuilder(stripped.Length);
        // Whitespace is removed everywhere, not only at the ends, so "Send to" and "Sendto"
        // compare equal.
        foreach (char c in stripped)
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Invokes the found item using its offset as the verb, with the cursor position and working
    /// directory filled in, and returns the handler's HRESULT. It destroys the item's popup menu on
    /// every path, so a FoundItem can be invoked only once.
    /// </summary>
    private static int InvokeItem(FoundItem item, IntPtr ownerHwnd, string workingDirectory)
    {
        // One unmanaged Unicode copy serves both directory fields; it is freed in finally after
        // InvokeCommand returns.
        IntPtr dirPtr = Marshal.StringToHGlobalUni(workingDirectory);
        IntPtr cmiPtr = IntPtr.Zero;
        try
        {
            // The cursor position becomes the invoke point, which the handler reads because of the
            // point flag.
            GetCursorPos(out var pt);
            var info = new CmInvokeCommandInfoEx
            {
                cbSize = Marshal.SizeOf<CmInvokeCommandInfoEx>(),
                fMask = CMIC_MASK_UNICODE | CMIC_MASK_PTINVOKE,
                hwnd = ownerHwnd,
                // 使用相对偏移作为动词。
                lpVerb = (IntPtr)item.RelativeOffset,
                lpVerbW = (IntPtr)item.RelativeOffset,
                nShow = SW_SHOWNORMAL,
                lpDirectory = dirPtr,
                lpDirectoryW = dirPtr,
                ptInvoke = pt
            };
            // cbSize is the extended size, which tells the handler that the W fields and ptInvoke
            // are present; fields not set stay zero, so there are no parameters, title, hotkey or
            // icon.
            cmiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<CmInvokeCommandInfoEx>());
            Marshal.StructureToPtr(info, cmiPtr, false);
            return item.Menu.InvokeCommand(cmiPtr);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Invoke 异常: " + ex.Message);
            // A negative HRESULT, so Run maps it to exit code 11.
            return unchecked((int)0x80004005);
        }
        finally
        {
            if (cmiPtr != IntPtr.Zero) Marshal.FreeHGlobal(cmiPtr);
            Marshal.FreeHGlobal(dirPtr);
            DestroyMenu(item.PopupMenu);
        }
    }

    /// <summary>
    /// Holds a matched item: the handler that owns the command, the popup menu it was built into
    /// (which whoever uses the item must destroy), the offset from IdFirst and the caption as read.
    /// </summary>
    private sealed class FoundItem
    {
        public IContextMenu Menu = null!;
        public IntPtr PopupMenu;
        public uint RelativeOffset;
        public string Text = string.Empty;
    }

    /// <summary>
    /// Sequential Unicode layout copied by StructureToPtr, so field order and sizes must stay
    /// aligned with the native extended invoke structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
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
        public Point ptInvoke;
    }

    /// <summary>
    /// Two 32-bit coordinates in the native POINT layout, filled by GetCursorPos and passed as
    /// ptInvoke.
    /// </summary>
    private struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Returns an absolute PIDL that the caller frees with ILFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHParseDisplayName(string pszName, IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHBindToParent(IntPtr pidl, ref Guid riid, out IntPtr ppv, out IntPtr ppidlLast);

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHCreateDataObject(IntPtr pidlFolder, uint cidl, [In] IntPtr[] apidl, IntPtr pdtFrom, ref Guid riid, out IntPtr ppv);

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern void ILFree(IntPtr pidl);

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern IntPtr CreatePopupMenu();

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern bool DestroyMenu(IntPtr hMenu);

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern int GetMenuItemCount(IntPtr hMenu);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetMenuItemID(IntPtr hMenu, int nPos);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetMenuString(IntPtr hMenu, uint uIDItem, StringBuilder lpString, int nMaxCount, uint uFlag);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point lpPoint);

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHGetDesktopFolder(out IntPtr pshf);

    [DllImport("shell32.dll", PreserveSig = true)]
    private static extern int SHCreateDefaultContextMenu(IntPtr pdcm, ref Guid riid, out IntPtr ppv);

    [DllImport("shlwapi.dll", PreserveSig = true)]
    private static extern int AssocCreate([In] Guid clsid, ref Guid riid, out IntPtr ppv);

    /// <summary>
    /// Sequential layout passed by pointer to SHCreateDefaultContextMenu; field order and sizes
    /// must match the native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DefContextMenu
    {
        public IntPtr hwnd;
        public IntPtr pcmcb;
        public IntPtr pidlFolder;
        public IntPtr psf;
        public uint cidl;
        public IntPtr apidl;
        public IntPtr punkAssociationInfo;
        public uint cKeys;
        public IntPtr aKeys;
    }

    /// <summary>
    /// Calls go by vtable slot, so method order must follow the native interface; GetCommandString
    /// is declared only to complete it.
    /// </summary>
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
        int GetCommandString(IntPtr id, uint uType, IntPtr pReserved, IntPtr pszName, int cchMax);
    }

    /// <summary>
    /// Interop interfaces do not inherit slots, so the base methods are redeclared first;
    /// HandleMenuMsg is listed only to keep HandleMenuMsg2 at its native slot.
    /// </summary>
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
        int GetCommandString(IntPtr id, uint uType, IntPtr pReserved, IntPtr pszName, int cchMax);
        [PreserveSig]
        int HandleMenuMsg(uint uMsg, IntPtr wParam, IntPtr lParam);
        [PreserveSig]
        int HandleMenuMsg2(uint uMsg, IntPtr wParam, IntPtr lParam, out IntPtr plResult);
    }

    /// <summary>
    /// Only Init is declared; it is the first method after IUnknown, so no later slots are needed.
    /// </summary>
    [ComImport]
    [Guid("C46CA590-3C3F-11D2-BEE6-0000F805CA57")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IQueryAssociations
    {
        [PreserveSig]
        int Init(uint flags, [MarshalAs(UnmanagedType.LPWStr)] string pszAssoc, IntPtr hkProgId, IntPtr hwnd);
    }

    [ComImport]
    [Guid("000214E8-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellExtInit
    {
        [PreserveSig]
        int Initialize(IntPtr pidlFolder, IntPtr pDataObj, IntPtr hkeyProgId);
    }

    /// <summary>
    /// The first three IShellFolder methods are declared so BindToObject sits at its native slot;
    /// ParseDisplayName and EnumObjects are not called.
    /// </summary>
    [ComImport]
    [Guid("000214E6-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellFolderBind
    {
        [PreserveSig]
        int ParseDisplayName(IntPtr hwnd, IntPtr pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out uint pchEaten, out IntPtr ppidl, ref uint pdwAttributes);
        [PreserveSig]
        int EnumObjects(IntPtr hwnd, int grfFlags, out IntPtr ppenumIDList);
        [PreserveSig]
        int BindToObject(IntPtr pidl, IntPtr pbc, ref Guid riid, out IntPtr ppv);
    }
}
