/*
 * Builds the list of files and folders in a mounted image that may be removed directly, and checks
 * such mount-relative paths. Read gathers three sources in order: fixed folders offered whole,
 * one-level listings of bounded folders, and a full walk of SystemApps and WindowsApps. Every item
 * is a FilePayload with a warning detail. Paths from the listings and the walk are made relative
 * to the mount and filtered through IsValidPath. Duplicates are dropped at the end.
 */
using System.Runtime.Versioning;

namespace Tiny11Builder.Core;

public static class FilePayloadCatalog
{
    /// <summary>
    /// Each folder present in the mount becomes one item covering its entire tree.
    /// </summary>
    private static readonly string[] Folders =
    [
        @"Windows\SysWOW64",
        @"Windows\Microsoft.NET",
        @"Windows\assembly",
        @"Windows\IME",
        @"Windows\Speech",
        @"Windows\Speech_OneCore",
        @"Windows\OCR",
        @"Windows\Web",
        @"Windows\Help",
        @"Windows\Media",
        @"Windows\Cursors",
        @"Windows\System32\WindowsPowerShell",
        @"Windows\System32\spool",
        @"Windows\System32\Recovery",
        @"Windows\System32\InputMethod",
        @"Program Files (x86)\Common Files",
        @"Program Files\Common Files"
    ];

    /// <summary>
    /// Accepts only backslash-separated relative paths with at least two segments under Windows,
    /// Program Files, Program Files (x86) or ProgramData. For example, "Windows\Fonts\arial.ttf"
    /// passes, "Windows" fails with one segment, and "C:\Windows\x" fails on the colon.
    /// </summary>
    public static bool IsValidPath(string path)
    {
        // Colons rule out drive letters and alternate data streams; forward slashes and rooted
        // paths are also refused.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('/') || path.Contains(':') || Path.IsPathRooted(path))
            return false;
        var parts = path.Split('\\');
        // Rejected segments include empty ones (as in "Windows\\Fonts"), dot segments, segments
        // ending in a space or dot, and those with invalid filename characters.
        if (parts.Length < 2 || parts.Any(part => part is "" or "." or ".." || part != part.TrimEnd(' ', '.') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return false;
        if (!new[] { "Windows", "Program Files", "Program Files (x86)", "ProgramData" }.Contains(parts[0], StringComparer.OrdinalIgnoreCase))
            return false;

        // System32 itself and the config hive folder with everything under it are excluded, while
        // other System32 children pass. The trailing backslash keeps a name such as "configX" from
        // matching.
        return !path.Equals(@"Windows\System32", StringComparison.OrdinalIgnoreCase)
            && !path.Equals(@"Windows\System32\config", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith(@"Windows\System32\config\", StringComparison.OrdinalIgnoreCase);
    }

    [SupportedOSPlatform("windows")]
    internal static IReadOnlyList<ImageInventoryItem> Read(string mount)
    {
        var items = new List<ImageInventoryItem>();

        foreach (var folder in Folders)
            if (Directory.Exists(Path.Combine(mount, folder)))
                items.Add(new ImageInventoryItem(ImageItemKind.FilePayload, folder, "Folder and all children. Direct removal bypasses servicing and can break Windows, input or applications.", true));

        // Subfolders=true lists immediate subfolders; false lists immediate files only. Neither recurses.
        var bounded = new (string Folder, bool Subfolders)[]
        {
            (@"Windows\System32", false), (@"Windows\System32\drivers", false), (@"Windows\Fonts", false), (@"Windows\SystemResources", false),
            (@"Windows\System32\DriverStore\FileRepository", true), (@"Windows\assembly", true), (@"Windows\WinSxS\Manifests", false)
        };
        // Each bounded folder is listed one level deep, so its size stays limited to the direct
        // entries.
        foreach (var source in bounded)
        {
            var root = Path.Combine(mount, source.Folder);
            if (!Directory.Exists(root))
                continue;
            // The root is checked before any of its entries are enumerated.
            PathSafety.RejectReparsePoints(root);
            foreach (var path in source.Subfolders ? Directory.EnumerateDirectories(root) : Directory.EnumerateFiles(root))
            {
                var relative = Path.GetRelativePath(mount, path);
                // Entries that fail the path rules are skipped silently.
                if (!IsValidPath(relative))
                    continue;
                ImageFileAccess.ValidateFile(path);
                // The size uses N0 formatting, so 1234567 appears as "1,234,567" with
                // culture-dependent separators.
                var detail = source.Subfolders ? "Folder and all children." : $"Logical file size: {new FileInfo(path).Length:N0} bytes; hard links may share data.";
                items.Add(new ImageInventoryItem(ImageItemKind.FilePayload, relative, detail + " Direct removal can break boot, drivers, rendering, languages or applications.", true));
            }
        }

        foreach (var selected in new[] { @"Windows\SystemApps", @"Program Files\WindowsApps" })
        {
            var root = Path.Combine(mount, selected);
            if (!Directory.Exists(root))
                continue;
            PathSafety.RejectReparsePoints(root);
            // An explicit stack walks the tree depth-first without recursion.
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.TryPop(out var current))
            {
                foreach (var path in Directory.EnumerateFileSystemEntries(current))
                {
                    var attributes = File.GetAttributes(path);
                    var relative = Path.GetRelativePath(mount, path);
                    // An invalid directory is neither listed nor pushed, so its subtree is never
                    // walked.
                    if (!IsValidPath(relative))
                        continue;
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        // Directory reparse points are neither listed nor descended, so the walk
                        // does not follow links out of the tree.
                        if ((attributes & FileAttributes.ReparsePoint) == 0)
                        {
                            pending.Push(path);
                            items.Add(new ImageInventoryItem(ImageItemKind.FilePayload, relative, "Folder and all children; removing packaged resources or frameworks can break the shell and applications.", true));
                        }
                    }
                    else
                    {
                        ImageFileAccess.ValidateFile(path);
                        items.Add(new ImageInventoryItem(ImageItemKind.FilePayload, relative, $"Logical file size: {new FileInfo(path).Length:N0} bytes; package/framework dependency, not automatically verified.", true));
                    }
                }
            }
        }

        // DistinctBy keeps the first item for each Identity, compared case-insensitively, so items
        // from earlier sources win.
        return items.DistinctBy(item => item.Identity, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
