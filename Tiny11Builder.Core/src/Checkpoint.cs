/*
 * Immutable records that hold checkpoint data: file entries with a length and SHA-256 string, the
 * identity of a source install image, and a report of build settings and results.
 */
namespace Tiny11Builder.Core;

/// <summary>
/// Records compare by value, so two entries are equal only when path, length and hash string all
/// match.
/// </summary>
internal sealed record CheckpointFile(string RelativePath, long Length, string Sha256);

/// <summary>
/// Every member is required, so each must be set in the object initializer.
/// </summary>
internal sealed record SourceIdentity
{
    public required string Location { get; init; }
    public required int ImageIndex { get; init; }
    public required string InstallFile { get; init; }
    public required long InstallLength { get; init; }
    public required DateTimeOffset InstallLastWriteUtc { get; init; }
}

internal sealed record CheckpointReport
{
    public bool LegacyInstallerEnabled { get; init; }
    /// <summary>
    /// Nullable, so a missing size stays distinct from zero.
    /// </summary>
    public long? BootImageBytesBefore { get; init; }
    public long? BootImageBytesAfter { get; init; }

    public required bool UsedOptimizedMount { get; init; }

    public required BuildExecutionPlan Execution { get; init; }

    public MediaStagingResult? SetupMedia { get; init; }

    /// <summary>
    /// List members default to empty collections, so they are non-null unless an initializer sets
    /// null.
    /// </summary>
    public IReadOnlyList<ImageCleanupResult> RedundantData { get; init; } = [];

    public IReadOnlyList<FeatureRemovalVerification> Features { get; init; } = [];

    public IReadOnlyList<RemovalVerification> Capabilities { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public IReadOnlyList<UpdatePackageResult> Updates { get; init; } = [];

    public IReadOnlyList<ImageInventoryItem> UpdatePackageStates { get; init; } = [];
}
