/*
 * Holds one build's settings as an immutable record that is stored as JSON. Read deserializes a
 * file and then runs ValidateOptions. Write runs ValidateOptions before serializing, so an invalid
 * recipe throws before the file is touched. ValidateOptions checks its rules in a fixed order and
 * throws InvalidDataException at the first one that fails. Both directions share
 * JsonDefaults.Options, so enums are stored by name.
 */
using System.Text.Json.Serialization;

namespace Tiny11Builder.Core;

public sealed record BuildRecipe
{
    /// <summary>
    /// Initializers supply the values for keys missing from the JSON, so an absent key leaves
    /// ImageIndex at 1 and CompactInstallation true. ValidateOptions rejects any SchemaVersion
    /// other than 1.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string SourcePath { get; init; } = "";
    public int ImageIndex { get; init; } = 1;
    public string WorkspacePath { get; init; } = "";
    public string OutputPath { get; init; } = "";
    public string DismPath { get; init; } = "";
    public string OscdimgPath { get; init; } = "";
    public Compression Compression { get; init; }
    public BuildFlavor Flavor { get; init; } = BuildFlavor.Tiny11;
    /// <summary>
    /// Null means no preset. The size-limit, boot-shrink and payload checks treat null like Custom,
    /// but Tiny11 and Tiny11Core lock the flavor and the option set.
    /// </summary>
    public BuildMode? Mode { get; init; }
    public bool CoreAcknowledged { get; init; }
    public bool ExpertAcknowledged { get; init; }
    public ExpertAction[] ExpertActions { get; init; } = Array.Empty<ExpertAction>();
    public string[] SelectedOptions { get; init; } = Array.Empty<string>();
    public string[] UpdatePackages { get; init; } = Array.Empty<string>();
    public bool EnableNetFx3 { get; init; }
    public bool CompactInstallation { get; init; } = true;
    public bool PreferLocalAccount { get; init; }
    public bool KeepWorkingFiles { get; init; }
    public bool TurboMode { get; init; }
    public bool RemoveRedundantData { get; init; }
    public bool OmitNetFx3SetupPayload { get; init; }
    /// <summary>
    /// Omitted from the JSON when null. ValidateOptions rejects any non-empty value, so a written
    /// recipe leaves it out or carries an empty string.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomSetupMediaPath { get; init; }
    // Final ISO size limit in bytes; valid only between 64 MB and 4 GB and outside preset modes.
    public long? IsoSizeLimitBytes { get; init; }
    /// <summary>
    /// Written only when true, but ValidateOptions rejects true, so Write never emits it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ReuseSourceInstallImage { get; init; }

    // Shrinks boot.wim; not allowed with a preset mode other than Custom.
    public bool ShrinkBootImage { get; init; }

    public void ValidateOptions()
    {
        // Enum.IsDefined catches numeric enum values in the JSON that match no member.
        if (SchemaVersion != 1 || !Enum.IsDefined(Compression) || !Enum.IsDefined(Flavor) || Mode is { } selectedMode && !Enum.IsDefined(selectedMode))
            throw new InvalidDataException("This recipe version or compression mode is not supported.");
        if (Flavor == BuildFlavor.Core && !CoreAcknowledged)
            throw new InvalidDataException("Core requires acknowledgement of the loss of updates, recovery and antivirus protection.");
        // An explicit JSON null can set the array, or one of its entries, to null. Both are
        // rejected here, before the next line dereferences each action.
        if (ExpertActions is null || ExpertActions.Any(action => action is null) || ExpertActions.Length > 0 && !ExpertAcknowledged)
            throw new InvalidDataException("Custom removals require acknowledgement of the risk of an unbootable image.");
        // Duplicates are keyed on Kind and Identity only. Two actions for the same item with
        // different modes still count as duplicates.
        if (ExpertActions.Select(a => (a.Kind, a.Identity)).Distinct().Count() != ExpertActions.Length)
            throw new InvalidDataException("Duplicate custom image actions.");
        foreach (var action in ExpertActions)
        {
            // File payload identities are checked against FilePayloadCatalog. Other kinds must
            // contain no slash or backslash. Disable mode is allowed only for features and
            // services.
            var invalid =
                !Enum.IsDefined(action.Kind) || !Enum.IsDefined(action.Mode) ||
                string.IsNullOrWhiteSpace(action.Identity) ||
                (action.Kind == ImageItemKind.FilePayload
                    ? !FilePayloadCatalog.IsValidPath(action.Identity)
                    : action.Identity.Contains('\\') || action.Identity.Contains('/')) ||
                (action.Mode == ExpertActionMode.Disable &&
                 action.Kind is not (ImageItemKind.Feature or ImageItemKind.Service));
            if (invalid)
                throw new InvalidDataException("Invalid custom image action.");
        }
        if (!string.IsNullOrEmpty(CustomSetupMediaPath) || ReuseSourceInstallImage)
            throw new InvalidDataException(
                "Prepared-image preservation and external installer recipes are no longer supported. " +
                "Load the portable extreme recipe, choose your Windows ISO, and use Shrink boot.wim to rebuild its stock installer.");
        // Bounds are inclusive decimal bytes. 64,000,000 and 4,000,000,000 pass, while 63,999,999
        // fails. Any limit with a non-Custom preset fails with the same message.
        if (IsoSizeLimitBytes is { } isoLimit &&
            ((isoLimit < 64_000_000L || isoLimit > 4_000_000_000L) ||
             (Mode is { } preset && preset != BuildMode.Custom)))
            throw new InvalidDataException(
                "Custom ISO size limits must be between 64 MB and 4 GB (decimal bytes).");
        if (ShrinkBootImage && Mode is { } shrinkMode && shrinkMode != BuildMode.Custom)
            throw new InvalidDataException("Shrinking boot.wim is a Custom option.");
        // Option duplicates are found by ordinal comparison, so "a" and "A" are distinct here.
        // Each must still exactly match a catalog id below.
        if (ImageIndex < 1 || SelectedOptions is null || SelectedOptions.Length != SelectedOptions.Distinct(StringComparer.Ordinal).Count())
            throw new InvalidDataException("Invalid image index or duplicate cleanup options.");
        if (UpdatePackages is null || UpdatePackages.Length > 100)
            throw new InvalidDataException("Choose at most 100 Windows update packages.");
        // Packages are deduplicated on the string PathSafety.Full returns, ignoring case.
        var packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in UpdatePackages)
        {
            var full = PathSafety.Full(package);
            // The extension test ignores case, so ".MSU" passes.
            if (!new[] { ".cab", ".msu" }.Contains(Path.GetExtension(full), StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Windows update packages must be .cab or .msu files; .cap files are not supported.");
            if (!packages.Add(full)) throw new InvalidDataException("Duplicate Windows update package.");
        }
        foreach (var id in SelectedOptions)
            if (!CleanupCatalog.Options.Any(o => o.Id == id)) throw new InvalidDataException("Unknown cleanup option: " + id);
        // A native payload option needs ExpertAcknowledged. It also needs Mode to be null or
        // Custom.
        if (SelectedOptions.Any(NativePayloadOptions.Contains) &&
            (!ExpertAcknowledged || Mode is { } payloadMode && payloadMode != BuildMode.Custom)) throw new InvalidDataException(
            "Direct payload groups require Custom and the advanced-risk acknowledgement.");
        // A preset needs the matching flavor (Core for Tiny11Core, otherwise Tiny11) and no expert
        // actions. Its options must equal the catalog set for that mode as a set, so order does
        // not matter.
        if (Mode is BuildMode.Tiny11 or BuildMode.Tiny11Core &&
            (Flavor != (Mode == BuildMode.Tiny11Core ? BuildFlavor.Core : BuildFlavor.Tiny11) ||
             ExpertActions.Length != 0 || !SelectedOptions.ToHashSet(StringComparer.Ordinal)
                 .SetEquals(CleanupCatalog.ForMode(Mode.Value))))
            throw new InvalidDataException("Use Custom for changes to the Tiny11 or Tiny11 Core removal sets.");
    }

    public static BuildRecipe Read(string path)
    {
        // A JSON literal null deserializes to null and is reported as an empty recipe.
        var recipe = System.Text.Json.JsonSerializer.Deserialize<BuildRecipe>(File.ReadAllText(path), JsonDefaults.Options) ?? throw new InvalidDataException("The recipe is empty.");
        recipe.ValidateOptions();
        return recipe;
    }
    public void Write(string path) { ValidateOptions(); File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this, JsonDefaults.Options)); }
}

public static class JsonDefaults
{
    /// <summary>
    /// One shared instance. The string enum converter writes names and, by default, still reads
    /// numbers, which ValidateOptions then range-checks.
    /// </summary>
    public static System.Text.Json.JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
