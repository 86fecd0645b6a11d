using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;
using static PelraTia.App.Services.AIConnect;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace PelraTia.App;

public sealed partial class MainWindow
{
  // Automation: the style switch's state for the shots — enabled or not, and its items with the
  // selected one starred.
  internal string StyleSwitchForShots() =>
      StyleSwitchRow.Visibility == Microsoft.UI.Xaml.Visibility.Visible
          ? (StyleSwitchBox.IsEnabled ? "on" : "off") + " [" + string.Join(" | ", StyleSwitchBox.Items.OfType<Microsoft.UI.Xaml.Controls.ComboBoxItem>().Select((item, i) => (i == StyleSwitchBox.SelectedIndex ? "* " : "") + item.Content)) + "]"
          : "hidden";

  // Automation: opens or closes the style switch's drop-down.
  internal void OpenStyleSwitchForShots(bool open) => StyleSwitchBox.IsDropDownOpen = open;

  // Automation: whether the trial bar is showing.
  internal bool TrialBarShownForShots => TrialBar.Visibility == Microsoft.UI.Xaml.Visibility.Visible;

  // The trial bar: the try-it label and the candidate choices when two or more are offered, and
  // the choose button. The radios are rebuilt only when the language or the candidate set changes,
  // so the choice being tried survives.
  private void SyncTrialBar(AppModel m)
  {
    var cs = m.TrialCandidates;
    TrialBar.Visibility = Vis(cs.Count > 0);
    if (cs.Count == 0) return;
    // The label and the choices only when more than one candidate is offered.
    var many = cs.Count >= 2;
    TrialTryLabel.Visibility = Vis(many);
    TrialChoices.Visibility = Vis(many);
    TrialTryLabel.Text = m.T("trial_try_label");
    TrialChooseButton.Content = m.T("trial_choose_button");
    TrialChooseButton.IsEnabled = m.CanChooseTried;
    // The rebuild key joins language and each candidate's profile and number, e.g. "en|a:1|b:2";
    // any change in order, count or language rebuilds the radios.
    var key = m.Strings.Language + "|" + string.Join("|", cs.Select(c => $"{c.Profile}:{c.N}"));
    // Selection changes raised while rebuilding or restoring the index are ignored by
    // OnTrialChoiceChanged, so they never reach the model as a user's choice.
    _syncingTrial = true;
    try
    {
      if (key != _trialBuilt)
      {
        _trialBuilt = key;
        TrialChoiceRadios.Items.Clear();
        // At least one column, so the grid never gets zero columns.
        TrialChoiceRadios.MaxColumns = Math.Max(1, cs.Count);
        var style = (Microsoft.UI.Xaml.Style)RootGrid.Resources["SegmentStyle"];
        foreach (var c in cs)
        {
          TrialChoiceRadios.Items.Add(new Microsoft.UI.Xaml.Controls.RadioButton
          {
            Content = m.CandidateLabel(c),
            Tag = c.Profile,
            Style = style,
          });
        }
        // Laid out after the new radios exist; measuring here would still see the old items.
        DispatcherQueue.TryEnqueue(LayOutTrialBar);
      }

      AutomationProperties.SetName(TrialChoiceRadios, m.T("trial_try_label"));
      // IndexOf yields -1 when nothing is tried or the tried profile is not offered, which clears
      // the radio selection.
      var idx = cs.Select(c => c.Profile).ToList().IndexOf(m.TriedProfile ?? "");
      // Setting the same index again would raise no useful change; skipping it avoids a needless
      // selection pass.
      if (TrialChoiceRadios.SelectedIndex != idx)
      {
        TrialChoiceRadios.SelectedIndex = idx;
      }

      // The choice cannot change while a run is working.
      TrialChoiceRadios.IsEnabled = !m.Working;
    }
    finally
    {
      _syncingTrial = false;
    }
  }

  private void OnTrialChoiceChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
  {
    // A null model or a change made by SyncTrialBar itself is not the user's pick.
    if (_syncingTrial || _model is not { } m) return;
    if (TrialChoiceRadios.SelectedItem is Microsoft.UI.Xaml.Controls.RadioButton rb && rb.Tag is string p)
    {
      // Only a change of the actual choice propagates.
      if (p != m.TriedProfile)
      {
        m.TryingProfile = p;
      }
    }
  }

  private void OnTrialBarSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => LayOutTrialBar();

  private void OnRootGridSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
  {
    LayOutTrialBar();
    LayOutDoneButtons();
    LayOutInputFormSwitch();
    LayOutQuotaNear();
  }

  // The input format switch: when its full labels do not fit the pane in one row, both segments
  // switch to the small segment style; widening past the regular width brings the regular style back.
  private void LayOutInputFormSwitch()
  {
    // Only a shown switch acts, and only once the grid has a width.
    if (InputFormSwitch.Visibility != Microsoft.UI.Xaml.Visibility.Visible || RootGrid.ActualWidth <= 0)
    {
      return;
    }

    // New labels (another language) are measured again at the regular size.
    var key = $"{InputFormPointsItem.Content}|{InputFormDraftItem.Content}";
    if (key != _inputFormLabels)
    {
      _inputFormLabels = key;
      // Reset to regular so the new labels are measured at full size before any shrinking.
      SetInputFormSize(false);
    }

    var inner = PaneInnerWidth;
    if (!_inputFormSmall)
    {
      // Measured with unbounded space while at the regular style, so the width is the full one-row
      // width of the labels.
      InputFormTrack.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
      // The regular width is kept so a later widening can be judged without switching back to
      // measure.
      _inputFormRegularWidth = InputFormTrack.DesiredSize.Width;
      if (_inputFormRegularWidth > inner)
      {
        SetInputFormSize(true);
      }
    }
    else if (_inputFormRegularWidth <= inner)
    {
      SetInputFormSize(false); // widening past the regular width brings the full label back.
    }
  }

  private void SetInputFormSize(bool small)
  {
    _inputFormSmall = small;
    var style = (Microsoft.UI.Xaml.Style)RootGrid.Resources[small ? "SegmentSmallStyle" : "SegmentStyle"];
    // The style is only assigned when it differs, so a layout pass does not re-apply the same
    // style on every size change.
    if (!ReferenceEquals(InputFormPointsItem.Style, style))
    {
      InputFormPointsItem.Style = style;
    }

    if (!ReferenceEquals(InputFormDraftItem.Style, style))
    {
      InputFormDraftItem.Style = style;
    }
  }

  // Automation: the input format switch's size step and the widths it decided on.
  internal string InputFormSizeForShots =>
      $"{(_inputFormSmall ? "small" : "regular")} (regular {_inputFormRegularWidth:0.#}, pane {PaneInnerWidth:0.#})";

  // The answer pane's inner width: half the grid (at least 320), less 36 for padding and track.
  private double PaneInnerWidth => Math.Max(320, (RootGrid.ActualWidth - 1) / 2) - 36;

  // The trial bar: one row when label, choices and button fit the pane; else the button below;
  // else the choices below the label and the button below them.
  private void LayOutTrialBar()
  {
    // Only a showing bar acts — a hidden bar's desired size is zero.
    if (TrialBar.Visibility != Microsoft.UI.Xaml.Visibility.Visible || RootGrid.ActualWidth <= 0)
    {
      return;
    }

    var inner = PaneInnerWidth;
    var unbounded = new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity);
    TrialTryLabel.Measure(unbounded);
    TrialChoices.Measure(unbounded);
    TrialChooseButton.Measure(unbounded);
    var labelW = TrialTryLabel.DesiredSize.Width;
    var choicesW = TrialChoices.DesiredSize.Width;
    var buttonW = TrialChooseButton.DesiredSize.Width;
    var gap = TrialBar.ColumnSpacing;

    // One row needs label, choices and button plus two gaps and 12 spare; e.g. pane 400 with label
    // 80, choices 180, button 90, gap 8 needs 378 and stays in one row.
    var oneRow = labelW + choicesW + buttonW + 2 * gap + 12 <= inner;
    // The wrapped layout only needs label and choices side by side; the button drops to the next
    // row.
    var wrappedRow = labelW + choicesW + gap <= inner;
    // Built before the layout is applied so automation can read the measured widths and the
    // decision even when nothing moves.
    TrialBarReport =
        $"pane {inner:0.#} wide (the bar's own {TrialBar.ActualWidth:0.#}); " +
        $"label {labelW:0.#}, choices {choicesW:0.#} (actual {TrialChoices.ActualWidth:0.#}), button {buttonW:0.#}; " +
        (oneRow ? "one row" : wrappedRow ? "button below" : "choices below");

    Grid.SetRow(TrialTryLabel, 0);
    Grid.SetColumn(TrialTryLabel, 0);
    Grid.SetColumnSpan(TrialTryLabel, wrappedRow ? 1 : 4);
    Grid.SetRow(TrialChoices, wrappedRow ? 0 : 1);
    Grid.SetColumn(TrialChoices, wrappedRow ? 1 : 0);
    Grid.SetColumnSpan(TrialChoices, wrappedRow ? 1 : 4);
    Grid.SetRow(TrialChooseButton, oneRow ? 0 : wrappedRow ? 1 : 2);
    Grid.SetColumn(TrialChooseButton, oneRow ? 3 : 0);
    Grid.SetColumnSpan(TrialChooseButton, oneRow ? 1 : 4);
    TrialChooseButton.HorizontalAlignment = oneRow
        ? Microsoft.UI.Xaml.HorizontalAlignment.Right
        : Microsoft.UI.Xaml.HorizontalAlignment.Left;
  }

  private void OnTrialChoose(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => _model.ChooseTriedCandidate();

  private void OnResultButtonsHostSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e) => LayOutDoneButtons();

  // The done buttons: one row when they fit the pane's inner width, else two per row.
  private void LayOutDoneButtons()
  {
    // Only a shown row acts (hidden rows' desired sizes are zero), and only once the grid has a width.
    if (DoneButtons.Visibility != Microsoft.UI.Xaml.Visibility.Visible || RootGrid.ActualWidth <= 0)
    {
      return;
    }

    // Only the shown buttons count.
    List<Microsoft.UI.Xaml.Controls.Button> shown =
        new[] { CopyButton, AgainButton, RedoButton, EditButton }
        .Where(b => b.Visibility == Microsoft.UI.Xaml.Visibility.Visible).ToList();
    var unbounded = new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity);
    var need = 0.0;
    foreach (var b in shown)
    {
      b.Measure(unbounded);
      need += b.DesiredSize.Width;
    }

    // Spacing counts only between buttons; with none shown the total stays zero.
    need += DoneButtons.ColumnSpacing * Math.Max(0, shown.Count - 1);
    // When paired, buttons fill two columns row by row: the third shown goes to row 1, column 0.
    var paired = need > PaneInnerWidth;
    for (var i = 0; i < shown.Count; i++)
    {
      Grid.SetRow(shown[i], paired ? i / 2 : 0);
      Grid.SetColumn(shown[i], paired ? i % 2 : i);
    }
  }

  private async void OnAiConnect(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
  {
    // While the sign-in is up no other dialog opens.
    if (_signIn is not null)
    {
      return; // one question at a time.
    }

    await ShowOther(AiConnectDialog());
  }

  // The Connect AI dialog: the one-button Claude write with its outcome, the manual steps with
  // the snippet to copy (expanded when byHand), and the notes. When nothing can be connected, one
  // sentence says so.
  internal ContentDialog AiConnectDialog(ClaudeOutcome? shown = null, bool byHand = false)
  {
    AppModel m = _model!;
    var body = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
    body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
    {
      Text = m.T("ai_connect_intro"),
      TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
      Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
    });
    // Either an unavailability reason or no current entry leaves only the one sentence, without
    // button or steps.
    if (AIConnect.Unavailable() is not null || AIConnect.Current() is not { } entry)
    {
      body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = m.T("ai_connect_unavailable"),
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
      });
    }
    else
    {
      var connect = new Microsoft.UI.Xaml.Controls.Button
      {
        Content = m.T("ai_connect_claude_button"),
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"],
        Padding = new Microsoft.UI.Xaml.Thickness(16, 6, 16, 6),
      };
      var ring = new Microsoft.UI.Xaml.Controls.ProgressRing { IsActive = false, Width = 20, Height = 20 };
      var write = new Microsoft.UI.Xaml.Controls.StackPanel
      {
        Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
        Spacing = 10,
      };
      write.Children.Add(connect);
      write.Children.Add(ring);
      body.Children.Add(write);
      body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = m.T("ai_connect_claude_hint"),
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
      });
      var outcome = new Microsoft.UI.Xaml.Controls.InfoBar
      {
        IsClosable = false,
        IsOpen = false,
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
      };
      // The outcome's sentence; only an opened bundle is good news, the others point at the
      // steps below.
      void Display(ClaudeOutcome o)
      {
        outcome.Message = m.T(AIConnect.OutcomeKey(o));
        outcome.Severity = o == ClaudeOutcome.Opened ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
        outcome.IsOpen = true;
        outcome.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
      }

      // A dialog reopened with an earlier outcome shows it at once.
      if (shown is not null)
      {
        Display(shown.Value);
      }

      body.Children.Add(outcome);
      connect.Click += async (_, _) =>
      {
        // One write at a time; the ring says it is on its way.
        connect.IsEnabled = false;
        ring.IsActive = true;
        ClaudeOutcome w;
        try
        {
          w = await AIConnect.ConnectClaudeAsync(m.T("ai_connect_claude_description"), AppLanguage.Current.Code);
        }
        catch (Exception ex)
        {
          // A click handler's throw would end the app; the dialog says it did not work instead.
          NativeLog.Write("ai connect: claude: the connect failed (" + ex.GetType().Name + ")");
          w = ClaudeOutcome.Failed;
        }
        finally
        {
          ring.IsActive = false;
          connect.IsEnabled = true;
        }

        // If the shell started again during the write, the tray icon is put back.
        Retray();
        Display(w);
      };

      // The manual steps: each a row with its number in the secondary color and the step's text beside it.
      var steps = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 6 };
      // Four steps, read from the keys ai_connect_step_1 to ai_connect_step_4.
      for (var n = 1; n <= 4; n++)
      {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        var number = new Microsoft.UI.Xaml.Controls.TextBlock
        {
          Text = n + ".",
          HorizontalTextAlignment = Microsoft.UI.Xaml.TextAlignment.Right,
          Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
        };
        var step = new Microsoft.UI.Xaml.Controls.TextBlock
        {
          Text = m.T("ai_connect_step_" + n),
          TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        };
        Grid.SetColumn(step, 1);
        row.Children.Add(number);
        row.Children.Add(step);
        steps.Children.Add(row);
      }

      var manual = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
      manual.Children.Add(steps);
      var snippet = AIConnect.Snippet(entry);
      var expander = new Microsoft.UI.Xaml.Controls.Expander
      {
        Header = new Microsoft.UI.Xaml.Controls.TextBlock
        {
          Text = m.T("ai_connect_manual_label"),
          TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        },
        Content = manual,
        IsExpanded = byHand,
        HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
      };
      var snippetBox = new Microsoft.UI.Xaml.Controls.TextBox
      {
        AcceptsReturn = true,
        IsReadOnly = true,
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
        IsSpellCheckEnabled = false,
        MinHeight = 190,
      };
      // The box shows the snippet with its line breaks as carriage returns; the copy button puts
      // the untouched snippet on the clipboard.
      snippetBox.Text = snippet.Replace("\n", "\r");
      Microsoft.UI.Xaml.Controls.ScrollViewer.SetVerticalScrollBarVisibility(snippetBox, Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto);
      manual.Children.Add(snippetBox);
      var copy = new Microsoft.UI.Xaml.Controls.Button { Content = m.T("ai_connect_copy") };
      copy.Click += (_, _) =>
      {
        var data = new DataPackage();
        data.SetText(snippet);
        Clipboard.SetContent(data);
      };
      manual.Children.Add(copy);
      body.Children.Add(expander);

      body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = m.T("ai_connect_note"),
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
      });
      body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = m.T("ai_connect_note_taskbar"),
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
      });
      body.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
      {
        Text = m.T("ai_connect_note_records"),
        TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
        Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
        Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
      });
    }

    return new ContentDialog
    {
      XamlRoot = Content!.XamlRoot,
      Language = AppLanguage.TypesettingTag,
      Title = Typesetting.DialogTitle(m.T("ai_connect_title")),
      Content = new Microsoft.UI.Xaml.Controls.ScrollViewer
      {
        Content = body,
        VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
      },
      CloseButtonText = SystemStrings.Ok,
      DefaultButton = ContentDialogButton.Close,
    };
  }

  // Asks whether to split the run into pieces of the given minutes; not asked while the sign-in is up.
  private async Task<bool> ConfirmSplit(int minutes)
  {
    // No split question while the sign-in is up; it counts as declined.
    if (_signIn is not null)
    {
      return false;
    }

    AppModel m = _model!;
    // The minutes are written with invariant culture so the pattern never gets locale digits.
    ContentDialog dlg = TwoButtonDialog(m.T("split_confirm_title"),
        m.Strings.Fill(m.FormKey("split_confirm_body_pattern"),
            ("min", minutes.ToString(System.Globalization.CultureInfo.InvariantCulture))),
        m.T("split_confirm_start"), m.T("split_confirm_cancel"), ContentDialogButton.Primary);
    return await ShowOther(dlg) == ContentDialogResult.Primary;
  }

  // The quit question; only Primary agrees.
  private async Task<bool> ConfirmQuit(QuitRules.Ask ask, string why, System.Threading.CancellationToken withdrawn = default)
  {
    return await ShowOther(QuitDialog(ask), why, withdrawn) == ContentDialogResult.Primary;
  }

  // The quit question's dialog: title and body by the kind of run that would end (the split
  // keys when the kind has none).
  internal ContentDialog QuitDialog(QuitRules.Ask ask)
  {
    AppModel m = _model!;
    (var titleKey, var bodyKey) = QuitRules.Keys(ask) ?? QuitRules.Keys(QuitRules.Ask.Split)!.Value;
    // Close is the default button, so Enter or Escape does not agree to quit.
    return TwoButtonDialog(m.T(titleKey), m.T(bodyKey), m.T(QuitRules.Buttons.Item1), m.T(QuitRules.Buttons.Item2), ContentDialogButton.Close);
  }

  // Whether an update (or the installer) may quit the app: yes when already quitting, when a quit
  // was agreed a moment ago, or when nothing would be ended; else the user is asked, unless a quit
  // question or another dialog is already up.
  internal async Task<bool> MayQuitForUpdateAsync(string asker, System.Threading.CancellationToken withdrawn = default)
  {
    // Already quitting means nothing is left to ask about.
    if (App.IsQuitting)
    {
      return true;
    }

    // One agreement a moment ago covers every asker in that window, so the user is not asked twice
    // for one update.
    if (App.UpdateQuitAgreed.Holds(System.DateTime.UtcNow))
    {
      NativeLog.Write("quit: WinSparkle's quit was agreed a moment ago; " + asker + " is not asked about again");
      return true;
    }

    var ask = _model!.QuitAsk;
    if (ask == QuitRules.Ask.Plain)
    {
      return true; // nothing would be ended.
    }

    // The installer has its own path, before the check for a quit question already up.
    if (asker == App.QuitAsker.Installer)
    {
      return await MayQuitForInstallerAsync(withdrawn);
    }

    // Only one quit question at a time; a second asker is refused and may ask again.
    if (_askingToQuit)
    {
      NativeLog.Write("quit: " + asker + " asks while a quit question is up; that one decides (no for now)");
      return false;
    }

    // The decision depends on other dialogs being open and on the sign-in being up.
    switch (DialogRules.ForInstaller(false, _otherDialogs, _signIn is not null))
    {
      case DialogRules.InstallerPath.PutSignInAwayThenAsk:
        // The sign-in is put away first so the quit question can show; if it will not go, the
        // answer is no.
        if (!await ParkSignInForQuit())
        {
          NativeLog.Write("quit: the sign-in did not go away for " + asker + "; no for now");
          return false;
        }

        var yes = false;
        try
        {
          yes = await AskToQuitFor(asker, ask, withdrawn);
        }
        finally
        {
          // On a no, or on an exception, the sign-in is brought back; on a yes it stays away since
          // the app is quitting.
          if (!yes)
          {
            UnparkSignIn();
          }
        }

        return yes;
      case DialogRules.InstallerPath.WaitForOthers:
        NativeLog.Write("quit: " + asker + " asks while another dialog is up; no for now (offered again later)");
        return false;
      default:
        return await AskToQuitFor(asker, ask, withdrawn);
    }
  }

  // Asks the quit question for an asker; an agreement that counts is recorded for later askers.
  private async Task<bool> AskToQuitFor(string asker, QuitRules.Ask ask, System.Threading.CancellationToken withdrawn)
  {
    // Marks the question as up so concurrent askers get no instead of a second dialog; the finally
    // always clears it.
    _askingToQuit = true;
    try
    {
      var answer = await ConfirmQuit(ask,
          ask == QuitRules.Ask.Files ? asker + ", which would end a file run" : asker + ", which would end a run in pieces", withdrawn);
      // Only answers that QuitRules says count are recorded, which lets a short window of later
      // askers pass without asking.
      if (QuitRules.RecordsAgreement(ask, answer))
      {
        App.UpdateQuitAgreed.Agree(System.DateTime.UtcNow);
      }

      return answer;
    }
    finally
    {
      _askingToQuit = false;
    }
  }
}
