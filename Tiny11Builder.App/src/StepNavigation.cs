namespace Tiny11Builder.App;

/// <summary>Step indices, in the order of the window's panels.</summary>
internal static class Step
{
    public const int Sources = 1;
    /// <summary>The removals step, where the custom choices also sit, so both entries land there.</summary>
    public const int Configuration = 2, CustomConfiguration = 2;
}

/// <summary>Which steps the step rail may move to.</summary>
internal static class StepNavigation
{
    public static bool CanSelect(int target, int step, int reached, bool imageSupported, bool expertAccepted, bool busy, bool completed, bool modalOpen)
    {
        // Nothing moves while an operation runs or a dialog is open.
        if (busy || modalOpen) return false;
        // Moving back is always allowed. A finished build is only left backwards; Next starts the next one.
        if (target <= step) return true;
        if (completed) return false;
        // Forward: at most one step past the furthest reached, with a supported image from the removals
        // step on and the expert risks accepted from the settings step on.
        return target <= reached + 1 && (target < Step.Configuration || imageSupported) && (target <= Step.Configuration || expertAccepted);
    }
}
