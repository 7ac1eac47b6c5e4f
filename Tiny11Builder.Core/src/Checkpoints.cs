using System.Text.Json;

namespace Tiny11Builder.Core;

/// <summary>
/// One record per job, stored as checkpoint.json in the job directory. Members marked required must
/// be present in the JSON, but an explicit null still deserializes, which is why Validate checks
/// the sections again.
/// </summary>
internal sealed record ResumeCheckpoint
{
    /// <summary>
    /// Validate rejects every other value, so a checkpoint written with a different shape is
    /// refused rather than half-read.
    /// </summary>
    public const int CurrentSchema = 1;

    public required int SchemaVersion { get; init; }
    public required string JobId { get; init; }
    public required string Phase { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required string RecipeSha256 { get; init; }
    public required SourceIdentity Source { get; init; }
    public required WindowsImage Image { get; init; }
    public required CheckpointFile WorkingImage { get; init; }
    public CheckpointFile? CompressedImage { get; init; }
    public Compression? CompressedWith { get; init; }
    public required string SetupState { get; init; }
    public string? EditedBootSha256 { get; init; }
    public required string EfiBootImage { get; init; }
    public required IReadOnlyList<CheckpointFile> StagedMedia { get; init; }
    public required CheckpointReport Report { get; init; }
    public required double ActiveMilliseconds { get; init; }
    public required IReadOnlyList<OperationRecord> Operations { get; init; }
}

/// <summary>
/// Tiny11 sessions can run for hours, so the working directory doubles as durable build state. Each
/// phase boundary records its digests and the exact media list; resume re-verifies instead of
/// trusting what it finds.
/// </summary>
internal static class CheckpointStore
{
    /// <summary>
    /// 64 MiB cap, checked against the file length before the whole file is loaded into memory.
    /// </summary>
    private const long MaximumBytes = 64L * 1024 * 1024;

    public const string NoCheckpointMessage =
        "This job has no verified checkpoint, so it is not available for resume. Jobs created " +
        "before checkpoints existed are never adopted automatically; Recover workspace can only " +
        "discard them.";

    public static void WriteAtomic(string jobDirectory, ResumeCheckpoint checkpoint)
    {
        var destination = Path.Combine(jobDirectory, JobCheckpoint.FileName);
        // GUID rather than PID: PIDs are reused, so a crash-leftover file could still be mid-write
        // when a new run picks the same number.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws if the temporary name already exists instead of writing into
            // another file.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, checkpoint, JsonDefaults.Options);
                // Write-through before the rename, so the renamed file is complete on disk.
                stream.Flush(flushToDisk: true);
            }
            // The temporary file sits beside the destination, so this is a rename within one
            // directory. Readers see either the previous checkpoint or the new one.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // only on a failure path: after a successful move there is nothing here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static ResumeCheckpoint Read(string jobDirectory)
    {
        var path = Path.Combine(jobDirectory, JobCheckpoint.FileName);
        // Runs before the existence and size checks, so nothing is opened through a link.
        PathSafety.RejectReparsePoints(path);
        if (!File.Exists(path))
            // No claim about WHY it is missing - only that there is nothing to resume.
            throw new InvalidDataException(NoCheckpointMessage);
        if (new FileInfo(path).Length > MaximumBytes)
            throw new InvalidDataException("The saved progress file is far larger than expected and was not read.");

        ResumeCheckpoint? parsed;
        // A missing required member also surfaces here as a JsonException.
        try { parsed = JsonSerializer.Deserialize<ResumeCheckpoint>(File.ReadAllBytes(path), JsonDefaults.Options); }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The saved progress file is damaged or incomplete, so it cannot be trusted: " + ex.Message, ex);
        }
        // A file holding the JSON literal null deserializes to null rather than throwing.
        if (parsed is null) throw new InvalidDataException("The saved progress file is empty.");

        Validate(parsed, jobDirectory);
        return parsed;
    }

    /// <summary>Structural checks only, before any digest work - ranges, list shape, media paths.</summary>
    public static void Validate(ResumeCheckpoint checkpoint, string jobDirectory)
    {
        // The directory leaf must be "tiny11-" plus the JobId. For example, JobId "abc" only
        // resumes from a directory named "tiny11-abc".
        var leaf = Path.GetFileName(PathSafety.Full(jobDirectory));
        if (checkpoint.SchemaVersion != ResumeCheckpoint.CurrentSchema)
            throw new InvalidDataException($"The saved progress uses schema {checkpoint.SchemaVersion}, which this version cannot resume.");
        // An empty JobId is refused on its own, so a directory named just "tiny11-" never matches.
        if (checkpoint.JobId.Length == 0 || leaf != "tiny11-" + checkpoint.JobId)
            throw new InvalidDataException("The saved progress belongs to a different job.");
        if (checkpoint.Phase is not (ResumePhase.Committed or ResumePhase.Compressed))
            throw new InvalidDataException($"The saved progress has an unknown phase '{checkpoint.Phase}'.");
        if (checkpoint.SetupState is not (SetupProgress.NotRequired or SetupProgress.Pending or SetupProgress.Replacing or SetupProgress.Applied))
            throw new InvalidDataException($"The saved progress has an unknown setup state '{checkpoint.SetupState}'.");
        if (checkpoint.Image is null || checkpoint.Source is null || checkpoint.Report is null
            || checkpoint.StagedMedia is null || checkpoint.Operations is null || checkpoint.WorkingImage is null
            || checkpoint.Report.Execution is null)
        {
            throw new InvalidDataException("The saved progress is missing required sections.");
        }

        RequireDigest(checkpoint.RecipeSha256, "recipe");
        RequireDigest(checkpoint.WorkingImage.Sha256, "working image");
        if (checkpoint.WorkingImage.RelativePath != "working.wim" || checkpoint.WorkingImage.Length <= 0)
            throw new InvalidDataException("The saved progress does not describe this job's working image.");
        if (checkpoint.EditedBootSha256 is not null) RequireDigest(checkpoint.EditedBootSha256, "edited setup image");

        var media = Path.Combine(PathSafety.Full(jobDirectory), "media");
        // Case-insensitive, so two entries that differ only in letter case count as duplicates.
        var staged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in checkpoint.StagedMedia)
        {
            RequireDigest(file.Sha256, "staged media file");
            RequireInside(media, file.RelativePath);
            // Zero-length files are allowed; negative lengths and repeated paths are not.
            if (file.Length < 0 || !staged.Add(file.RelativePath))
                throw new InvalidDataException("The saved media list is inconsistent at '" + file.RelativePath + "'.");
        }
        // These names are looked up in the set built above, so each has already passed the digest
        // and path checks.
        if (!staged.Contains(checkpoint.EfiBootImage)
            || !staged.Contains("sources\\boot.wim")
            || !staged.Contains("autounattend.xml"))
            throw new InvalidDataException("The saved media list lacks the boot, setup or answer files.");

        var compressedImage = checkpoint.CompressedImage;
        // The compressed file name must follow the recorded compression, for example Recovery needs
        // sources\install.esd. It must also be one of the staged media files.
        if (checkpoint.Phase == ResumePhase.Compressed)
        {
            if (compressedImage is null
                || !checkpoint.CompressedWith.HasValue
                || !Enum.IsDefined(checkpoint.CompressedWith.Value)
                || compressedImage.RelativePath != CompressedRelativePath(checkpoint.CompressedWith.Value)
                || !staged.Contains(compressedImage.RelativePath))
            {
                throw new InvalidDataException("The saved progress does not describe a compressed installation image.");
            }
            RequireDigest(compressedImage.Sha256, "compressed image");
        }
        else if (compressedImage is not null)
            throw new InvalidDataException("The saved progress lists a compressed image before compression completed.");

        // "replacing" requires the edited image digest, so the interrupted replacement can be
        // checked against it.
        if (checkpoint.SetupState == SetupProgress.Replacing && checkpoint.EditedBootSha256 is null)
            throw new InvalidDataException("The saved setup-image state is incomplete.");
    }

    /// <summary>
    /// Only Recovery maps to .esd, the format /Compress:recovery writes; every other value maps to .wim.
    /// </summary>
    public static string CompressedRelativePath(Compression compression) =>
        compression == Compression.Recovery ? @"sources\install.esd" : @"sources\install.wim";

    /// <summary>The checkpoint names the exact recipe digest, so a stale recipe file is harmless.</summary>
    public static void Delete(string jobDirectory)
    {
        var path = Path.Combine(jobDirectory, JobCheckpoint.FileName);
        // A missing checkpoint is not an error; the call does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Move the checkpoint out of view without destroying it.</summary>
    public static void Retire(string jobDirectory, string newLeaf)
    {
        var path = Path.Combine(jobDirectory, JobCheckpoint.FileName);
        // Overwrites any earlier file already named newLeaf.
        if (File.Exists(path)) File.Move(path, Path.Combine(jobDirectory, newLeaf), overwrite: true);
    }

    private static void RequireDigest(string value, string what)
    {
        // IsSha256 returns false for null, so a null digest fails here too.
        if (!Digest.IsSha256(value)) throw new InvalidDataException("The saved progress has an invalid " + what + " hash.");
    }

    private static void RequireInside(string root, string relative)
    {
        // IsPathRooted catches forms such as "C:\x" and "\x"; IsInside catches ".." segments that
        // climb out of root.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)
            || !PathSafety.IsInside(Path.Combine(root, relative), root))
        {
            throw new InvalidDataException("The saved media list names a path outside the job: '" + relative + "'.");
        }
    }
}
