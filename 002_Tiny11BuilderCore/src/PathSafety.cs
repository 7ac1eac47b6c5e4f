namespace Tiny11Builder.Core;

public static class PathSafety
{
    public static string Full(string path) => throw new NotImplementedException();
    public static void RejectReparsePoints(string path) => throw new NotImplementedException();
    public static bool IsInside(string path, string root) => throw new NotImplementedException();
    public static void DeleteOwnedDirectory(string directory, string? owner) => throw new NotImplementedException();
    public static void ValidateWorkspace(string source, string workspace) => throw new NotImplementedException();
    public static void ValidateForResume(BuildRecipe recipe) => throw new NotImplementedException();
    public static void Validate(BuildRecipe recipe) => throw new NotImplementedException();
}
