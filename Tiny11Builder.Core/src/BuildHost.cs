/*
 * Checks whether the machine, tools and disks can carry a full build, a read-only inventory
 * listing or a resumed build. IBuildHost names these checks, and its default ValidateInventory and
 * ValidateResume fall back to ValidateImage, so an implementation that supplies only ValidateTools
 * and ValidateImage applies the full image check everywhere. BuildHost replaces both with narrower
 * checks. Each path validates the image, requires an NTFS workspace and compares free space with a
 * derived figure; builds and resumes also pin the DISM servicing version and check the output
 * drive. Every failure is reported by throwing.
 */
using System.Runtime.Versioning;

namespace Tiny11Builder.Core;

public interface IBuildHost
{
    void ValidateTools(BuildRecipe recipe);
    void ValidateImage(BuildRecipe recipe, WindowsImage image);
    void ValidateInventory(BuildRecipe recipe, WindowsImage image) => ValidateImage(recipe, image);
    void ValidateResume(BuildRecipe recipe, WindowsImage image, long requiredWorkspaceBytes)
        => ValidateImage(recipe, image);
}

[SupportedOSPlatform("windows")]
public sealed class BuildHost : IBuildHost
{
    public void ValidateTools(BuildRecipe recipe)
    {
        // The elevation check runs first, so a non-elevated run fails before any tool path is
        // inspected.
        if (!ToolLocator.IsAdministrator) throw new UnauthorizedAccessException("Image servicing requires administrator privileges.");
        ToolLocator.Validate(recipe.DismPath, "dism.exe");
        // A null or empty oscdimg path skips this check entirely.
        if (!string.IsNullOrEmpty(recipe.OscdimgPath)) ToolLocator.Validate(recipe.OscdimgPath, "oscdimg.exe");
    }

    public void ValidateImage(BuildRecipe recipe, WindowsImage image)
    {
        image.Validate();
        ToolLocator.EnsureServicingVersion(recipe.DismPath, image);
        var workspace = new DriveInfo(Path.GetPathRoot(recipe.WorkspacePath)!);
        RequireNtfs(workspace);
        // RequiredBuildSpace can itself throw before the comparison, for a missing or empty source
        // or an arithmetic overflow.
        RequireBuildSpace(workspace.AvailableFreeSpace, RequiredBuildSpace(recipe));

        ValidateOutputDrive(recipe, workspace);
    }

    /// <summary>Twice the source media size, plus three times the size of the selected update packages.</summary>
    internal static long RequiredBuildSpace(BuildRecipe recipe)
    {
        var path = PathSafety.Full(recipe.SourcePath);
        // The path is made absolute and rejected if it holds a reparse point before any size is
        // read from it.
        PathSafety.RejectReparsePoints(path);

        long mediaSize;
        if (File.Exists(path)) mediaSize = new FileInfo(path).Length;
        else if (Directory.Exists(path))
            mediaSize = MediaManifest.Files(path).Aggregate(0L, (total, item) => checked(total + new FileInfo(item).Length));
        else throw new FileNotFoundException("The Windows media source does not exist.", path);

        if (mediaSize <= 0) throw new InvalidDataException("The Windows media source is empty.");
        // Example: a 5 GiB ISO with 1 GiB of selected updates needs 5×2 + 1×3 = 13 GiB.
        return checked(mediaSize * 2 + WindowsUpdates.ValidateSources(recipe) * 3);
    }

    internal static void RequireBuildSpace(long available, long required)
    {
        const long gibibyte = 1024L * 1024 * 1024;
        // Adding one byte short of a GiB before shifting by 30 rounds up, so a need of 12 GiB plus
        // one byte is shown as 13 GiB.
        if (available < required)
            throw new IOException($"The workspace needs at least {(required + gibibyte - 1) >> 30} GiB free " +
                                  "(twice the source media size, plus space for selected update packages).");
    }

    /// <summary>A view does not mount an image, so it needs no tool, architecture gate or release
    /// pin. It still writes scratch files and the DISM log, which is what this bounds.</summary>
    public void ValidateInventory(BuildRecipe recipe, WindowsImage image)
    {
        image.Validate();
        const long gibibyte = 1024L * 1024 * 1024;
        var workspace = new DriveInfo(Path.GetPathRoot(recipe.WorkspacePath)!);
        RequireNtfs(workspace);
        // Example: a 4 GiB image needs 7 GiB free on the workspace drive.
        var required = image.Size + 3 * gibibyte;
        if (workspace.AvailableFreeSpace < required)
            throw new IOException($"The workspace needs at least {(required + gibibyte - 1) >> 30} GiB free to list this image.");
    }

    /// <summary>Resume skips the media and update checks a build performs. It still rejects
    /// non-NTFS workspaces, a low workspace, DISM release changes and unsuitable output drives.</summary>
    public void ValidateResume(BuildRecipe recipe, WindowsImage image, long requiredWorkspaceBytes)
    {
        image.Validate();
        ToolLocator.EnsureServicingVersion(recipe.DismPath, image);

        var workspace = new DriveInfo(Path.GetPathRoot(recipe.WorkspacePath)!);
        RequireNtfs(workspace);
        // The byte figure comes from the caller; the message rounds it up to whole GiB as in
        // RequireBuildSpace.
        if (workspace.AvailableFreeSpace < requiredWorkspaceBytes)
        {
            const long gibibyte = 1024L * 1024 * 1024;
            throw new IOException($"The workspace needs at least {(requiredWorkspaceBytes + gibibyte - 1) >> 30} GiB of free space to finish this build.");
        }
        ValidateOutputDrive(recipe, workspace);
    }

    private static void RequireNtfs(DriveInfo drive)
    {
        // Only NTFS workspaces are accepted for mounting WIM images.
        if (!drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException("The workspace must be on NTFS. WIM mounting on ReFS, FAT32 and network drives is not supported.");
    }

    private static void ValidateOutputDrive(BuildRecipe recipe, DriveInfo workspace)
    {
        // Without an output path there is no output drive to check.
        if (string.IsNullOrEmpty(recipe.OutputPath)) return;
        var outputDrive = new DriveInfo(Path.GetPathRoot(recipe.OutputPath)!);

        // A Windows ISO normally exceeds FAT32's 4 GB file limit.
        if (outputDrive.DriveFormat.Equals("FAT32", StringComparison.OrdinalIgnoreCase))
            throw new IOException("The output drive cannot be FAT32; Windows ISOs commonly exceed its 4 GiB limit.");

        // The 12 GiB floor applies only when the output is on a different drive root from the
        // workspace; same-drive output is not checked here.
        if (!outputDrive.Name.Equals(workspace.Name, StringComparison.OrdinalIgnoreCase) && outputDrive.AvailableFreeSpace < 12L * 1024 * 1024 * 1024)
            throw new IOException("The output drive needs at least 12 GiB free.");
    }
}
