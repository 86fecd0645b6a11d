/*
 * Copies onboarding model state into the account and consent controls, the route choice, the
 * writing step and the upload step, and passes button clicks on to the model or the app. Each Sync
 * method reads the model and the current strings and sets text, visibility and enabled state
 * directly on named controls. Click handlers use null-conditional calls, so nothing happens before
 * a model or app is attached. SyncRoute rebuilds its buttons only when a signature string changes.
 * SyncWrite and SyncUpload raise flags while they push model values into controls, so handlers can
 * tell those updates apart from user edits.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using PelraTia.App.Services;
using Path = System.IO.Path;

namespace PelraTia.App;

public sealed partial class OnboardingView : UserControl
{
    #region Account

    /// <summary>
    /// Static refresh of the consent controls. The open-page label comes from the app's strings,
    /// while the line and the recheck label come from the model's copy.
    /// </summary>
    private static void SyncConsent(OnboardingModel m, AppModel app,
        TextBlock text, Button open, Button recheck, ProgressRing ring)
    {
        text.Text = ConsentLine(m.Copy);
        open.Content = app.T("account_menu_open_page");
        recheck.Content = m.Copy.T("guide_recheck");
        // Recheck stays disabled while either a guide check or a send is running. The ring is
        // visible only during the check itself.
        recheck.IsEnabled = !m.GuideChecking && !m.Sending;
        ring.Visibility = Vis(m.GuideChecking);
    }

    private void OnConsentOpen(object sender, RoutedEventArgs e) => _app?.OpenConsentPage();

    private void OnConsentRecheck(object sender, RoutedEventArgs e)
        => _m?.RecheckConsent();

    private void OnStartExtraUse(object sender, RoutedEventArgs e) => _app?.OpenExtraUsePurchase();

    private void OnStartContact(object sender, RoutedEventArgs e) => _app?.OpenSupportPage();

    private void OnStartAccount(object sender, RoutedEventArgs e)
    {
        // The same _startOpensConsent flag also decides OnStartRecheck, so the account and recheck
        // buttons both switch to consent actions together.
        if (_startOpensConsent) { _app?.OpenConsentPage(); return; }
        _app?.OpenAccountPage();
    }

    private void OnStartPurchase(object sender, RoutedEventArgs e) => _app?.OpenPurchasePage();

    private void OnStartRetrain(object sender, RoutedEventArgs e) => _app?.OpenRetrainPurchase();

    /// <summary>
    /// Returns no offer unless the copy has both the retrain pattern and the buy button text. A
    /// price is therefore never shown without the wording to present it.
    /// </summary>
    private static int? RetrainPrice(OnboardingModel m, Strings c)
        => c.Has("guide_blocked_retrain_buy_pattern") && c.Has("guide_buy_retrain_button")
            ? GuideRules.RetrainOffer(m.Guide) : null;

    private void OnStartRecheck(object sender, RoutedEventArgs e)
    {
        var m = _m;
        if (m is null) return;
        if (_startOpensConsent) m.RecheckConsent();
        else m.RefreshGuide(true);
    }

    #endregion

    #region Route

    private void SyncRoute(OnboardingModel m, Strings c)
    {
        RouteUseLine.Text = m.UseLine ?? "";
        RouteUseLine.Visibility = Vis(m.UseLine != null);
        // Because this is fixed to true, the upload option is always added, and the note and
        // recommendation depend only on writeOpen.
        var uploadAvailable = true;
        var writeOpen = m.WriteRouteOpen;
        RoutePrompt.Text = c.T("route_prompt");
        RouteNote.Text = uploadAvailable && writeOpen ? c.T("route_note") : "";
        RouteNote.Visibility = Vis(uploadAvailable && writeOpen);
        var writeDesc = WriteDesc(m, c);
        var uploadDesc = UploadDesc(m, c);
        // With the write route closed, the list is empty, so no badge or reason is shown.
        var recommended = uploadAvailable && writeOpen ? Recommended(m) : (IReadOnlyList<GuideRules.Way>)[];
        // A reason appears only when something is recommended and a use guide exists for m.Use.
        string? reason = recommended.Count > 0
            && GuideRules.UseGuideFor(m.Use) is { } use ? c.T(use.ReasonKey) : null;
        RouteReason.Text = reason ?? "";
        RouteReason.Visibility = Vis(reason != null);
        var recomBadge = c.T("route_recommended");
        // Every value that affects the built buttons goes into one string. For example, a language
        // switch changes c.Language, the signature differs, and both options are rebuilt with new
        // titles.
        var sig = string.Join("|", new object?[] { c.Language, writeDesc, uploadDesc, recomBadge,
            recommended.Contains(GuideRules.Way.Write), recommended.Contains(GuideRules.Way.Upload),
            uploadAvailable, writeOpen });
        if (sig != _routesBuilt)
        {
            _routesBuilt = sig;
            RouteButtons.Children.Clear();
            if (writeOpen) RouteButtons.Children.Add(RouteOption("write", c.T("route_write_title"),
                writeDesc, recommended.Contains(GuideRules.Way.Write) ? recomBadge : null));
            if (uploadAvailable) RouteButtons.Children.Add(RouteOption("upload", c.T("route_upload_title"),
                uploadDesc, recommended.Contains(GuideRules.Way.Upload) ? recomBadge : null));
        }
        // Sending is not part of the signature, so enabled state is reapplied on every sync, even
        // when the buttons are not rebuilt.
        foreach (var child in RouteButtons.Children)
            if (child is Button b) b.IsEnabled = !m.Sending;
    }

    /// <summary>
    /// Builds one route button with a title row, an optional badge and a description. The click
    /// passes the captured route key to the model, and Tag carries the same key.
    /// </summary>
    private Button RouteOption(string route, string title, string desc, string? recommended)
    {
        var stack = new StackPanel { Spacing = 4 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new TextBlock { Text = title, Style = (Style)Resources["StrongText"],
            VerticalAlignment = VerticalAlignment.Center });
        if (recommended != null)
        {
            var mark = RecommendedMark(recommended);
            // Gives each badge an automation id per route, such as "route-recommended-upload".
            AutomationProperties.SetAutomationId(mark, "route-recommended-" + route);
            head.Children.Add(mark);
        }
        stack.Children.Add(head);
        stack.Children.Add(new TextBlock { Text = desc, Style = (Style)Resources["SecondaryText"] });
        var button = new Button { Content = stack, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 10, 12, 10),
            Tag = route };
        button.Click += (_, _) => _m?.ChooseRoute(route);
        return button;
    }

    #endregion

    #region Write

    private void SyncWrite(OnboardingModel m, Strings c)
    {
        WriteUseLine.Text = m.UseLine ?? "";
        WriteUseLine.Visibility = Vis(m.UseLine != null);
        WriteClosedNote.Text = m.WriteClosedNote ?? "";
        WriteClosedNote.Visibility = Vis(WriteClosedNote.Text.Length > 0);
        var task = m.CurrentTask;
        // The scene name keeps its own language; the surrounding phrase does not.
        var scene = m.SceneName;
        SceneChip.Visibility = Vis(scene != null);
        SceneChipText.Inlines.Clear();
        if (scene != null)
        {
            var pattern = c.T("scene_pattern");
            // The pattern is split at the first "{scene}". For example, "In {scene} today" gives
            // the runs "In ", the scene name tagged with m.Lang, and " today". Without the
            // placeholder, only the pattern is shown and the scene name is dropped.
            var at = pattern.IndexOf("{scene}", StringComparison.Ordinal);
            if (at < 0) SceneChipText.Inlines.Add(new Run { Text = pattern });
            else
            {
                if (at > 0) SceneChipText.Inlines.Add(new Run { Text = pattern[..at] });
                SceneChipText.Inlines.Add(new Run { Text = scene, Language = m.Lang });
                var rest = pattern[(at + "{scene}".Length)..];
                if (rest.Length > 0) SceneChipText.Inlines.Add(new Run { Text = rest });
            }
        }
        MaterialText.Text = task.Material ?? "";
        MaterialBox.Visibility = Vis(task.Material != null);
        PromptText.Text = task.Prompt;
        HintText.Text = m.HintLine;
        HintText.Visibility = Vis(m.HintLine.Length > 0);
        // The swap row needs all three: a task that is not warm, alternatives, and a title from
        // the model.
        var showSwap = !task.Warm && task.HasAlts && m.SwapButtonTitle != null;
        SwapRow.Visibility = Vis(showSwap);
        if (showSwap)
        {
            SwapButton.Content = m.SwapButtonTitle;
            SwapButton.IsEnabled = !m.Sending;
            SwapNote.Text = m.SwapNote ?? "";
            SwapNote.Visibility = Vis(m.SwapNote != null);
        }
        // The flag is up while model text is pushed into the editor, so OnEditorChanged does not
        // report it back as typing. The finally block lowers it even if ModelChanged throws.
        _settingEditor = true;
        try { _editorText.ModelChanged(); }
        finally { _settingEditor = false; }
        Editor.PlaceholderText = c.T("textarea_placeholder");
        Editor.IsReadOnly = m.Sending;
        WriteProgress.Value = m.Progress;
        CountText.Text = m.CountLine;
        NextButton.Content = c.T("next_button");
        NextButton.IsEnabled = m.CanGoNext;
        SendingRing.Visibility = Vis(m.Sending);
        var milestone = m.MilestoneLine;
        MilestoneText.Text = milestone ?? "";
        MilestoneText.Visibility = Vis(milestone != null);
    }

    /// <summary>
    /// _editorText always hears about box changes. The model hears about them only when the change
    /// did not come from SyncWrite.
    /// </summary>
    private void OnEditorChanged(object sender, TextChangedEventArgs e)
    {
        if (_m is null) return;
        _editorText.BoxChanged();
        if (!_settingEditor) _m.TextChanged();
    }

    private void OnNext(object sender, RoutedEventArgs e) => _m?.Submit();

    // Handled keeps the shortcut from reaching the editor.
    private void OnNextAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        if (_m?.CanGoNext == true) _m.Submit();
    }

    private void OnSwap(object sender, RoutedEventArgs e) => _m?.SwapTopic();

    /// <summary>
    /// Returns false when no dialog host is set, and true only for the primary button. Cancel or
    /// dismissing the dialog gives false.
    /// </summary>
    private async Task<bool> ConfirmSwap(string message)
    {
        if (_showDialog == null) return false;
        var dialog = new ContentDialog
        {
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = SystemStrings.Ok, CloseButtonText = SystemStrings.Cancel,
            DefaultButton = ContentDialogButton.Close,   // Enter never picks the discarding one.
            XamlRoot = XamlRoot,
        };
        return await _showDialog(dialog) == ContentDialogResult.Primary;
    }

    #endregion

    #region Upload

    private void SyncUpload(OnboardingModel m, Strings c)
    {
        var u = m.Upload;
        UploadUseLine.Text = m.UseLine ?? "";
        UploadUseLine.Visibility = Vis(m.UseLine != null);
        UploadMixNote.Text = c.T("upload_mix_note");
        // The mix note follows the use line rather than its own text.
        UploadMixNote.Visibility = Vis(m.UseLine != null);
        UploadOwnOnly.Text = c.T("upload_own_only");
        UploadFloorNote.Text = m.UploadFloorNote ?? "";
        UploadFloorNote.Visibility = Vis(UploadFloorNote.Text.Length > 0);
        SyncSourceChooser(m, c);
        DropHint.Text = c.T("upload_drop_hint");
        ChooseButton.Content = c.T("upload_choose_button");
        ChooseButton.IsEnabled = !m.Importing;
        ChooseFolderButton.Content = c.T("upload_choose_folder");
        ChooseFolderButton.IsEnabled = !m.Importing;
        UploadFormats.Text = c.T("upload_formats_win");
        UploadMailHint.Text = c.T("upload_mail_hint_win");
        UploadMailHint.Visibility = Vis(UploadMailHint.Text.Length > 0);
        UploadPrivacyNote.Text = c.T("upload_privacy_note_win");
        PasteHeader.Text = c.T("upload_paste_label");
        PasteBox.PlaceholderText = c.T("upload_paste_placeholder");
        _pasteText.ModelChanged();
        PasteBox.IsReadOnly = m.Importing;
        PasteAddButton.Content = c.T("upload_paste_button");
        // Adding pasted text needs non-blank text after trimming and no import in progress.
        PasteAddButton.IsEnabled = !m.Importing && m.PasteText.Trim().Length > 0;
        ReadingRow.Visibility = Vis(m.Importing);
        ReadingText.Text = c.T("upload_reading");
        // The pattern key depends on the unit table's unit, so the count is phrased in that unit.
        UploadCount.Text = c.Fill(Units.Key("upload_count_pattern", m.UnitTable.Unit), ("chars", Fmt.Count(u.Counted)));
        UploadReady.Text = c.T("upload_ready");
        // Ready shows once the full minimum is reached, unless this run must exceed the last one.
        UploadReady.Visibility = Vis(u.Counted >= u.MinFull && !m.NeedsMoreThanLastRun);
        // The maximum is kept at least 1 and the value is capped at MinFull. For example, Counted
        // 2500 with MinFull 2000 shows a full bar, and MinFull 0 gives a maximum of 1 and a value
        // of 0.
        UploadMeter.Maximum = Math.Max(u.MinFull, 1);
        UploadMeter.Value = Math.Min(u.Counted, u.MinFull);
        // The first branch is above the minimum but not past the last run, the second is enough
        // with no message, and the third is short. For example, MinAny 1000 and Counted 400 with
        // no short note reads "remaining" 600.
        UploadLevel.Text = u.Counted >= u.MinAny && m.NeedsMoreThanLastRun
            ? c.T("upload_need_more_than_last")
            : u.Counted >= u.MinAny
                ? ""
                : m.UploadShortNote ?? c.Fill(Units.Key("upload_need_more_pattern", m.UnitTable.Unit), ("remaining", Fmt.Count(u.MinAny - u.Counted)));
        UploadSendingRing.Visibility = Vis(m.Sending);
        UploadStartButton.Content = c.T("upload_start_button");
        UploadStartButton.IsEnabled = m.CanStartUpload;
        UseStoredPanel.Visibility = Vis(m.OffersUseStored);
        UseStoredBox.Content = c.T("upload_use_stored");
        UseStoredNote.Text = c.T("upload_use_stored_note");
        UseStoredBox.IsEnabled = !m.Sending;
        // The check box is assigned only when it differs from the model, and _syncingUseStored is
        // raised around that programmatic assignment.
        if (UseStoredBox.IsChecked != m.UseStored)
        {
            _syncingUseStored = true;
            UseStoredBox.IsChecked = m.UseStored;
            _syncingUseStored = false;
        }
        SyncFiles(m, u, c);
        SyncSenders(m, u, c);
        SyncMasked(m, u, c);
        SyncExcluded(u, c, m.UnitTable.Unit);
    }

    private void SyncMasked(OnboardingModel m, OnbUpload u, Strings c)
    {
        // Masking details appear only once at least one file is in the upload.
        MaskedPanel.Visibility = Vis(u.Files.Count > 0);
        MaskedCount.Text = u.MaskedPlaces > 0
            ? c.Fill("upload_masked_pattern", ("n", Fmt.Count(u.MaskedPlaces)))
            : c.T("upload_masked_none");
        MaskedViewButton.Content = c.T("upload_masked_view");
        // The spoken name joins the count and the action with the strings' spoken stop, so a
        // screen reader hears both on one button.
        AutomationProperties.SetName(MaskedViewButton,
            MaskedCount.Text + c.SpokenStop + c.T("upload_masked_view"));
        MaskedViewButton.IsEnabled = !m.Importing;
        MaskedNote.Text = c.T("upload_masked_note");
    }

    /// <summary>
    /// An async void event handler that does nothing without a dialog host or a model, and
    /// otherwise awaits the masked-text dialog.
    /// </summary>
    private async void OnViewMasked(object sender, RoutedEventArgs e)
    {
        if (_showDialog == null || _m == null) return;
        await _showDialog(MaskedDialog());
    }

    #endregion
}
