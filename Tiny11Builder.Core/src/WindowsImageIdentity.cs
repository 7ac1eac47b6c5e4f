namespace Tiny11Builder.Core;

/// <summary>
/// Compares what stays the same across an export and servicing: size, description and the revision
/// (an integrated update raises it) change, the edition, build and architecture do not.
/// </summary>
internal static class WindowsImageIdentity
{
    public static bool Matches(WindowsImage actual, WindowsImage expected) =>
        actual.Edition.Equals(expected.Edition, StringComparison.OrdinalIgnoreCase)
        && actual.Architecture.Equals(expected.Architecture, StringComparison.OrdinalIgnoreCase)
        && actual.Installation.Equals(expected.Installation, StringComparison.OrdinalIgnoreCase)
        && actual.Version.ToString(3) == expected.Version.ToString(3);
}
