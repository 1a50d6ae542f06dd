/*
 * Creates hard and symbolic links and reports every outcome, exceptions included, as a LinkResult
 * with a displayable message instead of throwing. Both methods check that the target exists and
 * that nothing already occupies the link path before calling the platform.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DalmeTia.Infrastructure.Services.Links;

/// <summary>创建链接的结果；成功与失败都带有可直接显示的说明。</summary>
public sealed record LinkResult(bool Success, string Message);

/// <summary>硬链接与符号链接的创建。</summary>
public sealed class LinkService
{
    /// <summary>为文件创建硬链接（同一卷内）。</summary>
    public LinkResult CreateHardLink(string linkPath, string targetPath)
    {
        try
        {
            // File.Exists is false for a folder, so a folder target is rejected here.
            if (!File.Exists(targetPath))
            {
                return new LinkResult(false, $"硬链接的目标文件不存在：{targetPath}");
            }

            if (File.Exists(linkPath) || Directory.Exists(linkPath))
            {
                return new LinkResult(false, $"同名项目已存在：{Path.GetFileName(linkPath)}");
            }

            // The two native calls take their paths in opposite order: CreateHardLinkW takes the
            // new name first, link takes the existing file first.
            var created = OperatingSystem.IsWindows()
                ? CreateHardLinkW(linkPath, targetPath, nint.Zero)
                : link(targetPath, linkPath) == 0;
            if (!created)
            {
                // Returns the code saved after the latest P/Invoke marked SetLastError, so it has
                // to be read before any other such call.
                var error = Marshal.GetLastPInvokeError();
                return new LinkResult(false, $"创建硬链接失败：{new Win32Exception(error).Message}");
            }

            return new LinkResult(true, $"已创建硬链接：{Path.GetFileName(linkPath)}");
        }
        catch (Exception ex)
        {
            return new LinkResult(false, $"创建硬链接失败：{ex.Message}");
        }
    }

    /// <summary>创建指向文件或文件夹的符号链接（Windows 上需要管理员或开发者模式）。</summary>
    public LinkResult CreateSymbolicLink(string linkPath, string targetPath, bool isDirectory)
    {
        try
        {
            if (!File.Exists(targetPath) && !Directory.Exists(targetPath))
            {
                return new LinkResult(false, $"符号链接的目标不存在：{targetPath}");
            }

            if (File.Exists(linkPath) || Directory.Exists(linkPath))
            {
                return new LinkResult(false, $"同名项目已存在：{Path.GetFileName(linkPath)}");
            }

            // The caller's isDirectory picks the kind of link; the actual kind of the target is
            // not consulted.
            if (isDirectory)
            {
                Directory.CreateSymbolicLink(linkPath, targetPath);
            }
            else
            {
                File.CreateSymbolicLink(linkPath, targetPath);
            }

            return new LinkResult(true, $"已创建符号链接：{Path.GetFileName(linkPath)}");
        }
        catch (Exception ex)
        {
            return new LinkResult(false, $"创建符号链接失败：{ex.Message}");
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    [DllImport("libc", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);
}
