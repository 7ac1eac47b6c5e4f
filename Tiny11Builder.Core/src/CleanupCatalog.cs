/*
 * Holds the fixed list of cleanup options and turns it into lists of option ids for presets, build
 * modes and saved recipes. Each option is built by a small factory that sets its group label and
 * OptionKind, and carries its Balanced and Minimal flags and its target names. ForPreset and
 * ForMode filter the one shared Options list and return ids in list order. ModeForRecipe compares
 * a recipe's selection with ForMode's output to choose the mode, and MatchesApp pairs App options
 * with provisioned packages by display name and package-name prefix.
 */
namespace Tiny11Builder.Core;

/// <summary>
/// UI-neutral catalog of cleanup options. Kind and effect are explicit so callers
/// can share one selection model without re-deriving behavior from display text.
/// </summary>
public static class CleanupCatalog
{
    /// <summary>
    /// Entry order here is the order of every id array that ForPreset and ForMode return. For
    /// entries made with App, Feature and Policy, the two booleans are Balanced then Minimal, as in
    /// the helper signatures below. The direct new(...) entries pass the group label and OptionKind
    /// themselves. Among the entries whose flags are written out here, each one marked Balanced is
    /// also marked Minimal, so the Minimal selection is a superset of the Balanced one. For
    /// example, "media" is false/true, so only Minimal picks it.
    /// </summary>
    public static IReadOnlyList<CleanupOption> Options { get; } =
    [
        App("copilot-app", "Copilot apps", "Remove preinstalled Copilot apps. Keep shared runtimes and shell components.", true, true,
            "Microsoft.Copilot", "Microsoft.Windows.Copilot", "Microsoft.549981C3F5F10"),
        App("outlook", "New Outlook and Mail", "Remove Outlook and the retired Mail / Calendar apps.", true, true,
            "Microsoft.OutlookForWindows", "microsoft.windowscommunicationsapps"),
        App("teams", "Teams", "Remove personal Teams clients.", true, true, "MSTeams", "MicrosoftTeams", "Microsoft.Windows.Teams"),
        App("xbox", "Xbox and gaming overlays", "Remove Xbox apps and Game Bar. Gaming sign-in and recording may be unavailable.", true, true,
            "Microsoft.GamingApp", "Microsoft.XboxApp", "Microsoft.Xbox.TCUI", "Microsoft.XboxGameOverlay", "Microsoft.XboxGamingOverlay",
            "Microsoft.XboxIdentityProvider", "Microsoft.XboxSpeechToTextOverlay"),
        App("news-weather", "News, weather and Bing apps", "Remove packaged feed apps; local Windows Search is preserved.", true, true,
            "Microsoft.BingNews", "Microsoft.BingWeather", "Microsoft.BingSearch"),
        App("office-promos", "Microsoft 365 promotions", "Remove Office Hub and Office push-notification promotional apps.", true, true,
            "Microsoft.MicrosoftOfficeHub", "Microsoft.OfficePushNotificationUtility"),
        App("clipchamp", "Clipchamp", "Remove the bundled video editor.", true, true, "Clipchamp.Clipchamp"),
        App("solitaire", "Solitaire", "Remove bundled games.", true, true, "Microsoft.MicrosoftSolitaireCollection"),
        App("phone", "Phone Link and cross-device apps", "Remove phone integration apps. Cross-device features may stop working.", true, true,
            "Microsoft.YourPhone", "Microsoft.Windows.CrossDevice"),
        App("feedback", "Feedback, tips and help", "Remove Feedback Hub, Get Help, and introductory apps.", true, true,
            "Microsoft.WindowsFeedbackHub", "Microsoft.GetHelp", "Microsoft.Getstarted"),
        App("devhome", "Dev Home and Power Automate", "Remove Dev Home and Power Automate Desktop.", true, true,
            "Microsoft.Windows.DevHome", "Microsoft.PowerAutomateDesktop"),
        App("social", "People, To Do, Family and Skype", "Remove optional organizer and communication apps.", true, true,
            "Microsoft.People", "Microsoft.Todos", "Microsoft.SkypeApp", "MicrosoftCorporationII.MicrosoftFamily"),
        App("maps", "Maps and Mixed Reality", "Remove retired Maps and Mixed Reality clients.", true, true,
            "Microsoft.WindowsMaps", "Microsoft.MixedReality.Portal"),
        App("media", "Media Player and Movies", "Remove bundled media playback apps; codecs and shared frameworks remain.", false, true,
            "Microsoft.ZuneMusic", "Microsoft.ZuneVideo"),
        App("utilities", "Clock, Recorder and Sticky Notes", "Remove optional personal utilities.", false, true,
            "Microsoft.WindowsAlarms", "Microsoft.WindowsSoundRecorder", "Microsoft.MicrosoftStickyNotes"),
        App("quickassist", "Quick Assist", "Remove Microsoft's remote-assistance client.", false, true, "MicrosoftCorporationII.QuickAssist"),
        App("paint", "Paint, 3D Viewer and OneNote", "Remove Paint, 3D Viewer and OneNote. Leave unchecked to keep them.", false, false,
            "Microsoft.Paint", "Microsoft.MSPaint", "Microsoft.Microsoft3DViewer", "Microsoft.Office.OneNote"),
        App("camera", "Camera", "Remove the Camera app, not camera drivers.", false, false, "Microsoft.WindowsCamera"),
        App("terminal", "Windows Terminal", "Remove Terminal. PowerShell and Command Prompt remain.", false, false, "Microsoft.WindowsTerminal"),
        App("oem", "OEM promotional apps", "Remove Intel management status and Dolby promotional applications, not drivers.", false, false,
            "AppUp.IntelManagementandSecurityStatus", "DolbyLaboratories.DolbyAccess", "DolbyLaboratories.DolbyDigitalPlusDecoderOEM"),
        new("edge-files", "Remove Edge and WebView2", "Delete Edge and WebView2 files. Apps that require WebView2 may stop working. Updates may reinstall Edge.",
            "Advanced / original builder", OptionKind.File, false, false),
        new("onedrive-files", "Remove OneDrive setup binaries", "Remove both architecture-specific OneDrive installers from the offline image.",
            "Advanced / original builder", OptionKind.File, false, false),
        new("language-extras", "Speech, OCR and handwriting payloads", "Remove optional language capabilities in every image language; retain basic language support.",
            "Optional features", OptionKind.Capability, false, false, "Language.Handwriting", "Language.OCR", "Language.Speech", "Language.TextToSpeech"),
        new("legacy-capabilities", "Retired accessories and wallpaper payloads", "Remove WordPad, Steps Recorder, Math Recognizer, legacy Media Player and extended wallpapers where installed.",
            "Optional features", OptionKind.Capability, false, true, "Microsoft.Windows.WordPad", "App.StepsRecorder", "MathRecognizer",
            "Media.WindowsMediaPlayer", "Microsoft.Windows.Wallpaper.Extended"),
        Feature("xps", "XPS printing", "Disable optional XPS printing and remove its payload.", false, true, "Printing-XPSServices-Features"),
        Feature("workfolders", "Work Folders", "Disable enterprise Work Folders sync and remove its payload.", false, true, "WorkFolders-Client"),
        Feature("legacy", "Legacy Internet Explorer", "Disable the retired Internet Explorer optional feature where present.", true, true,
            "Internet-Explorer-Optional-amd64", "Internet-Explorer-Optional-arm64"),
        Feature("recall-feature", "Recall optional feature", "Disable and remove Recall's payload only if this image exposes it to DISM.", true, true, "Recall"),
        Policy("ads", "Ads, recommendations and sponsored apps", "Suppress consumer content, Settings suggestions, Explorer promotions and welcome tips.", true, true),
        Policy("privacy", "Optional diagnostics and personalization", "Keep required diagnostic data. Disable advertising ID, personalized suggestions and input collection.", true, true),
        Policy("copilot", "Disable Copilot and Recall", "Apply policies to disable Copilot and Recall. Support varies by build and edition.", true, true),
        Policy("widgets", "Widgets and taskbar feeds", "Disable Widgets by policy and hide its taskbar entry.", true, true),
        Policy("search", "Web search and search highlights", "Turn off web suggestions, cloud search and dynamic search highlights; keep local search.", true, true),
        Policy("onedrive", "OneDrive sync and backup prompts", "Disable OneDrive sync by policy. OneDrive binaries are retained; use this only if you do not need sync.", true, true),
        Policy("edge", "Edge first-run and promotional UI", "Suppress first-run, sidebar and recommendations. Preserve Edge and WebView2 for app compatibility.", true, true),
        Policy("oobe", "Setup privacy and finish-setting-up nags", "Suppress privacy setup and post-sign-in setup suggestions without creating accounts or accepting the EULA.", true, true),
        Policy("cleanup", "Component cleanup", "Regular mode preserves servicing. Core additionally resets the update base before its irreversible component pruning.", true, true),
        Policy("hardware-bypass", "Bypass setup hardware requirements", "Set CPU, RAM, TPM, storage and Secure Boot bypass values in setup and Windows. Unsupported hardware may not work.", false, false),
        Policy("reserved-storage", "Disable reserved storage", "Stop reserving disk space for updates. This can leave less space available during servicing.", false, false),
        Policy("device-encryption", "Disable automatic device encryption", "Prevent automatic BitLocker device encryption; do not use if you require encryption by default.", false, false),
        NativePayloadOptions.Option("remove-wow64", "32-bit application support", "Remove SysWOW64 and 32-bit shared files. 32-bit applications will not work."),
        NativePayloadOptions.Option("remove-desktop-netfx", "Desktop .NET Framework", "Remove desktop .NET payloads and native-image caches. Managed applications may stop working."),
        NativePayloadOptions.Option("remove-ime-files", "IME input methods", "Remove Asian-language input-method payloads. Keep this group unchecked if you need those input methods."),
        NativePayloadOptions.Option("remove-speech-files", "Speech engines", "Remove speech, OCR and text-to-speech files directly. Voice input, screen-reading voices and OCR may stop working."),
        NativePayloadOptions.Option("remove-print-drivers", "Printer and scanner driver payloads", "Remove matching printer/scanner driver-store folders. Storage, USB, display and network drivers are not selected."),
        NativePayloadOptions.Option("remove-extra-media", "Wallpapers, sounds and help", "Remove bundled wallpapers, system sounds, help files and optional cursor artwork.")
    ];

    /// <summary>
    /// Options whose CustomOnly is set are dropped before any preset test, so no preset ever
    /// selects them. Balanced and Minimal read the per-option flags. Original ignores both flags:
    /// App options always pass, and any other option passes unless its id is "language-extras" or
    /// "legacy-capabilities". So "paint" (false/false) and "edge-files" are in Original, while
    /// "language-extras" is not. An unrecognised preset value matches nothing and yields an empty
    /// array.
    /// </summary>
    public static string[] ForPreset(CleanupPreset preset) => Options
        .Where(o => !o.CustomOnly)
        .Where(o => preset switch
        {
            CleanupPreset.Balanced => o.Balanced,
            CleanupPreset.Minimal => o.Minimal,
            CleanupPreset.Original => o.Kind == OptionKind.App || o.Id is not ("language-extras" or "legacy-capabilities"),
            _ => false
        })
        .Select(o => o.Id).ToArray();

    /// <summary>
    /// Product-level profiles have controlled selections. Note the deliberate
    /// split from <see cref="ForPreset"/>: original tiny11 retains language
    /// payloads and legacy wallpapers. Core uses the minimal selection plus
    /// language payloads, file removals and the hardware, storage and encryption
    /// settings. Custom starts empty.
    /// </summary>
    public static string[] ForMode(BuildMode mode) => mode switch
    {
        BuildMode.Tiny11 => ForPreset(CleanupPreset.Original),
        BuildMode.Tiny11Core => Options
            .Where(o => o.Minimal || o.Id is "language-extras" or "edge-files" or "onedrive-files" or "hardware-bypass" or "reserved-storage" or "device-encryption")
            .Select(o => o.Id).ToArray(),
        BuildMode.Custom => [],
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Canonical mode for current and older recipe files. A recipe without a
    /// declared mode that differs from its flavor's standard selection is Custom.
    /// </summary>
    public static BuildMode ModeForRecipe(BuildRecipe recipe)
    {
        // A declared mode is returned as-is, even when the selected options differ from that
        // mode's standard set.
        if (recipe.Mode is { } declared) return declared;

        // Only BuildFlavor.Core infers Tiny11Core; every other flavor value falls back to Tiny11.
        var inferred = recipe.Flavor == BuildFlavor.Core ? BuildMode.Tiny11Core : BuildMode.Tiny11;
        // The comparison is ordinal, so ids that differ only in letter case count as a
        // non-standard selection.
        var standard = new HashSet<string>(ForMode(inferred), StringComparer.Ordinal);
        // Any expert setting (boot image shrink, expert actions or an ISO size limit) forces
        // Custom. Otherwise the selection is compared as a set, so order and duplicate ids do not
        // matter. For example, a non-Core recipe with no mode whose ids equal ForPreset(Original)
        // in a different order stays Tiny11. The same recipe without "paint" becomes Custom.
        return recipe.ShrinkBootImage
            || recipe.ExpertActions.Length > 0
            || recipe.IsoSizeLimitBytes is not null
            || !new HashSet<string>(recipe.SelectedOptions, StringComparer.Ordinal).SetEquals(standard)
                ? BuildMode.Custom
                : inferred;
    }

    /// <summary>
    /// App entries always get the "Bundled apps" group and OptionKind.App. The targets are the
    /// package display names that MatchesApp compares against.
    /// </summary>
    private static CleanupOption App(string id, string title, string description, bool balanced, bool minimal, params string[] targets)
        => new(id, title, description, "Bundled apps", OptionKind.App, balanced, minimal, targets);

    /// <summary>
    /// Feature entries share the "Optional features" group label with the Capability entries above,
    /// but carry OptionKind.Feature. Their targets are DISM optional-feature names.
    /// </summary>
    private static CleanupOption Feature(string id, string title, string description, bool balanced, bool minimal, params string[] targets)
        => new(id, title, description, "Optional features", OptionKind.Feature, balanced, minimal, targets);

    /// <summary>
    /// Policy entries have no targets: an empty array is passed, so MatchesApp and any
    /// target-driven step find nothing to act on for them.
    /// </summary>
    private static CleanupOption Policy(string id, string title, string description, bool balanced, bool minimal)
        => new(id, title, description, "Windows settings", OptionKind.Policy, balanced, minimal, []);

    /// <summary>
    /// A provisioned-app match must equal the catalog display name and be the
    /// package identity's product segment, not merely share a text prefix.
    /// </summary>
    public static bool MatchesApp(CleanupOption option, ProvisionedApp app)
        => option.Kind == OptionKind.App && option.Targets.Any(target =>
            app.DisplayName.Equals(target, StringComparison.OrdinalIgnoreCase)
            && app.PackageName.StartsWith(target + "_", StringComparison.OrdinalIgnoreCase));
}
