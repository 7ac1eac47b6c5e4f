namespace Tiny11Builder.App;

/// <summary>How a finished operation is classified, which decides what the user may do next.</summary>
internal enum RunResult
{
    /// <summary>
    /// Only the Succeeded factory produces this result, and it never sets RecoveryRequired, so
    /// NeedsAttention is always false for it.
    /// </summary>
    Succeeded,
    /// <summary>
    /// From maps a cancelled outcome here. It needs attention only when that outcome says recovery
    /// is required.
    /// </summary>
    Interrupted,
    /// <summary>
    /// From maps every outcome that was not cancelled here, and Unknown uses it for a run that
    /// recorded nothing. NeedsAttention is always true for this result.
    /// </summary>
    Failed,
}

/// <summary>
/// One finished background operation, from any source: the build flow's own <see cref="OperationOutcome"/>
/// (cancel, failure, completion) or the infrastructure's verdict that the operation ended without answering.
/// </summary>
internal sealed record OperationEnd(
    OperationKind Kind,
    RunResult Result,
    bool RecoveryRequired,
    string Title,
    string Message,
    string? WorkDirectory,
    string Details,
    string Warning = "")
{
    /// <summary>
    /// True when the outcome should be communicated: something failed or something was left behind.
    /// </summary>
    public bool NeedsAttention => RecoveryRequired || Result == RunResult.Failed;

    /// <summary>
    /// An operation that finished successfully.
    /// </summary>
    public static OperationEnd Succeeded(OperationKind kind) =>
        new(kind, RunResult.Succeeded, false,
            UiText.FromEnglish("Finished."), "", null, "");

    /// <summary>Maps the build flow's own classification; its warning travels with the result, never as "success".</summary>
    public static OperationEnd From(OperationOutcome outcome) =>
        new(
            outcome.Kind,
            outcome.Cancelled ? RunResult.Interrupted : RunResult.Failed,
            outcome.RecoveryRequired,
            outcome.Title,
            outcome.Message,
            outcome.WorkDirectory,
            outcome.Details,
            outcome.Warning);

    /// <summary>
    /// Classifies an operation that recorded no outcome as failed, with that stated.
    /// </summary>
    public static OperationEnd Unknown(OperationKind kind) => new(
        kind,
        RunResult.Failed,
        false,
        UiText.FromEnglish("The operation did not complete."),
        UiText.FromEnglish("It ended without saying how, so it is not shown as finished. Check the logs."),
        null,
        "");
}
