namespace Tiny11Builder.Core;

internal static class WindowsUpdates
{
    public static long ValidateSources(BuildRecipe recipe) => throw new NotImplementedException();
}
