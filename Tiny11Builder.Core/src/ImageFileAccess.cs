/*
 * Checks, validates and deletes entries under a mounted offline image through raw Win32 handles
 * that open a reparse point itself rather than its target. Exists and ValidateFile only inspect.
 * DeleteEntry first runs ValidateFile, then re-reads the attribute tag on the same handle it
 * deletes through, so the check and the deletion concern one object. Only the WIM and WOF reparse
 * tags are accepted; any other tag raises InvalidDataException. Every path passes through
 * ExtendedPath before it reaches CreateFileW.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Tiny11Builder.Core;

/// <summary>Opens offline image entries without following a reparse point.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ImageFileAccess
{
    private const uint Wof = 0x80000017, Wim = 0x80000008;
    [StructLayout(LayoutKind.Sequential)] private struct AttributeTagInfo { public uint Attributes, Tag; }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint sharing, nint security,
        uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint control, nint input, int inputSize,
        byte[] output, int outputSize, out int returned, nint overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int informationClass, ref uint information, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int informationClass,
        out AttributeTagInfo information, int size);

    public static bool Exists(string path)
    {
        // Opens with read-attributes access, read/write/delete sharing and OPEN_EXISTING.
        // 0x02200000 combines backup semantics, so directories open too, with open-reparse-point,
        // so a link is tested itself rather than its target.
        using var handle = CreateFile(ExtendedPath(path), 0x80, 7, 0, 3, 0x02200000, 0);
        if (!handle.IsInvalid) return true;
        int error = Marshal.GetLastWin32Error();
        // Only file-not-found and path-not-found mean the entry is absent; any other failure, such
        // as access denied, is thrown instead of being reported as false.
        if (error is 2 or 3) return false;
        throw new Win32Exception(error, $"Cannot inspect offline entry: {path}");
    }

    public static void ValidateFile(string path)
    {
        // Entries without the reparse bit need no tag check and return before any handle is
        // opened.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) return;
        using var handle = CreateFile(ExtendedPath(path), 0, 7, 0, 3, 0x02200000, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot inspect offline image file: {path}");
        // 16 KB is the largest buffer FSCTL_GET_REPARSE_POINT (0x000900A8) can fill, and the
        // reparse tag is the first four bytes of what it returns.
        var buffer = new byte[16 * 1024];
        if (!DeviceIoControl(handle, 0x000900A8, 0, 0, buffer, buffer.Length, out _, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot read offline image reparse tag: {path}");
        uint tag = BitConverter.ToUInt32(buffer, 0);
        if (tag != Wim && tag != Wof)
            throw new InvalidDataException($"Refusing to follow non-image reparse point: {path} (tag {tag:X8}).");
    }

    public static void DeleteEntry(string path)
    {
        ValidateFile(path);
        using var handle = CreateFile(ExtendedPath(path), 0x00010080, 7, 0, 3, 0x02200000, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot open offline entry for deletion: {path}");
        // Class 9 (FileAttributeTagInfo) reads the attributes and tag through the deletion handle
        // itself, so an entry swapped after ValidateFile's path-based check is still caught.
        if (!GetFileInformationByHandleEx(handle, 9, out var attributes, Marshal.SizeOf<AttributeTagInfo>()))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot inspect offline deletion handle: {path}");
        if ((attributes.Attributes & (uint)FileAttributes.ReparsePoint) != 0 && attributes.Tag is not Wim and not Wof)
            throw new InvalidDataException($"Refusing to delete non-image reparse point: {path} (tag {attributes.Tag:X8}).");
        // These FileDispositionInfoEx (class 21) flags include delete and ignore-read-only; the
        // entry is removed when the handle closes at the end of the method.
        uint flags = 0x15;
        if (!SetFileInformationByHandle(handle, 21, ref flags, 4))
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot delete offline entry: {path}");
    }

    private static string ExtendedPath(string path)
    {
        string full = Path.GetFullPath(path);
        // An already-prefixed path passes unchanged. Otherwise C:\mount\Windows becomes
        // \\?\C:\mount\Windows, which lifts the MAX_PATH limit and stops further path
        // normalization.
        return full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full : @"\\?\" + full;
    }
}
