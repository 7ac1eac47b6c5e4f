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
            SetMode(ModeKind.Custom);
            if (!await ConfigureWorkFolderAsync(fromWelcome))
                return;
            if (!await LoadImageAsync(true))
            {
                // Only an entry from the welcome screen goes back there after a failed image load.
                if (fromWelcome)
                    await ShowWelcomeAsync();
                return;
            }
            BuildCustomChoices();
            // Set only after the image loads, so a failed or abandoned load keeps the previous
            // workDirectory.
            workDirectory = WorkspaceBox.Text.Trim();
            ShowStep(fromWelcome ? Step.CustomConfiguration : Step.Configuration, false);
    }
}
