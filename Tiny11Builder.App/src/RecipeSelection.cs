/*
 * Loads a build recipe from disk, fills its blank paths from the recipe in use, and marks option
 * choices from a list of selected ids.
 */
using Tiny11Builder.Core;

namespace Tiny11Builder.App;

internal static class RecipeSelection
{
    public static BuildRecipe Read(string path, bool useCustom)
    {
        BuildRecipe recipe = BuildRecipe.Read(path);
        // When useCustom is set, a copy is returned with Mode forced to Custom and every other
        // field taken from the file.
        return !useCustom ? recipe : recipe with { Mode = BuildMode.Custom };
    }

    /// <summary>
    /// Any blank path in the loaded recipe falls back to the current one. ImageIndex follows
    /// SourcePath, so if the source is kept, the current index stays with it.
    /// </summary>
    public static BuildRecipe BindPaths(BuildRecipe recipe, BuildRecipe current)
        => recipe with
        {
            SourcePath = string.IsNullOrWhiteSpace(recipe.SourcePath) ? current.SourcePath : recipe.SourcePath,
            WorkspacePath = string.IsNullOrWhiteSpace(recipe.WorkspacePath) ? current.WorkspacePath : recipe.WorkspacePath,
            OutputPath = string.IsNullOrWhiteSpace(recipe.OutputPath) ? current.OutputPath : recipe.OutputPath,
            ImageIndex = string.IsNullOrWhiteSpace(recipe.SourcePath) ? current.ImageIndex : recipe.ImageIndex
        };

    /// <summary>
    /// Every choice is overwritten, so ids missing from selected become unselected. Matching is
    /// ordinal and case-sensitive, and duplicate ids have no effect.
    /// </summary>
    public static void ApplyGroups(IEnumerable<OptionChoice> choices, IEnumerable<string> selected)
    {
        HashSet<string> ids = selected.ToHashSet(StringComparer.Ordinal);
        foreach (OptionChoice choice in choices)
        {
            choice.Selected = ids.Contains(choice.Option.Id);
        }
    }
}
