using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tiny11Builder.Core;

namespace Tiny11Builder.App;

internal sealed record OperationOutcome(OperationKind Kind, bool Cancelled, string Title, string Message,
    NoticeLevel Level, string? WorkDirectory, string Details, bool RecoveryRequired,
    string Warning = "")
{
    public bool IsBuildRun => Kind is OperationKind.Build or OperationKind.Resume;
    /// <summary>
    /// An empty Warning gives Message alone; otherwise "Done." and "See log." give "Done. See log."
    /// </summary>
    public string FullMessage => Warning.Length == 0 ? Message : $"{Message} {Warning}";
}

/// <summary>
/// Classifies how each operation ended, in one place and with one set of words for every screen.
/// </summary>
internal static class OperationOutcomes
{
    // Win32 error 1223: the customer declined the elevation prompt.
    private const int UserDeclinedElevation = 1223;

    /// <summary>Message and class of a download problem. Inventory wraps several servicing bundles in
    /// an aggregate, so the first failure inside is the one examined.</summary>
    public static DownloadServiceException? DownloadServiceProblem(Exception error) => error switch
    {
        DownloadServiceException network => network,
        AggregateException aggregate when aggregate.InnerExceptions is { Count: > 0 }
            => DownloadServiceProblem(aggregate.InnerExceptions[0]),
        BuildFailureException failed when failed.InnerException is { } inner => DownloadServiceProblem(inner),
        _ => null
    };

    /// <summary>Whether the failure is the servicing tools being absent — a dependency to fix.</summary>
    public static bool RequiresServicingTools(Exception error) => error switch
    {
        ServicingToolsRequiredException => true,
        AggregateException aggregate when aggregate.InnerExceptions is { Count: > 0 }
            => RequiresServicingTools(aggregate.InnerExceptions[0]),
        BuildFailureException failed when failed.InnerException is not null
            => RequiresServicingTools(failed.InnerException),
        _ => false
    };

    /// <summary>
    /// Cancellation, recovery and cleanup detail are decided separately and then combined. A
    /// cancelled job that still needs Recover is reported as an error, not as information.
    /// </summary>
    public static OperationOutcome Classify(OperationKind kind, Exception error, bool canResume = false)
    {
        var failure = error as BuildFailureException;
        var stopped = IsCancellation(kind, error);
        var needsRecovery = failure is not null && NeedsRecovery(failure);

        string title, reason;
        if (stopped)
            (title, reason) = Cancelled(kind, canResume);
        else
            (title, reason) = Failed(kind, ErrorText.Reason(error), canResume);

        // This is added to both the cancelled and the failed wording, so a mounted copy left
        // behind is always mentioned whichever way the job ended.
        if (needsRecovery)
            reason += UiText.FromEnglish(" The job's mounted copy could not be discarded. Use Recover workspace and choose this job's job.json.");

        // Info is used only when the customer stopped the job and nothing was left mounted.
        // Cleanup problems are listed only when no recovery sentence was added.
        return new OperationOutcome(
            kind, stopped, title, reason,
            stopped && !needsRecovery ? NoticeLevel.Info : NoticeLevel.Error,
            failure?.WorkDirectory,
            error.ToString(),
            needsRecovery,
            failure is not null && !needsRecovery ? CleanupProblems(failure) : "");
    }

    // A cleanup re-raises its first step's own exception and records the rest in the inner aggregate;
    // when several steps failed, naming only that first one would hide how thorough the cleanup tried
    // to be. A single step reports nothing extra, and more than a sentence or two isn't useful detail.
    private static string CleanupProblems(BuildFailureException failure)
    {
        // A single inner failure, or no aggregate at all, adds nothing. Only two or more cleanup
        // failures give anything to list.
        if (failure.InnerException is not AggregateException { InnerExceptions.Count: > 1 } aggregate)
            return "";

        // The first entry is skipped, per the note above. Distinct drops steps that reported
        // identical wording, compared ordinally.
        var others = aggregate.InnerExceptions.Skip(1).Select(ErrorText.Reason).Distinct(StringComparer.Ordinal);
        // The 320 limit covers the prefix and the ellipsis.
        return ErrorText.Clip(UiText.FromEnglish("Some cleanup steps reported problems: ") + string.Join(" ", others), 320);
    }

    /// <summary>Whether an error is the customer stopping the operation rather than it failing.
    /// Cancellation can surface as a bare OperationCanceledException (a job that stopped on the
    /// token), as BuildFailureException.IsCancellation (a job that classified the stop itself),
    /// inside an AggregateException when every failure in it is a cancellation, or, for a restart
    /// as administrator, as a declined elevation prompt.</summary>
    public static bool IsCancellation(OperationKind kind, Exception error) => error switch
    {
        OperationCanceledException => true,
        BuildFailureException failed => failed.IsCancellation,
        AggregateException aggregate => aggregate.InnerExceptions.Count > 0
            && aggregate.InnerExceptions.All(inner => IsCancellation(kind, inner)),
        Win32Exception { NativeErrorCode: UserDeclinedElevation } => kind == OperationKind.Elevate,
        _ => false
    };

    /// <summary>Whether a failure left a job's work directory in place that needs Recover (including a
    /// Recover that itself stopped partway) rather than having been cleaned up. Read the failure
    /// itself, not its text.</summary>
    private static bool NeedsRecovery(BuildFailureException failure) => failure.RecoveryRequired;

    /// <summary>
    /// canResume changes only the Build and Resume wording. The other kinds have nothing saved to
    /// resume.
    /// </summary>
    private static (string Title, string Reason) Cancelled(OperationKind kind, bool canResume) => kind switch
    {
        OperationKind.Build => (UiText.FromEnglish("Build cancelled."),
            UiText.FromEnglish("Your source was not changed. Working files and logs are kept.")
            + (canResume ? UiText.FromEnglish(" Saved progress can be resumed.") : "")),
        OperationKind.Resume => (UiText.FromEnglish("Resume cancelled."),
            UiText.FromEnglish("Saved progress and logs are kept.") + (canResume ? UiText.FromEnglish(" You can resume again.") : "")),
        OperationKind.Inspect => (UiText.FromEnglish("Inspection cancelled."), UiText.FromEnglish("The image was not changed.")),
        OperationKind.Inventory => (UiText.FromEnglish("Component list cancelled."), UiText.FromEnglish("The image was not changed.")),
        OperationKind.Download => (UiText.FromEnglish("Download cancelled."),
            UiText.FromEnglish("Partial downloads are kept, so you can continue later. No source media was modified.")),
        OperationKind.Recover => (UiText.FromEnglish("Recovery cancelled."),
            UiText.FromEnglish("Run Recover workspace again to finish cleaning up this job.")),
        OperationKind.Elevate => (UiText.FromEnglish("Restart cancelled."), UiText.FromEnglish("The app is still running without administrator privileges.")),
        _ => (UiText.FromEnglish("Cancelled."), UiText.FromEnglish("Nothing was changed."))
    };

    /// <summary>
    /// The reason comes from ErrorText.Reason. The resume hint is appended only for Build and
    /// Resume.
    /// </summary>
    private static (string Title, string Reason) Failed(OperationKind kind, string reason, bool canResume) => kind switch
    {
        OperationKind.Build => (UiText.FromEnglish("Build failed."), reason + (canResume ? UiText.FromEnglish(" Saved progress can be resumed.") : "")),
        OperationKind.Resume => (UiText.FromEnglish("Resume failed."), reason + (canResume ? UiText.FromEnglish(" Saved progress is kept, so you can resume again.") : "")),
        OperationKind.Inspect => (UiText.FromEnglish("The image could not be inspected."), reason),
        OperationKind.Inventory => (UiText.FromEnglish("The component list could not be loaded."), reason),
        OperationKind.Download => (UiText.FromEnglish("The download did not complete."), reason),
        OperationKind.Recover => (UiText.FromEnglish("Recovery did not complete."), reason),
        OperationKind.Elevate => (UiText.FromEnglish("The app could not restart as administrator."), reason),
        _ => (UiText.FromEnglish("The operation did not complete."), reason)
    };
}

/// <summary>
/// Plain-language reasons for the notice line: exception text reduced to its readable sentences,
/// without type prefixes, stack frames, markers or DISM's own noise.
/// </summary>
internal static class ErrorText
{
    /// <summary>
    /// This counts characters, with the ellipsis included, as produced by Clip.
    /// </summary>
    public const int NoticeLimit = 280;

    /// <summary>The reason for a notice, with the fallback sentence in one place.</summary>
    public static string Reason(Exception error)
    {
        // Primary unwraps wrappers before summarising. A message that cleans down to nothing still
        // yields a sentence.
        var message = Summary(Primary(error).Message, NoticeLimit);
        return message.Length > 0 ? message : UiText.FromEnglish("No further details were reported.");
    }

    /// <summary>
    /// Null or whitespace input gives an empty string. Otherwise the readable lines are kept in
    /// order, joined by single spaces and clipped to the limit.
    /// </summary>
    public static string Summary(string? text, int limit = NoticeLimit)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        static string Clean(string line)
        {
            // Text after " ---> " on the same line is dropped.
            var chain = line.IndexOf(" ---> ", StringComparison.Ordinal);
            if (chain >= 0) line = line[..chain];
            // For example, "System.IO.IOException: Access denied" becomes "Access denied". The
            // banner is replaced by one space and trimmed, so a line holding only the banner is
            // then discarded.
            return Banner.Replace(TypePrefix.Replace(line, ""), " ").Trim();
        }

        var kept = new List<string>();
        foreach (var raw in BuildProgressText.ForDisplay(text)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var line = Clean(raw);
            // Lines are matched after cleaning, so a type prefix cannot hide a stack frame or
            // marker from these tests.
            if (line.Length != 0 && !line.StartsWith("--->", StringComparison.Ordinal)
                && !StackFrame.IsMatch(line) && !Marker.IsMatch(line) && !ToolNoise.IsMatch(line))
                kept.Add(line);
        }

        // Whitespace runs left over from joining or from the banner collapse to one space before
        // clipping.
        return Clip(Regex.Replace(string.Join(" ", kept), @"\s+", " ").Trim(), limit);
    }

    /// <summary>
    /// Matches lines such as "at Foo.Bar(String x)".
    /// </summary>
    private static readonly Regex StackFrame = new(@"^at\s+\S+\(.*?\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches separator lines such as "--- End of inner exception stack trace ---".
    /// </summary>
    private static readonly Regex Marker = new(@"^---.*---$", RegexOptions.CultureInvariant);
    // .NET names failures "System.Net.Http.HttpRequestException: …"; the prefix is dropped.
    private static readonly Regex TypePrefix = new(@"^(?:[A-Za-z_][\w.`+]*\.)?[A-Za-z_]\w*Exception:\s*", RegexOptions.CultureInvariant);
    // DISM prints its version banner interrupting a text line; it must not survive as a stray space.
    private static readonly Regex Banner = new(@"\s*Deployment Image Servicing and Management tool\s*", RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-line, case-insensitive match on DISM's version lines and log-file pointers.
    /// </summary>
    private static readonly Regex ToolNoise = new(
        @"^(?:(?:Image )?Version\s*:.*|For more information, refer to the log file\.?|The DISM log file can be found at.*)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The longest prefix the notice can show, ellipsis included: cut at the last space where that lies
    /// in the second half, and never leaving a dangling high surrogate at the end.
    /// </summary>
    public static string Clip(string text, int limit)
    {
        // Text within the limit is returned unchanged, with no ellipsis.
        if (text.Length <= limit) return text;

        // limit - 1 leaves room for the ellipsis, so limit must be at least 1. With limit 280, 279
        // characters are kept, then cut back to the last space if it lies beyond index 140, then
        // "…" is added, giving at most 280.
        var cut = text[..(limit - 1)];
        var space = cut.LastIndexOf(' ');
        if (space > limit / 2) cut = cut[..space];
        // This keeps half of a surrogate pair from standing just before the ellipsis.
        if (cut.Length != 0 && char.IsHighSurrogate(cut[^1])) cut = cut[..^1];

        return cut.TrimEnd() + "…";
    }

    /// <summary>The failure the customer should hear about: a build failure's own inner cause, unless
    /// that is an aggregate, and an aggregate's first failure.</summary>
    private static Exception Primary(Exception error) => error switch
    {
        BuildFailureException failed when failed.InnerException is { } inner and not AggregateException
            => Primary(inner),
        AggregateException aggregate when aggregate.InnerExceptions is { Count: > 0 }
            => Primary(aggregate.InnerExceptions[0]),
        _ => error
    };
}
