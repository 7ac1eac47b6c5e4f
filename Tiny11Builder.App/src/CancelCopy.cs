/*
 * Supplies the wording a safe-cancel prompt needs for each kind of background operation.
 * CancelCopy carries ten values: nine strings for the noun, the question, the explanation, the
 * confirm and keep buttons, the hint, the stopping and waiting lines and the finished message,
 * plus a CleansUp flag. CancelPrompts.For picks one of these records by OperationKind, and each
 * English text goes through UiText.FromEnglish. ButtonLabel is the one text fetched by key through
 * UiText.Get. CleansUp is true only for Build, Resume and Inventory, the three kinds whose
 * explanations speak of unmounting or discarding a mount.
 */
namespace Tiny11Builder.App;

/// <summary>The wording shown when one operation is cancelled.</summary>
internal sealed record CancelCopy(
    string Noun,
    string Question,
    string Explanation,
    string Confirm,
    string Keep,
    string Hint,
    string Stopping,
    string Waiting,
    string Finished,
    bool CleansUp);

/// <summary>The page wording and reason text for each cancellable operation.</summary>
internal static class CancelPrompts
{
    /// <summary>The label the safe-cancel buttons carry.</summary>
    public static string ButtonLabel => UiText.Get("Common.CancelSafely");

    /// <summary>
    /// Builds a new CancelCopy on every call from a switch over the kind. The arguments are
    /// positional and follow the record's parameter order, so adding or reordering a record
    /// parameter shifts the meaning of every case here. Any kind not listed, including a value
    /// outside the enum, falls to the generic "operation" wording with CleansUp false. For Build
    /// and Resume the explanation joins two separately translated sentences with +, and the first
    /// ends in a space so the joined text reads as one paragraph. For example,
    /// For(OperationKind.Download) gives Noun "download", Confirm "Cancel download", Keep "Keep
    /// downloading" and CleansUp false.
    /// </summary>
    public static CancelCopy For(OperationKind kind) => kind switch
    {
        OperationKind.Build => new(
            UiText.FromEnglish("build"),
            UiText.FromEnglish("Cancel this build?"),
            UiText.FromEnglish("The build stops at the next safe point. That can take a few minutes, because the image operation that is running is allowed to finish first. ")
                + UiText.FromEnglish("Your source is never changed. The mounted copy is safely unmounted; working files, saved progress and logs are kept."),
            UiText.FromEnglish("Cancel build"),
            UiText.FromEnglish("Keep building"),
            UiText.FromEnglish("Stops the build at the next safe point. Your source is never changed."),
            UiText.FromEnglish("Cancelling the build"),
            UiText.FromEnglish("Waiting for the current operation to finish"),
            UiText.FromEnglish("The ISO and build report were saved."),
            CleansUp: true),
        OperationKind.Resume => new(
            UiText.FromEnglish("resume"),
            UiText.FromEnglish("Cancel this resume?"),
            UiText.FromEnglish("The resume stops at the next safe point. That can take a few minutes, because the image operation that is running is allowed to finish first. ")
                + UiText.FromEnglish("The mounted copy is safely unmounted; working files, saved progress and logs are kept, so you can resume again."),
            UiText.FromEnglish("Cancel resume"),
            UiText.FromEnglish("Keep resuming"),
            UiText.FromEnglish("Stops the resume at the next safe point. Saved progress is kept."),
            UiText.FromEnglish("Cancelling the resume"),
            UiText.FromEnglish("Waiting for the current operation to finish"),
            UiText.FromEnglish("The ISO and build report were saved."),
            CleansUp: true),
        OperationKind.Download => new(
            UiText.FromEnglish("download"),
            UiText.FromEnglish("Cancel this download?"),
            UiText.FromEnglish("The download stops. The partial file is kept, so you can continue it later. No source media is modified."),
            UiText.FromEnglish("Cancel download"),
            UiText.FromEnglish("Keep downloading"),
            UiText.FromEnglish("Stops the download. The partial file is kept."),
            UiText.FromEnglish("Cancelling the download"),
            UiText.FromEnglish("Stopping the download"),
            UiText.FromEnglish("The download finished."),
            false),
        OperationKind.Inspect => new(
            UiText.FromEnglish("inspection"),
            UiText.FromEnglish("Cancel inspecting this image?"),
            UiText.FromEnglish("Inspection stops after the current step. The image is not changed."),
            UiText.FromEnglish("Cancel inspection"),
            UiText.FromEnglish("Continue"),
            UiText.FromEnglish("Stops inspecting the image. Nothing is changed."),
            UiText.FromEnglish("Cancelling the inspection"),
            UiText.FromEnglish("Waiting for the current step to finish"),
            UiText.FromEnglish("The image was inspected."),
            false),
        OperationKind.Inventory => new(
            UiText.FromEnglish("component list"),
            UiText.FromEnglish("Cancel listing components?"),
            UiText.FromEnglish("Listing stops at the next safe point. The read-only mount of the image is discarded and the image is not changed."),
            UiText.FromEnglish("Cancel listing"),
            UiText.FromEnglish("Continue"),
            UiText.FromEnglish("Stops listing components. The image is not changed."),
            UiText.FromEnglish("Cancelling the component list"),
            UiText.FromEnglish("Waiting for the current operation to finish"),
            UiText.FromEnglish("The component list was loaded."),
            CleansUp: true),
        OperationKind.Recover => new(
            UiText.FromEnglish("recovery"),
            UiText.FromEnglish("Cancel this recovery?"),
            UiText.FromEnglish("Recovery stops at the next safe point. Run Recover workspace again to finish cleaning up this job."),
            UiText.FromEnglish("Cancel recovery"),
            UiText.FromEnglish("Keep recovering"),
            UiText.FromEnglish("Stops the recovery at the next safe point."),
            UiText.FromEnglish("Cancelling the recovery"),
            UiText.FromEnglish("Waiting for the current operation to finish"),
            UiText.FromEnglish("The workspace was recovered."),
            false),
        OperationKind.Elevate => new(
            UiText.FromEnglish("restart"),
            UiText.FromEnglish("Cancel the restart?"),
            UiText.FromEnglish("The app keeps running without administrator privileges."),
            UiText.FromEnglish("Cancel restart"),
            UiText.FromEnglish("Continue"),
            UiText.FromEnglish("Stops restarting the app as administrator."),
            UiText.FromEnglish("Cancelling the restart"),
            UiText.FromEnglish("Waiting for the current step to finish"),
            UiText.FromEnglish("The app was restarted."),
            false),
        OperationKind.Check => new(
            UiText.FromEnglish("check"),
            UiText.FromEnglish("Cancel the check?"),
            UiText.FromEnglish("The check stops. Nothing has been changed."),
            UiText.FromEnglish("Cancel check"),
            UiText.FromEnglish("Continue"),
            UiText.FromEnglish("Stops checking your choices. Nothing is changed."),
            UiText.FromEnglish("Cancelling the check"),
            UiText.FromEnglish("Waiting for the current step to finish"),
            UiText.FromEnglish("The check finished."),
            false),
        _ => new(
            UiText.FromEnglish("operation"),
            UiText.FromEnglish("Cancel this operation?"),
            UiText.FromEnglish("The operation stops after the current step. Nothing has been changed."),
            UiText.FromEnglish("Cancel"),
            UiText.FromEnglish("Continue"),
            UiText.FromEnglish("Stops the running operation."),
            UiText.FromEnglish("Cancelling"),
            UiText.FromEnglish("Waiting for the current step to finish"),
            UiText.FromEnglish("The operation finished."),
            false),
    };
}
