/*
 * Drives the onboarding screen from an OnboardingModel. Attach stores the app and model and
 * subscribes to their change events, and each change reaches Sync through OnChanged, which moves
 * the call onto the UI thread. Sync redraws the view: it shows the panel for the current phase,
 * refreshes notices, consent and the status bar, then calls a method for that phase. The intro
 * phase fills the start card and rebuilds its use buttons only when a stamp of their content
 * changes. The editor and paste boxes are tied to the model's text through OwnedText pairs, whose
 * model side does nothing until Attach sets the model.
 */
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using PelraTia.App.Services;
using PelraTia.App.UI;
using Windows.System;
using Windows.UI;

namespace PelraTia.App;

public sealed partial class OnboardingView : UserControl
{
    /// <summary>
    /// True when the button's content is a StackPanel whose first child is itself a StackPanel
    /// holding at least two children.
    /// </summary>
    static bool IsMarked(Button b) =>
        b.Content is StackPanel sp && sp.Children.Count > 0 &&
        sp.Children[0] is StackPanel hp && hp.Children.Count > 1;

    /// <summary>
    /// The members ending in ForShots read back what is currently visible; hidden panels give an
    /// empty string or zero rather than stale contents.
    /// </summary>
    internal bool RouteReasonShownForShots => RouteReason.Visibility == Visibility.Visible;

    internal string SourceButtonsForShots() =>
        SourcePanel.Visibility != Visibility.Visible ? "" : string.Join(",", _sourceButtons.Keys);

    /// <summary>
    /// Empty when the steps panel is hidden or no source is set.
    /// </summary>
    internal string SourceForShots() =>
        SourceSteps.Visibility != Visibility.Visible ? "" : _source ?? "";

    internal int SourceStepLinesForShots() =>
        SourceSteps.Visibility != Visibility.Visible ? 0 : SourceStepsBody.Children.OfType<Grid>().Count();

    public OnboardingView()
    {
        // Each OnboardingText pairs a getter and setter for the box with a getter and setter for
        // the model. The model side reads as empty and drops writes while _m is null. The lambdas
        // read Editor only when invoked, so building them before InitializeComponent works.
        _editorText = new OwnedText(() => Editor.Text, t => Editor.Text = t, () => _m?.Text ?? "", t => { if (_m != null) _m.Text = t; });
        _pasteText = new OwnedText(() => PasteBox.Text, t => PasteBox.Text = t, () => _m?.PasteText ?? "", t => { if (_m != null) _m.PasteText = t; });
        InitializeComponent();
        WireGuide();
        // Japanese is only the starting value; Sync replaces it with the model's Lang once
        // attached.
        MaterialText.Language = PromptText.Language = "ja";
        Typesetting.WritingBox(Editor);
        Typesetting.WritingBox(PasteBox);
        OwnedBox.Watch(Editor, _editorText, Sync);
        OwnedBox.Watch(PasteBox, _pasteText, Sync);
        // The label's maximum width depends on the row width, so it is recomputed whenever the row
        // is resized.
        TrainingRow.SizeChanged += (_, _) => FitTrainingLine();
    }
    void FitTrainingLine()
    {
        double avail = TrainingRow.ActualWidth;
        // Before layout the width is zero; returning keeps the previous MaxWidth instead of
        // forcing the 40 floor.
        if (avail <= 0) return;
        if (TrainingRing.Visibility == Visibility.Visible) avail -= TrainingRing.Width + TrainingRow.Spacing;
        if (TrainingElapsed.Visibility == Visibility.Visible)
        {
            // Measuring with unbounded space makes DesiredSize report the elapsed text's natural
            // width.
            TrainingElapsed.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            avail -= TrainingElapsed.DesiredSize.Width + TrainingRow.Spacing;
        }
        // Example: row 300, ring 20, spacing 8, elapsed text 60 gives 300 − 28 − 68 = 204;
        // anything below 40 is raised to 40.
        TrainingLine.MaxWidth = Math.Max(40, avail);
    }

    public void Attach(AppModel app, Func<ContentDialog, Task<ContentDialogResult>> showDialog)
    {
        _app = app; _m = app.Onboarding; _showDialog = showDialog;
        // Both the swap confirmation and the new-session confirmation use the same ConfirmSwap
        // dialog.
        _m.ConfirmSwap = ConfirmSwap;
        _m.ConfirmNewSession = ConfirmSwap;
        _m.PropertyChanged += OnChanged;
        app.Training.PropertyChanged += OnChanged;
        // App-level changes are forwarded only for a null name (all properties changed), "Strings"
        // or "Status".
        app.PropertyChanged += (s, e) => { if (e.PropertyName is null or "Strings" or "Status") OnChanged(s, e); };
        // An initial Sync renders whatever state the model already holds.
        Sync();
    }

    void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Change events may arrive off the UI thread; in that case Sync is posted to the
        // dispatcher instead of being run directly.
        if (DispatcherQueue.HasThreadAccess) Sync();
        else DispatcherQueue.TryEnqueue(Sync);
    }
    static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    internal FrameworkElement PageForShots => Page;
    internal void ExpandPasteForShots(bool open) => PasteExpander.IsExpanded = open;
    readonly StackPanel[] _bandRows = new StackPanel[3];
    readonly double[] _bandWidths = new double[3];
    string _bandBuilt = "";
    int _bandShown = -1;
    string _sourcesBuilt = "", _stepsBuilt = "";
    readonly Dictionary<string, ToggleButton> _sourceButtons = new();
    /// <summary>
    /// _usesBuilt holds the stamp of the last built use-button list, and SyncIntro compares against
    /// it to avoid rebuilding unchanged buttons.
    /// </summary>
    string _usesBuilt = "", _routesBuilt = "", _filesBuilt = "", _sendersBuilt = "", _excludedBuilt = "";

    void Sync()
    {
        // Before Attach there is no model or app, so Sync does nothing.
        if (_m is not { } m || _app is not { } a) return;
        var c = m.Copy;
        // All four language properties are reassigned together, and only when the model's language
        // differs from the editor's.
        if (Editor.Language != m.Lang)
            MaterialText.Language = PromptText.Language = Editor.Language = PasteBox.Language = m.Lang;
        Heading.Text = m.HeadingText;
        var lead = m.LeadText;
        Lead.Text = lead;
        Lead.Visibility = Vis(lead.Length > 0);
        ResumeText.Text = m.ResumeNotice ?? ""; ResumeText.Visibility = Vis(m.ResumeNotice != null);
        RefusalText.Text = m.RefusalKey is { } rk ? m.ErrorLine(rk) : "";
        RefusalText.Visibility = Vis(m.RefusalKey != null);
        // The notices container is shown whenever either the resume line or the refusal line is
        // shown.
        Notices.Visibility = Vis(m.ResumeNotice != null || m.RefusalKey != null);
        ConsentCard.Visibility = Vis(m.ConsentRefused);
        if (m.ConsentRefused)
            SyncConsent(m, a, ConsentText, ConsentOpenButton, ConsentRecheckButton, ConsentCheckingRing);
        ConnectingRing.Visibility = Vis(m.Phase == OnbPhase.Connecting);
        UnreachableText.Text = a.T("status_error_generic");
        UnreachableText.Visibility = Vis(m.Phase == OnbPhase.Unreachable);
        ReconnectButton.Content = c.T("onb_reconnect_button");
        ReconnectButton.Visibility = Vis(m.Phase == OnbPhase.Unreachable);
        // At most one of these five panels is visible; the Connecting and Unreachable phases show
        // none of them, only the ring or the error line.
        IntroPanel.Visibility = Vis(m.Phase == OnbPhase.Intro);
        RoutePanel.Visibility = Vis(m.Phase == OnbPhase.Route);
        WritePanel.Visibility = Vis(m.Phase == OnbPhase.Write);
        UploadPanel.Visibility = Vis(m.Phase == OnbPhase.Upload);
        DonePanel.Visibility = Vis(m.Phase == OnbPhase.Done);
        ForgetSourceOutsideUpload(m);
        // Entering the upload step with pasted text already held opens the paste area.
        if (m.Phase == OnbPhase.Upload && _shownPhase != OnbPhase.Upload && m.PasteText.Length > 0) PasteExpander.IsExpanded = true;
        // Recording the phase after the check means the paste area opens only on the transition
        // into Upload, so a user who collapses it is not overridden on later Syncs.
        _shownPhase = m.Phase;
        SyncBand(m, c, a);
        switch (m.Phase)
        {
            case OnbPhase.Intro: SyncIntro(m, c); break;
            case OnbPhase.Route: SyncRoute(m, c); break;
            case OnbPhase.Write: SyncWrite(m, c); break;
            case OnbPhase.Upload: SyncUpload(m, c); break;
            case OnbPhase.Done: SyncDone(m, a); break;
        }
        SyncWayBack(m, c);
        PrivacyLine.Text = c.T("privacy_line_app"); PrivacyLine.Visibility = Vis(m.Phase != OnbPhase.Upload);
        // The status bar needs a session id and stays hidden during Route and Upload, and also
        // whenever the chosen route is "upload".
        bool show = m.Sid != null && m.Phase != OnbPhase.Route && m.Phase != OnbPhase.Upload && m.Route != "upload";
        StatusDivider.Visibility = StatusBar.Visibility = Vis(show);
        if (show)
        {
            StatusChars.Text = m.StatusChars; StatusPieces.Text = m.StatusPieces; StatusMinutes.Text = m.StatusMinutes;
        }
    }

    void SyncIntro(OnboardingModel m, Strings c)
    {
        SyncStartCard(m, c);
        UseChoice.Visibility = Vis(!m.StartBlocked);
        UsePrompt.Text = c.T("use_prompt"); UseHint.Text = c.T("use_hint"); UseNote.Text = c.T("use_note");
        var uses = m.Uses;
        // The stamp covers everything drawn on the buttons. Example: language "en", one use with
        // Id "a", label "Blog", length 400, no collect line and no badge gives "en|a:Blog:400::",
        // since null values interpolate as empty.
        var stamp = c.Language + "|" + string.Join("|", uses.Select(u => $"{u.Id}:{m.UseLabel(u)}:{u.Len}:{CollectLine(u.Id, c)}:{m.HeldBadge(u)}"));
        if (stamp != _usesBuilt)
        {
            _usesBuilt = stamp;
            UseButtons.Children.Clear();
            foreach (var u in uses)
            {
                // Three columns: the label takes the remaining width, then the optional held
                // badge, then the length.
                var grid = new Grid { ColumnSpacing = 10 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Children.Add(new TextBlock { Text = m.UseLabel(u), TextWrapping = TextWrapping.Wrap });
                if (m.HeldBadge(u) is { } held)
                {
                    var hb = new Border
                    {
                        BorderBrush = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        BorderThickness = new(1), CornerRadius = new(9),
                        Padding = new(6, 0, 6, 1), VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock { Text = held, Style = (Style)Resources["NoteText"] }
                    };
                    AutomationProperties.SetAutomationId(hb, "use-held-" + u.Id);
                    Grid.SetColumn(hb, 1);
                    grid.Children.Add(hb);
                }
                var len = new TextBlock { Text = c.Fill(Units.Key("use_len_suffix", m.UnitTable.Unit), ("len", u.Len.ToString())),
                    Style = (Style)Resources["NoteText"], VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(len, 2);
                grid.Children.Add(len);
                var title = (UIElement)grid;
                // With a collect line the grid is wrapped in a StackPanel so the line sits under
                // the title row.
                if (CollectLine(u.Id, c) is { } line)
                {
                    var body = new StackPanel { Spacing = 3 };
                    body.Children.Add(grid);
                    body.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Style = (Style)Resources["NoteText"] });
                    title = body;
                }
                var b = new Button { Content = title, HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new(12, 9, 12, 9), Tag = u.Id };
                // The click captures this use's Id and does nothing if the model has been cleared.
                b.Click += (_, _) => _m?.Pick(u.Id);
                UseButtons.Children.Add(b);
            }
        }
        // Enabled state is refreshed on every Sync, even when the buttons were not rebuilt, so
        // they lock while a send is in progress.
        foreach (var child in UseButtons.Children)
            if (child is Button b) b.IsEnabled = !m.Sending;
    }

    void SyncStartCard(OnboardingModel m, Strings c)
    {
        var card = m.Start;
        var use = m.UseCard;
        // The card shown is the use card's Remake when one exists, otherwise the general start
        // card; the OK line below still follows the general card.
        var presented = use?.Remake ?? card;
        var fresh = use?.New;
        StartOkText.Visibility = Vis(card.Kind == "ok");
        StartBlockedCard.Visibility = Vis(presented.Kind == "blocked" || fresh != null);
        // The held-until line is computed only for per-use accounts and only if the current
        // strings contain its pattern.
        double? held = m.PerUse && c.Has("guide_ok_extra_use_held_pattern") ? GuideRules.ExtraUseHeldUntil(m.Guide) : null;
        StartExtraUseHeldText.Text = held is { } h ? c.Fill("guide_ok_extra_use_held_pattern", ("date", Fmt.ShortDate(h))) : "";
        StartExtraUseHeldText.Visibility = Vis(held is not null);
        StartRecheckButton.Content = c.T("guide_recheck");
        StartRecheckButton.IsEnabled = !m.GuideChecking;
        StartCheckingRing.Visibility = Vis(m.GuideChecking);
        // For an OK card with a remaining count, a retrain hold date takes precedence over the
        // count when both a date and its pattern exist.
        if (card is { Kind: "ok", Remaining: { } n })
            StartOkText.Text = GuideRules.HeldUntil(m.Guide) is { } until && c.Has("guide_ok_retrain_held_pattern")
                ? c.Fill("guide_ok_retrain_held_pattern", ("date", Fmt.ShortDate(until)))
                : c.Fill("guide_ok_remaining_pattern", ("n", n.ToString()));
        // A new-style card replaces the blocked text and buttons entirely, so the rest of this
        // method is skipped.
        if (fresh is not null) { SyncNewStyleCard(fresh, c); return; }
        if (presented.Kind != "blocked") return;
        var price = RetrainPrice(m, c);
        // The guarded arms come before the plain arms for the same reason, so a price, resume
        // offer or day count picks the more specific text.
        StartBlockedText.Text = presented.Reason switch
        {
            "train_allowance_used" when price is { } => c.Fill("guide_blocked_retrain_buy_pattern", ("price", Fmt.Count(price.Value))),
            "train_allowance_used" => c.T(GuideRules.RetrainRefusalKey(m.Guide) is { } rk && c.Has(rk) ? rk : "guide_blocked_allowance_used"),
            "not_entitled" when _app?.ResumeOffered is true && c.Has("guide_blocked_not_entitled_resume") => c.T("guide_blocked_not_entitled_resume"),
            "not_entitled" => c.T(PurchaseLink.IsOn ? "guide_blocked_not_entitled" : "guide_blocked_not_entitled_nobutton"),
            "job_busy" => c.T("guide_blocked_job_busy"),
            "policy_consent" => ConsentLine(c),
            "retrain_tries_used" => c.T(c.Has("guide_blocked_retrain_tries_used") ? "guide_blocked_retrain_tries_used" : "guide_blocked_other"),
            "quota_exceeded" when presented.DaysLeft is { } d => c.Fill("guide_blocked_quota_pattern", ("n", d.ToString())),
            "quota_exceeded" => c.T("guide_blocked_quota"),
            _ => c.T("guide_blocked_other"),
        };
        // When a retrain price is offered the only exit is the retrain button; otherwise the exit
        // follows the refusal reason.
        var exit = price is null ? GuideRules.CardExit(presented.Reason, resumeOffered: _app?.ResumeOffered == true) : GuideRules.RefusalExit.None;
        StartRetrainButton.Visibility = Vis(price is not null);
        StartRetrainButton.Content = price is null ? "" : c.T("guide_buy_retrain_button");
        // A consent refusal reuses the account button, so it is shown even when the exit is not
        // the account page.
        _startOpensConsent = presented.Reason == "policy_consent";
        StartAccountButton.Visibility = Vis(exit == GuideRules.RefusalExit.AccountPage || _startOpensConsent);
        StartAccountButton.Content = _app?.T("account_menu_open_page") ?? "";
        StartPurchaseButton.Visibility = Vis(exit is GuideRules.RefusalExit.PurchasePage or GuideRules.RefusalExit.ResumePage);
        StartPurchaseButton.Content = _app?.T(_app.PurchaseEntryKey) ?? "";
        // The extra-use button belongs only to new-style cards and is hidden here.
        StartExtraUseButton.Visibility = Visibility.Collapsed;
        StartContactButton.Visibility = Vis(exit == GuideRules.RefusalExit.ContactPage && c.Has("guide_contact_button"));
        StartContactButton.Content = c.T("guide_contact_button");
    }

    void SyncNewStyleCard(GuideRules.NewStyle style, Strings c)
    {
        StartBlockedText.Text = style.Kind switch
        {
            "buy" => c.Fill("guide_blocked_extra_use_buy_pattern", ("price", Fmt.Count(style.Price.GetValueOrDefault()))),
            "tries" => c.T("guide_blocked_extra_use_tries_used"),
            _ => c.T(style.Key is { } rk && c.Has(rk) ? rk : "guide_blocked_style_slots_used"),
        };
        // Buttons follow the kind: "buy" shows extra use, "tries" shows contact, "refused" shows
        // account, and retrain and purchase are always hidden.
        StartRetrainButton.Visibility = Visibility.Collapsed;
        StartPurchaseButton.Visibility = Visibility.Collapsed;
        StartExtraUseButton.Visibility = Vis(style.Kind == "buy");
        StartExtraUseButton.Content = c.T("guide_buy_extra_use_button");
        StartContactButton.Visibility = Vis(style.Kind == "tries");
        StartContactButton.Content = c.T("guide_contact_button");
        _startOpensConsent = false;
        StartAccountButton.Visibility = Vis(style.Kind == "refused");
        StartAccountButton.Content = _app?.T("account_menu_open_page") ?? "";
    }

    /// <summary>
    /// Falls back to the generic blocked text when the strings lack a consent-specific line.
    /// </summary>
    static string ConsentLine(Strings c) => c.T(c.Has("guide_blocked_policy_consent") ? "guide_blocked_policy_consent" : "guide_blocked_other");
}
