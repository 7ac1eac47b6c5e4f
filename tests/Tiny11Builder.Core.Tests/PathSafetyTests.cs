/*
 * Tests the path guard helpers and the update-package checks against a real directory tree under a
 * fresh temporary root, which Dispose removes after each test. Paths are built with In, and Link
 * makes directory symbolic links so the reparse-point rules meet real links. Bad or unsafe paths
 * are expected to fail with InvalidDataException, an already existing output file with
 * IOException, and a missing package with FileNotFoundException.
 */
using Tiny11Builder.Core;

namespace Tiny11Builder.Core.Tests;

public sealed class PathSafetyTests : IDisposable
{
    /// <summary>
    /// The "N" Guid format gives a unique name without hyphens, and FullName makes the root
    /// absolute, so every path built from it is already a full path.
    /// </summary>
    private readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pathsafety-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The parts are spread after root in one collection expression, so In() with no parts returns
    /// root itself.
    /// </summary>
    private string In(params string[] parts) => Path.Combine([root, .. parts]);

    private string Link(string name, string target)
    {
        // The target directory is created first so the link points at something that exists.
        Directory.CreateDirectory(target);
        Directory.CreateSymbolicLink(In(name), target);
        return In(name);
    }

    /// <summary>
    /// "JOB/media/x" must count as inside "job", so the comparison ignores case even on a
    /// case-sensitive file system. Both ".." cases are judged after normalising. "job" and "job/"
    /// equal the root and are not strictly below it, and "job-other/x" shares the text prefix
    /// without a separator boundary.
    /// </summary>
    [Theory]
    [InlineData("job/media", true)]
    [InlineData("JOB/media/x", true)]
    [InlineData("job/a/../media", true)]
    [InlineData("job", false)]
    [InlineData("job/", false)]
    [InlineData("job-other/x", false)]
    [InlineData("job/../other", false)]
    public void IsInsideMeansStrictlyBelowTheRoot(string relative, bool inside) =>
        Assert.Equal(inside, PathSafety.IsInside(In(relative), In("job")));

    [Fact]
    public void UnusablePathsAreInvalidData()
    {
        Assert.Throws<InvalidDataException>(() => PathSafety.IsInside("", root));
        Assert.Throws<InvalidDataException>(() => PathSafety.Full(" "));
        // Full drops a trailing separator, so "job/" and "job" compare equal.
        Assert.Equal(In("job"), PathSafety.Full(In("job") + Path.DirectorySeparatorChar));
    }

    [Fact]
    public void ReparsePointsAreRejectedOnThePathAndItsAncestors()
    {
        // None of these components exist yet, and a missing component cannot be a link, so the
        // call must not throw.
        PathSafety.RejectReparsePoints(In("missing", "deeper", "file.iso"));
        string link = Link("link", In("target"));
        Assert.Throws<InvalidDataException>(() => PathSafety.RejectReparsePoints(link));
        // The tail below the link does not exist, so the throw can only come from checking the
        // ancestors.
        Assert.Throws<InvalidDataException>(() => PathSafety.RejectReparsePoints(Path.Combine(link, "not-yet", "x")));
    }

    [Fact]
    public void DeleteOwnedDirectoryDeletesOnlyInsideItsOwner()
    {
        // media is job/media and holds a file in a subfolder, so the delete has to be recursive to
        // pass.
        string job = In("job"), media = Directory.CreateDirectory(In("job", "media", "sources")).Parent!.FullName;
        File.WriteAllText(Path.Combine(media, "sources", "boot.wim"), "x");
        PathSafety.DeleteOwnedDirectory(media, job);
        Assert.False(Directory.Exists(media));
        // A second delete of a directory that is already gone must return quietly.
        PathSafety.DeleteOwnedDirectory(media, job);

        Directory.CreateDirectory(In("other"));
        // Deleting the owner itself, escaping it with "..", having a null owner, and reaching it
        // through a linked owner must all be refused.
        Assert.Throws<InvalidDataException>(() => PathSafety.DeleteOwnedDirectory(job, job));
        Assert.Throws<InvalidDataException>(() => PathSafety.DeleteOwnedDirectory(In("job", "..", "other"), job));
        Assert.Throws<InvalidDataException>(() => PathSafety.DeleteOwnedDirectory(In("other"), null));
        string linked = Link("linked-job", In("real-job"));
        Directory.CreateDirectory(In("real-job", "media"));
        Assert.Throws<InvalidDataException>(() => PathSafety.DeleteOwnedDirectory(Path.Combine(linked, "media"), linked));
        // None of the refused calls may have removed anything.
        Assert.True(Directory.Exists(In("other")) && Directory.Exists(In("real-job", "media")));
    }

    [Fact]
    public void WorkspaceMustLieOutsideTheSource()
    {
        string source = Directory.CreateDirectory(In("media")).FullName;
        PathSafety.ValidateWorkspace(source, In("work"));
        // The source here is a file inside the workspace, which is allowed because only a
        // workspace inside the source is refused.
        PathSafety.ValidateWorkspace(In("work", "downloads", "win11.iso"), In("work"));
        Assert.Throws<InvalidDataException>(() => PathSafety.ValidateWorkspace(source, source));
        Assert.Throws<InvalidDataException>(() => PathSafety.ValidateWorkspace(source, In("media", "work")));
        // A relative workspace is refused, as is one below a symbolic link.
        Assert.Throws<InvalidDataException>(() => PathSafety.ValidateWorkspace(source, "work"));
        Assert.Throws<InvalidDataException>(() => PathSafety.ValidateWorkspace(source, Path.Combine(Link("link", In("elsewhere")), "work")));
    }

    [Fact]
    public void OutputMustBeANewIsoOutsideTheSource()
    {
        BuildRecipe recipe = new() { SourcePath = Directory.CreateDirectory(In("media")).FullName, WorkspacePath = In("work"), OutputPath = In("work", "tiny11.iso") };
        // The output sits inside the workspace and is accepted there.
        PathSafety.Validate(recipe);
        File.WriteAllText(In("taken.iso"), "");
        // ValidateForResume treats an output file that already exists as an IOException rather
        // than a data error.
        Assert.Throws<IOException>(() => PathSafety.ValidateForResume(recipe with { OutputPath = In("taken.iso") }));
        // These outputs have the wrong extension, a relative path, or a place inside the source.
        foreach (string output in new[] { In("work", "tiny11.img"), "tiny11.iso", In("media", "tiny11.iso") })
            Assert.Throws<InvalidDataException>(() => PathSafety.Validate(recipe with { OutputPath = output }));
    }

    [Fact]
    public void UpdateSourcesAreSummedAfterTheirFilesAreChecked()
    {
        File.WriteAllBytes(In("a.msu"), new byte[3]);
        File.WriteAllBytes(In("b.cab"), new byte[4]);
        // The result is the sum of the file lengths in bytes: 3 + 4 = 7. A recipe with no packages
        // gives 0.
        Assert.Equal(7, WindowsUpdates.ValidateSources(new BuildRecipe { UpdatePackages = [In("a.msu"), In("b.cab")] }));
        Assert.Equal(0, WindowsUpdates.ValidateSources(new BuildRecipe()));

        File.WriteAllBytes(In("empty.msu"), []);
        // This link points at a valid package, yet it must be refused for being a link.
        File.CreateSymbolicLink(In("link.msu"), In("a.msu"));
        Assert.Throws<FileNotFoundException>(() => WindowsUpdates.ValidateSources(new BuildRecipe { UpdatePackages = [In("missing.msu")] }));
        Assert.Throws<InvalidDataException>(() => WindowsUpdates.ValidateSources(new BuildRecipe { UpdatePackages = [In("empty.msu")] }));
        Assert.Throws<InvalidDataException>(() => WindowsUpdates.ValidateSources(new BuildRecipe { UpdatePackages = [In("link.msu")] }));
    }
}
