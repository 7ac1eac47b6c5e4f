using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Tiny11Builder.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Every field here stays null until InitializeComponent runs, so no handler or other code may
    /// touch them before that.
    /// </summary>
    private Grid Root;
    private Grid TitleArea;
    private ContentDialog CustomEntryDialog;
    private ContentDialog SupportDialog;
    private TextBlock SupportPurpose;
    private InfoBar SupportError;
    /// <summary>
    /// KofiLink, SponsorsLink and two unnamed link buttons all route to OnSupportDestination, which
    /// must tell the destinations apart by sender.
    /// </summary>
    private HyperlinkButton KofiLink;
    private HyperlinkButton SponsorsLink;
    private ScrollViewer SidebarScroller;
    private ProgressBar BusyBar;
    private Grid ShellRow;
    private InfoBar Notice;
    private ScrollViewer ContentScroller;
    private TextBlock StepNumber;
    private Grid ActionArea;
    private TextBlock NavigationHint;
    private Button NextButton;
    private TextBlock ActionLabel;
    private FontIcon ActionArrow;
    private Button ResumeRunButton;
    private Grid WelcomePanel;
    private StackPanel SourcePanel;
    private StackPanel CleanupPanel;
    private StackPanel SettingsPanel;
    private StackPanel ReviewPanel;
    private StackPanel BuildPanel;
    private Border ResultPanel;
    private Expander BuildDetails;
    private TextBox BuildLog;
    private ItemsControl BuildStages;
    private TextBlock HistoryCount;
    private InfoBar ResultWarnings;
    private TextBox ResultPath;
    private TextBox ResultHash;
    private TextBlock ResultMetrics;
    private TextBlock CancelHint;
    private ProgressBar BuildBar;
    private TextBlock CurrentPercent;
    private ProgressBar OverallBar;
    private TextBlock OverallStep;
    private TextBlock BuildPercent;
    private TextBlock CurrentStage;
    private TextBlock CurrentMessage;
    private ProgressRing BuildActivity;
    private FontIcon BuildGlyph;
    private TextBlock BuildHeading;
    private TextBlock BuildDescription;
    private Grid ReviewCards;
    private TextBox ReviewText;
    private Border ReviewImageCard;
    private Border ReviewModeCard;
    private Border ReviewPathsCard;
    private Border ReviewOptionsCard;
    private TextBlock ReviewOptions;
    private TextBlock ReviewPaths;
    private TextBlock ReviewMode;
    private TextBlock ReviewRemovals;
    private TextBlock ReviewImage;
    private Border CustomMediaSettings;
    private TextBlock ToolStatus;
    private ToggleSwitch KeepFilesCheck;
    private ToggleSwitch LocalAccountCheck;
    private ToggleSwitch NetFxCheck;
    private ToggleSwitch CompactCheck;
    private ToggleSwitch OmitSetupCheck;
    private ToggleSwitch RedundantDataCheck;
    private ToggleSwitch TurboCheck;
    private TextBlock UpdatePackageCount;
    private ListView UpdatePackagesList;
    private Button RemoveUpdatePackageButton;
    /// <summary>
    /// MoveUpdateUpButton and MoveUpdateDownButton share OnMoveUpdatePackage, so that handler must
    /// decide the direction from the sender.
    /// </summary>
    private Button MoveUpdateUpButton;
    private Button MoveUpdateDownButton;
    private TextBox WorkspaceBox;
    private TextBox OutputBox;
    private ComboBox CompressionChoice;
    /// <summary>
    /// Both Checked and Unchecked call OnChoicesChanged, so the handler runs on every toggle and
    /// must read the current state itself. NativePayloadConsent and ExpertConsent are wired the
    /// same way.
    /// </summary>
    private CheckBox ShrinkBootCheck;
    private StackPanel RecipeLimitPanel;
    private TextBlock RecipeLimitText;
    private Expander PresetPreview;
    private StackPanel CustomChoices;
    private Button LoadCustomRecipeButton;
    private ToggleSwitch CustomCoreCheck;
    private InfoBar NativePayloadWarning;
    private CheckBox NativePayloadConsent;
    private ComboBox OptionFilter;
    private ItemsControl OptionsList;
    private StackPanel ExpertPanel;
    private CheckBox ExpertConsent;
    private TextBox InventorySearch;
    private ComboBox InventoryFilter;
    private TextBlock ExpertCount;
    private ListView InventoryList;
    private Button ExportInventoryButton;
    private TextBlock PresetCoreDetails;
    private ItemsControl PresetOptionsList;
    private ComboBox ModeChoice;
    private Grid RemovalModeCards;
    private TextBlock ModeDescription;
    private InfoBar CoreWarning;
    private TextBlock CoreConsentStatus;
    private TextBlock SelectionCount;
    /// <summary>
    /// The three removal-mode buttons share OnRemovalModeClick, so the handler picks the mode from
    /// the sender.
    /// </summary>
    private Button Tiny11Selection;
    private Button CoreSelection;
    private Button CustomSelection;
    private TextBlock SourceMode;
    private Grid SourceCards;
    private TextBox DownloadUrlBox;
    private TextBox PublishedHashBox;
    private Border LocalMediaCard;
    private Grid DownloadCard;
    private ProgressBar DownloadBar;
    private TextBlock DownloadStatus;
    private TextBlock LatestDownloadDescription;
    private TextBox SourcePathBox;
    private ComboBox EditionChoice;
    private Grid ModeCards;
    /// <summary>
    /// The three mode cards share OnModeCardClick in the same way.
    /// </summary>
    private Button RegularModeCard;
    private Button CoreModeCard;
    private Button CustomModeCard;
    private TextBlock WelcomeTitle;
    private Button NoticeButton;
    private Button BackButton;
    private TextBlock BusyText;
    private Button CancelButton;
    private Button ResumeButton;
    private Button RecoverButton;
    private ComboBox ThemeChoice;
    private ComboBox LanguageChoice;
    private HyperlinkButton SupportButton;
    private TextBlock ImageBadge;
    private ListView StepRail;

    /// <summary>
    /// Creates every control and subscribes its handlers. Buttons kept only in locals can be
    /// reached later only through the sender argument their handler receives.
    /// </summary>
    private void InitializeComponent()
    {
        Root = new Grid();
        TitleArea = new Grid();
        CustomEntryDialog = new ContentDialog();
        SupportDialog = new ContentDialog();
        SupportPurpose = new TextBlock();
        SupportError = new InfoBar();

        var firstSupportDestination = new HyperlinkButton();
        firstSupportDestination.Click += OnSupportDestination;
        var secondSupportDestination = new HyperlinkButton();
        secondSupportDestination.Click += OnSupportDestination;
        KofiLink = new HyperlinkButton();
        KofiLink.Click += OnSupportDestination;
        SponsorsLink = new HyperlinkButton();
        SponsorsLink.Click += OnSupportDestination;

        SidebarScroller = new ScrollViewer();
        BusyBar = new ProgressBar();
        ShellRow = new Grid();
        Notice = new InfoBar();
        ContentScroller = new ScrollViewer();
        ContentScroller.SizeChanged += OnContentSizeChanged;
        ContentScroller.ViewChanged += OnContentViewChanged;
        StepNumber = new TextBlock();
        ActionArea = new Grid();
        NavigationHint = new TextBlock();
        NextButton = new Button();
        NextButton.Click += OnNext;
        ActionLabel = new TextBlock();
        ActionArrow = new FontIcon();
        ResumeRunButton = new Button();
        ResumeRunButton.Click += OnResumeStopped;

        WelcomePanel = new Grid();
        SourcePanel = new StackPanel();
        CleanupPanel = new StackPanel();
        SettingsPanel = new StackPanel();
        ReviewPanel = new StackPanel();
        BuildPanel = new StackPanel();
        ResultPanel = new Border();

        BuildDetails = new Expander();
        BuildDetails.Expanding += OnDetailsExpanding;
        BuildLog = new TextBox();
        BuildLog.SelectionChanged += OnLogSelectionChanged;
        BuildStages = new ItemsControl();
        HistoryCount = new TextBlock();
        ResultWarnings = new InfoBar();

        var resultSupportLink = new HyperlinkButton();
        resultSupportLink.Click += OnSupport;
        var openOutputFolderButton = new Button();
        openOutputFolderButton.Click += OnOpenOutputFolder;
        var openLogsButton = new Button();
        openLogsButton.Click += OnOpenLogs;

        ResultPath = new TextBox();
        ResultHash = new TextBox();
        ResultMetrics = new TextBlock();
        CancelHint = new TextBlock();
        BuildBar = new ProgressBar();
        CurrentPercent = new TextBlock();
        OverallBar = new ProgressBar();
        OverallStep = new TextBlock();
        BuildPercent = new TextBlock();
        CurrentStage = new TextBlock();
        CurrentMessage = new TextBlock();
        BuildActivity = new ProgressRing();
        BuildGlyph = new FontIcon();
        BuildHeading = new TextBlock();
        BuildDescription = new TextBlock();

        ReviewCards = new Grid();
        var saveRecipeButton = new Button();
        saveRecipeButton.Click += OnSaveRecipe;
        var loadRecipeButton = new Button();
        loadRecipeButton.Click += OnLoadRecipe;
        ReviewText = new TextBox();
        ReviewImageCard = new Border();
        ReviewModeCard = new Border();
        ReviewPathsCard = new Border();
        ReviewOptionsCard = new Border();
        ReviewOptions = new TextBlock();
        ReviewPaths = new TextBlock();
        ReviewMode = new TextBlock();
        ReviewRemovals = new TextBlock();
        ReviewImage = new TextBlock();

        CustomMediaSettings = new Border();
        ToolStatus = new TextBlock();
        KeepFilesCheck = new ToggleSwitch();
        LocalAccountCheck = new ToggleSwitch();
        NetFxCheck = new ToggleSwitch();
        CompactCheck = new ToggleSwitch();
        OmitSetupCheck = new ToggleSwitch();
        RedundantDataCheck = new ToggleSwitch();
        TurboCheck = new ToggleSwitch();

        UpdatePackageCount = new TextBlock();
        UpdatePackagesList = new ListView();
        UpdatePackagesList.SelectionChanged += OnUpdatePackageSelectionChanged;
        var addUpdatePackageButton = new Button();
        addUpdatePackageButton.Click += OnAddUpdatePackage;
        RemoveUpdatePackageButton = new Button();
        RemoveUpdatePackageButton.Click += OnRemoveUpdatePackage;
        MoveUpdateUpButton = new Button();
        MoveUpdateUpButton.Click += OnMoveUpdatePackage;
        MoveUpdateDownButton = new Button();
        MoveUpdateDownButton.Click += OnMoveUpdatePackage;

        WorkspaceBox = new TextBox();
        var chooseWorkspaceButton = new Button();
        chooseWorkspaceButton.Click += OnChooseWorkspace;
        OutputBox = new TextBox();
        var chooseOutputButton = new Button();
        chooseOutputButton.Click += OnChooseOutput;
        CompressionChoice = new ComboBox();
        ShrinkBootCheck = new CheckBox();
        ShrinkBootCheck.Checked += OnChoicesChanged;
        ShrinkBootCheck.Unchecked += OnChoicesChanged;

        RecipeLimitPanel = new StackPanel();
        RecipeLimitText = new TextBlock();
        var clearRecipeLimitButton = new Button();
        clearRecipeLimitButton.Click += OnClearRecipeLimit;
        PresetPreview = new Expander();
        CustomChoices = new StackPanel();
        LoadCustomRecipeButton = new Button();
        LoadCustomRecipeButton.Click += OnLoadCustomRecipe;
        CustomCoreCheck = new ToggleSwitch();
        CustomCoreCheck.Toggled += OnCustomCoreChanged;
        NativePayloadWarning = new InfoBar();
        NativePayloadConsent = new CheckBox();
        NativePayloadConsent.Checked += OnChoicesChanged;
        NativePayloadConsent.Unchecked += OnChoicesChanged;
        OptionFilter = new ComboBox();
        OptionFilter.SelectionChanged += OnOptionFilterChanged;
        OptionsList = new ItemsControl();

        ExpertPanel = new StackPanel();
        ExpertConsent = new CheckBox();
        ExpertConsent.Checked += OnChoicesChanged;
        ExpertConsent.Unchecked += OnChoicesChanged;
        InventorySearch = new TextBox();
        InventorySearch.TextChanged += OnInventoryFilterChanged;
        InventoryFilter = new ComboBox();
        InventoryFilter.SelectionChanged += OnInventoryFilterSelection;
        ExpertCount = new TextBlock();
        InventoryList = new ListView();
        var clearExpertButton = new Button();
        clearExpertButton.Click += OnClearExpert;
        var openExpertButton = new Button();
        openExpertButton.Click += OnOpenExpert;
        ExportInventoryButton = new Button();
        ExportInventoryButton.Click += OnExportInventory;

        PresetCoreDetails = new TextBlock();
        PresetOptionsList = new ItemsControl();
        ModeChoice = new ComboBox();
        ModeChoice.SelectionChanged += OnModeChanged;
        RemovalModeCards = new Grid();
        ModeDescription = new TextBlock();
        CoreWarning = new InfoBar();
        CoreConsentStatus = new TextBlock();
        SelectionCount = new TextBlock();
        Tiny11Selection = new Button();
        Tiny11Selection.Click += OnRemovalModeClick;
        CoreSelection = new Button();
        CoreSelection.Click += OnRemovalModeClick;
        CustomSelection = new Button();
        CustomSelection.Click += OnRemovalModeClick;

        SourceMode = new TextBlock();
        SourceCards = new Grid();
        DownloadUrlBox = new TextBox();
        PublishedHashBox = new TextBox();
        var downloadButton = new Button();
        downloadButton.Click += OnDownload;
        LocalMediaCard = new Border();
        DownloadCard = new Grid();
        var downloadLatestButton = new Button();
        downloadLatestButton.Click += OnDownloadLatest;
        DownloadBar = new ProgressBar();
        DownloadStatus = new TextBlock();
        LatestDownloadDescription = new TextBlock();
        SourcePathBox = new TextBox();
        SourcePathBox.TextChanged += OnSourceChanged;
        EditionChoice = new ComboBox();
        EditionChoice.SelectionChanged += OnEditionChanged;
        var chooseIsoButton = new Button();
        chooseIsoButton.Click += OnChooseIso;
        var chooseSourceFolderButton = new Button();
        chooseSourceFolderButton.Click += OnChooseSourceFolder;
        var inspectButton = new Button();
        inspectButton.Click += OnInspect;

        ModeCards = new Grid();
        RegularModeCard = new Button();
        RegularModeCard.Click += OnModeCardClick;
        CoreModeCard = new Button();
        CoreModeCard.Click += OnModeCardClick;
        CustomModeCard = new Button();
        CustomModeCard.Click += OnModeCardClick;
        WelcomeTitle = new TextBlock();

        NoticeButton = new Button();
        NoticeButton.Click += OnNoticeAction;
        BackButton = new Button();
        BackButton.Click += OnBack;
        BusyText = new TextBlock();
        CancelButton = new Button();
        CancelButton.Click += OnCancel;
        ResumeButton = new Button();
        ResumeButton.Click += OnResume;
        RecoverButton = new Button();
        RecoverButton.Click += OnRecover;
        ThemeChoice = new ComboBox();
        ThemeChoice.SelectionChanged += OnThemeChanged;
        LanguageChoice = new ComboBox();
        LanguageChoice.SelectionChanged += OnLanguageChanged;
        SupportButton = new HyperlinkButton();
        SupportButton.Click += OnSupport;
        ImageBadge = new TextBlock();
        StepRail = new ListView();
        StepRail.SelectionChanged += OnRailChanged;
    }
}
