using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using PelraTia.App.Services;

namespace PelraTia.App;

public sealed partial class OnboardingView : UserControl
{
    // The file list is rebuilt only when what it shows changes; the remove
    // links follow the import state on every sync.
    void SyncFiles(OnboardingModel m, OnbUpload u, Strings c)
    {
        // The card is visible whenever at least one file is listed. The rows below are still
        // checked against the key, so emptying the list also clears the old rows.
        FilesCard.Visibility = Vis(u.Files.Count > 0);
        // The key joins the language and every displayed file field, for example
        // "en|3:a.txt:120:5000:" for one error-free file. Any change in name, counts, error or
        // language yields a new key. The language matters because row texts are fixed when a row
        // is built.
        var key = c.Language + "|" + string.Join("|",
            u.Files.Select(f => $"{f.N}:{f.Name}:{f.Units}:{f.Chars}:{f.Error}"));
        // Rows are recreated only when the key differs from the last build. Otherwise the existing
        // controls and their Click handlers are kept as they are.
        if (key != _filesBuilt)
        {
            _filesBuilt = key;
            FileRows.Children.Clear();
            foreach (var f in u.Files)
                FileRows.Children.Add(FileRow(f, c));
        }
        // This runs on every sync, even when nothing was rebuilt, so remove links turn off during
        // an import and come back afterwards. It relies on FileRow producing Grid rows with a
        // HyperlinkButton child.
        foreach (var row in FileRows.Children.OfType<Grid>())
            foreach (var link in row.Children.OfType<HyperlinkButton>())
                link.IsEnabled = !m.Importing;
    }

    /// <summary>
    /// The name column takes the remaining width while the note and link columns size to content. A
    /// long name is therefore trimmed with an ellipsis instead of pushing the remove link out of
    /// view.
    /// </summary>
    Grid FileRow(OnbFile f, Strings c)
    {
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A null name marks a pasted item, which is labelled with the localized paste text
        // instead.
        var name = new TextBlock
        {
            Text = f.Name ?? c.T("upload_paste_item"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A tooltip is added only for real names, so a trimmed file name can still be read in
        // full.
        if (f.Name != null)
            ToolTipService.SetToolTip(name, f.Name);
        row.Children.Add(name);

        // An error takes precedence over counts, using the key "upload_file_error_" plus the error
        // code in error style. Otherwise the unit-specific count pattern is used, falling back to
        // the "chars" unit when no model is attached.
        var note = f.Error is { } error
            ? new TextBlock
            {
                Text = c.T("upload_file_error_" + error),
                Style = (Style)Resources["ErrorNoteText"],
            }
            : new TextBlock
            {
                Text = c.Fill(Units.Key("upload_file_pattern", _m?.UnitTable.Unit ?? "chars"),
                    ("units", Fmt.Count(f.Units)), ("chars", Fmt.Count(f.Chars))),
                Style = (Style)Resources["NoteText"],
            };
        note.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(note, 1);
        row.Children.Add(note);

        var remove = new HyperlinkButton
        {
            Content = c.T("upload_remove_button"),
            Padding = new Thickness(6, 2, 6, 2),
        };
        // The handler captures this file's N, so it removes the file the row was built for. It
        // does nothing once the model is detached.
        remove.Click += (_, _) => _m?.RemoveFile(f.N);
        Grid.SetColumn(remove, 2);
        row.Children.Add(remove);
        return row;
    }

    // Only a mixed upload asks which senders are the user's own.
    void SyncSenders(OnboardingModel m, OnbUpload u, Strings c)
    {
        // With zero or one sender the card is hidden and nothing is built. The early return leaves
        // _sendersBuilt at its previous value.
        SendersCard.Visibility = Vis(u.Senders.Count > 1);
        if (u.Senders.Count <= 1) return;
        SendersPrompt.Text = c.T("upload_senders_prompt");
        // Picked is part of the key, so a model-side change to any sender's selection rebuilds the
        // boxes.
        var key = c.Language + "|" + string.Join("|",
            u.Senders.Select(s => $"{s.Addr}:{s.N}:{s.Picked}"));
        if (key != _sendersBuilt)
        {
            _sendersBuilt = key;
            SenderRows.Children.Clear();
            foreach (var s in u.Senders)
            {
                var box = new CheckBox
                {
                    Content = c.Fill("upload_sender_pattern", ("addr", s.Addr), ("n", Fmt.Count(s.N))),
                    IsChecked = s.Picked,
                };
                box.Click += (_, _) =>
                {
                    // Clearing the key forces the next sync to rebuild from the model. If
                    // SetSender leaves Picked unchanged, the box still snaps back to the model's
                    // state instead of keeping its own toggled value.
                    _sendersBuilt = "";
                    _m?.SetSender(s.Addr, box.IsChecked == true);
                };
                SenderRows.Children.Add(box);
            }
        }
        // Like the file links, the boxes are re-enabled or disabled on every sync, whether or not
        // they were rebuilt.
        foreach (var check in SenderRows.Children.OfType<CheckBox>())
            check.IsEnabled = !m.Importing;
    }

    void SyncExcluded(OnbUpload u, Strings c, string unit)
    {
        var lines = new List<string>();
        // Lines follow the order of ExcludedReasons and skip reasons with a zero or missing count.
        // Only "over_cap" uses a unit-specific pattern, and every line is filled with both n and
        // the upload cap.
        foreach (var (reason, pattern) in ExcludedReasons)
            if (u.Excluded.TryGetValue(reason, out var n) && n > 0)
                lines.Add(c.Fill(reason == "over_cap" ? Units.Key(pattern, unit) : pattern,
                    ("n", Fmt.Count(n)), ("cap", Fmt.Count(u.Cap))));
        if (u.MboxCapped > 0)
            lines.Add(c.Fill("upload_note_mbox_capped_pattern", ("n", Fmt.Count(u.MboxCapped))));
        if (u.BoilerLines > 0)
            lines.Add(c.Fill(Units.Key("upload_boiler_pattern", unit),
                ("n", Fmt.Count(u.BoilerLines)), ("chars", Fmt.Count(Math.Max(0, u.Chars - u.Counted)))));
        // Visibility is set before the key check, so it tracks the line count even when the text
        // is unchanged.
        ExcludedPanel.Visibility = Vis(lines.Count > 0);
        var key = c.Language + "|" + string.Join("|", lines);
        // The key is built from the finished lines, so any change in counts, cap or language
        // rebuilds the panel, title included.
        if (key == _excludedBuilt) return;
        _excludedBuilt = key;
        ExcludedTitle.Text = c.T("upload_excluded_title");
        ExcludedLines.Children.Clear();
        foreach (var line in lines)
            ExcludedLines.Children.Add(new TextBlock { Text = line, Style = (Style)Resources["NoteText"] });
    }

    void OnDropOver(object sender, DragEventArgs e)
    {
        // A drag is accepted only with a model attached, in the upload phase, outside an import,
        // and when the data holds storage items. Anything else reports None, so the drop is
        // refused.
        var accept = _m is { } m && m.Phase == OnbPhase.Upload && !m.Importing
            && e.DataView.Contains(StandardDataFormats.StorageItems);
        e.AcceptedOperation = accept ? DataPackageOperation.Copy : DataPackageOperation.None;
        // The highlight mirrors acceptance, so a refused drag never lights the drop area.
        DropLit(accept);
    }

    void OnDropLeave(object sender, DragEventArgs e) => DropLit(false);

    void DropLit(bool on)
    {
        // The fill gets a faint 0.08 tint while the active frame is fully shown.
        DropFill.Opacity = on ? 0.08 : 0;
        DropFrameOn.Opacity = on ? 1 : 0;
    }

    void OnPasteChanged(object sender, TextChangedEventArgs e)
    {
        // Without a model, edits to the paste box are ignored entirely, including by _pasteText.
        if (_m == null) return;
        _pasteText.BoxChanged();
        _m.PasteChanged();
    }

    void OnPasteAdd(object sender, RoutedEventArgs e) => _m?.AddPaste();

    void OnUseStoredChanged(object sender, RoutedEventArgs e)
    {
        // While _syncingUseStored is set, checkbox changes are not written back to UseStored. Only
        // changes made outside that window reach the model.
        if (!_syncingUseStored && _m != null)
            _m.UseStored = UseStoredBox.IsChecked == true;
    }

    void OnUploadStart(object sender, RoutedEventArgs e) => _m?.StartUpload();

    void OnUploadStartAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // The accelerator is marked handled even when no upload starts. The upload itself needs
        // the upload phase and CanStartUpload.
        args.Handled = true;
        if (_m is { Phase: OnbPhase.Upload, CanStartUpload: true } m)
            m.StartUpload();
    }

    void OnTrainRetry(object sender, RoutedEventArgs e)
    {
        // A retry goes ahead only while the model reports CanRetryTraining.
        if (_m is { CanRetryTraining: true } m)
            m.RetryTraining();
    }

    void SyncWayBack(OnboardingModel m, Strings c)
    {
        // Back is enabled unless WayBackBusy is set, and StartOver follows CanStartOver. Each kind
        // sets its own automation id; any other kind falls through and collapses the button.
        switch (m.WayBack)
        {
            case OnboardingModel.WayBackKind.Back:
                WayBackButton.Content = c.T("onb_back_button");
                WayBackButton.IsEnabled = !m.WayBackBusy;
                AutomationProperties.SetAutomationId(WayBackButton, "onb-back");
                WayBackButton.Visibility = Visibility.Visible;
                return;
            case OnboardingModel.WayBackKind.StartOver:
                WayBackButton.Content = c.T("onb_start_over_button");
                WayBackButton.IsEnabled = m.CanStartOver;
                AutomationProperties.SetAutomationId(WayBackButton, "onb-start-over");
                WayBackButton.Visibility = Visibility.Visible;
                return;
        }
        WayBackButton.Visibility = Visibility.Collapsed;
    }

    void OnWayBack(object sender, RoutedEventArgs e)
    {
        var m = _m;
        if (m == null) return;
        // The action is chosen from the model's WayBack kind at click time, not from the button
        // text. Every kind other than Back goes to StartOver, with enablement coming from
        // SyncWayBack.
        if (m.WayBack == OnboardingModel.WayBackKind.Back)
        {
            m.GoBack();
            return;
        }
        m.StartOver();
    }

    void OnStartOver(object sender, RoutedEventArgs e)
    {
        if (_m is { CanStartOver: true } m)
            m.StartOver();
    }

    void OnTrainAddWriting(object sender, RoutedEventArgs e)
    {
        if (_m is { CanAddWriting: true } m)
            m.AddWritingAfterFailure();
    }

    void OnReconnect(object sender, RoutedEventArgs e) => _m?.Reconnect();

    // A blocked start card gets one way out: buy a retrain, the purchase or
    // account page, or support — whichever the refusal calls for.
    void SyncRefusedExit(OnboardingModel m, AppModel app)
    {
        var c = m.Copy;
        // The action and button are reset first, so an exit wired for an earlier card never
        // survives into a later one.
        _refusedExit = null;
        TrainRefusedExitButton.Visibility = Visibility.Collapsed;
        var card = m.Start;
        // There is no exit without a card, for a card that is not blocked, or for a policy_consent
        // refusal.
        if (card is null || card.Kind != "blocked" || card.Reason == "policy_consent") return;
        // Buying a retrain is offered only when the allowance is used up and RetrainPrice has a
        // value. Otherwise the reason goes through the GuideRules mapping like any other.
        if (card.Reason == "train_allowance_used" && RetrainPrice(m, c).HasValue)
        {
            TrainRefusedExitButton.Content = c.T("guide_buy_retrain_button");
            _refusedExit = app.OpenRetrainPurchase;
        }
        else
        {
            switch (GuideRules.CardExit(card.Reason, null, app.ResumeOffered))
            {
                case GuideRules.RefusalExit.PurchasePage:
                // Purchase and resume exits share one button label and both open the purchase
                // page.
                case GuideRules.RefusalExit.ResumePage:
                    TrainRefusedExitButton.Content = app.T(app.PurchaseEntryKey);
                    _refusedExit = app.OpenPurchasePage;
                    break;
                case GuideRules.RefusalExit.AccountPage:
                    TrainRefusedExitButton.Content = app.T("account_menu_open_page");
                    _refusedExit = app.OpenAccountPage;
                    break;
                case GuideRules.RefusalExit.ContactPage:
                    // A contact exit appears only when the copy has a contact label. Otherwise
                    // _refusedExit stays null and the button stays hidden.
                    if (c.Has("guide_contact_button"))
                    {
                        TrainRefusedExitButton.Content = c.T("guide_contact_button");
                        _refusedExit = app.OpenSupportPage;
                    }
                    break;
            }
        }
        // The button is shown exactly when one of the branches above assigned an action.
        TrainRefusedExitButton.Visibility = Vis(_refusedExit != null);
    }

    /// <summary>
    /// This runs whichever action the last SyncRefusedExit chose, and does nothing if none was set.
    /// </summary>
    void OnTrainRefusedExit(object sender, RoutedEventArgs e) => _refusedExit?.Invoke();

    void OnTrainRefusedRecheck(object sender, RoutedEventArgs e) => _m?.RecheckRefusal();

    void SyncDone(OnboardingModel m, AppModel app)
    {
        var training = app.Training;
        // Every part of the training area is reset to its default first, so only the branch below
        // decides what shows. The order is done, failed, consent refusal, other refusal, then
        // running.
        TrainingRing.Visibility = Visibility.Collapsed;
        TrainingElapsed.Visibility = Visibility.Collapsed;
        TrainingNote.Visibility = Visibility.Visible;
        SelectionPanel.Visibility = Visibility.Collapsed;
        TrainRetryButton.Visibility = Visibility.Collapsed;
        TrainAddWritingButton.Visibility = Visibility.Collapsed;
        TrainStartOverButton.Visibility = Visibility.Collapsed;
        TrainRefusedPanel.Visibility = Visibility.Collapsed;
        TrainingRow.Visibility = Visibility.Visible;
        TrainConsentPanel.Visibility = Visibility.Collapsed;

        if (training.IsDone)
        {
            TrainingLine.Text = app.T("training_done");
            // Uses the guide's completed-training count, with 0 when absent, and the number of
            // distinct Training values among the candidates.
            var later = GuideRules.IsLaterTraining(m.Guide?.Train?.Done ?? 0,
                app.Candidates.Select(c => c.Training).Distinct().Count());
            var trial = app.Status?.Trial;
            // The trial note, filled with the trial limit, appears only with a trial status and
            // when this is not a later training.
            TrainingNote.Text = trial != null && !later
                ? app.Strings.Fill("training_done_note_trial", ("limit", trial.Limit.ToString()))
                : app.T("training_done_note");
            if (training.Status?.Selection is { } selection)
                SyncSelection(selection, app.Strings, m.UnitTable.Unit);
        }
        else if (training.IsFailed)
        {
            var key = training.FailureKey;
            // The failure key is used only if the strings define it; otherwise the generic
            // "training_failed" line is shown.
            TrainingLine.Text = m.ErrorLine(key != null && app.Strings.Has(key) ? key : "training_failed");
            TrainingNote.Visibility = Visibility.Collapsed;
            // Any outcome other than Retry or AddWriting falls to the default branch and offers
            // start over.
            switch (GuideRules.FailedWayOnOf(m.Route, training.FailureKey, training.CanRetry))
            {
                case GuideRules.FailedWayOn.Retry:
                    TrainRetryButton.Content = app.T("training_retry_button");
                    TrainRetryButton.IsEnabled = m.CanRetryTraining;
                    TrainRetryButton.Visibility = Visibility.Visible;
                    break;
                case GuideRules.FailedWayOn.AddWriting:
                    TrainAddWritingButton.Content = m.Copy.T("training_add_writing_button");
                    TrainAddWritingButton.IsEnabled = m.CanAddWriting;
                    TrainAddWritingButton.Visibility = Visibility.Visible;
                    break;
                default:
                    TrainStartOverButton.Content = m.Copy.T("onb_start_over_button");
                    TrainStartOverButton.IsEnabled = m.CanStartOver;
                    TrainStartOverButton.Visibility = Visibility.Visible;
                    break;
            }
        }
        else if (training.RefusalKey == "policy_consent_required")
        {
            // A consent refusal hides the whole training row and note and shows the consent panel
            // instead.
            TrainingRow.Visibility = Visibility.Collapsed;
            TrainingNote.Visibility = Visibility.Collapsed;
            TrainConsentPanel.Visibility = Visibility.Visible;
            SyncConsent(m, app, TrainConsentText, TrainConsentOpenButton,
                TrainConsentRecheckButton, TrainConsentCheckingRing);
        }
        else if (training.RefusalKey is { } refusal)
        {
            TrainingLine.Text = m.ErrorLine(refusal);
            TrainingNote.Visibility = Visibility.Collapsed;
            TrainRefusedPanel.Visibility = Visibility.Visible;
            SyncRefusedExit(m, app);
            TrainRefusedRecheckButton.Content = m.Copy.T("guide_recheck");
            // Recheck stays disabled while a guide check or a send is in progress, and the ring
            // shows only during the check.
            TrainRefusedRecheckButton.IsEnabled = !m.GuideChecking && !m.Sending;
            TrainRefusedCheckingRing.Visibility = Vis(m.GuideChecking);
        }
        else
        {
            // With no done, failed or refused state, training is treated as running, with the ring
            // and elapsed time shown.
            TrainingRing.Visibility = Visibility.Visible;
            TrainingLine.Text = app.T("training_running");
            TrainingElapsed.Text = m.ElapsedLine(training.ElapsedSec);
            TrainingElapsed.Visibility = Visibility.Visible;
            TrainingNote.Text = app.T("training_running_note");
        }
        // This runs after every branch, followed by fitting the training line.
        SyncAnotherUse(m, app);
        FitTrainingLine();
    }

    void SyncSelection(TrainSelection sel, Strings s, string unit)
    {
        // Unlike the other lists, this has no build key, so the dropped rows are recreated on
        // every call. Each reason forms its own key; a reason "short", for example, becomes
        // "selection_drop_short_pattern".
        SelectionPanel.Visibility = Visibility.Visible;
        SelectionTitle.Text = s.T("selection_title");
        SelectionUsed.Text = s.Fill(Units.Key("selection_used_pattern", unit),
            ("used", Fmt.Count(sel.UnitsUsed)), ("in", Fmt.Count(sel.UnitsIn)),
            ("chars", Fmt.Count(sel.CharsUsed)));
        SelectionDroppedTitle.Text = s.T("selection_dropped_title");
        SelectionDroppedTitle.Visibility = Vis(sel.Dropped.Count > 0);
        SelectionDropped.Children.Clear();
        foreach (var (reason, n) in sel.Dropped)
            SelectionDropped.Children.Add(new TextBlock
            {
                Text = s.Fill("selection_drop_" + reason + "_pattern", ("n", Fmt.Count(n))),
                Style = (Style)Resources["SecondaryText"],
            });
    }
}
