namespace Tiny11Builder.Core;

public static class SetupInstaller
{
    public static bool RequiresLegacy(BuildRecipe recipe) => throw new NotImplementedException();
    public static bool RequiresBootEdit(BuildRecipe recipe) => throw new NotImplementedException();
    public static Task ExportSmallerBootImageAsync(DismClient dism, string bootWim, WindowsImage setup, string destinationWim, CancellationToken token) => throw new NotImplementedException();
    public static void ApplyLegacy(string mount, Action<string> log) => throw new NotImplementedException();
}
