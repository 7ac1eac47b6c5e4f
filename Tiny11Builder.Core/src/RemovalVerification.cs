/*
 * Records an item's state after removal and judges whether the removal succeeded or was validly
 * deferred.
 */
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

public sealed record RemovalVerification(string Name, string? State, RemovalProof Proof)
{
    /// <summary>
    /// Whitespace is collapsed before comparing, so "  Uninstall   Pending " counts as deferred. A
    /// null State becomes empty and is never deferred.
    /// </summary>
    public bool Deferred => Proof == RemovalProof.Pending
        && Regex.Replace(State ?? "", @"\s+", " ").Trim().Equals("Uninstall Pending", StringComparison.OrdinalIgnoreCase);

    public bool Accepted => Proof == RemovalProof.Absent || Deferred;

    /// <summary>
    /// The guarded Pending arm must come before the plain Pending arm, or deferred items would be
    /// reported as unverified.
    /// </summary>
    public string Describe() => Proof switch
    {
        RemovalProof.Absent => $"absent (state '{State}')",
        RemovalProof.Pending when Deferred => $"removal deferred until first boot (state '{State}'); not yet absent",
        RemovalProof.Pending => $"unexpected pending state '{State}'; removal was not verified",
        RemovalProof.Present => $"still present (state '{State}')",
        _ => State is null ? "missing from the post-removal inventory" : $"unrecognised state '{State}'"
    };
}
