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
