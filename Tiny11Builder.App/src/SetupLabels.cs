using Tiny11Builder.Core;

namespace Tiny11Builder.App;

/// <summary>
/// The words that say a build will install Setup in legacy mode, and why, kept in one place for every
/// screen that shows them.
/// </summary>
internal static class SetupLabels
{
    /// <summary>
    /// What makes Setup's original files travel with the image, in a fixed order: the flavour first, then
    /// any component-payload removals. Null when Setup stays a normal upgrade.
    /// </summary>
    public static string? LegacyReason(BuildRecipe recipe)
    {
        // Null is returned whenever SetupInstaller does not require legacy mode.
        if (!SetupInstaller.RequiresLegacy(recipe)) return null;

        var core = recipe.Flavor == BuildFlavor.Core;
        // Only removals of Package items count as component payload.
        var payload = recipe.ExpertActions.Any(a => a.Kind == ImageItemKind.Package && a.Mode == ExpertActionMode.Remove);
        // The checks run from most to least specific. "the selected removals" covers legacy mode
        // required for any other reason.
        return UiText.FromEnglish(core && payload ? "Core and component-payload removals"
            : core ? "Core removals" : payload ? "component-payload removals" : "the selected removals");
    }

    /// <summary>The full sentence for a recipe, or null when Setup stays a normal upgrade.</summary>
    public static string? Legacy(BuildRecipe recipe) => LegacyReason(recipe) is { } reason
        ? UiText.Format("Setup.Legacy", reason)
        : null;
}
