/*
 * Checks BuildRecipe.ValidateOptions against tables of accepted and rejected recipes, and checks
 * that recipe JSON files round-trip. Each row copies the Valid baseline with `with` and changes
 * one or a few settings. DisableDiscoveryEnumeration makes xUnit read the rows at run time instead
 * of during discovery.
 */
using Tiny11Builder.Core;

namespace Tiny11Builder.Core.Tests;

public class RecipeRulesTests
{
    /// <summary>
    /// Only paths are set. ValidateOptions is the only check applied here, so the files need not
    /// exist.
    /// </summary>
    private static readonly BuildRecipe Valid = new() { SourcePath = "/media/win11.iso", WorkspacePath = "/work", OutputPath = "/out/tiny11.iso" };
    /// <summary>
    /// This package action is shared by many rows, and its identity contains no backslash.
    /// </summary>
    private static readonly ExpertAction Package = new(ImageItemKind.Package, "Package~31bf", ExpertActionMode.Remove);

    /// <summary>
    /// Tiny11 and Tiny11Core must carry exactly their catalog options, and Core also needs Core
    /// flavour and CoreAcknowledged. Only Custom mode may set a size limit, which must lie from
    /// 64,000,000 to 4,000,000,000 inclusive, or shrink the boot image. Expert actions and
    /// remove-wow64 need ExpertAcknowledged. Package extensions match without regard to case.
    /// </summary>
    public static TheoryData<BuildRecipe> Accepted => new()
    {
        Valid with { Mode = BuildMode.Tiny11, SelectedOptions = CleanupCatalog.ForMode(BuildMode.Tiny11) },
        Valid with { Mode = BuildMode.Tiny11Core, Flavor = BuildFlavor.Core, CoreAcknowledged = true, SelectedOptions = CleanupCatalog.ForMode(BuildMode.Tiny11Core) },
        Valid with { Mode = BuildMode.Custom, IsoSizeLimitBytes = 64_000_000, ShrinkBootImage = true },
        Valid with { IsoSizeLimitBytes = 4_000_000_000 },
        Valid with { ExpertAcknowledged = true, SelectedOptions = ["remove-wow64"], ExpertActions = [Package, new(ImageItemKind.Feature, "Printing", ExpertActionMode.Disable)] },
        Valid with { UpdatePackages = ["/u/a.MSU", "/u/b.cab"] },
    };

    /// <summary>
    /// Rejected rows include: expert actions without acknowledgement or as null; one item listed
    /// twice; Disable on a package; a backslash identity; a protected file payload; sizes one past
    /// either bound; image index 0; repeated or unknown options; 101 packages; a ".cap" extension;
    /// "/u/x/../A.MSU", which normalises to a case-insensitive duplicate of a.msu; an empty path; a
    /// missing or extra option in Tiny11 even with acknowledgement; and Core mode without Core
    /// flavour.
    /// </summary>
    public static TheoryData<BuildRecipe> Rejected => new()
    {
        Valid with { SchemaVersion = 2 },
        Valid with { Compression = (Compression)99 },
        Valid with { Mode = (BuildMode)99 },
        Valid with { Flavor = BuildFlavor.Core },
        Valid with { ExpertActions = [Package] },
        Valid with { ExpertActions = null!, ExpertAcknowledged = true },
        Valid with { ExpertAcknowledged = true, ExpertActions = [Package, Package with { Mode = ExpertActionMode.Disable }] },
        Valid with { ExpertAcknowledged = true, ExpertActions = [Package with { Mode = ExpertActionMode.Disable }] },
        Valid with { ExpertAcknowledged = true, ExpertActions = [Package with { Identity = @"a\b" }] },
        Valid with { ExpertAcknowledged = true, ExpertActions = [new(ImageItemKind.FilePayload, @"Windows\System32\config\SAM", ExpertActionMode.Remove)] },
        Valid with { CustomSetupMediaPath = "/setup" },
        Valid with { ReuseSourceInstallImage = true },
        Valid with { IsoSizeLimitBytes = 63_999_999 },
        Valid with { IsoSizeLimitBytes = 4_000_000_001 },
        Valid with { Mode = BuildMode.Tiny11, SelectedOptions = CleanupCatalog.ForMode(BuildMode.Tiny11), IsoSizeLimitBytes = 64_000_000 },
        Valid with { Mode = BuildMode.Tiny11, SelectedOptions = CleanupCatalog.ForMode(BuildMode.Tiny11), ShrinkBootImage = true },
        Valid with { ImageIndex = 0 },
        Valid with { SelectedOptions = ["ads", "ads"] },
        Valid with { SelectedOptions = ["no-such-option"] },
        Valid with { UpdatePackages = Enumerable.Range(0, 101).Select(i => $"/u/{i}.msu").ToArray() },
        Valid with { UpdatePackages = ["/u/a.cap"] },
        Valid with { UpdatePackages = ["/u/a.msu", "/u/x/../A.MSU"] },
        Valid with { UpdatePackages = [""] },
        Valid with { SelectedOptions = ["remove-wow64"] },
        Valid with { ExpertAcknowledged = true, Mode = BuildMode.Tiny11, SelectedOptions = [.. CleanupCatalog.ForMode(BuildMode.Tiny11), "remove-wow64"] },
        Valid with { Mode = BuildMode.Tiny11, SelectedOptions = CleanupCatalog.ForMode(BuildMode.Tiny11).Skip(1).ToArray() },
        Valid with { Mode = BuildMode.Tiny11Core, CoreAcknowledged = true, SelectedOptions = CleanupCatalog.ForMode(BuildMode.Tiny11Core) },
    };

    [Theory, MemberData(nameof(Accepted), DisableDiscoveryEnumeration = true)]
    public void ValidateOptionsAccepts(BuildRecipe recipe) => recipe.ValidateOptions();

    /// <summary>
    /// ValidateOptions is passed as a method group, so it runs inside Assert.Throws.
    /// </summary>
    [Theory, MemberData(nameof(Rejected), DisableDiscoveryEnumeration = true)]
    public void ValidateOptionsRejects(BuildRecipe recipe) => Assert.Throws<InvalidDataException>(recipe.ValidateOptions);

    [Fact]
    public void WriteAndReadRoundTripOnlyValidRecipes()
    {
        string file = Path.Combine(Path.GetTempPath(), "recipe-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            BuildRecipe recipe = Valid with { Mode = BuildMode.Custom, Compression = Compression.Recovery, ExpertAcknowledged = true, ExpertActions = [Package], SelectedOptions = ["ads"] };
            recipe.Write(file);
            // Enums are written by name, not by number.
            Assert.Contains("\"Recovery\"", File.ReadAllText(file));
            BuildRecipe read = BuildRecipe.Read(file);
            // Record equality compares array properties by reference, so the collections are taken
            // from the read copy before comparing the records, then checked element by element.
            Assert.Equal(recipe with { ExpertActions = read.ExpertActions, SelectedOptions = read.SelectedOptions, UpdatePackages = read.UpdatePackages }, read);
            Assert.Equal(recipe.ExpertActions, read.ExpertActions);
            Assert.Equal(recipe.SelectedOptions, read.SelectedOptions);

            File.Delete(file);
            // Write validates first, so an invalid recipe throws and never creates the file.
            Assert.Throws<InvalidDataException>(() => (recipe with { ImageIndex = 0 }).Write(file));
            Assert.False(File.Exists(file));

            // A null document, a numeric compression value and a null collection must all surface
            // as InvalidDataException.
            foreach (string text in new[] { "null", "{\"Compression\": 7}", "{\"SelectedOptions\": null}" })
            {
                File.WriteAllText(file, text);
                Assert.Throws<InvalidDataException>(() => BuildRecipe.Read(file));
            }
        }
        finally { File.Delete(file); }
    }
}
