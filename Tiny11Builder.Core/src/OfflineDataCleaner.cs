using System.Runtime.Versioning;

namespace Tiny11Builder.Core;

/// <summary>
/// Empties folders of an offline image that hold only caches, logs and leftovers. The folders
/// themselves stay, because Windows expects them.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class OfflineDataCleaner
{
    private static readonly (string Name, string Folder)[] Targets =
    [
        ("Windows Update downloads", @"Windows\SoftwareDistribution\Download"),
        ("Temporary files", @"Windows\Temp"),
        ("Servicing logs", @"Windows\Logs\CBS"),
        ("DISM logs", @"Windows\Logs\DISM"),
        ("Component store backups", @"Windows\WinSxS\Backup"),
        ("Component store pending deletions", @"Windows\WinSxS\Temp\PendingDeletes"),
        ("Prefetch files", @"Windows\Prefetch"),
        ("Recycle Bin", "$Recycle.Bin"),
    ];

    /// <summary>
    /// Each folder is measured before it is emptied, so the result gives the logical size removed.
    /// Cancelling partway leaves the earlier folders emptied.
    /// </summary>
    public IReadOnlyList<ImageCleanupResult> Clean(string mount, Action<string> log, CancellationToken token)
    {
        ImageOperations.RequireOwnedMount(mount);
        var results = new List<ImageCleanupResult>();
        using var privileges = new ImageOperations.PrivilegeScope();
        foreach (var (name, relative) in Targets)
        {
            token.ThrowIfCancellationRequested();
            var folder = Path.Combine(mount, relative);
            if (!ImageFileAccess.Exists(folder))
            {
                log("Not present: " + relative);
                continue;
            }
            PathSafety.RejectReparsePoints(folder);
            var entries = Directory.GetFileSystemEntries(folder);
            var (files, bytes) = entries.Aggregate((Files: 0, Bytes: 0L), (total, entry) => Add(total, Measure(entry)));
            foreach (var entry in entries) ImageOperations.DeleteTree(entry, token: token);
            log($"Removed redundant data ({name}): {relative}, {files:N0} files, {bytes:N0} bytes.");
            results.Add(new(name, files, bytes));
        }
        return results;
    }

    /// <summary>Checked like DeleteTree, so no foreign reparse point is followed.</summary>
    private static (int Files, long Bytes) Measure(string path)
    {
        ImageFileAccess.ValidateFile(path);
        return (File.GetAttributes(path) & FileAttributes.Directory) != 0
            ? Directory.EnumerateFileSystemEntries(path).Aggregate((Files: 0, Bytes: 0L), (total, child) => Add(total, Measure(child)))
            : (1, new FileInfo(path).Length);
    }

    private static (int Files, long Bytes) Add((int Files, long Bytes) left, (int Files, long Bytes) right) =>
        (left.Files + right.Files, left.Bytes + right.Bytes);
}
