/*
 * Turns one Windows edition from installation media into a bootable ISO by driving DISM and
 * oscdimg; it also offers a read-only component inventory, resume of an interrupted build and
 * recovery of a job folder. BuildAsync stages the media, exports and mounts a working image, runs
 * the ServiceImageAsync stages, commits, saves a checkpoint and then hands its BuildSession to
 * RunTailAsync. ResumeAsync reaches the same tail after VerifyResumeAsync has checked the saved
 * files against that checkpoint. The tail edits Setup's boot.wim on a private copy, compresses the
 * final image, runs oscdimg and publishes the ISO without overwriting. Pending servicing, taken
 * from capability outcomes and update package states, either skips component cleanup or refuses
 * recipes that remove component payloads, and FailAsync turns any failure into a
 * BuildFailureException after discarding a mounted image.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

/// <summary>
/// The injected services divide the work: runner runs processes (through DismClient, and oscdimg
/// directly), mediaFactory opens the source media, registry writes settings into a mounted image,
/// imageOperations reads and removes image content, and host validates tools and images before a
/// job folder is created. When options is null, a default built from false is used; its
/// AllowOptimizedMount value is passed to the execution plan.
/// </summary>
public sealed class BuildEngine(IProcessRunner runner, IMediaSourceFactory mediaFactory, IOfflineRegistry registry,
    IImageOperations imageOperations, IBuildHost host, BuildEngineOptions? options = null)
{
    /// <summary>
    /// The hex value is larger than int.MaxValue, so unchecked turns it into the negative int that
    /// DismCommandException.ExitCode holds for that DISM result.
    /// </summary>
    internal const int PendingOperationsExitCode = unchecked((int)0x800F0806);
    /// <summary>
    /// This same text serves as both the warning and the stage skip reason when component cleanup
    /// hits this exit code.
    /// </summary>
    private const string PendingSkipReason = "DISM reported pending operations (0x800F0806). They stay pending until first boot and nothing was reverted. Superseded components remain, so the image may be larger.";
    /// <summary>
    /// This field takes the name of the constructor parameter and holds the null-coalesced value,
    /// so the rest of the class reads a non-null options object.
    /// </summary>
    private readonly BuildEngineOptions options = options ?? new(false);

    /// <summary>
    /// Removes capabilities in one of two ways. In batch mode a single DISM call handles every
    /// name, and each name still gets its own tracked operation, with text built from the matching
    /// result item. Otherwise the names are removed one at a time, each through its own call and
    /// tracked operation. An empty list returns before anything is tracked. Outcomes go to the
    /// session through RecordCapabilities.
    /// </summary>
    private static async Task RemoveCapabilitiesAsync(BuildSession session, IReadOnlyList<string> names, bool batch,
        string stage, CancellationToken token, bool expert = false)
    {
        if (names.Count == 0) return;
        // Expert ids use the same "expert:{Kind}:{Identity}" format as the Custom servicing loop,
        // so a capability chosen as an expert action is tracked under the same kind of id as the
        // other expert actions; catalog capabilities use "capability:{name}".
        string Id(string name) => expert ? $"expert:{ImageItemKind.Capability}:{name}" : $"capability:{name}";
        if (batch)
        {
            BatchRemovalResult? result = null;
            // The verification callback looks up the result item whose Id matches the tracked id,
            // ignoring case; when no item matches, or the batch has not produced a result, it
            // returns null, so that operation gets no verification text.
            await session.Tracking.RunBatchAsync(names.Select(name => (Id(name), "Request capability removal: " + name)).ToArray(),
                stage, async () => result = await session.Dism.RemoveCapabilitiesAsync(session.Mount, names, token).ConfigureAwait(false),
                "capabilities", id => result?.Items.FirstOrDefault(item =>
                    Id(item.Name).Equals(id, StringComparison.OrdinalIgnoreCase)) is { } found ? Sentence("verified " + found.Describe()) : null).ConfigureAwait(false);
            // Outcomes are recorded after RunBatchAsync returns, from the single result that the
            // batch call produced.
            RecordCapabilities(session, result!.Items);
            return;
        }
        foreach (string name in names)
        {
            // This is assigned inside the tracked action. Single() requires the one-name call to
            // return exactly one item, and throws otherwise.
            RemovalVerification outcome = null!;
            await session.Tracking.RunAsync(Id(name), stage, "Request capability removal: " + name,
                async () =>
                {
                    BatchRemovalResult result = await session.Dism.RemoveCapabilitiesAsync(session.Mount, [name], token).ConfigureAwait(false);
                    outcome = result.Items.Single();
                },
                () => Sentence("verified " + outcome.Describe())).ConfigureAwait(false);
            // Recording happens per name, so when a later name fails, the outcomes of the names
            // already removed stay in the session.
            RecordCapabilities(session, [outcome]);
        }
    }

    /// <summary>
    /// Keeps one outcome per capability name, ignoring case. If a capability is removed first as an
    /// expert action and then through a catalog option, only the later outcome remains and both are
    /// logged.
    /// </summary>
    private static void RecordCapabilities(BuildSession session, IReadOnlyList<RemovalVerification> outcomes)
    {
        foreach (RemovalVerification item in outcomes)
        {
            session.Capabilities.RemoveAll(prior =>
                prior.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));
            session.Capabilities.Add(item);
            session.Log($"Capability removal outcome: {item.Name} => {item.Describe()}.");
        }
    }

    /// <summary>
    /// Deferred outcomes are removals that DISM left for first boot, so the payload is still in the
    /// image; the warning tells the user they are not gone yet.
    /// </summary>
    private static void WarnDeferredCapabilities(BuildSession session)
    {
        var deferred = session.Capabilities.Count(item => item.Deferred);
        if (deferred > 0)
            session.Warn($"{deferred} capability removal(s) are deferred until first boot. They are not yet absent; their payloads are kept for pending servicing. See the capability outcomes in the build report.");
    }

    /// <summary>
    /// The condition that requires the legacy installer is the same one used to decide whether
    /// direct component-payload removal happens. Those recipes are refused, not degraded, when
    /// servicing is pending.
    /// </summary>
    private static bool RemovesComponentPayloads(BuildRecipe recipe) =>
        SetupInstaller.RequiresLegacy(recipe);

    /// <summary>
    /// Runs component-store cleanup unless servicing is pending. Pending state comes either from
    /// recorded evidence (deferred capabilities or pending update packages) or from DISM's
    /// pending-operations exit code during cleanup. In either case, a recipe that removes component
    /// payloads is refused. Any other recipe is marked CleanupDeferredForPending, warned about, and
    /// its stage is recorded as skipped.
    /// </summary>
    private static async Task CleanComponentsAsync(BuildSession s, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (s.Capabilities.Any(item => item.Deferred) || HasPendingUpdates(s))
        {
            // Refuse only builds the exception and logs the evidence; throwing it here ends the
            // build with a PendingOperationsException.
            if (RemovesComponentPayloads(s.Recipe)) throw Refuse(s, DeferredServicingEvidence(s), null);
            s.CleanupDeferredForPending = true;
            s.Warn("Component cleanup was skipped: Servicing operations are deferred until first boot. Superseded components were not cleaned; pending payloads are retained.");
            s.Tracking.SkipStage("Servicing operations are deferred until first boot. Superseded components were not cleaned; pending payloads are retained.");
            return;
        }
        try
        {
            // Only the Core flavor adds /ResetBase; other flavors keep superseded components that
            // can still be uninstalled.
            await s.Dism.RunAsync(token, s.Recipe.Flavor == BuildFlavor.Core
                ? ["/Image:" + s.Mount, "/Cleanup-Image", "/StartComponentCleanup", "/ResetBase"]
                : ["/Image:" + s.Mount, "/Cleanup-Image", "/StartComponentCleanup"]).ConfigureAwait(false);
        }
        catch (DismCommandException failure) when (failure.ExitCode == PendingOperationsExitCode)
        {
            // Cancellation is checked before the failure is turned into a skip, so a stop
            // requested during the DISM call ends the build instead of being recorded as a skipped
            // cleanup.
            token.ThrowIfCancellationRequested();
            // The evidence line gives the exit code in decimal and in eight-digit hex, for example
            // -2146498554 (0x800F0806).
            if (RemovesComponentPayloads(s.Recipe)) throw Refuse(s, new[] { $"DISM exit code {failure.ExitCode} (0x{failure.ExitCode:X8}) during component cleanup" }, failure);
            s.CleanupDeferredForPending = true; s.Warn("Component cleanup was skipped: " + PendingSkipReason); s.Tracking.SkipStage(PendingSkipReason);
        }
    }
    /// <summary>
    /// Returns the recipe's selected options for direct file removal, without "edge-files" when any
    /// pending state exists: cleanup deferred by the exit code, a deferred capability, or a pending
    /// update. When "edge-files" is dropped, a tracked skip is recorded under the Advanced payloads
    /// stage and a warning names the first matching reason in that order. For example, a deferred
    /// capability plus a pending update produces the reason "pending capability removals".
    /// </summary>
    private static IReadOnlyList<string> OriginalFileOptions(BuildSession s)
    {
        string[] original = s.Recipe.SelectedOptions;
        if (!s.CleanupDeferredForPending &&
            !s.Capabilities.Any(item => item.Deferred) &&
            !HasPendingUpdates(s)) return original;
        if (!original.Contains("edge-files")) return original;
        // The title comes from the catalog entry with id "edge-files"; Single() throws if the
        // catalog does not hold exactly one such entry.
        s.Tracking.Skip("retained:edge-files", "Advanced payloads",
            CleanupCatalog.Options.Single(option => option.Id == "edge-files").Title,
            "Retained because pending servicing may reference these component files");
        string reason = s.Capabilities.Any(item => item.Deferred) ? "pending capability removals" : HasPendingUpdates(s) ? "pending Windows updates" : "pending operations (0x800F0806)";
        s.Warn($"Edge and WebView2 removal was selected but not applied: {reason} may reference their component files, so all Edge files were kept.");
        return original.Where(option => option != "edge-files").ToArray();
    }

    /// <summary>
    /// Runs only for recipes that remove component payloads, before any of them is deleted.
    /// Evidence the session already holds is checked first. After that, PendingOperations.ScanAsync
    /// examines the mounted image, and any pending item refuses the build. The count of checked
    /// packages and features is logged as evidence of a clean scan.
    /// </summary>
    private static async Task EnsureNoPendingOperationsAsync(BuildSession s, CancellationToken token)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Checking an offline image for pending operations requires Windows.");
        s.Log("Checking the image for pending operations before any component file is removed.");
        token.ThrowIfCancellationRequested();
        // This recorded evidence from capability removals and update integration is checked before
        // the slower image scan.
        if (s.Capabilities.Any(item => item.Deferred) || HasPendingUpdates(s)) throw Refuse(s, DeferredServicingEvidence(s), null);
        PendingScan scan = await PendingOperations.ScanAsync(s.Dism, s.Mount, token).ConfigureAwait(false);
        if (scan.Pending.Count > 0) throw Refuse(s, scan.Pending, null);
        s.Log($"No pending operations found ({scan.Packages} packages and {scan.Features} features checked).");
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// UpdatePackageStates is filled only by the Integrate updates stage or restored from a
    /// checkpoint, so a build without update packages has an empty list here and reports false.
    /// </summary>
    private static bool HasPendingUpdates(BuildSession s) =>
        s.UpdatePackageStates.Any(item => PendingOperations.IsPending(item.Detail));

    /// <summary>
    /// Produces one line per pending item, for example "capability Name~lang~ver: state" or
    /// "package Identity: detail"; capability lines come first.
    /// </summary>
    private static string[] DeferredServicingEvidence(BuildSession s) =>
        s.Capabilities.Where(item => item.Deferred).Select(item => $"capability {item.Name}: {item.State}")
            .Concat(s.UpdatePackageStates.Where(item => PendingOperations.IsPending(item.Detail)).Select(item => $"package {item.Identity}: {item.Detail}")).ToArray();
    /// <summary>
    /// Logs every evidence line to the job before building the exception, so the build log lists
    /// what blocked the build even when the exception message is short.
    /// </summary>
    private static PendingOperationsException Refuse(BuildSession s, IReadOnlyList<string> evidence, Exception? inner)
    {
        foreach (string item in evidence) s.Log("Pending operation: " + item);
        return new PendingOperationsException(PendingOperations.Refusal(s.Recipe), evidence, inner);
    }

    /// <summary>
    /// Lists the images in the source's installation image file; reparse points in the source path
    /// are rejected before the media is opened, and the media is disposed once the list is read.
    /// </summary>
    public async Task<IReadOnlyList<WindowsImage>> InspectAsync(string source, string dismPath, CancellationToken token)
    {
        PathSafety.RejectReparsePoints(source);
        using IMediaSource media = mediaFactory.Open(PathSafety.Full(source));
        return await new DismClient(dismPath, runner).GetImagesAsync(
            InstallationMedia.ImageFile(media.RootPath), token).ConfigureAwait(false);
    }

    // Read-only enumeration of the selected edition's components: mounted read-only, listed and discarded without a commit.
    public async Task<IReadOnlyList<ImageInventoryItem>> InventoryAsync(BuildRecipe recipe,
        IProgress<BuildProgress>? progress, CancellationToken token)
    {
        // Validation runs before any job folder exists. The tools check gets a copy with
        // OscdimgPath blanked, because inventory makes no ISO, and the inventory check gets a copy
        // with OutputPath blanked.
        recipe.ValidateOptions();
        PathSafety.ValidateWorkspace(recipe.SourcePath, recipe.WorkspacePath);
        host.ValidateTools(recipe with { OscdimgPath = "" });
        using IMediaSource media = mediaFactory.Open(recipe.SourcePath);
        DismClient probe = new(recipe.DismPath, runner);
        string sourceWim = InstallationMedia.ImageFile(media.RootPath);
        // The image is read with a plain DismClient because the job's log and scratch folder do
        // not exist yet.
        WindowsImage image = await probe.GetImageAsync(sourceWim, recipe.ImageIndex, token).ConfigureAwait(false);
        host.ValidateInventory(recipe with { OutputPath = "" }, image);
        // Inventory passes false for the optimized mount, so the read-only mount uses DISM's
        // normal mode.
        BuildExecutionPlan execution = BuildExecutionPlan.Create(recipe, Environment.ProcessorCount, false);
        using BuildJob job = BuildJob.Create(recipe.WorkspacePath, "inventory", execution.BufferedLog);
        string scratch = Path.Combine(job.Directory, "scratch");
        Directory.CreateDirectory(scratch);
        // Each DISM output line goes to the job log and to progress under the Inventory stage.
        DismClient dism = new(recipe.DismPath, runner, line =>
        {
            job.Log(line);
            progress?.Report(new BuildProgress("Inventory", line, null));
        }, new DismExecutionSettings(scratch, Path.Combine(job.Directory, "dism.log")));
        string mount = Path.Combine(job.Directory, "mount");
        Directory.CreateDirectory(mount);
        // Set just before the mount and cleared once the discard succeeds, so the error path
        // discards only a mount that may exist and never repeats a finished discard.
        bool attempted = false;
        try
        {
            progress?.Report(new BuildProgress("Inventory", "Mounting the image read-only to list its components.", null));
            int index = recipe.ImageIndex;
            string wim = sourceWim;
            // The mount command needs a WIM; convert a compressed ESD into the job folder first.
            if (Path.GetExtension(sourceWim).Equals(".esd", StringComparison.OrdinalIgnoreCase))
            {
                wim = Path.Combine(job.Directory, "working.wim");
                await dism.RunAsync(token, "/Export-Image", "/SourceImageFile:" + sourceWim, $"/SourceIndex:{index}", "/DestinationImageFile:" + wim, "/Compress:fast", "/CheckIntegrity").ConfigureAwait(false);
                // The exported working.wim holds only the selected edition, so it is mounted as
                // index 1.
                index = 1;
            }
            attempted = true;
            // The mount is read-only, so the unmount below discards it and nothing is committed
            // back to the WIM.
            await dism.RunAsync(token, "/Mount-Image", "/ImageFile:" + wim, $"/Index:{index}", "/MountDir:" + mount, "/ReadOnly", "/CheckIntegrity").ConfigureAwait(false);
            IReadOnlyList<ImageInventoryItem> components = await ImageInventory.ReadAsync(dism, imageOperations, mount, token).ConfigureAwait(false);
            // Nothing was written to the mount; discard it even when cancellation arrives while listing finishes.
            await dism.RunAsync(CancellationToken.None, "/Unmount-Image", "/MountDir:" + mount, "/Discard").ConfigureAwait(false);
            attempted = false;
            // Cancellation is checked only after the discard. A stop during listing therefore
            // still unmounts the image, and the run is then reported as cancelled, not returned.
            token.ThrowIfCancellationRequested();
            job.State("completed");
            // Working folders and the converted WIM are removed only on success; the failure path
            // keeps them, as its message says.
            PathSafety.DeleteOwnedDirectory(mount, job.Directory);
            PathSafety.DeleteOwnedDirectory(scratch, job.Directory);
            DeleteWorkingWim(job.Directory);
            return components;
        }
        catch (Exception error)
        {
            // A DISM failure becomes ServicingToolsRequiredException, with the original as inner
            // exception, only on Windows, with an existing DISM path, and when ToolLocator reports
            // that this DISM cannot service the image.
            if (error is DismCommandException && OperatingSystem.IsWindows() && File.Exists(recipe.DismPath) &&
                !ToolLocator.SupportsServicing(recipe.DismPath, image))
                error = new ServicingToolsRequiredException("The installed image tools could not read this image's components. Install current Windows ADK Deployment Tools and servicing updates, then reopen the app and retry.", error);
            bool cancelled = BuildFailureException.IsCancellationCause(error);
            var secondary = new List<Exception>();
            Exception? discardFailure = null;
            // Errors raised while recording the failure are collected, not thrown, so the original
            // error stays the primary cause.
            void Try(Action step) { try { step(); } catch (Exception failure) { secondary.Add(failure); } }
            if (attempted)
            {
                if (cancelled) Try(() => progress?.Report(new("Cancel cleanup", "Discarding the read-only working mount", null, "cancel:mount", BuildOperationState.Running)));
                // TryDiscardAsync returns its exception instead of throwing; a discard failure
                // both marks the job for recovery and is reported as a secondary problem.
                discardFailure = await TryDiscardAsync(dism, mount).ConfigureAwait(false);
                if (discardFailure != null) secondary.Add(discardFailure);
            }
            if (cancelled) Try(() => progress?.Report(new("Cancel cleanup", "Saving logs and stopped-job status", null, "cancel:logs", BuildOperationState.Running)));
            Try(() => job.Log(error.Message));
            if (discardFailure != null) Try(() => job.Log(DiscardFailureText(discardFailure)));
            // A failed discard outranks cancellation: the job is marked "failed" with "Recovery
            // required", because a mount may remain.
            Try(job.Flush); Try(() => job.State(discardFailure != null ? "failed" : cancelled ? "cancelled" : "failed", discardFailure != null ? "Recovery required" : null));
            string state = cancelled ? "cancelled" : "failed";
            string message = $"Inventory {state}. The source was not changed. Logs and working files are retained at {job.Directory}. {error.Message}" + DiscardText(discardFailure, false) + SecondaryText(secondary, discardFailure);
            // The inner exception is the original error alone, or an AggregateException of the
            // original followed by every secondary failure.
            throw new BuildFailureException(message, job.Directory, secondary.Count == 0 ? error : new AggregateException([error, .. secondary]), cancelled, discardFailure != null);
        }
    }

    // Builds a new ISO from a recipe. The stages run in BuildProgressText's order up to the commit, whose checkpoint lets a stopped
    // build resume; the tail shared with ResumeAsync then edits Setup, compresses, makes the ISO and publishes it.
    public async Task<BuildResult> BuildAsync(BuildRecipe recipe, IProgress<BuildProgress>? progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // Measures this run; a later resume adds its own time to the checkpoint's.
        Stopwatch uninterruptedActiveTime = Stopwatch.StartNew();
        // Every check here runs before the job folder is created, so an invalid recipe, missing
        // oscdimg or unsuitable image leaves nothing in the workspace.
        recipe.ValidateOptions();
        PathSafety.Validate(recipe);
        if (string.IsNullOrEmpty(recipe.OscdimgPath)) throw new InvalidDataException("Windows ADK oscdimg.exe is required to create a bootable ISO.");
        host.ValidateTools(recipe);
        using IMediaSource media = mediaFactory.Open(PathSafety.Full(recipe.SourcePath));
        string sourceWim = InstallationMedia.ImageFile(media.RootPath);
        // The image is read from the source with a DismClient that has no log, because the job
        // does not exist yet.
        WindowsImage image = await new DismClient(recipe.DismPath, runner).GetImageAsync(sourceWim, recipe.ImageIndex, token).ConfigureAwait(false);
        host.ValidateImage(recipe, image);
        // The plan is fixed for the job, is saved in the checkpoint report, and is reused as-is on
        // resume.
        BuildExecutionPlan execution = BuildExecutionPlan.Create(recipe, Environment.ProcessorCount, options.AllowOptimizedMount);
        using BuildJob job = BuildJob.Create(recipe.WorkspacePath, "build", execution.BufferedLog);
        BuildOperationTracker tracking = new(progress, job.Log);
        string directory = job.Directory, scratch = Path.Combine(directory, "scratch");
        // Every working path lives inside the job folder. EfiRelative starts as the standard UEFI
        // boot image path, which StageMediaAsync requires on the source media.
        var s = new BuildSession
        {
            Recipe = recipe, Job = job, Tracking = tracking, CancellationProgress = progress, Execution = execution, Image = image,
            Dism = new(recipe.DismPath, runner, tracking.Output,
                new DismExecutionSettings(scratch, Path.Combine(directory, "dism.log"), execution.OptimizedMount)),
            EfiRelative = @"efi\microsoft\boot\efisys.bin", Staging = Path.Combine(directory, "media"), Mount = Path.Combine(directory, "mount"),
            WorkingWim = Path.Combine(directory, "working.wim"), TemporaryIso = Path.Combine(directory, "output.iso"),
            ReportPath = Path.Combine(directory, "report.json"), Scratch = scratch, ActiveTime = uninterruptedActiveTime
        };
        try
        {
            s.Stage("Prepare", "Saving the recipe and preparing the job folder.", token);
            job.Log($"=== Build requested {DateTimeOffset.UtcNow:O}: source {recipe.SourcePath} index {recipe.ImageIndex} ({image.Summary}); output {recipe.OutputPath} ===");
            // The checkpoint binds resume to these exact bytes.
            recipe.Write(Path.Combine(directory, JobCheckpoint.RecipeFileName));
            Directory.CreateDirectory(scratch);
            Directory.CreateDirectory(s.Mount);
            // The source's location, index, relative install file path, length and last write time
            // are stored in the checkpoint as the source's identity.
            var installFile = new FileInfo(sourceWim);
            SourceIdentity source = new()
            {
                Location = PathSafety.Full(recipe.SourcePath), ImageIndex = recipe.ImageIndex, InstallFile = Path.GetRelativePath(media.RootPath, sourceWim),
                InstallLength = installFile.Length, InstallLastWriteUtc = installFile.LastWriteTimeUtc
            };
            // Decided from the recipe now; RunTailAsync reads it to choose whether the Setup image
            // is edited.
            s.SetupPending = SetupInstaller.RequiresBootEdit(recipe);

            s.Stage("Copy media", "Copying the installation media, without its installation images, into the job folder.", token);
            // Staging happens before the export, so the architecture written into autounattend.xml
            // comes from the source image metadata.
            s.StagingResult = await StageMediaAsync(s, media.RootPath, token).ConfigureAwait(false);

            s.Stage("Export edition", "Exporting the selected edition into a working image.", token);
            // The working image's compression is chosen by the plan from the source's compression.
            await s.Dism.RunAsync(token, "/Export-Image", "/SourceImageFile:" + sourceWim, $"/SourceIndex:{recipe.ImageIndex}", "/DestinationImageFile:" + s.WorkingWim,
                execution.WorkingCompression(InstallationMedia.SourceCompression(sourceWim)), "/CheckIntegrity").ConfigureAwait(false);
            // The export is checked for completeness and then for holding exactly the selected
            // image, before it is mounted; s.Image then takes the exported image's metadata.
            Digest.RequireCompleteWim(s.WorkingWim, "The exported working image");
            IReadOnlyList<WindowsImage> exported = await s.Dism.GetImagesAsync(s.WorkingWim, token).ConfigureAwait(false);
            RequireSameImage(exported, image, "The exported working image");
            s.Image = exported[0];

            s.Stage("Mount", "Mounting the working image for offline servicing.", token);
            await MountAsync(s, token).ConfigureAwait(false);
            // The .NET 3.5 source is the original media's sources\sxs, not the staged copy,
            // because staging can leave that folder out.
            await ServiceImageAsync(s, Path.Combine(media.RootPath, "sources", "sxs"), token).ConfigureAwait(false);

            s.Stage("Commit", "Saving the serviced image and its verified progress.", token);
            // The commit writes the serviced image back to working.wim; Mounted is cleared at once
            // so a later failure does not try to discard a mount that no longer exists.
            await s.Dism.RunAsync(token, "/Unmount-Image", "/MountDir:" + s.Mount, "/Commit").ConfigureAwait(false);
            s.Mounted = false;
            // The checkpoint is saved only after a successful commit, so a resume starts from a
            // committed, hashed image.
            await SaveCommittedCheckpointAsync(s, source).ConfigureAwait(false);
            return await RunTailAsync(s, token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // FailAsync returns the exception to throw after discarding any mount and recording
            // the failure; the media is disposed by its using declaration on the way out.
            throw await FailAsync(s, error).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Copies the media with the plan's workers. The installation images are left out, because the compressed image replaces
    /// them, and so is sources\sxs (the .NET 3.5 payload) when the recipe omits it. The answer file is written after the copy.
    /// </summary>
    private static async Task<MediaStagingResult> StageMediaAsync(BuildSession s, string root, CancellationToken token)
    {
        // The UEFI boot image is required before anything is copied, because CreateIsoAsync builds
        // the boot entries from it.
        if (!File.Exists(Path.Combine(root, s.EfiRelative))) throw new InvalidDataException($"The source media has no UEFI boot image ({s.EfiRelative}).");
        // Full paths of the two installation image names are compared ignoring case, so any casing
        // of install.wim or install.esd under sources is left out.
        var images = new HashSet<string>(new[] { "install.wim", "install.esd" }.Select(name => Path.Combine(root, "sources", name)), StringComparer.OrdinalIgnoreCase);
        // The trailing separator limits the match to the sxs folder itself, so a sibling such as
        // sources\sxs2 is not omitted.
        string sxs = Path.Combine("sources", "sxs") + Path.DirectorySeparatorChar;
        var files = MediaManifest.Files(root).Where(file => !images.Contains(file))
            .Select(file => (Path: file, Relative: Path.GetRelativePath(root, file), new FileInfo(file).Length)).ToArray();
        // Files under sources\sxs are omitted only when the recipe sets OmitNetFx3SetupPayload;
        // otherwise omitted is empty and every listed file is copied.
        var omitted = files.Where(file => s.Recipe.OmitNetFx3SetupPayload && file.Relative.StartsWith(sxs, StringComparison.OrdinalIgnoreCase)).ToArray();
        var copied = files.Except(omitted).ToArray();
        Directory.CreateDirectory(s.Staging);
        int done = 0;
        // Files are copied concurrently with the plan's worker count; done is incremented
        // atomically, so the logged number follows completion order, not file order.
        await Parallel.ForEachAsync(copied, new ParallelOptions { MaxDegreeOfParallelism = s.Execution.CopyWorkers, CancellationToken = token }, async (file, cancellation) =>
        {
            string target = Path.Combine(s.Staging, file.Relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A new file is written, so the read-only attribute of files on an ISO is not carried over.
            await using (FileStream input = File.OpenRead(file.Path), output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1048576, FileOptions.Asynchronous))
                await input.CopyToAsync(output, cancellation).ConfigureAwait(false);
            s.Log($"Copied setup file {Interlocked.Increment(ref done)} of {copied.Length}: {file.Relative}");
        }).ConfigureAwait(false);
        foreach (var file in omitted) s.Log("Omitted from the setup media: " + file.Relative);
        // Replaces any answer file of the source. It only chooses Compact OS; every Setup page stays interactive.
        File.WriteAllText(Path.Combine(s.Staging, "autounattend.xml"), $"""
            <?xml version="1.0" encoding="utf-8"?>
            <unattend xmlns="urn:schemas-microsoft-com:unattend">
              <settings pass="windowsPE">
                <component name="Microsoft-Windows-Setup" processorArchitecture="{(s.Image.Architecture == "x64" ? "amd64" : s.Image.Architecture)}" publicKeyToken="31bf3856ad364e35" language="neutral" versionScope="nonSxS">
                  <ImageInstall><OSImage><Compact>{(s.Recipe.CompactInstallation ? "true" : "false")}</Compact></OSImage></ImageInstall>
                </component>
              </settings>
            </unattend>
            """);
        // The result holds the copied file count and bytes, the omitted relative paths and the
        // omitted bytes; the report and BuildResult show the omitted bytes.
        return new(copied.Length, copied.Sum(file => file.Length), omitted.Select(file => file.Relative).ToArray(), omitted.Sum(file => file.Length));
    }

    /// <summary>
    /// The optimized mount is tried only when the plan allows it. A DISM that refuses it (exit 87 or 4350) is noted in the
    /// workspace's advisory cache, and the image is mounted normally.
    /// </summary>
    private static async Task MountAsync(BuildSession s, CancellationToken token)
    {
        // The working image holds one edition, so index 1 is mounted.
        string[] mount = ["/Mount-Image", "/ImageFile:" + s.WorkingWim, "/Index:1", "/MountDir:" + s.Mount];
        // Mounted is set before the mount call, so a failure part-way through the mount still
        // makes FailAsync check for a mount and discard it.
        s.Mounted = true;
        if (s.Execution.OptimizedMount)
        {
            try
            {
                // The same arguments are used for both attempts; the optimized mode comes from the
                // DismExecutionSettings given to the session's DismClient.
                await s.Dism.RunAsync(token, mount).ConfigureAwait(false);
                s.UsedOptimizedMount = true;
            }
            catch (DismCommandException failure) when (failure.ExitCode is 87 or 4350)
            {
                MountOptimizationCache.TryRecordUnavailable(s.Recipe.WorkspacePath, s.Dism.Executable, failure.ExitCode, s.Log);
                s.Log($"DISM refused the optimized mount (exit code {failure.ExitCode}); mounting normally.");
                // A refused optimized attempt may leave a partial mount, so it is discarded before
                // the normal mount reuses the folder.
                await DiscardMountAsync(s.Dism, s.Mount).ConfigureAwait(false);
            }
            // After an optimized attempt, successful or refused, the client is switched to normal
            // mode so later mounts such as the Setup image do not use it.
            s.Dism.DisableOptimizedMount();
        }
        if (!s.UsedOptimizedMount) await s.Dism.RunAsync(token, mount).ConfigureAwait(false);
    }

    /// <summary>
    /// Begins the stage. A stage with nothing to do is recorded as skipped with the reason, so the history names every stage.
    /// </summary>
    private static bool Enter(BuildSession s, string stage, string description, string? skipReason, CancellationToken token)
    {
        // A skipped stage is still entered, so its timing, state and skip reason appear in the
        // history.
        s.Stage(stage, description, token);
        if (skipReason is not null) s.Tracking.SkipStage(skipReason);
        return skipReason is null;
    }

    /// <summary>
    /// The stages between mount and commit. DISM actions of the recipe run in Custom servicing; its direct file, system-app,
    /// component and service actions run with the advanced payloads, after DISM has finished with the component store.
    /// </summary>
    private async Task ServiceImageAsync(BuildSession s, string netFxSource, CancellationToken token)
    {
        BuildRecipe recipe = s.Recipe;
        DismClient dism = s.Dism;
        string image = "/Image:" + s.Mount;
        // Returns the catalog options of one kind whose ids are among the recipe's selected
        // options.
        CleanupOption[] Chosen(OptionKind kind) => CleanupCatalog.Options.Where(option => option.Kind == kind && recipe.SelectedOptions.Contains(option.Id)).ToArray();
        ExpertAction[] dismActions = recipe.ExpertActions.Where(action => action.Kind is ImageItemKind.ProvisionedApp or ImageItemKind.Package
            or ImageItemKind.Capability or ImageItemKind.Feature).ToArray();
        // Every expert action that is not a provisioned app, package, capability or feature is
        // applied directly to the mounted files later, in Advanced payloads.
        ExpertAction[] nativeActions = recipe.ExpertActions.Except(dismActions).ToArray();

        // The inventory is read from the mounted image only when expert actions exist, and
        // ValidateActions compares the actions with it.
        if (Enter(s, "Inventory", "Checking the custom actions against the mounted image.", recipe.ExpertActions.Length == 0 ? "No custom actions were chosen." : null, token))
            ImageInventory.ValidateActions(recipe.ExpertActions, await ImageInventory.ReadAsync(dism, imageOperations, s.Mount, token).ConfigureAwait(false));

        if (Enter(s, "Integrate updates", "Adding the chosen Windows update packages.", recipe.UpdatePackages.Length == 0 ? "No update packages were chosen." : null, token))
        {
            for (int i = 0; i < recipe.UpdatePackages.Length; i++)
            {
                // The copy goes under updates\<position>, so two packages with the same file name,
                // for example a\kb.msu and b\kb.msu, land in updates\1 and updates\2 without
                // colliding.
                string package = PathSafety.Full(recipe.UpdatePackages[i]), copy = Path.Combine(s.Job.Directory, "updates", $"{i + 1}", Path.GetFileName(package));
                await s.Tracking.RunAsync("update:" + package, "Integrate updates", "Integrate update " + Path.GetFileName(package), async () =>
                {
                    // The package is copied into the job first, so the file hashed is the file DISM adds.
                    Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                    // File.Copy without overwrite makes the stage fail if that copy already
                    // exists.
                    File.Copy(package, copy);
                    (long length, string sha256) = await Digest.HashAsync(copy, null, token).ConfigureAwait(false);
                    await dism.RunAsync(token, image, "/Add-Package", "/PackagePath:" + copy).ConfigureAwait(false);
                    // The result pairs the original package path with the length and SHA-256 of
                    // the copy that DISM added.
                    s.Updates.Add(new(package, length, sha256));
                }).ConfigureAwait(false);
            }
            // Pending states recorded here decide component cleanup and refuse component payload removal.
            s.UpdatePackageStates = ImageInventory.ParseIdentityStates(await dism.RunAsync(token, image, "/Get-Packages").ConfigureAwait(false), "Package Identity", ImageItemKind.Package);
        }

        // Non-capability DISM actions run one at a time in recipe order; capabilities then go
        // through RemoveCapabilitiesAsync, batched when TurboMode is on.
        if (Enter(s, "Custom servicing", "Applying the custom DISM actions.", dismActions.Length == 0 ? "No custom DISM actions were chosen." : null, token))
        {
            foreach (ExpertAction action in dismActions.Where(action => action.Kind != ImageItemKind.Capability))
                await s.Tracking.RunAsync($"expert:{action.Kind}:{action.Identity}", "Custom servicing", $"{action.Mode} {action.Kind}: {action.Identity}",
                    () => ApplyDismActionAsync(dism, s.Mount, action, token)).ConfigureAwait(false);
            await RemoveCapabilitiesAsync(s, dismActions.Where(action => action.Kind == ImageItemKind.Capability).Select(action => action.Identity).ToArray(),
                recipe.TurboMode, "Custom servicing", token, expert: true).ConfigureAwait(false);
        }

        // Only provisioned apps that the image lists and that a chosen app option matches are
        // removed, each as its own tracked operation.
        CleanupOption[] apps = Chosen(OptionKind.App);
        if (Enter(s, "Remove apps", "Removing the chosen provisioned apps.", apps.Length == 0 ? "No app groups were chosen." : null, token))
            foreach (ProvisionedApp app in DismClient.ParseApps(await dism.RunAsync(token, image, "/Get-ProvisionedAppxPackages").ConfigureAwait(false))
                .Where(app => apps.Any(option => CleanupCatalog.MatchesApp(option, app))))
                await s.Tracking.RunAsync("app:" + app.PackageName, "Remove apps", "Remove app: " + app.DisplayName,
                    () => ApplyDismActionAsync(dism, s.Mount, new(ImageItemKind.ProvisionedApp, app.PackageName, ExpertActionMode.Remove), token)).ConfigureAwait(false);

        // Each chosen option may name several feature or capability targets; they are flattened
        // into one list per kind.
        string[] features = Chosen(OptionKind.Feature).SelectMany(option => option.Targets).ToArray();
        string[] capabilities = Chosen(OptionKind.Capability).SelectMany(option => option.Targets).ToArray();
        if (Enter(s, "Optional features", "Disabling the chosen optional features and removing the chosen capabilities.",
            features.Length + capabilities.Length == 0 ? "No optional features or capabilities were chosen." : null, token))
        {
            if (features.Length > 0)
            {
                // Only features this image exposes are disabled, e.g. one of the two Internet Explorer names.
                IReadOnlyDictionary<string, string> present = DismClient.ParseFeatures(await dism.RunAsync(token, image, "/Get-Features").ConfigureAwait(false));
                // Targets this image does not list are dropped without a tracked operation, so
                // names holds only features DISM can act on.
                string[] names = features.Where(present.ContainsKey).ToArray();
                FeatureBatchResult? result = null;
                await s.Tracking.RunBatchAsync(names.Select(name => ("feature:" + name, "Disable feature: " + name)).ToArray(), "Optional features",
                    async () => result = await dism.DisableFeaturesWithStatesAsync(s.Mount, names, token).ConfigureAwait(false), "optional features",
                    id => result?.Items.FirstOrDefault(item => ("feature:" + item.Name).Equals(id, StringComparison.OrdinalIgnoreCase)) is { } found ? Sentence("verified " + found.Describe()) : null).ConfigureAwait(false);
                // When the batch produced no result the list is left unchanged.
                s.Features.AddRange(result?.Items ?? []);
            }
            if (capabilities.Length > 0)
            {
                // A capability identity continues after "~" with language and version, so a target covers every installed language.
                string[] names = ImageInventory.ParseIdentityStates(await dism.RunAsync(token, image, "/Get-Capabilities").ConfigureAwait(false), "Capability Identity", ImageItemKind.Capability)
                    .Where(item => DismClient.ClassifyCapabilityState(item.Detail) == RemovalProof.Present &&
                        capabilities.Any(target => item.Identity.StartsWith(target + "~", StringComparison.OrdinalIgnoreCase)))
                    .Select(item => item.Identity).ToArray();
                // Only capabilities whose state classifies as present are passed on, so those
                // already removed or never installed are not requested again.
                await RemoveCapabilitiesAsync(s, names, recipe.TurboMode, "Optional features", token).ConfigureAwait(false);
            }
        }
        // Runs after both capability paths, so the warning counts deferred removals from custom
        // actions and from catalog options together.
        WarnDeferredCapabilities(s);

        // Cleanup runs only when the "cleanup" option is selected, and after all removals, so the
        // component store it cleans reflects them.
        if (Enter(s, "Component cleanup", "Cleaning up superseded components.", recipe.SelectedOptions.Contains("cleanup") ? null : "Component cleanup was not chosen.", token))
            await CleanComponentsAsync(s, token).ConfigureAwait(false);

        // /LimitAccess with /Source keeps DISM to the media payload for NetFx3 and its parents
        // enabled by /All.
        if (Enter(s, ".NET 3.5", "Enabling .NET Framework 3.5 from the installation media.", recipe.EnableNetFx3 ? null : ".NET Framework 3.5 was not chosen.", token))
            await s.Tracking.RunAsync("netfx3", ".NET 3.5", "Enable .NET Framework 3.5",
                () => dism.RunAsync(token, image, "/Enable-Feature", "/FeatureName:NetFx3", "/All", "/LimitAccess", "/Source:" + netFxSource)).ConfigureAwait(false);

        // This stage has no skip condition; registry.Apply writes the recipe's settings into the
        // mounted image's offline registry on every build.
        s.Stage("Windows settings", "Writing the chosen settings into the offline registry.", token);
        registry.Apply(s.Mount, recipe, s.Log);

        string[] files = Chosen(OptionKind.File).Select(option => option.Id).ToArray();
        // Entered before the pending check, so the check's log lines and any refusal fall under
        // the Advanced payloads stage.
        bool payloads = Enter(s, "Advanced payloads", "Removing the chosen files directly from the image.",
            files.Length + nativeActions.Length == 0 ? "No direct file removals were chosen." : null, token);
        // Also guards Core pruning when this stage has nothing to remove.
        if (RemovesComponentPayloads(recipe)) await EnsureNoPendingOperationsAsync(s, token).ConfigureAwait(false);
        if (payloads)
        {
            // Native expert actions run before catalog file removals.
            if (nativeActions.Length > 0) imageOperations.ApplyNativeActions(s.Mount, nativeActions, s.Log, recipe.TurboMode);
            // OriginalFileOptions may drop "edge-files" here when servicing is pending.
            if (files.Length > 0) imageOperations.RemoveOriginalFiles(s.Mount, s.Image.Architecture, OriginalFileOptions(s), s.Log, recipe.TurboMode);
        }

        // Only the Core flavor trims component payloads; other flavors record the stage as
        // skipped.
        if (Enter(s, "Core pruning", "Removing the component payloads that Core does not keep.", recipe.Flavor == BuildFlavor.Core ? null : "Only Core prunes component payloads.", token))
            imageOperations.TrimCore(s.Mount, s.Image.Architecture, s.Log, token, recipe.TurboMode);

        // The cleanup result is kept in the session and goes into the checkpoint, the report and
        // the returned BuildResult.
        if (Enter(s, "Redundant data", "Removing redundant data from the image.", recipe.RemoveRedundantData ? null : "Redundant data removal was not chosen.", token))
            s.RedundantData = imageOperations.CleanRedundantData(s.Mount, s.Log, token);
    }

    // Finishes a build from its saved progress after a stop or crash. The frozen settings must match the job's recipe; the output file, tools,
    // final compression and keeping working files may change. A committed image is verified before it is compressed again.
    // The EFI boot image is taken from the checkpoint.
    public async Task<BuildResult> ResumeAsync(string jobFile, BuildRecipe recipe, IProgress<BuildProgress>? progress, CancellationToken token)
    {
        // The stopwatch times only this run; PriorActive, taken from the checkpoint, is added to
        // it for the job's total.
        ArgumentNullException.ThrowIfNull(recipe);
        Stopwatch uninterruptedActiveTime = Stopwatch.StartNew();
        string directory = ResolveJobDirectory(jobFile);
        // The job is opened rather than created and is disposed in the outer finally, not by a
        // using declaration.
        BuildJob job = BuildJob.Open(directory, recipe.TurboMode);
        try
        {
            BuildOperationTracker tracking = new(progress, job.Log);
            VerifiedResume verified;
            // Refusals are handled here rather than by FailAsync, because no session exists yet
            // and there is no mount to discard.
            try
            {
                job.Log($"=== Resume requested {DateTimeOffset.UtcNow:O}: output {recipe.OutputPath}; compression {recipe.Compression}; " +
                    $"keep working files {recipe.KeepWorkingFiles}; dism {recipe.DismPath}; oscdimg {recipe.OscdimgPath} ===");

                verified = await VerifyResumeAsync(job, tracking, recipe, token).ConfigureAwait(false);
            }
            catch (Exception refusal)
            {
                try
                {
                    job.Log("RESUME REFUSED: " + refusal.Message);
                    job.Flush();
                    tracking.Fail(refusal, BuildFailureException.IsCancellationCause(refusal));
                }
                catch (Exception diagnosticFailure)
                {
                    // A failure while recording the refusal is attached to the refusal's Data, so
                    // the rethrown refusal stays the exception the caller sees.
                    refusal.Data["Tiny11Builder.DiagnosticFailure"] = diagnosticFailure.Message;
                }
                // A bare throw rethrows the refusal with its original stack trace.
                throw;
            }
            ResumeCheckpoint checkpoint = verified.Checkpoint;
            string mount = Path.Combine(directory, "mount");
            string scratch = Path.Combine(directory, "scratch");
            // This DismClient gets no optimized-mount setting; the only mount left in the tail is
            // the Setup image, which ApplySetupImageAsync mounts normally.
            DismClient dism = new(recipe.DismPath, runner, tracking.Output,
                new DismExecutionSettings(scratch, Path.Combine(directory, "dism.log")));
            // The session is rebuilt from the checkpoint: the plan, image, EFI path and report
            // data are restored, not recomputed. CompressPending is true only for a committed
            // phase, so a compressed checkpoint goes straight to the ISO.
            var session = new BuildSession
            {
                Recipe = recipe, Job = job, Tracking = tracking, CancellationProgress = progress, Dism = dism,
                Execution = checkpoint.Report.Execution, Image = checkpoint.Image,
                EfiRelative = checkpoint.EfiBootImage, Staging = Path.Combine(directory, "media"), Mount = mount,
                WorkingWim = Path.Combine(directory, "working.wim"), TemporaryIso = Path.Combine(directory, "output.iso"),
                ReportPath = Path.Combine(directory, "report.json"), Scratch = scratch, ActiveTime = uninterruptedActiveTime,
                PriorActive = TimeSpan.FromMilliseconds(checkpoint.ActiveMilliseconds), ResumedFrom = checkpoint.Phase,
                UsedOptimizedMount = checkpoint.Report.UsedOptimizedMount,
                StagingResult = checkpoint.Report.SetupMedia,
                BootImageBytesBefore = checkpoint.Report.BootImageBytesBefore,
                BootImageBytesAfter = checkpoint.Report.BootImageBytesAfter,
                RedundantData = checkpoint.Report.RedundantData,
                Checkpoint = checkpoint,
                SetupPending = verified.SetupPending,
                CompressPending = checkpoint.Phase == ResumePhase.Committed,
                StageName = BuildProgressText.ResumeCheckStage};
            // Restoring outcomes and warnings makes the final report cover the work done before
            // the interruption.
            session.Features.AddRange(checkpoint.Report.Features);
            session.Updates.AddRange(checkpoint.Report.Updates);
            session.UpdatePackageStates = checkpoint.Report.UpdatePackageStates;
            session.Capabilities.AddRange(checkpoint.Report.Capabilities);
            foreach (string warning in checkpoint.Report.Warnings ?? []) session.AddWarning(warning);

            try
            {
                job.State("running", BuildProgressText.ResumeCheckStage);
                Directory.CreateDirectory(scratch);
                Directory.CreateDirectory(mount);
                // Offline hive journals left by the interrupted run are recovered before any new
                // registry mount; this runs only on Windows.
                if (verified.StaleHiveJournals && OperatingSystem.IsWindows())
                {
                    session.Log("Unloading offline registry mounts left by the interrupted run.");
                    OfflineHive.RecoverJob(directory);
                }
                if (verified.StaleSetupMount)
                {
                    session.Log("Discarding the Windows Setup image left mounted by the interrupted run. The committed installation image is not affected.");
                    // Mounted is true during the discard, so if the discard fails FailAsync tries
                    // it again and reports the job as needing recovery.
                    session.Mounted = true;
                    await DiscardMountAsync(dism, mount).ConfigureAwait(false);
                    session.Mounted = false;
                }
                if (verified.SetupAlreadyApplied)
                {
                    // A crash between the move and the checkpoint: the verified staged boot.wim IS the finished edit.
                    session.Log("The edited Windows Setup image was already in place; recording that.");
                    // The checkpoint entry for boot.wim takes the current file length and the
                    // edited hash, the hash that verification has just matched.
                    string bootWim = Path.Combine(session.Staging, "sources\\boot.wim");
                    UpdateCheckpoint(session, saved => saved with
                    {
                        SetupState = SetupProgress.Applied,
                        StagedMedia = ReplaceEntry(saved.StagedMedia, new(@"sources\boot.wim", new FileInfo(bootWim).Length, saved.EditedBootSha256))
                    });
                }
                // From here a resumed build follows the same path as a new one.
                return await RunTailAsync(session, token).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                throw await FailAsync(session, error).ConfigureAwait(false);
            }
        }
        finally
        {
            job.Dispose();
        }
    }

    /// <summary>
    /// Checks that a job may be resumed and what is left to do. The job marker, recipe hash, frozen
    /// settings, compression and workspace must agree with the checkpoint, and no unknown mount of
    /// the job may remain. The committed image, or else the compressed image, and the staged media
    /// are then verified by hash and image identity. The result tells ResumeAsync whether Setup
    /// still needs editing, whether the edit was already applied, and which leftovers to clean.
    /// </summary>
    private async Task<VerifiedResume> VerifyResumeAsync(BuildJob job, BuildOperationTracker tracking, BuildRecipe requested,
        CancellationToken token)
    {
        string directory = job.Directory;
        JobState state = job.Current;
        // The job folder name is "tiny11-" followed by the job id, and the marker's id must equal
        // that suffix; only jobs whose purpose is "build" can be resumed.
        if (state.Id != Path.GetFileName(directory)["tiny11-".Length..] || state.Purpose != "build")
            throw new InvalidDataException("This job is not an interrupted build, so it cannot be resumed.");
        if (state.Status == "completed") throw new InvalidDataException("This build already completed, so there is nothing to resume.");
        if (state.Status == "recovered") throw new InvalidDataException("This job was recovered and its saved work was discarded, so it cannot be resumed.");

        ResumeCheckpoint checkpoint = CheckpointStore.Read(directory);
        tracking.Restore(checkpoint.Operations);
        tracking.BeginStage(BuildProgressText.ResumeCheckStage,
            "Verifying the saved image, setup files and settings before continuing.");
        bool committed = checkpoint.Phase == ResumePhase.Committed;
        // Any phase other than Committed means the final image was already compressed. Setup can
        // still be pending or mid-replacement then, but only for a requested recipe that needs the
        // legacy installer.
        bool setupUnfinished = !committed && checkpoint.SetupState is SetupProgress.Pending or SetupProgress.Replacing;
        if (setupUnfinished && !SetupInstaller.RequiresLegacy(requested))
            throw new InvalidDataException("The saved progress is inconsistent: the image is compressed but Setup was never finished.");
        string recipePath = Path.Combine(directory, JobCheckpoint.RecipeFileName);
        PathSafety.RejectReparsePoints(recipePath);
        if (!File.Exists(recipePath))
            throw new InvalidDataException("The job's original recipe (recipe.json) is missing, so the saved work cannot be trusted.");
        // The recipe file was written during Prepare and hashed when the checkpoint was created,
        // so any change to its bytes since then refuses the resume.
        byte[] recipeBytes = await File.ReadAllBytesAsync(recipePath, token).ConfigureAwait(false);
        if (!Digest.HashBytes(recipeBytes).Equals(checkpoint.RecipeSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The job's original recipe changed after its progress was saved, so the saved work cannot be trusted.");
        BuildRecipe original;
        try
        {
            original = JsonSerializer.Deserialize<BuildRecipe>(recipeBytes, JsonDefaults.Options) ?? throw new InvalidDataException("The job's original recipe is empty.");
        }
        catch (JsonException damaged)
        {
            // A JSON error becomes InvalidDataException, so every damaged-input refusal reaches
            // the caller as the same exception type.
            throw new InvalidDataException("The job's original recipe is damaged: " + damaged.Message, damaged);
        }
        original.ValidateOptions();
        // Only the names of the differing settings are reported.
        string[] frozen = FrozenDifferences(original, requested);
        if (frozen.Length != 0)
            throw new InvalidDataException("The resume recipe changes settings that are frozen for this job (" + string.Join(", ", frozen) + "). Only the output location, servicing tools, final compression and keeping working files can change.");
        // A compressed image cannot be recompressed from the working image, which
        // CompressImageAsync may already have deleted, so its compression must match.
        if (!committed && requested.Compression != checkpoint.CompressedWith)
            throw new InvalidDataException($"The final image was already compressed with {checkpoint.CompressedWith}; " +
                $"it cannot be resumed with {requested.Compression}.");
        // The job folder's parent must be the original recipe's workspace, compared as full paths
        // ignoring case.
        if (!Path.GetDirectoryName(directory)!.Equals(PathSafety.Full(original.WorkspacePath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This job is not inside the workspace named by its recipe.");
        // The Setup state must agree with whether the recipe needs a boot edit. One mismatch is
        // accepted: the recipe needs only the legacy installer, has no hardware-bypass, the
        // checkpoint says "not-required" and the report has no legacy installer enabled yet. That
        // case is then made pending by the last clause of setupPending.
        if (SetupInstaller.RequiresBootEdit(original) != (checkpoint.SetupState != SetupProgress.NotRequired) &&
            (!SetupInstaller.RequiresLegacy(original) || original.SelectedOptions.Contains("hardware-bypass") ||
             checkpoint.SetupState != SetupProgress.NotRequired || checkpoint.Report.LegacyInstallerEnabled))
            throw new InvalidDataException("The saved Setup-image state does not match the job's recipe, so the saved work cannot be trusted.");
        // Tools and the output are validated only when oscdimg is given, because the tail cannot
        // make an ISO without it.
        if (!string.IsNullOrEmpty(requested.OscdimgPath))
        {
            PathSafety.ValidateForResume(requested);
            host.ValidateTools(requested);
            // The figure passed to ValidateResume adds 3221225472 bytes to twice the working image
            // when committed, or to the compressed image otherwise; for example, a
            // 5,000,000,000-byte working image gives 13,221,225,472.
            host.ValidateResume(requested, checkpoint.Image,
                (committed ? checkpoint.WorkingImage.Length * 2L : checkpoint.CompressedImage.Length) + 3221225472L);
        }
        else throw new InvalidDataException("Windows ADK oscdimg.exe is required to create a bootable ISO.");
        // Reparse points are rejected in every job subfolder that the tail writes into or deletes.
        foreach (string child in new[] { "media", "mount", "scratch", "setup", "compress" })
            PathSafety.RejectReparsePoints(Path.Combine(directory, child));
        string jobMount = Path.Combine(directory, "mount");
        DismClient dism = new(requested.DismPath, runner);
        bool staleSetupMount = false;
        // Each listed mount is checked for whether its folder or its image file lies inside this
        // job.
        foreach ((string mounted, string? imageFile) in ParseMounted(await dism.RunAsync(token, "/Get-MountedWimInfo").ConfigureAwait(false)))
        {
            // Any mount that refers to this job is either the Setup image left by an interrupted run or a reason to refuse.
            if (IsUnder(mounted, directory) || imageFile is not null && IsUnder(imageFile, directory))
            {
                // Only this job's mount folder holding this job's setup\boot.wim counts as a
                // leftover Setup mount; any other mount that involves the job refuses the resume.
                if (!SamePath(mounted, jobMount) || imageFile is null || !SamePath(imageFile, Path.Combine(directory, "setup", "boot.wim")))
                    throw new InvalidDataException($"An image of this job is still mounted ({mounted}). Resume continues only from an unmounted, committed image; unmount it first.");
                staleSetupMount = true;
            }
        }
        // Without a known leftover mount, a non-empty mount folder may still hold a mounted image
        // that DISM did not list, so the resume is refused.
        if (!staleSetupMount && Directory.Exists(jobMount) && Directory.EnumerateFileSystemEntries(jobMount).Any())
            throw new InvalidDataException("The job's mount folder is not empty, so a mounted image may remain. Resume was refused.");
        // Journals that match this name pattern in the job folder show that offline hives from the
        // interrupted run may still be loaded.
        bool staleHiveJournals = Directory.EnumerateFiles(directory, "Tiny11Builder_Offline_*.hive.json").Any();
        // Committed images are never accepted on the recipe's hash alone.
        if (committed)
        {
            string working = Path.Combine(directory, "working.wim");
            PathSafety.RejectReparsePoints(working);
            // Missing file and size are checked first, so a wrong file is refused before the full
            // hash is computed.
            if (!File.Exists(working)) throw new InvalidDataException("The saved working image (working.wim) is missing.");
            if (new FileInfo(working).Length != checkpoint.WorkingImage.Length)
                throw new InvalidDataException("The saved working image has a different size than when it was committed.");
            Digest.RequireCompleteWim(working, "The saved working image");
            await tracking.RunAsync("resume:image", BuildProgressText.ResumeCheckStage, "Verify the saved Windows image", async () =>
            {
                (long _, string hash) = await Digest.HashAsync(working,
                    observed => tracking.Output($"Verifying the saved Windows image: {observed:0}%"), token).ConfigureAwait(false);
                if (!hash.Equals(checkpoint.WorkingImage.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The saved working image changed after it was committed (its SHA-256 differs), so it cannot be trusted.");
            }).ConfigureAwait(false);
            // The hash proves the bytes; this check also confirms that DISM reads exactly the one
            // image the job was building.
            RequireSameImage(await dism.GetImagesAsync(working, token).ConfigureAwait(false), checkpoint.Image, "The saved working image");
        }

        // A committed image already edited for Setup must not be edited a second time, so the staged boot.wim is verified against the EDITED hash.
        var alternates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // For a checkpoint in the replacing state, the staged boot.wim may hold either the stock
        // hash from the manifest or the edited hash recorded before the move.
        if (checkpoint.SetupState == SetupProgress.Replacing) alternates[@"sources\boot.wim"] = checkpoint.EditedBootSha256!;
        // Only a committed checkpoint tolerates sources\install.wim and install.esd; its manifest
        // was taken before compression, and CompressImageAsync deletes and recreates those paths.
        HashSet<string> tolerated = committed ? new(new[] { @"sources\install.wim", @"sources\install.esd" }, StringComparer.OrdinalIgnoreCase) : new(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<string> matchedAlternate = [];
        double lastReported = 0;
        await tracking.RunAsync("resume:media", BuildProgressText.ResumeCheckStage, "Verify the saved setup files", async () =>
        {
            matchedAlternate = await MediaManifest.VerifyAsync(Path.Combine(directory, "media"), checkpoint.StagedMedia,
                alternates, tolerated, checkpoint.Report.Execution.CopyWorkers, percent =>
                {
                    // Progress is shown only when it has risen at least five points since the last
                    // report, or at 100; for example 3 is skipped, 5.2 is shown, 9.9 is skipped
                    // and 10.2 is shown.
                    if (percent < lastReported + 5 && percent < 100) return;
                    lastReported = percent;
                    tracking.Output($"Verifying the saved setup files: {percent:0}%");
                }, token).ConfigureAwait(false);
        }).ConfigureAwait(false);
        if (!committed)
        {
            // In a compressed phase the checkpoint's CompressedImage names the file; it must be
            // complete and hold the same image.
            string compressedFile = Path.Combine(directory, "media", checkpoint.CompressedImage!.RelativePath);
            Digest.RequireCompleteWim(compressedFile, "The saved compressed installation image");
            RequireSameImage(await dism.GetImagesAsync(compressedFile, token).ConfigureAwait(false), checkpoint.Image, "The saved compressed installation image");
        }
        // The edit counts as already applied only when the checkpoint was replacing and the staged
        // boot.wim matched the edited hash.
        bool setupAlreadyApplied = checkpoint.SetupState == SetupProgress.Replacing &&
            matchedAlternate.Contains(@"sources\boot.wim", StringComparer.OrdinalIgnoreCase);
        // Setup is pending when the checkpoint says pending, when a replacement did not finish, or
        // when the recipe needs the legacy installer and the saved report does not show it
        // enabled.
        bool setupPending = checkpoint.SetupState is SetupProgress.Pending || (checkpoint.SetupState == SetupProgress.Replacing && !setupAlreadyApplied) || (SetupInstaller.RequiresLegacy(original) && !checkpoint.Report.LegacyInstallerEnabled);
        return new(checkpoint, setupPending, setupAlreadyApplied, staleSetupMount, staleHiveJournals);
    }

    /// <summary>
    /// Accepts only a path ending in job.json whose folder is named "tiny11-" followed by a GUID in
    /// "N" format (32 hex digits); name[7..] is the text after the seven-character prefix.
    /// </summary>
    private static string ResolveJobDirectory(string jobFile)
    {
        jobFile = PathSafety.Full(jobFile);
        string directory = Path.GetDirectoryName(jobFile)!;
        string name = Path.GetFileName(directory);
        PathSafety.RejectReparsePoints(jobFile);
        if (Path.GetFileName(jobFile) != "job.json" || !name.StartsWith("tiny11-", StringComparison.Ordinal) ||
            !Guid.TryParseExact(name[7..], "N", out _))
            throw new InvalidDataException("Select job.json inside a tiny11-owned job directory.");
        return directory;
    }

    private static void RequireSameImage(IReadOnlyList<WindowsImage> images, WindowsImage expected, string what)
    {
        // Exactly one image is required, because working and final images are single-edition
        // exports; zero or several images refuse the file.
        if (images.Count != 1) throw new InvalidDataException($"{what} must contain exactly one image but contains {images.Count}.");
        WindowsImage actual = images[0];
        if (!WindowsImageIdentity.Matches(actual, expected))
            throw new InvalidDataException($"{what} is a different Windows image ({actual.Summary}) than this job was building ({expected.Summary}).");
    }

    // The settings fixed for a job: the output-only settings are blanked and paths and lists are normalized before two recipes are compared.
    private static BuildRecipe Freeze(BuildRecipe recipe) => recipe with
    {
        OutputPath = "", DismPath = "", OscdimgPath = "", Compression = Compression.Recovery, KeepWorkingFiles = false,
        CustomSetupMediaPath = null,
        SourcePath = NormalizePath(recipe.SourcePath), WorkspacePath = NormalizePath(recipe.WorkspacePath),
        UpdatePackages = [.. recipe.UpdatePackages.Select(NormalizePath)],
        SelectedOptions = [.. recipe.SelectedOptions.Order(StringComparer.Ordinal)],
        ExpertActions = [.. recipe.ExpertActions.OrderBy(action => action.Kind).ThenBy(action => action.Identity, StringComparer.Ordinal).ThenBy(action => action.Mode)]
    };

    /// <summary>
    /// Makes paths comparable: full path, no trailing separator, upper case. For example "c:\Work\"
    /// becomes "C:\WORK". Blank or invalid paths are returned unchanged, so they differ from any
    /// valid path.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)).ToUpperInvariant(); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }

    /// <summary>
    /// Both frozen recipes are serialized and compared property by property as JSON text; the key
    /// union counts a property present on one side only as a difference, and a null value compares
    /// equal only to another null.
    /// </summary>
    private static string[] FrozenDifferences(BuildRecipe original, BuildRecipe requested)
    {
        var left = JsonSerializer.SerializeToNode(Freeze(original), JsonDefaults.Options)!.AsObject();
        var right = JsonSerializer.SerializeToNode(Freeze(requested), JsonDefaults.Options)!.AsObject();
        return left.Select(pair => pair.Key).Union(right.Select(pair => pair.Key)).Where(name =>
            left[name]?.ToJsonString() != right[name]?.ToJsonString()).ToArray();
    }

    /// <summary>
    /// Parses DISM's mounted-image listing into (mount folder, image file) pairs. A "Mount Dir"
    /// line starts a new entry and an "Image File" line attaches to the current one. An entry
    /// without an image file keeps null, and an "Image File" line before any "Mount Dir" line is
    /// dropped.
    /// </summary>
    private static IReadOnlyList<(string mountDir, string? imageFile)> ParseMounted(string text)
    {
        var result = new List<(string, string?)>(); string? dir = null, image = null;
        foreach (string line in text.Split('\n'))
        {
            // The patterns strip surrounding spaces, tabs and the carriage return left by
            // splitting on '\n'.
            Match directory = Regex.Match(line, @"^[ \t]*Mount Dir[ \t]*:[ \t]*(.+?)[ \t\r]*$"),
                file = Regex.Match(line, @"^[ \t]*Image File[ \t]*:[ \t]*(.+?)[ \t\r]*$");
            if (directory.Success) { if (dir != null) result.Add((dir, image)); dir = directory.Groups[1].Value; image = null; }
            else if (file.Success) image = file.Groups[1].Value;
        }
        if (dir != null) result.Add((dir, image));
        return result;
    }

    private static bool SamePath(string left, string right)
    {
        // Full paths are compared without a trailing separator and ignoring case; a path that
        // cannot be resolved counts as different.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    private static bool IsUnder(string path, string directory)
    {
        // A path counts as under the directory when it is the directory itself or inside it; any
        // resolution error counts as not under.
        try { return SamePath(path, directory) || PathSafety.IsInside(path, directory); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException or InvalidDataException) { return false; }
    }

    /// <summary>
    /// Saves the first checkpoint as a tracked operation. An IO or access failure is turned into a
    /// warning and operation text, and s.Checkpoint stays null, so the build goes on without resume
    /// support. Any other exception propagates and fails the build.
    /// </summary>
    private static async Task SaveCommittedCheckpointAsync(BuildSession s, SourceIdentity? source)
    {
        string? failure = null;
        await s.Tracking.RunAsync("checkpoint:committed", "Commit", "Save verified progress so an interrupted build can resume", async () =>
        {
            try { s.Checkpoint = await CreateCommittedCheckpointAsync(s, source).ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                failure = error.Message;
                s.Warn("Saved progress could not be written (" + error.Message + "). This build cannot be resumed if it is interrupted.");
            }
        }, () => failure == null ? null : "Not saved: " + failure + ". This build cannot be resumed if it is interrupted.").ConfigureAwait(false);
    }

    private static async Task<ResumeCheckpoint> CreateCommittedCheckpointAsync(BuildSession s, SourceIdentity? source)
    {
        string directory = s.Job.Directory;
        // The committed WIM must be complete before it is hashed.
        Digest.RequireCompleteWim(s.WorkingWim, "The committed working image");
        // The recipe bytes are hashed here and compared with the file on resume.
        string recipeDigest = Digest.HashBytes(await File.ReadAllBytesAsync(Path.Combine(directory, JobCheckpoint.RecipeFileName)).ConfigureAwait(false));
        // The image hash and the media manifest run concurrently and with CancellationToken.None,
        // so a stop request does not interrupt them once they have started.
        Task<(long bytes, string sha256)> image = Digest.HashAsync(s.WorkingWim, percent => s.Log($"Hashing the committed image: {percent:0}%"), CancellationToken.None);
        Task<IReadOnlyList<CheckpointFile>> media = MediaManifest.CreateAsync(s.Staging, s.Execution.CopyWorkers, CancellationToken.None);
        await Task.WhenAll(image, media).ConfigureAwait(false);
        (long workingBytes, string workingSha) = await image.ConfigureAwait(false);

        ResumeCheckpoint checkpoint = new ResumeCheckpoint
        {
            SchemaVersion = ResumeCheckpoint.CurrentSchema,
            JobId = Path.GetFileName(directory)["tiny11-".Length..],
            Phase = ResumePhase.Committed,
            CreatedUtc = DateTimeOffset.UtcNow,
            RecipeSha256 = recipeDigest,
            Source = source,
            Image = s.Image,
            WorkingImage = new("working.wim", workingBytes, workingSha),
            StagedMedia = await media.ConfigureAwait(false),
            SetupState = SetupInstaller.RequiresBootEdit(s.Recipe) ? SetupProgress.Pending : SetupProgress.NotRequired,
            EfiBootImage = s.EfiRelative,
            Report = new()
            {
                UsedOptimizedMount = s.UsedOptimizedMount,
                Execution = s.Execution,
                SetupMedia = s.StagingResult,
                RedundantData = s.RedundantData,
                Features = [.. s.Features],
                Capabilities = [.. s.Capabilities],
                Warnings = s.WarningSnapshot(),
                Updates = [.. s.Updates],
                UpdatePackageStates = s.UpdatePackageStates
            },
            ActiveMilliseconds = s.TotalActive.TotalMilliseconds,
            Operations = s.Tracking.SnapshotCompleting("stage:Commit", "checkpoint:committed")
        };
        // WriteAtomic replaces the checkpoint file as a whole, so a crash here leaves either no
        // checkpoint or this one.
        CheckpointStore.WriteAtomic(directory, checkpoint);
        return checkpoint;
    }

    // Applies a change to the saved checkpoint and writes it; a failed write is warned about and reported as false.
    private static bool UpdateCheckpoint(BuildSession s, Func<ResumeCheckpoint, ResumeCheckpoint> change)
    {
        // With no checkpoint there is nothing to update, so callers see success and continue.
        if (s.Checkpoint is null) return true;
        // Every update refreshes the creation time and the accumulated active time.
        s.Checkpoint = change(s.Checkpoint) with { CreatedUtc = DateTimeOffset.UtcNow, ActiveMilliseconds = s.TotalActive.TotalMilliseconds };
        try { CheckpointStore.WriteAtomic(s.Job.Directory, s.Checkpoint); return true; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { s.Warn("Saved progress could not be updated (" + error.Message + "); an interruption may have to repeat the last step."); return false; }
    }

    // Swaps the manifest entry for one path, keeping the manifest sorted by path.
    private static IReadOnlyList<CheckpointFile> ReplaceEntry(IReadOnlyList<CheckpointFile> files, CheckpointFile entry) =>
        files.Where(file => !file.RelativePath.Equals(entry.RelativePath, StringComparison.OrdinalIgnoreCase))
            .Append(entry).OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Runs the remaining steps in a fixed order; the two flags let a resumed job skip a Setup edit
    /// or compression that is already finished.
    /// </summary>
    private async Task<BuildResult> RunTailAsync(BuildSession s, CancellationToken token)
    {
        if (s.SetupPending) await ApplySetupImageAsync(s, token).ConfigureAwait(false);
        if (s.CompressPending) await CompressImageAsync(s, token).ConfigureAwait(false);
        await CreateIsoAsync(s, token).ConfigureAwait(false);
        return await VerifyAndPublishAsync(s, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Edits the Windows Setup image of the staged boot.wim for the hardware bypass and/or the
    /// legacy installer. When ShrinkBootImage is set, it first rebuilds the file with only the
    /// Setup image. The checkpoint moves from pending to replacing (recording the edited hash) to
    /// applied, around the final move.
    /// </summary>
    private async Task ApplySetupImageAsync(BuildSession s, CancellationToken token)
    {
        s.Stage("Setup image", s.Recipe.ShrinkBootImage ? "Rebuilding a smaller boot.wim from the stock Windows Setup image."
            : SetupInstaller.RequiresLegacy(s.Recipe) ? "Enabling the legacy Windows installer required by component-store removals." : "Applying hardware-requirement settings to the Windows Setup boot image.", token);
        string bootWim = Path.Combine(s.Staging, @"sources\boot.wim");

        // Nothing below may touch the staged media in place. The edit runs on a private writable copy, is re-verified against that copy, and only
        // then replaces the staged boot.wim - so a crash, cancellation or DISM failure mid-way can only ever leave OLD staged media, never a mix of edited and
        // stock files. The private copy lives inside the job folder and is removed after the replacement.
        string privateDirectory = Path.Combine(s.Job.Directory, "setup");
        // A private folder left by an earlier attempt is deleted first, so the copy below starts
        // clean.
        PathSafety.DeleteOwnedDirectory(privateDirectory, s.Job.Directory);
        Directory.CreateDirectory(privateDirectory);
        string privateBoot = Path.Combine(privateDirectory, "boot.wim");

        IReadOnlyList<WindowsImage> bootImages = await s.Dism.GetImagesAsync(bootWim, token).ConfigureAwait(false);
        // Setup is chosen by a name containing "Setup", then by index 2, then by a file's only
        // image. For example, images named "Microsoft Windows PE" (1) and "Microsoft Windows
        // Setup" (2) give index 2 by name.
        WindowsImage setup = bootImages.FirstOrDefault(i => i.Name.Contains("Setup", StringComparison.OrdinalIgnoreCase))
            ?? bootImages.FirstOrDefault(i => i.Index == 2)
            ?? (bootImages.Count == 1 ? bootImages[0] : null)
            ?? throw new InvalidDataException("Cannot identify Windows Setup in boot.wim.");
        if (setup.Architecture != s.Image.Architecture) throw new InvalidDataException("The stock Setup image architecture does not match the selected Windows edition.");
        // The stock size is taken before any change, for the before/after figures in the report.
        s.BootImageBytesBefore = new FileInfo(bootWim).Length;
        if (s.Recipe.ShrinkBootImage)
        {
            await SetupInstaller.ExportSmallerBootImageAsync(s.Dism, bootWim, setup, privateBoot, token).ConfigureAwait(false);
        }
        else
        {
            // overwrite: false is safe because the private folder was just recreated empty.
            File.Copy(bootWim, privateBoot, overwrite: false);
        }
        // The shrunken file holds only the Setup image, so it is index 1; otherwise Setup keeps
        // its original index.
        int bootImageIndex = s.Recipe.ShrinkBootImage ? 1 : setup.Index;
        s.Dism.DisableOptimizedMount();
        // Mounted is set before the mount call, so FailAsync discards a partly mounted Setup
        // image.
        s.Mounted = true;
        await s.Dism.RunAsync(token, "/Mount-Image", "/ImageFile:" + privateBoot, $"/Index:{bootImageIndex}", "/MountDir:" + s.Mount).ConfigureAwait(false);
        if (s.Recipe.SelectedOptions.Contains("hardware-bypass")) registry.ApplySetupBypass(s.Mount, s.Log);
        // The bypass and the legacy installer edits are independent; a recipe can apply either one
        // or both to the same mount.
        if (SetupInstaller.RequiresLegacy(s.Recipe)) SetupInstaller.ApplyLegacy(s.Mount, s.Log);
        await s.Dism.RunAsync(token, "/Unmount-Image", "/MountDir:" + s.Mount, "/Commit").ConfigureAwait(false);
        s.Mounted = false;
        // The edited copy is checked before it replaces the staged boot.wim.
        Digest.RequireCompleteWim(privateBoot, "The edited Windows Setup image");
        // The checks after the commit use CancellationToken.None, so a stop request does not
        // interrupt them.
        IReadOnlyList<WindowsImage> editedImages = await s.Dism.GetImagesAsync(privateBoot, CancellationToken.None).ConfigureAwait(false);
        // A shrunken file must hold one image matching the chosen Setup image; a full copy must
        // keep exactly the stock index set, for example 1 and 2.
        if (s.Recipe.ShrinkBootImage
            ? editedImages.Count != 1 || !WindowsImageIdentity.Matches(editedImages[0], setup)
            : editedImages.Count != bootImages.Count ||
                !editedImages.Select(image => image.Index).Order().SequenceEqual(bootImages.Select(image => image.Index).Order()))
            throw new InvalidDataException("The edited Windows Setup image no longer lists its original indexes. The staged boot.wim was left unchanged.");
        (long editedLength, string editedSha) = await Digest.HashAsync(privateBoot, null, CancellationToken.None).ConfigureAwait(false);
        // The edited length is recorded whether or not it is smaller than the stock file.
        s.BootImageBytesAfter = editedLength;
        if (s.Recipe.ShrinkBootImage)
        {
            s.Log($"Stock boot.wim rebuilt with one bootable Setup index and maximum compression: {s.BootImageBytesBefore:N0} -> {editedLength:N0} bytes. Setup, GUI and native driver files are retained.");
            if (editedLength >= s.BootImageBytesBefore)
                s.Warn("This stock boot.wim was already compact; rebuilding it did not reduce its size. The actual byte counts are recorded.");
        }
        // The checkpoint records "replacing" with the edited hash before the move, so a resume after a crash in the move can recognize the
        // edited file; "applied" follows the move.
        if (!UpdateCheckpoint(s, saved => saved with
        {
            SetupState = SetupProgress.Replacing, EditedBootSha256 = editedSha,
            Report = saved.Report with
            {
                LegacyInstallerEnabled = SetupInstaller.RequiresLegacy(s.Recipe),
                BootImageBytesBefore = s.BootImageBytesBefore, BootImageBytesAfter = s.BootImageBytesAfter
            }
        })) throw new IOException("The saved progress could not record the Setup image replacement, so the staged boot.wim was left unchanged.");
        // overwrite: true replaces the staged stock boot.wim in one move.
        File.Move(privateBoot, bootWim, overwrite: true);
        // If this write fails, UpdateCheckpoint warns and the checkpoint stays in the replacing
        // state with the edited hash, which VerifyResumeAsync accepts as an applied edit.
        UpdateCheckpoint(s, saved => saved with
        {
            SetupState = SetupProgress.Applied, EditedBootSha256 = editedSha,
            StagedMedia = ReplaceEntry(saved.StagedMedia, new(@"sources\boot.wim", editedLength, editedSha))
        });
        s.SetupPending = false;
        // The edited image is already in place, so failing to remove the private folder only
        // produces a warning.
        try { PathSafety.DeleteOwnedDirectory(privateDirectory, s.Job.Directory); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { s.Warn("The temporary Setup image folder could not be removed (" + error.Message + ")."); }
    }

    /// <summary>
    /// Exports the committed working image into the staged sources folder as the final installation
    /// image. The export goes to a private folder, is checked, and only then moves into place. The
    /// compressed checkpoint is saved before the working image may be deleted.
    /// </summary>
    private async Task CompressImageAsync(BuildSession s, CancellationToken token)
    {
        BuildRecipe recipe = s.Recipe;
        s.Stage("Compress", "Exporting the final single-edition image with integrity checking.", token);
        string sources = Path.Combine(s.Staging, "sources");
        // Any installation image already in staging is removed, so the move below, which does not
        // overwrite, succeeds and only one image remains.
        foreach (string candidate in new[] { "install.wim", "install.esd" })
        {
            string old = Path.Combine(sources, candidate);
            if (File.Exists(old))
            {
                PathSafety.RejectReparsePoints(old);
                File.Delete(old);
            }
        }
        string partialDirectory = Path.Combine(s.Job.Directory, "compress");
        PathSafety.DeleteOwnedDirectory(partialDirectory, s.Job.Directory);
        Directory.CreateDirectory(partialDirectory);
        // Recovery compression produces install.esd; maximum and fast both produce install.wim.
        string leaf = recipe.Compression == Compression.Recovery ? "install.esd" : "install.wim";
        string partial = Path.Combine(partialDirectory, leaf);
        await s.Dism.RunAsync(token, "/Export-Image", "/SourceImageFile:" + s.WorkingWim, "/SourceIndex:1",
                "/DestinationImageFile:" + partial,
                recipe.Compression == Compression.Recovery ? "/Compress:recovery" : recipe.Compression == Compression.Maximum ? "/Compress:max" : "/Compress:fast",
                "/CheckIntegrity").ConfigureAwait(false);
        IReadOnlyList<WindowsImage> images = await s.Dism.GetImagesAsync(partial, CancellationToken.None).ConfigureAwait(false);
        if (images.Count != 1 || !WindowsImageIdentity.Matches(images[0], s.Image))
            throw new InvalidDataException("The final installation image failed its edition/build/architecture check.");
        // s.Image takes the final image's metadata, which the checkpoint and the report record.
        s.Image = images[0];
        Digest.RequireCompleteWim(partial, "The compressed installation image");
        // overwrite: false makes the move fail instead of replacing a file that appeared after the
        // deletion above.
        File.Move(partial, Path.Combine(sources, leaf), overwrite: false);
        PathSafety.DeleteOwnedDirectory(partialDirectory, s.Job.Directory);
        bool saved = await SaveCompressedCheckpointAsync(s, @"sources\" + leaf, recipe.Compression).ConfigureAwait(false);
        // The checkpoint that proves this compression is on disk before the working image it was built from goes away.
        s.CompressPending = false;
        // The working image is deleted only when working files are not kept and either the
        // compressed checkpoint was saved or no checkpoint exists; after a failed save it stays,
        // so a committed-phase resume remains possible.
        if (!recipe.KeepWorkingFiles && (saved || s.Checkpoint is null))
        {
            try { DeleteWorkingWim(s.Job.Directory); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { s.Warn("The working image could not be deleted yet (" + error.Message + "); it is retained in the job folder."); }
        }
    }

    /// <summary>
    /// Hashes the final image and writes a Compressed-phase checkpoint, then reads it back and
    /// compares its phase and hash. Only after that comparison does it adopt the new checkpoint and
    /// return true. A missing earlier checkpoint or any write, access or read-back mismatch becomes
    /// a warning and false.
    /// </summary>
    private static async Task<bool> SaveCompressedCheckpointAsync(BuildSession s, string relative, Compression compression)
    {
        bool saved = false;
        string? failure = null;
        await s.Tracking.RunAsync("checkpoint:compressed", "Compress", "Save verified compressed-image progress", async () =>
        {
            try
            {
                if (s.Checkpoint is null) throw new IOException("there is no earlier checkpoint for this job");
                string path = Path.Combine(s.Staging, relative);
                (long bytes, string sha256) = await Digest.HashAsync(path,
                    percent => s.Log($"Hashing the compressed image: {percent:0}%"), CancellationToken.None).ConfigureAwait(false);
                var image = new CheckpointFile(relative, bytes, sha256);
                ResumeCheckpoint updated = s.Checkpoint with
                {
                    Phase = ResumePhase.Compressed,
                    CompressedImage = image,
                    CompressedWith = compression,
                    Image = s.Image,
                    StagedMedia = ReplaceEntry(s.Checkpoint.StagedMedia, image),
                    CreatedUtc = DateTimeOffset.UtcNow,
                    ActiveMilliseconds = s.TotalActive.TotalMilliseconds,
                    Operations = s.Tracking.SnapshotCompleting("stage:Compress", "checkpoint:compressed")
                };
                CheckpointStore.WriteAtomic(s.Job.Directory, updated);
                ResumeCheckpoint roundTrip = CheckpointStore.Read(s.Job.Directory);
                if (roundTrip.Phase != ResumePhase.Compressed || roundTrip.CompressedImage?.Sha256 != sha256)
                    throw new InvalidDataException("the checkpoint read back differently from what was written");
                s.Checkpoint = updated;
                saved = true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                failure = error.Message;
                s.Warn($"The compressed-image checkpoint could not be saved ({error.Message}); the working image is kept until the ISO is published.");
            }
        }, () => failure == null ? null : "Not saved: " + failure + ".").ConfigureAwait(false);
        return saved;
    }

    /// <summary>
    /// Runs oscdimg over the staged media into the job's temporary ISO.
    /// </summary>
    private async Task CreateIsoAsync(BuildSession s, CancellationToken token)
    {
        s.Stage("Create ISO", "Creating a UEFI-bootable ISO using Microsoft's oscdimg.", token);
        // A leftover temporary ISO from an earlier attempt is deleted after its path is checked
        // for reparse points.
        if (File.Exists(s.TemporaryIso))
        {
            PathSafety.RejectReparsePoints(s.TemporaryIso);
            File.Delete(s.TemporaryIso);
        }
        string etfs = Path.Combine(s.Staging, @"boot\etfsboot.com"), efi = Path.Combine(s.Staging, s.EfiRelative);
        // An x64 image with etfsboot.com gets two El Torito entries, platform 0 with etfsboot.com
        // and platform EF with the EFI image; any other image gets only the EF entry.
        string bootData = s.Image.Architecture == "x64" && File.Exists(etfs)
            ? $"-bootdata:2#p0,e,b{etfs}#pEF,e,b{efi}" : $"-bootdata:1#pEF,e,b{efi}";
        ProcessResult result = await runner.RunAsync(s.Recipe.OscdimgPath,
            ["-m", "-o", "-u2", "-udfver102", bootData, s.Staging, s.TemporaryIso], s.Log, token, finishOnCancellation: false).ConfigureAwait(false);
        // A non-zero exit, a missing file, or a file shorter than 34,816 bytes counts as no ISO;
        // the tool's output is included in the error.
        if (result.ExitCode != 0 || !File.Exists(s.TemporaryIso) || new FileInfo(s.TemporaryIso).Length < 34_816L)
            throw new IOException($"oscdimg did not produce an ISO (exit {result.ExitCode}). {result.Output}");
    }

    /// <summary>
    /// The ISO structure is validated, then the size budget is checked, then the file is hashed,
    /// all on one open stream; only then is it published and the job completed.
    /// </summary>
    private static async Task<BuildResult> VerifyAndPublishAsync(BuildSession s, CancellationToken token)
    {
        s.Stage("Verify output", "Hashing the completed ISO and publishing it without overwriting existing files.", token);
        long isoBytes;
        string sha;
        await using (FileStream input = File.OpenRead(s.TemporaryIso))
        {
            isoBytes = input.Length;
            await IsoStructure.ValidateAsync(input, token).ConfigureAwait(false);
            // Before publication: an over-budget ISO never appears at the output path, never replaces an existing file, and the verified ISO is kept in the job folder.
            RequireIsoBudget(isoBytes, s.Recipe.IsoSizeLimitBytes);
            sha = Convert.ToHexString(await SHA256.HashDataAsync(input, token).ConfigureAwait(false));
        }
        // A stop requested during hashing ends the run before anything appears at the output path.
        token.ThrowIfCancellationRequested();
        await PublishIsoAsync(s, sha, token).ConfigureAwait(false);
        return CompleteAfterPublish(s, sha, isoBytes);
    }

    // Same volume -> atomic rename. A different volume -> copy, hash the copy and rename into place; every failure keeps the verified ISO.
    private static Task PublishIsoAsync(BuildSession s, string sha, CancellationToken token) =>
        PublishFileAsync(s.TemporaryIso, s.Recipe.OutputPath, Path.GetFileName(s.Job.Directory), sha, false, token);

    /// <summary>
    /// Publishes a verified file without overwriting. On the same volume root, or when forceCopy is
    /// false and the roots match ignoring case, the file is renamed. Otherwise it is copied to
    /// "&lt;output&gt;.&lt;tag&gt;.partial", flushed to disk, hashed and compared with sha, then
    /// renamed into place. For example, output D:\iso\t.iso with tag tiny11-abc uses
    /// D:\iso\t.iso.tiny11-abc.partial.
    /// </summary>
    internal static async Task PublishFileAsync(string verifiedFile, string output, string partialTag, string sha,
        bool forceCopy, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        bool sameVolume = !forceCopy && Path.GetPathRoot(verifiedFile)!.Equals(Path.GetPathRoot(output), StringComparison.OrdinalIgnoreCase);
        string partial = output + "." + partialTag + ".partial";
        bool ownsPartial = false;
        try
        {
            if (sameVolume)
            {
                // overwrite: false makes publication fail if a file already exists at the output
                // path.
                File.Move(verifiedFile, output, overwrite: false);
            }
            else
            {
                await using (FileStream input = File.OpenRead(verifiedFile), copy = new(partial, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 1048576, FileOptions.Asynchronous))
                {
                    // Set only after CreateNew has succeeded, so a partial file created by someone
                    // else is not deleted on failure.
                    ownsPartial = true;
                    await input.CopyToAsync(copy, token).ConfigureAwait(false);
                    // Flush(true) pushes the copy to disk before it is hashed and renamed.
                    copy.Flush(true);
                }
                if (!(await Digest.HashAsync(partial, null, token).ConfigureAwait(false)).Sha256.Equals(sha, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("the copy on the output volume does not match the verified ISO");
                File.Move(partial, output, overwrite: false);
            }
        }
        catch (Exception error)
        {
            string? leftover = null;
            if (ownsPartial && File.Exists(partial)) try { File.Delete(partial); }
                catch (Exception cleanupError) when (cleanupError is IOException or UnauthorizedAccessException) { leftover = partial; }
            // Cancellation is rethrown unchanged; every other failure is wrapped in an IOException
            // that names the hash and where the verified file still is.
            if (error is OperationCanceledException) throw;
            throw new IOException($"The ISO was built and verified (SHA-256 {sha}) but could not be published to {output}: {error.Message} " +
                $"The verified ISO is preserved at {verifiedFile}." + (leftover is null ? "" : " A partial copy could not be removed: " + leftover + "."), error);
        }
    }

    /// <summary>
    /// Finishes a published build. The job is marked completed, temporary files are removed unless
    /// they are kept, the checkpoint is deleted, and the report, operation history and timings are
    /// written. Each step runs through Step, so a failure becomes a warning and the remaining steps
    /// still run. The result carries those warnings.
    /// </summary>
    private static BuildResult CompleteAfterPublish(BuildSession s, string sha, long isoBytes)
    {
        BuildRecipe recipe = s.Recipe;
        // The ISO is on disk from here; cleanup can fail without invalidating it, so failures are recorded as warnings instead of rolling back.
        void Step(string what, Action step) { try { step(); } catch (Exception error) { s.AddWarning(what + ": " + error.Message); try { s.Job.Log("POST-PUBLISH WARNING: " + what + ": " + error.Message); } catch (Exception logError) { s.AddWarning("The warning above could not be logged: " + logError.Message); } } }
        // The completed marker is written first, so later cleanup failures cannot leave a
        // published job looking interrupted.
        Step("The job marker could not be marked completed", () => s.Job.State("completed", "Done"));
        Step("The publication could not be logged", () => s.Log("ISO published: " + recipe.OutputPath + "; SHA-256: " + sha));
        if (File.Exists(s.TemporaryIso)) Step("The verified ISO copy in the job folder could not be deleted", () => File.Delete(s.TemporaryIso));
        if (!recipe.KeepWorkingFiles)
        {
            foreach (string name in new[] { "media", "mount", "scratch", "setup", "compress", "updates" })
                Step($"The {name} folder could not be removed", () => PathSafety.DeleteOwnedDirectory(Path.Combine(s.Job.Directory, name), s.Job.Directory));
            Step("The working image could not be deleted", () => DeleteWorkingWim(s.Job.Directory));
        }
        // Once the ISO is published, the checkpoint is removed so the job is not offered for
        // resume.
        Step("The saved-progress checkpoint could not be removed", () => CheckpointStore.Delete(s.Job.Directory));
        Step("The build report (report.json) could not be written", () =>
        {
            const int reportSchema = 1;
            // Null when the recipe has no size limit; otherwise true when the ISO is at or under
            // the limit.
            bool? withinIsoSizeLimit = recipe.IsoSizeLimitBytes is { } limit ? isoBytes <= limit : null;
            File.WriteAllText(s.ReportPath, JsonSerializer.Serialize(new
            {
                SchemaVersion = reportSchema,
                CreatedUtc = DateTimeOffset.UtcNow,
                Image = s.Image,
                Flavor = recipe.Flavor,
                LegacyInstallerEnabled = SetupInstaller.RequiresLegacy(recipe),
                OptimizedBootImageRequested = recipe.ShrinkBootImage,
                IsoSizeLimitBytes = recipe.IsoSizeLimitBytes,
                BootImageBytesBefore = s.BootImageBytesBefore,
                BootImageBytesAfter = s.BootImageBytesAfter,
                WithinIsoSizeLimit = withinIsoSizeLimit,
                SelectedOptions = recipe.SelectedOptions,
                ExpertActions = recipe.ExpertActions,
                Compression = recipe.Compression,
                EnableNetFx3 = recipe.EnableNetFx3,
                TurboMode = recipe.TurboMode,
                RemoveRedundantData = recipe.RemoveRedundantData,
                OmitNetFx3SetupPayload = recipe.OmitNetFx3SetupPayload,
                s.Execution,
                UsedOptimizedMount = s.UsedOptimizedMount,
                SetupMedia = s.StagingResult,
                RedundantData = s.RedundantData,
                RemovedDataBytes = s.RedundantData.Sum(item => item.LogicalBytes),
                Features = s.Features,
                Capabilities = s.Capabilities,
                Updates = s.Updates,
                UpdatePackageStates = s.UpdatePackageStates,
                IsResume = s.ResumedFrom is not null,
                s.ResumedFrom,
                OutputPath = recipe.OutputPath,
                ImageSha256 = sha,
                RuntimeVerified = false,
                OperationOutcomes = "operations.json",
                Timings = "timings.json",
                IsoBytes = isoBytes,
                Warnings = s.Warnings.ToArray(),
                Cautions = new[] { "Consult build.log for every applied, missing or failed operation.", "Offline registry writes do not prove policy enforcement by this Windows build/edition.", "Core/expert and unsupported-hardware images require isolated VM boot testing." }
            }, JsonDefaults.Options));
        });
        // The tracker is finished before its snapshot is written to operations.json.
        Step("The operation history could not be completed", () => s.Tracking.Finish());
        Step("The operation history (operations.json) could not be written", () => File.WriteAllText(Path.Combine(s.Job.Directory, "operations.json"), JsonSerializer.Serialize(s.Tracking.Snapshot, JsonDefaults.Options)));
        Step("The stage timings (timings.json) could not be written", () => File.WriteAllText(Path.Combine(s.Job.Directory, "timings.json"), TimingsJson(s)));
        Step("The log could not be flushed", s.Job.Flush);
        // Redundant-data bytes are summed from the cleanup results, and omitted bytes are 0 when
        // no staging result exists.
        return new(recipe.OutputPath, sha, s.ReportPath, s.Job.Directory, s.TotalActive,
            s.RedundantData.Sum(item => item.LogicalBytes), s.StagingResult?.OmittedBytes ?? 0)
        { Warnings = s.Warnings.ToArray(), IsoSizeLimitBytes = recipe.IsoSizeLimitBytes };
    }

    /// <summary>
    /// Throws when a limit exists and the ISO is larger; an ISO exactly at the limit passes. For
    /// example, 5,000,000,000 bytes against a 4,700,000,000-byte limit is reported as 300,000,000
    /// bytes over.
    /// </summary>
    internal static void RequireIsoBudget(long bytes, long? limit)
    {
        if (limit is { } budget && bytes > budget)
            throw new InvalidDataException($"The complete ISO is {bytes:N0} bytes, exceeding the {budget:N0}-byte limit by {bytes - budget:N0} bytes. It was not published. Reduce selected payloads or installer files; the installation image alone is not the ISO size.");
    }

    /// <summary>
    /// The timings include the accumulated active time across resumes and the per-stage timings
    /// from the tracker.
    /// </summary>
    private static string TimingsJson(BuildSession s) => JsonSerializer.Serialize(new
    {
        s.Recipe.TurboMode,
        ActiveMilliseconds = s.TotalActive.TotalMilliseconds,
        IsResume = s.ResumedFrom is not null,
        ResumedFrom = s.ResumedFrom,
        Stages = s.Tracking.Timings
    }, JsonDefaults.Options);

    /// <summary>
    /// Records a failed or cancelled run and returns the exception for the caller to throw. A
    /// mounted image is discarded first, then the log, operation history, timings and job state are
    /// written. Each recording step goes through Try, so its failure is collected as a secondary
    /// problem.
    /// </summary>
    private async Task<BuildFailureException> FailAsync(BuildSession s, Exception error)
    {
        bool cancelled = BuildFailureException.IsCancellationCause(error);
        var secondary = new List<Exception>();
        Exception? discardFailure = null;
        void Try(Action step) { try { step(); } catch (Exception failure) { secondary.Add(failure); } }
        void ReportCancel(string id, string message)
        {
            // Cancel-cleanup progress is reported only for cancelled runs, to the progress object
            // the session was given.
            if (cancelled) Try(() => s.CancellationProgress?.Report(new("Cancel cleanup", message, null, id, BuildOperationState.Running)));
        }
        if (s.Mounted)
        {
            ReportCancel("cancel:mount", "Discarding the working mount");
            discardFailure = await TryDiscardAsync(s.Dism, s.Mount).ConfigureAwait(false);
            // Mounted is cleared only after a successful discard; a discard failure also becomes a
            // secondary problem.
            if (discardFailure == null) s.Mounted = false; else secondary.Add(discardFailure);
        }
        // Observer failures that the tracker stored in the error's Data, under keys starting with
        // ObserverFailureKey, are added as secondary problems.
        secondary.AddRange(error.Data.Keys.OfType<string>().Where(key => key.StartsWith(BuildOperationTracker.ObserverFailureKey, StringComparison.Ordinal)).Select(key => error.Data[key]).OfType<Exception>());
        ReportCancel("cancel:logs", "Saving logs and stopped-job status");
        Try(() => s.Job.Log(error.ToString()));
        if (discardFailure != null) Try(() => s.Job.Log(DiscardFailureText(discardFailure)));
        Try(s.Job.Flush);
        Try(() => s.Tracking.Fail(error, cancelled));
        Try(() => File.WriteAllText(Path.Combine(s.Job.Directory, "operations.json"), JsonSerializer.Serialize(s.Tracking.Snapshot, JsonDefaults.Options)));
        Try(() => File.WriteAllText(Path.Combine(s.Job.Directory, "timings.json"), TimingsJson(s)));
        // The detail is "Recovery required" after a failed discard; otherwise it is the name of
        // the stage where the run stopped.
        Try(() => s.Job.State(discardFailure != null ? "failed" : cancelled ? "cancelled" : "failed", discardFailure != null ? "Recovery required" : s.StageName));
        // A checkpoint on disk lets the message point to Resume, but only when the discard
        // succeeded.
        bool checkpointed = JobCheckpoint.Exists(s.Job.Directory);
        string state = cancelled ? "cancelled" : "failed";
        string message = $"Build {state}. The source was not changed. Working files and logs are retained at {s.Job.Directory}. {error.Message}{(checkpointed && discardFailure == null ? " Verified saved progress exists; use Resume to continue without repeating the finished work." : "")}" + DiscardText(discardFailure, checkpointed) + SecondaryText(secondary, discardFailure);
        return new(message, s.Job.Directory, secondary.Count == 0 ? error : new AggregateException([error, .. secondary]), cancelled, discardFailure != null);
    }

    private static string DiscardFailureText(Exception discardFailure) => "DISCARD FAILED: " + discardFailure.Message + ". Use Recover workspace with this job.json; never use global DISM cleanup.";

    /// <summary>
    /// Empty when there was no discard failure. With a checkpoint, the message says resume will
    /// retry the discard; without one, it asks for recovery.
    /// </summary>
    private static string DiscardText(Exception? discardFailure, bool resumable)
    {
        if (discardFailure == null) return "";
        return (resumable ? " Its mounted Setup image could not be discarded (" : " Recovery is required: its mounted image could not be discarded (") +
            discardFailure.Message + "). " + (resumable ? "Resume tries to discard it again before it continues" : "Choose Recover workspace for this job") + "; never use global DISM cleanup.";
    }

    private static string SecondaryText(IReadOnlyList<Exception> secondary, Exception? discardFailure)
    {
        // The discard failure is left out here because DiscardText already reports it.
        string[] messages = secondary.Where(problem => problem != discardFailure).Select(problem => problem.Message).ToArray();
        return messages.Length == 0 ? "" : " Additional problems while recording the failure: " + string.Join("; ", messages);
    }

    /// <summary>
    /// Capitalizes the first character and adds a period, so "verified removed" becomes "Verified
    /// removed."; the text must not be empty.
    /// </summary>
    private static string Sentence(string text) => char.ToUpperInvariant(text[0]) + text[1..] + ".";

    private static async Task<bool> IsMountedAsync(DismClient dism, string mount)
    {
        // The listing runs with CancellationToken.None, so cleanup checks still run after a stop
        // request.
        string listing = await dism.RunAsync(CancellationToken.None, "/Get-MountedWimInfo").ConfigureAwait(false);
        // Each listed mount folder and the given folder are compared as full paths without a
        // trailing backslash, ignoring case.
        return Regex.Matches(listing, @"(?m)^[ \t]*Mount Dir[ \t]*:[ \t]*(.+?)[ \t\r]*$")
            .Any(match => Path.GetFullPath(match.Groups[1].Value).TrimEnd('\\').Equals(Path.GetFullPath(mount).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
    }

    private static void DeleteWorkingWim(string jobDirectory)
    {
        string wim = Path.Combine(jobDirectory, "working.wim");
        // A missing working image is not an error.
        if (File.Exists(wim)) File.Delete(wim);
    }

    public Task RecoverAsync(string jobFile, string dismPath, CancellationToken token) => RecoverAsync(jobFile, dismPath, token, false);
    /// <summary>
    /// Discards an interrupted job's working copy and marks it "recovered", which VerifyResumeAsync
    /// then refuses. A job with a checkpoint needs discardCommitted, because recovery deletes the
    /// committed image and staged media.
    /// </summary>
    public async Task RecoverAsync(string jobFile, string dismPath, CancellationToken token, bool discardCommitted)
    {
        jobFile = PathSafety.Full(jobFile); string directory = Path.GetDirectoryName(jobFile)!, name = Path.GetFileName(directory);
        PathSafety.RejectReparsePoints(jobFile);
        if (Path.GetFileName(jobFile) != "job.json" || !name.StartsWith("tiny11-", StringComparison.Ordinal) || !Guid.TryParseExact(name[7..], "N", out _)) throw new InvalidDataException("Select job.json inside a tiny11-owned job directory.");
        // The marker is read directly; a completed job, or one whose id differs from the folder
        // suffix, is refused.
        JobState state = JsonSerializer.Deserialize<JobState>(File.ReadAllText(jobFile), JsonDefaults.Options) ?? throw new InvalidDataException("Invalid job marker.");
        if (state.Id != name[7..] || state.Status == "completed") throw new InvalidDataException("This is not an interrupted job.");
        PathSafety.RejectReparsePoints(Path.Combine(directory, "job.lock"));
        // The lock file is held with FileShare.None for the rest of the method, so opening it
        // fails while another handle holds it.
        using var jobLock = new FileStream(Path.Combine(directory, "job.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Discarding a checkpointed job requires an explicit confirmation by the caller.
        string checkpointPath = Path.Combine(directory, JobCheckpoint.FileName);
        PathSafety.RejectReparsePoints(checkpointPath);
        bool checkpointed = File.Exists(checkpointPath);
        if (checkpointed && !discardCommitted) throw new CheckpointedJobException("This job holds verified saved progress (a committed Windows image and its staged setup files). Use Resume to finish it without repeating that work. Recovery would permanently delete the saved image, so it needs explicit confirmation.");
        // Offline hives left loaded by the job are recovered before the mount is discarded and
        // files are deleted.
        if (OperatingSystem.IsWindows()) OfflineHive.RecoverJob(directory);
        string mount = Path.Combine(directory, "mount"); DismClient dism = new(dismPath, runner);
        if (await IsMountedAsync(dism, mount).ConfigureAwait(false)) await dism.RunAsync(token, "/Unmount-Image", "/MountDir:" + mount, "/Discard").ConfigureAwait(false);
        token.ThrowIfCancellationRequested(); // after the mounted image is actually discarded: an interrupted detection never made it safe to delete
        // The checkpoint is retired under another name before the files it describes are deleted.
        if (checkpointed) CheckpointStore.Retire(directory, "checkpoint.discarded.json");
        foreach (string child in new[] { "media", "mount", "scratch", "setup", "compress", "updates" }) PathSafety.DeleteOwnedDirectory(Path.Combine(directory, child), directory);
        DeleteWorkingWim(directory);
        // The marker keeps its other fields and only its status and stage change.
        File.WriteAllText(jobFile, JsonSerializer.Serialize(state with { Status = "recovered", Stage = "Discarded working copy" }, JsonDefaults.Options));
    }

    /// <summary>
    /// Maps an expert DISM action to its command. A feature in Remove mode also gets /Remove, so
    /// for example "Remove Feature: X" becomes /Disable-Feature /FeatureName:X /Remove /NoRestart.
    /// Other kinds throw, because those actions belong to the direct file path.
    /// </summary>
    private static async Task ApplyDismActionAsync(DismClient dism, string mount, ExpertAction action, CancellationToken token)
    {
        string[] arguments = action.Kind switch
        {
            ImageItemKind.ProvisionedApp => new[] { "/Remove-ProvisionedAppxPackage", "/PackageName:" + action.Identity },
            ImageItemKind.Package => new[] { "/Remove-Package", "/PackageName:" + action.Identity, "/NoRestart" },
            ImageItemKind.Capability => new[] { "/Remove-Capability", "/CapabilityName:" + action.Identity, "/NoRestart" },
            ImageItemKind.Feature => action.Mode == ExpertActionMode.Remove
                ? new[] { "/Disable-Feature", "/FeatureName:" + action.Identity, "/Remove", "/NoRestart" }
                : new[] { "/Disable-Feature", "/FeatureName:" + action.Identity, "/NoRestart" },
            _ => throw new InvalidDataException("Not a DISM action.")
        };
        await dism.RunAsync(token, ["/Image:" + mount, .. arguments]).ConfigureAwait(false);
    }

    /// <summary>
    /// Turns a discard failure into a return value, so failure handlers can report it alongside the
    /// original error.
    /// </summary>
    private static async Task<Exception?> TryDiscardAsync(DismClient dism, string mount)
    {
        try
        {
            await DiscardMountAsync(dism, mount).ConfigureAwait(false);
            return null;
        }
        catch (Exception failure)
        {
            return failure;
        }
    }

    /// <summary>
    /// Unmounts only when DISM lists the folder as mounted, so a folder that is not mounted causes
    /// no error; both calls use CancellationToken.None.
    /// </summary>
    private static async Task DiscardMountAsync(DismClient dism, string mount)
    {
        if (await IsMountedAsync(dism, mount).ConfigureAwait(false))
            await dism.RunAsync(CancellationToken.None, "/Unmount-Image", "/MountDir:" + mount, "/Discard").ConfigureAwait(false);
    }

    /// <summary>
    /// What VerifyResumeAsync found: the verified checkpoint, whether Setup still needs editing or
    /// was already edited, and which leftovers (a Setup mount, hive journals) ResumeAsync must
    /// clean first.
    /// </summary>
    private sealed record VerifiedResume(ResumeCheckpoint Checkpoint, bool SetupPending, bool SetupAlreadyApplied, bool StaleSetupMount, bool StaleHiveJournals);

    /// <summary>
    /// Mutable state of one build or resume run, shared by every stage, the tail and FailAsync.
    /// BuildAsync and ResumeAsync each create one, the second from the checkpoint.
    /// </summary>
    private sealed class BuildSession
    {
        /// <summary>
        /// Serializes writes to Warnings and the checkpoint snapshot of it.
        /// </summary>
        private readonly object warningGate = new();
        public required BuildRecipe Recipe { get; init; }
        public required BuildJob Job { get; init; }
        public required BuildOperationTracker Tracking { get; init; }
        public IProgress<BuildProgress>? CancellationProgress { get; init; }
        public required DismClient Dism { get; init; }
        public required BuildExecutionPlan Execution { get; init; }
        /// <summary>
        /// Settable because it is replaced by the exported image's metadata and again after
        /// compression.
        /// </summary>
        public required WindowsImage Image { get; set; }
        public required string EfiRelative { get; set; }
        public required string Staging { get; init; }
        public required string Mount { get; init; }
        public required string WorkingWim { get; init; }
        public required string TemporaryIso { get; init; }
        public required string ReportPath { get; init; }
        public required string Scratch { get; init; }
        /// <summary>
        /// Times only the current run; TotalActive adds PriorActive, so 40 minutes before an
        /// interruption plus 10 after it gives 50.
        /// </summary>
        public required Stopwatch ActiveTime { get; init; }
        public TimeSpan PriorActive { get; init; }
        public string? ResumedFrom { get; init; }
        public bool UsedOptimizedMount { get; set; }
        public bool SetupPending { get; set; }
        public bool CleanupDeferredForPending { get; set; }
        public long? BootImageBytesBefore { get; set; }
        public long? BootImageBytesAfter { get; set; }
        /// <summary>
        /// True from just before a mount call until its commit or discard succeeds; FailAsync reads
        /// it to decide whether to discard.
        /// </summary>
        public bool Mounted { get; set; }
        public MediaStagingResult? StagingResult { get; set; }
        public ResumeCheckpoint? Checkpoint { get; set; }
        /// <summary>
        /// A new build starts with compression pending; ResumeAsync sets it from the checkpoint
        /// phase.
        /// </summary>
        public bool CompressPending { get; set; } = true;
        /// <summary>
        /// FailAsync writes this into the job state, so it names the stage where a run stopped.
        /// </summary>
        public string StageName { get; set; } = "Prepare";
        public IReadOnlyList<ImageCleanupResult> RedundantData { get; set; } = [];
        public List<UpdatePackageResult> Updates { get; } = [];
        public IReadOnlyList<ImageInventoryItem> UpdatePackageStates { get; set; } = [];
        public List<FeatureRemovalVerification> Features { get; } = [];
        public List<RemovalVerification> Capabilities { get; } = [];
        public List<string> Warnings { get; } = [];

        public TimeSpan TotalActive => PriorActive + ActiveTime.Elapsed;

        public void Log(string text) => Tracking.Output(text);

        /// <summary>
        /// The warning is stored for the report and also written to the log with a WARNING prefix.
        /// </summary>
        public void Warn(string message)
        {
            AddWarning(message);
            Log("WARNING: " + message);
        }

        public void AddWarning(string message)
        {
            lock (warningGate) Warnings.Add(message);
        }

        public string[] WarningSnapshot()
        {
            lock (warningGate) return Warnings.ToArray();
        }

        /// <summary>
        /// Closes the current tracked stage, then checks cancellation, so a stop between stages
        /// leaves the previous stage finished rather than open. It then records and flushes the new
        /// stage's name and job state before the tracker begins it.
        /// </summary>
        public void Stage(string next, string description, CancellationToken token)
        {
            Tracking.EndStage();
            token.ThrowIfCancellationRequested();
            StageName = next;
            Job.Flush();
            Job.State("running", next);
            Tracking.BeginStage(next, description);
        }
    }
}
