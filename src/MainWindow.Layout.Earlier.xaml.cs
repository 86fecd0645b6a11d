using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PelraTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The window's Content; its SizeChanged handler is the root layout hook.
    /// </summary>
    private Grid RootGrid;
    private Grid HeaderRow;
    private Grid RewritePane;
    private OnboardingView OnboardingPane;
    private TextBlock HistoryEmpty;
    private ListView HistoryList;
    private TextBlock HistoryTitle;
    private HyperlinkButton HistoryClear;
    private Grid ResultColumn;
    private FilesPanel FilesPane;
    private TextBlock MetaText;
    private StackPanel Notes;
    private Grid ResultButtonsHost;
    private Grid DoneButtons;
    private StackPanel BusyButtons;
    private StackPanel EditButtons;
    private StackPanel RefusalButtons;
    private StackPanel RefusalRow;
    private StackPanel StoppedRow;
    /// <summary>
    /// Shares OnCopy with CopyButton, so both copy paths behave the same.
    /// </summary>
    private Button StoppedCopyButton;
    /// <summary>
    /// Shares OnRedo with RedoButton.
    /// </summary>
    private Button StoppedRedoButton;
    private Button ResumeButton;
    /// <summary>
    /// OnOpenAccountPage is also reached from AccountPageItem and StatusAccountLink. Changing that
    /// handler changes all three entry points.
    /// </summary>
    private Button RefusalAccountButton;
    private Button RefusalPurchaseButton;
    private Button RefusalContactButton;
    private Button RefusalGuideButton;
    private Button SaveEditButton;
    private Button CancelEditButton;
    private ProgressRing SaveSpinner;
    private ProgressRing BusySpinner;
    private Button CancelButton;
    private Button CopyButton;
    private Button AgainButton;
    private Button RedoButton;
    private Button EditButton;
    private StackPanel DiffControls;
    private TextBlock EmptyHint;
    private StackPanel StartingUp;
    private ScrollViewer OutputScroller;
    private TextBox EditBox;
    private TextBlock OutputText;
    private StackPanel DiffBody;
    private TextBlock RewritingText;
    /// <summary>
    /// Checked and Unchecked both go to OnDiffShowChanged, so the handler must read IsChecked
    /// itself.
    /// </summary>
    private CheckBox DiffShowBox;
    private TextBlock DiffLegendAdded;
    private TextBlock DiffLegendRemoved;
    private Grid TrialBar;
    private Grid StyleSwitchRow;
    private TextBlock SplitNote;
    private TextBlock HintText;
    private TextBlock WritingLangNote;
    private TextBlock CountText;
    private StackPanel DraftButtons;
    private ProgressRing FilesPlanning;
    private Button FilesButton;
    /// <summary>
    /// Carries a keyboard accelerator whose handler is OnFilesAccelerator, not OnRewrite.
    /// </summary>
    private Button RewriteButton;
    private TextBlock StyleSwitchLabel;
    private ComboBox StyleSwitchBox;
    private TextBlock TrialTryLabel;
    private Border TrialChoices;
    private Button TrialChooseButton;
    private RadioButtons TrialChoiceRadios;
    private StackPanel InputFormSwitch;
    private StackPanel KpModeSwitch;
    private Border KpFieldsHost;
    /// <summary>
    /// Its accelerator calls OnRewriteAccelerator and only works while the draft box holds focus.
    /// </summary>
    private TextBox DraftBox;
    private StackPanel KpFieldsPanel;
    private TextBlock KpModeHint;
    private TextBlock KpConvertedNote;
    private TextBlock KpReplaceNote;
    private Button KpReplaceButton;
    private TextBlock KpWritingLangNote;
    private RadioButtons KpModeRadios;
    private RadioButton KpModeFieldsItem;
    private RadioButton KpModeFreeItem;
    private Border InputFormTrack;
    private TextBlock InputFormHint;
    private RadioButtons InputFormRadios;
    private RadioButton InputFormPointsItem;
    private RadioButton InputFormDraftItem;
    private Border QuotaNearBand;
    private Border QuotaOutPanel;
    private TextBlock QuotaOutTitle;
    private TextBlock QuotaOutBody;
    private TextBlock QuotaOutResets;
    private Button QuotaBuyExtraButton;
    private Button QuotaUpgradeButton;
    private Grid QuotaNearGrid;
    private TextBlock QuotaNearText;
    private StackPanel QuotaNearButtons;
    private Button QuotaNearBuyLink;
    private Button QuotaNearUpgradeLink;
    private Button QuotaNearClose;
    /// <summary>
    /// SelectionChanged is attached at creation, so it can fire as soon as the tabs are populated.
    /// </summary>
    private SelectorBar TabBar;
    private TextBlock QuotaRemainingText;
    private SelectorBarItem TabRewrite;
    private SelectorBarItem TabOnboarding;
    private TextBlock TitleText;
    private Border TrainingBadge;
    private Border MockBadge;
    /// <summary>
    /// Menu items appear in the order added: guide, another use, AI connect, separator, account,
    /// purchase, sign out, about, updates, licenses. The separator splits off the account group.
    /// </summary>
    private DropDownButton AccountMenuButton;
    private Button SettingsButton;
    private MenuFlyoutItem GuideItem;
    private MenuFlyoutItem AnotherUseItem;
    private MenuFlyoutItem AiConnectItem;
    private MenuFlyoutSeparator AccountSeparator;
    private MenuFlyoutItem AccountPageItem;
    private MenuFlyoutItem PurchasePageItem;
    private MenuFlyoutItem SignOutItem;
    private MenuFlyoutItem AboutItem;
    private MenuFlyoutItem CheckUpdatesItem;
    private MenuFlyoutItem LicensesItem;
    private DropDownButton WritingLangButton;
    private Button UnloadButton;
    /// <summary>
    /// OnWritingLangMenuOpening runs on each open, so the items can be rebuilt from current state.
    /// </summary>
    private MenuFlyout WritingLangMenu;
    private TextBlock MockBadgeText;
    private TextBlock TrainingBadgeText;
    private TextBlock StatusText;
    private HyperlinkButton StatusLink;
    private HyperlinkButton StatusAccountLink;
    private HyperlinkButton StatusPurchaseLink;
    private HyperlinkButton StatusContactLink;
    private HyperlinkButton StatusGuideLink;
    private Border TrialBadge;
    private TextBlock TrialBadgeText;
    private TextBlock StatusLinkText;

    /// <summary>
    /// Builds every control in code and wires its handlers; fields stay null until this runs.
    /// Within this method only RootGrid enters the visual tree, as the window's Content, and the
    /// account menu and writing-language menu get their flyouts. Other controls are created but not
    /// parented here.
    /// </summary>
    private void InitializeComponent()
    {
        RootGrid = new Grid();
        RootGrid.SizeChanged += OnRootGridSizeChanged;
        Content = RootGrid;

        HeaderRow = new Grid();
        RewritePane = new Grid();
        OnboardingPane = new OnboardingView();
        HistoryEmpty = new TextBlock();
        HistoryList = new ListView();
        HistoryList.ItemClick += OnHistoryClick;
        HistoryTitle = new TextBlock();
        HistoryClear = new HyperlinkButton();
        HistoryClear.Click += OnClearHistory;
        ResultColumn = new Grid();
        FilesPane = new FilesPanel();
        MetaText = new TextBlock();
        Notes = new StackPanel();
        ResultButtonsHost = new Grid();
        ResultButtonsHost.SizeChanged += OnResultButtonsHostSizeChanged;
        DoneButtons = new Grid();
        BusyButtons = new StackPanel();
        EditButtons = new StackPanel();
        RefusalButtons = new StackPanel();
        RefusalRow = new StackPanel();
        StoppedRow = new StackPanel();
        StoppedCopyButton = new Button();
        StoppedCopyButton.Click += OnCopy;
        StoppedRedoButton = new Button();
        StoppedRedoButton.Click += OnRedo;
        ResumeButton = new Button();
        ResumeButton.Click += OnResume;
        RefusalAccountButton = new Button();
        RefusalAccountButton.Click += OnOpenAccountPage;
        RefusalPurchaseButton = new Button();
        RefusalPurchaseButton.Click += OnOpenPurchasePage;
        RefusalContactButton = new Button();
        RefusalContactButton.Click += OnOpenSupportPage;
        RefusalGuideButton = new Button();
        RefusalGuideButton.Click += OnOpenGuide;
        SaveEditButton = new Button();
        SaveEditButton.Click += OnSaveEdit;
        CancelEditButton = new Button();
        CancelEditButton.Click += OnCancelEdit;
        SaveSpinner = new ProgressRing();
        BusySpinner = new ProgressRing();
        CancelButton = new Button();
        CancelButton.Click += OnCancel;
        CopyButton = new Button();
        CopyButton.Click += OnCopy;
        AgainButton = new Button();
        AgainButton.Click += OnAgain;
        RedoButton = new Button();
        RedoButton.Click += OnRedo;
        EditButton = new Button();
        EditButton.Click += OnBeginEdit;
        DiffControls = new StackPanel();
        EmptyHint = new TextBlock();
        StartingUp = new StackPanel();
        OutputScroller = new ScrollViewer();

        EditBox = new TextBox();
        EditBox.TextChanged += OnEditTextChanged;
        var saveEditAccelerator = new KeyboardAccelerator();
        saveEditAccelerator.Invoked += OnSaveEditAccelerator;
        EditBox.KeyboardAccelerators.Add(saveEditAccelerator);

        OutputText = new TextBlock();
        DiffBody = new StackPanel();
        RewritingText = new TextBlock();
        DiffShowBox = new CheckBox();
        DiffShowBox.Checked += OnDiffShowChanged;
        DiffShowBox.Unchecked += OnDiffShowChanged;
        DiffLegendAdded = new TextBlock();
        DiffLegendRemoved = new TextBlock();
        TrialBar = new Grid();
        TrialBar.SizeChanged += OnTrialBarSizeChanged;
        StyleSwitchRow = new Grid();
        SplitNote = new TextBlock();
        HintText = new TextBlock();
        WritingLangNote = new TextBlock();
        CountText = new TextBlock();
        DraftButtons = new StackPanel();
        FilesPlanning = new ProgressRing();
        FilesButton = new Button();
        FilesButton.Click += OnFilesButton;

        RewriteButton = new Button();
        RewriteButton.Click += OnRewrite;
        var filesAccelerator = new KeyboardAccelerator();
        filesAccelerator.Invoked += OnFilesAccelerator;
        RewriteButton.KeyboardAccelerators.Add(filesAccelerator);

        StyleSwitchLabel = new TextBlock();
        StyleSwitchBox = new ComboBox();
        StyleSwitchBox.SelectionChanged += OnStyleSwitchChanged;
        StyleSwitchBox.PreviewKeyDown += OnStyleSwitchKeyDown;
        TrialTryLabel = new TextBlock();
        TrialChoices = new Border();
        TrialChooseButton = new Button();
        TrialChooseButton.Click += OnTrialChoose;
        TrialChoiceRadios = new RadioButtons();
        TrialChoiceRadios.SelectionChanged += OnTrialChoiceChanged;
        InputFormSwitch = new StackPanel();
        KpModeSwitch = new StackPanel();
        KpFieldsHost = new Border();

        DraftBox = new TextBox();
        DraftBox.TextChanged += OnDraftChanged;
        var rewriteAccelerator = new KeyboardAccelerator();
        rewriteAccelerator.Invoked += OnRewriteAccelerator;
        DraftBox.KeyboardAccelerators.Add(rewriteAccelerator);

        KpFieldsPanel = new StackPanel();
        KpModeHint = new TextBlock();
        KpConvertedNote = new TextBlock();
        KpReplaceNote = new TextBlock();
        KpReplaceButton = new Button();
        KpReplaceButton.Click += OnKpReplace;
        KpWritingLangNote = new TextBlock();
        KpModeRadios = new RadioButtons();
        KpModeRadios.SelectionChanged += OnKpModeChanged;
        KpModeFieldsItem = new RadioButton();
        KpModeFreeItem = new RadioButton();
        InputFormTrack = new Border();
        InputFormHint = new TextBlock();
        InputFormRadios = new RadioButtons();
        InputFormRadios.SelectionChanged += OnInputFormRadiosChanged;
        InputFormPointsItem = new RadioButton();
        InputFormDraftItem = new RadioButton();
        QuotaNearBand = new Border();
        QuotaNearBand.SizeChanged += OnQuotaNearBandSizeChanged;
        QuotaOutPanel = new Border();
        QuotaOutTitle = new TextBlock();
        QuotaOutBody = new TextBlock();
        QuotaOutResets = new TextBlock();
        QuotaBuyExtraButton = new Button();
        QuotaBuyExtraButton.Click += OnQuotaBuyExtra;
        QuotaUpgradeButton = new Button();
        QuotaUpgradeButton.Click += OnQuotaUpgrade;
        QuotaNearGrid = new Grid();
        QuotaNearText = new TextBlock();
        QuotaNearButtons = new StackPanel();
        QuotaNearBuyLink = new Button();
        QuotaNearBuyLink.Click += OnQuotaBuyExtraFromBand;
        QuotaNearUpgradeLink = new Button();
        QuotaNearUpgradeLink.Click += OnQuotaUpgradeFromBand;
        QuotaNearClose = new Button();
        QuotaNearClose.Click += OnQuotaNearClose;
        TabBar = new SelectorBar();
        TabBar.SelectionChanged += OnTabChanged;
        QuotaRemainingText = new TextBlock();
        TabRewrite = new SelectorBarItem();
        TabOnboarding = new SelectorBarItem();
        TitleText = new TextBlock();
        TrainingBadge = new Border();
        MockBadge = new Border();

        AccountMenuButton = new DropDownButton();
        SettingsButton = new Button();
        SettingsButton.Click += OnSettings;
        var accountMenu = new MenuFlyout();
        accountMenu.Opening += OnAccountMenuOpening;
        GuideItem = new MenuFlyoutItem();
        GuideItem.Click += OnOpenGuide;
        AnotherUseItem = new MenuFlyoutItem();
        AnotherUseItem.Click += OnAnotherUse;
        AiConnectItem = new MenuFlyoutItem();
        AiConnectItem.Click += OnAiConnect;
        AccountSeparator = new MenuFlyoutSeparator();
        AccountPageItem = new MenuFlyoutItem();
        AccountPageItem.Click += OnOpenAccountPage;
        PurchasePageItem = new MenuFlyoutItem();
        PurchasePageItem.Click += OnOpenPurchasePage;
        SignOutItem = new MenuFlyoutItem();
        SignOutItem.Click += OnSignOut;
        AboutItem = new MenuFlyoutItem();
        AboutItem.Click += OnAbout;
        CheckUpdatesItem = new MenuFlyoutItem();
        CheckUpdatesItem.Click += OnCheckUpdates;
        LicensesItem = new MenuFlyoutItem();
        LicensesItem.Click += OnLicenses;
        accountMenu.Items.Add(GuideItem);
        accountMenu.Items.Add(AnotherUseItem);
        accountMenu.Items.Add(AiConnectItem);
        accountMenu.Items.Add(AccountSeparator);
        accountMenu.Items.Add(AccountPageItem);
        accountMenu.Items.Add(PurchasePageItem);
        accountMenu.Items.Add(SignOutItem);
        accountMenu.Items.Add(AboutItem);
        accountMenu.Items.Add(CheckUpdatesItem);
        accountMenu.Items.Add(LicensesItem);
        AccountMenuButton.Flyout = accountMenu;

        WritingLangButton = new DropDownButton();
        UnloadButton = new Button();
        UnloadButton.Click += OnUnload;
        WritingLangMenu = new MenuFlyout();
        WritingLangMenu.Opening += OnWritingLangMenuOpening;
        WritingLangButton.Flyout = WritingLangMenu;

        MockBadgeText = new TextBlock();
        TrainingBadgeText = new TextBlock();
        StatusText = new TextBlock();
        StatusLink = new HyperlinkButton();
        StatusLink.Click += OnReopenSignIn;
        StatusAccountLink = new HyperlinkButton();
        StatusAccountLink.Click += OnOpenAccountPage;
        StatusPurchaseLink = new HyperlinkButton();
        StatusPurchaseLink.Click += OnOpenPurchasePage;
        StatusContactLink = new HyperlinkButton();
        StatusContactLink.Click += OnOpenSupportPage;
        StatusGuideLink = new HyperlinkButton();
        StatusGuideLink.Click += OnOpenGuide;
        TrialBadge = new Border();
        TrialBadgeText = new TextBlock();
        StatusLinkText = new TextBlock();
    }
}
