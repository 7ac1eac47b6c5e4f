/*
 * Services a mounted offline Windows image that sits inside a build's job folder. It lists
 * services, system apps and component folders, deletes selected payload files and folders,
 * disables or deletes services in the image's SYSTEM hive, and trims component-store folders. The
 * public methods that read or change the image start with RequireOwnedMount. Payload deletions in
 * this class go through Remove, which keeps the target inside the mount and then walks it with
 * DeleteTree. PrivilegeScope enables backup and restore privileges for the process and holds a
 * process-wide lock from its construction until Dispose, so scopes on different threads run one at
 * a time.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

[SupportedOSPlatform("windows")]
public sealed class ImageOperations : IImageOperations
{
    /// <summary>
    /// WinSxS folder names that TrimCore keeps. A name must match one of these exactly, ignoring
    /// case; unlike CoreRuntimePattern, a partial match does not count.
    /// </summary>
    private static readonly HashSet<string> CoreMetadataDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "Catalogs", "FileMaps", "Fusion", "InstallTemp", "Manifests", "SettingsManifests", "Temp"
    };

    /// <summary>
    /// Matches anywhere in a WinSxS folder name, ignoring case, so a name that merely contains
    /// gdiplus or microsoft.vc90.crt is kept. The alternatives written with \.\. match names that
    /// contain two literal dots at that spot.
    /// </summary>
    private static readonly Regex CoreRuntimePattern = new(
        @"(?:common-controls|c\.\.-controls|gdiplus|isolationautomation|utomation\.proxystub|microsoft\.vc\d+\.crt|servicing|s\.\.(?:ngstack|stack))",
        RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Hands the whole job to a new OfflineDataCleaner on each call and returns its results
    /// directly.
    /// </summary>
    public IReadOnlyList<ImageCleanupResult> CleanRedundantData(string mount, Action<string> log, CancellationToken token)
    {
        return new OfflineDataCleaner().Clean(mount, log, token);
    }

    /// <summary>
    /// Builds the inventory in three passes: services from a copy of the image's SYSTEM hive, then
    /// every folder under SystemApps and WinSxS, then the entries from FilePayloadCatalog.
    /// </summary>
    public IReadOnlyList<ImageInventoryItem> ReadNativeInventory(string mount)
    {
        RequireOwnedMount(mount);
        var items = new List<ImageInventoryItem>();
        var parent = Path.GetDirectoryName(mount)!;
        // The scratch folder sits beside the mount in the job folder and gets a fresh GUID, so
        // repeated calls never share it. It is deleted in finally, with the mount's parent passed
        // as its owner.
        var scratch = Path.Combine(parent, "inventory-hive-" + Guid.NewGuid().ToString("N"));
        var systemHive = Path.Combine(scratch, "SYSTEM");
        var offlineSystemHive = Path.Combine(mount, @"Windows\System32\config\SYSTEM");
        // The main hive must exist and pass validation. The two log files are optional and are
        // skipped when absent.
        ImageFileAccess.ValidateFile(offlineSystemHive);
        Directory.CreateDirectory(scratch);
        try
        {
            foreach (var suffix in new[] { "", ".LOG1", ".LOG2" })
            {
                if (!ImageFileAccess.Exists(offlineSystemHive + suffix)) continue;
                ImageFileAccess.ValidateFile(offlineSystemHive + suffix);
                // The hive is read from copies, so the image's own hive files never go through
                // OfflineRegistry.Load. Each log copy keeps the hive's base name plus its suffix,
                // beside the hive copy.
                File.Copy(offlineSystemHive + suffix, systemHive + suffix);
                // File.Copy carries the source attributes over, so the read-only flag is cleared
                // on each copy before it is loaded and later deleted.
                File.SetAttributes(systemHive + suffix, File.GetAttributes(systemHive + suffix) & ~FileAttributes.ReadOnly);
            }
            using var offlineHive = OfflineRegistry.Load(systemHive, writable: false);
            var root = offlineHive.Root;
            using var select = root.OpenSubKey("Select");
            // Select\Current picks the active control set. When Select or the value is missing, or
            // the value is not a DWORD, 1 is used. The number is zero-padded to three digits, so
            // Current=2 opens ControlSet002\Services.
            var controlSet = select?.GetValue("Current") is int set ? set : 1;
            using var services = root.OpenSubKey($@"ControlSet{controlSet:D3}\Services")
                ?? throw new InvalidDataException("The image has no service inventory.");
            foreach (var name in services.GetSubKeyNames())
            {
                using var key = services.OpenSubKey(name);
                // A missing Start reads as -1 and a missing Type as 0. The description falls back
                // to the key name when DisplayName is absent.
                var start = key?.GetValue("Start") is int startValue ? startValue : -1;
                var type = key?.GetValue("Type") is int typeValue ? typeValue : 0;
                items.Add(new ImageInventoryItem(ImageItemKind.Service, name, $"Start={start}; type={type}; {key?.GetValue("DisplayName") ?? name}", Protected: true));
            }
        }
        finally { PathSafety.DeleteOwnedDirectory(scratch, Path.GetDirectoryName(mount)); }
        // Every listed folder is marked core; Protected does not filter anything.
        foreach (var source in new[] { (Root: @"Windows\SystemApps", Kind: ImageItemKind.SystemApp), (Root: @"Windows\WinSxS", Kind: ImageItemKind.ComponentPayload) })
        {
            var folder = Path.Combine(mount, source.Root);
            if (!Directory.Exists(folder)) continue;
            foreach (var directory in Directory.EnumerateDirectories(folder))
                items.Add(new ImageInventoryItem(source.Kind, Path.GetFileName(directory), "Protected payload. Removal can break boot, servicing, security or the shell.", Protected: true));
        }
        items.AddRange(FilePayloadCatalog.Read(mount));
        return items;
    }

    /// <summary>
    /// Applies the actions in a fixed order: SystemApps and WinSxS folders first, then direct file
    /// payloads, then services in every control set of the image's SYSTEM hive.
    /// </summary>
    public void ApplyNativeActions(string mount, IReadOnlyList<ExpertAction> actions, Action<string> log, bool turboMode = false)
    {
        RequireOwnedMount(mount);
        foreach (var action in actions.Where(a => a.Kind is ImageItemKind.SystemApp or ImageItemKind.ComponentPayload))
            Remove(mount, Path.Combine(action.Kind == ImageItemKind.SystemApp ? @"Windows\SystemApps" : @"Windows\WinSxS", action.Identity), log, turboMode: turboMode);
        // Shallower paths come first. An identity with no backslash sorts before one with a single
        // backslash, so a folder A is deleted before A\B, and A\B is then only logged as not
        // present.
        foreach (var action in actions
            .Where(a => a.Kind == ImageItemKind.FilePayload)
            .OrderBy(action => action.Identity.Count(character => character == '\\')))
        {
            // Each file action must be a Remove whose path FilePayloadCatalog accepts. The first
            // one that is not stops the loop with an exception, and the payloads removed before it
            // stay deleted.
            if (action.Mode != ExpertActionMode.Remove || !FilePayloadCatalog.IsValidPath(action.Identity))
                throw new InvalidDataException("Invalid direct offline file-removal path.");
            Remove(mount, action.Identity, log, turboMode: turboMode);
        }
        var serviceActions = actions.Where(a => a.Kind == ImageItemKind.Service).ToArray();
        // With no service actions, no privileges are requested and the hive is never loaded.
        if (serviceActions.Length == 0) return;
        // Declared before the hive, so that with using disposing in reverse order, the hive is
        // released while the privileges are still enabled.
        using var privileges = new PrivilegeScope("SeBackupPrivilege", "SeRestorePrivilege");
        using var hive = OfflineRegistry.Load(Path.Combine(mount, @"Windows\System32\config\SYSTEM"), writable: true);
        var root = hive.Root;
        // Every key named ControlSet plus exactly three digits is edited, not only the one Select
        // points to. ControlSet001 and ControlSet002 are both changed, while a key such as
        // ControlSet1 is skipped.
        foreach (var controlSetName in root.GetSubKeyNames().Where(n => Regex.IsMatch(n, @"^ControlSet\d{3}$")))
        {
            using var services = OfflineRegistry.OpenWriteKey(root, controlSetName + @"\Services");
            foreach (var action in serviceActions)
            {
                // Service names are compared ignoring case. A service missing from one control set
                // is logged and skipped there without stopping the other control sets.
                if (!services.GetSubKeyNames().Contains(action.Identity, StringComparer.OrdinalIgnoreCase)) { log("Not present in " + controlSetName + ": service " + action.Identity); continue; }
                // Disable writes 4 to Start as a DWORD and keeps the key. Any other mode deletes
                // the whole service key tree.
                if (action.Mode == ExpertActionMode.Disable)
                    using (var current = OfflineRegistry.OpenWriteKey(services, action.Identity))
                        current.SetValue("Start", 4, RegistryValueKind.DWord);
                else OfflineRegistry.DeleteKeyTree(services, action.Identity);
                log($"Expert {action.Mode}: {controlSetName}\\Services\\{action.Identity}. Shared executable files are not deleted.");
            }
        }
    }

    /// <summary>
    /// Removes the file groups chosen in options. These are the paths resolved by
    /// NativePayloadOptions, both OneDriveSetup.exe copies for onedrive-files, and for edge-files
    /// the Edge folders, the System32 WebView folder and matching WinSxS folders. Options that
    /// NativePayloadOptions does not know get no selection log line.
    /// </summary>
    public void RemoveOriginalFiles(string mount, string architecture, IReadOnlyList<string> options, Action<string> log, bool turboMode = false)
    {
        RequireOwnedMount(mount);
        foreach (var selected in options.Where(NativePayloadOptions.Contains))
            log("Selected direct file group: " + selected + ". Missing targets are skipped.");
        foreach (var relative in NativePayloadOptions.Resolve(mount, options))
            Remove(mount, relative, log, turboMode: turboMode);
        if (options.Contains("onedrive-files"))
            foreach (var installer in new[] { @"Windows\System32\OneDriveSetup.exe", @"Windows\SysWOW64\OneDriveSetup.exe" })
                Remove(mount, installer, log, turboMode: turboMode);
        // Without edge-files the method ends here, so EdgeRegistration.RemoveAfterFiles runs only
        // once the Edge files have been handled.
        if (!options.Contains("edge-files")) return;
        foreach (var root in new[] { "Program Files", "Program Files (x86)" })
            foreach (var component in new[] { "Edge", "EdgeCore", "EdgeUpdate", "EdgeWebView" })
                Remove(mount, Path.Combine(root, "Microsoft", component), log, turboMode: turboMode);
        Remove(mount, @"Windows\System32\Microsoft-Edge-Webview", log, turboMode: turboMode);
        // The WinSxS list is copied with ToArray before anything is deleted, so the enumeration is
        // never read while folders are being removed. Any folder whose name contains
        // microsoft-edge-webview, ignoring case, is removed.
        foreach (var payload in Directory.EnumerateDirectories(Path.Combine(mount, @"Windows\WinSxS"))
            .Where(p => Path.GetFileName(p).Contains("microsoft-edge-webview", StringComparison.OrdinalIgnoreCase)).ToArray())
            Remove(mount, Path.GetRelativePath(mount, payload), log, turboMode: turboMode);
        EdgeRegistration.RemoveAfterFiles(mount, log);
    }

    /// <summary>
    /// Example: Manifests is kept by its exact name, and a folder whose name contains servicing is
    /// kept by the pattern. ManifestsOld matches neither and is therefore trimmed.
    /// </summary>
    public static bool PreserveCoreDirectory(string name) => CoreMetadataDirectories.Contains(name) || CoreRuntimePattern.IsMatch(name);

    /// <summary>
    /// Deletes every WinSxS folder that PreserveCoreDirectory does not keep, plus winre.wim. It
    /// checks first, logs the whole plan next, and deletes last. A cancellation between targets
    /// leaves the folders already removed gone.
    /// </summary>
    public void TrimCore(string mount, string architecture, Action<string> log, CancellationToken token, bool turboMode = false)
    {
        RequireOwnedMount(mount);
        var allDirectories = Directory.EnumerateDirectories(Path.Combine(mount, @"Windows\WinSxS")).ToArray();
        // Any architecture string other than x64 is treated as arm64 here.
        var nativePrefix = architecture == "x64" ? "amd64_" : "arm64_";
        // This guard runs before any deletion. For each of the three families there must be a
        // folder for the native architecture, for example one starting with amd64_ and containing
        // gdiplus on x64. If one is missing, nothing is trimmed.
        foreach (var family in new[] { "common-controls", "gdiplus", "servicing" })
            if (!allDirectories.Any(d => Path.GetFileName(d).StartsWith(nativePrefix, StringComparison.OrdinalIgnoreCase)
                                            && Path.GetFileName(d).Contains(family, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException($"Core cannot identify the {architecture} {family} runtime in this build. No component payloads have been pruned.");

        var targets = allDirectories
            .Where(d => !PreserveCoreDirectory(Path.GetFileName(d))).ToArray();
        foreach (var target in targets)
            log("Plan payload: " + Path.GetRelativePath(mount, target));
        if (File.Exists(Path.Combine(mount, @"Windows\System32\Recovery\winre.wim")))
            log("Plan payload: " + Path.Combine("Windows", "System32", "Recovery", "winre.wim"));
        // One scope with the default backup and restore privileges covers the whole loop, so each
        // Remove is told privileges are already enabled and does not open its own scope.
        using var privileges = new PrivilegeScope();
        foreach (var target in targets)
        {
            // Cancellation is checked before each target and again at every entry inside
            // DeleteTree.
            token.ThrowIfCancellationRequested();
            Remove(mount, Path.GetRelativePath(mount, target), log, privilegesEnabled: true, turboMode: turboMode, token);
        }
        // When winre.wim is absent, Remove only logs it as not present.
        Remove(mount, @"Windows\System32\Recovery\winre.wim", log, privilegesEnabled: true, turboMode: turboMode, token);
        log("Core: component payloads trimmed. This image is NOT serviceable and has no Windows recovery image.");
    }

    /// <summary>
    /// Enables the named process privileges for the scope's lifetime and puts back the earlier
    /// state on Dispose. The static lock is entered in the constructor and exited only in Dispose,
    /// so a scope on another thread waits until the first one is disposed. Because a Monitor lock
    /// belongs to the thread that took it, Dispose must run on the creating thread.
    /// </summary>
    internal sealed class PrivilegeScope : IDisposable
    {
        private static readonly object privilegeGate = new();
        private readonly SafeAccessTokenHandle token;
        private bool disposed;
        /// <summary>
        /// Earlier privilege states returned by AdjustTokenPrivileges, in the order they were
        /// enabled. Dispose replays them in reverse.
        /// </summary>
        private readonly List<TokenPrivileges> previous = [];
        /// <summary>
        /// Recorded at construction. Dispose compares the current thread against it, because only
        /// the locking thread can release the lock.
        /// </summary>
        private readonly int ownerThread = Environment.CurrentManagedThreadId;

        public PrivilegeScope(params string[] names)
        {
            ArgumentNullException.ThrowIfNull(names);
            Monitor.Enter(privilegeGate);
            using var process = Process.GetCurrentProcess();
            // On this failure the lock is released here directly, because a constructor that
            // throws hands no instance to the caller's using.
            if (!OpenProcessToken(process.Handle, 40, out token))
            {
                var error = Marshal.GetLastPInvokeError();
                token.Dispose();
                Monitor.Exit(privilegeGate);
                throw new Win32Exception(error,
                    "Cannot open this process's token for offline image servicing. Run as administrator.");
            }

            try
            {
                // With no names given, backup and restore privileges are enabled. Duplicate names,
                // compared ignoring case, are enabled once.
                foreach (var name in names.Length == 0 ? new[] { "SeBackupPrivilege", "SeRestorePrivilege" } : names.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (!LookupPrivilegeValue(null, name, out var luid))
                        throw new Win32Exception(Marshal.GetLastPInvokeError());
                    var privileges = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 2 };
                    // The last error is cleared before the call and read right after it, so a
                    // stale value is never mistaken for a failure. The code treats a nonzero error
                    // as failure even when the call returns true.
                    Marshal.SetLastPInvokeError(0);
                    var ok = AdjustTokenPrivileges(token, false, ref privileges,
                        Marshal.SizeOf<TokenPrivileges>(), out var old, out _);
                    var error = Marshal.GetLastPInvokeError();
                    // The earlier state is recorded before the failure check, so Dispose can still
                    // undo a change that was applied but reported an error.
                    if (old.Count != 0) previous.Add(old);
                    if (!ok || error != 0)
                        throw new Win32Exception(error,
                            $"Cannot enable {name} for offline image servicing (Windows error {error}). " +
                            "Run as administrator. If this right is missing from the elevated token, " +
                            "ask your administrator to review the account's user-rights policy; this app cannot grant it.");
                }
            }
            catch (Win32Exception exception)
            {
                // Dispose puts back the privileges changed so far and releases the lock. The
                // original exception is then rethrown, or joined with the restore failure in an
                // AggregateException.
                try { Dispose(); }
                catch (Exception restore) when (restore is Win32Exception or AggregateException)
                {
                    throw new AggregateException("Enabling process privileges failed, and their original state could not be fully restored.", exception, restore);
                }
                throw;
            }
        }

        /// <summary>
        /// Any call after the first returns at once.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            // This check runs before disposed is set, so a call from the wrong thread leaves the
            // scope still disposable from the right thread.
            if (Environment.CurrentManagedThreadId != ownerThread)
                throw new InvalidOperationException("A process privilege scope must be disposed on its creating thread, before awaiting or invoking asynchronous callbacks.");
            disposed = true;
            List<Exception>? failures = null;
            try
            {
                // Restores in reverse order and keeps going past failures, so each recorded state
                // is tried.
                for (var i = previous.Count - 1; i >= 0; i--)
                {
                    var state = previous[i];
                    Marshal.SetLastPInvokeError(0);
                    var ok = AdjustTokenPrivileges(token, false, ref state,
                        Marshal.SizeOf<TokenPrivileges>(), out _, out _);
                    var error = Marshal.GetLastPInvokeError();
                    if (!ok || error != 0)
                        (failures ??= []).Add(new Win32Exception(error,
                            $"Cannot restore this process's original image-servicing privileges (Windows error {error})."));
                }
            }
            finally
            {
                // Runs even when restoring throws, so the token handle is closed and the lock
                // released before any failure is reported.
                token.Dispose();
                Monitor.Exit(privilegeGate);
            }
            // A single failure is thrown as it is; two or more are wrapped in one
            // AggregateException.
            if (failures is { Count: 1 }) throw failures[0];
            if (failures is { Count: > 1 })
                throw new AggregateException("Cannot fully restore this process's original privileges.", failures);
        }
    }

    /// <summary>
    /// Identifier filled in by LookupPrivilegeValue, with an unsigned low part and a signed high
    /// part.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint Low;
        public int High;
    }

    /// <summary>
    /// The sequential layout holds exactly one privilege entry, which is why Count is set to 1 when
    /// enabling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivileges
    {
        public uint Count;
        public Luid Luid;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out Luid luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool all,
        ref TokenPrivileges state, int size, out TokenPrivileges previous, out int returned);

    /// <summary>
    /// Accepts a mount only when all of these hold: it is a folder named mount, its parent is named
    /// tiny11- followed by a 32-digit hex GUID, that parent holds job.json, and the mount has a
    /// SYSTEM hive. Example: a parent named tiny11-0123456789abcdef0123456789abcdef passes if both
    /// files exist, while tiny11-build fails the GUID parse.
    /// </summary>
    internal static void RequireOwnedMount(string mount)
    {
        // The mount path is checked for reparse points before it is resolved, and job.json gets
        // the same check at the end.
        PathSafety.RejectReparsePoints(mount);
        var full = PathSafety.Full(mount);
        var parent = Path.GetDirectoryName(full)!;
        var name = Path.GetFileName(parent);
        if (!name.StartsWith("tiny11-", StringComparison.Ordinal)
            || !Guid.TryParseExact(name[7..], "N", out _)
            || !File.Exists(Path.Combine(parent, "job.json"))
            || Path.GetFileName(mount) is not "mount"
            || !File.Exists(Path.Combine(mount, @"Windows\System32\config\SYSTEM")))
            throw new InvalidDataException("Refusing to modify files outside this build's offline image mount.");
        PathSafety.RejectReparsePoints(Path.Combine(parent, "job.json"));
    }

    /// <summary>
    /// Deletes one path relative to the mount. The combined path is made absolute first, so a
    /// relative path whose .. segments lead outside the mount is refused before anything else
    /// happens. An absent target is only logged.
    /// </summary>
    private static void Remove(string mount, string relative, Action<string> log, bool privilegesEnabled = false, bool turboMode = false, CancellationToken token = default)
    {
        var target = Path.GetFullPath(Path.Combine(mount, relative));
        if (!PathSafety.IsInside(target, mount)) throw new InvalidDataException("Image payload path escaped the offline mount.");
        // Unless the caller already holds a scope, each call opens and disposes its own, and so
        // also holds the process-wide lock for the whole deletion.
        using var privileges = privilegesEnabled ? null : new PrivilegeScope();
        if (!ImageFileAccess.Exists(target))
        {
            log("Not present: " + relative);
            return;
        }
        // Here only the parent folders are checked for reparse points; the target itself goes
        // through ValidateFile.
        PathSafety.RejectReparsePoints(Path.GetDirectoryName(target)!);
        ImageFileAccess.ValidateFile(target);
        log("Removing payload: " + relative);
        DeleteTree(target, turboMode, token);
        log("Payload removed: " + relative);
    }

    /// <summary>
    /// Deletes depth-first. For a directory, every child entry is deleted first, so the directory
    /// is empty when its own turn comes. Each entry at every depth is validated and checks
    /// cancellation, so cancelling mid-tree leaves a partly deleted folder.
    /// </summary>
    internal static void DeleteTree(string path, bool turboMode = false, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        ImageFileAccess.ValidateFile(path);
        if ((File.GetAttributes(path) & FileAttributes.Directory) != 0)
            foreach (var child in Directory.EnumerateFileSystemEntries(path))
                DeleteTree(child, turboMode, token);
        ImageFileAccess.DeleteEntry(path);
    }
}
