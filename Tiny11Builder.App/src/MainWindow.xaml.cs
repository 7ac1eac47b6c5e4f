using System.Runtime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using WinRT.Interop;
using Tiny11Builder.Core;
using VisualMedia = Microsoft.UI.Xaml.Media;

namespace Tiny11Builder.App;

public sealed partial class MainWindow : Window
{
    const string BuildDescriptionText = "The selected edition will be copied, modified, compressed and saved as a bootable ISO.";

    long? recipeIsoSizeLimit;
    int? pendingImageIndex;
    WindowsImage? image;
    int step;
    int reached;
    bool initialized;
    bool navigating;
    bool applyingMode;
    bool busy;
    bool completed;
    bool stoppedWasCancelled;
    bool resultResumed;
    bool resultTurbo;
    int resultUpdateCount;
    bool coreAcknowledged;
    bool modalOpen;
    OperationRun? active;
    CancellationFlow? cancelFlow;
    OperationKind? stoppedRun;
    bool stoppedHasCheckpoint;
    string? resumeJobFile;
    BuildResult? result;
    string? workDirectory;
    ScrollViewer? logScroller;
    bool? appliedContrast;
    NoticeAction noticeAction;
    readonly LanguageCatalogs languageCatalogs;
    bool changingLanguage;

    async void OnLoadCustomRecipe(object? sender, RoutedEventArgs args)
    {
        // Ignored while a build is running or a dialog is open, so a second click cannot start an
        // overlapping recipe load.
        if (busy || modalOpen)
            return;
        await LoadRecipeAsync(true);
    }

    async Task EnterCustomAsync(bool fromWelcome)
    {
            // The previous image is cleared before the mode switch, so it never carries into the
            // custom flow.
            ClearSelectedImage();
            ModeChoice.SelectedIndex = (int)BuildMode.Custom;
            if (!await ConfigureWorkFolderAsync(fromWelcome))
                return;
            if (!await LoadImageAsync(true))
            {
                // Only an entry from the welcome screen goes back there after a failed image load.
                if (fromWelcome)
                    GoStep(0);
                return;
            }
            BuildCustomChoices();
            // Set only after the image loads, so a failed or abandoned load keeps the previous
            // workDirectory.
            workDirectory = WorkspaceBox.Text.Trim();
            GoStep(fromWelcome ? Step.CustomConfiguration : Step.Configuration);
    }

    /// <summary>
    /// From the welcome screen the work folder has not been shown yet, so it is always asked for;
    /// elsewhere a folder already entered is kept. False when the picker is dismissed.
    /// </summary>
    async Task<bool> ConfigureWorkFolderAsync(bool fromWelcome)
    {
        if (!fromWelcome && WorkspaceBox.Text.Trim().Length > 0)
            return true;
        if (await PickFolder() is not { } folder)
            return false;
        WorkspaceBox.Text = folder;
        return true;
    }

    /// <summary>
    /// Asks for an ISO and inspects it, on the source step when showSource is set so the
    /// inspection's notices and editions are in view. True only when a supported edition is selected.
    /// </summary>
    async Task<bool> LoadImageAsync(bool showSource)
    {
        if (showSource)
            GoStep(Step.Sources);
        if (await PickFile(".iso") is not { } path)
            return false;
        SourcePathBox.Text = path;
        await RunOperation(OperationKind.Inspect, InspectSourceAsync);
        return image?.IsSupported == true;
    }

    /// <summary>
    /// Custom starts from an empty selection, so the choices open on the full option list.
    /// </summary>
    void BuildCustomChoices()
    {
        OptionFilter.SelectedIndex = 0;
        FilterOptions();
        UpdateCounts();
    }
}
