/*
 * Drives the main window's workflow from language and mode choice through component selection,
 * review, and the build, resume and recover runs. Changing a language or a mode rebuilds the
 * affected text and lists, with the changingLanguage and applyingMode flags silencing the
 * selection handlers while the code sets controls itself. Expert selections live in the loaded
 * inventory, or in pendingActions while no inventory is loaded, and both feed the counts and the
 * recipe. Build progress is enqueued into progressUpdates by the reporter handed to the engine,
 * then drained by FlushBuildProgress into the stage board, bars and log. The result, workDirectory
 * and stopped-run fields are kept so that a language change or a later resume can redraw or reuse
 * them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System.ComponentModel;
using Tiny11Builder.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using WinRT.Interop;
using Path = System.IO.Path;

namespace Tiny11Builder.App;

public sealed partial class MainWindow : Window
{
    void SetLanguageChoices()
    {
        // Assigning ItemsSource and SelectedItem raises SelectionChanged, so this flag makes
        // OnLanguageChanged ignore those events until the list is rebuilt.
        changingLanguage = true;
        // The "system" entry always leads, followed by every available catalog. First throws if no
        // Id matches languagePreference, ignoring case.
        var choices = new[] { new LanguageInfo("system", UiText.Get("Language.System")) }
            .Concat(languageCatalogs.Available).ToArray();
        LanguageChoice.ItemsSource = choices;
        LanguageChoice.SelectedItem = choices.First(choice => choice.Id.Equals(
            languagePreference, StringComparison.OrdinalIgnoreCase));
        changingLanguage = false;
    }

    void OnLanguageChanged(object sender, SelectionChangedEventArgs args)
    {
        // Ignores events before initialization, events raised by SetLanguageChoices itself, and
        // selections that are not a LanguageInfo.
        if (!initialized || changingLanguage || LanguageChoice.SelectedItem is not LanguageInfo info) return;
        // While a run or dialog is active the change is refused: rebuilding the list reselects the
        // saved preference.
        if (busy || modalOpen)
        {
            SetLanguageChoices();
            return;
        }
        // The old catalog and the current label and notice texts are captured before switching,
        // because text produced at run time can only be translated by Relocalize against the
        // catalog that produced it.
        var oldCatalog = UiText.Current;
        var liveFeedback = new[] { ImageBadge, LatestDownloadDescription, DownloadStatus, BuildHeading, CurrentStage, CurrentMessage, ToolStatus }
            .Select(label => (label, label.Text)).ToArray();
        var oldNotice = (Notice.Title, Notice.Message);
        languagePreference = info.Id;
        // The preference, together with the current UI culture, resolves to the catalog that
        // becomes current.
        UiText.Select(languageCatalogs.Resolve(languagePreference, CultureInfo.CurrentUICulture));
        Root.Language = UiText.Current.Info.Id;
        foreach (var (label, text) in liveFeedback) label.Text = UiText.Relocalize(oldCatalog, text);
        Notice.Title = UiText.Relocalize(oldCatalog, oldNotice.Title);
        Notice.Message = UiText.Relocalize(oldCatalog, oldNotice.Message);
        SupportPurpose.Text = ProjectSupport.Purpose;
        // The badge is rebuilt from the image itself, replacing whatever Relocalize gave it at the
        // loop above.
        ImageBadge.Text = image is null ? UiText.Get("Image.NoneSelected") : UiText.Format("Image.Badge", image.Name, image.Architecture, image.Version.Build);
        // The description is replaced only while it still equals the default text of the old
        // catalog. Any other text keeps its relocalized form.
        if (LatestDownloadDescription.Text == oldCatalog.Format(
            "Download.DefaultDescription", HostArchitecture.ToUpperInvariant(), CultureInfo.CurrentUICulture.NativeName))
        {
            LatestDownloadDescription.Text = UiText.Format("Download.DefaultDescription", HostArchitecture.ToUpperInvariant(),
                                                           CultureInfo.CurrentUICulture.NativeName);
        }
        // Rebuilt so the "system" entry is labelled in the new language and the new preference
        // stays selected.
        SetLanguageChoices();
        foreach (var choice in options) choice.RefreshLanguage();
        foreach (var choice in inventory) choice.RefreshLanguage();
        board.RefreshLanguage();
        UpdateModePresentation();
        FilterOptions();
        FilterInventory();
        UpdateCounts();
        UpdatePackageButtons();
        HistoryCount.Text = StageSummary.Describe(board);
        // The review and build-page texts come from the recipe, so each is rebuilt only when its
        // step is the one shown.
        if (step == 4) UpdateReview();
        if (step == 5) UpdateBuildDescription(CreateRecipe());
        // A finished build redraws its completion texts and metrics from the stored result flags,
        // since the stage loop above replaced them with generic text.
        if (completed && result is not null)
        {
            BuildHeading.Text = UiText.FromEnglish("ISO created");
            CurrentStage.Text = UiText.Get("Progress.Complete");
            OverallStep.Text = UiText.FromEnglish("All stages done");
            RenderResultMetrics(result, resultResumed, resultTurbo, resultUpdateCount);
        }
        else if (stoppedRun is { } interruptedRun)
        {
            // The heading distinguishes cancelled from stopped runs, and names the run as Resume
            // or Build.
            BuildHeading.Text = UiText.Format(stoppedWasCancelled ? "Build.CancelledHeading" : "Build.StoppedHeading",
                UiText.FromEnglish(interruptedRun == OperationKind.Resume ? "Resume" : "Build"));
        }
        // activePhase is -1 until a stage has been applied. The stage number is shown one-based,
        // so activePhase 2 reads as stage 3 of board.Stages.Length.
        if (!completed && activePhase >= 0) OverallStep.Text =
            UiText.Format("Progress.StageCount", activePhase + 1, board.Stages.Length);
        // The preference is saved to ui-language.json in dataDirectory. IO and access failures
        // only raise a warning notice, and any other exception propagates.
        try { new LanguagePreference(languagePreference).Write(Path.Combine(dataDirectory, "ui-language.json")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { ShowNotice(UiText.Get("Language.NotSaved"), ErrorText.Reason(exception), InfoBarSeverity.Warning); }
        // A catalog that lacks keys still loads, and the user is told how many keys are missing.
        if (UiText.Current.MissingKeys.Count > 0)
            ShowNotice(UiText.Get("Language.IncompleteTitle"),
                UiText.Format("Language.IncompleteBody", UiText.Current.MissingKeys.Count), InfoBarSeverity.Informational);
    }

    string? FindServicingTool()
    {
        // Cleared on each search so the tooltip, the log and SkippedImageTools reflect only the
        // latest lookup. Each message is also logged with a [Tools] prefix.
        servicingDiagnostics.Clear();
        return ToolLocator.FindDism(message =>
        {
            servicingDiagnostics.Add(message);
            liveLog.Add("[Tools] " + message);
        });
    }

    /// <summary>
    /// True when any diagnostic starts with "Skipped installed DISM" by ordinal comparison. This
    /// decides whether the fallback note is added to ToolStatus.
    /// </summary>
    bool SkippedImageTools => servicingDiagnostics.Any(message =>
        message.StartsWith("Skipped installed DISM", StringComparison.Ordinal));

    async Task EnsureToolsAsync(CancellationToken token)
    {
        // DISM is located locally and may be null. oscdimg is fetched or reused under
        // dataDirectory\tools with a client disposed when the method returns.
        servicingTool = FindServicingTool();
        using var client = OfficialImageDownloader.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(60);
        // Progress text is posted through DispatcherQueue.TryEnqueue, so the label is updated on
        // the window's dispatcher.
        isoTool = await new OscdimgAcquirer(client).EnsureAsync(Path.Combine(dataDirectory, "tools"),
            new UiProgress<string>(text => DispatcherQueue.TryEnqueue(() => ToolStatus.Text = text)), token);
        ToolStatus.Text = UiText.FromEnglish("Image and ISO tools ready.")
            + (SkippedImageTools ? " " + UiText.Get("Tools.TrustedFallback") : "");
        // The tooltip lists every diagnostic line from this lookup, one per line.
        ToolTipService.SetToolTip(ToolStatus, string.Join("\n", servicingDiagnostics));
    }

    void OnModeChanged(object sender, SelectionChangedEventArgs args)
    {
        // applyingMode is set while ApplyMode changes controls, so a mode change cannot re-enter
        // it.
        if (!initialized || applyingMode) return;
        ApplyMode();
    }

    void ApplyMode()
    {
        // While the flag is set, OnChoicesChanged and OnCustomCoreChanged return early. The
        // presentation and counts are then updated once at the end.
        applyingMode = true;
        // Options follow the preset's ids. Expert selections, pending actions, core and consent
        // toggles, the recipe size limit and the boot shrink are all reset, so no choice carries
        // over from another mode.
        var ids = CleanupCatalog.ForMode(SelectedMode);
        foreach (var option in options) option.Selected = ids.Contains(option.Option.Id);
        foreach (var item in inventory) item.Selected = false;
        pendingActions = [];
        CustomCoreCheck.IsOn = false;
        coreAcknowledged = false;
        ExpertConsent.IsChecked = false;
        NativePayloadConsent.IsChecked = false;
        // A null limit hides RecipeLimitPanel in UpdateCounts.
        recipeIsoSizeLimit = null;
        ShrinkBootCheck.IsChecked = false;
        applyingMode = false;
        UpdateModePresentation();
        UpdateCounts();
    }

    static void MarkChoice(Button card, bool selected)
    {
        // The style is looked up from application resources. ItemStatus lets assistive technology
        // announce whether the card is selected.
        card.Style = (Style)Application.Current.Resources[selected ? "ModeCardSelected" : "ModeCard"];
        AutomationProperties.SetItemStatus(card, UiText.Get(selected ? "Common.Selected" : "Common.NotSelected"));
    }

    /// <summary>
    /// Any mode other than Tiny11 or Tiny11Core is labelled Custom.
    /// </summary>
    static string ModeName(BuildMode mode) => UiText.Get(mode switch
    {
        BuildMode.Tiny11 => "Mode.Tiny11",
        BuildMode.Tiny11Core => "Mode.Tiny11Core",
        _ => "Mode.Custom"
    });

    /// <summary>
    /// Marks the chosen mode's cards and shows what belongs to it: the preset preview for a preset,
    /// the custom choices and media settings for Custom, and the Core warning and consent whenever
    /// Core removals apply.
    /// </summary>
    void UpdateModePresentation()
    {
        BuildMode mode = SelectedMode;
        bool custom = mode == BuildMode.Custom;
        // Both the card set and the selection set are marked, so the two stay in agreement.
        MarkChoice(RegularModeCard, mode == BuildMode.Tiny11);
        MarkChoice(CoreModeCard, mode == BuildMode.Tiny11Core);
        MarkChoice(CustomModeCard, custom);
        MarkChoice(Tiny11Selection, mode == BuildMode.Tiny11);
        MarkChoice(CoreSelection, mode == BuildMode.Tiny11Core);
        MarkChoice(CustomSelection, custom);
        ModeDescription.Text = UiText.Get(mode switch
        {
            BuildMode.Tiny11 => "Cleanup.Tiny11Details",
            BuildMode.Tiny11Core => "Cleanup.CoreDetails",
            _ => "Cleanup.CustomDetails"
        });
        SourceMode.Text = UiText.Format("Source.Mode", ModeName(mode));
        CoreWarning.IsOpen = UsesCore;
        CoreConsentStatus.Visibility = UsesCore ? Visibility.Visible : Visibility.Collapsed;
        CoreConsentStatus.Text = UiText.Get(coreAcknowledged ? "Core.Accepted" : "Core.NotAccepted");
        PresetPreview.Visibility = custom ? Visibility.Collapsed : Visibility.Visible;
        PresetCoreDetails.Visibility = mode == BuildMode.Tiny11Core ? Visibility.Visible : Visibility.Collapsed;
        PresetCoreDetails.Text = UiText.Get("Preset.CoreDetails");
        // The preset preview is a snapshot list of the selected options. It is cleared for Custom.
        PresetOptionsList.ItemsSource = custom ? null : options.Where(option => option.Selected).ToList();
        CustomChoices.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        CustomMediaSettings.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnChoicesChanged(object sender, RoutedEventArgs args)
    {
        if (!initialized || applyingMode) return;
        UpdateCounts();
    }

    void OnCustomCoreChanged(object sender, RoutedEventArgs args)
    {
        if (!initialized || applyingMode) return;
        // Any change to the Custom core toggle withdraws the earlier acknowledgment, so consent
        // has to be given again.
        coreAcknowledged = false;
        UpdateModePresentation();
        UpdateCounts();
    }

    void OnOptionFilterChanged(object sender, SelectionChangedEventArgs args)
    {
        if (initialized) FilterOptions();
    }

    /// <summary>
    /// The filter's items are All, Selected, Apps, Features, Settings and Files, in that order.
    /// </summary>
    void FilterOptions()
    {
        // An index of -1, for no selection, or 0 falls through to the default and shows every
        // option. Index 3 also includes capabilities.
        int filter = OptionFilter.SelectedIndex;
        OptionsList.ItemsSource = options.Where(choice => filter switch
        {
            1 => choice.Selected,
            2 => choice.Option.Kind == OptionKind.App,
            3 => choice.Option.Kind is OptionKind.Feature or OptionKind.Capability,
            4 => choice.Option.Kind == OptionKind.Policy,
            5 => choice.Option.Kind == OptionKind.File,
            _ => true
        }).ToList();
    }

    void UpdateCounts()
    {
        if (!initialized) return;
        // With an inventory loaded, its selected items are counted. Otherwise the pending actions
        // kept from an earlier inventory are counted, so 3 pending actions and no inventory give
        // 3.
        var inventoryCount = inventory.Count > 0 ? inventory.Count(i => i.Selected) : pendingActions.Length;
        SelectionCount.Text = UiText.Format("Removals.SelectionCount", options.Count(o => o.Selected), inventoryCount);
        ExpertCount.Text = UiText.Format("Inventory.Count", inventory.Count, inventoryCount);
        // The native payload warning and consent appear only in Custom mode when any selected
        // option is CustomOnly.
        bool nativeSelected = SelectedMode == BuildMode.Custom && options.Any(option => option.Selected && option.Option.CustomOnly);
        NativePayloadWarning.IsOpen = nativeSelected;
        NativePayloadConsent.Visibility = nativeSelected ? Visibility.Visible : Visibility.Collapsed;
        // The limit panel shows only in Custom mode with a size limit set.
        RecipeLimitPanel.Visibility = SelectedMode == BuildMode.Custom && recipeIsoSizeLimit is not null
            ? Visibility.Visible : Visibility.Collapsed;
        RecipeLimitText.Text = recipeIsoSizeLimit is { } limitBytes
            ? UiText.Format("CustomMedia.ReviewLimit", limitBytes) : "";
        // Navigation is updated last, so it sees the counts and consent state just set.
        UpdateNavigation();
    }

    async void OnOpenExpert(object sender, RoutedEventArgs args)
    {
        // Listing components is possible only in Custom mode, with no run or dialog active and an
        // inspected image.
        if (busy || modalOpen || SelectedMode != BuildMode.Custom) return;
        if (image is null) { ShowNotice("Inspect an image first.", "Select an edition before listing its components.", InfoBarSeverity.Warning); return; }
        // Declining the dialog ends the handler before anything runs.
        if (!await ShowInteractiveDialogAsync("Protected components are included",
            "This inventory includes boot drivers, security, licensing, system apps and component payloads. Removing them can make Windows unbootable, insecure or impossible to update. Protected packages may refuse removal. Direct payload removal is unsupported.\n\nContinue only for isolated testing, with backups and a known-good installer.",
            "Inspect components")) return;
        await RunOperation(OperationKind.Inventory, async token =>
        {
            Working("Listing image components…");
            // Both acknowledgments are set only on this copy used for listing; the page's own
            // consent state is untouched.
            var recipe = CreateRecipe() with { CoreAcknowledged = true, ExpertAcknowledged = true };
            var loaded = await Task.Run(() => engine.InventoryAsync(recipe, BuildProgressReporter(), token), token);
            // Earlier selections come from the loaded inventory if there is one, or else from the
            // pending actions.
            var previous = inventory.Count > 0
                ? inventory.Where(i => i.Selected).Select(i => i.Action).ToArray()
                : pendingActions;
            inventory = loaded.Select(item =>
            {
                var choice = new InventoryChoice(item);
                // A selection is restored when Kind and Identity match. ModeIndex 0 means Remove,
                // and any other mode maps to 1.
                var restored = previous.FirstOrDefault(a => a.Kind == item.Kind && a.Identity == item.Identity);
                if (restored is not null)
                {
                    choice.Selected = true;
                    choice.ModeIndex = restored.Mode == ExpertActionMode.Remove ? 0 : 1;
                }
                // Every item's change recomputes the counts, keeping the summary in step with the
                // checkboxes.
                choice.PropertyChanged += (_, _) => UpdateCounts();
                return choice;
            }).ToList();
            // The restored selections now live in the inventory, so the pending copy is emptied.
            pendingActions = [];
            ExpertPanel.Visibility = Visibility.Visible;
            // Checked because the user has just accepted the protected-components dialog.
            ExpertConsent.IsChecked = true;
            FilterInventory();
            UpdateCounts();
            // The listing succeeded, but when the located DISM cannot service this image the list
            // is reported as read-only.
            if (!ToolLocator.SupportsServicing(recipe.DismPath, image))
                ShowNotice("Component list loaded read-only.", "The installed tools could list this image, but building it requires newer Windows ADK Deployment Tools. Install them and reopen the app before building.", InfoBarSeverity.Warning, NoticeAction.OpenTools);
            else ShowNotice("Component list loaded.", "Existing selections were preserved. Check the individual items you want to remove or disable.", InfoBarSeverity.Informational);
        });
    }

    void ClearInventory(bool preserveSelections = false)
    {
        // With preserveSelections, the selected actions, or the existing pending ones when no
        // inventory is loaded, become pendingActions. Otherwise every expert choice is dropped.
        var pending = preserveSelections
            ? inventory.Count > 0 ? inventory.Where(item => item.Selected).Select(item => item.Action).ToArray() : pendingActions
            : [];
        inventory = [];
        pendingActions = pending;
        InventoryList.ItemsSource = null;
        // The panel stays visible while any pending action remains, so kept selections are still
        // shown.
        ExpertPanel.Visibility = pending.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Consents and the core acknowledgment are reset whether or not selections are kept.
        ExpertConsent.IsChecked = false;
        NativePayloadConsent.IsChecked = false;
        coreAcknowledged = false;
        UpdateCounts();
    }

    void OnInventorySearchChanged(object sender, TextChangedEventArgs args)
    {
        if (initialized) FilterInventory();
    }

    void OnInventoryFilterChanged(object sender, SelectionChangedEventArgs args)
    {
        if (initialized) FilterInventory();
    }

    /// <summary>
    /// The filter's items are All, Selected, Apps, Features, Packages and Protected, in that
    /// order. The search matches an item's name or detail, ignoring case.
    /// </summary>
    void FilterInventory()
    {
        // An empty search matches every item, since Contains is true for an empty string.
        string search = InventorySearch.Text.Trim();
        int filter = InventoryFilter.SelectedIndex;
        // The kind filter and the text search must both pass. Index -1 or 0 applies no kind
        // filter.
        InventoryList.ItemsSource = inventory.Where(choice => filter switch
        {
            1 => choice.Selected,
            2 => choice.Item.Kind is ImageItemKind.ProvisionedApp or ImageItemKind.SystemApp,
            3 => choice.Item.Kind is ImageItemKind.Feature or ImageItemKind.Capability,
            4 => choice.Item.Kind == ImageItemKind.Package,
            5 => choice.Item.Protected,
            _ => true
        } && (choice.Title.Contains(search, StringComparison.OrdinalIgnoreCase) || choice.Detail.Contains(search, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    void OnClearExpert(object sender, RoutedEventArgs args)
    {
        // Clears the selections of a loaded inventory and any pending actions alike.
        foreach (var item in inventory) item.Selected = false;
        pendingActions = [];
        UpdateCounts();
    }

    static string OnOff(bool value) => UiText.Get(value ? "Common.On" : "Common.Off");
    static string YesNo(bool value) => UiText.Get(value ? "Common.Yes" : "Common.No");
    /// <summary>
    /// Any compression other than Recovery or Maximum is labelled Fast.
    /// </summary>
    static string CompressionLabel(Compression value) => UiText.Get(value switch
    {
        Compression.Recovery => "Compression.Recovery",
        Compression.Maximum => "Compression.Maximum",
        _ => "Compression.Fast"
    });

    static string UpdatePackagesSummary(BuildRecipe recipe) =>
        UiText.Format("Updates.ReviewCount", recipe.UpdatePackages.Length) +
        (recipe.UpdatePackages.Length == 0
            ? ""
            : "\n" + string.Join("\n", recipe.UpdatePackages.Select((path, index) =>
                $"{index + 1}. {Path.GetFileName(path)}")));

    /// <summary>
    /// Shows the recipe that Next will build, card by card, and the whole of it as one text.
    /// </summary>
    void UpdateReview()
    {
        // The recipe is built once and every card is derived from it. The mode card gains a line
        // when SetupLabels.Legacy returns text.
        BuildRecipe recipe = CreateRecipe();
        ReviewImage.Text = image is null ? UiText.Get("Image.NoneSelected") : UiText.Format("Image.Badge", image.Name, image.Architecture, image.Version.Build);
        ReviewMode.Text = UiText.Format("Review.ModeSummary", ModeName(SelectedMode), YesNo(recipe.CoreAcknowledged), YesNo(recipe.ExpertAcknowledged))
            + (SetupLabels.Legacy(recipe) is { } legacy ? "\n" + legacy : "");
        // TrimEnd removes the trailing newline when the custom media summary is empty.
        ReviewRemovals.Text = (UiText.Format("Removals.SelectionCount", recipe.SelectedOptions.Length, recipe.ExpertActions.Length) + "\n" + CustomMediaSummary(recipe)).TrimEnd();
        ReviewPaths.Text = UiText.Format("Review.PathsSummary", recipe.SourcePath, recipe.WorkspacePath, recipe.OutputPath);
        ReviewOptions.Text = UiText.Format("Review.OptionsSummary", CompressionLabel(recipe.Compression), OnOff(recipe.CompactInstallation),
            OnOff(recipe.EnableNetFx3), OnOff(recipe.PreferLocalAccount), OnOff(recipe.KeepWorkingFiles), OnOff(recipe.TurboMode),
            OnOff(recipe.RemoveRedundantData), OnOff(recipe.OmitNetFx3SetupPayload)) + "\n" + UpdatePackagesSummary(recipe);
        // The full text joins the five cards with blank lines between them.
        ReviewText.Text = string.Join("\n\n", ReviewImage.Text, ReviewMode.Text, ReviewRemovals.Text, ReviewPaths.Text, ReviewOptions.Text);
    }

    void UpdateBuildDescription(BuildRecipe recipe)
    {
        // The legacy reason is appended only when SetupLabels returns one.
        BuildDescription.Text = UiText.FromEnglish(BuildDescriptionText)
            + (SetupLabels.LegacyReason(recipe) is { } legacyReason
                ? UiText.Format("Build.LegacyDescription", legacyReason) : "")
            + "\n" + CustomMediaSummary(recipe);
    }

    void ResetBuildPage()
    {
        // The board, counters, result and stopped state are reset, so nothing from an earlier run
        // shows on the page.
        board.Reset();
        activePhase = -1;
        // Progress still queued from an earlier run is discarded instead of being applied to the
        // new board.
        while (progressUpdates.TryDequeue(out _)) { }
        result = null;
        workDirectory = null;
        stoppedRun = null;
        stoppedHasCheckpoint = false;
        ResultPanel.Visibility = Visibility.Collapsed;
        ResultWarnings.IsOpen = false;
        liveLog.Clear();
        // The new log starts with the latest tool diagnostics, then renders at once.
        foreach (var message in servicingDiagnostics) liveLog.Add("[Tools] " + message);
        RefreshLog(true);
        BuildHeading.Text = UiText.FromEnglish("Build");
        CurrentStage.Text = UiText.FromEnglish("Waiting to start");
        CurrentMessage.Text = UiText.FromEnglish("No changes have been made.");
        BuildGlyph.Glyph = "\uE7C5";
        BuildActivity.IsActive = false;
        CurrentBar.IsIndeterminate = false;
        CurrentBar.Value = 0;
        OverallBar.Value = 0;
        OverallPercent.Text = "0%";
        OverallStep.Text = "";
        CurrentPercent.Text = "";
        HistoryCount.Text = StageSummary.Describe(board);
    }

    /// <summary>
    /// A fresh build of the recipe on the page. The tools are located or fetched first, and the
    /// paths are checked again, since they can change after the review.
    /// </summary>
    Task StartBuildAsync() => RunOperation(OperationKind.Build, async token =>
    {
        // The page is reset and the heading set before tools are located, so the user sees the run
        // start during the tool download.
        ResetBuildPage();
        BeginBuildRun(UiText.Get("Build.RunningHeading"));
        await EnsureToolsAsync(token);
        // The recipe is created only after the tools are ready.
        BuildRecipe recipe = CreateRecipe();
        PathSafety.Validate(recipe);
        // A stop of this build is resumed from its own job, not from an earlier one.
        resumeJobFile = null;
        // The engine runs on the thread pool and reports through a new reporter that enqueues into
        // progressUpdates.
        BuildResult built = await Task.Run(() => engine.BuildAsync(recipe, BuildProgressReporter(), token), token);
        // false records that this was a fresh build rather than a resume.
        ShowBuildResult(built, false, recipe.TurboMode, recipe.UpdatePackages.Length);
    });

    /// <summary>
    /// Continues a stopped build from its job.json. The job is read and described before anything
    /// runs; its choices stay as saved, and only the tools are this machine's.
    /// </summary>
    async Task ResumeJobAsync(string jobFile)
    {
        // Inspect takes JobCheckpoint.Exists as its test for saved progress. A null Recipe means
        // the job cannot resume, and a null Problem shows as an empty message.
        ResumeCandidate candidate = ResumeSupport.Inspect(jobFile, JobCheckpoint.Exists);
        if (candidate.Recipe is not { } saved)
        {
            ShowNotice(UiText.Get("Resume.NotPossible"), candidate.Problem ?? "", InfoBarSeverity.Warning);
            return;
        }
        // The saved choices are described and confirmed before any run starts.
        if (!await ShowInteractiveDialogAsync(UiText.Get("Resume.ConfirmTitle"), ResumeSupport.Describe(saved), UiText.Get("Resume.Start"))) return;
        await RunOperation(OperationKind.Resume, async token =>
        {
            // A build finished earlier no longer describes the page once another run starts.
            completed = false;
            // The run moves to step 5 before resetting the page.
            GoStep(5);
            ResetBuildPage();
            UpdateBuildDescription(saved);
            BeginBuildRun(UiText.Get("Build.ResumingHeading"));
            // Kept so that Next resumes this job again after a stop, with its logs in reach.
            resumeJobFile = candidate.JobFile;
            workDirectory = candidate.JobDirectory;
            await EnsureToolsAsync(token);
            // Only the tool paths are replaced; every other saved choice is kept.
            BuildRecipe recipe = saved with { DismPath = servicingTool, OscdimgPath = isoTool };
            BuildResult built = await Task.Run(() => engine.ResumeAsync(candidate.JobFile, recipe, BuildProgressReporter(), token), token);
            ShowBuildResult(built, true, recipe.TurboMode, recipe.UpdatePackages.Length);
        });
    }

    async void OnResume(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen) return;
        // A cancelled file picker yields null, and nothing happens.
        if (await PickFile(".json") is { } jobFile) await ResumeJobAsync(jobFile);
    }

    /// <summary>
    /// Resumes the build that just stopped, from the job folder it kept.
    /// </summary>
    async void OnResumeStopped(object sender, RoutedEventArgs args)
    {
        // Does nothing while busy, while a dialog is open, or when no job folder is known.
        if (busy || modalOpen || workDirectory is not { } work) return;
        await ResumeJobAsync(Path.Combine(work, ResumeSupport.JobFileName));
    }

    /// <summary>
    /// Cleans up an interrupted job: its mount is discarded and its working files are deleted. A
    /// job with saved progress is discarded only once the user confirms losing it.
    /// </summary>
    async void OnRecover(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen || await PickFile(".json") is not { } jobFile) return;
        // The job's folder comes from its full path. A path with no parent gives an empty string.
        string directory = Path.GetDirectoryName(Path.GetFullPath(jobFile)) ?? "";
        // A job with a checkpoint needs confirmation before its progress is discarded. A job
        // without one is recovered with discard false and no prompt.
        bool discard = JobCheckpoint.Exists(directory);
        if (discard && !await ShowInteractiveDialogAsync(UiText.Get("Recover.DiscardTitle"), UiText.Get("Recover.DiscardBody"), UiText.Get("Recover.Discard"))) return;
        await RunOperation(OperationKind.Recover, async token =>
        {
            Working(UiText.Get("Recover.Working"));
            // An unfound tool becomes an empty string rather than null, and Validate checks it
            // against dism.exe before RecoverAsync runs.
            servicingTool = FindServicingTool() ?? "";
            await Task.Run(() => ToolLocator.Validate(servicingTool, "dism.exe"), token);
            await Task.Run(() => engine.RecoverAsync(jobFile, servicingTool, token, discard), token);
            // A recovered job has no saved progress left to resume.
            if (directory == workDirectory) stoppedHasCheckpoint = false;
            ShowNotice(UiText.Get("Recover.Done"), directory);
        });
    }

    void BeginBuildRun(string heading)
    {
        BuildHeading.Text = UiText.FromEnglish(heading);
        BuildActivity.IsActive = true;
        CurrentBar.IsIndeterminate = true;
    }

    void ShowBuildResult(BuildResult built, bool resumed, bool turbo, int updateCount)
    {
        // Remaining queued progress is applied with the log forced before the completion texts
        // overwrite the stage text.
        FlushBuildProgress(true);
        result = built;
        workDirectory = built.WorkDirectory;
        ResultPath.Text = built.IsoPath;
        ResultHash.Text = built.Sha256;
        // These flags are stored so that OnLanguageChanged can redraw the metrics later.
        resultResumed = resumed;
        resultTurbo = turbo;
        resultUpdateCount = updateCount;
        RenderResultMetrics(built, resumed, turbo, updateCount);
        var warnings = built.Warnings;
        if (warnings.Count > 0)
            active?.NoteWarning(UiText.FromEnglish("The ISO was saved with warnings. See the warnings on the page."));
        ResultWarnings.IsOpen = warnings.Count > 0;
        // At most four warnings are shown, each summarized to 200 characters. Six warnings give
        // four bullets and one bullet for the remaining 2.
        if (warnings.Count > 0)
            ResultWarnings.Message = string.Join("\n", warnings.Take(4).Select(w => "• " + ErrorText.Summary(w, 200))) +
                                     (warnings.Count > 4 ? "\n• " + UiText.Format("Result.MoreWarnings", warnings.Count - 4) : "");
        ResultPanel.Visibility = Visibility.Visible;
        BuildHeading.Text = UiText.FromEnglish("ISO created");
        CurrentStage.Text = UiText.FromEnglish("Complete");
        BuildActivity.IsActive = false;
        BuildGlyph.Glyph = "\uE73E";
        // A resumed run reports only the phases it ran, so the earlier ones are marked done before
        // the board completes.
        if (resumed) board.MarkEarlierPhasesDone();
        board.Complete();
        OverallBar.Value = 100;
        OverallPercent.Text = "100%";
        OverallStep.Text = UiText.FromEnglish("All stages done");
        CurrentPercent.Text = "100%";
        HistoryCount.Text = StageSummary.Describe(board);
        CurrentBar.IsIndeterminate = false;
        CurrentBar.Value = 100;
        CurrentMessage.Text = UiText.FromEnglish(warnings.Count > 0
            ? "The ISO was saved with warnings. See the skipped work and other details below."
            : "The ISO and build report have been saved. Test the ISO in a VM before use.");
        // Completion clears the stopped state, so the page no longer offers to resume.
        stoppedRun = null;
        stoppedHasCheckpoint = false;
        completed = true;
    }

    void RenderResultMetrics(BuildResult built, bool resumed, bool turbo, int updateCount)
    {
        // The size is in GiB: 5,368,709,120 bytes gives 5.0. A missing ISO leaves the size empty.
        var iso = File.Exists(built.IsoPath) ? UiText.Format("Result.IsoSize", new FileInfo(built.IsoPath).Length / 1_073_741_824.0) : "";
        var metrics = new List<string> {
            UiText.Format("Result.Duration", UiText.Get(resumed ? "Result.ResumedBuild" : turbo ? "Result.TurboBuild" : "Result.StandardBuild"),
                built.Duration.TotalMinutes, resumed ? UiText.Get("Result.InTotal") : "", iso) };
        // The removed-data line, in MiB, is omitted only for a resumed build that reports zero for
        // both amounts.
        if (!resumed || built.RemovedLogicalBytes > 0 || built.OmittedSetupBytes > 0)
            metrics.Add(UiText.Format("Result.RemovedData", built.RemovedLogicalBytes / 1_048_576.0, built.OmittedSetupBytes / 1_048_576.0));
        if (updateCount > 0) metrics.Add(UiText.Format("Result.UpdateResults", updateCount));
        // The size and limit are shown in bytes, and only when a limit was set and the ISO exists.
        if (built.IsoSizeLimitBytes is { } metricLimit && File.Exists(built.IsoPath))
            metrics.Add(UiText.Format("CustomMedia.ResultSize", new FileInfo(built.IsoPath).Length, metricLimit));
        metrics.Add(UiText.Get("Result.TimingsSaved"));
        ResultMetrics.Text = string.Join("\n", metrics);
    }

    /// <summary>
    /// Applies the queued progress to the stage board and the page, and hands each update to an
    /// open cancel prompt. force renders the log even while it is hidden or being read.
    /// </summary>
    void FlushBuildProgress(bool force)
    {
        // Drains everything queued so far, in order.
        while (progressUpdates.TryDequeue(out BuildProgress? progress))
        {
            cancelFlow?.Observe(progress);
            // Updates carrying only a percent are console progress bars, which are not logged.
            if ((progress.Detail ?? (progress.Percent is null ? progress.Message : null)) is { } line) liveLog.Add(line);
            // Every update reaches the board and the log. Only those with a stage index of 0 or
            // more and an OperationId move the bars and labels.
            int phase = board.Apply(progress);
            if (phase < 0 || progress.OperationId is null) continue;
            activePhase = phase;
            (double start, double end) = BuildProgressText.Range(progress.Stage);
            OverallBar.Value = start + (end - start) * board.Stages[phase].Fraction(progress);
            OverallPercent.Text = $"{OverallBar.Value:0}%";
            OverallStep.Text = UiText.Format("Progress.StageCount", phase + 1, board.Stages.Length);
            CurrentStage.Text = board.Stages[phase].Title;
            CurrentMessage.Text = UiText.FromEnglish(progress.Message);
            // Updates without a percent leave the current bar as it was.
            if (progress.Percent is { } percent)
            {
                CurrentBar.IsIndeterminate = false;
                CurrentBar.Value = percent;
                CurrentPercent.Text = $"{percent:0}%";
            }
            HistoryCount.Text = StageSummary.Describe(board);
        }
        // The log is rendered once per batch rather than once per update.
        RefreshLog(force);
    }

    /// <summary>
    /// The log is rendered while the details are open and no text in it is selected, or when
    /// forced, and then scrolled to its newest line once laid out.
    /// </summary>
    void RefreshLog(bool force)
    {
        // TryRender decides from whether the details are open, whether text is selected, and
        // force. When it returns false the shown text stays unchanged.
        if (!liveLog.TryRender(BuildDetails.IsExpanded, BuildLog.SelectionLength > 0, force, out string text)) return;
        BuildLog.Text = text;
        // The scroller is found once, by a search of the log's visual tree, and then cached.
        logScroller ??= FindScroller(BuildLog);
        // The scroll is queued so that it runs after the new text is laid out, and it jumps
        // without animation.
        DispatcherQueue.TryEnqueue(() => logScroller?.ChangeView(null, logScroller.ScrollableHeight, null, true));
    }

    static ScrollViewer? FindScroller(DependencyObject parent)
    {
        // The search is depth-first in child order and returns the first ScrollViewer it finds.
        for (int index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
            if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, index) is var child && (child as ScrollViewer ?? FindScroller(child)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Lines that arrived while the log was closed are rendered once, as it opens.
    /// </summary>
    void OnDetailsExpanding(Expander sender, ExpanderExpandingEventArgs args) => RefreshLog(true);

    /// <summary>
    /// Rendering pauses while text is selected, and catches up once the selection is cleared.
    /// </summary>
    void OnLogSelectionChanged(object sender, RoutedEventArgs args)
    {
        // Rendering resumes only once the selection is empty, without forcing.
        if (BuildLog.SelectionLength == 0) RefreshLog(false);
    }

    /// <summary>
    /// Every call returns a new reporter, and all of them feed the shared progressUpdates queue
    /// that FlushBuildProgress drains.
    /// </summary>
    IProgress<BuildProgress> BuildProgressReporter() => new UiProgress<BuildProgress>(progressUpdates.Enqueue);
}
