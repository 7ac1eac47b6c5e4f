/*
 * Record pairing a pending state with the reason text explaining it.
 */
namespace Tiny11Builder.Core;

public sealed record PendingAssessment(PendingState State, string Reason);
