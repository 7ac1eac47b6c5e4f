namespace Tiny11Builder.Core;

/// <summary>Caller opt-ins for performance features whose safety the engine must re-validate itself.</summary>
public sealed record BuildEngineOptions(bool AllowOptimizedMount = false);

public sealed record BuildExecutionPlan(bool OptimizedMount, bool FastWorkingImage, int CopyWorkers, bool BufferedLog)
{
    /// <summary>
    /// Turbo mode gates every optimisation. An optimized mount also needs the caller's opt-in,
    /// because the engine must re-validate that feature itself.
    /// </summary>
    public static BuildExecutionPlan Create(BuildRecipe recipe, int logicalProcessors, bool allowOptimizedMount = false)
    {
        if (logicalProcessors < 1) throw new ArgumentOutOfRangeException(nameof(logicalProcessors));
        return new(
            recipe.TurboMode && allowOptimizedMount,
            recipe.TurboMode && (recipe.Flavor == BuildFlavor.Core ||
                                 recipe.Compression == Compression.Fast ||
                                 recipe.ExpertActions.Any(a => a.Kind == ImageItemKind.ComponentPayload)),
            recipe.TurboMode ? Math.Clamp(logicalProcessors / 2, 4, 8) : 4,
            recipe.TurboMode);
    }

    /// <summary>The working image uses fast compression when the plan allows it; otherwise the
    /// source compression is kept.</summary>
    public string WorkingCompression(string sourceCompression) => FastWorkingImage ? "/Compress:fast" : sourceCompression;
}

/// <summary>The exact binary, temporary store, and private log used by one DISM invocation.</summary>
public sealed record DismExecutionSettings(string ScratchDirectory, string LogPath, bool OptimizedMount = false);
