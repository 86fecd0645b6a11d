/*
 * Builds a dialog that lists the words an upload masked and the user's own mask words, and handles
 * adding files by drop, file picker or folder picker. MaskedDialog creates the controls, stores
 * them in a MaskedDialogState, wires their handlers, fills them with one Rebuild call and returns
 * the ContentDialog. Rebuild regenerates every text and both lists from the model's Upload, so it
 * can run again at any time. Model property changes queue a Rebuild only between the dialog's
 * Opened and Closed events. The drop and picker handlers gather non-empty paths and pass them to
 * AddFiles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using PelraTia.App.Services;

namespace PelraTia.App;

public sealed partial class OnboardingView : UserControl
{
    private sealed partial class MaskedDialogState
    {
        /// <summary>
        /// Reads all copy from m.Copy and all data from m.Upload, then rebuilds both lists from
        /// scratch. Every keep and remove button is disabled while m.MaskBusy is true.
        /// </summary>
        internal void Rebuild()
        {
            global::PelraTia.App.Services.Strings t = m.Copy;
            OnbUpload up = m.Upload;

            intro.Text = t.T("upload_masked_intro");
            stored.Text = t.T("upload_masked_stored_note");

            // Rebuild runs again on each model change, so the old rows must go first or they would
            // pile up.
            items.Children.Clear();
            // An empty list gets a placeholder line, and the loop below then adds nothing.
            if (up.MaskedItems.Count == 0)
            {
                items.Children.Add(new TextBlock
                {
                    Text = t.T("upload_masked_none"),
                    Foreground = secondary,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            for (int i = 0; i < up.MaskedItems.Count; i++)
            {
                OnbMaskedItem item = up.MaskedItems[i];
                // Each row has a star column for the word and its details, and an auto column for
                // the button.
                Grid row = new() { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel text = new() { Spacing = 2 };
                TextBlock wordText = new() { Text = item.W, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis };
                // Kept items are drawn in the secondary brush and get an extra note after the
                // count.
                if (item.Kept)
                {
                    wordText.Foreground = secondary;
                }
                text.Children.Add(wordText);

                StackPanel sub = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
                sub.Children.Add(KindChip(KindLabel(item.Kind)));
                sub.Children.Add(new TextBlock
                {
                    Text = t.Fill("upload_masked_count_pattern", ("n", Fmt.Count(item.N))),
                    Style = note,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                if (item.Kept)
                {
                    sub.Children.Add(new TextBlock
                    {
                        Text = t.T("upload_masked_kept"),
                        Style = note,
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                }
                text.Children.Add(sub);
                row.Children.Add(text);

                // The label follows item.Kept, and a click asks the model to flip it.
                Button btn = new() { Content = t.T(item.Kept ? "upload_masked_unkeep" : "upload_masked_keep"), IsEnabled = !m.MaskBusy };
                // The id follows the row's position, so the third row gets "masked-keep-2".
                AutomationProperties.SetAutomationId(btn, "masked-keep-" + i);
                // Joining the button label with the word gives each button a distinct accessible
                // name.
                AutomationProperties.SetName(btn, btn.Content + " " + item.W);
                // item is declared inside the loop, so each closure holds its own row's item. Kept
                // is read when the click happens.
                btn.Click += (_, _) => m.KeepMasked(item, !item.Kept);
                Grid.SetColumn(btn, 1);
                row.Children.Add(btn);
                items.Children.Add(row);
            }
            // When MaskedMore is 0 or less, the note is emptied and collapsed.
            more.Text = up.MaskedMore > 0 ? t.Fill("upload_masked_more_pattern", ("n", Fmt.Count(up.MaskedMore))) : "";
            more.Visibility = Vis(up.MaskedMore > 0);

            // 3. Add your own words
            wordsTitle.Text = t.T("upload_words_title");
            hint.Text = t.T("upload_words_hint");
            field.PlaceholderText = t.T("upload_words_placeholder");
            kindName.Content = KindLabel("name");
            kindCompany.Content = KindLabel("company");
            add.Content = t.T("upload_words_add");
            // Uses the trimmed field text. Field_TextChanged keeps this state in step between
            // rebuilds.
            add.IsEnabled = Word().Length > 0 && !m.MaskBusy;

            words.Children.Clear();
            if (up.MaskWords.Count == 0)
            {
                words.Children.Add(new TextBlock { Text = t.T("upload_words_none"), Style = note });
            }
            for (int i = 0; i < up.MaskWords.Count; i++)
            {
                OnbMaskWord w = up.MaskWords[i];
                // Three columns: the word, its kind chip and the remove button.
                Grid row = new() { ColumnSpacing = 8 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock
                {
                    Text = w.W,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 2,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                Border b = KindChip(KindLabel(w.Kind));
                Grid.SetColumn(b, 1);
                row.Children.Add(b);
                Button rm = new() { Content = t.T("upload_words_remove"), IsEnabled = !m.MaskBusy };
                AutomationProperties.SetAutomationId(rm, "masked-word-remove-" + i);
                AutomationProperties.SetName(rm, rm.Content + " " + w.W);
                // The click passes the word's own object to the model, not its position in the
                // list.
                rm.Click += (_, _) => m.RemoveMaskWord(w);
                Grid.SetColumn(rm, 2);
                row.Children.Add(rm);
                words.Children.Add(row);
            }

            // The refusal message is shown only when a refusal key is set and view._app is
            // non-null; otherwise the text stays empty and the block is hidden.
            refusal.Text = m.RefusalKey is { } rk && view._app != null ? m.ErrorLine(rk) : "";
            // Visibility follows the text, so an empty refusal takes no space.
            refusal.Visibility = Vis(refusal.Text.Length > 0);
        }

        /// <summary>
        /// Debounces the count of matches for the typed word. Each keystroke cancels the previous
        /// wait and starts a new token. If the user types "Ann" quickly, the waits for "A" and "An"
        /// are cancelled, and only "Ann" is sent to MaskedLeft 300 ms after the last key.
        /// </summary>
        internal async void Field_TextChanged(object sender, TextChangedEventArgs e)
        {
            pause?.Cancel();
            pause = new CancellationTokenSource();
            CancellationToken token = pause.Token;
            string w = Word();
            // An old count no longer matches the new text, so it is hidden at once.
            left.Visibility = Visibility.Collapsed;
            add.IsEnabled = w.Length > 0 && !m.MaskBusy;
            // Empty or whitespace-only text sends no query, and the count stays hidden.
            if (w.Length == 0)
            {
                return;
            }

            try
            {
                // A newer keystroke cancels this token, which ends the wait with
                // TaskCanceledException.
                await System.Threading.Tasks.Task.Delay(300, token);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                return;
            }
            int? n = await m.MaskedLeft(w);
            // A newer keystroke may arrive while MaskedLeft runs, so the token is checked again
            // after the await. A null result shows nothing.
            if (token.IsCancellationRequested || n == null)
            {
                return; // a superseded count must not overwrite the newer one
            }
            left.Text = m.Copy.Fill("upload_words_count_pattern", ("n", Fmt.Count(n.Value)));
            left.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shared by the add button and the Enter key. It does nothing for empty text or while the
        /// model is busy.
        /// </summary>
        internal void AddWord()
        {
            string w = Word();
            if (w.Length == 0 || m.MaskBusy)
            {
                return;
            }
            // A null IsChecked counts as unchecked, so the kind falls back to "name". ClearWord
            // goes to the model as a callback.
            m.AddMaskWord(w, kindCompany.IsChecked.GetValueOrDefault() ? "company" : "name",
                ClearWord);
        }

        /// <summary>
        /// Clearing the text fires Field_TextChanged, which cancels any pending count and hides it.
        /// </summary>
        internal void ClearWord()
        {
            field.Text = "";
            // At low priority the scroll runs after normal-priority work already queued, such as a
            // Rebuild that adds the new row. UpdateLayout makes ScrollableHeight include that row
            // before scrolling to the end.
            _ = view.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,
                () =>
                {
                    scroll.UpdateLayout();
                    scroll.ChangeView(null, scroll.ScrollableHeight, null);
                });
        }

        internal void AddWord_Click(object sender, RoutedEventArgs e)
        {
            AddWord();
        }

        internal void WordText_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == Windows.System.VirtualKey.Enter)
            {
                // Marking Enter handled stops it from routing further, for example to the dialog,
                // whose default button is Close.
                e.Handled = true;
                AddWord();
            }
        }

        internal void Follow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The event can be raised off the UI thread, so Rebuild is queued on the view's
            // dispatcher. Every property change rebuilds the whole dialog.
            _ = view.DispatcherQueue.TryEnqueue(Rebuild);
        }

        internal void Dialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // Subscribes the one delegate stored in follow, so Dialog_Closed can remove that same
            // instance.
            m.PropertyChanged += follow;
        }

        internal void Dialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
        {
            // Without this, the model would keep the closed dialog's state alive and keep
            // rebuilding it.
            m.PropertyChanged -= follow;
        }
    }

    /// <summary>
    /// The masked-words dialog: what the upload masked (each kept or masked again), and the user's
    /// own words to mask. A fresh dialog each time; it follows the model only while it is open.
    /// </summary>
    internal ContentDialog MaskedDialog()
    {
        // _m! assumes the model is set when the dialog is built. The brush and the NoteText style
        // are looked up once and shared by every row.
        MaskedDialogState d = new()
        {
            view = this,
            m = _m!,
            secondary = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            note = (Style)Resources["NoteText"],
        };
        StackPanel stack = new() { Spacing = 12 };
        // The scroll viewer wraps the whole stack and becomes the dialog's content, so long lists
        // scroll inside the dialog.
        d.scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsTabStop = false };
        d.intro = new TextBlock { TextWrapping = TextWrapping.Wrap };
        d.stored = new TextBlock { Style = d.note };
        d.items = new StackPanel { Spacing = 8 };
        d.more = new TextBlock { Style = d.note };
        d.wordsTitle = new TextBlock { Style = (Style)Resources["StrongText"] };
        d.hint = new TextBlock { Style = d.note };
        // A single-line field, so Enter reaches WordText_KeyDown instead of adding a line break.
        d.field = new TextBox { MaxLength = 60, AcceptsReturn = false };
        AutomationProperties.SetAutomationId(d.field, "masked-word-field");
        // A shared GroupName lets only one kind be checked at a time, and "name" starts checked.
        d.kindName = new RadioButton { GroupName = "masked-kind", IsChecked = true, MinWidth = 0 };
        d.kindCompany = new RadioButton { GroupName = "masked-kind", MinWidth = 0 };
        d.add = new Button();
        AutomationProperties.SetAutomationId(d.add, "masked-word-add");
        d.left = new TextBlock { Style = d.note, Visibility = Visibility.Collapsed };
        d.words = new StackPanel { Spacing = 6 };
        d.refusal = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = d.secondary };

        Grid entry = new() { ColumnSpacing = 8 };
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entry.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        entry.Children.Add(d.field);
        // Tab treats the two kind buttons as one stop, so the field and the add button are two
        // presses apart.
        StackPanel kind = new() { Orientation = Orientation.Horizontal, Spacing = 4, TabFocusNavigation = KeyboardNavigationMode.Local };
        kind.Children.Add(d.kindName);
        kind.Children.Add(d.kindCompany);
        Grid.SetColumn(kind, 1);
        entry.Children.Add(kind);
        Grid.SetColumn(d.add, 2);
        entry.Children.Add(d.add);
        // The order of this array is the order shown on screen. The thin Border is the divider
        // before the user's own words.
        foreach (UIElement e in new UIElement[] { d.intro, d.stored, d.items, d.more,
            new Border { Height = 1, Background = d.secondary, Opacity = 0.35 },
            d.wordsTitle, d.hint, entry, d.left, d.words, d.refusal })
        {
            stack.Children.Add(e);
        }

        d.field.TextChanged += d.Field_TextChanged;
        d.add.Click += d.AddWord_Click;
        d.field.KeyDown += d.WordText_KeyDown;
        // Kept as a field so that += and -= use the same delegate instance.
        d.follow = d.Follow_PropertyChanged;
        // Fills every text and list before the dialog is first shown, since the model subscription
        // starts only on Opened.
        d.Rebuild();

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Language = AppLanguage.TypesettingTag,
            Title = Typesetting.DialogTitle(d.m.Copy.T("upload_masked_title")),
            Content = d.scroll,
            CloseButtonText = d.m.Copy.T("upload_masked_close"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Following the model is tied to the dialog's open lifetime, because a fresh dialog is
        // built each time.
        dialog.Opened += d.Dialog_Opened;
        dialog.Closed += d.Dialog_Closed;
        return dialog;
    }

    // The other half of the dialog's state: what MaskedDialog builds, and the helpers Rebuild uses.
    private sealed partial class MaskedDialogState
    {
        internal OnboardingView view = null!;
        internal OnboardingModel m = null!;
        internal Brush secondary = null!;
        internal Style note = null!;
        internal ScrollViewer scroll = null!;
        internal TextBlock intro = null!, stored = null!, more = null!, wordsTitle = null!, hint = null!, left = null!, refusal = null!;
        internal StackPanel items = null!, words = null!;
        internal TextBox field = null!;
        internal RadioButton kindName = null!, kindCompany = null!;
        internal Button add = null!;
        // The pending count of the typed word; each keystroke cancels it.
        internal CancellationTokenSource? pause;
        internal PropertyChangedEventHandler? follow;

        // The label of a word's kind, "name" or "company".
        internal string KindLabel(string kind)
            => m.Copy.T(kind == "company" ? "masked_words_kind_company" : "masked_words_kind_name");

        // A small outlined chip with the kind's label.
        internal Border KindChip(string label) => new()
        {
            BorderBrush = secondary,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 0, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = label, Style = note },
        };

        // The typed word, trimmed.
        internal string Word() => field.Text.Trim();
    }

    /// <summary>
    /// Clears the drop highlight first, then ignores drops without a model or without storage
    /// items.
    /// </summary>
    private async void DropTarget_Drop(object sender, DragEventArgs e)
    {
        DropLit(false);
        if (_m == null || !e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            return;
        }
        // The deferral keeps the drag operation open while the items are read asynchronously. The
        // finally block completes it on success and on failure.
        global::Microsoft.UI.Xaml.DragOperationDeferral deferral = e.GetDeferral();
        List<string> paths;
        try
        {
            IReadOnlyList<global::Windows.Storage.IStorageItem> items =
                await e.DataView.GetStorageItemsAsync();
            // Items with no file system path are dropped from the list.
            paths = items.Select(i => i.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
        }
        catch (Exception ex)
        {
            NativeLog.Write("onb: drop failed (" + ex.GetType().Name + ")");
            return;
        }
        finally
        {
            deferral.Complete();
        }
        // AddFiles runs only after the deferral is complete and only when at least one path
        // remains.
        if (paths.Count > 0)
        {
            await _m.AddFiles(paths);
        }
    }

    /// <summary>
    /// The picker needs the hosting window's id, so it returns early without a model or a XamlRoot.
    /// Any exception is logged by its type name only.
    /// </summary>
    private async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (_m == null || XamlRoot == null)
        {
            return;
        }
        try
        {
            // A different file gets a fresh picker instance.
            Microsoft.Windows.Storage.Pickers.FileOpenPicker picker = new(
                XamlRoot.ContentIslandEnvironment.AppWindowId)
            {
                SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            };
            // "*" allows every file type, and the user may select several files.
            picker.FileTypeFilter.Add("*");
            IReadOnlyList<Microsoft.Windows.Storage.Pickers.PickFileResult> selected =
                await picker.PickMultipleFilesAsync();
            // As with drops, only results with a non-empty path are passed on.
            List<string> paths = selected.Select(r => r.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (paths.Count > 0)
            {
                await _m.AddFiles(paths);
            }
        }
        catch (Exception ex)
        {
            NativeLog.Write("onb: file chooser failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Picks one folder and passes its path to AddFiles as a one-element list. A null result or an
    /// empty path adds nothing.
    /// </summary>
    private async void UploadFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_m == null || XamlRoot == null)
        {
            return;
        }
        try
        {
            Microsoft.Windows.Storage.Pickers.FolderPicker picker = new(
                XamlRoot.ContentIslandEnvironment.AppWindowId);
            Microsoft.Windows.Storage.Pickers.PickFolderResult? res = await picker.PickSingleFolderAsync();
            if (res != null && !string.IsNullOrEmpty(res.Path))
            {
                await _m.AddFiles(new[] { res.Path });
            }
        }
        catch (Exception ex)
        {
            NativeLog.Write("onb: folder chooser failed (" + ex.GetType().Name + ")");
        }
    }
}
