using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.Storage.Pickers;
using PelraTia.App.Services;
using WinRT.Interop;
using UiColor = Windows.UI.Color;

namespace PelraTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Draws the remaining-quota line, the near-the-limit band and the
    /// out-of-quota panel from the model's state.
    /// </summary>
    private void SyncQuota(AppModel m)
    {
        Quota q = m.QuotaInfo;
        string? line = m.QuotaRemainingLine;
        QuotaRemainingText.Text = line ?? "";
        QuotaRemainingText.Visibility = Vis(line != null);

        // The near-the-limit band: a warning, not a stop, with the buy and
        // upgrade buttons beside the text.
        bool near = m.ShowsQuotaNear;
        QuotaNearBand.Visibility = Vis(near);
        if (near)
        {
            QuotaNearText.Text = m.QuotaNearText ?? "";
            QuotaNearClose.Content = m.T("quota_near_close");
            QuotaNearBuyLink.Content = m.QuotaT("quota_buy_extra_button");
            // The pattern is false when q is null, so without quota info both band buttons stay
            // hidden.
            QuotaNearBuyLink.Visibility = Vis(q is { CanBuyExtra: true });
            QuotaNearUpgradeLink.Content = m.T("quota_upgrade_button");
            QuotaNearUpgradeLink.Visibility = Vis(q is { CanUpgrade: true });

            // The layout depends on the band's measured width, so it is
            // redone after a layout pass whenever the band's content changes.
            string shape = $"{QuotaNearText.Text}|{QuotaNearBuyLink.Content}|{QuotaNearUpgradeLink.Content}|{q?.CanBuyExtra}|{q?.CanUpgrade}";
            // The key covers everything that changes the band's measured width, so a sync with the
            // same content does not queue another layout. The layout is queued rather than run
            // here so that it measures the new text after a layout pass.
            if (shape != _quotaNearKey)
            {
                _quotaNearKey = shape;
                // TryEnqueue's result is not checked. If the queue refuses the work, the band
                // keeps its previous layout until the next resize.
                DispatcherQueue.TryEnqueue(LayOutQuotaNear);
            }
        }
        else
        {
            // Clearing the key means the band is laid out again when it reappears, even with the
            // same content as before.
            _quotaNearKey = "";
        }

        // The out-of-quota panel, drawn from the model's own state only.
        bool quota = m.ShowsQuotaOut;
        QuotaOutPanel.Visibility = Vis(quota);
        if (quota)
        {
            QuotaOutTitle.Text = m.QuotaT("quota_out_title");
            string? body = m.QuotaOutBodyKey;
            // With no body key the text is cleared and hidden, rather than looking up an empty
            // key.
            QuotaOutBody.Text = body == null ? "" : m.T(body);
            QuotaOutBody.Visibility = Vis(body != null);
            string? resets = m.QuotaResetsLine;
            QuotaOutResets.Text = resets ?? "";
            QuotaOutResets.Visibility = Vis(resets != null);
            QuotaBuyExtraButton.Content = m.QuotaT("quota_buy_extra_button");
            QuotaBuyExtraButton.Visibility = Vis(q is { CanBuyExtra: true });
            // When an extra purchase is offered, the upgrade button takes the
            // plain style; otherwise it keeps the accent.
            QuotaUpgradeButton.Content = m.T("quota_upgrade_button");
            QuotaUpgradeButton.Visibility = Vis(q is { CanUpgrade: true });
            // The style is chosen by the same CanBuyExtra test that shows the buy button, so
            // exactly one visible button keeps the accent.
            Style own = (Style)Application.Current.Resources[q is { CanBuyExtra: true } ? "DefaultButtonStyle" : "AccentButtonStyle"];
            // The style is assigned only when it differs, so a repeat sync does not reapply the
            // template.
            if (QuotaUpgradeButton.Style != own)
            {
                QuotaUpgradeButton.Style = own;
            }
        }
    }

    /// <summary>
    /// Every resize can change whether the band's controls fit on one line.
    /// </summary>
    private void OnQuotaNearBandSizeChanged(object sender, SizeChangedEventArgs e) => LayOutQuotaNear();

    /// <summary>
    /// Picks the one-row or the buttons-below layout of the band, from whether
    /// the whole text and the buttons fit on one line in the available width
    /// (the root grid's, or the band's own when the grid has none yet).
    /// </summary>
    private void LayOutQuotaNear()
    {
        // A collapsed band measures as nothing, so laying it out would be meaningless.
        if (QuotaNearBand.Visibility != Visibility.Visible) return;
        // The band's horizontal padding is taken off the width, because its content cannot use it.
        double available = (RootGrid.ActualWidth > 0 ? RootGrid.ActualWidth : QuotaNearBand.ActualWidth)
            - QuotaNearBand.Padding.Left - QuotaNearBand.Padding.Right;
        // Before the first layout pass both widths can be 0. Laying out then would always pick
        // buttons below, so the method waits for the resize handler instead.
        if (available <= 0) return;

        Windows.Foundation.Size unbounded = new(double.PositiveInfinity, double.PositiveInfinity);
        // Measuring with unbounded space gives each part's width on a single line, with no
        // wrapping.
        QuotaNearText.Measure(unbounded);
        QuotaNearButtons.Measure(unbounded);
        // For example, text 300 wide, spacing 12 and buttons 200 need 512. In an available width
        // of 500 that gives the buttons-below layout, and in 520 it gives one row.
        bool fits = QuotaNearText.DesiredSize.Width + QuotaNearGrid.ColumnSpacing + QuotaNearButtons.DesiredSize.Width <= available;

        // Wide: one line, text and buttons side by side. Narrower: the
        // buttons get a row of their own below the text.
        Grid.SetRow(QuotaNearText, 0);
        Grid.SetColumn(QuotaNearText, 0);
        Grid.SetColumnSpan(QuotaNearText, fits ? 1 : 2);
        Grid.SetRow(QuotaNearButtons, fits ? 0 : 1);
        Grid.SetColumn(QuotaNearButtons, fits ? 1 : 0);
        Grid.SetColumnSpan(QuotaNearButtons, fits ? 1 : 2);
        // This only records the chosen layout as text. The grid placement above is what takes
        // effect.
        QuotaNearLayout = fits ? "one row" : "buttons below";
    }

    /// <summary>The panel's buy button: opens the page that sells extra quota.</summary>
    private void OnQuotaBuyExtra(object sender, RoutedEventArgs e) => _model.OpenQuotaBuyPage(QuotaBuy.Extra);

    /// <summary>The panel's upgrade button: opens the upgrade page.</summary>
    private void OnQuotaUpgrade(object sender, RoutedEventArgs e) => _model.OpenQuotaBuyPage(QuotaBuy.Upgrade);

    /// <summary>The band's close button.</summary>
    private void OnQuotaNearClose(object sender, RoutedEventArgs e) => _model.CloseQuotaNear();

    /// <summary>
    /// The band's buy button opens the same page as the panel's buy button.
    /// </summary>
    private void OnQuotaBuyExtraFromBand(object sender, RoutedEventArgs e) => _model.OpenQuotaBuyPage(QuotaBuy.Extra);

    /// <summary>
    /// The band's upgrade button opens the same page as the panel's upgrade button.
    /// </summary>
    private void OnQuotaUpgradeFromBand(object sender, RoutedEventArgs e) => _model.OpenQuotaBuyPage(QuotaBuy.Upgrade);

    /// <summary>
    /// The quota elements that are drawn right now, each named with its
    /// visible buttons, for the on-screen record.
    /// </summary>
    internal string QuotaDrawnForShots()
    {
        bool On(UIElement e) => e.Visibility == Visibility.Visible;
        List<string> shown = [];
        if (On(QuotaRemainingText)) shown.Add("line[" + QuotaRemainingText.Text + "]");
        if (On(QuotaNearBand)) shown.Add($"band({(On(QuotaNearBuyLink) ? "buy" : "-")},{(On(QuotaNearUpgradeLink) ? "upgrade" : "-")})");
        if (On(QuotaOutPanel)) shown.Add($"panel({(On(QuotaBuyExtraButton) ? "buy" : "-")},{(On(QuotaUpgradeButton) ? "upgrade" : "-")}{(On(QuotaOutBody) ? ",body" : "")}{(On(QuotaOutResets) ? ",date" : "")})");
        // "nothing" stands in for an empty list, so the record never holds an empty entry.
        return shown.Count == 0 ? "nothing" : string.Join(" ", shown);
    }

    /// <summary>"Open the guide": the model decides which page opens.</summary>
    private void OnOpenGuide(object sender, RoutedEventArgs e) => _model.OpenOnboarding();

    /// <summary>The menu's way into the Add window.</summary>
    private void OnAnotherUse(object sender, RoutedEventArgs e) => _model.OpenAnotherUse();

    /// <summary>
    /// The menu's labels change with the model's state, so they are refreshed
    /// when it opens.
    /// </summary>
    private void OnAccountMenuOpening(object sender, object e)
    {
        _model.RefreshGuideForMenu();
        // The update item's state is read fresh on every opening, since availability and checking
        // change between openings.
        SyncCheckUpdatesItem();
    }

    /// <summary>
    /// Shows and enables the "Check for Updates" entry as the menu rules say,
    /// from whether an update is available and whether a check is running.
    /// </summary>
    private void SyncCheckUpdatesItem()
    {
        (bool show, bool enabled) = MenuRules.CheckUpdates(false, Services.Updates.Available, Services.Updates.Checking);
        CheckUpdatesItem.Visibility = Vis(show);
        CheckUpdatesItem.IsEnabled = enabled;
    }

    /// <summary>The names the account menu currently draws, for the on-screen record.</summary>
    private string AccountMenuNames() =>
        AccountMenuButton.Flyout is not MenuFlyout flyout ? ""
        : string.Join("\n", flyout.Items.OfType<MenuFlyoutItem>()
            .Where(i => i.Visibility == Visibility.Visible && i.Text.Length > 0)
            .Select(i => i.Text));

    /// <summary>The menu's entry: a manual update check with its UI.</summary>
    private void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        Services.Updates.CheckWithUI();
        // The item is restated right after the check starts, so it reflects the running check at
        // once.
        SyncCheckUpdatesItem();
    }

    private async void OnAbout(object sender, RoutedEventArgs e)
    {
        // About is not shown while the sign-in dialog is open, matching the other dialogs that
        // give way to it.
        if (_signIn != null) return;

        BringToFront("a second launch");
        _ = await ShowOther(AboutDialog());
    }

    /// <summary>
    /// The About dialog: the app's name, a Version line with the running
    /// build's number and, when the assembly carries one, its copyright line.
    /// </summary>
    internal ContentDialog AboutDialog()
    {
        System.Reflection.Assembly asm = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(App).Assembly;
        System.Version? v = asm.GetName().Version;
        string version = v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
        string authors = asm.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false).OfType<System.Reflection.AssemblyCopyrightAttribute>().FirstOrDefault()?.Copyright ?? "";

        StackPanel panel = new() { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = "ZALVAREN Style", Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"] });

        // The running build's version.
        panel.Children.Add(new TextBlock { Text = _model.Strings.Fill("about_version_pattern_win", ("version", version)), IsTextSelectionEnabled = true });
        if (authors.Length > 0)
        {
            panel.Children.Add(new TextBlock { Text = authors, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
        }

        return new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = Typesetting.DialogTitle(_model.T("menu_about_win")),
            Content = panel,
            CloseButtonText = SystemStrings.Ok,
            DefaultButton = ContentDialogButton.Close,
        };
    }

    /// <summary>Every bundled notice, in its own window, one at a time.</summary>
    private void OnLicenses(object sender, RoutedEventArgs e) => LicensesWindow.ShowOnce(_model);

    /// <summary>
    /// The notices as one read-only, copyable text with an intro line above
    /// it. The sample text replaces the bundled notices when given.
    /// </summary>
    internal ContentDialog LicensesDialog(string? sample)
    {
        TextBox box = new()
        {
            // Read-only but selectable, unwrapped, with scroll bars as needed.
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), FontSize = 12, Height = 420,
            Language = "en",
            Text = sample ?? Services.Notices.Read(),
        };
        // These attached properties give the read-only box its own scroll bars, since its text is
        // not wrapped.
        ScrollViewer.SetHorizontalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);

        StackPanel body = new() { Width = 680, Spacing = 12 };
        body.Children.Add(new TextBlock { Text = _model.T("licenses_intro"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(box);
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = _model.T("menu_licenses"),
            Content = body,
            CloseButtonText = SystemStrings.Ok,
            DefaultButton = ContentDialogButton.Close,
        };
        // Wider than the default cap, so the 680-wide body fits.
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        return dialog;
    }

    private async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // A model that does not allow sign-out ends here without a dialog or a log line.
        if (!_model.CanSignOut) return;

        // While files are being uploaded the confirmation carries an extra
        // line, chosen by the model.
        string? body = _model.SignOutFilesBodyKey is { } key ? _model.T(key) : null;
        // A refused Confirm, for example while sign-in is open, counts the same as Cancel.
        if (await Confirm(_model.T("account_signout_confirm"), body))
        {
            _model.SignOutConfirmed();
            return;
        }

        // Reaching this line means only that the user did not confirm.
        NativeLog.Write("account: sign-out cancelled at the confirmation");
    }

    private void SyncSignIn()
    {
        if (_model.SignInShown)
        {
            // One sign-in dialog at a time, never over another dialog, and
            // only once the window has content to host it.
            if (_signIn != null || _otherDialogs > 0 || !_signInParking.MayShow) return;
            // Without a XamlRoot the dialog cannot be hosted. SyncSignIn runs again later and
            // retries then.
            XamlRoot? root = Content?.XamlRoot;
            if (root == null) return;

            SignInDialog dialog = new(_model) { XamlRoot = root, Language = AppLanguage.TypesettingTag };
            _signIn = dialog;

            dialog.Closed += (_, _) =>
            {
                // Whether this close counts as the user's Cancel is decided by
                // the dialog rules, from who closed it and whether it is parked.
                if (DialogRules.ClosedIsCancel(dialog.ClosedByModel, _signInParking.IsParked(dialog)))
                {
                    _model.CancelSignIn();
                }

                // The reference check keeps an older dialog's late close from clearing a newer
                // dialog that replaced it.
                if (ReferenceEquals(_signIn, dialog))
                {
                    _signIn = null;
                }
                // The resync is queued so it runs after the close finishes, when another dialog
                // may be shown.
                DispatcherQueue.TryEnqueue(Sync);
            };
            ShowSignIn(dialog);
            return;
        }

        // The model no longer asks for sign-in: close the dialog that was asking.
        if (_signIn is { } answered && !answered.ClosedByModel)
        {
            answered.CloseByModel();
        }
    }

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        // Only an open sign-in dialog, or a model that hides the setting, keeps it off.
        if (_signIn != null || !_model.ShowsServerSettings) return;

        TextBox box = new() { Text = _model.Config.ServerUrl ?? "", Header = _model.T("settings_server_label"), IsSpellCheckEnabled = false };
        ContentDialog dialog = new()
        {
            XamlRoot = Content.XamlRoot,
            Title = Typesetting.DialogTitle(_model.T("menu_settings_win")),
            Content = box,
            PrimaryButtonText = _model.T("settings_server_apply"),
            CloseButtonText = SystemStrings.Cancel,
            DefaultButton = ContentDialogButton.Primary,
        };
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = AppConfig.NormalizeUrl(box.Text) != null;
        // TextChanged does not fire for the initial text, so the button's state is set once by
        // hand.
        dialog.IsPrimaryButtonEnabled = AppConfig.NormalizeUrl(box.Text) != null;

        if (await ShowOther(dialog) != ContentDialogResult.Primary) return;
        // The URL is normalized again because the button state alone does not guarantee it. A null
        // result changes nothing.
        string? url = AppConfig.NormalizeUrl(box.Text);
        if (url == null) return;
        // Applying the same URL again does not reconnect.
        if (url == _model.Config.ServerUrl) return;

        _model.Config.ServerUrl = url;
        // A failed save is only logged. The connection still moves to the new URL for this run.
        try { _model.Config.Save(); }
        catch (Exception ex) { NativeLog.Write("config: could not be written (" + ex.Message + ")"); }
        _model.Connect(url);
    }

    /// <summary>
    /// Yes/No confirmation dialog with an optional explanation line. Refused
    /// while the sign-in dialog is open.
    /// </summary>
    private async Task<bool> Confirm(string message, string? body = null)
    {
        // With sign-in open the answer is false without asking, which callers treat as a refusal.
        if (_signIn != null) return false;
        return await ShowOther(ConfirmDialog(message, body)) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// The Yes/No dialog itself: with an explanation, the message becomes the
    /// title and the explanation the content; alone, the message is the content.
    /// </summary>
    internal ContentDialog ConfirmDialog(string message, string? body = null) => new()
    {
        XamlRoot = Content.XamlRoot,
        Title = body == null ? null : Typesetting.DialogTitle(message),
        Content = new TextBlock { Text = body ?? message, TextWrapping = TextWrapping.Wrap },
        PrimaryButtonText = SystemStrings.Ok,
        CloseButtonText = SystemStrings.Cancel,
        DefaultButton = ContentDialogButton.Close,
    };

    private void OnWritingLangMenuOpening(object sender, object e)
    {
        AppModel m = _model;
        // The items are rebuilt on each opening, so the list and the checked item follow the
        // model's current state.
        WritingLangMenu.Items.Clear();

        // One radio item per writing language on offer, the current one checked.
        foreach (string code in WritingLanguage.Choices(m.WritingLang))
        {
            RadioMenuFlyoutItem item = new()
            {
                Text = m.T("writing_lang_name_" + code),
                GroupName = "writinglang",
                IsChecked = m.WritingLang == code,
            };
            // Each lambda captures its own iteration's code, because foreach gives every pass a
            // new variable.
            item.Click += (_, _) => m.WritingLang = code;
            WritingLangMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// The input-form radios hand the chosen form to the model, except while
    /// the window itself is restating them.
    /// </summary>
    private void OnInputFormRadiosChanged(object sender, SelectionChangedEventArgs e)
    {
        // During setup the model may not exist yet. Changes made while the window restates the
        // radios must not echo back to the model.
        if (_syncingInputForm || _model == null) return;
        int index = InputFormRadios.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected. The range test also guards against more
        // radios than forms.
        if (index >= 0 && index < InputForm.Forms.Length)
        {
            _model.ChosenInputForm = InputForm.Forms[index];
        }
    }

    /// <summary>
    /// The style switch row: hidden unless the model shows it, then a
    /// drop-list with one item per profile, enabled while switching is
    /// allowed. The items are rebuilt only when the set changed and never
    /// while the list is open; the selection follows the current profile.
    /// </summary>
    private void SyncStyleSwitch(AppModel m)
    {
        bool menu = m.ShowsStyleSwitch;
        StyleSwitchRow.Visibility = Vis(menu);
        if (!menu) return;

        StyleSwitchLabel.Text = m.T("style_switch_label");
        AutomationProperties.SetName(StyleSwitchBox, m.T("style_switch_label"));
        AutomationProperties.SetHelpText(StyleSwitchBox, m.T("style_switch_help"));
        // The hover text belongs to the row.
        string help = m.T("style_switch_help");
        if (ToolTipService.GetToolTip(StyleSwitchRow) as string != help) ToolTipService.SetToolTip(StyleSwitchRow, help);
        StyleSwitchBox.IsEnabled = m.CanSwitchProfile;

        // One choice per profile: its id and its menu title.
        List<(string Sid, string Label)> choices = [.. m.Profiles.Select(p => (p.Sid, m.ProfileMenuTitle(p)))];

        // Rebuild only when the set actually changed, and not while the list is open.
        string signature = string.Join("\n", choices.Select(r => r.Sid + "\t" + r.Label));
        // The flag keeps OnStyleSwitchChanged from treating the rebuild and reselection as a
        // user's pick. The finally block clears it even if building throws.
        _syncingStyleSwitch = true;
        try
        {
            // Clearing the items of an open list would pull the choices out from under the user.
            // The signature stays unchanged, so a later sync rebuilds the list.
            if (signature != _styleSwitchBuilt && !StyleSwitchBox.IsDropDownOpen)
            {
                _styleSwitchBuilt = signature;
                StyleSwitchBox.Items.Clear();
                foreach ((string sid, string label) in choices)
                {
                    StyleSwitchBox.Items.Add(new ComboBoxItem { Content = label, Tag = sid });
                }
            }
            // Select the model's current profile; the index compare keeps a
            // repeat sync from resetting the selection.
            string? now = m.CurrentProfileSid;
            // The index is -1 when there is no current profile or its id is not in the list, which
            // leaves nothing selected.
            int at = now == null ? -1 : StyleSwitchBox.Items.OfType<ComboBoxItem>().ToList().FindIndex(i => i.Tag as string == now);
            if (StyleSwitchBox.SelectedIndex != at)
            {
                StyleSwitchBox.SelectedIndex = at;
            }
        }
        finally
        {
            _syncingStyleSwitch = false;
        }
    }

    /// <summary>
    /// Picking another style asks the model for it; the row is restated
    /// afterwards from the model's state.
    /// </summary>
    private void OnStyleSwitchChanged(object sender, SelectionChangedEventArgs e)
    {
        // The Tag test skips items without an id. Picking the profile already in use sends no
        // request.
        if (_syncingStyleSwitch || _model is not { } m) return;
        if (StyleSwitchBox.SelectedItem is not ComboBoxItem { Tag: string sid }
            || sid == m.CurrentProfileSid) return;
        // The row is restated from the model on the next turn, so the box shows the model's
        // profile until the request changes it.
        DispatcherQueue.TryEnqueue(() => SyncStyleSwitch(_model));
        _ = PickStyle(sid);
    }

    /// <summary>
    /// Requests the profile and restates the row, whether the request
    /// succeeded or failed.
    /// </summary>
    private async Task PickStyle(string sid)
    {
        try { await _model.RequestProfile(sid); }
        catch (Exception ex) { NativeLog.Write($"profile: the style row's choice of {sid} failed ({ex.GetType().Name})"); }
        // This restatement runs after the request, whether it succeeded or threw, so the row shows
        // the profile the model ended with.
        SyncStyleSwitch(_model);
    }

    /// <summary>
    /// The arrow, page and Home/End keys open the closed drop-list.
    /// </summary>
    private void OnStyleSwitchKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (StyleSwitchBox.IsDropDownOpen) return;
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Up or Windows.System.VirtualKey.Down or
                 Windows.System.VirtualKey.PageUp or Windows.System.VirtualKey.PageDown or
                 Windows.System.VirtualKey.Home or Windows.System.VirtualKey.End:
                e.Handled = true;
                StyleSwitchBox.IsDropDownOpen = true;
                break;
        }
    }
}
