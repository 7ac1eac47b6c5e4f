namespace Tiny11Builder.Core;

/// <summary>The order is the order of the app's compression choices.</summary>
public enum Compression
{
    Fast,
    Maximum,
    Recovery,
}

public enum BuildFlavor
{
    Tiny11,
    Core,
}

/// <summary>The order is the order of the app's mode choices.</summary>
public enum BuildMode
{
    Tiny11,
    Tiny11Core,
    Custom,
}

public enum CleanupPreset
{
    Balanced,
    Minimal,
    Original,
}

/// <summary>
/// Persisted by name in checkpoint.json; the values run from 0 because the app indexes by them.
/// </summary>
public enum BuildOperationState
{
    Pending,
    Running,
    Completed,
    Failed,
    Cancelled,
    Skipped,
}

public enum ExpertActionMode
{
    Remove,
    Disable,
}
