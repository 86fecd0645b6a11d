using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using PelraTia.App.Services;

namespace PelraTia.App;

/// <summary>The app's one window.</summary>
public sealed partial class MainWindow : Window
{
    // ----- the key point tab's boxes and preview -----
    // Built from the schema's use and fields; nothing rebuilds while one of
    // the boxes has an unfinished word.

    private void BuildKpFieldsIfNeeded(AppModel m)
    {
        var kp = m.Kp;
        var s = kp.Schema;
        if (s is null) return;
        // The key covers everything the built boxes show: the use, the field ids in order, the UI
        // and writing languages, the translated field and use names, and the values' generation.
        // When any of them changes, the next call rebuilds.
        string KpKey() => string.Join("|",
            s.Use, string.Join(",", s.Fields.Select(f => f.Id)),
            AppLanguage.Current.Code, m.WritingLang, m.T(s.Fields[0].NameKey),
            m.T("kp_use_" + s.Use),
            kp.ValuesGeneration);
        var key = KpKey();
        // Same key as the last build: the boxes on screen already match, so nothing is torn down.
        if (_kpBuilt == key) return;
        // Never under a live composition: the rebuild would end the candidate window
        // and take its word with it.
        if (_kpComposing.Count > 0) { _kpBuildWaiting = true; return; }
        _kpBuildWaiting = false;
        // boxes that ended while the build waited commit theirs
        foreach (var (box, start) in _kpEndedWhileWaiting)
            if (box.Tag is string tag && box.Text != start)
                kp.SetValue(tag, TextNorm.Newlines(box.Text));
        _kpEndedWhileWaiting.Clear();
        // The key is recomputed after the catch-up commits: they bump ValuesGeneration, and
        // storing the earlier key would make the next call rebuild again for nothing.
        key = KpKey();   // the commits above move the values' generation
        _kpBuilt = key;

        var secondary = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"];
        var captionStyle = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"];
        KpFieldsPanel.Children.Clear();

        // the use picker: a dropdown of the uses;
        // m.T: the use's name in the agent's language.
        var use = new Grid { ColumnSpacing = 8 };
        use.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        use.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var useLabel = new TextBlock { Text = m.T("kp_use_label"), Style = captionStyle, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center };
        use.Children.Add(useLabel);
        var useMenu = new MenuFlyout();
        foreach (var u in KeypointUses.All)
        {
            var item = new ToggleMenuFlyoutItem { Text = m.T("kp_use_" + u), IsChecked = u == s.Use };
            var picked = u;
            // Clicking the use already in force passes null, which ChooseUse receives in place of
            // a use; s here is the schema this build was made from.
            item.Click += (_, _) => _model.Kp.ChooseUse(picked == s.CurrentUse ? null : picked);
            useMenu.Items.Add(item);
        }
        var useText = m.T("kp_use_" + s.Use);
        var useButton = new DropDownButton
        {
            Content = new TextBlock { Text = useText, TextTrimming = TextTrimming.CharacterEllipsis },
            Flyout = useMenu,
            IsEnabled = !m.Working,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        ToolTipService.SetToolTip(useButton, useText);
        Grid.SetColumn(useButton, 1);
        _kpUseButton = useButton;
        AutomationProperties.SetName(useButton, m.T("kp_use_label"));
        AutomationProperties.SetAutomationId(useButton, "kp-use");
        use.Children.Add(useButton);
        KpFieldsPanel.Children.Add(use);

        foreach (var f in s.Fields)
        {
            var box = new Microsoft.UI.Xaml.Controls.TextBox
            {
                AcceptsReturn = f.Multi,
                TextWrapping = TextWrapping.Wrap,
                PlaceholderText = m.T(f.ExampleKey),
                MinHeight = f.Multi ? 84 : 32,
                VerticalContentAlignment = VerticalAlignment.Top,
                IsSpellCheckEnabled = false,   // not an authored document; the proofing menu is noise
                Text = kp.ValueOf(s.Use, f.Id),
            };
            Typesetting.WritingBox(box);
            AutomationProperties.SetName(box, m.T(f.NameKey));
            AutomationProperties.SetAutomationId(box, "kp-field-" + f.Id);
            // Tag: the field's id, the IME-end catch-up's key
            box.Tag = f.Id;
            // The flag keeps programmatic text writes from being pushed back into the model as a
            // user edit.
            box.TextChanged += (_, _) => { if (!_syncingKpBox) _model.Kp.SetValue(f.Id, TextNorm.Newlines(box.Text)); };
            // composition tracking: a box under an open candidate window waits out
            // its commit
            box.TextCompositionStarted += (_, _) =>
            {
                // Add returns false when the box is already tracked, so a repeated start keeps the
                // first starting text rather than overwriting it with part of the composition.
                if (_kpComposing.Add(box)) _kpCompositionStart[box] = box.Text;
            };
            box.TextCompositionEnded += (_, _) => KpCompositionOver(box);
            // focus-leave ends a composition that never got its End notification
            box.LostFocus += (_, _) => KpCompositionOver(box);
            // a rebuild drops the box from the tracking
            box.Unloaded += (_, _) => { _kpComposing.Remove(box); _kpCompositionStart.Remove(box); };
            var row = new StackPanel { Spacing = 4 };
            row.Children.Add(new TextBlock { Text = m.T(f.NameKey), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBlock { Text = m.T(f.HintKey), Style = captionStyle, Foreground = secondary, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(box);
            if (f.Multi)
                row.Children.Add(new TextBlock { Text = m.T("kp_multi_hint"), Style = captionStyle, Foreground = secondary, TextWrapping = TextWrapping.Wrap });
            KpFieldsPanel.Children.Add(row);
        }

        // the preview: selectable plain text with a note under it.
        _kpPreviewButton = new HyperlinkButton { Padding = new Thickness(0) };
        _kpPreviewButton.Click += (_, _) =>
        {
            var v = !_model.Kp.PreviewShown;
            _model.Kp.SetPreviewShown(v);
            // opening brings the preview into view once it is laid out
            if (v)
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => _kpPreviewBody?.StartBringIntoView());
        };
        AutomationProperties.SetAutomationId(_kpPreviewButton, "kp-preview-toggle");
        _kpPreviewText = new TextBlock { IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(_kpPreviewText, "kp-preview-text");
        _kpPreviewText.Language = m.WritingLang;   // narrator pronunciation follows the writing language
        _kpPreviewNote = new TextBlock { Style = captionStyle, Foreground = secondary, TextWrapping = TextWrapping.Wrap };
        _kpPreviewBody = new StackPanel { Spacing = 6 };
        _kpPreviewBody.Children.Add(new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(4),
            Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"],
            Child = _kpPreviewText,
        });
        _kpPreviewBody.Children.Add(_kpPreviewNote);
        var preview = new StackPanel { Spacing = 6 };
        preview.Children.Add(_kpPreviewButton);
        preview.Children.Add(_kpPreviewBody);
        KpFieldsPanel.Children.Add(preview);
    }

    /// <summary>
    /// A box's composition ended (or the box lost focus): stop waiting on its
    /// candidate window, and when the last one closed with a build waiting,
    /// run it a tick later.
    /// </summary>
    private void KpCompositionOver(Microsoft.UI.Xaml.Controls.TextBox box)
    {
        if (!_kpComposing.Remove(box)) return;
        // When no starting text was recorded, the current text is used, which makes the later
        // comparison equal and skips the commit.
        var start = _kpCompositionStart.Remove(box, out var s) ? s : box.Text;
        // Without a waiting build the edit already reached the model through TextChanged, so there
        // is nothing to catch up.
        if (!_kpBuildWaiting) return;         // nothing pending: nothing to settle
        _kpEndedWhileWaiting.Add((box, start));
        // The settle waits for the last open candidate window; rebuilding now would cut off the
        // others.
        if (_kpComposing.Count > 0) return;   // another window is still open
        // the settle runs a tick out, after the remaining events on this dispatcher
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (_kpComposing.Count == 0 && _kpBuildWaiting) KpSync(_model);
        });
    }

    // Self-test seams: behaviour tests can't open an IME candidate window, so the
    // pipeline's two ends are driven directly. Window thread only, like the handlers.
    internal void KpComposingForSelftest(Microsoft.UI.Xaml.Controls.TextBox box, bool open, string? committed = null)
    {
        // Opening mirrors TextCompositionStarted, including keeping the first starting text.
        if (open) { if (_kpComposing.Add(box)) _kpCompositionStart[box] = box.Text; return; }
        if (committed is not null)
        {
            // The committed text is written with the sync flag set, so it reaches the model only
            // through the catch-up, as a real IME commit under a waiting build would.
            _syncingKpBox = true;
            box.Text = committed;          // the committed text lands first, as the IME would
            _syncingKpBox = false;
        }
        KpCompositionOver(box);
    }

    internal IEnumerable<(string Name, Microsoft.UI.Xaml.Controls.TextBox Box)> KpBoxesForSelftest()
    {
        foreach (var row in KpFieldsPanel.Children.OfType<StackPanel>())
            foreach (var box in row.Children.OfType<Microsoft.UI.Xaml.Controls.TextBox>())
                yield return (AutomationProperties.GetName(box), box);
    }

    // ----- the notification-area icon -----

    /// <summary>Installs the notification-area icon with the window's hooks and refreshes
    /// it when the model's working state or strings change.</summary>
    internal void InstallTray()
    {
        TrayIcon.Shared.Install(new TrayIcon.Hooks(
            TrayEntries,
            RunTrayCommand,
            why => BringToFront(why),
            () => _model.Strings.Loaded ? TrayMenu.Tooltip(_model.T) : "ZALVAREN Style",
            () => _model.Working,
            App.EndSession,
            () => _model.FileQuitWait,
            App.ShutdownReason,
            why => App.SaveBeforeSessionEnds(why)));
        // A null or empty property name means every property may have changed, so the tray
        // refreshes for those as well.
        _model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "Working" or "Strings" or null or "")
                TrayIcon.Shared.Refresh();
        };
    }

    /// <summary>The menu's items, read fresh from the window's state at each opening.</summary>
    private IReadOnlyList<PelraTia.App.Services.TrayEntry> TrayEntries()
    {
        // The guide state is refreshed before the menu is built so the another-use item's greying
        // matches the current state.
        _model.RefreshGuideForMenu();
        return TrayMenu.Build(TrayState(), _model.T);
    }

    private PelraTia.App.Services.TrayMenuState TrayState()
    {
        var m = _model;
        var check = MenuRules.CheckUpdates(false, Updates.Available, Updates.Checking);
        return new PelraTia.App.Services.TrayMenuState
        {
            CaptureShortcut = HotkeyHost.Shared.CaptureKey.Display,
            PasteShortcut = HotkeyHost.Shared.PasteKey.Display,
            AnotherUse = m.AnotherUse,
            AiConnectOffered = AIConnect.Offered,
            // the profile list, with each profile's menu title
            Profiles = m.Profiles.Select(p => (p.Sid, m.ProfileMenuTitle(p))).ToList(),
            CurrentProfile = m.CurrentProfileSid, CanSwitchProfile = m.CanSwitchProfile,
            OffersWritingLanguage = m.OffersWritingLanguage,
            WritingLanguages = PelraTia.App.Services.WritingLanguage.Choices(m.WritingLang).ToList(),
            WritingLang = m.WritingLang,
            OffersInputForm = m.OffersInputForm, CurrentForm = m.CurrentForm,
            Working = m.Working,
            FilesBusy = m.FilesBusy,
            FilesOffered = m.OffersFiles, FilesCanStart = m.CanStartFiles,
            LoginItemOffered = LoginItem.Offered, LoginItemOn = LoginItem.IsEnabled,
            UpdatesOffered = check.Item1, UpdatesCanCheck = check.Item2,
            IsCloud = m.IsCloud,
            ShowsPurchase = m.ShowsPurchaseMenuItem,
            ResumeOffered = m.ResumeOffered,
            // the account block
            SignedIn = m.IsSignedIn,
            LicensesAvailable = Notices.Available,
            Ready = m.Status?.State == "ready",
        };
    }

    /// <summary>
    /// Dispatch one tray menu click. Items are greyed by the menu rather than
    /// guarded here (bar the another-use item).
    /// </summary>
    private void RunTrayCommand(PelraTia.App.Services.TrayEntry e)
    {
        // After quitting starts, clicks are ignored; the shutdown path owns the tray from then on.
        if (App.IsQuitting) return;   // the close's teardown owns the tray left alive
        var m = _model;
        try
        {
            switch (e.Command)
            {
                case PelraTia.App.Services.TrayCommand.Capture:
                    HotkeyHost.Shared.TriggerCapture();               // same path as the shortcut
                    break;
                case PelraTia.App.Services.TrayCommand.Paste:
                    HotkeyHost.Shared.TriggerPaste();                 // same path as the shortcut
                    break;
                case PelraTia.App.Services.TrayCommand.OpenWindow:
                    BringToFront("the notification-area menu");
                    break;
                case PelraTia.App.Services.TrayCommand.Files:
                    BringToFront("the menu's files item");
                    _ = PickAndAsk();
                    break;
                case PelraTia.App.Services.TrayCommand.Onboarding:
                    BringToFront("the menu's onboarding item");
                    m.OpenOnboarding();
                    break;
                case PelraTia.App.Services.TrayCommand.AnotherUse:      // greyed unless on
                    // This item is checked here as well as greyed, since the menu's state can lag
                    // behind the model between opening and clicking.
                    if (m.AnotherUse != GuideRules.AnotherUse.On) break;
                    BringToFront("the menu's another-use item");
                    m.OpenAnotherUse();
                    break;
                case PelraTia.App.Services.TrayCommand.AiConnect:       // same path as the button
                    BringToFront("the menu's AI-connect item");
                    OnAiConnect(this, new RoutedEventArgs());
                    break;
                case PelraTia.App.Services.TrayCommand.Profile:        // arg: the profile's sid
                    {
                        if (e.Arg is not { } sid) break;
                        // During the trial the window is raised so whatever the profile request
                        // shows is seen.
                        if (m.IsInTrial)
                            BringToFront("a style chosen in the menu during the trial");
                        m.RequestProfile(sid);
                        break;
                    }
                case PelraTia.App.Services.TrayCommand.WritingLang: // arg: the language's code
                    {
                        if (e.Arg is not { } lang) break;
                        m.WritingLang = lang;
                        break;
                    }
                case PelraTia.App.Services.TrayCommand.InputForm:   // arg: the form's key
                    {
                        if (e.Arg is not { } key) break;
                        m.ChosenInputForm = key;
                        break;
                    }
                case PelraTia.App.Services.TrayCommand.LoginItem:
                    LoginItem.Toggle();
                    break;
                case PelraTia.App.Services.TrayCommand.CheckUpdates:
                    Updates.CheckWithUI();
                    break;
                case PelraTia.App.Services.TrayCommand.AccountPage:
                    m.OpenAccountPage();
                    break;
                case PelraTia.App.Services.TrayCommand.PurchasePage:
                    m.OpenPurchasePage();
                    break;
                case PelraTia.App.Services.TrayCommand.SignOut:                     // through the window's own path
                    BringToFront("the menu's sign-out item");
                    OnSignOut(this, new RoutedEventArgs());
                    break;
                case PelraTia.App.Services.TrayCommand.Licenses:
                    OnLicenses(this, new RoutedEventArgs());
                    break;
                case PelraTia.App.Services.TrayCommand.Unload:
                    m.Unload();
                    break;
                case PelraTia.App.Services.TrayCommand.Quit:
                    QuitFromTray();
                    break;
            }
        }
        catch (Exception ex)         // one action must not bounce the application
        {
            NativeLog.Write($"tray: {e.Command} failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>The tray's quit item, and the window's close button (<paramref name="asker"/>): one
    /// confirmation, with the sign-in dialog parked away rather than raced. Guard: the tray menu
    /// reopens while the question is up.</summary>
    internal async void QuitFromTray(string asker = "the menu's quit item")
    {
        if (App.IsQuitting) return;
        // The tray menu can reopen while the question is up; a second quit only brings the
        // existing question forward instead of stacking another.
        if (_askingToQuit) { BringToFront(asker + " (its question is up)"); return; }
        _askingToQuit = true;
        var signInPutAway = false;           // the sign-in was parked for the question
        try
        {
            BringToFront(asker);
            switch (DialogRules.ForQuit(_otherDialogs, _signIn is not null))
            {
                case DialogRules.QuitPath.PutSignInAwayThenAsk:
                    // If the sign-in dialog can't be parked, no question is asked, since two
                    // dialogs can't be up at once.
                    if (!await ParkSignInForQuit()) { NativeLog.Write("quit: the sign-in did not go away; nothing asked"); return; }
                    signInPutAway = true;
                    break;
                case DialogRules.QuitPath.NothingAsked:
                    NativeLog.Write("quit: another dialog (not only the sign-in) is up; nothing asked, the window is forward with it");
                    return;
            }
            // QuitAsk is read once so the question shown and the cancel log line describe the same
            // state even if the run finishes meanwhile.
            var ask = _model.QuitAsk;        // read once: the question and the log line agree
            var quit = ask switch
            {
                QuitRules.Ask.Split => await ConfirmQuit(ask, "a quit while a run in pieces is on its way"),
                QuitRules.Ask.Files => await ConfirmQuit(ask, "a quit while a file run is on its way"),
                _ => await Confirm(_model.T("quit_confirm"), null)
            };
            if (!quit)
            {
                NativeLog.Write(ask switch
                {
                    QuitRules.Ask.Split => "quit: cancelled at the question about the run in pieces; it goes on",
                    QuitRules.Ask.Files => "quit: cancelled at the question about the file run; it goes on",
                    _ => "quit: cancelled at the confirmation"
                });
                // A cancelled quit brings the parked sign-in back; the same happens on failure
                // below, so it is never left hidden.
                if (signInPutAway) UnparkSignIn();
                return;
            }
            NativeLog.Write($"quit: confirmed from {asker} (owns server: {(_model.OwnsServer ? "yes" : "no")})");
            await App.QuitAsync();
        }
        catch (Exception ex)
        {
            NativeLog.Write($"quit: the quit from {asker} failed ({ex.GetType().Name}: {ex.Message})");
            if (signInPutAway) UnparkSignIn();
        }
        finally { _askingToQuit = false; }
    }
}
