/*
 * Turns a user-chosen source path into a root folder of Windows installation files and reads facts
 * from that media. A folder path is used as it is. Any other path is attached as an ISO through
 * the virtual disk API, and the drive letter Windows assigns becomes the root, with the disk
 * handle held until Dispose. InstallationMedia then finds install.wim or install.esd under a root
 * and maps the WIM header's compression flags to a /Compress argument.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;

namespace Tiny11Builder.Core;

[SupportedOSPlatform("windows")]
public sealed class MediaSourceFactory : IMediaSourceFactory
{
    /// <summary>
    /// Anything that is not an existing folder, including a missing path, is opened as an ISO, so a
    /// wrong path shows up as an Open ISO error.
    /// </summary>
    public IMediaSource Open(string path) => Directory.Exists(path) ? new FolderMedia(path) : new IsoMedia(path);
}

public sealed class FolderMedia(string path) : IMediaSource
{
    public string RootPath { get; } = path;
    public void Dispose() { }
}

[SupportedOSPlatform("windows")]
public sealed class IsoMedia : IMediaSource
{
    private readonly SafeFileHandle handle;

    [StructLayout(LayoutKind.Sequential)]
    private struct VirtualStorageType { public uint DeviceId; public Guid VendorId; }
    [StructLayout(LayoutKind.Sequential)]
    private struct AttachParameters { public uint Version; public uint Reserved; }
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint OpenVirtualDisk(ref VirtualStorageType type, string path, uint access, uint flags, nint parameters, out SafeFileHandle handle);
    [DllImport("virtdisk.dll")]
    private static extern uint AttachVirtualDisk(SafeFileHandle handle, nint security, uint flags, uint providerFlags, ref AttachParameters parameters, nint overlapped);
    [DllImport("virtdisk.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetVirtualDiskPhysicalPath(SafeFileHandle handle, ref uint size, StringBuilder path);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint QueryDosDevice(string name, StringBuilder target, int max);

    public string RootPath { get; }
    /// <summary>
    /// Opens the image and attaches it only if it has no physical path yet. It then polls up to 50
    /// times, 100 ms apart (about five seconds), for a drive whose DOS device target equals the
    /// disk's device path.
    /// </summary>
    public IsoMedia(string path)
    {
        var type = new VirtualStorageType { DeviceId = 1, VendorId = new Guid("EC984AEC-A0F9-47E9-901F-71415A66345B") };
        Check(OpenVirtualDisk(ref type, path, 0x000D0000, 0, 0, out handle), "Open ISO");
        // Any failure after opening, including the timeout, disposes the handle before rethrowing.
        try
        {
            uint size = 2048;
            var physicalPath = new StringBuilder(1024);
            if (GetVirtualDiskPhysicalPath(handle, ref size, physicalPath) != 0)
            {
                var parameters = new AttachParameters { Version = 1 };
                Check(AttachVirtualDisk(handle, 0, 0x00000001, 0, ref parameters, 0), "Attach ISO read-only");
            }
            for (var i = 0; i < 50; i++)
            {
                // size is reset on each try because the call writes back into it.
                size = 2048; physicalPath.Clear();
                if (GetVirtualDiskPhysicalPath(handle, ref size, physicalPath) == 0)
                {
                    // The first four characters of the physical path are dropped and \Device\ is
                    // put in front, so it can be compared with what QueryDosDevice returns for
                    // each two-character drive name such as E:.
                    var device = @"\Device\" + physicalPath.ToString()[4..];
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        var target = new StringBuilder(1024);
                        if (QueryDosDevice(drive.Name[..2], target, target.Capacity) != 0
                            && target.ToString().Equals(device, StringComparison.OrdinalIgnoreCase)
                            && drive.IsReady)
                        {
                            RootPath = drive.RootDirectory.FullName;
                            return;
                        }
                    }
                }
                Thread.Sleep(100);
            }
            throw new IOException("The ISO attached but Windows did not assign a readable drive letter.");
        }
        catch { handle.Dispose(); throw; }
    }

    private static void Check(uint code, string operation)
    {
        if (code != 0) throw new System.ComponentModel.Win32Exception((int)code, operation);
    }

    public void Dispose() => handle.Dispose();
}

public static class InstallationMedia
{
    /// <summary>
    /// Example: flags 0x20002 mask to 0x20000 and give /Compress:fast. A masked value of zero gives
    /// /Compress:none only while bit value 2 is clear; otherwise the image is refused. A file
    /// shorter than 24 bytes fails in ReadExactly.
    /// </summary>
    public static string SourceCompression(string imageFile)
    {
        using var stream = File.OpenRead(imageFile);
        Span<byte> header = stackalloc byte[24];
        stream.ReadExactly(header);
        if (!header[..8].SequenceEqual("MSWIM\0\0\0"u8)) throw new InvalidDataException("The installation image has no valid WIM/ESD header.");
        // The flags are the little-endian 32-bit value at byte 16 of the header.
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(header[16..]);
        return (flags & 0xE0000u) switch { 0x40000u => "/Compress:max", 0x20000u or 0x80000u => "/Compress:fast", 0 when (flags & 2u) == 0 => "/Compress:none", _ => throw new InvalidDataException("The installation image uses unsupported compression.") };
    }

    /// <summary>
    /// boot.wim must exist. install.wim is chosen when both it and install.esd are present.
    /// </summary>
    public static string ImageFile(string root)
    {
        if (!File.Exists(Path.Combine(root, @"sources\boot.wim"))) throw new InvalidDataException("The source is not complete Windows installation media: boot.wim is missing.");
        foreach (var name in new[] { "install.wim", "install.esd" }) { var file = Path.Combine(root, "sources", name); if (File.Exists(file)) return file; }
        throw new InvalidDataException("install.wim or install.esd is required. Split SWM media is not supported.");
    }
}
