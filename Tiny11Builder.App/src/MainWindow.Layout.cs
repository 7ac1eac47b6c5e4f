/*
 * Builds the main window in code: InitializeComponent creates every named control, wires its
 * handlers, then nests everything into the title area, the step rail, the six step panels, the
 * build view and two dialogs. Small static helpers do the repeated work. Translated attaches
 * localization keys, Fill, Stack, Row, Pair, Tracks and Place build panels and grids, and
 * CardLook, ModeCard, ReviewCard and SupportLink style cards and set the Tags that the shared
 * click handlers parse. ResetBuildPage is called last, so it runs only after every field has been
 * assigned.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Tiny11Builder.Core;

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
    /// KofiLink, SponsorsLink and the local patreonLink and payPalLink buttons all route to OpenSupportLink, which
    /// must tell the destinations apart by sender.
    /// </summary>
    private HyperlinkButton KofiLink;
    private HyperlinkButton SponsorsLink;
    private ScrollViewer SidebarScroller;
    private ProgressBar BusyBar;
    private Grid ShellRow;
    private InfoBar Notice;
    private ScrollViewer ContentScroller;
    /// <summary>
    /// Added as the first child of the page grid, it shares the cell with the step panels and is
    /// drawn beneath them, and with hit testing off it lets clicks reach the panels.
    /// </summary>
    private TextBlock StepNumber;
    private Grid ActionArea;
    private TextBlock NavigationHint;
    private Button NextButton;
    private TextBlock ActionLabel;
    private FontIcon ActionArrow;
    /// <summary>
    /// Wired to OnResumeStopped in the action row, separate from the sidebar ResumeButton, which
    /// calls OnResume.
    /// </summary>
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
    private ProgressBar CurrentBar;
    private TextBlock CurrentPercent;
    /// <summary>
    /// Both bars get a Maximum of 100, so their values are percentages.
    /// </summary>
    private ProgressBar OverallBar;
    private TextBlock OverallStep;
    private TextBlock OverallPercent;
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
    /// <summary>
    /// DownloadCard is the only Grid passed to CardLook, so it is the one card styled through that
    /// method's Grid branch.
    /// </summary>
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
    /// <summary>
    /// Sidebar button wired to OnResume, unlike ResumeRunButton.
    /// </summary>
    private Button ResumeButton;
    private Button RecoverButton;
    private ComboBox ThemeChoice;
    private ComboBox LanguageChoice;
    private HyperlinkButton SupportButton;
    private TextBlock ImageBadge;
    /// <summary>
    /// Its selection changes go to OnRailChanged, and its items are added in step order.
    /// </summary>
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

        var patreonLink = new HyperlinkButton();
        patreonLink.Click += OpenSupportLink;
        var payPalLink = new HyperlinkButton();
        payPalLink.Click += OpenSupportLink;
        KofiLink = new HyperlinkButton();
        KofiLink.Click += OpenSupportLink;
        SponsorsLink = new HyperlinkButton();
        SponsorsLink.Click += OpenSupportLink;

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
        CurrentBar = new ProgressBar();
        CurrentPercent = new TextBlock();
        OverallBar = new ProgressBar();
        OverallStep = new TextBlock();
        OverallPercent = new TextBlock();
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
        InventorySearch.TextChanged += OnInventorySearchChanged;
        InventoryFilter = new ComboBox();
        InventoryFilter.SelectionChanged += OnInventoryFilterChanged;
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

        // The window: the title area, the busy bar, then the step rail beside the page with its
        // notice, content and actions.
        Content = Root;
        Tracks(Root, 3, 1);
        Root.RowDefinitions[0].Height = GridLength.Auto;
        Root.RowDefinitions[1].Height = GridLength.Auto;
        TitleArea.Height = 40;
        TitleArea.Children.Add(Translated(new TextBlock { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, "Text=App.Title"));
        BusyBar.IsIndeterminate = true;
        BusyBar.Visibility = Visibility.Collapsed;
        Place(BusyBar, 1, 0);
        Place(ShellRow, 2, 0);
        Fill(Root, TitleArea, BusyBar, ShellRow);

        // The rail's items follow the order of Panels, so a rail index is a step index.
        Items<ListViewItem>(StepRail, "Steps.Welcome", "Steps.Source", "Steps.Cleanup", "Steps.Settings", "Steps.Review", "Steps.Build");
        ImageBadge.Text = UiText.Get("Image.NoneSelected");
        ImageBadge.TextWrapping = TextWrapping.Wrap;
        Items<ComboBoxItem>(ThemeChoice, "Theme.System", "Theme.Light", "Theme.Dark");
        ThemeChoice.SelectedIndex = 0;
        Translated(ThemeChoice, "Header=Theme.Header");
        Translated(LanguageChoice, "Header=Language.Header");
        LanguageChoice.DisplayMemberPath = nameof(LanguageInfo.Name);
        Translated(ResumeButton, "Content=Sidebar.Resume");
        Translated(RecoverButton, "Content=Sidebar.Recover");
        Translated(SupportButton, "Content=Support.Open");
        SidebarScroller.Width = 240;
        SidebarScroller.Padding = new Thickness(12);
        SidebarScroller.Content = Stack(StepRail, ImageBadge, ResumeButton, RecoverButton, ThemeChoice, LanguageChoice, SupportButton);

        Notice.ActionButton = NoticeButton;
        ContentScroller.Padding = new Thickness(32, 16, 32, 16);
        StepNumber.FontSize = 96;
        StepNumber.HorizontalAlignment = HorizontalAlignment.Right;
        StepNumber.VerticalAlignment = VerticalAlignment.Top;
        StepNumber.IsHitTestVisible = false;
        ContentScroller.Content = Fill(new Grid(), StepNumber, WelcomePanel, SourcePanel, CleanupPanel, SettingsPanel, ReviewPanel, BuildPanel);
        Tracks(ActionArea, 1, 2);
        ActionArea.ColumnDefinitions[1].Width = GridLength.Auto;
        ActionArea.Padding = new Thickness(32, 12, 32, 12);
        NavigationHint.TextWrapping = TextWrapping.Wrap;
        BusyText.TextWrapping = TextWrapping.Wrap;
        BusyText.Visibility = Visibility.Collapsed;
        Translated(BackButton, "Content=Common.Back");
        Translated(CancelButton, "Content=Common.CancelSafely");
        Translated(ResumeRunButton, "Content=Build.ResumeRun");
        ActionArrow.Glyph = "\uE72A";
        ActionArrow.FontSize = 12;
        NextButton.Content = Row(ActionLabel, ActionArrow);
        var actions = Row(BackButton, CancelButton, ResumeRunButton, NextButton);
        Place(actions, 0, 1);
        Fill(ActionArea, Stack(NavigationHint, BusyText, CancelHint), actions);
        var page = Tracks(new Grid(), 3, 1);
        page.RowDefinitions[0].Height = GridLength.Auto;
        page.RowDefinitions[2].Height = GridLength.Auto;
        Place(ContentScroller, 1, 0);
        Place(ActionArea, 2, 0);
        Fill(page, Notice, ContentScroller, ActionArea);
        Tracks(ShellRow, 1, 2);
        ShellRow.ColumnDefinitions[0].Width = GridLength.Auto;
        Place(page, 0, 1);
        Fill(ShellRow, SidebarScroller, page);

        // Welcome: the three mode cards, whose Tags name the BuildMode each one starts.
        WelcomeTitle.FontSize = 28;
        Translated(WelcomeTitle, "Text=Welcome.Title");
        ModeCard(RegularModeCard, BuildMode.Tiny11, "Mode.Tiny11", "Welcome.Tiny11Description");
        ModeCard(CoreModeCard, BuildMode.Tiny11Core, "Mode.Tiny11Core", "Welcome.CoreDescription");
        ModeCard(CustomModeCard, BuildMode.Custom, "Mode.Custom", "Welcome.CustomDescription");
        Fill(Tracks(ModeCards, 3, 3), RegularModeCard, CoreModeCard, CustomModeCard);
        var welcomeIntro = HintText("Welcome.Intro");
        Tracks(WelcomePanel, 3, 1);
        WelcomePanel.RowDefinitions[0].Height = GridLength.Auto;
        WelcomePanel.RowDefinitions[1].Height = GridLength.Auto;
        WelcomePanel.RowSpacing = 12;
        Place(welcomeIntro, 1, 0);
        Place(ModeCards, 2, 0);
        Fill(WelcomePanel, WelcomeTitle, welcomeIntro, ModeCards);

        // Source: the download card and the local media card, which ArrangeSourceCards places.
        Translated(downloadLatestButton, "Content=Source.DownloadLatest");
        Translated(DownloadUrlBox, "Header=Source.DownloadUrl");
        Translated(PublishedHashBox, "Header=Source.PublishedHash;PlaceholderText=Source.PublishedHashPlaceholder");
        Translated(downloadButton, "Content=Source.Download");
        DownloadBar.Maximum = 100;
        LatestDownloadDescription.TextWrapping = TextWrapping.Wrap;
        DownloadStatus.TextWrapping = TextWrapping.Wrap;
        CardLook(DownloadCard);
        DownloadCard.Children.Add(Stack(Label("Source.DownloadTitle", 18), LatestDownloadDescription, downloadLatestButton,
            DownloadUrlBox, PublishedHashBox, downloadButton, DownloadBar, DownloadStatus));
        Translated(SourcePathBox, "Header=Source.Path");
        Translated(chooseIsoButton, "Content=Source.ChooseIso");
        Translated(chooseSourceFolderButton, "Content=Source.ChooseFolder");
        Translated(inspectButton, "Content=Source.Inspect");
        Translated(EditionChoice, "Header=Source.Edition");
        EditionChoice.DisplayMemberPath = nameof(WindowsImage.Summary);
        EditionChoice.HorizontalAlignment = HorizontalAlignment.Stretch;
        LocalMediaCard.Child = Stack(Label("Source.LocalTitle", 18), SourcePathBox,
            Row(chooseIsoButton, chooseSourceFolderButton, inspectButton), EditionChoice);
        CardLook(LocalMediaCard);
        Tracks(SourceCards, 2, 2);
        SourceCards.ColumnSpacing = 16;
        SourceCards.RowSpacing = 16;
        Fill(SourceCards, DownloadCard, LocalMediaCard);
        SourceMode.TextWrapping = TextWrapping.Wrap;
        Fill(SourcePanel, Heading("Source.Title"), SourceMode, SourceCards);

        // Cleanup: the mode, its preset preview, and the custom choices with the expert inventory.
        // The items follow the BuildMode order, since SelectedMode casts the index.
        Items<ComboBoxItem>(ModeChoice, "Mode.Tiny11", "Mode.Tiny11Core", "Mode.Custom");
        ModeChoice.SelectedIndex = (int)BuildMode.Tiny11;
        Translated(ModeChoice, "Header=Cleanup.Mode");
        ModeCard(Tiny11Selection, BuildMode.Tiny11, "Mode.Tiny11", "Cleanup.Tiny11Description");
        ModeCard(CoreSelection, BuildMode.Tiny11Core, "Mode.Tiny11Core", "Cleanup.CoreDescription");
        ModeCard(CustomSelection, BuildMode.Custom, "Mode.Custom", "Cleanup.CustomDescription");
        Fill(Tracks(RemovalModeCards, 3, 3), Tiny11Selection, CoreSelection, CustomSelection);
        ModeDescription.TextWrapping = TextWrapping.Wrap;
        CoreWarning.Severity = InfoBarSeverity.Warning;
        CoreWarning.IsClosable = false;
        Translated(CoreWarning, "Title=Core.WarningTitle;Message=Core.WarningBody");
        PresetCoreDetails.TextWrapping = TextWrapping.Wrap;
        PresetOptionsList.ItemTemplate = Template("""
            <StackPanel Margin="0,4">
              <TextBlock Text="{Binding Title}" FontWeight="SemiBold" TextWrapping="Wrap"/>
              <TextBlock Text="{Binding Description}" Style="{StaticResource Hint}"/>
            </StackPanel>
            """);
        Translated(PresetPreview, "Header=Cleanup.PresetPreview");
        PresetPreview.HorizontalAlignment = HorizontalAlignment.Stretch;
        PresetPreview.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        PresetPreview.Content = Stack(PresetCoreDetails, PresetOptionsList);
        Translated(LoadCustomRecipeButton, "Content=Cleanup.LoadRecipe");
        Translated(CustomCoreCheck, "Header=Cleanup.CustomCore");
        NativePayloadWarning.Severity = InfoBarSeverity.Error;
        NativePayloadWarning.IsClosable = false;
        Translated(NativePayloadWarning, "Title=Cleanup.NativeWarningTitle;Message=Cleanup.NativeWarningBody");
        Translated(NativePayloadConsent, "Content=Cleanup.NativeConsent");
        Items<ComboBoxItem>(OptionFilter, "OptionFilter.All", "OptionFilter.Selected", "OptionFilter.Apps", "OptionFilter.Features", "OptionFilter.Settings", "OptionFilter.Files");
        OptionFilter.SelectedIndex = 0;
        Translated(OptionFilter, "Header=Cleanup.Filter");
        OptionsList.ItemTemplate = Template("""
            <StackPanel Margin="0,4">
              <CheckBox IsChecked="{Binding Selected, Mode=TwoWay}" Content="{Binding Title}" ToolTipService.ToolTip="{Binding TechnicalDetail}"/>
              <TextBlock Text="{Binding Description}" Margin="28,0,0,0" Style="{StaticResource Hint}"/>
            </StackPanel>
            """);
        Translated(openExpertButton, "Content=Inventory.Open");
        Translated(ExpertConsent, "Content=Inventory.Consent");
        Translated(InventorySearch, "PlaceholderText=Inventory.Search;AutomationProperties.Name=Inventory.Search");
        Items<ComboBoxItem>(InventoryFilter, "InventoryFilter.All", "InventoryFilter.Selected", "InventoryFilter.Apps", "InventoryFilter.Features", "InventoryFilter.Packages", "InventoryFilter.Protected");
        InventoryFilter.SelectedIndex = 0;
        Translated(InventoryFilter, "AutomationProperties.Name=Inventory.Filter");
        InventoryList.SelectionMode = ListViewSelectionMode.None;
        InventoryList.MaxHeight = 480;
        InventoryList.ItemTemplate = Template("""
            <Grid ColumnSpacing="12" Margin="0,4">
              <Grid.ColumnDefinitions><ColumnDefinition Width="Auto"/><ColumnDefinition Width="*"/><ColumnDefinition Width="Auto"/></Grid.ColumnDefinitions>
              <CheckBox IsChecked="{Binding Selected, Mode=TwoWay}" AutomationProperties.Name="{Binding Title}" MinWidth="0"/>
              <StackPanel Grid.Column="1">
                <TextBlock Text="{Binding Title}" TextWrapping="Wrap"/>
                <TextBlock Text="{Binding Detail}" Style="{StaticResource Hint}"/>
                <TextBlock Text="{Binding Risk}" Style="{StaticResource Hint}"/>
              </StackPanel>
              <ComboBox Grid.Column="2" ItemsSource="{Binding Modes}" DisplayMemberPath="Title" SelectedIndex="{Binding ModeIndex, Mode=TwoWay}"
                        Visibility="{Binding HasModes, Converter={StaticResource BoolToVisibility}}" AutomationProperties.Name="{Binding ModeLabel}"/>
            </Grid>
            """);
        Translated(clearExpertButton, "Content=Inventory.Clear");
        Translated(ExportInventoryButton, "Content=Inventory.Export");
        ExpertPanel.Spacing = 12;
        ExpertPanel.Visibility = Visibility.Collapsed;
        Fill(ExpertPanel, ExpertConsent, InventorySearch, InventoryFilter, ExpertCount, InventoryList, Row(clearExpertButton, ExportInventoryButton));
        CustomChoices.Spacing = 12;
        Fill(CustomChoices, LoadCustomRecipeButton, CustomCoreCheck, NativePayloadWarning, NativePayloadConsent, OptionFilter, OptionsList,
            openExpertButton, ExpertPanel);
        Fill(CleanupPanel, Heading("Cleanup.Title"), ModeChoice, RemovalModeCards, ModeDescription, CoreWarning, CoreConsentStatus,
            SelectionCount, PresetPreview, CustomChoices);

        // Settings: paths, compression, image options, update packages and the custom media limits.
        Translated(WorkspaceBox, "Header=Settings.Workspace");
        Translated(chooseWorkspaceButton, "Content=Common.Browse");
        Translated(OutputBox, "Header=Settings.Output");
        Translated(chooseOutputButton, "Content=Common.Browse");
        // The items follow the Compression order, since CreateRecipe casts the index.
        Items<ComboBoxItem>(CompressionChoice, "Compression.Fast", "Compression.Maximum", "Compression.Recovery");
        CompressionChoice.SelectedIndex = (int)Compression.Fast;
        Translated(CompressionChoice, "Header=Settings.Compression");
        Translated(KeepFilesCheck, "Header=Settings.KeepFiles");
        Translated(LocalAccountCheck, "Header=Settings.LocalAccount");
        Translated(NetFxCheck, "Header=Settings.NetFx3");
        CompactCheck.IsOn = true;
        Translated(CompactCheck, "Header=Settings.Compact");
        Translated(OmitSetupCheck, "Header=Settings.OmitSetup");
        Translated(RedundantDataCheck, "Header=Settings.RedundantData");
        Translated(TurboCheck, "Header=Settings.Turbo");
        UpdatePackagesList.MaxHeight = 240;
        Translated(addUpdatePackageButton, "Content=Updates.Add");
        Translated(RemoveUpdatePackageButton, "Content=Updates.Remove");
        // OnMoveUpdatePackage reads the direction from these Tags.
        MoveUpdateUpButton.Tag = "Up";
        Translated(MoveUpdateUpButton, "Content=Updates.MoveUp");
        MoveUpdateDownButton.Tag = "Down";
        Translated(MoveUpdateDownButton, "Content=Updates.MoveDown");
        Translated(ShrinkBootCheck, "Content=CustomMedia.ShrinkBootOption");
        RecipeLimitText.TextWrapping = TextWrapping.Wrap;
        Translated(clearRecipeLimitButton, "Content=CustomMedia.ClearLimit");
        RecipeLimitPanel.Spacing = 8;
        Fill(RecipeLimitPanel, RecipeLimitText, clearRecipeLimitButton);
        CustomMediaSettings.Child = Stack(Label("CustomMedia.Title", 18), ShrinkBootCheck, RecipeLimitPanel);
        CardLook(CustomMediaSettings);
        ToolStatus.TextWrapping = TextWrapping.Wrap;
        Fill(SettingsPanel, Heading("Settings.Title"), Pair(WorkspaceBox, chooseWorkspaceButton), Pair(OutputBox, chooseOutputButton),
            CompressionChoice, KeepFilesCheck, LocalAccountCheck, NetFxCheck, CompactCheck, OmitSetupCheck, RedundantDataCheck, TurboCheck,
            Label("Updates.Title", 18), HintText("Updates.Intro"), UpdatePackagesList,
            Row(addUpdatePackageButton, RemoveUpdatePackageButton, MoveUpdateUpButton, MoveUpdateDownButton), UpdatePackageCount,
            CustomMediaSettings, ToolStatus);

        // Review: four cards in a grid of two columns and four rows, then the recipe buttons.
        ReviewCard(ReviewImageCard, "Review.Image", ReviewImage);
        ReviewCard(ReviewModeCard, "Review.Mode", ReviewMode, ReviewRemovals);
        ReviewCard(ReviewPathsCard, "Review.Paths", ReviewPaths);
        ReviewCard(ReviewOptionsCard, "Review.Options", ReviewOptions);
        Tracks(ReviewCards, 4, 2);
        ReviewCards.ColumnSpacing = 12;
        ReviewCards.RowSpacing = 12;
        Fill(ReviewCards, ReviewImageCard, ReviewModeCard, ReviewPathsCard, ReviewOptionsCard);
        ReviewText.IsReadOnly = true;
        ReviewText.AcceptsReturn = true;
        ReviewText.TextWrapping = TextWrapping.Wrap;
        Translated(ReviewText, "Header=Review.Summary");
        Translated(saveRecipeButton, "Content=Review.SaveRecipe");
        Translated(loadRecipeButton, "Content=Review.LoadRecipe");
        Fill(ReviewPanel, Heading("Review.Title"), ReviewCards, ReviewText, Row(saveRecipeButton, loadRecipeButton));

        // Build: heading, progress, stages, the result and the technical log.
        BuildGlyph.FontSize = 28;
        BuildHeading.FontSize = 28;
        BuildDescription.Style = (Style)Application.Current.Resources["Hint"];
        OverallBar.Maximum = 100;
        CurrentBar.Maximum = 100;
        foreach (var text in new[] { CurrentStage, CurrentMessage, CancelHint, HistoryCount, ResultMetrics })
            text.TextWrapping = TextWrapping.Wrap;
        CurrentStage.FontWeight = FontWeights.SemiBold;
        BuildStages.ItemTemplate = Template("""
            <Expander HorizontalAlignment="Stretch" HorizontalContentAlignment="Stretch" IsExpanded="{Binding Expanded, Mode=TwoWay}"
                      AutomationProperties.Name="{Binding AutomationName}" Margin="0,2">
              <Expander.Header>
                <StackPanel Orientation="Horizontal" Spacing="12">
                  <FontIcon Glyph="{Binding Glyph}" FontSize="16"/>
                  <TextBlock Text="{Binding Title}" FontWeight="SemiBold"/>
                  <TextBlock Text="{Binding Status}" Style="{StaticResource Hint}"/>
                </StackPanel>
              </Expander.Header>
              <ItemsControl ItemsSource="{Binding Operations}">
                <ItemsControl.ItemTemplate>
                  <DataTemplate>
                    <StackPanel Margin="0,2" AutomationProperties.Name="{Binding AutomationName}">
                      <StackPanel Orientation="Horizontal" Spacing="8">
                        <FontIcon Glyph="{Binding Glyph}" FontSize="12"/>
                        <TextBlock Text="{Binding Title}" TextWrapping="Wrap"/>
                        <TextBlock Text="{Binding Status}" Style="{StaticResource Hint}"/>
                      </StackPanel>
                      <TextBlock Text="{Binding Detail}" Style="{StaticResource Hint}" IsTextSelectionEnabled="True" Margin="20,0,0,0"
                                 Visibility="{Binding HasDetail, Converter={StaticResource BoolToVisibility}}"/>
                    </StackPanel>
                  </DataTemplate>
                </ItemsControl.ItemTemplate>
              </ItemsControl>
            </Expander>
            """);
        ResultWarnings.Severity = InfoBarSeverity.Warning;
        ResultWarnings.IsClosable = false;
        Translated(ResultWarnings, "Title=Result.WarningsTitle");
        ResultPath.IsReadOnly = true;
        Translated(ResultPath, "Header=Result.IsoPath");
        ResultHash.IsReadOnly = true;
        Translated(ResultHash, "Header=Result.Sha256");
        Translated(openOutputFolderButton, "Content=Result.OpenFolder");
        Translated(openLogsButton, "Content=Common.OpenLogs");
        Translated(resultSupportLink, "Content=Support.Open");
        ResultPanel.Child = Stack(Label("Result.Title", 18), ResultWarnings, ResultPath, ResultHash, ResultMetrics,
            Row(openOutputFolderButton, openLogsButton), resultSupportLink);
        CardLook(ResultPanel);
        BuildLog.IsReadOnly = true;
        BuildLog.AcceptsReturn = true;
        BuildLog.TextWrapping = TextWrapping.Wrap;
        BuildLog.Height = 320;
        BuildLog.FontFamily = new FontFamily("Consolas");
        Translated(BuildLog, "AutomationProperties.Name=Build.TechnicalLog");
        Translated(BuildDetails, "Header=Build.TechnicalLog");
        BuildDetails.HorizontalAlignment = HorizontalAlignment.Stretch;
        BuildDetails.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        BuildDetails.Content = BuildLog;
        Fill(BuildPanel, Row(BuildGlyph, BuildActivity, BuildHeading), BuildDescription,
            Pair(OverallStep, OverallPercent), OverallBar, Pair(CurrentStage, CurrentPercent), CurrentBar,
            CurrentMessage, HistoryCount, BuildStages, ResultPanel, BuildDetails);
        foreach (var panel in new StackPanel[] { SourcePanel, CleanupPanel, SettingsPanel, ReviewPanel, BuildPanel })
            panel.Spacing = 16;

        // The dialogs are shown over Root, so they stay outside the tree.
        Translated(CustomEntryDialog, "Title=CustomEntry.Title;PrimaryButtonText=CustomEntry.Start;SecondaryButtonText=CustomEntry.LoadRecipe;CloseButtonText=Common.Cancel");
        CustomEntryDialog.Content = Label("CustomEntry.Body");
        // The support links carry the SupportDestination each one opens.
        SupportLink(SponsorsLink, SupportDestination.Sponsors, "Support.Sponsors");
        SupportLink(KofiLink, SupportDestination.Kofi, "Support.Kofi");
        SupportLink(patreonLink, SupportDestination.Patreon, "Support.Patreon");
        SupportLink(payPalLink, SupportDestination.PayPal, "Support.PayPal");
        SupportPurpose.TextWrapping = TextWrapping.Wrap;
        SupportError.Severity = InfoBarSeverity.Error;
        Translated(SupportDialog, "Title=Support.Title;CloseButtonText=Common.Close");
        SupportDialog.Content = Stack(SupportPurpose, SponsorsLink, KofiLink, patreonLink, payPalLink, SupportError);

        // The build page starts in its waiting state, with no result shown.
        ResetBuildPage();
    }

    /// <summary>
    /// Sets the UiText keys of an element's texts through Translation, so they follow a language
    /// change. Texts the code rewrites itself are set by the code instead.
    /// </summary>
    static T Translated<T>(T element, string properties) where T : DependencyObject
    {
        // The properties string lists Property=Key pairs separated by semicolons. The
        // PublishedHashBox call, for example, sets both Header and PlaceholderText. Returning the
        // element lets a call nest inside Fill, Stack or an Items loop.
        Translation.SetProperties(element, properties);
        return element;
    }

    /// <summary>
    /// Labels default to size 14 and always wrap. Callers pass 18 for card titles.
    /// </summary>
    static TextBlock Label(string key, double size = 14) =>
        Translated(new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap }, "Text=" + key);

    static TextBlock Heading(string key) => Label(key, 28);

    /// <summary>
    /// Needs a Hint style in the application resources.
    /// </summary>
    static TextBlock HintText(string key) =>
        Translated(new TextBlock { Style = (Style)Application.Current.Resources["Hint"] }, "Text=" + key);

    /// <summary>
    /// Children are added in argument order, which sets their draw order. A child with no Grid.Row
    /// or Grid.Column stays in the first cell, so the layout code calls Place on other cells before
    /// filling the grid.
    /// </summary>
    static T Fill<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Vertical stacks use 12 units of spacing, and Row below lays children out horizontally with
    /// 8.
    /// </summary>
    static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel { Spacing = 12 }, children);

    static StackPanel Row(params UIElement[] children) =>
        Fill(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center }, children);

    /// <summary>
    /// A wide element with a second one beside it on the right, such as a path box and its Browse
    /// button.
    /// </summary>
    static Grid Pair(FrameworkElement wide, FrameworkElement side)
    {
        // Column 0 keeps its default star width so the wide element takes the leftover space,
        // while column 1 is Auto and fits the side element.
        var grid = Tracks(new Grid { ColumnSpacing = 8 }, 1, 2);
        grid.ColumnDefinitions[1].Width = GridLength.Auto;
        // Bottom alignment lines a button up with the text box's input area rather than its
        // header.
        side.VerticalAlignment = VerticalAlignment.Bottom;
        Place(side, 0, 1);
        return Fill(grid, wide, side);
    }

    /// <summary>
    /// Appends star-sized rows and columns that callers then switch to Auto by index, so the
    /// indices only match on an empty grid. For Root, 3 rows with rows 0 and 1 set to Auto leave
    /// row 2 the remaining height for ShellRow.
    /// </summary>
    static Grid Tracks(Grid grid, int rows, int columns)
    {
        for (int row = 0; row < rows; row++) grid.RowDefinitions.Add(new RowDefinition());
        for (int column = 0; column < columns; column++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        return grid;
    }

    /// <summary>
    /// Sets only the attached Grid.Row and Grid.Column values, so the call works before or after
    /// the element joins its grid.
    /// </summary>
    static void Place(FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
    }

    static void CardLook(FrameworkElement card)
    {
        // Every card gets a new gray brush at 0.4 opacity, a border of 1, padding of 16 and a
        // corner radius of 8.
        var brush = new SolidColorBrush(Microsoft.UI.Colors.Gray) { Opacity = 0.4 };
        var padding = new Thickness(16);
        var corner = new CornerRadius(8);
        // Only Border and Grid are styled, and any other element is left unchanged.
        if (card is Border border) { border.BorderBrush = brush; border.BorderThickness = new Thickness(1); border.Padding = padding; border.CornerRadius = corner; }
        else if (card is Grid grid) { grid.BorderBrush = brush; grid.BorderThickness = new Thickness(1); grid.Padding = padding; grid.CornerRadius = corner; }
    }

    /// <summary>
    /// A mode card's Tag is the BuildMode name that OnModeCardClick and OnRemovalModeClick parse.
    /// </summary>
    static void ModeCard(Button card, BuildMode mode, string titleKey, string descriptionKey)
    {
        // The Tag holds the enum name, so BuildMode.Tiny11Core yields "Tiny11Core". Renaming a
        // BuildMode member changes what the handlers parse.
        card.Tag = mode.ToString();
        // Welcome and Cleanup cards share the ModeCard style from the application resources.
        card.Style = (Style)Application.Current.Resources["ModeCard"];
        card.Content = Stack(Label(titleKey, 18), HintText(descriptionKey));
        // The accessible name reuses the title key, so screen readers announce the same text as
        // the visible title.
        Translated(card, "AutomationProperties.Name=" + titleKey);
    }

    static void ReviewCard(Border card, string titleKey, params TextBlock[] values)
    {
        // Value texts wrap and can be selected, so a summary can be copied from the review cards.
        foreach (var value in values) { value.TextWrapping = TextWrapping.Wrap; value.IsTextSelectionEnabled = true; }
        // The values go below the title in argument order. ReviewModeCard therefore shows its
        // title, then ReviewMode, then ReviewRemovals.
        card.Child = Fill(Stack(Label(titleKey, 18)), values);
        CardLook(card);
    }

    /// <summary>
    /// The Tag is the SupportDestination name that OpenSupportLink reads.
    /// </summary>
    static void SupportLink(HyperlinkButton link, SupportDestination destination, string key)
    {
        // SupportDestination.Kofi becomes the Tag "Kofi", the name OpenSupportLink reads back.
        link.Tag = destination.ToString();
        Translated(link, "Content=" + key);
    }

    static void Items<T>(ItemsControl list, params string[] keys) where T : ContentControl, new()
    {
        // Item order follows key order, so an item's index is its position in keys. The step rail,
        // ModeChoice and CompressionChoice rely on this when they treat indices as steps or enum
        // values.
        foreach (var key in keys) list.Items.Add(Translated(new T(), "Content=" + key));
    }

    /// <summary>
    /// The snippet is wrapped in a DataTemplate root with the default XAML namespace, so the
    /// templates above omit xmlns. XamlReader.Load parses it at once, so malformed markup throws
    /// during InitializeComponent. The Hint and BoolToVisibility resources the templates reference
    /// are resolved from the application resources.
    /// </summary>
    static DataTemplate Template(string content) => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + content + "</DataTemplate>");
}
