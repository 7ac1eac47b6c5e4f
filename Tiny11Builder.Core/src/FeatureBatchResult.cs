/*
 * Pairs the raw output of a feature batch with each feature's verification.
 */
namespace Tiny11Builder.Core;

public sealed record FeatureBatchResult(string Output, IReadOnlyList<FeatureRemovalVerification> Items);
