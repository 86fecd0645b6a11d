using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;
using PelraTia.App.UI;

namespace PelraTia.App;

/// <summary>
/// What joins the window's parts: the model and the window's own state, the constructor that ties
/// the window to the model and the rest of the app, and the small pieces the other parts share.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly AppModel _model;

    // ----- the window's own state -----

    /// <summary>Sync is running; the handlers it sets off by changing controls leave the model alone.</summary>
    private bool _syncing;
    /// <summary>A Sync is queued on the dispatcher; the changes that come meanwhile ride on it.</summary>
    private bool _syncQueued;
    /// <summary>Last seen from the window's thread; the model may ask from elsewhere.</summary>
    private bool _windowShowing;

    /// <summary>The draft box's text, written through to <see cref="AppModel.Input"/>.</summary>
    private readonly OwnedText _draft;
    /// <summary>The edit box's text, written through to <see cref="AppModel.EditingText"/>.</summary>
    private readonly OwnedText _edit;
    private bool _wasEditing;

    private bool _inputFormWasShown;
    private string? _inputFormLabels;
    private bool _syncingInputForm;
    private bool _inputFormSmall;
    private double _inputFormRegularWidth;

    private ContentDialog? _redoPartsDialog;
    private Func<bool>? _redoDialogValid;

    private string _quotaNearKey = "";
    /// <summary>The near-the-limit band's last layout, "one row" or "buttons below".</summary>
    internal string QuotaNearLayout { get; private set; } = "";

    /// <summary>The sign-in dialog that is up, or parked; null when there is none.</summary>
    private SignInDialog? _signIn;
    /// <summary>Dialogs open through ShowOther; DialogRules decides from it what else may go up.</summary>
    private int _otherDialogs;
    private readonly SignInParking _signInParking = new();

    private bool _syncingStyleSwitch;
    private string? _styleSwitchBuilt;

    private bool _syncingTrial;
    private string? _trialBuilt;
    /// <summary>The trial bar's last layout with the widths it was decided from.</summary>
    internal string TrialBarReport { get; private set; } = "";

    private bool _askingToQuit;

    // ----- the key point boxes -----

    private bool _syncingKpWay;
    private bool _syncingKpBox;
    private string? _kpBuilt;
    private DropDownButton? _kpUseButton;
    private HyperlinkButton? _kpPreviewButton;
    private StackPanel? _kpPreviewBody;
    private TextBlock? _kpPreviewText;
    private TextBlock? _kpPreviewNote;
    private readonly HashSet<TextBox> _kpComposing = new();
    private readonly Dictionary<TextBox, string> _kpCompositionStart = new();
    private bool _kpBuildWaiting;
    private readonly List<(TextBox Box, string Start)> _kpEndedWhileWaiting = new();

    /// <summary>The pairs the diff body was last drawn from, so a Sync with the same result does not redraw it.</summary>
    private IReadOnlyList<DiffPair>? _diffDrawn;

    public MainWindow(AppModel model)
    {
        // Set before the controls exist: the tab bar's handler can run while it is being filled.
        _model = model;
        // The write-throughs are built before InitializeComponent, but reach the boxes only once
        // a box or the model changes, when the boxes exist.
        _draft = new OwnedText(() => DraftBox.Text, t => DraftBox.Text = t, () => _model.Input, t => _model.Input = t);
        _edit = new OwnedText(() => EditBox.Text, t => EditBox.Text = t, () => _model.EditingText, t => _model.EditingText = t);
        InitializeComponent();
        Typesetting.WritingBox(DraftBox);
        Typesetting.WritingBox(EditBox);
        OwnedBox.Watch(DraftBox, _draft, Sync);
        OwnedBox.Watch(EditBox, _edit, Sync);

        HistoryList.ItemsSource = model.History;
        HistoryList.ItemTemplate = HistoryRowTemplate();
        HistoryList.IsItemClickEnabled = true;
        HistoryList.SelectionMode = ListViewSelectionMode.None;

        // What the model asks of a window.
        model.ConfirmSplit = ConfirmSplit;
        model.ConfirmChoice = ConfirmChoice;
        model.ShowNotice = ShowNoticeDialog;
        model.ShowStartupProblem = ShowStartupProblem;
        model.RevertAsked += OnRevertAsked;
        model.OnWindowWanted = BringToFront;
        // A conversion open in the draft or in a key point box is typing not yet done.
        model.Composing = () => _draft.Composing || _kpComposing.Count > 0;
        model.WindowIsShowing = () => WindowShowing();
        // The model checks the tab itself; what it cannot see is whether the window is up.
        model.RewriteScreenShowing = () => WindowShowing();
        AppWindow.Changed += (_, _) => WindowShowing();
        // Closing the window asks as the tray's quit item does; the close waits for that answer.
        AppWindow.Closing += (_, e) =>
        {
            if (App.IsQuitting) return;
            e.Cancel = true;
            QuitFromTray("the window's close button");
        };
        // The floor is in the screen's pixels: set again once the content knows its scale, and as that changes.
        HoldFloor();
        RootGrid.Loaded += (_, _) => { HoldFloor(); RootGrid.XamlRoot.Changed += (_, _) => HoldFloor(); };

        // Changes come from the model's own thread and from the flows' posts alike; Sync runs on
        // the window's, once for however many arrive before it gets there.
        model.PropertyChanged += (_, _) => QueueSync();
        model.Files.Changed += QueueSync;
        model.Kp.Changed += QueueSync;

        // The hotkeys, when this app is the one in front, take and give text here.
        HotkeyHost.Shared.SelectionInOwnWindow = SelectedTextInWindow;
        HotkeyHost.Shared.PasteIntoOwnWindow = PasteIntoFocusedBox;

        OnboardingPane.Attach(model, d => ShowOther(d));
        FilesPane.Attach(model);
        Sync();
    }

    private void QueueSync()
    {
        if (_syncQueued) return;
        // Set before the enqueue, so a Sync that runs at once cannot find it still set afterwards.
        _syncQueued = true;
        if (!DispatcherQueue.TryEnqueue(() => { _syncQueued = false; Sync(); })) _syncQueued = false;
    }

    /// <summary>Whether the window is on screen: shown and not minimized.</summary>
    private bool WindowShowing()
    {
        // AppWindow belongs to the window's thread; from another the last answer stands.
        if (!DispatcherQueue.HasThreadAccess) return _windowShowing;
        return _windowShowing = AppWindow.IsVisible
            && AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Minimized };
    }

    /// <summary>Holds <see cref="WindowFloor"/> for the UI language as the window's minimum width while it is on.</summary>
    internal void HoldFloor()
    {
        if (AppWindow.Presenter is not OverlappedPresenter presenter) return;
        double scale = Content?.XamlRoot?.RasterizationScale ?? 1.0;
        presenter.PreferredMinimumWidth = WindowFloor.Enabled
            ? (int)Math.Round(WindowFloor.For(AppLanguage.Current.Code) * scale) : null;
    }

    /// <summary>Shows, restores and activates the window; <paramref name="why"/> goes to the log.</summary>
    internal void BringToFront(string why)
    {
        // A window hidden for the quit stays hidden: whatever asks for it now comes too late.
        if (App.IsQuitting) return;
        NativeLog.Write("window: to the front for " + why);
        try
        {
            AppWindow.Show();
            if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
                presenter.Restore();
            Activate();
        }
        catch (Exception e)
        {
            NativeLog.Write("window: could not be brought to the front (" + e.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Hides the sign-in dialog for a quit question, parked so its close is not the person's
    /// cancel; true when it was gone within <see cref="SignInParkCap"/>.
    /// </summary>
    private async Task<bool> ParkSignInForQuit()
    {
        if (_signIn is not { } dialog) return true;
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        dialog.Closed += (_, _) => closed.TrySetResult();
        _signInParking.Park(dialog);
        dialog.Hide();
        return await SignInParking.ClosedWithin(closed.Task, SignInParkCap, () =>
            // Gone too late for the question, which was not asked: nothing will unpark it, so the
            // sign-in is let back here, unless another park or an unpark came in between.
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!_signInParking.IsParked(dialog)) return;
                NativeLog.Write("signin: the parked dialog went away after the quit gave up on it; it may show again");
                _signInParking.Release();
                Sync();
            }));
    }

    /// <summary>The quit question is over without a quit: the sign-in comes back as a fresh dialog.</summary>
    private void UnparkSignIn()
    {
        _signInParking.Release();
        Sync();
    }

    /// <summary>Puts the notification-area icon back if the shell lost it.</summary>
    private void Retray()
    {
        // TrayIcon adds the icon again itself on TaskbarCreated; Refresh adds one the shell
        // refused meanwhile and leaves a present one as it is.
        TrayIcon.Shared.Refresh();
    }

    /// <summary>
    /// The picked files, planned by the server, asked about, and started, or refused with what
    /// stands in the way now. One ask at a time: the flow holds it from the plan to the start.
    /// </summary>
    private async Task AskAndStart(IReadOnlyList<string> files)
    {
        // A cancelled pick asks nothing.
        if (files.Count == 0) return;
        FilesFlow flow = _model.Files;
        if (!flow.TryBeginAsk())
        {
            NativeLog.Write("files: another ask, start or run holds the files; the pick is dropped");
            return;
        }
        try
        {
            string lang = _model.WritingLang;
            FilesPlan? plan = await flow.Plan(files, lang);
            // The reading was cancelled (its button, a sign-out): that already ended the ask.
            if (plan is null || !flow.Asking) return;
            ContentDialogResult answer = await ShowOther(FilesConfirmDialog(plan), "the files' question");
            if (answer != ContentDialogResult.Primary || FilesRules.NothingToDo(plan)) return;
            // A sign-out while the question was up ended the ask, and the account with it.
            if (!flow.Asking) return;
            IReadOnlyList<string> paths = FilesRules.StartPaths(plan);
            // A rewrite (the hotkey's) or a lost server may have come while the question was up.
            if (_model.FilesStartRefusal is { } refusal)
            {
                flow.RefuseStart(paths, refusal);
                return;
            }
            await flow.Start(paths, lang, _model.T("files_out_suffix"), _model.T("files_out_suffix_partial"),
                _model.TriedProfile ?? "");
        }
        catch (Exception e)
        {
            NativeLog.Write("files: the ask failed (" + e.GetType().Name + ")");
        }
        finally
        {
            flow.EndAsk();
        }
    }

    /// <summary>
    /// The files button, its spinner while the plan is read, and the job's list, which takes the
    /// answer's place while it is up.
    /// </summary>
    private void FilesSync(AppModel m)
    {
        FilesFlow files = m.Files;
        FilesButton.Visibility = Vis(m.OffersFiles);
        // While the server reads the files the button is the way back out of the reading.
        FilesButton.Content = m.T(files.Planning ? "cancel_button" : "files_button");
        FilesButton.IsEnabled = files.Planning || m.CanStartFiles;
        FilesPlanning.Visibility = Vis(files.Planning);
        FilesPane.Visibility = Vis(files.ShowsList);
        if (files.ShowsList)
        {
            EmptyHint.Visibility = StartingUp.Visibility = OutputScroller.Visibility = Visibility.Collapsed;
            FilesPane.Render();
        }
        else
        {
            FilesPane.Clear();
        }
    }

    /// <summary>
    /// The "show what changed" switch with its legend, and the result drawn as its changes in
    /// place of the plain text while the switch is on.
    /// </summary>
    private void DiffSync(AppModel m)
    {
        bool offered = m.CanShowDiff && !m.Files.ShowsList;
        DiffControls.Visibility = Vis(offered);
        DiffShowBox.Content = m.T("diff_show");
        if (DiffShowBox.IsChecked != m.ShowDiff) DiffShowBox.IsChecked = m.ShowDiff;
        DiffLegendAdded.Text = m.T("diff_legend_added");
        DiffLegendRemoved.Text = m.T("diff_legend_removed");
        DiffLegendAdded.Visibility = DiffLegendRemoved.Visibility = Vis(offered && m.ShowDiff);

        bool drawn = offered && m.ShowDiff;
        if (!drawn)
        {
            DiffBody.Children.Clear();
            _diffDrawn = null;
        }
        else if (!ReferenceEquals(_diffDrawn, m.ResultPairs))
        {
            // DiffPairRuns works the diff out on every read, so it is read only for a new result.
            _diffDrawn = m.ResultPairs;
            DiffBody.Children.Clear();
            Brush added = AppBrush("SystemFillColorSuccessBrush");
            Brush removed = AppBrush("SystemFillColorCriticalBrush");
            foreach (IReadOnlyList<TextDiff.Run> pair in m.DiffPairRuns)
            {
                TextBlock block = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Language = m.WritingLang };
                foreach (TextDiff.Run run in pair)
                {
                    Run piece = new() { Text = run.Text };
                    // Colour and line both, so the two kinds part without the colour.
                    if (run.Op == TextDiff.Op.Added)
                    {
                        piece.Foreground = added;
                        piece.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
                    }
                    else if (run.Op == TextDiff.Op.Removed)
                    {
                        piece.Foreground = removed;
                        piece.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
                    }
                    block.Inlines.Add(piece);
                }
                DiffBody.Children.Add(block);
            }
        }
        DiffBody.Visibility = Vis(drawn);
        OutputText.Visibility = Vis(!drawn);
    }

    private void OnDiffShowChanged(object sender, RoutedEventArgs e)
    {
        // Checked and Unchecked both come here, and Sync's own setting of the box too.
        if (_syncing || _model == null) return;
        _model.ShowDiff = DiffShowBox.IsChecked == true;
    }

    private void OnFilesButton(object sender, RoutedEventArgs e)
    {
        if (_model.Files.Planning)
        {
            _model.Files.CancelPlan();
            return;
        }
        _ = PickAndAsk();
    }

    /// <summary>Picks files, only while the files button is shown and enabled, and never cancels a reading.</summary>
    private void OnFilesAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (FilesButton.IsEnabled && FilesButton.Visibility == Visibility.Visible && !_model.Files.Planning)
            _ = PickAndAsk();
    }

    // ----- the files question's pieces (MainWindow.xaml.cs) -----

    /// <summary>A paragraph of the files question; the tag names it for the on-screen record.</summary>
    private UIElement FilesPara(string text, bool dim, string? tag) =>
        Drawn(text, AppBrush("TextFillColorSecondaryBrush"), dim, tag);

    private string FilesLineText(FilesLine l) => LineText(l, _model);

    /// <summary>A note under a file's row; the tag names its kind for the on-screen record.</summary>
    private TextBlock FilesRowNote(string text, string tag) =>
        Note(text, tag, AppStyle("CaptionTextBlockStyle"), AppBrush("TextFillColorSecondaryBrush"));

    // ----- what the screenshot pass reads -----

    /// <summary>The files button, its reading and the job's list as drawn now.</summary>
    internal string FilesDrawnForShots()
    {
        static bool On(UIElement e) => e.Visibility == Visibility.Visible;
        string button = On(FilesButton)
            ? "button(" + (Equals(FilesButton.Content, _model.T("cancel_button")) ? "cancel" : "files")
                + (FilesButton.IsEnabled ? " on" : " off") + ", rewrite " + (RewriteButton.IsEnabled ? "on" : "off") + ")"
            : "no button";
        return button
            + (On(FilesPlanning) ? ", planning" : "")
            + (On(FilesPane) ? ", list: " + FilesPane.DrawnForShots() : ", no list");
    }

    /// <summary>The files question as drawn, by the kinds of its tagged lines, e.g. "1 reason, 1 unchanged, start".</summary>
    internal static string FilesConfirmDrawnForShots(ContentDialog dialog)
    {
        List<string> tags = TextIn(dialog.Content).Select(b => b.Tag as string ?? "").ToList();
        List<string> words = new[] { "reason", "unchanged", "cut", "over month", "over trial" }
            .Select(tag => TagCount(tag, tags)).Where(w => w.Length > 0).ToList();
        words.Add(string.IsNullOrEmpty(dialog.PrimaryButtonText) ? "close only" : "start");
        return string.Join(", ", words);
    }

    internal string AccountMenuItemsForShots() => AccountMenuNames().Replace("\n", " | ");

    internal int InputFormSelectionForShots => InputFormRadios.SelectedIndex;

    internal OnboardingView? OnboardingForShots => OnboardingPane;

    /// <summary>The account menu's another-use item as drawn: Hidden, Off or On.</summary>
    internal string AnotherUseItemStateForShots() =>
        AnotherUseItem.Visibility != Visibility.Visible ? nameof(GuideRules.AnotherUse.Hidden)
        : AnotherUseItem.IsEnabled ? nameof(GuideRules.AnotherUse.On) : nameof(GuideRules.AnotherUse.Off);

    /// <summary>The ways out of a refusal drawn on the status row and on the rewrite tab.</summary>
    internal string RefusalExitsForShots()
    {
        static string Ways(bool rowShown, params (UIElement Element, string Name)[] ways)
        {
            List<string> shown = rowShown
                ? ways.Where(w => w.Element.Visibility == Visibility.Visible).Select(w => w.Name).ToList()
                : new List<string>();
            return shown.Count == 0 ? "none" : string.Join(", ", shown);
        }
        return "status row: " + Ways(true, (StatusAccountLink, "account"), (StatusPurchaseLink, "purchase"),
                (StatusGuideLink, "guide"), (StatusContactLink, "contact"))
            + "; rewrite tab: " + Ways(RefusalButtons.Visibility == Visibility.Visible && RefusalRow.Visibility == Visibility.Visible,
                (RefusalAccountButton, "account"), (RefusalPurchaseButton, "purchase"),
                (RefusalGuideButton, "guide"), (RefusalContactButton, "contact"));
    }
}
