using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using PelraTia.App.Services;

namespace PelraTia.App;

public sealed partial class MainWindow
{
    /// <summary>Picks input files and hands them to the run; only when files may start and no sign-in is open.</summary>
    private async Task PickAndAsk()
    {
        if (!_model.CanStartFiles || _signIn != null) return;
        // Starting files switches the view to the Rewrite tab first.
        if (_model.Tab != AppModel.AppTab.Rewrite) _model.Tab = AppModel.AppTab.Rewrite;
        List<string> files;
        try
        {
            // This picker takes no title of its own; the system's wording stands.
            var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(AppWindow.Id)
            {
                SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            };
            foreach (var ext in _model.FileExts) picker.FileTypeFilter.Add(ext);
            var picked = await picker.PickMultipleFilesAsync();
            // Entries without a file path are dropped; an empty or cancelled pick still goes on to
            // AskAndStart.
            files = picked.Select(r => r.Path).Where(p => !string.IsNullOrEmpty(p)).ToList();
        }
        catch (Exception ex)
        {
            NativeLog.Write($"files: picker failed ({ex.GetType().Name})");
            return;
        }
        await AskAndStart(files);
    }

    /// <summary>The Redo parts dialog loop. At most one at a time, and never over the sign-in dialog.</summary>
    private async Task PickRedoPart(string id, IReadOnlyList<RedoPart> parts)
    {
        if (_signIn != null || _redoPartsDialog != null) return;
        while (true)
        {
            int? chosen = null;
            ContentDialog? d = null;
            // A pick closes the list; the dialog's own buttons only ever cancel.
            d = RedoPartsDialog(parts, i => { chosen = i; d?.Hide(); });
            // The predicate keeps the dialog tied to this run; the loop then ends unless a part
            // was chosen through the callback.
            await ShowRedoDialog(d, () => _model.RedoPick?.Item1 == id);
            if (!chosen.HasValue) return;
            int part = chosen.GetValueOrDefault();
            // The pick must still belong to this run.
            if (_model.RedoPick is not { } cur || cur.Item1 != id) return;
            var seen = cur.Item2;
            var unit = seen.FirstOrDefault(p => p.I == part);
            // Only a part marked Edited needs the revert question; any other part, or an index not
            // found in the current pick, is redone straight away without reverting.
            if (unit is not { Edited: true }) { _model.Redo(part, id, false); return; }
            bool again = await ConfirmRevert(new RevertAsk(id, part, unit.RevertRun));
            if (again) { _model.Redo(part, id, true); return; }
            // Declined: reopen over the current parts.
            parts = seen;
        }
    }

    /// <summary>
    /// Shows a dialog unless another one is open; the main UI is frozen behind it while it shows.
    /// <paramref name="why"/> names it in the log; when <paramref name="withdrawn"/> fires, the
    /// dialog is put away as if cancelled.
    /// </summary>
    private async Task<ContentDialogResult> ShowOther(ContentDialog dialog, string? why = null, CancellationToken withdrawn = default)
    {
        if (!DialogRules.CanOpenAnother(_otherDialogs, _signIn != null))
        {
            NativeLog.Write("dialog: another dialog is open; the second one is not shown" + (why is null ? "" : " (" + why + ")"));
            return ContentDialogResult.None;
        }
        if (withdrawn.IsCancellationRequested) return ContentDialogResult.None;
        if (why != null) NativeLog.Write("dialog: shown for " + why);
        // The count rises before showing and falls in finally, so a failed or thrown show never
        // leaves the UI counting a dialog that is gone.
        _otherDialogs++;
        dialog.Language = AppLanguage.TypesettingTag;
        // The withdrawal can come from any thread; the dialog is the window's.
        using var withdrawal = withdrawn.Register(() => DispatcherQueue.TryEnqueue(dialog.Hide));
        try
        {
            return await dialog.ShowAsync();
        }
        catch (Exception ex) when (DialogRules.IsSecondDialogError(ex))
        {
            NativeLog.Write($"dialog: the dialog could not be shown ({ex.GetType().Name}); not retried");
            return ContentDialogResult.None;
        }
        finally
        {
            _otherDialogs--;
            Sync();
        }
    }

    /// <summary>Shows the sign-in dialog; if it cannot be shown, it is released so a later request can retry.</summary>
    private async void ShowSignIn(SignInDialog dialog)
    {
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            NativeLog.Write("signin: the dialog could not be shown (" + ex.GetType().Name + "); retrying");
            // Cleared only when this dialog is still the current one, so a newer sign-in dialog is
            // not released by an older failure.
            if (ReferenceEquals(_signIn, dialog)) _signIn = null;
        }
    }
}
