using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelraTia.App.Services;

namespace PelraTia.App;

public sealed partial class MainWindow : Window
{
    // Whether the installer (Setup or the uninstaller) may put the app down. A quit already
    // agreed is used without asking again; a quit question or another dialog on screen is
    // waited out; the sign-in is put away before the question is asked. A request the
    // installer withdraws while the app waits is answered no.
    private async Task<bool> MayQuitForInstallerAsync(CancellationToken withdrawn)
    {
        DialogRules.InstallerPath? waiting = null;
        QuitRules.Ask ask;
        while (true)
        {
            if (withdrawn.IsCancellationRequested)
            {
                NativeLog.Write("quit: the installer withdrew its request while the app waited; no");
                return false;
            }
            // A quit already under way, or an update quit agreed and still holding now, needs no
            // question.
            if (App.IsQuitting)
                return true;
            if (App.UpdateQuitAgreed.Holds(DateTime.UtcNow))
                return true;
            ask = _model.QuitAsk;
            if (ask == QuitRules.Ask.Plain)
            {
                // Only logs when an earlier pass was waiting; with no quit to ask, the installer
                // gets yes.
                if (waiting.HasValue)
                    NativeLog.Write("quit: nothing is on its way any more; the installer (Setup or the uninstaller): yes");
                return true;
            }
            var path = DialogRules.ForInstaller(_askingToQuit, _otherDialogs, _signIn != null);
            // Having waited on an open quit question, its closing with anything other than an
            // agreed quit means the user said no, and that answer is passed on rather than asking
            // again.
            if (waiting == DialogRules.InstallerPath.WaitForQuitQuestion
                && path != DialogRules.InstallerPath.WaitForQuitQuestion)
            {
                NativeLog.Write("quit: the quit question the installer (Setup or the uninstaller) waited on was answered no; the installer is told");
                return false;
            }
            if (path == DialogRules.InstallerPath.PutSignInAwayThenAsk)
            {
                if (await ParkSignInForQuit())
                    break;
                NativeLog.Write("quit: the sign-in did not go away for the installer (Setup or the uninstaller); waiting");
                // Marks the wait so that a later path change is logged as what was waited on
                // having closed.
                waiting = DialogRules.InstallerPath.WaitForOthers;
            }
            else if (path == DialogRules.InstallerPath.WaitForQuitQuestion
                || path == DialogRules.InstallerPath.WaitForOthers)
            {
                // The log line and the bring-to-front run once per kind of wait, not on every poll
                // step.
                if (waiting != path)
                {
                    NativeLog.Write(path == DialogRules.InstallerPath.WaitForQuitQuestion
                        ? "quit: the installer (Setup or the uninstaller) asks while a quit question is up; its answer is the installer's (the installer's wait is held)"
                        : "quit: the installer (Setup or the uninstaller) asks while another dialog is up; the window is forward with it, and the question waits for it to close (the installer's wait is held)");
                    if (path == DialogRules.InstallerPath.WaitForOthers)
                        BringToFront("the installer (Setup or the uninstaller), with another dialog up");
                    waiting = path;
                }
            }
            else
            {
                if (waiting.HasValue)
                    NativeLog.Write("quit: what the installer (Setup or the uninstaller) waited on has closed; the question now");
                return await AskToQuitFor(App.QuitAsker.Installer, ask, withdrawn);
            }
            // A withdrawal during the delay ends the wait early; the exception is swallowed so the
            // loop's top check turns it into a no and logs it.
            try
            {
                await Task.Delay(InstallerWaitStep, withdrawn);
            }
            catch (OperationCanceledException)
            {
            }
        }
        // Reached only by the break above, once the sign-in was parked; the sign-in is brought
        // back unless the answer is yes, including when the question throws or is withdrawn.
        var yes = false;
        try
        {
            yes = await AskToQuitFor(App.QuitAsker.Installer, ask, withdrawn);
        }
        finally
        {
            if (!yes)
                UnparkSignIn();
        }
        return yes;
    }

    /// <summary>
    /// Marks the app as quitting before hiding, so checks of App.IsQuitting hold even if hiding
    /// fails; a failure to hide is logged and the quit goes on.
    /// </summary>
    internal void HideForQuit()
    {
        App.BeginQuit();
        try
        {
            AppWindow.Hide();
        }
        catch (Exception e)
        {
            NativeLog.Write("quit: the window could not be hidden (" + e.GetType().Name + ")");
        }
    }

    // Ask before a revert; false while the sign-in or a redo dialog is already up.
    private async Task<bool> ConfirmRevert(RevertAsk ask)
    {
        // A sign-in or another redo dialog already up blocks this one, and the revert counts as
        // declined.
        if (_signIn != null || _redoPartsDialog != null)
            return false;
        var model = _model;
        var dialog = TwoButtonDialog(model.T("redo_revert_title"), model.RevertBodyText(ask),
            model.T("redo_revert_confirm"), model.T("cancel_button"), ContentDialogButton.Close);
        // The validity check stays with the dialog so the ask can be judged again while it is
        // open; only the primary button confirms, and Cancel is the default.
        return await ShowRedoDialog(dialog, () => model.RedoAskStillValid(ask)) == ContentDialogResult.Primary;
    }

    // A redo dialog is held, with the check of whether it still applies, for as long as it is open.
    private async Task<ContentDialogResult> ShowRedoDialog(ContentDialog dialog, Func<bool> stillValid)
    {
        // Closed clears the fields as soon as the dialog goes; the finally below clears them again
        // when showing throws or ends.
        dialog.Closed += (_, _) =>
        {
            _redoPartsDialog = null;
            _redoDialogValid = null;
        };
        _redoPartsDialog = dialog;
        _redoDialogValid = stillValid;
        try
        {
            return await ShowOther(dialog);
        }
        finally
        {
            _redoPartsDialog = null;
            _redoDialogValid = null;
        }
    }

    internal Microsoft.UI.Xaml.Controls.ContentDialog RedoPartsDialog(
        IReadOnlyList<RedoPart> parts, Action<int> onPick)
    {
        var model = _model;
        var list = new StackPanel { Spacing = 4 };
        foreach (var part in parts)
        {
            var title = new TextBlock
            {
                Text = model.RedoPartRowText(part),
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var left = new TextBlock
            {
                Text = model.RedoPartLeftText(part),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // an edited part says so, where the pick is, so its unedited copy is not taken for this one
            var edited = part.Edited
                ? new TextBlock { Text = model.T("redo_part_edited_tag"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center }
                : null;
            var group = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(16, 0, 0, 0),
            };
            if (edited != null)
                group.Children.Add(new Border
                {
                    Child = edited,
                    Padding = new Thickness(6, 1, 6, 2),
                    CornerRadius = new CornerRadius(9),
                    VerticalAlignment = VerticalAlignment.Center,
                    // a translucent grey wash, so the tag reads over the row's fill
                    Background = new SolidColorBrush(ColorHelper.FromArgb(38, 128, 128, 128)),
                });
            group.Children.Add(left);
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The title fills the star column and trims with an ellipsis; the tag and left count
            // sit in the auto column at the right, so they are never cut off.
            Grid.SetColumn(group, 1);
            content.Children.Add(title);
            content.Children.Add(group);
            // The index is copied per part so each button's handler passes its own part.
            var number = part.I;
            var button = new Button
            {
                Content = content,
                IsEnabled = part.Left > 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            // The accessible name joins the same visible texts, with the edited tag only when
            // shown.
            AutomationProperties.SetName(button,
                title.Text + " " + (edited == null ? "" : edited.Text + " ") + left.Text);
            button.Click += (_, _) => onPick(number);
            list.Children.Add(button);
        }
        return new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = Typesetting.DialogTitle(model.T("redo_part_title")),
            Content = new ScrollViewer { Content = list, MaxHeight = 320 },
            CloseButtonText = model.T("cancel_button"),
            DefaultButton = ContentDialogButton.Close,
        };
    }

    // A ContentDialog with a title, a wrapped body, a primary and a close button.
    internal Microsoft.UI.Xaml.Controls.ContentDialog TwoButtonDialog(
        string title, string body, string primary, string close,
        ContentDialogButton defaultButton = ContentDialogButton.Close)
    {
        return new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = Typesetting.DialogTitle(title),
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            CloseButtonText = close,
            DefaultButton = defaultButton,
        };
    }

    // A yes / no the app asks: one content dialog with an Ok primary and a Cancel close.
    // False while the sign-in is showing, and the action then does not proceed.
    private async Task<bool> ConfirmChoice(string title, string body)
    {
        if (_signIn != null)
            return false;
        return await ShowOther(ChoiceDialog(title, body)) == ContentDialogResult.Primary;
    }

    // The yes / no dialog: the title, the body, Ok and Cancel.
    internal Microsoft.UI.Xaml.Controls.ContentDialog ChoiceDialog(string title, string body)
    {
        return new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = Typesetting.DialogTitle(title),
            Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = SystemStrings.Ok,
            CloseButtonText = SystemStrings.Cancel,
            DefaultButton = ContentDialogButton.Close,
        };
    }

    // A message dialog with nothing to ask: the content, then Ok. Not shown while the
    // sign-in is on screen.
    private async Task ShowNoticeDialog(string key, bool warning)
    {
        // Skipped entirely while the sign-in is up; the window is brought forward only when the
        // notice will show.
        if (_signIn != null) return;
        BringToFront("a second launch");
        await ShowOther(NoticeDialog(key, warning));
    }

    // The notice dialog. Content: the message, and when warning the error glyph with the
    // message beside it.
    internal Microsoft.UI.Xaml.Controls.ContentDialog NoticeDialog(string key, bool warning)
    {
        var message = new TextBlock { Text = _model.T(key), TextWrapping = TextWrapping.Wrap };
        UIElement content = message;
        if (warning)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(new FontIcon
            {
                Glyph = "\uE7BA", // Warning
                FontSize = 22,
                Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"],
                VerticalAlignment = VerticalAlignment.Top,
            });
            Grid.SetColumn(message, 1);
            row.Children.Add(message);
            content = row;
        }
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Content = content,
            CloseButtonText = SystemStrings.Ok,
            DefaultButton = ContentDialogButton.Close,
        };
        return dialog;
    }

    // The start-up problem, shown with its lines unless the sign-in is up or the app is quitting.
    private async Task ShowStartupProblem(IReadOnlyList<string> lines)
    {
        // Nothing is shown while the sign-in is up or once quitting began.
        if (_signIn != null || App.IsQuitting) return;
        BringToFront("a start-up that failed");
        await ShowOther(StartupProblemDialog(lines));
    }

    // The start-up notice dialog. Content: the error glyph, the message, then the lines
    // underneath.
    internal Microsoft.UI.Xaml.Controls.ContentDialog StartupProblemDialog(IReadOnlyList<string> lines)
    {
        var dialog = NoticeDialog("status_error_generic", warning: true);
        // Relies on NoticeDialog with warning giving a Grid with the glyph and one TextBlock; the
        // message is moved into a stack in column 1 so the lines sit beneath it. With any other
        // shape the plain notice is returned.
        if (dialog.Content is Grid row)
        {
            // The FontIcon is not a TextBlock, so the first TextBlock is the message.
            var text = row.Children.OfType<TextBlock>().FirstOrDefault();
            if (text != null)
            {
                var stack = new StackPanel { Spacing = 8 };
                Grid.SetColumn(stack, 1);
                row.Children.Remove(text);
                stack.Children.Add(text);
                // selectable, so the lines can be copied
                stack.Children.Add(new TextBlock
                {
                    Text = string.Join("\n", lines),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                });
                row.Children.Add(stack);
            }
        }
        return dialog;
    }

    // The selected text of the focused text control, or null.
    private string? SelectedTextInWindow()
    {
        // Null before the content has a XamlRoot; a focused element of any other type also gives
        // null.
        var focused = Content?.XamlRoot == null
            ? null
            : FocusManager.GetFocusedElement(Content.XamlRoot);
        return focused switch
        {
            TextBox box => box.SelectedText,
            TextBlock block => block.SelectedText,
            RichTextBlock rich => rich.SelectedText,
            _ => null,
        };
    }

    // Paste text into the focused, editable text box, replacing its selection. Returns
    // whether the text went in.
    private bool PasteIntoFocusedBox(string text)
    {
        var root = Content?.XamlRoot;
        if (root == null || App.IsQuitting) return false;
        var box = FocusManager.GetFocusedElement(root) as TextBox;
        // Read-only, disabled or unfocused boxes take nothing and report false.
        if (box == null || box.IsReadOnly || !box.IsEnabled)
            return false;
        // Checked before touching the box so composing input is never replaced.
        if (_model.InputIsComposing)
            return false; // an edit in progress: never pasted into, whatever the box is
        // a single-line box takes one line only; a multi-line one keeps the lines
        var lines = TextNorm.Newlines(text);
        // A multi-line paste into a single-line box is refused outright, not cut down to its first
        // line.
        if (!box.AcceptsReturn && lines.Contains('\n'))
            return false; // a single-line box is never sent the clipboard's line feeds
        // Setting SelectedText replaces the selection, or inserts at the caret when nothing is
        // selected.
        box.SelectedText = lines.Replace("\n", "\r"); // the keyboard's Enter is this \r in a RichEdit
        return true;
    }

    // How many dialogs shown through ShowOther are open right now.
    internal int OtherDialogsOpen => _otherDialogs;
}
