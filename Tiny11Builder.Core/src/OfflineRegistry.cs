/*
 * Writes fixed registry values into an offline Windows image by loading the image's hive files
 * under HKLM, and it keeps a record so hives left loaded by a crash can be released.
 * OfflineRegistry maps a recipe's option ids to PolicyValue lists, groups them by hive and writes
 * each group through a single OfflineHive. OfflineHive writes a JSON journal into the build's job
 * folder before RegLoadKey runs, and it deletes that journal only after RegUnLoadKey succeeds.
 * RecoverJob uses leftover journals to unload what an earlier run left behind. Loading and
 * unloading run inside ImageOperations.PrivilegeScope, and unloading retries after garbage
 * collection while stray handles keep a hive busy.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;

namespace Tiny11Builder.Core;

/// <summary>
/// The hive APIs and Microsoft.Win32 registry types used here exist only on Windows.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OfflineRegistry : IOfflineRegistry
{
    /// <summary>Each hive's file, relative to the mount.</summary>
    private static readonly Dictionary<PolicyHive, string> HiveFiles = new()
    {
        [PolicyHive.Software] = @"Windows\System32\config\SOFTWARE",
        [PolicyHive.System] = @"Windows\System32\config\SYSTEM",
        [PolicyHive.DefaultUser] = @"Users\Default\NTUSER.DAT",
    };

    /// <summary>Read by Setup in boot.wim and by upgrades in the installed Windows.</summary>
    private static readonly PolicyValue[] SetupBypass =
    [
        .. new[] { "BypassTPMCheck", "BypassSecureBootCheck", "BypassRAMCheck", "BypassStorageCheck", "BypassCPUCheck" }
            .Select(name => new PolicyValue(PolicyHive.System, @"Setup\LabConfig", name, 1)),
        new(PolicyHive.System, @"Setup\MoSetup", "AllowUpgradesWithUnsupportedTPMOrCPU", 1),
    ];

    /// <summary>
    /// Both paths are relative to the default user's NTUSER.DAT root, which is why they begin with
    /// Software or Control Panel rather than a hive name.
    /// </summary>
    private const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    /// <summary>The values each "Windows settings" option writes. "cleanup" is a DISM step and writes none.</summary>
    private static readonly Dictionary<string, PolicyValue[]> Values = new(StringComparer.Ordinal)
    {
        ["ads"] =
        [
            .. new[] { "DisableWindowsConsumerFeatures", "DisableConsumerAccountStateContent", "DisableCloudOptimizedContent", "DisableSoftLanding" }
                .Select(name => new PolicyValue(PolicyHive.Software, @"Policies\Microsoft\Windows\CloudContent", name, 1)),
            .. new[] { "ContentDeliveryAllowed", "OemPreInstalledAppsEnabled", "PreInstalledAppsEnabled", "PreInstalledAppsEverEnabled",
                    "SilentInstalledAppsEnabled", "SoftLandingEnabled", "SubscribedContentEnabled", "SystemPaneSuggestionsEnabled",
                    "SubscribedContent-310093Enabled", "SubscribedContent-338388Enabled", "SubscribedContent-338389Enabled", "SubscribedContent-353694Enabled", "SubscribedContent-353696Enabled" }
                .Select(name => new PolicyValue(PolicyHive.DefaultUser, Cdm, name, 0)),
            new(PolicyHive.DefaultUser, Advanced, "ShowSyncProviderNotifications", 0),
            new(PolicyHive.DefaultUser, Advanced, "Start_IrisRecommendations", 0),
        ],
        ["privacy"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\AdvertisingInfo", "DisabledByGroupPolicy", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\InputPersonalization", "AllowInputPersonalization", 0),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\Windows\CurrentVersion\Privacy", "TailoredExperiencesWithDiagnosticDataEnabled", 0),
            new(PolicyHive.DefaultUser, @"Software\Policies\Microsoft\Windows\CloudContent", "DisableTailoredExperiencesWithDiagnosticData", 1),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts", 0),
        ],
        ["copilot"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1),
            new(PolicyHive.DefaultUser, @"Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\WindowsAI", "AllowRecallEnablement", 0),
            new(PolicyHive.DefaultUser, @"Software\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1),
            new(PolicyHive.DefaultUser, Advanced, "ShowCopilotButton", 0),
        ],
        ["widgets"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0),
            new(PolicyHive.DefaultUser, Advanced, "TaskbarDa", 0),
        ],
        ["search"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\Windows Search", "AllowCloudSearch", 0),
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\Windows Search", "ConnectedSearchUseWeb", 0),
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\Windows Search", "DisableWebSearch", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\Windows Search", "EnableDynamicContentInWSB", 0),
            new(PolicyHive.DefaultUser, @"Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled", 0),
        ],
        ["onedrive"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\OneDrive", "DisableFileSyncNGSC", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\OneDrive", "KFMBlockOptIn", 1),
        ],
        ["edge"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Edge", "HideFirstRunExperience", 1),
            new(PolicyHive.Software, @"Policies\Microsoft\Edge", "HubsSidebarEnabled", 0),
            new(PolicyHive.Software, @"Policies\Microsoft\Edge", "ShowRecommendationsEnabled", 0),
        ],
        ["oobe"] =
        [
            new(PolicyHive.Software, @"Policies\Microsoft\Windows\OOBE", "DisablePrivacyExperience", 1),
            new(PolicyHive.DefaultUser, @"Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0),
        ],
        ["hardware-bypass"] =
        [
            .. SetupBypass,
            new(PolicyHive.DefaultUser, @"Control Panel\UnsupportedHardwareNotificationCache", "SV1", 0),
            new(PolicyHive.DefaultUser, @"Control Panel\UnsupportedHardwareNotificationCache", "SV2", 0),
        ],
        ["reserved-storage"] = [new(PolicyHive.Software, @"Microsoft\Windows\CurrentVersion\ReserveManager", "ShippedWithReserves", 0)],
        ["device-encryption"] = [new(PolicyHive.System, @"ControlSet001\Control\BitLocker", "PreventDeviceEncryption", 1)],
    };

    /// <summary>Lets the first user finish setup with a local account.</summary>
    private static readonly PolicyValue LocalAccount = new(PolicyHive.Software, @"Microsoft\Windows\CurrentVersion\OOBE", "BypassNRO", 1);

    /// <summary>
    /// Ids without an entry in Values, such as "cleanup", are skipped silently. Values follow the
    /// order of SelectedOptions, and BypassNRO is added last when PreferLocalAccount is set.
    /// Selecting "hardware-bypass" already includes the SetupBypass values.
    /// </summary>
    public void Apply(string mountDirectory, BuildRecipe recipe, Action<string> log) =>
        Write(mountDirectory, [.. recipe.SelectedOptions.Where(Values.ContainsKey).SelectMany(id => Values[id]),
            .. recipe.PreferLocalAccount ? new[] { LocalAccount } : []], log);

    /// <summary>
    /// Writes only the Setup check bypasses, for an image where no other option applies.
    /// </summary>
    public void ApplySetupBypass(string mountDirectory, Action<string> log) => Write(mountDirectory, SetupBypass, log);

    /// <summary>Each hive is loaded once for all of its values.</summary>
    private static void Write(string mount, IReadOnlyList<PolicyValue> values, Action<string> log)
    {
        // The mount is checked before any hive is loaded or journal written.
        ImageOperations.RequireOwnedMount(mount);
        // GroupBy keeps first-appearance order. A System, DefaultUser, System list loads System
        // once with both of its values, and then loads DefaultUser.
        foreach (var group in values.GroupBy(value => value.Hive))
        {
            // The `using` unloads each hive at the end of its group, so only one hive of this
            // image is loaded at a time.
            using var hive = Load(Path.Combine(mount, HiveFiles[group.Key]), writable: true);
            foreach (var value in group)
            {
                // CreateSubKey creates any missing levels of the path. The key is disposed before
                // the next value because an open handle would keep the hive from unloading.
                using (var key = OpenWriteKey(hive.Root, value.Key)) key.SetValue(value.Name, value.Value);
                log($"Offline registry: {group.Key}\\{value.Key}\\{value.Name} = {value.Value}");
            }
        }
    }

    /// <summary>
    /// The caller must dispose the result; disposing unloads the hive and removes its journal.
    /// </summary>
    public static OfflineHive Load(string hiveFile, bool writable) => new(hiveFile, writable);

    /// <summary>
    /// Opens the path when it exists and creates every missing level otherwise. "Setup\LabConfig"
    /// creates both keys when neither exists.
    /// </summary>
    public static RegistryKey OpenWriteKey(RegistryKey parent, string subPath) =>
        parent.CreateSubKey(subPath, writable: true);

    /// <summary>
    /// A missing subkey is not an error; nothing happens.
    /// </summary>
    public static void DeleteKeyTree(RegistryKey parent, string name) =>
        parent.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
}

/// <summary>
/// An offline hive loaded under HKLM with a unique name. While it is loaded a journal named after
/// the key lies in the job folder, so a crashed run's hive can be unloaded by RecoverJob.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class OfflineHive : IDisposable
{
    /// <summary>
    /// Journal names are Prefix, 32 hex digits and Suffix. RecoverJob's search pattern and suffix
    /// slicing depend on this shape.
    /// </summary>
    private const string Prefix = "Tiny11Builder_Offline_", Suffix = ".hive.json";
    /// <summary>
    /// "N" gives 32 hex digits without hyphens, so each instance loads under its own HKLM key and
    /// never collides with another one.
    /// </summary>
    private readonly string name = Prefix + Guid.NewGuid().ToString("N");
    private readonly string journal;
    /// <summary>
    /// Makes repeated Dispose calls do nothing after the first.
    /// </summary>
    private bool disposed;

    public RegistryKey Root { get; }

    internal OfflineHive(string hiveFile, bool writable)
    {
        var full = PathSafety.Full(hiveFile);
        // JobDirectory throws for a hive outside a job folder before any journal or load happens.
        journal = Path.Combine(JobDirectory(full), name + Suffix);
        // The journal is written first, so no crash can leave a loaded hive without one.
        File.WriteAllText(journal, JsonSerializer.Serialize(new { Key = name, HiveFile = full }, JsonDefaults.Options));
        int error;
        // RegLoadKey returns a Win32 error code, with 0 meaning success. The privilege scope is
        // released as soon as the call returns.
        using (new ImageOperations.PrivilegeScope()) error = RegLoadKey(Registry.LocalMachine.Handle, name, full);
        if (error != 0)
        {
            // Nothing was loaded, so the journal has nothing left to recover.
            File.Delete(journal);
            throw new Win32Exception(error, $"Cannot load the offline registry hive {full}.");
        }
        // The key was loaded just above, so opening it is expected to succeed, and it opens with
        // the caller's writable choice.
        Root = Registry.LocalMachine.OpenSubKey(name, writable)!;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Root is closed before unloading, because its open handle would make RegUnLoadKey fail.
        Root.Dispose();
        Unload(name);
        // If Unload throws, this line never runs, and the journal stays behind for RecoverJob.
        File.Delete(journal);
    }

    /// <summary>Unloads every hive a journal in the job folder still names, then deletes the journal.</summary>
    internal static void RecoverJob(string jobDirectory)
    {
        // The pattern matches only this class's journals, not other files in the job folder.
        foreach (var file in Directory.GetFiles(jobDirectory, Prefix + "*" + Suffix))
        {
            // Removing the suffix leaves the HKLM key name, which is Prefix plus 32 hex digits.
            var key = Path.GetFileName(file)[..^Suffix.Length];
            bool loaded;
            // A journal can exist without a loaded hive when a run stopped between writing it and
            // loading. The probe handle is closed before unloading.
            using (var existing = Registry.LocalMachine.OpenSubKey(key)) loaded = existing is not null;
            if (loaded) Unload(key);
            // When Unload throws, the file is kept, so a later recovery can try again.
            File.Delete(file);
        }
    }

    /// <summary>A mount's hive lies under &lt;job&gt;\mount and an inventory copy under &lt;job&gt;\inventory-hive-*.</summary>
    private static string JobDirectory(string hiveFile)
    {
        // The loop walks upward from the hive's folder to the first ancestor named "tiny11-"
        // followed by 32 hex digits. For example, ...\tiny11-<32
        // hex>\mount\Windows\System32\config\SOFTWARE resolves to the tiny11 folder. [7..] skips
        // the seven characters of "tiny11-".
        for (var directory = Path.GetDirectoryName(hiveFile); directory is not null; directory = Path.GetDirectoryName(directory))
            if (Path.GetFileName(directory) is var folder && folder.StartsWith("tiny11-", StringComparison.Ordinal) && Guid.TryParseExact(folder[7..], "N", out _))
                return directory;
        // The loop reached the drive root without finding such a folder.
        throw new InvalidDataException("Offline registry hives are loaded only from inside a build's job folder.");
    }

    /// <summary>
    /// A key handle not yet finalized keeps the hive busy, so the unload is retried after a
    /// collection.
    /// </summary>
    private static void Unload(string key)
    {
        // Privileges are held for every attempt, not re-acquired on each one.
        using var privileges = new ImageOperations.PrivilegeScope();
        // There are at most five attempts. The waits after attempts one to four are 200, 400, 600
        // and 800 ms, two seconds in all. The fifth failure reports its own error code.
        for (var attempt = 1; ; attempt++)
        {
            var error = RegUnLoadKey(Registry.LocalMachine.Handle, key);
            if (error == 0) return;
            if (attempt == 5) throw new Win32Exception(error, $"Cannot unload the offline registry hive HKLM\\{key}.");
            // Collecting and running finalizers releases handles held by unreachable RegistryKey
            // objects, which can free the hive.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Thread.Sleep(200 * attempt);
        }
    }

    /// <summary>
    /// Both imports return a Win32 error code directly, with 0 on success, and take the HKLM handle
    /// and the subkey name.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegLoadKeyW", CharSet = CharSet.Unicode)]
    private static extern int RegLoadKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle key, string subKey, string file);

    [DllImport("advapi32.dll", EntryPoint = "RegUnLoadKeyW", CharSet = CharSet.Unicode)]
    private static extern int RegUnLoadKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle key, string subKey);
}
