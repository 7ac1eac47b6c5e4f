/*
 * Records in a workspace JSON file that a mount executable ended with one of two accepted exit
 * codes, along with its full path and a version fingerprint of it and nearby DISM libraries. The
 * record is written to a uniquely named temp file and then moved over the cache file, so the file
 * is replaced in one move rather than written in place. TryRecordUnavailable wraps this and turns
 * I/O, access and invalid-data failures into a log line and a false result.
 */
using System.Diagnostics;

namespace Tiny11Builder.Core;

internal static class MountOptimizationCache
{
    private static string CacheFile(string workspace) => Path.Combine(PathSafety.Full(workspace), "mount-optimization.json");

    public static void RecordUnavailable(string workspace, string executable, int exitCode)
    {
        // A missing executable records nothing and returns before the exit-code check, so a bad
        // code with a missing file does not throw.
        if (!File.Exists(executable)) return;
        if (exitCode is not (87 or 4350)) throw new ArgumentOutOfRangeException(nameof(exitCode));
        var file = CacheFile(workspace);
        PathSafety.RejectReparsePoints(file);
        var entry = new Entry(Path.GetFullPath(executable), VersionOf(executable), exitCode);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(entry, JsonDefaults.Options));
            // On success the temp file no longer exists, so the cleanup below only acts when the
            // write or move failed.
            File.Move(temp, file, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    public static bool TryRecordUnavailable(string workspace, string executable, int exitCode, Action<string> log)
    {
        // Checked before the try so a bad code surfaces as an exception instead of being logged as
        // a cache failure.
        if (exitCode is not (87 or 4350)) throw new ArgumentOutOfRangeException(nameof(exitCode));
        try
        {
            RecordUnavailable(workspace, executable, exitCode);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            log($"The mount-optimization advisory cache could not be updated ({ex.GetType().Name}: {ex.Message}). The build continues with a normal mount; a later opt-in run may probe again.");
            return false;
        }
    }

    private static string VersionOf(string executable)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(executable))!;
        var components = new[] { executable, Path.Combine(directory, "wimgapi.dll"), Path.Combine(directory, "DismApi.dll"), Path.Combine(directory, @"Dism\dismcore.dll") };
        // Components that do not exist are skipped, giving something like
        // "name:version|wimgapi.dll:version", so adding or removing a library changes the
        // fingerprint.
        return string.Join("|", components.Where(File.Exists).Select(file => Path.GetFileName(file) + ":" + FileVersionInfo.GetVersionInfo(file).FileVersion));
    }

    private sealed record Entry(string Tool, string Version, int ExitCode);
}
