/*
 * Manages one build job folder, tiny11-<guid> under the workspace, which holds job.lock, build.log
 * and a job.json marker of JobState. Create makes a new folder and writes the first marker; Open
 * takes an existing folder, reads its marker back and appends to its log. The open job.lock stream
 * is the lock, so a second Create or Open of the same folder fails while it is held. Log and Flush
 * serialise through one gate object, State rewrites the marker, and Dispose closes the log and
 * then the lock. BuildProgressText separately turns DISM text and stage names into percentages,
 * phases and progress ranges.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

public sealed record JobState(string Id, string Purpose, string Status, string Stage, DateTimeOffset StartedUtc);

internal sealed class BuildJob : IDisposable
{
    public string Directory { get; }
    private readonly object gate = new();
    private readonly StreamWriter log;
    private readonly FileStream jobLock;
    private JobState state;

    private BuildJob(string directory, FileStream jobLock, StreamWriter log, JobState state)
    {
        Directory = directory;
        this.jobLock = jobLock;
        this.log = log;
        this.state = state;
    }

    public static BuildJob Create(string workspace, string purpose, bool bufferedLog = false)
    {
        var id = Guid.NewGuid().ToString("N");
        var directory = Path.Combine(PathSafety.Full(workspace), "tiny11-" + id);
        System.IO.Directory.CreateDirectory(directory);
        // CreateNew fails if a job.lock already exists, and FileShare.None keeps other opens out
        // while this stream lives.
        var jobLock = new FileStream(Path.Combine(directory, "job.lock"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        StreamWriter? log = null;
        try
        {
            // With bufferedLog, AutoFlush is off, so lines stay in the writer until Flush or
            // Dispose.
            log = new StreamWriter(Path.Combine(directory, "build.log"), false) { AutoFlush = !bufferedLog };
            var job = new BuildJob(directory, jobLock, log, new JobState(id, purpose, "running", "Prepare", DateTimeOffset.UtcNow));
            // Writing the marker here means job.json exists before Create returns.
            job.State("running");
            return job;
        }
        catch
        {
            // Only the streams are released here; the folder and its job.lock file stay on disk.
            log?.Dispose();
            jobLock.Dispose();
            throw;
        }
    }

    public static BuildJob Open(string directory, bool bufferedLog)
    {
        FileStream jobLock;
        try
        {
            // FileMode.Open needs an existing job.lock. The file-not-found catch must come before
            // the IOException catch because those exception types derive from IOException; a
            // sharing failure lands in the second catch.
            jobLock = new FileStream(Path.Combine(directory, "job.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new InvalidDataException("This folder is not a complete tiny11 job (job.lock is missing).", error);
        }
        catch (IOException error)
        {
            throw new InvalidDataException("This job is in use by a running build or another copy of the app, so it cannot be resumed right now.", error);
        }

        StreamWriter? log = null;
        try
        {
            // A marker that deserialises to null throws InvalidDataException, which reaches the
            // bare catch rather than the JsonException one.
            var loaded = JsonSerializer.Deserialize<JobState>(File.ReadAllText(Path.Combine(directory, "job.json")), JsonDefaults.Options)
                ?? throw new InvalidDataException("Invalid job marker.");
            // Appending keeps the log lines of earlier runs of this job.
            log = new StreamWriter(Path.Combine(directory, "build.log"), append: true) { AutoFlush = !bufferedLog };
            return new BuildJob(directory, jobLock, log, loaded);
        }
        catch (JsonException error)
        {
            log?.Dispose();
            jobLock.Dispose();
            throw new InvalidDataException("The job marker (job.json) is damaged.", error);
        }
        catch
        {
            log?.Dispose();
            jobLock.Dispose();
            throw;
        }
    }

    public JobState Current => state;

    public void Log(string message)
    {
        // The gate keeps concurrent callers from interleaving writes inside the StreamWriter.
        lock (gate) log.WriteLine($"[{DateTimeOffset.UtcNow:O}] {message}");
    }

    // Interactive jobs flush each line; bounded unattended runs batch the volume of log I/O.
    public void Flush() { lock (gate) log.Flush(); }

    public void State(string status, string? stage = null)
    {
        // A null stage keeps the current one, so State("failed") after Mount records failed at
        // Mount.
        state = state with { Status = status, Stage = stage ?? state.Stage };
        var path = Path.Combine(Directory, "job.json");
        File.WriteAllText(path + ".new", JsonSerializer.Serialize(state, JsonDefaults.Options));
        // The marker is written to a temporary file first and then moved over the previous one.
        File.Move(path + ".new", path, overwrite: true);
    }

    /// <summary>
    /// The log is closed before the lock is released.
    /// </summary>
    public void Dispose() { log.Dispose(); jobLock.Dispose(); }
}

/// <summary>Pure display arithmetic for DISM's combined progress.</summary>
public static class BuildProgressText
{
    /// <summary>
    /// The resume check shares phase 3 and the 72–77 range with Commit.
    /// </summary>
    public const string ResumeCheckStage = "Check saved progress";

    public static double? Percent(string text)
    {
        // Takes the first number followed by %, so "[== 42.5% ]" yields 42.5. Parsing uses the
        // invariant culture, results are clamped to 0–100, and text without a match gives null.
        var match = Regex.Match(text, @"(\d+(?:\.\d+)?)%");
        return match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, 0, 100)
            : null;
    }

    /// <summary>Recognises a line that holds only DISM's bracketed console progress bar.</summary>
    public static bool IsConsoleProgress(string text) =>
        Regex.IsMatch(text.Trim(), @"^\[[\s=]*\d+(?:\.\d+)?%[\s=]*\]$");

    /// <summary>
    /// Accepts any of the three newline forms, drops lines that are only a progress bar and rejoins
    /// the rest with Environment.NewLine.
    /// </summary>
    public static string ForDisplay(string text) =>
        string.Join(Environment.NewLine, text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None)
            .Where(line => !IsConsoleProgress(line)));

    /// <summary>
    /// Stage names must match exactly; any other name gives -1.
    /// </summary>
    public static int Phase(string stage) => stage switch
    {
        "Prepare" or "Copy media" => 0,
        "Export edition" or "Mount" => 1,
        "Redundant data" or "Inventory" or "Integrate updates" or "Optional features" or "Component cleanup" or "Advanced payloads"
            or "Custom servicing" or "Windows settings" or "Remove apps" or ".NET 3.5" or "Core pruning" => 2,
        "Setup image" or "Commit" or ResumeCheckStage => 3,
        "Compress" => 4,
        "Create ISO" => 5,
        "Verify output" => 6,
        _ => -1
    };

    /// <summary>
    /// Gives a stage's start and end percentage on the overall bar; unknown stages get (0, 0).
    /// </summary>
    public static (double Start, double End) Range(string stage) => stage switch
    {
        "Prepare" or "Copy media" => (0, 8),
        "Export edition" => (8, 15),
        "Mount" => (15, 25),
        "Inventory" => (25, 28),
        "Custom servicing" => (28, 32),
        "Remove apps" => (32, 44),
        "Optional features" => (44, 53),
        "Integrate updates" => (25, 28),
        ".NET 3.5" => (61, 63),
        "Windows settings" => (63, 65),
        "Component cleanup" => (53, 61),
        "Advanced payloads" => (65, 68),
        "Core pruning" => (68, 72),
        "Redundant data" => (71, 72),
        "Commit" or ResumeCheckStage => (72, 77),
        "Setup image" => (77, 80),
        "Compress" => (80, 93),
        "Create ISO" => (93, 98),
        "Verify output" => (98, 100),
        _ => (0, 0)
    };
}
