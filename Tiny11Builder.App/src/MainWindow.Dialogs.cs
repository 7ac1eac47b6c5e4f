/*
 * Shows this window's modal dialogs: a generic confirm dialog, the custom-entry dialog and the
 * support dialog, along with the handler for its links. The shared modalOpen flag keeps only one
 * dialog open at a time, and busy blocks dialogs while work runs. Each method records the focused
 * control before showing a dialog and restores it in a finally block. The file also holds XAML
 * value converters and a progress reporter that calls its delegate directly.
 */
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Tiny11Builder.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using CoreBuildProgress = Tiny11Builder.Core.BuildProgress;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Tiny11Builder.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns false without showing anything if another dialog is already open, so callers cannot
    /// tell a refusal from Cancel. Close is the default button, so pressing Enter cancels.
    /// </summary>
    private async Task<bool> ShowInteractiveDialogAsync(string title, string content, string action)
    {
        if (modalOpen)
        {
            return false;
        }

        modalOpen = true;
        var previousFocus = CurrentFocus();

        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                RequestedTheme = DialogTheme(),
                Title = UiText.FromEnglish(title),
                Content = UiText.FromEnglish(content),
                PrimaryButtonText = UiText.FromEnglish(action),
                CloseButtonText = UiText.Get("Common.Cancel"),
                DefaultButton = ContentDialogButton.Close
            };

            // Only the primary button counts as confirmation; a close from Escape also yields
            // false.
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally
        {
            modalOpen = false;
            RestoreFocus(previousFocus);
        }
    }

    private async Task ShowCustomEntryAsync(bool fromWelcome)
    {
        if (busy || modalOpen || Root.XamlRoot is null)
        {
            return;
        }

        // If showing the dialog throws, the catch returns before result is read, so result is
        // always assigned when the code after the try runs.
        Control? previousFocus = CurrentFocus();
        modalOpen = true;
        ContentDialogResult result;
        try
        {
            CustomEntryDialog.XamlRoot = Root.XamlRoot;
            CustomEntryDialog.RequestedTheme = DialogTheme();
            result = await CustomEntryDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowNotice(UiText.Get("CustomEntry.Failed"), ErrorText.Reason(ex), InfoBarSeverity.Error);
            return;
        }
        finally
        {
            modalOpen = false;
            RestoreFocus(previousFocus);
        }

        // Secondary loads a recipe instead of entering custom mode; the flag and focus are already
        // restored by the finally block at this point.
        if (result == ContentDialogResult.Secondary)
        {
            await LoadRecipeAsync(true);
            return;
        }

        if (result == ContentDialogResult.Primary)
        {
            // This cast relies on the ModeChoice items being in the same order as BuildMode.
            ModeChoice.SelectedIndex = (int)BuildMode.Custom;
            if (fromWelcome)
            {
                GoStep(Step.Sources);
            }
        }
    }

    private async void OnSupport(object sender, RoutedEventArgs e)
    {
        if (busy || modalOpen || Root.XamlRoot is null)
        {
            return;
        }

        modalOpen = true;
        Control? previousFocus = CurrentFocus();
        try
        {
            SupportDialog.XamlRoot = Root.XamlRoot;
            SupportDialog.RequestedTheme = DialogTheme();
            // Clears a link error left from an earlier opening so the dialog starts clean.
            SupportError.IsOpen = false;
            await SupportDialog.ShowAsync();
        }
        catch (Exception ex)
        {
            ShowNotice("Support options could not be opened.", ErrorText.Reason(ex),
                InfoBarSeverity.Error, NoticeAction.CopyDetails, ex.ToString());
        }
        finally
        {
            modalOpen = false;
            RestoreFocus(previousFocus);
        }
    }

    private async void OpenSupportLink(object sender, RoutedEventArgs e)
    {
        try
        {
            // A missing or unparsable Tag is thrown into the same catch, so every failure ends up
            // in the dialog's own SupportError bar instead of a notice behind the open dialog.
            if (sender is not FrameworkElement { Tag: string tag } ||
                !Enum.TryParse(tag, out SupportDestination destination))
            {
                throw new InvalidDataException("This support link has no valid destination.");
            }

            Uri link = ProjectSupport.Link(destination);
            if (!await Windows.System.Launcher.LaunchUriAsync(link))
            {
                throw new IOException($"Your browser could not open {link}. No payment was made.");
            }
            // A successful launch hides any error shown by an earlier click.
            SupportError.IsOpen = false;
        }
        catch (Exception ex)
        {
            SupportError.Title = UiText.FromEnglish("Could not open the support page");
            SupportError.Message = ErrorText.Reason(ex);
            SupportError.IsOpen = true;
        }
    }

    /// <summary>
    /// Passed to ShowNotice to choose an extra action; CopyDetails is paired with the full
    /// exception text.
    /// </summary>
    private enum NoticeAction
    {
        None,
        OpenLogs,
        CopyDetails,
        OpenTools,
        OpenOfficialDownload
    }
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible; null, false and non-bool values collapse the element.
    /// ConvertBack throws, so bindings must be one-way.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

public sealed class StateVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The parameter lists state names separated by '|'. For example, "A|B" shows the element only
    /// when the state's ToString is exactly A or B.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is BuildOperationState state && parameter is string states && states.Split('|').Contains(state.ToString())
            ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}

internal sealed class UiProgress<T> : IProgress<T>
{
    private readonly Action<T> report;
    public UiProgress(Action<T> report) => this.report = report;
    /// <summary>
    /// Runs the delegate directly on whichever thread calls Report, with no context capture.
    /// </summary>
    public void Report(T value) => report(value);
}
