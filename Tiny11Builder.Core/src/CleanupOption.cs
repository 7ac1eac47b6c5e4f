namespace Tiny11Builder.Core;

/// <summary>One cleanup choice offered by the removal catalogue.</summary>
public sealed record CleanupOption(string Id, string Title, string Description, string Category, OptionKind Kind, bool Balanced, bool Minimal, params string[] Targets)
{
    /// <summary>
    /// Not a constructor parameter, so it stays false unless set in an initializer.
    /// </summary>
    public bool CustomOnly { get; init; }
}
