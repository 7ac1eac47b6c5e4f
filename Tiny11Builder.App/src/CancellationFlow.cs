/*
 * Drives the cancel prompt for a running operation through the Confirming, Cancelling, Ended and
 * Closed stages, and builds the CancelView that matches the current stage. TryBegin opens the
 * prompt on the run, and the constructor concludes at once if the run has already settled. Confirm
 * asks the run to cancel. Observe then feeds in progress reports, tracking the current operation's
 * message and percent plus the cleanup phase, and RunSettled concludes with the run's end. Changed
 * fires on every stage change, but while cancelling it fires only when the combined status, detail
 * and warning text differs from what was last shown. Close hands the prompt back to the run.
 */
using Tiny11Builder.Core;

namespace Tiny11Builder.App;

/// <summary>
/// Holds everything the prompt shows for one stage. ConfirmText and CloseText are null when that
/// stage offers no such button.
/// </summary>
internal sealed record CancelView(
    CancelStage Stage,
    CancelTone Tone,
    string Title,
    string Body,
    string Status,
    string Detail,
    string Footnote,
    string Warning,
    bool ShowProgress,
    bool Indeterminate,
    double Percent,
    string? ConfirmText,
    string? CloseText,
    bool CanClose,
    CancelLink Link,
    string LinkText);

/// <summary>
/// Instances come only from TryBegin, so the run has already accepted the prompt before any state
/// here exists.
/// </summary>
internal sealed class CancellationFlow
{
    private readonly OperationRun run;
    private readonly CancelCopy copy;

    /// <summary>
    /// Holds the cleanup phase reached while cancelling. ObserveCleanup only lets it move to a
    /// later enum value.
    /// </summary>
    private CancelPhase phase;
    /// <summary>
    /// Stays null until Conclude runs. While it is null, the Closed stage falls back to the Asking
    /// view.
    /// </summary>
    private OperationEnd? end;
    /// <summary>
    /// Chooses between "finished before it could be cancelled" and "cancellation arrived too late"
    /// wording for runs that succeeded.
    /// </summary>
    private bool endedBeforeConfirm;
    /// <summary>
    /// Set to null by each Running report. percentFinished latches once percent reaches 100, and
    /// later percent reports are then ignored until the next Running report resets it.
    /// </summary>
    private double? percent;
    private bool percentFinished;
    /// <summary>
    /// current is the message of the operation in progress. shown is the last display text that
    /// raised Changed.
    /// </summary>
    private string current = "";
    private string shown = "";

    private CancellationFlow(OperationRun run)
    {
        this.run = run;
        copy = CancelPrompts.For(run.Kind);
        // A run that settled before the prompt opened goes straight to Ended with the
        // already-finished wording.
        if (run.IsSettled)
        {
            Conclude(beforeConfirm: true);
        }
    }

    /// <summary>
    /// Returns null when the run refuses to open a prompt, for example because one is already open
    /// or it cannot be cancelled.
    /// </summary>
    public static CancellationFlow? TryBegin(OperationRun run)
        => run.TryOpenPrompt() ? new CancellationFlow(run) : null;

    public event Action? Changed;

    public CancelStage Stage { get; private set; } = CancelStage.Confirming;

    public OperationRun Run => run;

    /// <summary>
    /// Only Cancelling blocks closing, so the prompt cannot be dismissed while cleanup is running.
    /// </summary>
    public bool CanClose => Stage != CancelStage.Cancelling;

    /// <summary>
    /// Returns true only when this call made the request. An earlier request still moves to
    /// Cancelling but returns false.
    /// </summary>
    public bool Confirm()
    {
        if (Stage != CancelStage.Confirming)
        {
            return false;
        }

        switch (run.RequestCancel())
        {
            case CancelRequest.Requested:
                Stage = CancelStage.Cancelling;
                // Recording the display before raising means later reports raise Changed only if
                // the text actually differs from what is now on screen.
                shown = Display();
                Changed?.Invoke();
                return true;
            case CancelRequest.AlreadyRequested:
                Stage = CancelStage.Cancelling;
                shown = Display();
                Changed?.Invoke();
                return false;
            default:
                // Any other request result ends the flow and is worded as ended before
                // confirmation.
                Conclude(beforeConfirm: true);
                return false;
        }
    }

    /// <summary>
    /// Unlike Close, does nothing once cancelling or ended.
    /// </summary>
    public void Decline()
    {
        if (Stage == CancelStage.Confirming)
        {
            Close();
        }
    }

    /// <summary>
    /// Repeated calls return early, so run.ClosePrompt is called only once.
    /// </summary>
    public void Close()
    {
        if (Stage == CancelStage.Closed)
        {
            return;
        }

        Stage = CancelStage.Closed;
        run.ClosePrompt();
    }

    public void RunSettled()
    {
        if (Stage is CancelStage.Ended or CancelStage.Closed)
        {
            return;
        }

        // A run that settles while the user is still confirming gets the "finished before it could
        // be cancelled" wording.
        Conclude(beforeConfirm: Stage == CancelStage.Confirming);
    }

    public void Observe(BuildProgress progress)
    {
        if (Stage is CancelStage.Ended or CancelStage.Closed)
        {
            return;
        }

        // Cleanup reports are routed before the OperationId and phase checks, so those checks
        // never filter them.
        if (progress.Stage == "Cancel cleanup")
        {
            ObserveCleanup(progress);
            return;
        }

        // Operation progress is tracked only while waiting. Once a cleanup phase starts, the
        // detail text is frozen.
        if (progress.OperationId is null || phase != CancelPhase.Waiting)
        {
            return;
        }

        // A Running report starts a new operation, so its message replaces current and the old
        // percent is cleared.
        if (progress.State == BuildOperationState.Running)
        {
            current = progress.Message;
            percent = null;
            percentFinished = false;
        }
        else if (progress.State is null && progress.Percent is { } value && double.IsFinite(value) && !percentFinished)
        {
            // Without a prior Running report, the message is taken from the percent report itself.
            if (current.Length == 0)
            {
                current = progress.Message;
            }

            // A report is used only when it has no state, a finite percent and arrives before the
            // latch. For example, 104.5 clamps to 100 and sets the latch, so the status switches
            // to "Finishing the current operation" and the detail drops its number.
            percent = Math.Clamp(value, 0, 100);
            percentFinished = percent >= 100;
        }
        else
        {
            return;
        }

        // While confirming, updates are stored silently so they are ready when Cancelling begins.
        if (Stage == CancelStage.Cancelling)
        {
            RaiseIfDisplayChanged();
        }
    }

    /// <summary>
    /// The Closed stage shows the Ended view if the run concluded, otherwise the question.
    /// </summary>
    public CancelView View => Stage switch
    {
        CancelStage.Confirming => Asking(),
        CancelStage.Cancelling => Stopping(),
        _ => end is null ? Asking() : Ended(end)
    };

    private void ObserveCleanup(BuildProgress progress)
    {
        // Cleanup phases count only while cancelling, only for kinds whose copy says they clean
        // up, and only from Running reports.
        if (Stage != CancelStage.Cancelling || !copy.CleansUp || progress.State != BuildOperationState.Running)
        {
            return;
        }

        // Unknown ids map to the current phase, which the next check then rejects.
        CancelPhase next = progress.OperationId switch
        {
            "cancel:mount" => CancelPhase.DiscardingMount,
            "cancel:logs" => CancelPhase.SavingLogs,
            _ => phase
        };
        // Comparing enum values means a phase at or before the current one is never shown again.
        if (next <= phase)
        {
            return;
        }

        phase = next;
        RaiseIfDisplayChanged();
    }

    private void RaiseIfDisplayChanged()
    {
        // Repeated reports that render alike raise nothing. For example, 42.3 followed by 42.8
        // both floor to 42.
        string display = Display();
        if (display == shown)
        {
            return;
        }

        shown = display;
        Changed?.Invoke();
    }

    private string Display() => StatusText() + "\n" + DetailText() + "\n" + run.Warning;

    private void Conclude(bool beforeConfirm)
    {
        // A run with no End gets an Unknown end for its kind, so the Ended view always has
        // something to show.
        end = run.End ?? OperationEnd.Unknown(run.Kind);
        endedBeforeConfirm = beforeConfirm;
        Stage = CancelStage.Ended;
        Changed?.Invoke();
    }

    private CancelView Asking()
        => new(
            CancelStage.Confirming,
            CancelTone.Neutral,
            copy.Question,
            copy.Explanation,
            "",
            "",
            "",
            "",
            ShowProgress: false,
            Indeterminate: false,
            Percent: 0,
            copy.Confirm,
            copy.Keep,
            CanClose: true,
            Link: CancelLink.None,
            LinkText: "");

    /// <summary>
    /// Shows an indeterminate bar and no buttons. The footnote warns about a longer wait when the
    /// kind cleans up.
    /// </summary>
    private CancelView Stopping()
        => new(
            CancelStage.Cancelling,
            CancelTone.Neutral,
            copy.Stopping,
            "",
            StatusText(),
            DetailText(),
            copy.CleansUp ? UiText.FromEnglish("The image tool is never force-stopped, so this can take a few minutes. Do not close the app.") : UiText.FromEnglish("Do not close the app until this finishes."),
            run.Warning,
            ShowProgress: true,
            Indeterminate: true,
            Percent: 0,
            null,
            null,
            CanClose: false,
            Link: CancelLink.None,
            LinkText: "");

    /// <summary>
    /// Cleanup phases take precedence over both the finishing text and the waiting text.
    /// </summary>
    private string StatusText() => phase switch
    {
        CancelPhase.DiscardingMount => UiText.FromEnglish("Discarding the working mount"),
        CancelPhase.SavingLogs => UiText.FromEnglish("Saving logs"),
        _ when percentFinished => UiText.FromEnglish("Finishing the current operation"),
        _ => copy.Waiting
    };

    /// <summary>
    /// Detail appears only while waiting and once a message is known. The percent is floored, so
    /// 57.9 shows as 57.
    /// </summary>
    private string DetailText()
        => phase == CancelPhase.Waiting && current.Length > 0
            ? percent is double value && !percentFinished
                ? UiText.Format("Cancel.CurrentOperationProgress", UiText.FromEnglish(current), Math.Floor(value))
                : UiText.Format("Cancel.CurrentOperation", UiText.FromEnglish(current))
            : "";

    private CancelView Ended(OperationEnd end)
    {
        // NeedsAttention gives Error. Otherwise a non-empty warning gives Warning, and anything
        // else gives Done.
        CancelTone tone = end.NeedsAttention ? CancelTone.Error : end.Warning.Length > 0 ? CancelTone.Warning : CancelTone.Done;
        // Strips trailing ASCII and ideographic full stops so the recovery suffix reads as one
        // sentence.
        string subject = end.Title.TrimEnd('.', '。');
        string title;
        string body;
        string status;

        // A run that needs recovery is reported this way whatever its result, with the wording
        // changing only for Interrupted.
        if (end.RecoveryRequired)
        {
            title = subject + (end.Result == RunResult.Interrupted ? UiText.FromEnglish(", but recovery is needed") : UiText.FromEnglish(", and recovery is needed"));
            body = end.Message;
            status = "";
        }
        else if (end.Result == RunResult.Succeeded)
        {
            // A success is reported as nothing cancelled. The wording depends on whether the run
            // ended before or after confirmation.
            title = endedBeforeConfirm ? UiText.Format("Cancel.AlreadyFinished", copy.Noun) : UiText.Get("Cancel.FinishedBeforeCancel");
            body = copy.Finished + (endedBeforeConfirm
                ? UiText.FromEnglish(" It finished before it could be cancelled, so nothing was cancelled.")
                : UiText.FromEnglish(" The cancellation arrived too late to stop it, so nothing was cancelled."));
            status = UiText.FromEnglish("Finished.");
        }
        else
        {
            title = subject;
            body = end.Message;
            // Only interrupted runs get a status line. Every other failure leaves it empty.
            status = end.Result == RunResult.Interrupted
                ? copy.CleansUp ? UiText.FromEnglish("Cleanup finished.") : UiText.FromEnglish("Stopped.")
                : "";
        }

        // OpenLogs wins for any non-Done tone that has a work directory. CopyDetails is used only
        // for errors that have details.
        CancelLink link = tone != CancelTone.Done && end.WorkDirectory is not null
            ? CancelLink.OpenLogs
            : tone == CancelTone.Error && end.Details.Length > 0
                ? CancelLink.CopyDetails
                : CancelLink.None;
        // Error views hide both the status and the full progress bar.
        bool showFooter = tone != CancelTone.Error;

        return new CancelView(
            CancelStage.Ended,
            tone,
            title,
            body,
            showFooter ? status : "",
            "",
            tone != CancelTone.Done && end.WorkDirectory is { } directory ? UiText.FromEnglish("Job folder and logs: ") + directory : "",
            end.Warning,
            ShowProgress: showFooter,
            Indeterminate: false,
            Percent: showFooter ? 100 : 0,
            null,
            tone == CancelTone.Error ? UiText.FromEnglish("Close") : UiText.FromEnglish("Done"),
            CanClose: true,
            Link: link,
            LinkText: link switch
            {
                CancelLink.CopyDetails => UiText.FromEnglish("Copy details"),
                CancelLink.OpenLogs => UiText.FromEnglish("Open logs"),
                _ => ""
            });
    }
}
