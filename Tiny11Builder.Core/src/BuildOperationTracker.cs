/*
 * Tracks a build as keyed operations (stages, single steps, batches and payload removals), each
 * with a stage, title, state and optional detail, and reports every state change as BuildProgress.
 * The stage methods keep one open "stage:" operation and the run methods keep one active item.
 * Output sends free text to whichever of these is active, so percentages land on the right row.
 * Publish is the single place where state changes: it stamps a start tick on Running and derives a
 * duration on terminal states. Snapshot, SnapshotCompleting, Timings and Restore read the history
 * out and load it back in.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Tiny11Builder.Core;

/// <summary>
/// DurationMilliseconds is null unless the operation ran and then reached a terminal state, or a
/// duration was restored.
/// </summary>
internal sealed record OperationRecord(
    string Id,
    string Stage,
    string Title,
    BuildOperationState State,
    string? Detail,
    double? DurationMilliseconds);

internal sealed record StageTiming(string Stage, BuildOperationState State, double? Milliseconds);

internal sealed class BuildOperationTracker
{
    /// <summary>
    /// PublishFailure appends the operation id to this prefix, so each failed operation gets its
    /// own key in Exception.Data.
    /// </summary>
    public const string ObserverFailureKey = "Tiny11Builder.ObserverFailure.";

    /// <summary>
    /// An output line starting with one of these prefixes drives a payload operation instead of
    /// progress; the first matching prefix wins and the rest of the line is the payload name.
    /// </summary>
    private static readonly (string MessagePrefix, BuildOperationState State)[] PayloadMessages =
    [
        ("Plan payload: ", BuildOperationState.Pending),
        ("Removing payload: ", BuildOperationState.Running),
        ("Payload removed: ", BuildOperationState.Completed)
    ];

    private IProgress<BuildProgress>? progress;
    private Action<string> log;
    private readonly Dictionary<string, Operation> operations = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Stopwatch tick of each id's latest Running; overwritten on rerun, never removed.
    /// </summary>
    private readonly Dictionary<string, long> started = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> durations = new(StringComparer.Ordinal);
    private string? stageId;
    /// <summary>
    /// Output goes to this item in preference to the open stage.
    /// </summary>
    private string? itemId;
    /// <summary>
    /// Carried forward when a line has no percentage; reset whenever a stage, item or payload
    /// starts running.
    /// </summary>
    private double? currentPercent;

    public BuildOperationTracker(IProgress<BuildProgress>? progress, Action<string> log)
    {
        this.progress = progress;
        this.log = log;
        // Payload operations seen in output before any BeginStage are filed under this stage name.
        Stage = "Prepare";
    }

    public string Stage { get; private set; }
    public IReadOnlyList<OperationRecord> Snapshot => SnapshotCompleting();
    public IReadOnlyList<StageTiming> Timings
    {
        get
        {
            lock (gate)
            {
                return operations.Where(pair => pair.Key.StartsWith("stage:", StringComparison.Ordinal))
                    .Select(pair => new StageTiming(pair.Value.Stage, pair.Value.State,
                        durations.TryGetValue(pair.Key, out var value) ? value : null))
                    .ToArray();
            }
        }
    }
    /// <summary>
    /// Copies every operation under the lock without changing stored state. Listed ids get a live
    /// duration, e.g. with a Frequency of 10,000,000 and 25,000,000 ticks since Running, 2500 ms.
    /// </summary>
    public IReadOnlyList<OperationRecord> SnapshotCompleting(params string[] completingIds)
    {
        lock (gate)
        {
            var now = clock.ElapsedTicks;
            return operations.Select(pair =>
            {
                // Listed ids that are not Running are reported as stored, so a Failed or Skipped
                // operation never appears Completed.
                var completing = completingIds.Contains(pair.Key, StringComparer.Ordinal) &&
                    pair.Value.State == BuildOperationState.Running;
                var duration = durations.TryGetValue(pair.Key, out var value) ? (double?)value : null;
                // An operation that is still marked running is rendered as completed, with its
                // clock closed at the rendered tick.
                if (completing && started.TryGetValue(pair.Key, out var begun))
                {
                    duration = (now - begun) * 1000.0 /
                        Stopwatch.Frequency;
                }
                return new OperationRecord(
                    pair.Key,
                    pair.Value.Stage,
                    pair.Value.Title,
                    completing ? BuildOperationState.Completed : pair.Value.State,
                    pair.Value.Detail,
                    duration);
            }).ToArray();
        }
    }
    /// <summary>
    /// Overwrites same-id entries and keeps stored durations, but restores no start ticks and sends
    /// no progress reports.
    /// </summary>
    public void Restore(IEnumerable<OperationRecord> history)
    {
        lock (gate)
        {
            foreach (var record in history)
            {
                operations[record.Id] = new Operation(record.Stage, record.Title, record.State, record.Detail);
                if (record.DurationMilliseconds is { } milliseconds)
                {
                    durations[record.Id] = milliseconds;
                }
            }
        }
    }
    public void Plan(string id, string stage, string title)
    {
        lock (gate)
        {
            // Add throws on a duplicate id, which is why every caller checks ContainsKey first.
            operations.Add(id, new Operation(stage, title));
            Publish(id, BuildOperationState.Pending, null);
        }
    }

    public void BeginStage(string stage, string title)
    {
        // Closing the previous stage first keeps at most one stage open.
        EndStage();
        Stage = stage;
        stageId = "stage:" + stage;
        currentPercent = null;
        // Re-entering a stage name reuses its row, which Plan would otherwise reject.
        if (!operations.ContainsKey(stageId))
        {
            Plan(stageId, stage, title);
        }
        Publish(stageId, BuildOperationState.Running);
        log(title);
    }

    public void EndStage()
    {
        var id = stageId;
        stageId = null;
        if (id is not null)
        {
            CompleteStage(id);
        }
    }

    /// <summary>
    /// Leaves stageId set, so later output still reaches this stage and the eventual EndStage sees
    /// Skipped and keeps it. Throws when no stage is open.
    /// </summary>
    public void SkipStage(string reason)
    {
        var id = stageId ?? throw new InvalidOperationException("There is no open stage to skip.");
        var title = operations[id].Title;
        itemId = null;
        Publish(id, BuildOperationState.Skipped, reason);
        log(title + ": " + reason);
    }

    /// <summary>
    /// Completed detail is computed only after success; any exception is recorded as Failed, or
    /// Cancelled for OperationCanceledException, then rethrown unchanged.
    /// </summary>
    public async Task RunAsync(string id, string stage, string title, Func<Task> action, Func<string?>? completedDetail = null)
    {
        if (!operations.ContainsKey(id))
        {
            Plan(id, stage, title);
        }
        itemId = id;
        currentPercent = null;
        Publish(id, BuildOperationState.Running);
        log(title);
        try
        {
            await action().ConfigureAwait(false);
            Publish(id, BuildOperationState.Completed, completedDetail?.Invoke());
            log("Completed: " + title);
        }
        catch (Exception error)
        {
            PublishFailure(id, error, error.ToString());
            throw;
        }
        finally
        {
            // Clearing on both paths makes later output fall back to the open stage.
            itemId = null;
        }
    }

    public void Skip(string id, string stage, string title, string reason)
    {
        if (!operations.ContainsKey(id))
        {
            Plan(id, stage, title);
        }
        Publish(id, BuildOperationState.Skipped, reason);
        log(title + ": " + reason);
    }

    /// <summary>
    /// All items go Running before the single action and all share its outcome, so every item's
    /// duration equals the batch's. An empty list returns without calling the action.
    /// </summary>
    public async Task RunBatchAsync(
        IReadOnlyList<(string Id, string Title)> items,
        string stage,
        Func<Task> action,
        string noun = "optional features",
        Func<string, string?>? detailFor = null)
    {
        if (items.Count == 0)
        {
            return;
        }
        foreach (var (id, title) in items)
        {
            if (!operations.ContainsKey(id))
            {
                Plan(id, stage, title);
            }
            Publish(id, BuildOperationState.Running);
        }
        // While the batch runs, output goes to the open stage rather than to any item.
        itemId = null;
        currentPercent = null;
        try
        {
            await action().ConfigureAwait(false);
            foreach (var (id, _) in items)
            {
                var perItem = detailFor?.Invoke(id);
                Publish(id, BuildOperationState.Completed,
                    $"{(perItem is null ? "" : perItem + " ")}Batch of {items.Count} {noun}; its duration is shared by the whole batch, not per item.");
            }
            log($"Completed batch: {items.Count} {noun}");
        }
        catch (Exception error)
        {
            foreach (var (id, _) in items)
            {
                // Each item gets the same text with the noun capitalized, e.g. "Optional features
                // batch failed."
                PublishFailure(id, error,
                    $"{char.ToUpperInvariant(noun[0])}{noun[1..]} batch failed. No individual success is assumed. {error}");
            }
            throw;
        }
    }

    /// <summary>
    /// Publishes a terminal state without changing the original failure.  The operation itself is
    /// already represented by <paramref name="error"/>; if a consumer fails too, retain that signal
    /// as a structured diagnostic rather than silently losing it or replacing the build's fault.
    /// </summary>
    private void PublishFailure(string id, Exception error, string detail)
    {
        try
        {
            Publish(id,
                error is OperationCanceledException ? BuildOperationState.Cancelled : BuildOperationState.Failed,
                detail);
        }
        catch (Exception observerError)
        {
            error.Data[ObserverFailureKey + id] = observerError;
        }
    }

    public void Output(string text)
    {
        lock (gate)
        {
            OutputCore(text);
        }
    }

    private void OutputCore(string text)
    {
        log(text);
        // "Plan payload: X" only creates "payload:X" as Pending, "Removing payload: X" runs it and
        // makes it the active item, and "Payload removed: X" completes it and clears the active
        // item.
        foreach (var (prefix, state) in PayloadMessages)
        {
            if (text.StartsWith(prefix, StringComparison.Ordinal))
            {
                var payload = text[prefix.Length..];
                var id = "payload:" + payload;
                if (!operations.ContainsKey(id))
                {
                    Plan(id, Stage, "Remove payload: " + payload);
                }
                if (state != BuildOperationState.Pending)
                {
                    Publish(id, state);
                }
                if (state == BuildOperationState.Running)
                {
                    currentPercent = null;
                }
                itemId = state == BuildOperationState.Running ? id : null;
                return;
            }
        }

        // Blank lines, and lines with neither an item nor a stage open, are only logged.
        var active = itemId ?? stageId;
        if (active is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var operation = operations[active];
        var copied = Regex.Match(text, "Copied setup file (\\d+) of (\\d+)");
        // "Copied setup file 3 of 12" gives 3 * 100 / 12 = 25; a zero total or a count that fails
        // to parse falls through.
        double? fileProgress = copied.Success && int.TryParse(copied.Groups[1].Value, out var value) &&
            int.TryParse(copied.Groups[2].Value, out var total) && total > 0
                ? value * 100.0 / total
                : null;
        // Order is copied-file ratio, then any percentage found in the text, then the previous
        // value, so lines without a number keep the bar steady.
        currentPercent = fileProgress ?? BuildProgressText.Percent(text) ?? currentPercent;
        progress?.Report(new BuildProgress(
            operation.Stage,
            operation.Title,
            currentPercent,
            active,
            Detail: BuildProgressText.IsConsoleProgress(text) ? null : text));
    }

    public void Finish() => EndStage();

    /// <summary>
    /// A Skipped stage keeps that state and logs no completion.
    /// </summary>
    private void CompleteStage(string id)
    {
        var operation = operations[id];
        if (operation.State == BuildOperationState.Skipped)
        {
            return;
        }
        Publish(id, BuildOperationState.Completed);
        log("Completed stage: " + operation.Title);
    }

    /// <summary>
    /// Clears both ids before publishing. Observer exceptions from the item and stage publishes are
    /// collected, and both publishes are attempted before they are thrown together.
    /// </summary>
    public void Fail(Exception error, bool cancelled)
    {
        var active = itemId;
        var openStage = stageId;
        itemId = null;
        stageId = null;
        var state = cancelled ? BuildOperationState.Cancelled : BuildOperationState.Failed;
        List<Exception>? observerErrors = null;
        foreach (var id in new[] { active, openStage })
        {
            if (id is not null)
            {
                try { Publish(id, state, error.ToString()); }
                catch (Exception observerError) { (observerErrors ??= []).Add(observerError); }
            }
        }
        if (observerErrors is not null)
        {
            throw new AggregateException("The progress observer failed while recording the failure.", observerErrors);
        }
    }

    /// <summary>
    /// The id must already be planned, or the lookup throws KeyNotFoundException.
    /// </summary>
    private void Publish(string id, BuildOperationState state, string? detail = null)
    {
        lock (gate)
        {
            var operation = operations[id];
            if (state == BuildOperationState.Running)
            {
                started[id] = clock.ElapsedTicks;
            }
            else if (state is BuildOperationState.Completed or BuildOperationState.Failed or BuildOperationState.Cancelled or BuildOperationState.Skipped &&
                started.TryGetValue(id, out var begun))
            {
                // An operation that never ran, such as one skipped straight from Pending, gets no
                // duration.
                durations[id] = (clock.ElapsedTicks - begun) * 1000.0 /
                    Stopwatch.Frequency;
            }
            // Detail is replaced on every publish, so a Running publish with no detail clears the
            // previous one.
            operations[id] = operation with { State = state, Detail = detail };
            progress?.Report(new BuildProgress(operation.Stage, operation.Title, null, id, state, detail));
        }
    }

    private sealed record Operation(string Stage, string Title, BuildOperationState State = BuildOperationState.Pending, string? Detail = null);
}
