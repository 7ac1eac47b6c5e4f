using Microsoft.Win32;

namespace Tiny11Builder.Core;

public static class SetupInstaller
{
    /// <summary>
    /// Core and custom removals from the component store (packages and WinSxS payloads) leave an
    /// image that the modern upgrade-style Setup cannot service, so the classic installer must apply it.
    /// </summary>
    public static bool RequiresLegacy(BuildRecipe recipe) => recipe.Flavor == BuildFlavor.Core ||
        recipe.ExpertActions.Any(action => action.Kind is ImageItemKind.Package or ImageItemKind.ComponentPayload && action.Mode == ExpertActionMode.Remove);

    /// <summary>boot.wim is edited for a smaller rebuild, the hardware bypass or the legacy installer.</summary>
    public static bool RequiresBootEdit(BuildRecipe recipe) =>
        recipe.ShrinkBootImage || recipe.SelectedOptions.Contains("hardware-bypass") || RequiresLegacy(recipe);

    /// <summary>Exports only the Setup index, bootable and with maximum compression, into a new file.</summary>
    public static Task ExportSmallerBootImageAsync(DismClient dism, string bootWim, WindowsImage setup, string destinationWim, CancellationToken token) =>
        dism.RunAsync(token, "/Export-Image", "/SourceImageFile:" + bootWim, $"/SourceIndex:{setup.Index}",
            "/DestinationImageFile:" + destinationWim, "/Compress:max", "/Bootable", "/CheckIntegrity");

    /// <summary>
    /// Makes the mounted Setup image start the classic installer, sources\setup.exe, directly through
    /// the Windows PE start command in its SYSTEM hive.
    /// </summary>
    public static void ApplyLegacy(string mount, Action<string> log)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Editing the Windows Setup image requires Windows.");
        if (!File.Exists(Path.Combine(mount, @"sources\setup.exe")))
            throw new InvalidDataException(@"The Windows Setup image has no legacy installer (sources\setup.exe).");
        using OfflineHive hive = OfflineRegistry.Load(Path.Combine(mount, @"Windows\System32\config\SYSTEM"), writable: true);
        using RegistryKey setup = OfflineRegistry.OpenWriteKey(hive.Root, "Setup");
        setup.SetValue("CmdLine", @"X:\sources\setup.exe", RegistryValueKind.String);
        log(@"Legacy Windows installer enabled: Setup starts X:\sources\setup.exe.");
    }
}
