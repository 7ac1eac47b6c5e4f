/*
 * Runs the build engine end to end against FakeWindows: a full build, a cancel followed by resume,
 * a failure that leaves a mount behind, a refused optimized mount, source inspection, inventory,
 * and progress tracking under concurrent calls. The constructor lays out Windows media under a
 * temporary root, puts updates and tools beside it, and builds a Custom recipe that reaches every
 * build stage. Tests change only the hook or a copy of the recipe, and Dispose deletes the root.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Tiny11Builder.Core.Tests;

public sealed class BuildEngineTests : IDisposable
{
    /// <summary>
    /// A new root for every test, since xUnit creates one instance per test.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "t11-build-" + Guid.NewGuid().ToString("N"));
    private readonly FakeWindows fake;
    private readonly BuildRecipe recipe;

    public BuildEngineTests()
    {
        // Windows media: the names written with a backslash are the paths the engine joins that way.
        foreach ((string relative, byte[] bytes) in new (string, byte[])[]
        {
            ("setup.exe", [1, 2, 3]), (@"sources\boot.wim", FakeWindows.Wim(0x20000, [4])), (@"efi\microsoft\boot\efisys.bin", [5]),
            (Path.Combine("sources", "lang.ini"), [6]), (Path.Combine("sources", "install.wim"), FakeWindows.Wim(0x40000, [7, 8, 9])),
            (Path.Combine("sources", "sxs", "netfx3.cab"), new byte[100]), (Path.Combine("..", "updates", "windows11-kb1.msu"), [10, 11]),
            (Path.Combine("..", "tools", "dism.exe"), []), (Path.Combine("..", "tools", "oscdimg.exe"), [])
        })
        {
            // Names starting with .. resolve out of the source into the root's updates and tools
            // folders.
            string path = Path.GetFullPath(Path.Combine(root, "source", relative));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
        }
        // The fake compares the DISM path exactly, so these must equal the recipe's DismPath and
        // OscdimgPath.
        fake = new(Path.Combine(root, "tools", "dism.exe"), Path.Combine(root, "tools", "oscdimg.exe"));
        recipe = new()
        {
            SourcePath = Path.Combine(root, "source"), WorkspacePath = Path.Combine(root, "work"), OutputPath = Path.Combine(root, "out", "tiny11.iso"),
            DismPath = Path.Combine(root, "tools", "dism.exe"), OscdimgPath = Path.Combine(root, "tools", "oscdimg.exe"),
            Mode = BuildMode.Custom, ExpertAcknowledged = true, Compression = Compression.Maximum,
            SelectedOptions = ["news-weather", "recall-feature", "language-extras", "cleanup", "privacy", "onedrive-files"],
            ExpertActions = [new(ImageItemKind.Feature, "WorkFolders-Client", ExpertActionMode.Disable), new(ImageItemKind.Service, "DiagTrack", ExpertActionMode.Disable)],
            UpdatePackages = [Path.Combine(root, "updates", "windows11-kb1.msu")], EnableNetFx3 = true, OmitNetFx3SetupPayload = true, RemoveRedundantData = true
        };
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The same fake fills all five host roles; the last argument only says whether an optimized
    /// mount may be tried.
    /// </summary>
    private BuildEngine Engine(bool allowOptimizedMount = false) => new(fake, fake, fake, fake, fake, new(allowOptimizedMount));

    private static string Hash(string file) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

    [Fact]
    public async Task BuildPublishesTheIsoWithItsHashAndReportAfterEveryStageInOrder()
    {
        BuildResult result = await Engine().BuildAsync(recipe, null, CancellationToken.None);

        Assert.Equal(Hash(recipe.OutputPath), result.Sha256);
        // Queries are left out by the fake, so this is every changing step in order: the two
        // Export-Image calls bracket the mount, and oscdimg runs last.
        Assert.Equal(["/Export-Image", "/Mount-Image", "/Add-Package", "/Disable-Feature", "/Remove-ProvisionedAppxPackage", "/Disable-Feature",
            "/Remove-Capability", "/Cleanup-Image", "/Enable-Feature", "registry", "native:DiagTrack", "files:onedrive-files", "redundant",
            "/Unmount-Image", "/Export-Image", "oscdimg"], fake.Events);
        using JsonDocument report = JsonDocument.Parse(File.ReadAllText(result.ReportPath));
        JsonElement json = report.RootElement;
        Assert.Equal(result.Sha256, json.GetProperty("ImageSha256").GetString());
        // The 100-byte netfx3.cab is left out of the staged media, which is the figure
        // OmittedSetupBytes reports.
        Assert.Equal(Path.Combine("sources", "sxs", "netfx3.cab"), json.GetProperty("SetupMedia").GetProperty("OmittedFiles")[0].GetString());
        Assert.Equal(100, result.OmittedSetupBytes);
        Assert.Equal(Hash(recipe.UpdatePackages[0]), json.GetProperty("Updates")[0].GetProperty("Sha256").GetString());
        Assert.Equal("Recall", json.GetProperty("Features")[0].GetProperty("Name").GetString());
        Assert.Equal("Language.Handwriting~~~en-US~0.0.1.0", json.GetProperty("Capabilities")[0].GetProperty("Name").GetString());
        // A completed job leaves its state file marked completed and no staged media folder.
        Assert.Contains("\"completed\"", File.ReadAllText(Path.Combine(result.WorkDirectory, "job.json")));
        Assert.False(Directory.Exists(Path.Combine(result.WorkDirectory, "media")));
    }

    [Fact]
    public async Task CancelledBuildResumesToTheSameIso()
    {
        using var cancel = new CancellationTokenSource();
        // Cancels from inside an Export-Image call that has an argument containing compress; the
        // fake checks the token after the hook, so that call throws and the build stops there.
        fake.Hook = args => { if (args[0] == "/Export-Image" && args.Any(arg => arg.Contains("compress"))) cancel.Cancel(); return 0; };
        var stopped = await Assert.ThrowsAsync<BuildFailureException>(() => Engine().BuildAsync(recipe, null, cancel.Token));
        Assert.True(stopped.IsCancellation);
        // A cancel surfaces as a failure flagged as cancellation, and its message points to
        // Resume.
        Assert.Contains("use Resume", stopped.Message);

        // A compressed checkpoint reads back only under the file name its compression writes.
        ResumeCheckpoint saved = CheckpointStore.Read(stopped.WorkDirectory);
        // Tries every compression with both leaf names: Validate accepts install.esd only for
        // Recovery and install.wim for every other compression.
        foreach (Compression compression in Enum.GetValues<Compression>())
            foreach (string leaf in new[] { "install.wim", "install.esd" })
            {
                CheckpointFile file = new(@"sources\" + leaf, 1, saved.WorkingImage.Sha256);
                // Each copy marks the checkpoint compressed and adds the file to the staged media,
                // so the leaf name is the only thing that varies.
                Exception? refused = Record.Exception(() => CheckpointStore.Validate(saved with
                    { Phase = "compressed", CompressedWith = compression, CompressedImage = file, StagedMedia = [.. saved.StagedMedia, file] }, stopped.WorkDirectory));
                Assert.Equal(leaf == (compression == Compression.Recovery ? "install.esd" : "install.wim"), refused is null);
            }

        fake.Hook = null;
        // Resuming, and a fresh build to another output path, give equal hashes, since the ISO
        // holds only staged names and contents.
        BuildResult resumed = await Engine().ResumeAsync(Path.Combine(stopped.WorkDirectory, "job.json"), recipe, null, CancellationToken.None);
        BuildResult fresh = await Engine().BuildAsync(recipe with { OutputPath = Path.Combine(root, "out", "fresh.iso") }, null, CancellationToken.None);
        Assert.Equal(Hash(recipe.OutputPath), resumed.Sha256);
        Assert.Equal(fresh.Sha256, resumed.Sha256);
    }

    [Fact]
    public async Task StoppedBuildWhoseMountStayedIsRecovered()
    {
        int discards = 0;
        // Removing an app fails with 5, and only the first discarding unmount fails with 1, so the
        // failed build keeps its mount and the later recovery can discard it.
        fake.Hook = args => args.Contains("/Remove-ProvisionedAppxPackage") ? 5 : args[0] == "/Unmount-Image" && args.Contains("/Discard") && discards++ == 0 ? 1 : 0;
        var failed = await Assert.ThrowsAsync<BuildFailureException>(() => Engine().BuildAsync(recipe, null, CancellationToken.None));
        string jobFile = Path.Combine(failed.WorkDirectory, "job.json");
        Assert.True(failed.RecoveryRequired);
        Assert.Contains("Recovery required", File.ReadAllText(jobFile));
        Assert.Single(fake.Mounts);

        // Recovery empties the mounts, deletes the working image, media and updates, and marks the
        // job recovered, after which it can no longer be resumed.
        await Engine().RecoverAsync(jobFile, recipe.DismPath, CancellationToken.None);
        Assert.Empty(fake.Mounts);
        Assert.False(File.Exists(Path.Combine(failed.WorkDirectory, "working.wim")));
        foreach (string folder in new[] { "media", "updates" }) Assert.False(Directory.Exists(Path.Combine(failed.WorkDirectory, folder)));
        Assert.Contains("\"recovered\"", File.ReadAllText(jobFile));
        await Assert.ThrowsAsync<InvalidDataException>(() => Engine().ResumeAsync(jobFile, recipe, null, CancellationToken.None));
    }

    [Fact]
    public async Task RefusedOptimizedMountIsRememberedAndTheImageMountedNormally()
    {
        // Every optimized mount is refused with 87, so the engine has to mount again without
        // /Optimize.
        fake.Hook = args => args.Contains("/Optimize") ? 87 : 0;
        BuildResult result = await Engine(allowOptimizedMount: true).BuildAsync(recipe with { TurboMode = true }, null, CancellationToken.None);

        Assert.Equal([true, false], fake.Calls.Where(call => call[0] == "/Mount-Image").Select(call => call.Contains("/Optimize")));
        // The refusal is saved in the workspace, and the report records that no optimized mount
        // was used.
        Assert.True(File.Exists(Path.Combine(recipe.WorkspacePath, "mount-optimization.json")));
        Assert.Contains("\"UsedOptimizedMount\": false", File.ReadAllText(result.ReportPath));
    }

    [Fact]
    public async Task InspectListsTheEditionsOfTheSource()
    {
        IReadOnlyList<WindowsImage> images = await Engine().InspectAsync(recipe.SourcePath, recipe.DismPath, CancellationToken.None);

        // The source install.wim has no serviced marker, so the fake reports revision 1742 for
        // build 26100.
        Assert.Equal("Windows 11 Pro | 1 | 26100.1742", string.Join(" | ", images.Select(image => $"{image.Name} | {image.Index} | {image.Version.Build}.{image.Version.Revision}")));
    }

    [Fact]
    public async Task InventoryListsTheMountedImageAndDiscardsItUnchanged()
    {
        IReadOnlyList<ImageInventoryItem> items = await Engine().InventoryAsync(recipe, null, CancellationToken.None);

        Assert.Contains(items, item => item.Kind == ImageItemKind.Feature && item.Identity == "Recall");
        // DiagTrack comes from the native inventory, not from DISM, and keeps its protected flag.
        Assert.Contains(items, item => item.Kind == ImageItemKind.Service && item.Identity == "DiagTrack" && item.Protected);
        Assert.Empty(fake.Mounts);
        // Inventory mounts only to read: the mount is gone afterwards and no call committed.
        Assert.DoesNotContain(fake.Calls, call => call.Contains("/Commit"));
    }

    [Fact]
    public async Task ToolOutputOnAnotherThreadLosesNoOperationTheBuildPlans()
    {
        // The barrier releases both loops together so Output and Plan overlap; 20000 calls of each
        // must leave 40000 entries in the snapshot.
        BuildOperationTracker tracking = new(null, _ => { });
        using Barrier start = new(2);
        await Task.WhenAll(
            Task.Run(() => { start.SignalAndWait(); for (int i = 0; i < 20000; i++) tracking.Output("Plan payload: " + i); }),
            Task.Run(() => { start.SignalAndWait(); for (int i = 0; i < 20000; i++) tracking.Plan("stage:" + i, "Apply", "Stage " + i); }));

        Assert.Equal(40000, tracking.Snapshot.Count);
    }
}
