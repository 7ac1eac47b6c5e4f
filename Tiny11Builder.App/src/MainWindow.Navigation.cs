/*
 * Runs the main window of a six-step wizard that turns a chosen Windows image into a reduced
 * installation ISO. It covers moving between steps, laying out the cards, and running long
 * operations. The constructor loads language catalogues, builds the page, wires events, can
 * restore a saved session given by a --restore argument, and then looks for the servicing tool.
 * GoStep shows one panel and refreshes the review or build text. AdvanceToAsync checks the choices
 * inside RunOperation before it moves forward. RunOperation owns the shared busy flag, the active
 * OperationRun and the progress timer, and it puts the page back in order after success or
 * failure. CreateRecipe and RestoreRecipe copy values between the controls and a BuildRecipe.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using System.Collections.Concurrent;
using Tiny11Builder.Core;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.Win32;
using UiColor = Windows.UI.Color;

namespace Tiny11Builder.App;

public sealed partial class MainWindow : Window
{
    readonly BuildEngine engine = new(new ProcessRunner(), new MediaSourceFactory(), new OfflineRegistry(), new ImageOperations(), new BuildHost());
    /// <summary>
    /// Holds one unselected choice for each catalogue option, in catalogue order. The constructor
    /// subscribes to every one of them.
    /// </summary>
    readonly List<OptionChoice> options = CleanupCatalog.Options.Select(o => new OptionChoice(o, false)).ToList();
    /// <summary>
    /// When this list has items, CreateRecipe takes its selected actions. When it is empty,
    /// CreateRecipe falls back to pendingActions, which RestoreRecipe fills from a saved recipe.
    /// </summary>
    List<InventoryChoice> inventory = [];
    ExpertAction[] pendingActions = [];
    string pendingSourcePath = "";
    string officialDownloadPage = OfficialImageDownloader.DownloadPage;
    string servicingTool = "";
    /// <summary>
    /// Looked up once when the field is initialised, and copied into OscdimgPath of every recipe
    /// CreateRecipe makes.
    /// </summary>
    string isoTool = ToolLocator.FindOscdimg();
    readonly BuildStageBoard board = new();
    readonly LiveLog liveLog = new(250);
    readonly List<string> servicingDiagnostics = [];
    /// <summary>
    /// The timer tick drains this queue through FlushBuildProgress(false). RunOperation drains it
    /// once more with true before it stops the timer.
    /// </summary>
    readonly ConcurrentQueue<BuildProgress> progressUpdates = new();
    readonly LatestProgress<DownloadProgress> downloadUpdates = new();
    /// <summary>
    /// Started and stopped by RunOperation, and also stopped when the window closes. Each tick
    /// flushes both build and download progress.
    /// </summary>
    readonly DispatcherTimer progressTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    readonly Windows.UI.ViewManagement.AccessibilitySettings accessibility = new();
    string noticeDetails = "";
    int activePhase = -1;
    readonly UpdatePackageSelection updatePackages = new();
    string languagePreference = "system";
    /// <summary>
    /// Per-user folder under local application data; the language preference file ui-language.json
    /// is read from here.
    /// </summary>
    readonly string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tiny11Builder");

    public MainWindow()
    {
        // The catalogue and preference are resolved before InitializeComponent, so UiText already
        // holds the chosen language when the page is created and Root.Language is set.
        languageCatalogs = LanguageCatalogs.Load(Path.Combine(AppContext.BaseDirectory, "Languages"));
        string? languageStartupProblem = null;
        try
        {
            languagePreference = LanguagePreference.Read(Path.Combine(dataDirectory, "ui-language.json")).Language;
            // A saved language with no available catalogue falls back to "system", which Resolve
            // then matches against the current UI culture.
            if (!languageCatalogs.IsAvailable(languagePreference)) languagePreference = "system";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            // Only these four failure types are caught. The message is kept and shown once the
            // page exists, and other exceptions escape the constructor.
            languageStartupProblem = error.Message;
        }
        UiText.Select(languageCatalogs.Resolve(languagePreference, CultureInfo.CurrentUICulture));
        InitializeComponent();
        Root.Language = UiText.Current.Info.Id;
        SetLanguageChoices();
        UpdatePackagesList.ItemsSource = updatePackages.Items;
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(TitleArea);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1200, 900));
        // Closing is refused while an operation runs. The warning says a cancellation is already
        // under way, or else tells the user to press the cancel button first.
        AppWindow.Closing += (_, args) =>
        {
            if (!busy) return;
            args.Cancel = true;
            ShowNotice("An operation is still running.", cancelRequested ? "It is being cancelled. Wait for it to stop before closing." : UiText.Format("App.WaitBeforeClosing", CancelPrompts.ButtonLabel), InfoBarSeverity.Warning);
        };
        WorkspaceBox.Text = @"C:\tiny11";
        SupportPurpose.Text = ProjectSupport.Purpose;
        // The default output name carries the local time as year, month, day, a dash, then hour,
        // minute and second, so each start gives a fresh name.
        OutputBox.Text = Path.Combine(WorkspaceBox.Text, $"tiny11-{DateTime.Now:yyyyMMdd-HHmmss}.iso");
        board.RefreshLanguage();
        BuildStages.ItemsSource = board.Stages;
        progressTimer.Tick += (_, _) => { FlushBuildProgress(false); DrainDownload(); };
        // The contrast state is read again whenever the theme changes and whenever the window is
        // activated.
        Root.ActualThemeChanged += (_, _) => ApplyContrast();
        Activated += (_, _) => ApplyContrast();
        Closed += (_, _) => progressTimer.Stop();
        LatestDownloadDescription.Text = UiText.Format("Download.DefaultDescription", HostArchitecture.ToUpperInvariant(), CultureInfo.CurrentUICulture.NativeName);
        foreach (OptionChoice choice in options)
            choice.PropertyChanged += (_, args) => { if (initialized && !applyingMode && choice.Option.CustomOnly && args.PropertyName == nameof(OptionChoice.Selected)) NativePayloadConsent.IsChecked = false; UpdateCounts(); };
        // Handlers guarded by initialized ignore events raised while the page is being built. From
        // here on, they act.
        initialized = true;
        ApplyContrast();
        ApplyMode();
        FilterOptions();
        GoStep(0);
        string[] startupArgs = Environment.GetCommandLineArgs();
        int restoreIndex = Array.IndexOf(startupArgs, "--restore");
        // The path must follow the --restore flag. A trailing --restore with no path is ignored.
        if (restoreIndex >= 0 && restoreIndex + 1 < startupArgs.Length)
        {
            try
            {
                // A file that deserialises to null is treated as an error. Any failure shows an
                // error notice and leaves the wizard on the welcome step.
                BuildRecipe restored = JsonSerializer.Deserialize<BuildRecipe>(File.ReadAllText(startupArgs[restoreIndex + 1]), JsonDefaults.Options) ?? throw new InvalidDataException("The saved session is empty.");
                RestoreRecipe(restored);
                ShowNotice("Session restored.", "Inspect the image again before continuing. No build starts automatically.");
            }
            catch (Exception error) { ShowNotice("Session could not be restored.", ErrorText.Reason(error), InfoBarSeverity.Error); }
        }
        UpdateCounts();
        UpdatePackageButtons();
        if (languageStartupProblem is not null || languageCatalogs.Problems.Count > 0)
        {
            // A failure to read the preference file is reported in preference to the list of
            // catalogue files that failed to load.
            ShowNotice(UiText.Get("Language.SomeFilesUnavailable"), UiText.Get("Language.EnglishFallback"), InfoBarSeverity.Warning, NoticeAction.CopyDetails,
                languageStartupProblem ?? string.Join("\n", languageCatalogs.Problems.Select(problem => problem.FileName + ": " + problem.Message)));
        }
        // If the tool search throws, a warning offers the tools page when the error calls for
        // servicing tools, and otherwise offers to copy the details.
        try { servicingTool = FindServicingTool(); if (SkippedImageTools) ShowNotice(UiText.Get("Tools.SomeSkipped"), UiText.Get("Tools.TrustedFallback"), InfoBarSeverity.Warning, NoticeAction.CopyDetails, string.Join("\n", servicingDiagnostics)); }
        catch (Exception error) { ShowNotice(UiText.Get("Tools.NotReady"), ErrorText.Reason(error), InfoBarSeverity.Warning, OperationOutcomes.RequiresServicingTools(error) ? NoticeAction.OpenTools : NoticeAction.CopyDetails, error.ToString()); }
    }

    bool HighContrast => accessibility.HighContrast;

    /// <summary>
    /// The caption buttons follow the page's theme, and take the system colours in high contrast.
    /// A change of contrast also re-applies the chosen theme, which high contrast overrides.
    /// </summary>
    void ApplyContrast()
    {
        bool high = HighContrast;
        var caption = AppWindow.TitleBar;
        caption.ButtonForegroundColor = high ? null : Root.ActualTheme == ElementTheme.Dark ? Colors.White : Colors.Black;
        caption.ButtonBackgroundColor = caption.ButtonInactiveBackgroundColor = high ? null : Colors.Transparent;
        // Caption colours are set on every call. The theme is reset only when the contrast state
        // differs from the last one applied, so entering high contrast forces Default and leaving
        // it restores the chosen theme.
        if (appliedContrast == high) return;
        appliedContrast = high;
        Root.RequestedTheme = high ? ElementTheme.Default : ChosenTheme;
    }

    /// <summary>
    /// The theme choices are System, Light and Dark, the order of ElementTheme.
    /// </summary>
    ElementTheme ChosenTheme => (ElementTheme)Math.Max(0, ThemeChoice.SelectedIndex);

    /// <summary>
    /// While high contrast is on, only the combo box changes. ApplyContrast applies ChosenTheme
    /// once contrast turns off.
    /// </summary>
    void OnThemeChanged(object sender, SelectionChangedEventArgs args)
    {
        // ActualThemeChanged then recolours the caption buttons through ApplyContrast.
        if (initialized && !HighContrast) Root.RequestedTheme = ChosenTheme;
    }

    /// <summary>
    /// The array index is the step number: 0 welcome through 5 build. GoStep shows the panel whose
    /// index equals the step.
    /// </summary>
    FrameworkElement[] Panels => [WelcomePanel, SourcePanel, CleanupPanel, SettingsPanel, ReviewPanel, BuildPanel];
    /// <summary>
    /// Assumes the mode combo box lists its items in BuildMode order.
    /// </summary>
    BuildMode SelectedMode => (BuildMode)ModeChoice.SelectedIndex;
    /// <summary>
    /// Core applies for the Core mode, or for Custom when its core switch is on.
    /// </summary>
    bool UsesCore => SelectedMode == BuildMode.Tiny11Core || (SelectedMode == BuildMode.Custom && CustomCoreCheck.IsOn);
    /// <summary>
    /// Any OS architecture other than Arm64 is reported as x64.
    /// </summary>
    static string HostArchitecture => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    void OnContentSizeChanged(object sender, SizeChangedEventArgs args) => UpdateWelcomeLayout();

    void OnContentViewChanged(object sender, ScrollViewerViewChangedEventArgs args) =>
        StepNumber.Opacity = 0.1 * Math.Clamp(1 - ContentScroller.VerticalOffset / 32, 0, 1);

    void UpdateWelcomeLayout()
    {
        // Returns until all five named containers exist, since size events can arrive while the
        // page is still being built.
        if (WelcomePanel is null || ModeCards is null || RemovalModeCards is null || ReviewCards is null || SourceCards is null) return;
        Thickness padding = ContentScroller.Padding;
        WelcomePanel.MinHeight = Math.Max(0, ContentScroller.ActualHeight - padding.Top - padding.Bottom);
        // Cards stack when the width inside the padding is under 560. For example, 600 wide with
        // 24 padding on each side leaves 552, so they stack.
        bool stackedCards = ContentScroller.ActualWidth - padding.Left - padding.Right < 560;
        ArrangeModeCards(ModeCards, [RegularModeCard, CoreModeCard, CustomModeCard], stackedCards);
        ArrangeModeCards(RemovalModeCards, [Tiny11Selection, CoreSelection, CustomSelection], stackedCards);
        ArrangeSourceCards(ContentScroller.ActualWidth - padding.Left - padding.Right);

        // Wide layout is a two-by-two grid: rows 0 and 1 auto, rows 2 and 3 collapsed, so card 3
        // lands in column 1, row 1. Stacked layout is one column of four rows.
        ReviewCards.ColumnDefinitions[1].Width = stackedCards ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        FrameworkElement[] reviewCards = [ReviewImageCard, ReviewModeCard, ReviewPathsCard, ReviewOptionsCard];
        for (int index = 0; index < reviewCards.Length; index++)
        {
            ReviewCards.RowDefinitions[index].Height = stackedCards || index < 2 ? GridLength.Auto : new GridLength(0);
            Grid.SetColumn(reviewCards[index], stackedCards ? 0 : index % 2);
            Grid.SetRow(reviewCards[index], stackedCards ? index : index / 2);
        }
    }

    private void ArrangeSourceCards(double width)
    {
        // At an inner width of 960 or more, the local media card moves beside the first card into
        // column 1, row 0. Below that it sits in row 1.
        bool sideBySide = width >= 960;
        SourceCards.ColumnDefinitions[1].Width = sideBySide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        SourceCards.RowDefinitions[1].Height = sideBySide ? new GridLength(0) : GridLength.Auto;
        Grid.SetColumn(LocalMediaCard, sideBySide ? 1 : 0);
        Grid.SetRow(LocalMediaCard, sideBySide ? 0 : 1);
    }

    /// <summary>
    /// The container needs at least as many column and row definitions as cards. Wide gives star
    /// columns in one star row. Stacked gives one star column and auto rows, with the spare columns
    /// and rows set to zero.
    /// </summary>
    static void ArrangeModeCards(Grid container, FrameworkElement[] cards, bool stacked)
    {
        container.ColumnSpacing = stacked ? 0 : 16;
        container.RowSpacing = stacked ? 12 : 0;
        for (int index = 0; index < cards.Length; index++)
        {
            container.ColumnDefinitions[index].Width = index == 0 || !stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            container.RowDefinitions[index].Height = stacked ? GridLength.Auto : index == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            Grid.SetColumn(cards[index], stacked ? 0 : index);
            Grid.SetRow(cards[index], stacked ? index : 0);
        }
    }

    void GoStep(int value)
    {
        // Focus is captured before the old panel collapses and restored through the dispatcher
        // queue, once the new layout has run.
        Control? focused = CurrentFocus();
        step = value;
        reached = Math.Max(reached, value);
        for (int index = 0; index < Panels.Length; index++) Panels[index].Visibility = index == value ? Visibility.Visible : Visibility.Collapsed;
        // The navigating flag keeps OnRailChanged from treating this programmatic selection as a
        // user request.
        navigating = true; StepRail.SelectedIndex = value; navigating = false;
        StepNumber.Text = (value + 1).ToString(CultureInfo.InvariantCulture);
        StepNumber.Opacity = 0.1;
        UpdateWelcomeLayout();
        // Scrolls to the top with animation disabled.
        ContentScroller.ChangeView(null, 0, null, true);
        if (value == 4) UpdateReview();
        // The build step's description is made from a fresh recipe, so it reflects the controls as
        // they are now.
        if (value == 5) UpdateBuildDescription(CreateRecipe());
        UpdateNavigation();
        DispatcherQueue.TryEnqueue(() => RestoreFocus(focused));
    }

    /// <summary>
    /// Cancel shows only while an operation runs, Resume only on the build step of a stopped build
    /// that kept its saved progress, and Next names what it does on the build step.
    /// </summary>
    void UpdateNavigation()
    {
        BackButton.IsEnabled = !busy && step > 0;
        NextButton.IsEnabled = !busy;
        CancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        CancelButton.IsEnabled = busy && !cancelRequested;
        CancelHint.Text = busy ? CancelPrompts.For(runningKind).Hint : "";
        ResumeRunButton.Visibility = !busy && step == 5 && stoppedRun is not null && stoppedHasCheckpoint ? Visibility.Visible : Visibility.Collapsed;
        // Label choice: a completed build gives New build, steps 0–4 give Next, a stopped resume
        // run with a job file gives Resume build, and anything else gives Start build.
        ActionLabel.Text = UiText.Get(completed ? "Navigation.NewBuild" : step < 5 ? "Common.Next"
            : stoppedRun == OperationKind.Resume && resumeJobFile is not null ? "Navigation.ResumeBuild" : "Navigation.StartBuild");
        ActionArrow.Visibility = step < 5 ? Visibility.Visible : Visibility.Collapsed;
        // The hint shows on the sources step until an inspected image is supported.
        NavigationHint.Text = step == Step.Sources && image?.IsSupported != true ? UiText.Get("Navigation.InspectFirst") : "";
        ResumeButton.IsEnabled = RecoverButton.IsEnabled = !busy;
        ExportInventoryButton.IsEnabled = !busy && inventory.Count > 0;
        UpdatePackageButtons();
    }

    async void OnRailChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignores events raised before start-up or by GoStep, as well as a cleared selection or a
        // reselection of the current step.
        if (!initialized || navigating || StepRail.SelectedIndex < 0 || StepRail.SelectedIndex == step) return;
        int target = StepRail.SelectedIndex;
        navigating = true;
        // The rail is put back on the current step at once, so it moves only when GoStep later
        // succeeds.
        StepRail.SelectedIndex = step;
        navigating = false;
        // When no expert acknowledgement is needed, the consent counts as given.
        bool expertAccepted = !RequiresExpertAcknowledgement || ExpertAccepted;
        if (!StepNavigation.CanSelect(target, step, reached, image?.IsSupported == true, expertAccepted, busy, completed, modalOpen))
        {
            // The warning is skipped while busy or while a dialog is open. It asks for an
            // inspection when the target is configuration or later and there is no supported
            // image.
            if (!busy && !modalOpen) ShowNotice(UiText.Get("Navigation.StepNotReady"), image?.IsSupported != true && target >= Step.Configuration ? UiText.Get("Navigation.InspectFirst") : UiText.Get("Navigation.CompletePrevious"), InfoBarSeverity.Warning);
            return;
        }
        // Going back jumps directly. Going forward runs the same checks as Next.
        if (target < step) GoStep(target); else await AdvanceToAsync(target);
    }

    void OnBack(object sender, RoutedEventArgs args) { if (!busy && !modalOpen && step > 0) GoStep(step - 1); }

    /// <summary>
    /// The tag must parse and be a defined mode. Enum.TryParse accepts a numeric tag such as "7",
    /// but IsDefined then rejects it and the error notice shows.
    /// </summary>
    async void OnModeCardClick(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        if (sender is Button { Tag: string tag } && Enum.TryParse<BuildMode>(tag, out BuildMode mode) && Enum.IsDefined(mode))
        {
            // Custom goes through EnterCustomAsync; the other modes select the mode and open the
            // sources step.
            if (mode == BuildMode.Custom) await EnterCustomAsync(fromWelcome: true);
            else { ModeChoice.SelectedIndex = (int)mode; GoStep(Step.Sources); }
            return;
        }
        ShowNotice("Build mode could not be selected.", "The selected card does not identify a valid build mode.", InfoBarSeverity.Error);
    }

    /// <summary>
    /// Same tag rule as the welcome cards, but an invalid tag is ignored silently and the step does
    /// not change.
    /// </summary>
    async void OnRemovalModeClick(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        if (sender is Button { Tag: string tag } && Enum.TryParse<BuildMode>(tag, out BuildMode mode) && Enum.IsDefined(mode))
        {
            if (mode == BuildMode.Custom) await EnterCustomAsync(fromWelcome: false);
            else ModeChoice.SelectedIndex = (int)mode;
        }
    }

    async void OnNext(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        // After a finished build, this clears completion and core consent, keeps the output folder
        // with a new timestamped name, resets the build page and returns to sources.
        if (completed) { completed = false; coreAcknowledged = false; UpdateModePresentation(); OutputBox.Text = Path.Combine(Path.GetDirectoryName(OutputBox.Text)!, $"tiny11-{DateTime.Now:yyyyMMdd-HHmmss}.iso"); ResetBuildPage(); GoStep(Step.Sources); return; }
        // On the build step this resumes the saved job when the stopped run was a resume with a
        // job file, and otherwise starts a new build.
        if (step == 5) await (stoppedRun == OperationKind.Resume && resumeJobFile is { } file ? ResumeJobAsync(file) : StartBuildAsync());
        else await AdvanceToAsync(step + 1);
    }
    private async Task AdvanceToAsync(int target)
    {
        // Moves only forward, and only to steps up to 5.
        if (busy || modalOpen || target <= step || target >= 6) return;
        // Core consent is asked once, when moving to step 3 or later. Declining records the status
        // and stays on the current step without running any checks.
        if (target >= 3 && UsesCore && !coreAcknowledged)
        { coreAcknowledged = await ShowInteractiveDialogAsync(UiText.Get("Core.ConsentTitle"), UiText.Get("Core.ConsentBody"), UiText.Get("Core.Agree")); CoreConsentStatus.Text = UiText.Get(coreAcknowledged ? "Core.Accepted" : "Core.NotAccepted"); if (!coreAcknowledged) return; }
        // The checks get stricter with the target: configuration needs a validated image, step 3
        // valid options, and step 4 tools, safe paths and host checks. Any throw keeps the current
        // step and is reported by RunOperation.
        await RunOperation(OperationKind.Check, async token =>
        {
            Working(UiText.Get("Navigation.CheckingChoices"));
            if (target >= Step.Configuration && image is null) throw new InvalidOperationException(UiText.Get("Navigation.InspectFirst"));
            if (target >= Step.Configuration) image!.Validate();
            if (target >= 3) CreateRecipe().ValidateOptions();
            if (target >= 4)
            {
                await EnsureToolsAsync(token);
                BuildRecipe recipe = CreateRecipe();
                PathSafety.Validate(recipe);
                WindowsImage? selectedImage = image;
                // The recipe and image are taken on the UI thread. Only the tool and image checks
                // on the host run in the background, and they can be cancelled.
                await Task.Run(() => { new BuildHost().ValidateTools(recipe); new BuildHost().ValidateImage(recipe, selectedImage); }, token);
            }
            token.ThrowIfCancellationRequested();
            // A cancel requested after the checks finish still stops the step change.
            GoStep(target);
        });
    }
    /// <summary>
    /// Takes a snapshot of the controls. The image index is 1 when nothing is inspected, and the
    /// enum fields rely on the combo boxes listing items in enum order.
    /// </summary>
    BuildRecipe CreateRecipe() => new()
    {
        SourcePath = SourcePathBox.Text.Trim(), ImageIndex = image?.Index ?? 1, WorkspacePath = WorkspaceBox.Text.Trim(), OutputPath = OutputBox.Text.Trim(),
        DismPath = servicingTool, OscdimgPath = isoTool, Mode = SelectedMode, Flavor = UsesCore ? BuildFlavor.Core : BuildFlavor.Tiny11,
        CoreAcknowledged = coreAcknowledged, ExpertAcknowledged = ExpertAccepted, SelectedOptions = options.Where(o => o.Selected).Select(o => o.Option.Id).ToArray(),
        ExpertActions = inventory.Count > 0 ? inventory.Where(i => i.Selected).Select(i => i.Action).ToArray() : pendingActions,
        Compression = (Compression)CompressionChoice.SelectedIndex, CompactInstallation = CompactCheck.IsOn, EnableNetFx3 = NetFxCheck.IsOn,
        PreferLocalAccount = LocalAccountCheck.IsOn, KeepWorkingFiles = KeepFilesCheck.IsOn, TurboMode = TurboCheck.IsOn,
        RemoveRedundantData = RedundantDataCheck.IsOn, OmitNetFx3SetupPayload = OmitSetupCheck.IsOn, UpdatePackages = updatePackages.Paths,
        IsoSizeLimitBytes = SelectedMode == BuildMode.Custom ? recipeIsoSizeLimit : null,
        ShrinkBootImage = SelectedMode == BuildMode.Custom && ShrinkBootCheck.IsChecked == true
    };

    /// <summary>
    /// Puts a saved recipe on the page. The mode is applied first, which clears the earlier
    /// choices and consents; consents are never restored, so they are given again. The image is
    /// inspected again, and the recipe's edition is remembered for its source.
    /// </summary>
    void RestoreRecipe(BuildRecipe recipe)
    {
        BuildMode mode = CleanupCatalog.ModeForRecipe(recipe);
        // The mode index is set under applyingMode. ApplyMode then runs with the flag cleared and
        // resets the earlier choices.
        applyingMode = true;
        ModeChoice.SelectedIndex = (int)mode;
        applyingMode = false;
        ApplyMode();
        // The flag stays set while options change, so the option handler does not clear the native
        // payload consent during a restore.
        applyingMode = true;
        SourcePathBox.Text = recipe.SourcePath;
        WorkspaceBox.Text = recipe.WorkspacePath;
        OutputBox.Text = recipe.OutputPath;
        pendingSourcePath = recipe.SourcePath;
        pendingImageIndex = recipe.ImageIndex;
        // Clears the inspected image, so the user must inspect again. The pending path and index
        // keep the recipe's edition for that source.
        ClearSelectedImage();
        RecipeSelection.ApplyGroups(options, recipe.SelectedOptions);
        pendingActions = recipe.ExpertActions;
        ExpertPanel.Visibility = pendingActions.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Core flavour is stored on the switch only for Custom; the Core mode already implies it.
        CustomCoreCheck.IsOn = mode == BuildMode.Custom && recipe.Flavor == BuildFlavor.Core;
        CompressionChoice.SelectedIndex = (int)recipe.Compression;
        CompactCheck.IsOn = recipe.CompactInstallation;
        NetFxCheck.IsOn = recipe.EnableNetFx3;
        LocalAccountCheck.IsOn = recipe.PreferLocalAccount;
        KeepFilesCheck.IsOn = recipe.KeepWorkingFiles;
        TurboCheck.IsOn = recipe.TurboMode;
        RedundantDataCheck.IsOn = recipe.RemoveRedundantData;
        OmitSetupCheck.IsOn = recipe.OmitNetFx3SetupPayload;
        updatePackages.Replace(recipe.UpdatePackages);
        recipeIsoSizeLimit = recipe.IsoSizeLimitBytes;
        ShrinkBootCheck.IsChecked = recipe.ShrinkBootImage;
        applyingMode = false;
        UpdateModePresentation();
        FilterOptions();
        UpdateCounts();
    }

    /// <summary>
    /// A recipe file leaves empty paths to the ones on the page. With useCustom it is loaded as
    /// Custom, whatever mode it was saved in.
    /// </summary>
    Task LoadRecipeAsync(bool useCustom) => RunOperation(OperationKind.Choose, async _ =>
    {
        // Cancelling the picker leaves the page unchanged. Read and bind errors are reported
        // through RunOperation.
        if (await PickFile(".json") is not { } path) return;
        // The page's current recipe supplies any paths the file leaves empty.
        RestoreRecipe(RecipeSelection.BindPaths(RecipeSelection.Read(path, useCustom), CreateRecipe()));
        ShowNotice(UiText.Get("Recipe.Loaded"), UiText.Get("Recipe.InspectAgain"));
    });

    async void OnLoadRecipe(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        await LoadRecipeAsync(false);
    }

    /// <summary>
    /// Write validates the recipe first, so an invalid one is reported and never saved.
    /// </summary>
    async void OnSaveRecipe(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        await RunOperation(OperationKind.Choose, async _ =>
        {
            // The recipe is taken before the picker opens, so it reflects the page as it was when
            // Save was pressed.
            BuildRecipe recipe = CreateRecipe();
            if (await PickSaveFile("tiny11-recipe", ".json") is not { } path) return;
            recipe.Write(path);
            ShowNotice(UiText.Get("Recipe.Saved"), path);
        });
    }

    async Task RunOperation(OperationKind kind, Func<CancellationToken, Task> action)
    {
        // A second request while one runs is dropped silently. Only one operation and one
        // OperationRun exist at a time.
        if (busy) return;
        OperationRun operation = new(kind);
        busy = true; active = operation; Control? previousFocus = null;
        try
        {
            previousFocus = CurrentFocus();
            progressTimer.Start();
            Notice.IsOpen = false;
            // Navigation is refreshed after busy is set, so Back and Next disable and Cancel
            // shows.
            UpdateNavigation();
            await action(operation.Token);
            operation.Record(OperationEnd.Succeeded(kind));
        }
        catch (Exception error)
        {
            OperationOutcome outcome = Describe(kind, error);
            operation.Record(OperationEnd.From(outcome));
            try
            {
                // The stopped state always shows first. Tool errors then add a notice that opens
                // the tools page, and download service errors add one that opens the official
                // download page.
                ShowStopped(kind, outcome);
                if (OperationOutcomes.RequiresServicingTools(error)) ShowNotice(outcome.Title, outcome.FullMessage, InfoBarSeverity.Error, NoticeAction.OpenTools, outcome.Details);
                else if (OperationOutcomes.DownloadServiceProblem(error) is { } download)
                {
                    officialDownloadPage = download.OfficialPage;
                    ShowNotice(outcome.Title, download.Message, InfoBarSeverity.Error, NoticeAction.OpenOfficialDownload, outcome.Details);
                }
            }
            catch (Exception displayError)
            {
                // If showing the outcome fails, one combined notice is tried. If that fails too,
                // it falls back to ReportUiFailure.
                try { ShowNotice("The operation did not complete.", ErrorText.Reason(error) + " " + displayError.Message, InfoBarSeverity.Error); }
                catch (Exception) { ReportUiFailure("The outcome could not be shown.", displayError); }
            }
        }
        finally
        {
            // A last flush with true shows updates queued after the final tick, before the timer
            // stops.
            try { FlushBuildProgress(true); DrainDownload(); } catch (Exception error) { ReportUiFailure("The last progress could not be shown.", error); }
            progressTimer.Stop();
            // Busy is cleared before the page is reset, so UpdateNavigation enables the buttons
            // again.
            busy = false; active = null;
            try
            {
                StopBuildActivity();
                // Focus returns to where it was before, unless a dialog is open.
                ClearWorking(); UpdateNavigation(); if (!modalOpen) RestoreFocus(previousFocus);
            }
            catch (Exception error) { ReportUiFailure("The page could not be reset after the operation.", error); }
            finally { operation.Settle(); }
        }
    }
    /// <summary>
    /// Either consent box satisfies the expert acknowledgement.
    /// </summary>
    private bool ExpertAccepted => ExpertConsent.IsChecked == true || NativePayloadConsent.IsChecked == true;
    /// <summary>
    /// Acknowledgement is needed for any selected Custom-only option, or for selected inventory
    /// actions. When there is no inventory, any pending restored actions also need it.
    /// </summary>
    private bool RequiresExpertAcknowledgement =>
        options.Any(option => option.Selected && option.Option.CustomOnly) || (inventory.Count > 0 ? inventory.Any(item => item.Selected) : pendingActions.Length > 0);

    /// <summary>
    /// With both set, this gives the shrink line, a newline, then the limit line. With neither set,
    /// it gives an empty string.
    /// </summary>
    static string CustomMediaSummary(BuildRecipe recipe) =>
        (recipe.ShrinkBootImage ? UiText.Get("CustomMedia.ShrinkBoot") + "\n" : "") +
        (recipe.IsoSizeLimitBytes is { } limit ? UiText.Format("CustomMedia.ReviewLimit", limit) : "");

    void OnClearRecipeLimit(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        // Drops a limit that came from a loaded recipe, so Custom recipes carry no size limit
        // until another is loaded.
        recipeIsoSizeLimit = null;
        UpdateCounts();
    }

    /// <summary>
    /// Gives Other when no operation is active, which is what the cancel prompts use while idle.
    /// </summary>
    OperationKind runningKind => active?.Kind ?? OperationKind.Other;
    /// <summary>
    /// False when no operation is active.
    /// </summary>
    bool cancelRequested => active?.CancelRequested == true;
}
