/*
 * Drives the notice bar, failure reporting, dialogs, file pickers, image selection, ISO downloads,
 * the update-package list and inventory export for the main window. Most button handlers hand
 * their work to RunOperation with an OperationKind, and every picker goes through Pick, which
 * holds the modalOpen gate and puts focus back afterwards. ShowNotice records which action the
 * notice button performs and which details it copies, and OnNoticeAction later reads them back.
 * Describe and ShowStopped share one rule for choosing the work directory, so the Open logs action
 * points at the stopped run's folder. Downloads call BeginDownloadText first, DrainDownload after
 * the transfer and EndDownloadText in a finally block.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Threading;
using Microsoft.Windows.Storage.Pickers;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using Tiny11Builder.Core;
using Windows.UI.Shell;
using Microsoft.UI.Input;
using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.ApplicationModel.DataTransfer;
using App = Microsoft.UI.Xaml.Application;
using Path = System.IO.Path;
using Windows.Storage;

namespace Tiny11Builder.App;

public sealed partial class MainWindow
{

    /// <summary>
    /// Logs a secondary UI fault and surfaces it without replacing a notice that is already shown,
    /// so the first problem's title, action and copyable details survive. The whole body sits in a
    /// try block, so a fault here never escapes into the caller.
    /// </summary>
    private void ReportUiFailure(string what, Exception error)
    {
        try
        {
            var message = UiText.FromEnglish(what) + " " + ErrorText.Reason(error);
            liveLog.Add("[App] " + message);
            if (Notice.IsOpen)
            {
                // Only the message grows. Severity, button action and stored details stay those of
                // the earlier notice, and the combined text goes through ErrorText.Summary with
                // 400 as its limit.
                Notice.Message = ErrorText.Summary(Notice.Message + " " + message, 400);
            }
            else
            {
                // With no notice open, the fault gets its own warning, and its full exception text
                // is kept for the Copy details button.
                ShowNotice("Part of the page could not be updated.", message, InfoBarSeverity.Warning, NoticeAction.CopyDetails, error.ToString());
            }
        }
        catch (Exception)
        {
            // A failed warning path has no safer interface left. The original task fault remains visible.
        }
    }

    /// <summary>
    /// Turns a failed or cancelled operation into an outcome and updates the shared run state that
    /// ShowStopped and later resumes rely on. Only Build and Resume count as interrupted runs. For
    /// any other kind, the checkpoint flag stays false and stoppedRun is left untouched.
    /// </summary>
    private OperationOutcome Describe(OperationKind kind, Exception error)
    {
        // The crash's folder is adopted before the checkpoint check, so the check looks at the
        // failed run's own workspace.
        if (error is BuildFailureException crash) workDirectory = crash.WorkDirectory;
        bool interrupted = kind is OperationKind.Build or OperationKind.Resume;
        bool retainedCheckpoint = false;
        try
        {
            // Short-circuiting means JobCheckpoint.Exists is only consulted for an interrupted run
            // that has a known directory.
            retainedCheckpoint = interrupted && workDirectory != null
                                 && JobCheckpoint.Exists(workDirectory);
        }
        catch (Exception)
        {
            // If the retained checkpoint cannot be examined now, release the reusable
            // workspace rather than forbidding cleanup forever.
        }
        // For example, a build that throws a BuildFailureException whose folder holds a checkpoint
        // reaches Classify with retainedCheckpoint true.
        var outcome = OperationOutcomes.Classify(kind, error, retainedCheckpoint);
        // The outcome's own directory wins. A Resume falls back to the current workDirectory, and
        // any other case yields null, which leaves workDirectory unchanged.
        string? retained = outcome.WorkDirectory ?? (kind == OperationKind.Resume ? workDirectory : null);
        if (retained != null) workDirectory = retained;
        if (interrupted)
        {
            stoppedRun = kind;
            stoppedHasCheckpoint = retainedCheckpoint;
        }
        return outcome;
    }

    private void ShowStopped(OperationKind kind, OperationOutcome outcome)
    {
        // Pending progress is flushed first, so the board and messages show the last reported
        // state before they are frozen.
        FlushBuildProgress(true);
        if (outcome.IsBuildRun)
        {
            StopBuildActivity();
            // Stops the stage board and remembers whether the stop was a cancellation, for later
            // screens.
            board.Stop(outcome.Cancelled);
            stoppedWasCancelled = outcome.Cancelled;
            // Picks the cancelled or stopped heading key and fills it with the localized word for
            // the kind of run.
            BuildHeading.Text = UiText.Format(
                outcome.Cancelled ? "Build.CancelledHeading" : "Build.StoppedHeading",
                UiText.FromEnglish(kind == OperationKind.Resume ? "Resume" : "Build"));
            CurrentMessage.Text = outcome.FullMessage;
            HistoryCount.Text = StageSummary.Describe(board);
        }
        // Uses the same fallback as Describe, so Open logs is offered only when a folder is
        // actually retained for OnNoticeAction to open.
        string? retained = outcome.WorkDirectory ?? (kind == OperationKind.Resume ? workDirectory : null);
        // Warning-level outcomes map to a warning bar. Every other level is shown as an error.
        ShowNotice(outcome.Title, outcome.FullMessage,
                   outcome.Level == NoticeLevel.Warning ? InfoBarSeverity.Warning : InfoBarSeverity.Error,
                   retained != null ? NoticeAction.OpenLogs : NoticeAction.CopyDetails,
                   outcome.Details);
    }

    private void StopBuildActivity()
    {
        BuildActivity.IsActive = false;
        CurrentBar.IsIndeterminate = false;
    }

    /// <summary>
    /// Replaces the whole notice state: title, message, severity, the button action and the details
    /// it copies. A later notice therefore never inherits an earlier one's action. The title and
    /// message go through UiText.FromEnglish, so callers pass English source text.
    /// </summary>
    private void ShowNotice(string title, string message,
                            InfoBarSeverity severity = InfoBarSeverity.Informational,
                            NoticeAction action = NoticeAction.None,
                            string? details = null)
    {
        Notice.Title = UiText.FromEnglish(title);
        Notice.Message = ErrorText.Summary(UiText.FromEnglish(message), 400);
        Notice.Severity = severity;
        noticeAction = action;
        // A null details value becomes an empty string, so Copy details never copies null.
        noticeDetails = details ?? "";
        // NoticeAction.None hides the button. Any other action shows it with a label chosen below.
        NoticeButton.Visibility = action == NoticeAction.None ? Visibility.Collapsed : Visibility.Visible;
        // CopyDetails, and any action not listed, falls to the default label "Copy details".
        var actionLabel = UiText.FromEnglish(action switch
        {
            NoticeAction.OpenLogs => "Open logs",
            NoticeAction.OpenTools => "Get image tools",
            NoticeAction.OpenOfficialDownload => "Open Microsoft download page",
            _ => "Copy details"
        });
        NoticeButton.Content = actionLabel;
        // The label and its automation name must remain one value.
        AutomationProperties.SetName(NoticeButton, actionLabel);
        Notice.IsOpen = true;
    }

    /// <summary>
    /// Reports clipboard failure as false instead of throwing. OnNoticeAction uses the result to
    /// pick its confirmation text.
    /// </summary>
    private static bool CopyToClipboard(string text)
    {
        try
        {
            var package = new DataPackage();
            package.SetText(text);
            Clipboard.SetContent(package);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Performs the action stored by the last ShowNotice. Because this is an async void handler,
    /// every fault is caught here and routed to ReportUiFailure.
    /// </summary>
    private async void OnNoticeAction(object sender, RoutedEventArgs args)
    {
        try
        {
            // Stays null when a page launched or a folder opened, so the button keeps its label.
            // It is set only for copy results and failed log opening.
            string? answer = null;
            switch (noticeAction)
            {
                case NoticeAction.OpenTools: await Windows.System.Launcher.LaunchUriAsync(new Uri(ImageToolsPage)); break;
                case NoticeAction.OpenOfficialDownload: await Windows.System.Launcher.LaunchUriAsync(new Uri(officialDownloadPage)); break;
                // Fails when no work directory is known or OpenFolder returns false, for example
                // after the folder was deleted.
                case NoticeAction.OpenLogs: if (workDirectory is not { } work || !OpenFolder(work)) answer = UiText.Get("Common.OpenLogsFailed"); break;
                default: answer = UiText.Get(CopyToClipboard(noticeDetails) ? "Common.Copied" : "Common.CopyFailed"); break;
            }
            // Copying and a failed open answer on the button itself, since the notice stays open.
            if (answer is null) return;
            // The automation name changes with the visible content, keeping the rule ShowNotice
            // follows. The next ShowNotice restores the action label.
            NoticeButton.Content = answer;
            AutomationProperties.SetName(NoticeButton, answer);
        }
        catch (Exception error) { ReportUiFailure(UiText.Get("Notice.ActionFailed"), error); }
    }

    /// <summary>Where the Windows ADK Deployment Tools are offered.</summary>
    private const string ImageToolsPage = ServicingToolsRequiredException.DownloadPage;

    private void OnOpenOutputFolder(object sender, RoutedEventArgs args)
    {
        // Does nothing until a build result exists. A null parent directory becomes an empty
        // string, which OpenFolder rejects, so the warning then names the ISO path.
        if (result is { } built && !OpenFolder(Path.GetDirectoryName(built.IsoPath) ?? ""))
            ShowNotice(UiText.Get("Result.FolderNotOpened"), built.IsoPath, InfoBarSeverity.Warning);
    }

    private void OnOpenLogs(object sender, RoutedEventArgs args)
    {
        // The warning message is the known work directory, or empty when none has been recorded.
        if (workDirectory is not { } work || !OpenFolder(work))
            ShowNotice(UiText.Get("Common.OpenLogsFailed"), workDirectory ?? "", InfoBarSeverity.Warning);
    }

    /// <summary>
    /// Opens a folder in File Explorer. Returns false instead of throwing, when the folder is gone
    /// or Explorer could not start.
    /// </summary>
    private static bool OpenFolder(string folder)
    {
        try
        {
            // Checking existence first means a missing folder returns false without starting any
            // process.
            if (!Directory.Exists(folder)) return false;
            // ArgumentList passes the path as a single argument, so spaces in it do not split it.
            // Disposing the Process object only releases the handle; Explorer keeps running.
            using var explorer = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe") { ArgumentList = { folder } });
            // Process.Start can return null without throwing, and that case also counts as
            // failure.
            return explorer is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Shows the busy bar and text. ClearWorking hides both again.
    /// </summary>
    private void Working(string text)
    {
        BusyText.Text = UiText.FromEnglish(text);
        BusyText.Visibility = Visibility.Visible;
        BusyBar.Visibility = Visibility.Visible;
    }

    private void ClearWorking()
    {
        BusyBar.Visibility = Visibility.Collapsed;
        BusyText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns null before the window has a XamlRoot, or when the focused element is not a Control,
    /// such as a hyperlink inside text.
    /// </summary>
    private Control? CurrentFocus()
    {
        var root = Root.XamlRoot;
        if (root == null) return null;
        return FocusManager.GetFocusedElement(root) as Control;
    }

    /// <summary>
    /// Walks up the visual tree. Any collapsed element on the way, including the element itself,
    /// makes it hidden. An element with no parent simply ends the walk and counts as shown.
    /// </summary>
    private static bool IsShown(DependencyObject element)
    {
        for (DependencyObject? current = element; current != null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (current is UIElement { Visibility: Visibility.Collapsed }) return false;
        }
        return true;
    }

    /// <summary>
    /// Puts focus back after a picker or dialog closes, unless something visible, and enabled when
    /// it is a control, already has it.
    /// </summary>
    private void RestoreFocus(Control? previous)
    {
        if (previous == null || Root.XamlRoot == null)
        {
            return;
        }
        if (FocusManager.GetFocusedElement(Root.XamlRoot) is UIElement current && IsShown(current)
            && (current is not Control currentControl || currentControl.IsEnabled))
        {
            return;
        }
        // Tries the previously focused control, then Next, then Back. The first one that is
        // enabled, visible and accepts programmatic focus wins. If none does, focus is left as it
        // is.
        foreach (var target in new Control?[] { previous, NextButton, BackButton })
        {
            if (target?.IsEnabled == true && IsShown(target)
                && target.Focus(FocusState.Programmatic))
            {
                return;
            }
        }
    }

    /// <summary>
    /// In high contrast the dialog takes the default theme, so system contrast colours apply.
    /// Otherwise it mirrors the page, and any theme other than Dark becomes Light.
    /// </summary>
    private ElementTheme DialogTheme() =>
        HighContrast ? ElementTheme.Default :
        Root.ActualTheme == ElementTheme.Dark ? ElementTheme.Dark : ElementTheme.Light;

    /// <summary>
    /// Returns true only for the primary button. Cancel, Escape or any other close gives false.
    /// </summary>
    private async Task<bool> Confirm(string title, string content, string action)
    {
        var dialog = new ContentDialog
        {
            Title = UiText.FromEnglish(title),
            Content = UiText.FromEnglish(content),
            PrimaryButtonText = UiText.FromEnglish(action),
            CloseButtonText = UiText.FromEnglish("Cancel"),
            XamlRoot = Root.XamlRoot,
            RequestedTheme = DialogTheme()
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async void OnSupportDestination(object sender, RoutedEventArgs args)
    {
        // Ignores clicks while a picker or dialog is open.
        if (modalOpen) return;
        var destination = (sender as FrameworkElement)?.Tag as string;
        // Only an absolute HTTPS address on the default port passes. An address naming port 8443,
        // or any plain HTTP one, is dropped silently.
        if (!Uri.TryCreate(destination, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.IsDefaultPort == false)
            return;
        // The dialog holds the modal gate and gives focus back itself.
        if (!await ShowInteractiveDialogAsync("Leave Tiny11Builder?",
            $"{destination}\n\nOpen this external QR or maintainer support destination in your browser?",
            "Open destination")) return;
        try
        {
            await Windows.System.Launcher.LaunchUriAsync(uri);
        }
        catch (Exception error)
        {
            // A launch failure goes to the notice bar with its full text available to copy.
            await ShowFailure("Support could not be opened.", error);
        }
    }

    /// <summary>
    /// Shows a failure in the notice bar, with its full text ready to copy.
    /// </summary>
    private Task ShowFailure(string title, Exception error)
    {
        // Completes synchronously. The Task return type only lets callers await it like the other
        // failure paths.
        ShowNotice(title, ErrorText.Reason(error), InfoBarSeverity.Error, NoticeAction.CopyDetails, error.ToString());
        return Task.CompletedTask;
    }

    // Every picker and dialog owns shared Tiny11Builder state. Gate before invoking any
    // AppWindow-parented picker and restore focus before the awaiting caller proceeds.
    private async Task<string?> Pick(Func<Task<string?>> pick)
    {
        // When another modal is open, the call behaves like a cancelled pick and returns null.
        if (modalOpen) return null;
        modalOpen = true;
        var previousFocus = CurrentFocus();
        // The finally block releases the gate and restores focus even when the picker throws or is
        // cancelled.
        try { return await pick(); }
        finally
        {
            modalOpen = false;
            RestoreFocus(previousFocus);
        }
    }
    private Task<string?> PickFile(params string[] extensions)
    {
        // The picker is parented to this window's AppWindow. If the gate is already closed, it is
        // built but never shown.
        var picker = new FileOpenPicker(AppWindow.Id);
        foreach (var extension in extensions) picker.FileTypeFilter.Add(extension);
        return Pick(async () =>
        {
            var file = await picker.PickSingleFileAsync();
            return file?.Path;
        });
    }
    private Task<string?> PickFolder() => Pick(async () =>
    {
        var picker = new FolderPicker(AppWindow.Id);
        var folder = await picker.PickSingleFolderAsync();
        return folder?.Path;
    });
    private Task<string?> PickSaveFile(string filename, string extension)
    {
        // Offers a single file-type choice. Extensions other than .iso and .txt are labelled as an
        // image recipe.
        var picker = new FileSavePicker(AppWindow.Id) { SuggestedFileName = filename };
        var noun = extension switch
        {
            ".iso" => UiText.Get("Picker.IsoImage"),
            ".txt" => UiText.Get("Picker.TextDocument"),
            _ => UiText.Get("Picker.ImageRecipe")
        };
        picker.FileTypeChoices.Add(noun, new List<string> { extension });
        return Pick(async () =>
        {
            var file = await picker.PickSaveFileAsync();
            return file?.Path;
        });
    }

    /// <summary>
    /// Picking and inspecting share one Inspect operation and one token. Cancelling the picker
    /// leaves the current source untouched.
    /// </summary>
    private async void OnChooseIso(object sender, RoutedEventArgs args) =>
        await RunOperation(OperationKind.Inspect, async token =>
        {
            var path = await PickFile(".iso");
            if (path is not null) { SourcePathBox.Text = path; await InspectSourceAsync(token); }
        });

    private async void OnChooseSourceFolder(object sender, RoutedEventArgs args) =>
        await RunOperation(OperationKind.Inspect, async token =>
        {
            var path = await PickFolder();
            if (path is not null) { SourcePathBox.Text = path; await InspectSourceAsync(token); }
        });

    /// <summary>
    /// The token is unused because choosing a folder does no long work.
    /// </summary>
    private async void OnChooseWorkspace(object sender, RoutedEventArgs args) =>
        await RunOperation(OperationKind.Choose, async _ =>
        {
            var path = await PickFolder();
            if (path is not null) WorkspaceBox.Text = path;
        });

    private async void OnChooseOutput(object sender, RoutedEventArgs args) =>
        await RunOperation(OperationKind.Choose, async _ =>
        {
            // Suggests "tiny11" as the name, with .iso as the only type.
            var path = await PickSaveFile("tiny11", ".iso");
            if (path is not null) OutputBox.Text = path;
        });

    private void OnSourceChanged(object sender, TextChangedEventArgs args)
    {
        // Ignored until initialization finishes, so filling the box at startup does not clear a
        // restored selection.
        if (initialized) ClearSelectedImage();
    }

    private void ClearSelectedImage()
    {
        image = null; 
        // Math.Min only ever moves progress back. A user who is already at or before Sources keeps
        // their step.
        reached = Math.Min(reached, Step.Sources);
        // The remembered edition survives only while the trimmed box text still equals its source
        // path, compared without case. Any other path forgets both values.
        if (!SourcePathBox.Text.Trim().Equals(pendingSourcePath, StringComparison.OrdinalIgnoreCase)) { pendingImageIndex = null; pendingSourcePath = ""; }
        EditionChoice.ItemsSource = null;
        ImageBadge.Text = UiText.FromEnglish("No image selected");
        ClearInventory(true);
        UpdateNavigation();
    }

    private void OnEditionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!initialized) return;
        // Inventory is cleared only when the selection differs from the current image and is not
        // the remembered edition of the same source. For example, with pendingImageIndex 6 and a
        // matching path, choosing index 6 keeps the inventory.
        var selected = EditionChoice.SelectedItem as WindowsImage;
        if (selected is not null && image?.Index != selected.Index
            && (pendingImageIndex != selected.Index
                || !SourcePathBox.Text.Trim().Equals(pendingSourcePath, StringComparison.OrdinalIgnoreCase)))
        {
            ClearInventory(true);
        }
        image = selected;
        ImageBadge.Text = (image is null)
            ? UiText.Get("Image.NoneSelected")
            : UiText.Format("Image.Badge", image.Name, image.Architecture, image.Version.Build);
        // Unsupported images still become the selection. The user only gets a warning, and
        // UpdateNavigation decides what happens next.
        if (image is { IsSupported: false })
        {
            // An edition counts as Server when its installation type starts with "Server" or its
            // name contains "Windows Server", both checked without case.
            var isServer = image.Installation.StartsWith("Server", StringComparison.OrdinalIgnoreCase)
                           || image.Name.Contains("Windows Server", StringComparison.OrdinalIgnoreCase);
            ShowNotice(
                isServer ? UiText.Get("Image.ServerUnsupported")
                    : UiText.FromEnglish("This edition is not supported."),
                UiText.FromEnglish("Choose a Windows 11 client image, 22H2 or newer, in x64 or ARM64 format."),
                InfoBarSeverity.Warning);
        }
        UpdateNavigation();
    }

    private async void OnInspect(object sender, RoutedEventArgs args)
    {
        // Checks for administrator rights before starting an operation, so no busy state is
        // entered without them.
        if (!ToolLocator.IsAdministrator)
        {
            ShowNotice("Administrator privileges required.",
                       "Close and reopen Tiny11Builder.exe, then approve the Windows administrator prompt.",
                       InfoBarSeverity.Warning);
            return;
        }
        await RunOperation(OperationKind.Inspect, InspectSourceAsync);
    }

    private async Task InspectSourceAsync(CancellationToken token)
    {
        // Checked again because the picker and download handlers reach this method without going
        // through OnInspect. Here the result is only an informational notice.
        if (!ToolLocator.IsAdministrator)
        {
            ShowNotice("Image selected.",
                       "Close and reopen Tiny11Builder.exe with administrator approval to inspect its editions.");
            return;
        }
        Working("Inspecting the image…");
        var source = SourcePathBox.Text.Trim();
        // The tool is located and validated on the thread pool, and inspection also runs there, so
        // the window stays responsive.
        servicingTool = FindServicingTool();
        await Task.Run(() => ToolLocator.Validate(servicingTool, "dism.exe"), token);
        var images = await Task.Run(() => engine.InspectAsync(source, servicingTool, token), token);
        // A remembered edition applies only to the exact source it was saved for.
        var remembered = source.Equals(pendingSourcePath, StringComparison.OrdinalIgnoreCase)
            ? pendingImageIndex : null;
        EditionChoice.ItemsSource = images;
        // The chosen position raises OnEditionChanged, which maintains the image field that the
        // notice below names.
        EditionChoice.SelectedIndex = ImageDefaults.SelectPosition(images, remembered);
        // When the image tools were skipped, the notice becomes a warning and its Copy details
        // button copies the servicing diagnostics, one per line.
        ShowNotice(UiText.Get("Image.Inspected"),
            UiText.Format("Image.EditionsFound", images.Count, image?.Name) + (SkippedImageTools ? " " + UiText.Get("Tools.TrustedFallback") : ""),
            SkippedImageTools ? InfoBarSeverity.Warning : InfoBarSeverity.Informational,
            SkippedImageTools ? NoticeAction.CopyDetails : NoticeAction.None,
            SkippedImageTools ? string.Join("\n", servicingDiagnostics) : null);
    }

    /// <summary>
    /// Non-null only between BeginDownloadText and EndDownloadText. DrainDownload does nothing
    /// outside that window.
    /// </summary>
    private Func<DownloadProgress, string>? downloadFormat;
    private void BeginDownloadText(Func<DownloadProgress, string> format)
    {
        // Takes one pending update out of the shared queue before a new download installs its
        // formatter.
        downloadUpdates.TryTake(out _);
        downloadFormat = format;
    }
    private void EndDownloadText() { downloadFormat = null; DownloadBar.IsIndeterminate = false; }
    private void DrainDownload()
    {
        var format = downloadFormat;
        // Shows at most one queued update per call. Returns when no formatter is set or nothing is
        // queued.
        if (format is null || !downloadUpdates.TryTake(out var current)) return;
        // A null percent means the size is unknown, so the bar switches to indeterminate.
        DownloadBar.IsIndeterminate = current.Percent is null;
        if (current.Percent is { } percent) DownloadBar.Value = percent;
        DownloadStatus.Text = format(current);
    }
    private static string FormatDownload(DownloadProgress p, string prefix)
    {
        // For example, 524,288,000 bytes of 5,242,880,000 at 10,485,760 bytes per second reads
        // "500 MiB / 5,000 MiB · 10.0 MiB/s". The total is omitted when it is unknown.
        var text = $"{prefix}{p.Bytes / 1_048_576.0:N0} MiB";
        if (p.Total is { } total) text += $" / {total / 1_048_576.0:N0} MiB";
        return text + $" · {p.BytesPerSecond / 1_048_576.0:N1} MiB/s";
    }

    private async void OnDownload(object sender, RoutedEventArgs args) =>
        await RunOperation(OperationKind.Download, async token =>
        {
            var source = DownloadUrlBox.Text.Trim();
            // The URL and published hash are validated before the save picker, so bad input fails
            // before any dialog opens.
            var uri = OfficialImageDownloader.ValidateUrl(source);
            var published = OfficialImageDownloader.ValidateHash(PublishedHashBox.Text);
            // Suggests the last segment of the URL path as the file name.
            var destination = await PickSaveFile(Path.GetFileName(uri.AbsolutePath), ".iso");
            if (destination is null) return;
            Working("Downloading from Microsoft…");
            using var http = OfficialImageDownloader.CreateClient();
            DownloadBar.IsIndeterminate = true;
            BeginDownloadText(p => FormatDownload(p, ""));
            try
            {
                var download = await new OfficialImageDownloader(http).DownloadAsync(uri.AbsoluteUri, destination, published, downloadUpdates, token,
                    new UiProgress<string>(text => DispatcherQueue.TryEnqueue(
                        () => DownloadStatus.Text = text)));
                // Shows the last queued byte count. The line after it then replaces the status
                // with the final hash.
                DrainDownload();
                // The source is set but not inspected. The notice asks the user to inspect it.
                SourcePathBox.Text = download.Path;
                DownloadStatus.Text = $"SHA-256: {download.Sha256}";
                ShowNotice(download.VerifiedAgainstPublishedHash
                    ? "Official ISO downloaded and hash-verified."
                    : "Microsoft-hosted ISO downloaded.",
                    download.VerifiedAgainstPublishedHash
                        ? "The file matches the supplied published SHA-256. Inspect it to select an edition."
                        : "No published hash was supplied. The computed hash is shown, but authenticity has not been independently verified.",
                    InfoBarSeverity.Informational);
            }
            finally { EndDownloadText(); }
        });

    /// <summary>
    /// Resolves the newest media for this machine's architecture and UI language, then reuses a
    /// verified cached copy or downloads a fresh one. Either way, it ends by inspecting the result
    /// under the same token.
    /// </summary>
    private async void OnDownloadLatest(object sender, RoutedEventArgs args) =>
        await RunOperation(OperationKind.Download, async token =>
        {
            Working("Finding the latest Windows 11…");
            DownloadBar.IsIndeterminate = true;
            OfficialMedia media;
            try
            {
                using var catalog = LatestWindowsMedia.CreateClient();
                var catalogProgress = new UiProgress<string>(text => DispatcherQueue.TryEnqueue(
                    () => DownloadStatus.Text = text));
                media = await new LatestWindowsMedia(catalog).ResolveAsync(
                            HostArchitecture, System.Globalization.CultureInfo.CurrentUICulture,
                            catalogProgress, token);
                LatestDownloadDescription.Text = media.Description;
                // Downloads go under the workspace's "downloads" folder. Reparse points are
                // rejected before the folder is created, so a link cannot redirect the write.
                var destinationDirectory = Path.Combine(PathSafety.Full(WorkspaceBox.Text.Trim()),
                    "downloads");
                PathSafety.RejectReparsePoints(destinationDirectory);
                Directory.CreateDirectory(destinationDirectory);
                var destination = Path.Combine(destinationDirectory, media.FileName);
                var hashFile = destination + ".sha256";
                // A cached ISO is reused only when its .sha256 file sits beside it. Its structure
                // is checked and its hash recomputed.
                if (File.Exists(destination) && File.Exists(hashFile))
                {
                    Working("Checking the downloaded ISO…");
                    await using var existing = File.OpenRead(destination);
                    await IsoStructure.ValidateAsync(existing, token);
                    var actual = Convert.ToHexString(
                        await System.Security.Cryptography.SHA256.HashDataAsync(existing, token));
                    // The recomputed hash must equal the stored one and, when the catalog
                    // publishes one, the published hash too. Otherwise the cached file is refused.
                    if (actual != (await File.ReadAllTextAsync(hashFile, token)).Trim()
                        || (media.Sha256 is not null && actual != media.Sha256))
                    {
                        throw new InvalidDataException("The cached ISO has changed. It has not been accepted.");
                    }
                    DownloadStatus.Text = UiText.FromEnglish("Previously downloaded ISO verified.");
                }
                else
                {
                    // An ISO without a hash file is never overwritten. The new download takes the
                    // name plus a dash and eight hex characters from a new GUID, such as
                    // "media-1a2b3c4d.iso".
                    if (File.Exists(destination))
                    {
                        // A same-name predecessor may already occupy this filename. Keep it
                        // intact and reserve a fresh final name.
                        destination = Path.Combine(destinationDirectory,
                            Path.GetFileNameWithoutExtension(media.FileName)
                            + "-" + Guid.NewGuid().ToString("N")[..8] + ".iso");
                    }
                    Working("Downloading from Microsoft…");
                    using var http = OfficialImageDownloader.CreateClient();
                    BeginDownloadText(p => FormatDownload(p, media.Language + " · "));
                    var download = await new OfficialImageDownloader(http)
                                     .DownloadAsync(media.Url.AbsoluteUri, destination,
                                                    media.Sha256, downloadUpdates, token, catalogProgress);
                    DrainDownload();
                    // The hash file is written only after DownloadAsync has returned, so a failed
                    // or cancelled download leaves no hash file to vouch for a partial file.
                    await File.WriteAllTextAsync(destination + ".sha256", download.Sha256, token);
                    DownloadStatus.Text = "Downloaded " + media.Description
                        + ". SHA-256: " + download.Sha256
                        + (download.VerifiedAgainstPublishedHash
                            ? " (published hash verified)"
                            : " (computed hash; Microsoft supplied no published hash)");
                }
                SourcePathBox.Text = destination;
                await InspectSourceAsync(token);
            }
            finally { EndDownloadText(); }
        });

    private async void OnAddUpdatePackage(object sender, RoutedEventArgs e)
    {
        // Ignored while an operation or modal is running, matching the disabled state set by
        // UpdatePackageButtons.
        if (busy || modalOpen) return;
        await RunOperation(OperationKind.Choose, async _ =>
        {
            var package = await PickFile(".msu", ".cab");
            if (package is null) return;
            updatePackages.Add(package);
            // Selects the package just appended, which is now the last item.
            UpdatePackagesList.SelectedIndex = updatePackages.Items.Count - 1;
            UpdatePackageButtons();
        });
    }

    private void OnUpdatePackageSelectionChanged(object sender,
                                                  SelectionChangedEventArgs e) =>
        UpdatePackageButtons();

    private void OnRemoveUpdatePackage(object sender, RoutedEventArgs e)
    {
        if (busy || modalOpen) return;
        var index = UpdatePackagesList.SelectedIndex;
        // Selection is clamped to the new end. Removing index 2 of three items selects index 1,
        // and removing the only item leaves -1, meaning no selection.
        if (updatePackages.Remove(index))
            UpdatePackagesList.SelectedIndex = Math.Min(index, updatePackages.Items.Count - 1);
        UpdatePackageButtons();
    }

    private void OnMoveUpdatePackage(object sender, RoutedEventArgs e)
    {
        if (busy || modalOpen || sender is not Button { Tag: string direction }) return;
        var index = UpdatePackagesList.SelectedIndex;
        // A Tag of "Up" moves the item one place earlier. Any other tag moves it one place later.
        var offset = direction == "Up" ? -1 : 1;
        // The selection follows the item only when Move reports success.
        if (updatePackages.Move(index, offset)) UpdatePackagesList.SelectedIndex = index + offset;
        UpdatePackageButtons();
    }

    private void UpdatePackageButtons()
    {
        // Returns early while the named controls are still null, since selection events can arrive
        // before they are assigned.
        if (UpdatePackagesList == null || RemoveUpdatePackageButton == null) return;
        var index = UpdatePackagesList.SelectedIndex;
        RemoveUpdatePackageButton.IsEnabled = !busy && index >= 0;
        MoveUpdateUpButton.IsEnabled = !busy && index > 0;
        // Down needs a successor. With three items, index 2 disables Down, and index 0 disables
        // Up.
        MoveUpdateDownButton.IsEnabled = !busy && index >= 0 && index < updatePackages.Items.Count - 1;
        UpdatePackageCount.Text = UiText.Format("Updates.SelectionCount", updatePackages.Items.Count);
    }

    private async void OnExportInventory(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no inventory to export.
        if (busy || modalOpen || inventory.Count == 0) return;
        // The items are copied before the picker is awaited, so the export reflects the list as it
        // was at the click.
        var allItems = inventory.Select(choice => choice.Item).ToArray();
        await RunOperation(OperationKind.Choose, async token =>
        {
            var destination = await PickSaveFile("tiny11-components", ".txt");
            if (destination is null) return;
            // UTF8Encoding(true) writes a byte-order mark at the start of the exported text file.
            await File.WriteAllTextAsync(destination, InventoryTextExport.Create(allItems),
                                         new System.Text.UTF8Encoding(true), token);
            ShowNotice(UiText.Get("Inventory.Exported"),
                UiText.Format("Inventory.ExportComplete", allItems.Length, destination));
        });
    }
}
