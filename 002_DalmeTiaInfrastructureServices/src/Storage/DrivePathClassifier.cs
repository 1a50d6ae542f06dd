/*
 * Decides whether a path lives on removable or external storage by reducing it to its drive root
 * and classifying that root once. Removable and optical drives count directly; on Windows a fixed
 * drive is opened as a volume and its storage bus type is read with DeviceIoControl; any failure
 * counts as not external.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DalmeTia.Infrastructure.Services.Storage;

/// <summary>
/// 判断路径是否位于外接或可移动设备上（U 盘、光驱、USB/1394/SD 总线上的"固定"磁盘）。
/// 结果按驱动器根缓存；设备变化后由调用方 <see cref="ClearCache"/>。
/// </summary>
public static class DrivePathClassifier
{
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const int BusTypeOffset = 28;
    private static readonly int[] ExternalBusTypes = [4 /* 1394 */, 7 /* USB */, 0xC /* SD */, 0xD /* MMC */];
    /// <summary>
    /// Keyed by drive root such as "D:\", case-insensitively; entries stay until ClearCache.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>路径所在驱动器是否为外接或可移动设备；无法判断时为 false。</summary>
    public static bool IsExternalOrRemovable(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string? root;
        try
        {
            // "D:\work\a.txt" gives the root "D:\"; a relative path is first resolved against the
            // current directory, and a malformed path lands in the catch.
            root = Path.GetPathRoot(Path.GetFullPath(path));
        }
        catch (Exception)
        {
            return false;
        }

        // Under concurrent calls GetOrAdd may run Classify more than once for the same root, but
        // only one result is kept.
        return !string.IsNullOrEmpty(root) && Cache.GetOrAdd(root, Classify);
    }

    /// <summary>清空按驱动器缓存的结果。</summary>
    public static void ClearCache() => Cache.Clear();

    private static bool Classify(string root)
    {
        try
        {
            var drive = new DriveInfo(root);
            return drive.DriveType switch
            {
                DriveType.Removable or DriveType.CDRom => true,
                DriveType.Fixed => OperatingSystem.IsWindows() && IsOnExternalBus(root),
                _ => false,
            };
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>读取卷的 STORAGE_DEVICE_DESCRIPTOR.BusType。</summary>
    private static bool IsOnExternalBus(string root)
    {
        // "D:\" becomes "\\.\D:", the volume device name that CreateFileW opens.
        var volume = @"\\.\" + root.TrimEnd('\\', '/');
        // Desired access 0 asks for no read or write rights; the handle is used only for the
        // property query.
        using var handle = CreateFileW(volume, 0, 3 /* read | write share */, nint.Zero, 3 /* OPEN_EXISTING */, 0, nint.Zero);
        if (handle.IsInvalid)
        {
            return false;
        }

        // STORAGE_PROPERTY_QUERY: PropertyId = StorageDeviceProperty (0), QueryType = PropertyStandardQuery (0).
        var query = new byte[12];
        var descriptor = new byte[1024];
        if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, query, query.Length, descriptor, descriptor.Length, out var returned, nint.Zero)
            || returned < BusTypeOffset + 4)
        {
            return false;
        }

        return ExternalBusTypes.Contains(BitConverter.ToInt32(descriptor, BusTypeOffset));
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer, int nInBufferSize,
        byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, nint lpOverlapped);
}
