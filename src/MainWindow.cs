/*
 * Mirrors the app model into the main window's controls and passes control events back to the
 * model. Sync reads each shown value from _model and sets text, visibility, enabled state and
 * language on the controls; a _syncing flag makes nested calls return at once, and OnTabChanged
 * checks the same flag so its own selection change during a sync is not written back. Most event
 * handlers call a single model method. The redo handlers first put questions to the user through
 * dialogs. The keyboard accelerators check the matching button's state, so a shortcut does only
 * what the visible, enabled button would do.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;

namespace PelraTia.App;

public sealed partial class MainWindow {
	/// <summary>Reflects the model into the controls.</summary>
	private void Sync() {
		// Re-entrancy guard: if anything calls Sync again while it runs, that call returns at
		// once. The finally block clears the flag even when a step throws, so a failure does not
		// block every later sync.
		if (_syncing) return;
		_syncing = true;
		try {
			var m = _model;
			// Both the dialog and its stored check must be set. The dialog is closed once the
			// check reports that the choice it offers no longer holds.
			if (_redoPartsDialog != null && _redoDialogValid is { } dialogValid && !dialogValid())
				_redoPartsDialog.Hide();
			// DraftBox stands for all three boxes, because this is the only place shown that sets
			// their language, and it sets all three together.
			if (DraftBox.Language != m.WritingLang) {
				DraftBox.Language = EditBox.Language = HistoryList.Language = m.WritingLang;
			}
			// An error result is shown in the app's typesetting language, and any other result in
			// the writing language. The property is assigned only when it differs from the wanted
			// value.
			if (m.ResultIsError ? OutputText.Language != AppLanguage.TypesettingTag
				: OutputText.Language != m.WritingLang) {
				OutputText.Language = m.ResultIsError ? AppLanguage.TypesettingTag : m.WritingLang;
			}
			TitleText.Text = m.T("app_title");
			Title = m.T("app_title");

			// A status line that reopens sign-in is shown as a link and not as plain text, so
			// exactly one of StatusText and StatusLink is visible. An empty status line gives a
			// null tooltip rather than an empty one.
			var signInLine = m.StatusLineReopensSignIn;
			StatusText.Text = m.StatusLine;
			StatusText.Visibility = Vis(!signInLine);
			StatusLinkText.Text = m.StatusLine;
			StatusLink.Visibility = Vis(signInLine);
			var statusTip = string.IsNullOrEmpty(m.StatusLine) ? null : m.StatusLine;
			ToolTipService.SetToolTip(StatusText, statusTip);
			ToolTipService.SetToolTip(StatusLink, statusTip);
			// The status error key chooses at most one exit link. PurchasePage and ResumePage both
			// show the purchase link, and the label comes from PurchaseEntryKey.
			var statusExit = GuideRules.RefusalExitFor(m.StatusErrorKey, null, m.ResumeOffered);
			StatusAccountLink.Content = m.T("account_menu_open_page");
			StatusAccountLink.Visibility = Vis(statusExit == GuideRules.RefusalExit.AccountPage);
			StatusPurchaseLink.Content = m.T(m.PurchaseEntryKey);
			StatusPurchaseLink.Visibility = Vis(statusExit is GuideRules.RefusalExit.PurchasePage or GuideRules.RefusalExit.ResumePage);
			StatusGuideLink.Content = m.T("status_open_guide");
			StatusGuideLink.Visibility = Vis(statusExit == GuideRules.RefusalExit.Guide);
			StatusContactLink.Content = m.T("status_open_contact");
			StatusContactLink.Visibility = Vis(statusExit == GuideRules.RefusalExit.ContactPage);
			SyncQuota(m);

			var trial = m.TrialLine;
			TrialBadgeText.Text = trial ?? "";
			TrialBadge.Visibility = Vis(trial != null);
			MockBadgeText.Text = m.T("mock_badge");
			MockBadge.Visibility = Vis(m.IsMock);
			TrainingBadgeText.Text = m.T("training_running");
			TrainingBadge.Visibility = Vis(m.TrainingRunning);

			TabRewrite.Text = m.T("tab_rewrite");
			TabOnboarding.Text = m.T("tab_onboarding");
			// IsSelected is assigned only when it actually changes. The change event this raises
			// is ignored by OnTabChanged while _syncing is set.
			var onboarding = m.Tab == AppModel.AppTab.Onboarding;
			if (TabOnboarding.IsSelected != onboarding) {
				TabOnboarding.IsSelected = onboarding;
				TabRewrite.IsSelected = !onboarding;
			}
			RewritePane.Visibility = Vis(!onboarding);
			OnboardingPane.Visibility = Vis(onboarding);

			UnloadButton.Content = m.T("menu_unload");
			UnloadButton.Visibility = Vis(!m.IsCloud);
			UnloadButton.IsEnabled = m.IsReady;
			WritingLangButton.Content = m.T("writing_lang_label");
			ToolTipService.SetToolTip(WritingLangButton, m.T("writing_lang_note"));
			WritingLangButton.Visibility = Vis(m.OffersWritingLanguage);
			// Offered only where the kind of form is a real choice.
			InputFormSwitch.Visibility = Vis(m.OffersInputForm);
			InputFormPointsItem.Content = m.T(InputForm.ChoiceKey("keypoints"));
			InputFormDraftItem.Content = m.T(InputForm.ChoiceKey("draft"));
			// The switch is laid out again only when it appears or its labels change.
			if (m.OffersInputForm &&
				(!_inputFormWasShown || InputFormPointsItem.Content + "|" + InputFormDraftItem.Content != _inputFormLabels))
				DispatcherQueue.TryEnqueue(LayOutInputFormSwitch);
			// This records whether the switch was offered, so the next sync can tell when it first
			// appears. _inputFormLabels is not updated here.
			_inputFormWasShown = m.OffersInputForm;
			InputFormHint.Text = m.T(InputForm.HintKey(m.CurrentForm));
			InputFormRadios.IsEnabled = m.CanSwitchWriting;
			KpSync(m);
			AutomationProperties.SetName(InputFormRadios, m.T("menu_input_form"));
			// IndexOf returns -1 for a form that is not in InputForm.Forms, and then the selection
			// is left unchanged. The _syncingInputForm flag marks the assignment below as one made
			// by Sync.
			var sel = Array.IndexOf(InputForm.Forms, m.CurrentForm);
			if (sel >= 0 && InputFormRadios.SelectedIndex != sel) {
				_syncingInputForm = true; InputFormRadios.SelectedIndex = sel; _syncingInputForm = false;
			}
			WritingLangButton.IsEnabled = m.CanSwitchWriting;
			SyncTrialBar(m);
			SyncStyleSwitch(m);
			SettingsButton.Content = m.T("menu_settings_win");
			var showsSettings = m.ShowsServerSettings;
			SettingsButton.Visibility = Vis(showsSettings);
			// Always present.
			AccountMenuButton.Visibility = Visibility.Visible;
			// The 12-pixel right margin applies only while the Settings button is shown beside the
			// account button.
			AccountMenuButton.Margin = new Thickness(0, 0, showsSettings ? 12 : 0, 0);
			GuideItem.Text = m.T("menu_onboarding");
			var another = m.AnotherUse;
			AnotherUseItem.Text = m.T("menu_another_use");
			// There are three states. Hidden hides the item, On shows it enabled, and any other
			// value shows it disabled.
			AnotherUseItem.Visibility = Vis(another != GuideRules.AnotherUse.Hidden);
			AnotherUseItem.IsEnabled = another == GuideRules.AnotherUse.On;
			// Local writing has no account to speak of, so the account group is hidden wholesale.
			var accountPageInMenu = MenuRules.AccountItems(m.IsCloud);
			AccountSeparator.Visibility = AccountPageItem.Visibility =
				SignOutItem.Visibility = Vis(accountPageInMenu);
			AccountPageItem.Text = m.T("account_menu_open_page");
			PurchasePageItem.Text = m.T(m.PurchaseEntryKey);
			PurchasePageItem.Visibility = Vis(accountPageInMenu && m.ShowsPurchaseMenuItem);
			SignOutItem.Text = m.T("account_menu_signout");
			AiConnectItem.Text = m.T("menu_ai_connect");
			AiConnectItem.Visibility = Vis(AIConnect.Offered);
			AboutItem.Text = m.T("menu_about_win");
			CheckUpdatesItem.Text = m.T("menu_check_updates");
			SyncCheckUpdatesItem();
			LicensesItem.Text = m.T("menu_licenses");
			LicensesItem.Visibility = Vis(Notices.Available);
			SignOutItem.IsEnabled = m.CanSignOut;
			AutomationProperties.SetName(AccountMenuButton, AccountMenuNames());

			DraftBox.PlaceholderText = m.PlaceholderText;
			_draft.ModelChanged();
			CountText.Text = m.CountText;
			RewriteButton.Content = m.T("rewrite_button");
			RewriteButton.IsEnabled = m.CanRewrite;
			HintText.Text = m.HintText;
			HintText.Visibility = Vis(m.HintText.Length > 0);
			SplitNote.Text = m.SplitNoteText;
			SplitNote.Visibility = Vis(m.SplitNoteText.Length > 0);
			WritingLangNote.Text = m.WritingLangNoteText;
			// The note is hidden while the key-points form shows its own fields, even when the
			// model would otherwise show it.
			WritingLangNote.Visibility = Vis(m.ShowsWritingLangNote && !(m.CurrentForm == "keypoints" && m.Kp.Available && m.Kp.ShowsFields));

			// Streaming means busy with some partial text. For example, Busy with an empty Partial
			// shows StartingUp with the output hidden; once the first characters arrive, the
			// output and BusySpinner are shown instead.
			var editing = m.IsEditing;
			var working = m.Result == AppModel.ResultKind.Busy;
			var streaming = working && m.Partial.Length > 0;
			var showOutput = (!editing &&
				m.Result is AppModel.ResultKind.Done or AppModel.ResultKind.Canceled) || streaming;
			EmptyHint.Text = m.T("result_empty_hint");
			EmptyHint.Visibility = Vis(!editing && m.Result == AppModel.ResultKind.Empty);
			RewritingText.Text = m.T(m.Redoing ? "redo_busy" : "rewriting");
			StartingUp.Visibility = Vis(working && !streaming);
			OutputScroller.Visibility = Vis(showOutput);
			OutputText.Text = m.Partial;
			OutputText.Opacity = m.Result == AppModel.ResultKind.Canceled ? 0.6 : 1;
			FilesSync(m);
			DiffSync(m);
			// This keeps the latest streamed text in view on every sync during streaming.
			if (streaming) ScrollOutputToEnd();
			EditBox.Visibility = Vis(editing);
			EditBox.IsEnabled = !m.SavingEdit;
			if (editing) {
				// _wasEditing lets _edit.Reset run only on the first sync after editing begins,
				// not on later syncs of the same edit.
				if (!_wasEditing) _edit.Reset();
				_edit.ModelChanged();
			}
			_wasEditing = editing;
			MetaText.Text = m.MetaLine;
			MetaText.Visibility = Vis(!editing && m.MetaLine.Length > 0);

			// The notes are rebuilt from scratch on every sync, in a fixed order: edit error, stop
			// lines, warnings, then the remaining notes.
			Notes.Children.Clear();
			if (editing) {
				if (m.EditErrorText.Length > 0) Notes.Children.Add(Note(m.EditErrorText));
			} else {
				if (m.Result == AppModel.ResultKind.Canceled) {
					// The stopped screen (finished, paused, or single-model) has its own combined note.
					if (m.IsPartialRowScreen) {
						if (m.StoppedErrorLine.Length > 0) Notes.Children.Add(Note(m.StoppedErrorLine));
						if (m.SplitStoppedLine.Length > 0) Notes.Children.Add(Note(m.SplitStoppedLine));
						if (m.PartialRowNote.Length > 0) Notes.Children.Add(Note(m.PartialRowNote));
					} else {
						// Outside the partial-row screen, a canceled result always shows at least
						// one line: the stopped error when there is one, else the generic canceled
						// note.
						Notes.Children.Add(Note(m.StoppedErrorLine.Length > 0 ? m.StoppedErrorLine : m.T("canceled_note")));
						if (m.SplitStoppedLine.Length > 0) Notes.Children.Add(Note(m.SplitStoppedLine));
					}
					if (m.StopReasonLine.Length > 0) Notes.Children.Add(Note(m.StopReasonLine));
				}
				foreach (var line in m.WarnLines) Notes.Children.Add(Note(line));
				if (m.EditedNoteVisible) Notes.Children.Add(Note(m.T("edited_saved_note")));
				if (m.ProseNoteLine.Length > 0) Notes.Children.Add(Note(m.ProseNoteLine));
				if (m.ProfileChangedLine.Length > 0) Notes.Children.Add(Note(m.ProfileChangedLine));
				if (m.RedoLeftLine.Length > 0) Notes.Children.Add(Note(m.RedoLeftLine));
			}
			DoneButtons.Visibility = Vis(!editing && m.Result == AppModel.ResultKind.Done && !m.ResultIsError);
			CopyButton.Content = m.CopyButtonText;
			CopyButton.IsEnabled = m.CanCopy;
			AgainButton.Content = m.T("again_button");
			AgainButton.IsEnabled = m.CanAgain;
			RedoButton.Content = m.T("redo_button");
			RedoButton.IsEnabled = m.CanRedo;
			RedoButton.Visibility = Vis(m.RedoOffered);
			EditButton.Content = m.T("edit_button");
			EditButton.IsEnabled = m.CanEdit;
			// The buttons are laid out in a later dispatcher pass, and only while they are
			// visible.
			if (DoneButtons.Visibility == Visibility.Visible) DispatcherQueue.TryEnqueue(LayOutDoneButtons);
			BusyButtons.Visibility = Vis(working);
			BusySpinner.Visibility = Vis(streaming);
			CancelButton.Content = m.T("cancel_button");
			CancelButton.IsEnabled = m.CanCancel;
			EditButtons.Visibility = Vis(editing);
			SaveEditButton.Content = m.T("edit_save_button");
			SaveEditButton.IsEnabled = m.CanSaveEdit;
			CancelEditButton.Content = m.T("edit_cancel_button");
			CancelEditButton.IsEnabled = !m.SavingEdit;
			SaveSpinner.Visibility = Vis(m.SavingEdit);

			// An error result outside editing takes precedence over a stopped refusal key. When
			// there is neither, no refusal exit is shown.
			var exit = !editing && m.Result == AppModel.ResultKind.Done && m.ResultIsError
				? GuideRules.RefusalExitFor(m.ResultErrorKey, null, m.ResumeOffered)
				: !editing && m.StoppedRefusalKey != null
					? GuideRules.RefusalExitFor(m.StoppedRefusalKey, null, m.ResumeOffered)
					: GuideRules.RefusalExit.None;
			var resume = !editing && m.CanResume;
			var onStoppedScreen = !editing && m.OnStoppedScreen;
			var stoppedRedo = onStoppedScreen && m.RedoOffered;
			StoppedCopyButton.Content = m.CopyButtonText;
			StoppedCopyButton.IsEnabled = m.CanCopy;
			StoppedCopyButton.Visibility = Vis(onStoppedScreen);
			StoppedRedoButton.Content = m.T("redo_button");
			StoppedRedoButton.IsEnabled = m.CanRedo;
			StoppedRedoButton.Visibility = Vis(stoppedRedo);
			StoppedRow.Visibility = Vis(onStoppedScreen || resume);
			// The container is shown whenever any of the rows or buttons inside it can be shown.
			RefusalButtons.Visibility = Vis(exit != GuideRules.RefusalExit.None || resume || onStoppedScreen);
			RefusalRow.Visibility = Vis(exit != GuideRules.RefusalExit.None);
			ResumeButton.Content = m.T("split_resume_button");
			ResumeButton.Visibility = Vis(resume);
			RefusalAccountButton.Content = m.T("account_menu_open_page");
			RefusalAccountButton.Visibility = Vis(exit == GuideRules.RefusalExit.AccountPage);
			RefusalPurchaseButton.Content = m.T(m.PurchaseEntryKey);
			RefusalPurchaseButton.Visibility = Vis(exit is GuideRules.RefusalExit.PurchasePage or GuideRules.RefusalExit.ResumePage);
			RefusalGuideButton.Content = m.T("status_open_guide");
			RefusalGuideButton.Visibility = Vis(exit == GuideRules.RefusalExit.Guide);
			RefusalContactButton.Content = m.T("status_open_contact");
			RefusalContactButton.Visibility = Vis(exit == GuideRules.RefusalExit.ContactPage);

			HistoryTitle.Text = m.T("history_title");
			HistoryClear.Content = m.T("history_clear");
			HistoryClear.Visibility = Vis(!m.HistoryIsEmpty);
			HistoryEmpty.Text = m.T("history_empty");
			HistoryEmpty.Visibility = Vis(m.HistoryIsEmpty);
			HistoryList.Visibility = Vis(!m.HistoryIsEmpty);
			SyncSignIn();
		} finally {
			_syncing = false;
		}
	}

	/// <summary>
	/// Collapsed, unlike Hidden in other frameworks, also frees the control's layout space.
	/// </summary>
	private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>A warning or note as it is written on the status screen: quiet secondary text, not a tinted box.</summary>
	private TextBlock Note(string text) => new() {
		Text = text,
		Style = (Style)RootGrid.Resources["NoteStyle"],
	};

	/// <summary>
	/// The null arguments leave the horizontal offset and zoom as they are. The last argument turns
	/// off animation, so the view jumps straight to the bottom.
	/// </summary>
	private void ScrollOutputToEnd() =>
		OutputScroller.ChangeView(null, OutputScroller.ScrollableHeight, null, true);

	private void OnTabChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args) {
		if (_syncing) return;
		// With two tabs, any selection other than the onboarding tab counts as Rewrite.
		_model.Tab = sender.SelectedItem == TabOnboarding ? AppModel.AppTab.Onboarding : AppModel.AppTab.Rewrite;
	}

	private void OnDraftChanged(object sender, TextChangedEventArgs e) => _draft.BoxChanged();

	private void OnEditTextChanged(object sender, TextChangedEventArgs e) => _edit.BoxChanged();

	private void OnRewrite(object sender, RoutedEventArgs e) {
		KpFlushBoxes(); // a headline's text from this moment is what the rewrite uses
		// The draft box's pending text is pushed to the model before the rewrite starts, so the
		// model reads what is on screen now.
		_draft.Flush();
		_model.RewriteFromWindow();
	}

	private void OnAgain(object sender, RoutedEventArgs e) => _model.Again();

	private void OnResume(object sender, RoutedEventArgs e) => _model.ResumeRewrite();

	/// <summary>Redo button: the parts list when that asks, the question when it is one free revert, else straight in.</summary>
	private async void OnRedo(object sender, RoutedEventArgs e) {
		// This handler is async void, so any exception is caught and logged here by its type name
		// alone rather than left to escape.
		try {
			// The checks run in order: a part pick when the model offers one, then a whole-text
			// revert that needs confirming, else a direct redo with no part and no id.
			if (_model.RedoPick is {} pick) {
				await PickRedoPart(pick.Item1, pick.Item2);
			} else if (_model.RedoWholeToConfirm is {} revert) {
				if (await ConfirmRevert(new RevertAsk(revert, null, null))) _model.Redo(null, revert, true);
			} else {
				_model.Redo(null, null, false);
			}
		} catch (Exception error) {
			NativeLog.Write("redo: the list of pieces failed (" + error.GetType().Name + ")");
		}
	}

	/// <summary>The model asks before changing a sentence that was changed since: ask, then retry once, unlocked.</summary>
	private async void OnRevertAsked(RevertAsk ask) {
		try {
			// The retry passes true as the third argument, which the summary above calls unlocked.
			// Declining the question leaves the model unchanged.
			if (await ConfirmRevert(ask)) _model.Redo(ask.Part, ask.Id, true);
		} catch (Exception error) {
			NativeLog.Write("redo: the question about a correction failed (" + error.GetType().Name + ")");
		}
	}

	private void OnCancel(object sender, RoutedEventArgs e) => _model.CancelRewrite();

	private void OnCopy(object sender, RoutedEventArgs e) => _model.CopyOutput();

	private void OnBeginEdit(object sender, RoutedEventArgs e) => _model.BeginEdit();

	private void OnCancelEdit(object sender, RoutedEventArgs e) => _model.CancelEdit();

	private void OnSaveEdit(object sender, RoutedEventArgs e) => _model.SaveEdit();

	/// <summary>Rewrite from the source text, only while the button itself is shown and enabled.</summary>
	private void OnRewriteAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) {
		// The key press is marked handled even while the button is disabled or hidden, so it goes
		// no further either way.
		args.Handled = true;
		if (RewriteButton.IsEnabled && RewriteButton.Visibility == Visibility.Visible)
			OnRewrite(RewriteButton, new RoutedEventArgs());
	}

	/// <summary>Save the drawer's text, only while the save button is shown and enabled.</summary>
	private void OnSaveEditAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) {
		args.Handled = true;
		// Visibility is checked on the EditButtons container, because SaveEditButton itself is
		// never hidden here.
		if (SaveEditButton.IsEnabled && EditButtons.Visibility == Visibility.Visible) _model.SaveEdit();
	}

	private void OnUnload(object sender, RoutedEventArgs e) => _model.Unload();

	private void OnHistoryClick(object sender, ItemClickEventArgs e) {
		// Clicks on items that are not HistoryRow are ignored.
		if (e.ClickedItem is HistoryRow row) _model.Restore(row);
	}

	private async void OnClearHistory(object sender, RoutedEventArgs e) {
		// History is cleared only after the user confirms, and the clearing is awaited so it
		// finishes inside this handler.
		if (await Confirm(_model.T("history_clear_confirm"), null)) await _model.ClearHistoryConfirmed();
	}

	/// <summary>Back to the sign-in card.</summary>
	private void OnReopenSignIn(object sender, RoutedEventArgs e) => _model.ReopenSignIn();

	/// <summary>Opens the account page.</summary>
	private void OnOpenAccountPage(object sender, RoutedEventArgs e) => _model.OpenAccountPage();

	/// <summary>Opens the purchase page.</summary>
	private void OnOpenPurchasePage(object sender, RoutedEventArgs e) => _model.OpenPurchasePage();

	/// <summary>
	/// Opens the support page through the model, which is the same call pattern as the account and
	/// purchase handlers above.
	/// </summary>
	private void OnOpenSupportPage(object sender, RoutedEventArgs e) => _model.OpenSupportPage();
}
