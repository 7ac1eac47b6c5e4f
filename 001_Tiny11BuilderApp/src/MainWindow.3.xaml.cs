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
        // The flag stops the ItemsSource and SelectedItem assignments below from re-entering
        // OnLanguageChanged as a user choice.
        changingLanguage = true;
        var choices = new[] { new LanguageInfo("system", UiText.Get("Language.System")) }
            .Concat(languageCatalogs.Available).ToArray();
        LanguageChoice.ItemsSource = choices;
        // First throws unless languagePreference is "system" or one of the available catalog ids.
        LanguageChoice.SelectedItem = choices.First(choice => choice.Id.Equals(
            languagePreference, StringComparison.OrdinalIgnoreCase));
        changingLanguage = false;
    }

    void OnLanguageChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!initialized || changingLanguage || LanguageChoice.SelectedItem is not LanguageInfo info) return;
        // Changing the language mid-run or under a dialog is refused. Rebuilding the choices puts
        // the selection back on the stored preference.
        if (busy || modalOpen)
        {
            SetLanguageChoices();
            return;
        }
        var oldCatalog = UiText.Current;
        // Texts are captured before the catalog switch because Relocalize needs the old catalog to
        // map each shown string into the new one.
        var liveFeedback = new[] { ImageBadge, LatestDownloadDescription, DownloadStatus, BuildHeading, CurrentStage, CurrentMessage, ToolStatus }
            .Select(label => (label, label.Text)).ToArray();
        var oldNotice = (Notice.Title, Notice.Message);
        languagePreference = info.Id;
        UiText.Select(languageCatalogs.Resolve(languagePreference, CultureInfo.CurrentUICulture));
        Root.Language = UiText.Current.Info.Id;
        foreach (var (label, text) in liveFeedback) label.Text = UiText.Relocalize(oldCatalog, text);
        Notice.Title = UiText.Relocalize(oldCatalog, oldNotice.Title);
        Notice.Message = UiText.Relocalize(oldCatalog, oldNotice.Message);
        SupportPurpose.Text = ProjectSupport.Purpose;
        ImageBadge.Text = image is null ? UiText.Get("Image.NoneSelected") : UiText.Format("Image.Badge", image.Name, image.Architecture, image.Version.Build);
        // The default description is replaced only if it still equals the old catalog's default
        // text. Any other description is left as it was.
        if (LatestDownloadDescription.Text == oldCatalog.Format(
            "Download.DefaultDescription", HostArchitecture.ToUpperInvariant(), CultureInfo.CurrentUICulture.NativeName))
        {
            LatestDownloadDescription.Text = UiText.Format("Download.DefaultDescription", HostArchitecture.ToUpperInvariant(),
                                                           CultureInfo.CurrentUICulture.NativeName);
        }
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
        if (step == 4) UpdateReview();
        if (step == 5) UpdateBuildDescription(CreateRecipe());
        if (completed && result is not null)
        {
            BuildHeading.Text = UiText.FromEnglish("ISO created");
            CurrentStage.Text = UiText.Get("Progress.Complete");
            OverallStep.Text = UiText.FromEnglish("All stages done");
            RenderResultMetrics(result, resultResumed, resultTurbo, resultUpdateCount);
        }
        else if (stoppedRun is { } interruptedRun)
        {
            BuildHeading.Text = UiText.Format(stoppedWasCancelled ? "Build.CancelledHeading" : "Build.StoppedHeading",
                UiText.FromEnglish(interruptedRun == OperationKind.Resume ? "Resume" : "Build"));
        }
        // activePhase is -1 when no stage is running. It is 0-based, so activePhase 2 of 7 stages
        // shows as stage 3 of 7.
        if (!completed && activePhase >= 0) OverallStep.Text =
            UiText.Format("Progress.StageCount", activePhase + 1, board.Stages.Length);
        // A failed save only warns. The new language stays in effect for this session.
        try { new LanguagePreference(languagePreference).Write(Path.Combine(dataDirectory, "ui-language.json")); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { ShowNotice(UiText.Get("Language.NotSaved"), ErrorText.Reason(exception), InfoBarSeverity.Warning); }
        if (UiText.Current.MissingKeys.Count > 0)
            ShowNotice(UiText.Get("Language.IncompleteTitle"),
                UiText.Format("Language.IncompleteBody", UiText.Current.MissingKeys.Count), InfoBarSeverity.Informational);
    }

    string? FindServicingTool()
    {
        servicingDiagnostics.Clear();
        return ToolLocator.FindDism(message =>
        {
            servicingDiagnostics.Add(message);
            liveLog.Add("[Tools] " + message);
        });
    }

    /// <summary>
    /// This matches the exact wording of the ToolLocator diagnostic, using an ordinal comparison,
    /// so a change to that message silently turns this off.
    /// </summary>
    bool SkippedImageTools => servicingDiagnostics.Any(message =>
        message.StartsWith("Skipped installed DISM", StringComparison.Ordinal));

    async Task EnsureToolsAsync(CancellationToken token)
    {
        servicingTool = FindServicingTool();
        using var client = OfficialImageDownloader.CreateClient();
        // Each request through this client gives up after 60 seconds.
        client.Timeout = TimeSpan.FromSeconds(60);
        isoTool = await new OscdimgAcquirer(client).EnsureAsync(Path.Combine(dataDirectory, "tools"),
            new UiProgress<string>(text => DispatcherQueue.TryEnqueue(() => ToolStatus.Text = text)), token);
        ToolStatus.Text = UiText.FromEnglish("Image and ISO tools ready.")
            + (SkippedImageTools ? " " + UiText.Get("Tools.TrustedFallback") : "");
        ToolTipService.SetToolTip(ToolStatus, string.Join("\n", servicingDiagnostics));
    }

    void OnModeChanged(object sender, SelectionChangedEventArgs args)
    {
        if (!initialized || applyingMode) return;
        ApplyMode();
    }

    void ApplyMode()
    {
        // While applyingMode is set, the change handlers below return early. The presentation and
        // counts are refreshed once at the end instead of once per reset.
        applyingMode = true;
        var ids = CleanupCatalog.ForMode(SelectedMode);
        foreach (var option in options) option.Selected = ids.Contains(option.Option.Id);
        foreach (var item in inventory) item.Selected = false;
        // Switching mode discards expert choices, consents, the size limit and the boot option. A
        // new mode never inherits acknowledgements given under another mode.
        pendingActions = [];
        CustomCoreCheck.IsOn = false;
        coreAcknowledged = false;
        ExpertConsent.IsChecked = false;
        NativePayloadConsent.IsChecked = false;
        recipeIsoSizeLimit = null;
        ShrinkBootCheck.IsChecked = false;
        applyingMode = false;
        UpdateModePresentation();
        UpdateCounts();
    }

    static void MarkChoice(Button card, bool selected)
    {
        card.Style = (Style)Application.Current.Resources[selected ? "ModeCardSelected" : "ModeCard"];
        AutomationProperties.SetItemStatus(card, UiText.Get(selected ? "Common.Selected" : "Common.NotSelected"));
    }

    void OnChoicesChanged(object sender, RoutedEventArgs args)
    {
        if (!initialized || applyingMode) return;
        UpdateCounts();
    }

    void OnCustomCoreChanged(object sender, RoutedEventArgs args)
    {
        if (!initialized || applyingMode) return;
        coreAcknowledged = false;
        UpdateModePresentation();
        UpdateCounts();
    }

    void OnOptionFilterChanged(object sender, SelectionChangedEventArgs args)
    {
        if (initialized) FilterOptions();
    }

    void UpdateCounts()
    {
        if (!initialized) return;
        // Before an inventory is loaded, the count comes from pendingActions carried over by
        // ClearInventory(preserveSelections: true).
        var inventoryCount = inventory.Count > 0 ? inventory.Count(i => i.Selected) : pendingActions.Length;
        SelectionCount.Text = UiText.Format("Removals.SelectionCount", options.Count(o => o.Selected), inventoryCount);
        ExpertCount.Text = UiText.Format("Inventory.Count", inventory.Count, inventoryCount);
        // The native payload warning and its consent appear only in Custom mode with at least one
        // CustomOnly option selected.
        bool nativeSelected = SelectedMode == BuildMode.Custom && options.Any(option => option.Selected && option.Option.CustomOnly);
        NativePayloadWarning.IsOpen = nativeSelected;
        NativePayloadConsent.Visibility = nativeSelected ? Visibility.Visible : Visibility.Collapsed;
        RecipeLimitPanel.Visibility = SelectedMode == BuildMode.Custom && recipeIsoSizeLimit is not null
            ? Visibility.Visible : Visibility.Collapsed;
        RecipeLimitText.Text = recipeIsoSizeLimit is { } limitBytes
            ? UiText.Format("CustomMedia.ReviewLimit", limitBytes) : "";
        ExportInventoryButton.IsEnabled = !busy && inventory.Count > 0;
        UpdateNavigation();
    }

    async void OnOpenExpert(object sender, RoutedEventArgs args)
    {
        if (busy || modalOpen || SelectedMode != BuildMode.Custom) return;
        if (image is null) { ShowNotice("Inspect an image first.", "Select an edition before listing its components.", InfoBarSeverity.Warning); return; }
        if (!await Confirm("Protected components are included",
            "This inventory includes boot drivers, security, licensing, system apps and component payloads. Removing them can make Windows unbootable, insecure or impossible to update. Protected packages may refuse removal. Direct payload removal is unsupported.\n\nContinue only for isolated testing, with backups and a known-good installer.",
            "Inspect components")) return;
        await RunOperation(OperationKind.Inventory, async token =>
        {
            Working("Listing image components…");
            // Both acknowledgements are forced on for the listing only, since the user has just
            // confirmed the dialog. `with` leaves CreateRecipe's result unchanged.
            var recipe = CreateRecipe() with { CoreAcknowledged = true, ExpertAcknowledged = true };
            var loaded = await Task.Run(() => engine.InventoryAsync(recipe, BuildProgressReporter(), token), token);
            // Earlier selections must be captured before the inventory is replaced, either from
            // the live list or from pendingActions.
            var previous = inventory.Count > 0
                ? inventory.Where(i => i.Selected).Select(i => i.Action).ToArray()
                : pendingActions;
            inventory = loaded.Select(item =>
            {
                var choice = new InventoryChoice(item);
                // Items are matched on Kind and Identity together. ModeIndex 0 means Remove, and 1
                // means any other mode.
                var restored = previous.FirstOrDefault(a => a.Kind == item.Kind && a.Identity == item.Identity);
                if (restored is not null)
                {
                    choice.Selected = true;
                    choice.ModeIndex = restored.Mode == ExpertActionMode.Remove ? 0 : 1;
                }
                // Any change to an item, including its selection or mode, refreshes the counts.
                choice.PropertyChanged += (_, _) => UpdateCounts();
                return choice;
            }).ToList();
            // Pending actions are now held by the restored items, so they are cleared to avoid
            // being counted twice.
            pendingActions = [];
            ExpertPanel.Visibility = Visibility.Visible;
            ExpertConsent.IsChecked = true;
            FilterInventory();
            UpdateCounts();
            if (!ToolLocator.SupportsServicing(recipe.DismPath, image))
                ShowNotice("Component list loaded read-only.", "The installed tools could list this image, but building it requires newer Windows ADK Deployment Tools. Install them and reopen the app before building.", InfoBarSeverity.Warning, NoticeAction.OpenTools);
            else ShowNotice("Component list loaded.", "Existing selections were preserved. Check the individual items you want to remove or disable.", InfoBarSeverity.Informational);
        });
    }

    void ClearInventory(bool preserveSelections = false)
    {
        // With preserveSelections, the selected actions survive as pendingActions until the next
        // listing, and the panel stays visible if there are any. Consents are reset in either
        // case.
        var pending = preserveSelections
            ? inventory.Count > 0 ? inventory.Where(item => item.Selected).Select(item => item.Action).ToArray() : pendingActions
            : [];
        inventory = [];
        pendingActions = pending;
        InventoryList.ItemsSource = null;
        ExpertPanel.Visibility = pending.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ExpertConsent.IsChecked = false;
        NativePayloadConsent.IsChecked = false;
        coreAcknowledged = false;
        UpdateCounts();
    }

    void OnInventoryFilterChanged(object sender, TextChangedEventArgs args)
    {
        if (initialized) FilterInventory();
    }

    void OnInventoryFilterSelection(object sender, SelectionChangedEventArgs args)
    {
        if (initialized) FilterInventory();
    }

    void OnClearExpert(object sender, RoutedEventArgs args)
    {
        foreach (var item in inventory) item.Selected = false;
        pendingActions = [];
        UpdateCounts();
    }

    static string OnOff(bool value) => UiText.Get(value ? "Common.On" : "Common.Off");
    static string YesNo(bool value) => UiText.Get(value ? "Common.Yes" : "Common.No");
    /// <summary>
    /// Any value other than Recovery or Maximum is labelled Fast.
    /// </summary>
    static string CompressionLabel(Compression value) => UiText.Get(value switch
    {
        Compression.Recovery => "Compression.Recovery",
        Compression.Maximum => "Compression.Maximum",
        _ => "Compression.Fast"
    });

    /// <summary>
    /// Packages are listed 1-based by file name under the count line. With no packages, only the
    /// count line is shown.
    /// </summary>
    static string UpdatePackagesSummary(BuildRecipe recipe) =>
        UiText.Format("Updates.ReviewCount", recipe.UpdatePackages.Length) +
        (recipe.UpdatePackages.Length == 0
            ? ""
            : "\n" + string.Join("\n", recipe.UpdatePackages.Select((path, index) =>
                $"{index + 1}. {Path.GetFileName(path)}")));

    void UpdateBuildDescription(BuildRecipe recipe)
    {
        BuildDescription.Text = UiText.FromEnglish(BuildDescriptionText)
            + (SetupLabels.LegacyReason(recipe) is { } legacyReason
                ? UiText.Format("Build.LegacyDescription", legacyReason) : "")
            + "\n" + CustomMediaSummary(recipe);
    }

    void ResetBuildPage()
    {
        board.Reset();
        activePhase = -1;
        // Draining the queue keeps progress left over from an earlier run from being applied to
        // the fresh board.
        while (progressUpdates.TryDequeue(out _)) { }
        result = null;
        workDirectory = null;
        stoppedRun = null;
        stoppedHasCheckpoint = false;
        ResultPanel.Visibility = Visibility.Collapsed;
        ResultWarnings.IsOpen = false;
        liveLog.Clear();
        // Tool diagnostics are put back after the clear so they always lead the log.
        foreach (var message in servicingDiagnostics) liveLog.Add("[Tools] " + message);
        RefreshLog(true);
        BuildHeading.Text = UiText.FromEnglish("Build");
        CurrentStage.Text = UiText.FromEnglish("Waiting to start");
        CurrentMessage.Text = UiText.FromEnglish("No changes have been made.");
        BuildGlyph.Glyph = "\uE7C5";
        BuildActivity.IsActive = false;
        BuildBar.IsIndeterminate = false;
        BuildBar.Value = 0;
        OverallBar.Value = 0;
        BuildPercent.Text = "0%";
        OverallStep.Text = "";
        CurrentPercent.Text = "";
        HistoryCount.Text = StageSummary.Describe(board);
    }

    void BeginBuildRun(string heading)
    {
        BuildHeading.Text = UiText.FromEnglish(heading);
        BuildActivity.IsActive = true;
        BuildBar.IsIndeterminate = true;
    }

    void ShowBuildResult(BuildResult built, bool resumed, bool turbo, int updateCount)
    {
        // Queued progress is handled before the completion values below are set.
        FlushBuildProgress(true);
        result = built;
        workDirectory = built.WorkDirectory;
        ResultPath.Text = built.IsoPath;
        ResultHash.Text = built.Sha256;
        // These are kept so a language change can render the metrics again.
        resultResumed = resumed;
        resultTurbo = turbo;
        resultUpdateCount = updateCount;
        RenderResultMetrics(built, resumed, turbo, updateCount);
        var warnings = built.Warnings;
        if (warnings.Count > 0)
            active?.NoteWarning(UiText.FromEnglish("The ISO was saved with warnings. See the warnings on the page."));
        ResultWarnings.IsOpen = warnings.Count > 0;
        if (warnings.Count > 0)
            ResultWarnings.Message = string.Join("\n", warnings.Take(4).Select(w => "• " + ErrorText.Summary(w, 200))) +
                                     (warnings.Count > 4 ? "\n• " + UiText.Format("Result.MoreWarnings", warnings.Count - 4) : "");
        ResultPanel.Visibility = Visibility.Visible;
        BuildHeading.Text = UiText.FromEnglish("ISO created");
        CurrentStage.Text = UiText.FromEnglish("Complete");
        BuildActivity.IsActive = false;
        BuildGlyph.Glyph = "\uE73E";
        // A resumed run only executes later phases, so earlier ones are marked done before the
        // board completes.
        if (resumed) board.MarkEarlierPhasesDone();
        board.Complete();
        OverallBar.Value = 100;
        BuildPercent.Text = "100%";
        OverallStep.Text = UiText.FromEnglish("All stages done");
        CurrentPercent.Text = "100%";
        HistoryCount.Text = StageSummary.Describe(board);
        BuildBar.IsIndeterminate = false;
        BuildBar.Value = 100;
        CurrentMessage.Text = UiText.FromEnglish(warnings.Count > 0
            ? "The ISO was saved with warnings. See the skipped work and other details below."
            : "The ISO and build report have been saved. Test the ISO in a VM before use.");
        stoppedRun = null;
        stoppedHasCheckpoint = false;
        completed = true;
    }

    void RenderResultMetrics(BuildResult built, bool resumed, bool turbo, int updateCount)
    {
        // Bytes are divided by 2^30, so 3,221,225,472 bytes shows as 3.0. The text is empty if the
        // ISO file no longer exists.
        var iso = File.Exists(built.IsoPath) ? UiText.Format("Result.IsoSize", new FileInfo(built.IsoPath).Length / 1_073_741_824.0) : "";
        var metrics = new List<string> {
            UiText.Format("Result.Duration", UiText.Get(resumed ? "Result.ResumedBuild" : turbo ? "Result.TurboBuild" : "Result.StandardBuild"),
                built.Duration.TotalMinutes, resumed ? UiText.Get("Result.InTotal") : "", iso) };
        // Fresh builds always show removed data. Resumed builds show it only when either byte
        // total is nonzero. Dividing by 2^20 turns 1,048,576 bytes into 1.0.
        if (!resumed || built.RemovedLogicalBytes > 0 || built.OmittedSetupBytes > 0)
            metrics.Add(UiText.Format("Result.RemovedData", built.RemovedLogicalBytes / 1_048_576.0, built.OmittedSetupBytes / 1_048_576.0));
        if (updateCount > 0) metrics.Add(UiText.Format("Result.UpdateResults", updateCount));
        if (built.IsoSizeLimitBytes is { } metricLimit && File.Exists(built.IsoPath))
            metrics.Add(UiText.Format("CustomMedia.ResultSize", new FileInfo(built.IsoPath).Length, metricLimit));
        metrics.Add(UiText.Get("Result.TimingsSaved"));
        ResultMetrics.Text = string.Join("\n", metrics);
    }

    /// <summary>
    /// Progress is only queued here. It reaches the UI when the queue is drained.
    /// </summary>
    IProgress<BuildProgress> BuildProgressReporter() => new UiProgress<BuildProgress>(progressUpdates.Enqueue);
}
