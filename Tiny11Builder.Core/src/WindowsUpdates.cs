namespace Tiny11Builder.Core;

internal static class WindowsUpdates
{
    /// <summary>
    /// Returns the total size of the update packages. The count, the .cab/.msu extensions and
    /// duplicates are BuildRecipe.ValidateOptions' checks; here each package must exist as a
    /// non-empty file reached without reparse points.
    /// </summary>
    public static long ValidateSources(BuildRecipe recipe)
    {
        long total = 0;
        foreach (string package in recipe.UpdatePackages)
        {
            string full = PathSafety.Full(package);
            PathSafety.RejectReparsePoints(full);
            if (!File.Exists(full)) throw new FileNotFoundException("The Windows update package does not exist.", full);
            long length = new FileInfo(full).Length;
            if (length == 0) throw new InvalidDataException("The Windows update package is empty: " + full);
            total = checked(total + length);
        }
        return total;
    }
}
