using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;

namespace Tiny11Builder.App;

public sealed partial class MainWindow : Window
{
    /// <summary>Asks the user for a folder with a picker bound to this window's AppWindow.Id; null when the
    /// picker is dismissed.</summary>
    private async Task<string?> PickFolderAsync()
    {
        FolderPicker picker = new(AppWindow.Id);
        PickFolderResult folder = await picker.PickSingleFolderAsync();
        // A dismissed picker gives a null result, so null is returned.
        return folder?.Path;
    }

    /// <summary>
    /// Asks before cancelling the running operation, then shows it stopping and how it ended. The
    /// run gives out one prompt at a time, and the prompt hears of the run settling.
    /// </summary>
    private async void OnCancel(object sender, RoutedEventArgs args)
    {
        if (active is not { } run || modalOpen || Root.XamlRoot is null || CancellationFlow.TryBegin(run) is not { } flow) return;
        cancelFlow = flow;
        modalOpen = true;
        Control? previousFocus = CurrentFocus();
        CancelPrompt? prompt = null;
        try
        {
            prompt = new CancelPrompt(flow, Root.XamlRoot, DialogTheme(), UpdateNavigation, OpenFolder, CopyToClipboard, ReportUiFailure);
            _ = run.Settled.ContinueWith(_ => flow.RunSettled(), TaskScheduler.FromCurrentSynchronizationContext());
            await prompt.ShowAsync();
        }
        catch (Exception error)
        {
            ReportUiFailure(UiText.Get("Cancel.PromptFailed"), error);
        }
        finally
        {
            prompt?.Detach();
            flow.Close();
            cancelFlow = null;
            modalOpen = false;
            RestoreFocus(previousFocus);
        }
    }

    /// <summary>One cancel dialog. It reports back through injected hooks rather than reaching into MainWindow,
    /// so the dialog itself is a small class while the operation and its log stay wherever MainWindow keeps them.
    /// <see cref="Detach"/> must run once the dialog closes, or the long-lived flow would keep a dead dialog
    /// alive.</summary>
    private sealed class CancelPrompt
    {
        private readonly CancellationFlow flow;
        private readonly Action cancelSent;
        private readonly Func<string, bool> openLogs;
        private readonly Func<string, bool> copyDetails;
        private readonly Action<string, Exception> report;
        private readonly TextBlock body = new() { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The banner starts closed and opens only when Render finds banner text.
        /// </summary>
        private readonly InfoBar notice = new() { IsClosable = false, IsOpen = false };
        private readonly StackPanel progress = new() { Spacing = 10 };
        private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
        private readonly ProgressBar bar = new() { Minimum = 0, Maximum = 100 };
        private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock footnote = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        private readonly ContentDialog dialog;

        public CancelPrompt(CancellationFlow flow, XamlRoot root, ElementTheme theme, Action cancelSent, Func<string, bool> openLogs, Func<string, bool> copyDetails, Action<string, Exception> report)
        {
            this.flow = flow;
            this.cancelSent = cancelSent;
            this.openLogs = openLogs;
            this.copyDetails = copyDetails;
            this.report = report;

            Style hint = (Style)Application.Current.Resources["Hint"];
            detail.Style = hint;
            footnote.Style = hint;
            // Announce status changes as they happen.
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            AutomationProperties.SetName(bar, UiText.Get("Cancel.Progress"));
            progress.Children.Add(status);
            progress.Children.Add(bar);
            progress.Children.Add(detail);

            StackPanel content = new() { Spacing = 16, MinWidth = 380 };
            content.Children.Add(body);
            content.Children.Add(notice);
            content.Children.Add(progress);
            content.Children.Add(footnote);

            dialog = new()
            {
                XamlRoot = root,
                RequestedTheme = theme,
                Content = content,
                // The leave-it button is the default: a stray Enter keeps the run going.
                DefaultButton = ContentDialogButton.Close,
                PrimaryButtonStyle = (Style)Application.Current.Resources["CriticalButtonStyle"],
            };
            dialog.PrimaryButtonClick += OnConfirm;
            dialog.SecondaryButtonClick += OnLink;
            dialog.Closing += OnClosing;

            // Render runs once right after subscribing, so the dialog opens already showing the
            // current state rather than waiting for the first change.
            flow.Changed += Render;
            Render();
        }

        public async Task ShowAsync()
        {
            // This completes only once the dialog has closed, which is the point to call Detach.
            await dialog.ShowAsync();
        }

        public void Detach()
        {
            flow.Changed -= Render;
        }

        private void Render()
        {
            CancelView view;
            try
            {
                view = flow.View;
            }
            catch (Exception error)
            {
                report("The cancel dialog could not read its state.", error);
                // When the state cannot be read, nothing is redrawn and the dialog keeps showing
                // what it last drew.
                return;
            }

            // Every part of the dialog is drawn independently: a failure on one must not freeze the rest.
            Safely("The cancel dialog's progress could not be drawn.", () =>
            {
                bar.IsIndeterminate = view.Indeterminate;
                bar.Value = view.Percent;
                progress.Visibility = view.ShowProgress ? Visibility.Visible : Visibility.Collapsed;
            });

            Safely("The cancel dialog could not show its message.", () =>
            {
                dialog.Title = UiText.FromEnglish(view.Title);

                bool failed = view.Tone == CancelTone.Error;
                body.Text = UiText.FromEnglish(view.Body);
                body.Visibility = view.Body.Length > 0 && !failed ? Visibility.Visible : Visibility.Collapsed;

                // On an error the body is hidden and folded into the red banner ahead of the
                // warning. For example, body "A." and warning "B." give "A. B."; an empty part is
                // dropped, so no stray space is left.
                string bannerText = failed ? string.Join(" ", new[] { view.Body, view.Warning }.Where(text => text.Length > 0))
                    : view.Warning;
                notice.Severity = failed ? InfoBarSeverity.Error : InfoBarSeverity.Warning;
                notice.Message = UiText.FromEnglish(bannerText);
                notice.IsOpen = bannerText.Length > 0;

                Show(status, view.Status);
                Show(detail, view.Detail);
                Show(footnote, view.Footnote);
            });

            Safely("The cancel dialog could not update its buttons.", () =>
            {
                // A null text becomes empty. ContentDialog hides a button whose text is empty, so
                // the view can remove confirm or close this way.
                dialog.PrimaryButtonText = UiText.FromEnglish(view.ConfirmText ?? "");
                dialog.SecondaryButtonText = UiText.FromEnglish(view.LinkText);
                dialog.CloseButtonText = UiText.FromEnglish(view.CloseText ?? "");
            });
        }

        private static void Show(TextBlock block, string text)
        {
            block.Text = UiText.FromEnglish(text);
            // Empty text collapses the block, so absent parts take no room.
            block.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The primary button. It would close the dialog itself, so it is held open: the flow is asked
        /// to confirm, and the hook runs only when the cancel was actually sent.</summary>
        private void OnConfirm(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Without this the dialog would close on its own; whether it closes is left to the
            // flow, through CanClose in OnClosing. An exception from Confirm or from the hook goes
            // to the report hook.
            args.Cancel = true;

            Safely("The page could not be updated after the cancel was sent.", () =>
            {
                if (flow.Confirm())
                {
                    cancelSent();
                }
            });
        }

        /// <summary>The link button: it opens the run's logs, or copies its details to the clipboard; it never
        /// closes the dialog by itself.</summary>
        private void OnLink(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Held open so the outcome can be shown on the button itself. The next Render puts
            // LinkText back, so the result only lasts until the flow changes.
            args.Cancel = true;

            OperationEnd? end = flow.Run.End;
            bool copy = flow.View.Link == CancelLink.CopyDetails;
            // Copying needs an ended run with non-empty details, and opening logs needs a work
            // directory. Without them nothing is attempted and the button shows the failed text.
            bool done = copy
                ? (end is not null && !string.IsNullOrEmpty(end.Details) && copyDetails(end.Details))
                : (end?.WorkDirectory is { } work && openLogs(work));

            Safely("The cancel dialog could not update its link.", () =>
                dialog.SecondaryButtonText = UiText.Get(copy
                    ? (done ? "Common.Copied" : "Common.CopyFailed")
                    : (done ? "Common.OpenLogs" : "Common.OpenLogsFailed")));
        }

        /// <summary>The dialog declines to close while the flow says it cannot.</summary>
        private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            // Closing fires for every way out, including the close button and Escape, so all of
            // them are blocked while the flow cannot close.
            if (!flow.CanClose)
            {
                args.Cancel = true;
            }
        }

        /// <summary>An exception from a dialog step is handed to the report hook rather than left to the
        /// event's caller.</summary>
        private void Safely(string what, Action step)
        {
            try
            {
                step();
            }
            catch (Exception error)
            {
                report(what, error);
            }
        }
    }
}
