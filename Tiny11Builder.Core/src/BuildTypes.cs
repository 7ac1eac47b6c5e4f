using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Tiny11Builder.Core;

public sealed record BuildResult(
    string IsoPath,
    string Sha256,
    string ReportPath,
    string WorkDirectory,
    TimeSpan Duration = default,
    long RemovedLogicalBytes = 0,
    long OmittedSetupBytes = 0)
{
    /// <summary>
    /// Empty by default, so results created without warnings enumerate nothing rather than null.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null unless set in an initializer.
    /// </summary>
    public long? IsoSizeLimitBytes { get; init; }
}

public sealed record PolicyValue(
    PolicyHive Hive,
    string Key,
    string Name,
    object Value);

public sealed record ExpertAction(ImageItemKind Kind, string Identity, ExpertActionMode Mode);

public sealed record ProcessResult(int ExitCode, string Output);

/// <summary>What staging copied from the source media and what it left out on purpose.</summary>
internal sealed record MediaStagingResult(int CopiedFiles, long CopiedBytes, IReadOnlyList<string> OmittedFiles, long OmittedBytes);

/// <summary>One category of redundant data removed from the mounted image.</summary>
public sealed record ImageCleanupResult(string Name, int Files, long LogicalBytes);

/// <summary>One update package as it was integrated, identified by its content.</summary>
internal sealed record UpdatePackageResult(string Path, long Length, string Sha256);
