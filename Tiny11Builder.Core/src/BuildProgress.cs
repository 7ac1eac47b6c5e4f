namespace Tiny11Builder.Core;

/// <summary>Report the progress of one long-running phase to callers.</summary>
public sealed record BuildProgress(
    string Stage,
    string Message,
    double? Percent = null,
    string? OperationId = null,
    BuildOperationState? State = null,
    string? Detail = null);
