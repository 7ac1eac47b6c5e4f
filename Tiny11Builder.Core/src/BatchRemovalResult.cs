/*
 * Pairs the raw output of a batch removal with each item's verification result.
 */
namespace Tiny11Builder.Core;

public sealed record BatchRemovalResult(string Output, IReadOnlyList<RemovalVerification> Items);
