/*
 * Records a feature's state after removal and classifies whether that outcome counts as success.
 */
namespace Tiny11Builder.Core;

public sealed record FeatureRemovalVerification(string Name, string? State, FeatureRemovalState Outcome)
{
    /// <summary>
    /// Three outcomes are accepted: payload removed, disabled with its payload retained, and
    /// disable pending. Enabled and every other outcome are rejected.
    /// </summary>
    public bool Accepted => Outcome is FeatureRemovalState.PayloadRemoved
        or FeatureRemovalState.DisabledPayloadRetained
        or FeatureRemovalState.DisablePending;

    /// <summary>
    /// The default arm covers unlisted outcomes. A null State means the feature was absent from the
    /// inventory taken after removal.
    /// </summary>
    public string Describe() => Outcome switch
    {
        FeatureRemovalState.PayloadRemoved => "disabled and its payload removed",
        FeatureRemovalState.DisabledPayloadRetained => $"disabled; DISM left its payload in the image (state '{State}')",
        FeatureRemovalState.DisablePending => $"disable pending (state '{State}'); it completes when the image is serviced online",
        FeatureRemovalState.Enabled => $"still enabled (state '{State}')",
        _ => State is null ? "missing from the post-removal inventory" : $"unrecognised state '{State}'"
    };
}
