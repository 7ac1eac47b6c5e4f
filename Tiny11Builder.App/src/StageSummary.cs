using Tiny11Builder.Core;

namespace Tiny11Builder.App;

/// <summary>
/// The one-line account of a build in progress: how many stages are done, and how many failed or
/// whether any were cancelled.
/// </summary>
internal static class StageSummary
{
    private static bool IsDone(BuildStageChoice stage) => stage.IsComplete;

    public static string Describe(BuildStageBoard board)
    {
        var stages = board.Stages;
        var done = stages.Count(IsDone);
        // This counts stages with at least one failed operation, not failed operations.
        var failedStages = stages.Count(stage => stage.Operations.Any(o => o.State == BuildOperationState.Failed));
        var anyStageCancelled = stages.Any(stage => stage.Operations.Any(o => o.State == BuildOperationState.Cancelled));

        // An empty board counts as all done, so zero stages reads as all stages finished.
        var overall = done == stages.Length
            ? UiText.Format("Progress.AllStages", stages.Length)
            : UiText.Format("Progress.StagesDone", done, stages.Length);
        // Failures take precedence. The cancelled suffix appears only when no stage failed.
        if (failedStages <= 0)
            return anyStageCancelled ? overall + UiText.Get("Progress.CancelledSuffix") : overall;

        return UiText.Format("Progress.StagesFailed", overall, failedStages);
    }
}
