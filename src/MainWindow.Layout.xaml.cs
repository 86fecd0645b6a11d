using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace PelraTia.App;

// As in what the XAML compiler writes: every field is set by InitializeComponent, which the
// constructor calls before anything else reads them.
#nullable disable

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
    /// RootGrid is the window's Content and holds the styles the code looks up; once every control
    /// exists, PlaceElements puts each where it goes.
    /// </summary>
    private void InitializeComponent()
    {
        RootGrid = new Grid();
        RootGrid.SizeChanged += OnRootGridSizeChanged;
        Content = RootGrid;

        // Looked up by key: NoteStyle by Note (MainWindow.cs), the segment styles by the trial
        // choices and the input-form switch (MainWindow.TrialBarAndQuit).
        var noteStyle = new Style(typeof(TextBlock)) { BasedOn = AppStyle("BodyTextBlockStyle") };
        noteStyle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        noteStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, AppBrush("TextFillColorSecondaryBrush")));
        RootGrid.Resources["NoteStyle"] = noteStyle;
        // A segment is as wide as its label: the input-form switch measures the labels to pick
        // the size, and the small one is what it falls back to.
        var segmentStyle = new Style(typeof(RadioButton)) { BasedOn = AppStyle("DefaultRadioButtonStyle") };
        segmentStyle.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        segmentStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0)));
        RootGrid.Resources["SegmentStyle"] = segmentStyle;
        var segmentSmallStyle = new Style(typeof(RadioButton)) { BasedOn = segmentStyle };
        segmentSmallStyle.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        segmentSmallStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0)));
        RootGrid.Resources["SegmentSmallStyle"] = segmentSmallStyle;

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
        var saveEditAccelerator = new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control, ScopeOwner = EditBox };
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
        var filesAccelerator = new KeyboardAccelerator { Key = VirtualKey.O, Modifiers = VirtualKeyModifiers.Control };
        filesAccelerator.Invoked += OnFilesAccelerator;
        RewriteButton.KeyboardAccelerators.Add(filesAccelerator);
        // Otherwise the rewrite button's tooltip would name the files' keys as its own.
        RewriteButton.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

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
        var rewriteAccelerator = new KeyboardAccelerator { Key = VirtualKey.Enter, Modifiers = VirtualKeyModifiers.Control, ScopeOwner = DraftBox };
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

        PlaceElements();
    }

    /// <summary>
    /// Puts every control where it goes. RootGrid holds, top to bottom, the header, the tabs, the
    /// near-the-limit band and the out-of-quota panel (both the window's full width, as
    /// LayOutQuotaNear measures them), then the rewrite pane or the onboarding. The rewrite pane
    /// is two halves with a 1-wide line between them, each at least 320 wide and padded 16 a side,
    /// which is what PaneInnerWidth counts on: the input on the left, the answer on the right.
    /// </summary>
    private void PlaceElements()
    {
        // These are read back from RootGrid's resources, so InitializeComponent must store them
        // before this runs.
        var noteStyle = (Style)RootGrid.Resources["NoteStyle"];
        var segmentStyle = (Style)RootGrid.Resources["SegmentStyle"];

        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Only row 4 is star. The header, tabs, band and panel take their natural height, and a
        // collapsed one takes none.
        RootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Place(RootGrid, HeaderRow, 0, 0);
        Place(RootGrid, TabBar, 1, 0);
        Place(RootGrid, QuotaNearBand, 2, 0);
        Place(RootGrid, QuotaOutPanel, 3, 0);
        Place(RootGrid, RewritePane, 4, 0);
        // Both panes fill row 4, column 0. The onboarding, added later, draws over the rewrite
        // pane whenever both are visible, so which one the user sees depends only on their
        // Visibility.
        Place(RootGrid, OnboardingPane, 4, 0);

        // The header: the title with its badges and the buttons, the status line under them.
        HeaderRow.Margin = new Thickness(16, 12, 16, 0);
        HeaderRow.ColumnSpacing = 12;
        HeaderRow.RowSpacing = 4;
        HeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        HeaderRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        HeaderRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        HeaderRow.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TitleText.Style = AppStyle("SubtitleTextBlockStyle");
        TitleText.VerticalAlignment = VerticalAlignment.Center;
        // Badge returns the border it was given, so each badge can go straight into the row; they
        // show in this order after the title.
        Place(HeaderRow, Row(8, TitleText, Badge(TrialBadge, TrialBadgeText), Badge(MockBadge, MockBadgeText),
            Badge(TrainingBadge, TrainingBadgeText)), 0, 0);
        AccountMenuButton.Content = new FontIcon { Glyph = "\uE77B", FontSize = 16 };
        // No spacing here: the account menu takes its own margin when Settings shows beside it (Sync).
        Place(HeaderRow, Row(8, WritingLangButton, UnloadButton, Row(0, AccountMenuButton, SettingsButton)), 0, 1);
        var status = new Grid { ColumnSpacing = 12 };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StatusText.TextTrimming = TextTrimming.CharacterEllipsis;
        StatusText.VerticalAlignment = VerticalAlignment.Center;
        StatusLinkText.TextTrimming = TextTrimming.CharacterEllipsis;
        StatusLink.Content = StatusLinkText;
        StatusLink.Padding = new Thickness(0);
        Place(status, StatusText, 0, 0);
        // StatusText and StatusLink share column 0, so they overlap whenever both are visible.
        Place(status, StatusLink, 0, 0);
        // The links show in this order: account, purchase, guide, contact. Account, purchase and
        // contact share their handlers with the refusal buttons, and guide shares its handler with
        // the guide menu item.
        Place(status, Row(8, StatusAccountLink, StatusPurchaseLink, StatusGuideLink, StatusContactLink), 0, 1);
        QuotaRemainingText.VerticalAlignment = VerticalAlignment.Center;
        Place(status, QuotaRemainingText, 0, 2);
        Place(HeaderRow, status, 1, 0);
        // With the span, the status line runs under both the title and the buttons, rather than
        // only under the star column.
        Grid.SetColumnSpan(status, 2);

        TabBar.Margin = new Thickness(8, 4, 16, 0);
        TabBar.Items.Add(TabRewrite);
        TabBar.Items.Add(TabOnboarding);

        // The near-the-limit band: text and buttons side by side, or the buttons below
        // (LayOutQuotaNear moves them).
        QuotaNearBand.Margin = new Thickness(0, 8, 0, 0);
        QuotaNearBand.Padding = new Thickness(16, 8, 16, 8);
        QuotaNearBand.Background = AppBrush("SystemFillColorCautionBackgroundBrush");
        QuotaNearBand.Child = QuotaNearGrid;
        QuotaNearGrid.ColumnSpacing = 12;
        QuotaNearGrid.RowSpacing = 8;
        QuotaNearGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        QuotaNearGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        QuotaNearGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        QuotaNearGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        QuotaNearText.TextWrapping = TextWrapping.Wrap;
        QuotaNearText.VerticalAlignment = VerticalAlignment.Center;
        QuotaNearButtons.Orientation = Orientation.Horizontal;
        QuotaNearButtons.Spacing = 8;
        QuotaNearButtons.Children.Add(QuotaNearBuyLink);
        QuotaNearButtons.Children.Add(QuotaNearUpgradeLink);
        QuotaNearButtons.Children.Add(QuotaNearClose);
        Place(QuotaNearGrid, QuotaNearText, 0, 0);
        // Text and buttons both start on row 0. Row 1 stays empty until LayOutQuotaNear moves the
        // buttons there.
        Place(QuotaNearGrid, QuotaNearButtons, 0, 1);

        QuotaOutPanel.Margin = new Thickness(0, 8, 0, 0);
        QuotaOutPanel.Padding = new Thickness(16, 12, 16, 12);
        QuotaOutPanel.Background = AppBrush("CardBackgroundFillColorDefaultBrush");
        QuotaOutPanel.BorderBrush = AppBrush("CardStrokeColorDefaultBrush");
        // The panel has lines at top and bottom only. Its margin has no sides, so it spans the
        // window's full width.
        QuotaOutPanel.BorderThickness = new Thickness(0, 1, 0, 1);
        QuotaOutTitle.Style = AppStyle("BodyStrongTextBlockStyle");
        QuotaOutBody.TextWrapping = TextWrapping.Wrap;
        QuotaOutResets.Style = noteStyle;
        QuotaOutPanel.Child = Column(6, QuotaOutTitle, QuotaOutBody, QuotaOutResets,
            Row(8, QuotaBuyExtraButton, QuotaUpgradeButton));

        RewritePane.Margin = new Thickness(0, 8, 0, 0);
        // The two star columns split what the 1-wide divider leaves. At a window 1001 wide, each
        // half gets 500, or 468 inside the 16 of padding on each side. Below 641 (320 + 1 + 320),
        // the halves stop shrinking.
        RewritePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        RewritePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        RewritePane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 320 });
        // A Border with no size fills its cell, so this draws the 1-wide column as a full-height
        // line.
        Place(RewritePane, new Border { Background = AppBrush("DividerStrokeColorDefaultBrush") }, 0, 1);

        // The input half: the form switch, the key point way, the style, the box (the draft or the
        // key point fields), its notes, and the buttons with the count.
        var input = new Grid { Padding = new Thickness(16, 12, 16, 16), RowSpacing = 8 };
        input.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        input.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        input.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 3 holds the box and gets all the height the five Auto rows leave.
        input.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        input.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        input.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(RewritePane, input, 0, 0);

        // Items in InputForm.Forms' order: key points, then the draft.
        InputFormRadios.MaxColumns = 2;
        InputFormPointsItem.Style = segmentStyle;
        InputFormDraftItem.Style = segmentStyle;
        InputFormRadios.Items.Add(InputFormPointsItem);
        InputFormRadios.Items.Add(InputFormDraftItem);
        InputFormTrack.Child = InputFormRadios;
        InputFormTrack.HorizontalAlignment = HorizontalAlignment.Left;
        InputFormTrack.Padding = new Thickness(1);
        InputFormTrack.BorderThickness = new Thickness(1);
        InputFormTrack.CornerRadius = new CornerRadius(6);
        InputFormTrack.BorderBrush = AppBrush("ControlStrokeColorDefaultBrush");
        InputFormHint.Style = noteStyle;
        InputFormSwitch.Spacing = 4;
        InputFormSwitch.Children.Add(InputFormTrack);
        InputFormSwitch.Children.Add(InputFormHint);
        Place(input, InputFormSwitch, 0, 0);

        // Index 0 the fields way, 1 the free one: KpSync selects by that order.
        KpModeFieldsItem.Tag = "fields";
        KpModeFreeItem.Tag = "free";
        KpModeFieldsItem.Style = segmentStyle;
        KpModeFreeItem.Style = segmentStyle;
        // Two columns, as for the form switch, so the two ways sit side by side.
        KpModeRadios.MaxColumns = 2;
        KpModeRadios.Items.Add(KpModeFieldsItem);
        KpModeRadios.Items.Add(KpModeFreeItem);
        KpModeHint.Style = noteStyle;
        KpConvertedNote.Style = noteStyle;
        KpReplaceNote.Style = noteStyle;
        KpModeSwitch.Spacing = 4;
        KpModeSwitch.Children.Add(KpModeRadios);
        KpModeSwitch.Children.Add(KpModeHint);
        KpModeSwitch.Children.Add(KpConvertedNote);
        KpModeSwitch.Children.Add(KpReplaceNote);
        KpModeSwitch.Children.Add(KpReplaceButton);
        Place(input, KpModeSwitch, 1, 0);

        StyleSwitchRow.ColumnSpacing = 8;
        StyleSwitchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StyleSwitchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        StyleSwitchLabel.VerticalAlignment = VerticalAlignment.Center;
        // The box is never narrower than 200; column 1 gives it whatever the label leaves.
        StyleSwitchBox.MinWidth = 200;
        Place(StyleSwitchRow, StyleSwitchLabel, 0, 0);
        Place(StyleSwitchRow, StyleSwitchBox, 0, 1);
        Place(input, StyleSwitchRow, 2, 0);

        // The draft box and the key point fields share the box's place; KpSync shows one.
        DraftBox.AcceptsReturn = true;
        DraftBox.TextWrapping = TextWrapping.Wrap;
        ScrollViewer.SetVerticalScrollBarVisibility(DraftBox, ScrollBarVisibility.Auto);
        KpFieldsPanel.Spacing = 12;
        // The fields scroll inside row 3, the input's only star row, instead of pushing the notes
        // and buttons below out of view.
        KpFieldsHost.Child = new ScrollViewer { Content = KpFieldsPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The draft box and the fields take the same cell. KpFieldsHost, added later, draws over
        // the draft box if both show.
        Place(input, DraftBox, 3, 0);
        Place(input, KpFieldsHost, 3, 0);

        KpWritingLangNote.Style = noteStyle;
        WritingLangNote.Style = noteStyle;
        HintText.Style = noteStyle;
        SplitNote.Style = noteStyle;
        Place(input, Column(4, KpWritingLangNote, WritingLangNote, HintText, SplitNote), 4, 0);

        var draftBar = new Grid { ColumnSpacing = 12 };
        draftBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        draftBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        RewriteButton.Style = AppStyle("AccentButtonStyle");
        FilesPlanning.IsActive = true;
        // Active from creation, so it spins whenever it is visible. BusySpinner and SaveSpinner
        // below are set up the same way.
        FilesPlanning.Width = FilesPlanning.Height = 20;
        DraftButtons.Orientation = Orientation.Horizontal;
        DraftButtons.Spacing = 8;
        DraftButtons.Children.Add(RewriteButton);
        DraftButtons.Children.Add(FilesButton);
        DraftButtons.Children.Add(FilesPlanning);
        CountText.Style = noteStyle;
        CountText.VerticalAlignment = VerticalAlignment.Center;
        Place(draftBar, DraftButtons, 0, 0);
        Place(draftBar, CountText, 0, 1);
        Place(input, draftBar, 5, 0);

        // The answer half: the trial bar, the answer (or the edit box, or the files' list), what
        // goes under it, the buttons, then the history.
        ResultColumn.Padding = new Thickness(16, 12, 16, 16);
        ResultColumn.RowSpacing = 8;
        ResultColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Eight rows in all: 0 the trial bar, 1 the answer (the only star row), 2 the meta line, 3
        // the notes, 4 the diff controls, 5 the buttons, 6 the history head, 7 the history. The
        // loop adds rows 2 to 7, so moving any of these means changing the indexes below.
        ResultColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < 6; i++)
            ResultColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Place(RewritePane, ResultColumn, 0, 2);

        // Four columns by three rows; LayOutTrialBar places the three parts.
        TrialBar.ColumnSpacing = 8;
        TrialBar.RowSpacing = 8;
        TrialBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TrialBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 2 is a star spacer, which pushes the choose button in column 3 to the right edge.
        // The other three columns size to their content.
        TrialBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TrialBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < 3; i++)
            TrialBar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        TrialTryLabel.VerticalAlignment = VerticalAlignment.Center;
        TrialChoices.Child = TrialChoiceRadios;
        Place(TrialBar, TrialTryLabel, 0, 0);
        Place(TrialBar, TrialChoices, 0, 1);
        Place(TrialBar, TrialChooseButton, 0, 3);
        Place(ResultColumn, TrialBar, 0, 0);

        var answer = new Grid();
        EmptyHint.Style = noteStyle;
        StartingUp.Orientation = Orientation.Horizontal;
        StartingUp.Spacing = 8;
        StartingUp.VerticalAlignment = VerticalAlignment.Top;
        // This ring has no field, so it can only be shown or hidden along with StartingUp.
        StartingUp.Children.Add(new ProgressRing { IsActive = true, Width = 20, Height = 20 });
        StartingUp.Children.Add(RewritingText);
        OutputText.TextWrapping = TextWrapping.Wrap;
        OutputText.IsTextSelectionEnabled = true;
        DiffBody.Spacing = 12;
        OutputScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // The answer and the diff share one scroller, so they scroll together as one column.
        OutputScroller.Content = Column(12, OutputText, DiffBody);
        EditBox.AcceptsReturn = true;
        EditBox.TextWrapping = TextWrapping.Wrap;
        ScrollViewer.SetVerticalScrollBarVisibility(EditBox, ScrollBarVisibility.Auto);
        // Five views share this one cell and draw in the order added, with FilesPane on top. Any
        // two that are visible at once overlap.
        Place(answer, EmptyHint, 0, 0);
        Place(answer, StartingUp, 0, 0);
        Place(answer, OutputScroller, 0, 0);
        Place(answer, EditBox, 0, 0);
        Place(answer, FilesPane, 0, 0);
        Place(ResultColumn, answer, 1, 0);

        MetaText.Style = noteStyle;
        Place(ResultColumn, MetaText, 2, 0);
        Notes.Spacing = 4;
        Place(ResultColumn, Notes, 3, 0);

        DiffControls.Orientation = Orientation.Horizontal;
        DiffControls.Spacing = 12;
        // Added is green and underlined, removed is red and struck through, matching how the diff
        // is meant to read.
        DiffLegendAdded.VerticalAlignment = DiffLegendRemoved.VerticalAlignment = VerticalAlignment.Center;
        DiffLegendAdded.Foreground = AppBrush("SystemFillColorSuccessBrush");
        DiffLegendAdded.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        DiffLegendRemoved.Foreground = AppBrush("SystemFillColorCriticalBrush");
        DiffLegendRemoved.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
        DiffControls.Children.Add(DiffShowBox);
        DiffControls.Children.Add(DiffLegendAdded);
        DiffControls.Children.Add(DiffLegendRemoved);
        Place(ResultColumn, DiffControls, 4, 0);

        // One row each; Sync shows the set that fits the result.
        for (int i = 0; i < 4; i++)
            ResultButtonsHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Four columns in one row, or two by two (LayOutDoneButtons).
        DoneButtons.ColumnSpacing = 8;
        DoneButtons.RowSpacing = 8;
        for (int i = 0; i < 4; i++)
            DoneButtons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        DoneButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        DoneButtons.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        CopyButton.Style = AppStyle("AccentButtonStyle");
        // All four done buttons start in row 0. Row 1 is only used by the two-by-two layout.
        Place(DoneButtons, CopyButton, 0, 0);
        Place(DoneButtons, AgainButton, 0, 1);
        Place(DoneButtons, RedoButton, 0, 2);
        Place(DoneButtons, EditButton, 0, 3);
        // ResultButtonsHost rows: 0 the done set, 1 busy, 2 edit, 3 stopped and refusal. An Auto
        // row whose panel is collapsed takes no height, so hidden sets leave no gap.
        Place(ResultButtonsHost, DoneButtons, 0, 0);
        BusySpinner.IsActive = true;
        BusySpinner.Width = BusySpinner.Height = 20;
        BusyButtons.Orientation = Orientation.Horizontal;
        BusyButtons.Spacing = 8;
        BusyButtons.Children.Add(CancelButton);
        BusyButtons.Children.Add(BusySpinner);
        Place(ResultButtonsHost, BusyButtons, 1, 0);
        SaveEditButton.Style = AppStyle("AccentButtonStyle");
        SaveSpinner.IsActive = true;
        SaveSpinner.Width = SaveSpinner.Height = 20;
        EditButtons.Orientation = Orientation.Horizontal;
        EditButtons.Spacing = 8;
        EditButtons.Children.Add(SaveEditButton);
        EditButtons.Children.Add(CancelEditButton);
        EditButtons.Children.Add(SaveSpinner);
        Place(ResultButtonsHost, EditButtons, 2, 0);
        StoppedRow.Orientation = Orientation.Horizontal;
        StoppedRow.Spacing = 8;
        StoppedRow.Children.Add(StoppedCopyButton);
        StoppedRow.Children.Add(StoppedRedoButton);
        StoppedRow.Children.Add(ResumeButton);
        RefusalRow.Orientation = Orientation.Horizontal;
        RefusalRow.Spacing = 8;
        RefusalRow.Children.Add(RefusalAccountButton);
        RefusalRow.Children.Add(RefusalPurchaseButton);
        RefusalRow.Children.Add(RefusalGuideButton);
        RefusalRow.Children.Add(RefusalContactButton);
        RefusalButtons.Spacing = 8;
        // The stopped row and the refusal row stack in this order inside row 3 of
        // ResultButtonsHost.
        RefusalButtons.Children.Add(StoppedRow);
        RefusalButtons.Children.Add(RefusalRow);
        Place(ResultButtonsHost, RefusalButtons, 3, 0);
        Place(ResultColumn, ResultButtonsHost, 5, 0);

        var historyHead = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        historyHead.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        historyHead.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        HistoryTitle.Style = AppStyle("BodyStrongTextBlockStyle");
        HistoryTitle.VerticalAlignment = VerticalAlignment.Center;
        Place(historyHead, HistoryTitle, 0, 0);
        Place(historyHead, HistoryClear, 0, 1);
        Place(ResultColumn, historyHead, 6, 0);
        var history = new Grid();
        HistoryEmpty.Style = noteStyle;
        // The list sits in an Auto row, which measures it with unbounded height. Without this cap
        // it would grow with every entry; with it, the list stops at 200 and scrolls.
        HistoryList.MaxHeight = 200;
        Place(history, HistoryEmpty, 0, 0);
        Place(history, HistoryList, 0, 0);
        Place(ResultColumn, history, 7, 0);
    }

    /// <summary>
    /// Sets the Grid.Row and Grid.Column attached properties, then adds the element. The element
    /// must not have a parent yet, since adding a UIElement that is already in another panel
    /// throws.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int row, int column)
    {
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Lays the children out horizontally, with the spacing only between them. As with Place, none
    /// of the children may already have a parent.
    /// </summary>
    private static StackPanel Row(double spacing, params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// The vertical counterpart of Row, with the same rule on parents.
    /// </summary>
    private static StackPanel Column(double spacing, params UIElement[] children)
    {
        var column = new StackPanel { Spacing = spacing };
        foreach (var child in children) column.Children.Add(child);
        return column;
    }

    /// <summary>
    /// Changes the given border and text in place, replacing the text's Style, and returns the same
    /// border.
    /// </summary>
    private static Border Badge(Border badge, TextBlock text)
    {
        text.Style = AppStyle("CaptionTextBlockStyle");
        badge.Child = text;
        badge.Padding = new Thickness(8, 1, 8, 2);
        badge.CornerRadius = new CornerRadius(10);
        badge.BorderThickness = new Thickness(1);
        badge.BorderBrush = AppBrush("CardStrokeColorDefaultBrush");
        badge.Background = AppBrush("CardBackgroundFillColorSecondaryBrush");
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    /// <summary>The app's styles and brushes (XamlControlsResources, merged by App.xaml).</summary>
    private static Style AppStyle(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// A key that holds another type throws at the cast.
    /// </summary>
    private static Brush AppBrush(string key) => (Brush)Application.Current.Resources[key];
}
