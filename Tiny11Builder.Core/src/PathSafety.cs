namespace Tiny11Builder.Core;

public static class PathSafety
{
    /// <summary>
    /// The full path without a trailing separator (a root keeps its own). An empty or unresolvable
    /// path is refused as InvalidDataException.
    /// </summary>
    public static string Full(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("A required path is empty.");
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        { throw new InvalidDataException("The path cannot be used: " + path, error); }
    }

    /// <summary>
    /// Checks the path and every ancestor. Entries that do not exist are skipped, so a path that is
    /// about to be created is checked through the folders that already exist.
    /// </summary>
    public static void RejectReparsePoints(string path)
    {
        for (string? current = Full(path); current != null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Refusing to use a path through a reparse point (junction or symbolic link): " + current);
        }
    }

    /// <summary>
    /// True only for a path strictly below root, compared as full paths without regard to case; root
    /// itself is not inside. ".." segments are resolved first.
    /// </summary>
    public static bool IsInside(string path, string root)
    {
        string full = Full(path), parent = Full(root);
        if (!Path.EndsInDirectorySeparator(parent)) parent += Path.DirectorySeparatorChar;
        return full.Length > parent.Length && full.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes a folder strictly inside its owner. A missing folder is not an error; a folder outside
    /// the owner, or reached through a reparse point, is refused. On Windows the tree is removed
    /// entry by entry without following links, and read-only files are deleted too.
    /// </summary>
    public static void DeleteOwnedDirectory(string directory, string? owner)
    {
        if (owner is null || !IsInside(directory, owner))
            throw new InvalidDataException("Refusing to delete a folder outside its job: " + directory);
        string full = Full(directory);
        RejectReparsePoints(full);
        if (!Directory.Exists(full)) return;
        if (OperatingSystem.IsWindows()) ImageOperations.DeleteTree(full);
        else Directory.Delete(full, recursive: true);
    }

    /// <summary>
    /// The source is never written to, so the workspace may be neither the source nor inside it. A
    /// source inside the workspace, such as a downloaded ISO, is allowed.
    /// </summary>
    public static void ValidateWorkspace(string source, string workspace)
    {
        if (!Path.IsPathFullyQualified(source) || !Path.IsPathFullyQualified(workspace))
            throw new InvalidDataException("Choose full paths for the Windows source and the workspace.");
        string sourceFull = Full(source), workspaceFull = Full(workspace);
        RejectReparsePoints(sourceFull);
        RejectReparsePoints(workspaceFull);
        if (workspaceFull.Equals(sourceFull, StringComparison.OrdinalIgnoreCase) || IsInside(workspaceFull, sourceFull))
            throw new InvalidDataException("The workspace must be outside the Windows source.");
    }

    /// <summary>
    /// Checks the output ISO, the path a resume may change: a full .iso path that does not exist yet,
    /// reached without reparse points and outside the source.
    /// </summary>
    public static void ValidateForResume(BuildRecipe recipe)
    {
        if (!Path.IsPathFullyQualified(recipe.OutputPath) || !recipe.OutputPath.EndsWith(".iso", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Choose a full path for the output .iso file.");
        string output = Full(recipe.OutputPath);
        RejectReparsePoints(output);
        if (File.Exists(output) || Directory.Exists(output))
            throw new IOException("Choose a new ISO filename; existing files are never overwritten.");
        if (output.Equals(Full(recipe.SourcePath), StringComparison.OrdinalIgnoreCase) || IsInside(output, recipe.SourcePath))
            throw new InvalidDataException("The output ISO must be outside the Windows source.");
    }

    /// <summary>The source, workspace and output paths of a new build.</summary>
    public static void Validate(BuildRecipe recipe)
    {
        ValidateWorkspace(recipe.SourcePath, recipe.WorkspacePath);
        ValidateForResume(recipe);
    }
}
