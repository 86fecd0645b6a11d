/*
 * Builds two parts of the main window: a confirmation dialog for a files plan, and the keypoints
 * tool's mode switch, field boxes and preview. FilesConfirmDialog asks FilesRules which lines
 * apply to the plan and each file, and gets translated text from the model. KpSync copies keypoint
 * state from the model into the controls and raises the _syncingKpWay flag around its own radio
 * change, so OnKpModeChanged does not treat that change as a user choice. Before a change of way,
 * OnKpModeChanged writes the side being left back to the model: the field boxes through
 * KpFlushBoxes, or the draft.
 */
using System.Collections.Generic;
using System.Linq;
using PelraTia.App.Services;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;

namespace PelraTia.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The files confirm dialog: the plan's summary line, one row per file with
    /// its size line and notes, then the remaining-quota and limit notes.
    /// Nothing to do leaves only the close button.
    /// </summary>
    internal ContentDialog FilesConfirmDialog(FilesPlan plan)
    {
        AppModel m = _model;
        string unit = m.Limits.Unit;
        Brush secondary = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        StackPanel body = new() { Spacing = 12 };
        string? error = plan.Error;
        if (error != null)
        {
            // With an error, this paragraph is the whole body: no summary, file rows or quota
            // notes. The error passes through UnitKey, then FormKey with "draft", before
            // translation.
            body.Children.Add(FilesPara(m.T(m.FormKey(m.UnitKey(error), "draft")), false, null));
        }
        else
        {
            // When NothingToDo holds, the file rows are still listed, but the summary and every
            // note after the list are skipped.
            bool work = !FilesRules.NothingToDo(plan);
            // ConfirmBody can return null, and then no summary line is added.
            if (work && FilesRules.ConfirmBody(plan, unit) is { } summary)
            {
                body.Children.Add(FilesPara(FilesLineText(summary), false, null));
            }
            StackPanel rows = new() { Spacing = 6 };
            foreach (FilePlanRow file in plan.Files)
            {
                Grid row = new() { ColumnSpacing = 12, RowSpacing = 2 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBlock name = new()
                {
                    Text = file.Name,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap
                };
                // Excluded files stay in the list but are dimmed with the secondary brush.
                if (file.Excluded)
                {
                    name.Foreground = secondary;
                }
                // The name is trimmed with an ellipsis, so the full path is offered as a tooltip.
                ToolTipService.SetToolTip(name, file.Path);
                row.Children.Add(name);
                // Collects every text shown in the row so that a screen reader hears the row as
                // one name, joined with SpokenStop below.
                List<string> spoken = new() { file.Name };
                if (FilesRules.RowLine(file, unit) is { } rowLine)
                {
                    // The size line sits in the auto-width column. MaxWidth makes it wrap instead
                    // of squeezing the star-width name column.
                    TextBlock size = new()
                    {
                        Text = FilesLineText(rowLine),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Right,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        MaxWidth = 260,
                        Foreground = secondary
                    };
                    Grid.SetColumn(size, 1);
                    row.Children.Add(size);
                    spoken.Add(size.Text);
                }
                List<TextBlock> notes = new();
                // A reason takes precedence: a file with a reason never gets the unchanged note.
                // The cut note can appear alongside either one.
                string? reason = FilesRules.RowReason(file);
                if (reason != null)
                {
                    notes.Add(FilesRowNote(m.T(m.FormKey(m.UnitKey(reason), "draft")), "reason"));
                }
                else if (FilesRules.SavedAsIs(file))
                {
                    notes.Add(FilesRowNote(m.T("files_state_unchanged"), "unchanged"));
                }
                if (FilesRules.CutLine(file) is { } cut)
                {
                    notes.Add(FilesRowNote(FilesLineText(cut), "cut"));
                }
                // The name row plus one row per note.
                if (notes.Count > 0)
                {
                    // The loop uses <=, so two notes give three row definitions: row 0 for the
                    // name and size, and rows 1 and 2 for the notes.
                    for (int i = 0; i <= notes.Count; i++)
                    {
                        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    }
                }
                // Note i goes into grid row i + 1 and spans both columns, so notes sit under the
                // name and size rather than beside them.
                for (int i = 0; i < notes.Count; i++)
                {
                    Grid.SetRow(notes[i], i + 1);
                    Grid.SetColumnSpan(notes[i], 2);
                    row.Children.Add(notes[i]);
                    spoken.Add(notes[i].Text);
                }
                AutomationProperties.SetName(row, string.Join(m.Strings.SpokenStop, spoken));
                rows.Children.Add(row);
            }
            // The list scrolls inside a card capped at 220 pixels high, so a plan with many files
            // does not stretch the dialog.
            body.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                Child = new ScrollViewer
                {
                    Content = rows,
                    MaxHeight = 220,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(10, 10, 16, 10)
                }
            });
            if (work)
            {
                if (FilesRules.RemainingLine(plan, unit) is { } remaining)
                {
                    body.Children.Add(FilesPara(FilesLineText(remaining), true, null));
                }
                if (FilesRules.OverMonth(plan))
                {
                    body.Children.Add(FilesPara(m.T("files_confirm_over_month"), false, "over month"));
                }
                // OverTrial also needs the trial allowance left, which comes from the model's
                // status.
                if (FilesRules.OverTrial(plan, m.TrialLeftFromStatus))
                {
                    body.Children.Add(FilesPara(m.T("files_confirm_over_trial"), false, "over trial"));
                }
                body.Children.Add(FilesPara(m.T("files_confirm_note_save"), true, null));
                if (FilesRules.HasPdf(plan))
                {
                    body.Children.Add(FilesPara(m.T("files_confirm_note_pdf"), true, null));
                }
            }
        }
        // Computed again here because the error branch never sets work. An empty primary text
        // hides the start button, which leaves Close as the default.
        bool nothing = FilesRules.NothingToDo(plan);
        return new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = Typesetting.DialogTitle(m.T("files_confirm_title")),
            Content = body,
            PrimaryButtonText = nothing ? "" : m.T("files_confirm_start"),
            CloseButtonText = m.T(nothing ? "files_confirm_none_ok" : "files_confirm_cancel"),
            DefaultButton = nothing ? ContentDialogButton.Close : ContentDialogButton.Primary
        };
    }

    /// <summary>
    /// The mode switch (radios + replace note), shown only while the keypoints
    /// tool is on and offering its fields way.
    /// </summary>
    void KpSync(AppModel m)
    {
        KeypointFields kp = m.Kp;
        // Every visibility below depends on open: the keypoints form must be current and the tool
        // must be available.
        bool open = m.CurrentForm == "keypoints" && kp.Available;
        bool withFields = kp.CurrentWay == KeypointFields.Way.Fields;
        KpModeSwitch.Visibility = Vis(open);
        KpModeFieldsItem.Content = m.T("kp_mode_fields");
        KpModeFreeItem.Content = m.T("kp_mode_free");
        // The group's accessible name joins both option labels, such as "Fields / Free" in
        // English.
        AutomationProperties.SetName(KpModeRadios, m.T("kp_mode_fields") + " / " + m.T("kp_mode_free"));
        // Stable hooks for UI tests; the names stay translated.
        AutomationProperties.SetAutomationId(KpModeRadios, "kp-mode");
        AutomationProperties.SetAutomationId(KpModeFieldsItem, "kp-mode-fields");
        AutomationProperties.SetAutomationId(KpModeFreeItem, "kp-mode-free");
        KpModeRadios.IsEnabled = !m.Working;
        // The fields way maps to index 0 and the free way to index 1. OnKpModeChanged reads the
        // selected item's Tag rather than this index.
        int want = withFields ? 0 : 1;
        if (KpModeRadios.SelectedIndex != want)
        {
            // The flag makes OnKpModeChanged ignore the SelectionChanged raised by this
            // assignment, so syncing neither flushes nor switches the way again.
            _syncingKpWay = true;
            KpModeRadios.SelectedIndex = want;
            _syncingKpWay = false;
        }
        KpModeHint.Text = m.T(withFields ? "kp_mode_hint_fields" : "kp_mode_hint_free");
        KpConvertedNote.Text = m.T("kp_free_converted_note");
        KpConvertedNote.Visibility = Vis(open && kp.ConvertedNote);
        KpReplaceNote.Text = m.T("kp_replace_note");
        KpReplaceButton.Content = m.T("kp_replace_button");
        // The replace note and its button are always shown or hidden together.
        KpReplaceNote.Visibility = KpReplaceButton.Visibility = Vis(open && kp.ReplaceOffered);
        KpReplaceButton.IsEnabled = !m.Working;

        // The field boxes replace DraftBox. The early return skips building or updating any field
        // control while boxes are not shown.
        bool fields = open && kp.ShowsFields;
        KpWritingLangNote.Text = m.WritingLangNoteText;
        KpWritingLangNote.Visibility = Vis(fields && m.ShowsWritingLangNote);
        DraftBox.Visibility = Vis(!fields);
        KpFieldsHost.Visibility = Vis(fields);
        if (!fields)
        {
            return;
        }
        // Builds the field controls lazily, so the use and preview buttons can still be null
        // before the first build.
        BuildKpFieldsIfNeeded(m);
        if (_kpUseButton != null)
        {
            _kpUseButton.IsEnabled = !m.Working;
        }
        if (_kpPreviewButton != null)
        {
            _kpPreviewButton.Content = m.T(kp.PreviewShown ? "kp_preview_hide" : "kp_preview_show");
            // Once the preview button exists, its body, text and note are assumed to exist too.
            _kpPreviewBody!.Visibility = Vis(kp.PreviewShown);
            // A null Assembled counts as empty: the text is hidden and the empty note is shown.
            string assembled = kp.Assembled?.Text ?? "";
            _kpPreviewText!.Text = assembled;
            _kpPreviewText.Visibility = Vis(assembled.Length > 0);
            _kpPreviewNote!.Text = m.T(assembled.Length > 0 ? "kp_preview_note" : "kp_preview_empty");
        }
    }

    /// <summary>
    /// Writes every keypoint box's text back to the model under its field key.
    /// </summary>
    internal void KpFlushBoxes()
    {
        // Only TextBoxes directly inside the panel's StackPanel groups are read. Each box's string
        // Tag is its field key, and boxes without one are skipped.
        foreach (StackPanel group in KpFieldsPanel.Children.OfType<StackPanel>())
        {
            foreach (TextBox box in group.Children.OfType<TextBox>())
            {
                if (box.Tag is string key)
                {
                    // Newlines are normalised before storing, so the model never holds the box's
                    // raw line endings.
                    _model.Kp.SetValue(key, TextNorm.Newlines(box.Text));
                }
            }
        }
    }

    void OnKpReplace(object sender, RoutedEventArgs e)
    {
        _model.Kp.ReplaceWithAssembled();
    }

    /// <summary>
    /// The mode radio group, both ways in one control. Flushes the side being
    /// left first, then hands over.
    /// </summary>
    void OnKpModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by KpSync, and any selection that is not a RadioButton with a
        // string Tag.
        if (_syncingKpWay || KpModeRadios.SelectedItem is not RadioButton { Tag: string tag })
        {
            return;
        }
        // Any tag other than "free" is treated as the fields way.
        if (tag == "free")
        {
            // Flushing first puts typed box text into the model before GoFree takes over.
            KpFlushBoxes();
            _model.Kp.GoFree();
        }
        else
        {
            // The draft text is flushed before the switch, for the same reason in the other
            // direction.
            _draft.Flush();
            _model.Kp.GoFields();
        }
    }

}
