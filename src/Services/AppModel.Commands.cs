/*
 * Drives the rewrite work against a server backend. Startup loads config and strings off the UI
 * thread, then either connects to a configured server URL or starts a bundled local server,
 * restarting it while a restart budget allows. Each connection runs a one-second status poll that
 * adopts snapshots, reads history, checks training and takes inbox texts. Rewrite, Again, Resume
 * and Redo all reset the pane through BeginRun and send through Submit, and StartResultPolling
 * then reads the job until it ends. The _backend reference is what every async loop and posted
 * callback compares against, so replacing or clearing it ends work tied to the old connection.
 * Background work reaches UI state only through Post, and result-field setters refresh the many
 * derived flags through RaiseResultFlags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;

namespace PelraTia.App.Services;

/// <summary>Polling, the Rewrite/Cancel/Copy/History commands, and small helpers.</summary>
public sealed partial class AppModel
{
    /// <summary>
    /// True only when a backend exists and nothing else holds the pane: no run, no split question
    /// and no file run. The keypoint builder must not have ruled the fields too short or too long,
    /// the measured input must fall inside the form's range, and the server must report ready or
    /// idle. An idle engine is loaded on demand by Rewrite.
    /// </summary>
    public bool CanRewrite
    {
        get
        {
            if (Working || SplitChecking || _backend == null || FilesBusy) return false;
            if (FieldsVerdict is "too_short" or "too_long") return false;
            var n = InputLength;
            // The range depends on the form, so switching form can flip this without the text
            // changing; if the range were 50..30000, an input of 49 units would return false here.
            var (min, max) = Limits.RewriteRange(CurrentForm);
            if (n < min || n > max) return false;
            // A null Status, before the first poll, also gives false through the null-conditional
            // pattern.
            return Status?.State is "ready" or "idle";
        }
    }

    public ResultKind Result
    {
        get => _result;
        // Also refreshes the status line, because a Busy result with several chunks shows progress
        // there, and every command flag that reads the result kind.
        private set { Set(ref _result, value); Raise(nameof(StatusLine)); RaiseResultFlags(); }
    }

    /// <summary>
    /// The text shown in the result pane. While busy it is the streamed text, when done the output,
    /// and on a stopped screen the kept text. After a failure it is the translated error line.
    /// CopyOutput copies this.
    /// </summary>
    public string Partial
    {
        get => _partial;
        private set => Set(ref _partial, value);
    }

    public int Chunk
    {
        get => _chunk;
        // Chunk, Chunks and EtaSec come from each running poll and feed the progress wording of
        // StatusLine, which only appears when Chunks is above one.
        private set { Set(ref _chunk, value); Raise(nameof(StatusLine)); }
    }

    public int Chunks
    {
        get => _chunks;
        private set { Set(ref _chunks, value); Raise(nameof(StatusLine)); }
    }

    public int? EtaSec
    {
        get => _etaSec;
        private set { Set(ref _etaSec, value); Raise(nameof(StatusLine)); }
    }

    /// <summary>
    /// Raw warning codes from the server; WarnLines turns them into display text.
    /// </summary>
    public IReadOnlyList<string> Warns
    {
        get => _warns;
        private set => Set(ref _warns, value);
    }

    public int Regen
    {
        get => _regen;
        // MetaLine shows this count only when it is above zero.
        private set => Set(ref _regen, value);
    }

    public double TookSec
    {
        get => _tookSec;
        private set => Set(ref _tookSec, value);
    }

    /// <summary>
    /// When true, Result is Done but Partial holds an error message, so every Done-based gate in
    /// this class also checks this flag.
    /// </summary>
    public bool ResultIsError
    {
        get => _resultIsError;
        private set { Set(ref _resultIsError, value); RaiseResultFlags(); }
    }

    /// <summary>
    /// The key behind an error screen, kept so ForgetWritingPanes can leave a sign-in error
    /// visible.
    /// </summary>
    public string? ResultErrorKey
    {
        get => _resultErrorKey;
        private set => Set(ref _resultErrorKey, value);
    }

    /// <summary>
    /// Set after a saved manual edit or restored from a history row; an edited result turns the
    /// diff view off.
    /// </summary>
    public bool ResultEdited
    {
        get => _resultEdited;
        private set { Set(ref _resultEdited, value); RaiseResultFlags(); }
    }

    /// <summary>
    /// Before/after pairs used only by the diff view; the flags are raised only when Set reports a
    /// real change of the list.
    /// </summary>
    public IReadOnlyList<DiffPair> ResultPairs
    {
        get => _resultPairs;
        private set { if (Set(ref _resultPairs, value)) RaiseResultFlags(); }
    }

    /// <summary>
    /// The person's toggle; DiffPairRuns is re-raised when it flips, but it yields runs only while
    /// CanShowDiff also holds.
    /// </summary>
    public bool ShowDiff
    {
        get => _showDiff;
        set { if (Set(ref _showDiff, value)) Raise(nameof(DiffPairRuns)); }
    }

    /// <summary>
    /// Diffs are offered only for a successful, unedited result that has pairs, is not in the
    /// keypoints form and is not being edited.
    /// </summary>
    public bool CanShowDiff
        => Result == ResultKind.Done && !ResultIsError && !ResultEdited && ResultPairs.Count > 0 && !IsEditing && ResultForm != "keypoints";

    /// <summary>
    /// Recomputes the runs of every pair on each read and returns an empty list when the diff is
    /// off or not allowed, so each read gets a new list.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<TextDiff.Run>> DiffPairRuns
    {
        get
        {
            if (!ShowDiff || !CanShowDiff) return new List<IReadOnlyList<TextDiff.Run>>();
            return ResultPairs.Select<DiffPair, IReadOnlyList<TextDiff.Run>>(p => TextDiff.Runs(p.Before, p.After)).ToList();
        }
    }

    /// <summary>
    /// Joins the optional time note and regen note with a space. For TookSec 3.2 and Regen 0 only
    /// the took note appears, and a non-Done or error result gives an empty string.
    /// </summary>
    public string MetaLine
    {
        get
        {
            if (Result != ResultKind.Done || ResultIsError) return "";
            var parts = new List<string>();
            if (TookSec > 0) parts.Add(Strings.Fill("took_pattern", ("sec", Fmt.Seconds(TookSec))));
            if (Regen > 0) parts.Add(Strings.Fill("regen_note_pattern", ("n", Regen.ToString(CultureInfo.InvariantCulture))));
            return string.Join(' ', parts);
        }
    }

    /// <summary>
    /// Warnings are translated only on a successful result, through WarnCopyKeys, which drops
    /// unknown codes and keys the catalogue lacks.
    /// </summary>
    public IReadOnlyList<string> WarnLines
        => Result == ResultKind.Done && !ResultIsError
            ? WarnCopyKeys(Warns, ResultForm, Strings.Has).Select(T).ToList()
            : new List<string>();

    /// <summary>
    /// RefreshHistory rebuilds this collection in place with at most five rows.
    /// </summary>
    public ObservableCollection<HistoryRow> History
    {
        get => _history;
        private set => Set(ref _history, value);
    }

    public bool Copied
    {
        get => _copied;
        // Also switches the copy button label; CopyOutput sets it and its timer clears it.
        private set { Set(ref _copied, value); Raise(nameof(CopyButtonText)); }
    }

    public string CopyButtonText => T(Copied ? "copied" : "copy_button");

    /// <summary>
    /// The job on screen. It is null between BeginRun and the server's answer and on a restored
    /// history row. Submit sets it only while the backend is unchanged, and most commands key on
    /// it.
    /// </summary>
    public string? JobId
    {
        get => _jobId;
        private set { Set(ref _jobId, value); RaiseResultFlags(); }
    }

    /// <summary>
    /// The sleep guard is held while a rewrite works. When the run ends it is released only if a
    /// file run is not also holding it, so both users share one guard.
    /// </summary>
    public bool Working
    {
        get => _working;
        private set
        {
            // Hold and Release run only on a real change, so setting the same value twice does not
            // hold or release again.
            if (Set(ref _working, value))
            {
                if (value) Sleep.Hold();
                else if (!_filesHoldSleep) Sleep.Release();
            }
            // These notifications go out even when the value did not change.
            Raise(nameof(CanRewrite));
            RaiseResultFlags();
        }
    }

    public bool Canceling
    {
        // Set while a cancel request is outstanding so Cancel cannot be pressed twice; the result
        // poll, not the cancel call, ends the run.
        get => _canceling;
        private set { Set(ref _canceling, value); RaiseResultFlags(); }
    }

    public bool CanCancel => Working && JobId != null && !Canceling;

    /// <summary>
    /// Again needs a live job id, so a restored history row, which leaves JobId null, cannot be run
    /// again.
    /// </summary>
    public bool CanAgain => JobId != null && !Working && !SplitChecking && !IsEditing && !FilesBusy;

    /// <summary>
    /// Redos left for the job; null when the server gave no number, which hides the redo offer
    /// altogether.
    /// </summary>
    public int? RedoLeft { get; private set; }

    public bool RedoMonthUsedUp { get; private set; }

    /// <summary>
    /// Per-part redo data for a split run; SplitRules decides from it whether a part picker or a
    /// whole-result redo is offered.
    /// </summary>
    public IReadOnlyList<RedoPart>? RedoParts { get; private set; }

    /// <summary>
    /// True when the whole result carries a correction that a redo would take away, which makes a
    /// whole-result redo ask first.
    /// </summary>
    public bool RedoEdited { get; private set; }

    /// <summary>
    /// These auto-properties do not notify by themselves; code that sets them raises
    /// RaiseResultFlags or the property name afterwards.
    /// </summary>
    public bool Redoing { get; private set; }

    public bool ProfileChanged { get; private set; }

    public string ProfileChangedLine
        => Result != ResultKind.Done || ResultIsError || !ProfileChanged ? "" : T("redo_profile_changed");

    public bool ResultInputProse { get; private set; }

    public string ProseNoteLine
        => Result != ResultKind.Done || ResultIsError || !ResultInputProse ? "" : T("points_prose_note");

    /// <summary>
    /// The job to redo when JobId is null, set for a restored history row that carries redo counts;
    /// redo code always uses JobId ?? RedoTargetId.
    /// </summary>
    public string? RedoTargetId { get; private set; }

    /// <summary>
    /// Redo needs a successful result or a stopped screen that SplitRules accepts. It also needs an
    /// id to target, at least one redo left, a month not used up, and no run, edit or file run in
    /// the way.
    /// </summary>
    public bool CanRedo
        => (Result == ResultKind.Done && !ResultIsError || StoppedCanRedo)
           && !Working && (JobId ?? RedoTargetId) != null && !IsEditing
           && RedoLeft is > 0 && !RedoMonthUsedUp && !FilesBusy;

    /// <summary>
    /// A stopped screen offers redo only with a live backend and when SplitRules accepts the done
    /// count and parts.
    /// </summary>
    private bool StoppedCanRedo
        => OnStoppedScreen && _backend != null && SplitRules.OffersStoppedRedo(_stoppedDone, RedoParts);

    /// <summary>
    /// Unlike CanRedo this ignores the counts and busy state, so the offer stays visible as long as
    /// the server sent any redo count, and RedoLeftLine can then explain why it is unavailable.
    /// </summary>
    public bool RedoOffered
        => (Result == ResultKind.Done && !ResultIsError || OnStoppedScreen && SplitRules.OffersStoppedRedo(_stoppedDone, RedoParts))
           && RedoLeft.HasValue;

    /// <summary>
    /// Picks one line in priority order: the monthly limit, then the per-item limit when zero
    /// remain, then the remaining count if SplitRules wants it shown. For example, RedoLeft 2 with
    /// the month not used up fills the form's redo_left_pattern with n=2.
    /// </summary>
    public string RedoLeftLine
    {
        get
        {
            if (!(Result == ResultKind.Done && !ResultIsError || OnStoppedScreen) || RedoLeft is not { } left) return "";
            if (RedoMonthUsedUp) return T("status_error_redo_limit_month");
            if (left == 0) return T(FormKey("status_error_redo_limit_item", ResultForm));
            return SplitRules.ShowsLeftPattern(RedoParts)
                ? Strings.Fill(FormKey("redo_left_pattern", ResultForm), ("n", left.ToString(CultureInfo.InvariantCulture)))
                : "";
        }
    }

    /// <summary>
    /// Non-null only when a redo is possible and the result is split into parts the person can
    /// pick; the view uses it to list the parts for that id.
    /// </summary>
    internal (string Id, IReadOnlyList<RedoPart> Parts)? RedoPick
    {
        get
        {
            if (!CanRedo || !SplitRules.OffersPartPicker(RedoParts) || (JobId ?? RedoTargetId) is not { } id) return null;
            return (id, RedoParts!);
        }
    }

    /// <summary>
    /// The id whose whole-result redo must be confirmed before sending: only without a part picker
    /// and only when the whole result is marked edited.
    /// </summary>
    internal string? RedoWholeToConfirm
        => !CanRedo || SplitRules.OffersPartPicker(RedoParts) || !RedoEdited ? null : JobId ?? RedoTargetId;

    /// <summary>
    /// Rechecks a pending revert question against the present screen, so an answer to a dialog that
    /// went stale is not acted on.
    /// </summary>
    internal bool RedoAskStillValid(RevertAsk ask) => CanRedo && (JobId ?? RedoTargetId) == ask.Id;

    /// <summary>
    /// Without a part the key is used as plain text. With a part and no range, the range is that
    /// part alone, so part 3 fills i=3, from=3, to=3.
    /// </summary>
    internal string RevertBodyText(RevertAsk ask)
    {
        var key = SplitRules.RevertBodyKey(ask.Part, ask.Run);
        if (ask.Part is not { } i) return T(key);
        var run = ask.Run ?? new RevertRange(i, i);
        return Strings.Fill(key,
            ("i", i.ToString(CultureInfo.InvariantCulture)),
            ("from", run.From.ToString(CultureInfo.InvariantCulture)),
            ("to", run.To.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Raised by RedoRefused when the server says a redo would undo a correction; it carries the
    /// id, the part and the range at stake.
    /// </summary>
    public event Action<RevertAsk>? RevertAsked;

    internal bool RedoPickStillValid(string id) => RedoPick is { } pick && pick.Id == id;

    /// <summary>
    /// Part headings are flattened to one line before they fill the row pattern.
    /// </summary>
    internal string RedoPartRowText(RedoPart p)
        => Strings.Fill("redo_part_row_pattern", ("i", p.I.ToString(CultureInfo.InvariantCulture)), ("head", SplitRules.HeadOneLine(p.Head)));

    internal string RedoPartLeftText(RedoPart p)
        => Strings.Fill("redo_part_left_pattern", ("n", p.Left.ToString(CultureInfo.InvariantCulture)));

    public bool CanEdit => Result == ResultKind.Done && !ResultIsError && !Working && JobId != null && !IsEditing;

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so either a successful result or a stopped screen that
    /// kept some text is enough.
    /// </summary>
    public bool CanCopy => Result == ResultKind.Done && !ResultIsError || OnStoppedScreen && Partial.Length > 0;

    /// <summary>
    /// The last output that finished, was saved after an edit or was restored; cleared when the
    /// account's panes are forgotten.
    /// </summary>
    public string? LastCompletedOutput { get; private set; }

    /// <summary>
    /// Called once per hotkey-started run with its output or an error key, through FinishHotkeyJob.
    /// </summary>
    public Action<string?, string?>? OnHotkeyJobFinished { get; set; }

    public bool IsEditing
    {
        get => _isEditing;
        private set { Set(ref _isEditing, value); RaiseResultFlags(); }
    }

    public string EditingText
    {
        get => _editingText;
        // Public so the editor can bind to it both ways; each change re-raises CanSaveEdit.
        set { Set(ref _editingText, value); Raise(nameof(CanSaveEdit)); }
    }

    public bool SavingEdit
    {
        get => _savingEdit;
        private set { Set(ref _savingEdit, value); Raise(nameof(CanSaveEdit)); }
    }

    public string? EditErrorKey
    {
        get => _editErrorKey;
        private set { Set(ref _editErrorKey, value); Raise(nameof(EditErrorText)); }
    }

    public string EditErrorText => EditErrorKey is { } key ? T(key) : "";

    public bool EditedNoteVisible
    {
        get => _editedNoteVisible;
        private set => Set(ref _editedNoteVisible, value);
    }

    /// <summary>
    /// A blank or whitespace-only edit cannot be saved.
    /// </summary>
    public bool CanSaveEdit => IsEditing && !SavingEdit && !string.IsNullOrWhiteSpace(EditingText);

    // -- startup and shutdown -------------------------------------------------

    internal void StartOn(Func<bool> onUi, Func<Action, bool> enqueue)
    {
        // Until StartOn stores these, Post runs all work inline on the calling thread.
        _onUi = onUi;
        _enqueue = enqueue;
        // Startup is not awaited; its errors and progress surface through the log, FatalKey and
        // the startup problem dialog.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        // Config and both catalogs are read on a worker thread; everything after the await applies
        // them on the calling context.
        var (config, strings, onboarding) = await Task.Run(() =>
        {
            var c = AppConfig.Load();
            // The copy directory override is set before the catalogs load within the same worker
            // step.
            if (!string.IsNullOrWhiteSpace(c.CopyDir)) AppPaths.CopyDirOverride = c.CopyDir;
            NativeLog.Write(AppLanguage.Current.LogLine);
            return (c, Strings.Load(), Strings.LoadOnboarding());
        });
        Config = config;
        ConfigRead?.Invoke();
        _writingLang = WritingLanguage.Resolve(config.WritingLang);
        Strings.WritingLangCode = _writingLang;
        Strings = strings;
        Onboarding.ApplyCopy(onboarding);
        // Config and strings were replaced wholesale, so every binding is refreshed at once.
        RaiseAll();
        NativeLog.Write("writing language: " + _writingLang);
        NativeLog.Write($"copy: loaded={strings.Loaded} lang={strings.Language} " + $"missing={strings.Missing.Count} borrowed={strings.Borrowed.Count} " + $"origin={strings.Origin}");
        if (strings.Missing.Count > 0)
            NativeLog.Write("missing copy keys: " + string.Join(", ", strings.Missing));
        if (strings.Borrowed.Count > 0)
            NativeLog.Write($"copy: {strings.Borrowed.Count} key(s) fell back to ja: " + string.Join(", ", strings.Borrowed));
        // Reports a catalogue read error, if any, with no extra detail; because the report is said
        // once, later startup problems in this run only get logged.
        ReportStartupProblem(null);
        // A quit that came during loading stops here, so no server is started or connected.
        if (_shuttingDown) return;
        // A configured server URL makes the app a thin client: it connects and never starts,
        // sweeps or stops a server of its own.
        if (config.ServerUrl is { } url)
        {
            NativeLog.Write("start: server_url override -> thin client of " + url + " (no sweep, no spawn, no quit)");
            Connect(url);
            return;
        }
        await StartBundledServer();
    }

    /// <summary>
    /// Ensures a key, then loops: start the child server, connect to it, wait for it to exit, drop
    /// its backend, and restart while the budget allows. A failed key, a fatal start result or an
    /// empty budget ends the loop with a startup problem.
    /// </summary>
    private async Task StartBundledServer()
    {
        if (_shuttingDown) return;
        var local = new LocalServer(ServerLayout.Bundled, LocalServer.MockRequested, null, null);
        _local = local;
        NativeLog.Write($"start: standalone mock={(local.Mock ? "true" : "false")} " + $"app={local.Layout.AppDir} state={local.StateDir} portFile={local.PortFile}");
        // Key creation runs off the UI thread; a failure stops before any child is started and
        // reports the key path.
        if (!await Task.Run(() => local.EnsureKey()))
        {
            FatalKey = "status_error_generic";
            ReportStartupProblem(local.KeyPath);
            return;
        }
        while (!_shuttingDown)
        {
            var started = await Task.Run(() => local.StartChildAsync());
            // Checked after every await because ShutdownCore may have run in the meantime.
            if (_shuttingDown) return;
            if (started.FatalKey is { } fatal)
            {
                FatalKey = fatal;
                NativeLog.Write("start: the bundled server cannot be started -> " + fatal);
                // For a missing model the detail is the first missing file, or the Python path
                // when none is named; other failures point at the server's output log.
                ReportStartupProblem(fatal == "status_error_model_missing"
                    ? local.Layout.FirstMissing() ?? local.Layout.Python
                    : local.OutPath);
                return;
            }
            // Only a child that has a port and a backend gets connected; otherwise the loop goes
            // straight on to forgetting it and spending a restart.
            if (started.Port.HasValue && local.BackendForChild() is { } child)
            {
                ConnectTo(child);
                // Holds this loop until the child exits, while the connection's own poll loop runs
                // meanwhile.
                await local.WaitForChildExitAsync();
                if (_shuttingDown) return;
                DropDeadBackend(child);
            }
            local.ForgetDeadChild();
            // Each pass spends one restart; when none is left the backend is cleared so nothing
            // more talks to the dead port.
            if (!_restarts.TryTake())
            {
                _backend = null;
                FatalKey = "status_error_generic";
                NativeLog.Write($"server: gave up after 3 restarts; see {local.OutPath}");
                ReportStartupProblem(local.OutPath);
                return;
            }
            NativeLog.Write($"server: restarting ({_restarts.Used}/3)");
        }
    }

    private void DropDeadBackend(Backend dead)
    {
        // Acts only when the dead backend is still the current one, so a newer connection is never
        // torn down.
        if (!ReferenceEquals(_backend, dead)) return;
        // Clearing the reference makes that backend's poll loops end on their next reference
        // check.
        _backend = null;
        _resultPoll?.Cancel();
        ForgetSplitState();
        if (Working)
        {
            NativeLog.Write("server: the child exited during a rewrite; ending it with status_error_generic");
            // A run still working is ended with the generic error, since its result poll was just
            // cancelled.
            FinishWithError("status_error_generic");
        }
        // Status and the failure streak are reset so the status line shows starting rather than
        // stale state.
        Status = null;
        _failStreak = 0;
        NativeLog.Write("server: child exited; its backend is dropped (nothing more is sent to its port)");
    }

    public Task ShutdownAsync(bool sessionEnd = false)
    {
        // The first call starts ShutdownCore and later calls return the same task. A later
        // session-end call can only upgrade the quit, and it asks the server to save at once when
        // a file-run save is under way.
        lock (_shutdownGate)
        {
            if (_shutdownTask != null)
            {
                if (sessionEnd && !_shutdownNow)
                {
                    _shutdownNow = true;
                    if (_shutdownSaving)
                    {
                        NativeLog.Write("quit: the session is ending while the quit is saving a file run: the server is told to save at once");
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                // The selftest hook wins over the local server; with neither,
                                // nothing is awaited.
                                var save = SaveNowForSelftest?.Invoke() ?? _local?.SaveNowAsync() ?? Task.CompletedTask;
                                await save.ConfigureAwait(false);
                            }
                            catch (Exception ex)
                            {
                                // A failure here is only logged; the shutdown task already running
                                // is not affected.
                                NativeLog.Write("quit: the save-at-once call failed (" + ex.GetType().Name + ")");
                            }
                        });
                    }
                }
                return _shutdownTask;
            }
            _shutdownNow = sessionEnd;
            return _shutdownTask = ShutdownCore(sessionEnd);
        }
    }

    internal Func<bool, bool, Task>? StopServerForSelftest { get; set; }

    internal Func<Task>? SaveNowForSelftest { get; set; }

    internal bool FileQuitWaitForSelftest { get; set; }

    private Task ShutdownCore(bool sessionEnd)
    {
        // From here on the start loop, restart loop and startup dialog stop at their next check.
        _shuttingDown = true;
        // This one flag decides both whether the quit is marked as saving and whether the longer
        // files grace is passed to the stop.
        var fileRun = FileQuitWait || FileQuitWaitForSelftest;
        _shutdownSaving = fileRun;
        // The result poll is stopped and the sleep guard released before the server is stopped.
        _resultPoll?.Cancel();
        Sleep.Release();
        var local = _local;
        var stop = StopServerForSelftest;
        // With neither a bundled server nor a test hook there is nothing to stop, so the saving
        // flag is cleared at once.
        if (local == null && stop == null)
        {
            NativeLog.Write("quit: no bundled server (server_url override, or not started yet); nothing of ours to stop");
            _shutdownSaving = false;
            return Task.CompletedTask;
        }
        // Clearing the backend ends the poll loops before the server goes away.
        _backend = null;
        return Task.Run(async () =>
        {
            try
            {
                if (stop != null)
                {
                    await stop(sessionEnd, fileRun).ConfigureAwait(false);
                    return;
                }
                // A file run gets the files grace; otherwise no grace is passed.
                TimeSpan? grace = fileRun ? LocalServer.FilesQuitGrace : null;
                await local!.StopAsync(grace, sessionEnd).ConfigureAwait(false);
            }
            finally
            {
                // Cleared even if stopping throws, so a later session-end call no longer asks for
                // a save.
                _shutdownSaving = false;
            }
        });
    }

    /// <summary>
    /// Used for the server_url override; it goes through the same connect path as the bundled
    /// child.
    /// </summary>
    public void Connect(string serverUrl) => ConnectTo(new Backend(serverUrl, null, null));

    private void ConnectTo(Backend backend)
    {
        // Moving to a different backend first cancels the result poll and split state and fails
        // any running rewrite. Reconnecting the same instance skips this teardown.
        var old = _backend;
        if (old != null && !ReferenceEquals(old, backend))
        {
            _resultPoll?.Cancel();
            ForgetSplitState();
            if (Working)
            {
                NativeLog.Write($"connect: the server changed during a rewrite ({old.BaseUrl} -> {backend.BaseUrl}); ending it with status_error_generic");
                FinishWithError("status_error_generic");
            }
        }
        _backend = backend;
        _failStreak = 0;
        FatalKey = null;
        Status = null;
        NativeLog.Write("connect: " + _backend.BaseUrl + " key=" + (_backend.HasKey ? "yes" : "no"));
        // The old loop ends by itself once _backend no longer matches it, so only one loop acts on
        // state at a time.
        _ = PollLoop(_backend);
        _ = RefreshHistory();
        RefreshSplitNote();
    }

    // -- window, inbox, guide ---------------------------------------------------

    public Action<string>? OnWindowWanted { get; set; }

    public void WantWindow(string why) => OnWindowWanted?.Invoke(why);

    /// <summary>
    /// True while an input-method conversion is open, or while the box has non-blank text that
    /// differs from the last text sent or put in. Inbox texts are dropped while this holds, and the
    /// status poll passes it to the server.
    /// </summary>
    public bool InputIsUnsent => InputIsComposing || !string.IsNullOrWhiteSpace(Input) && Input != _inputBaseline;

    public Func<bool>? Composing { get; set; }

    public bool InputIsComposing => Composing?.Invoke() ?? false;

    private async Task ReceiveInbox(Backend backend)
    {
        // Nothing is taken while a run or file run is busy, and _takingInbox keeps overlapping
        // polls from taking twice.
        if (InboxWaits || _takingInbox) return;
        _takingInbox = true;
        try
        {
            if (await backend.TakeInbox() is { } taken)
            {
                var (text, form) = taken;
                // The text is dropped, not queued, so typing in progress is never overwritten.
                if (InputIsUnsent)
                {
                    NativeLog.Write($"inbox: dropped, the input box has typing that was not rewritten (chars={text.Length}" + (InputIsComposing ? ", a conversion is open" : "") + ")");
                    return;
                }
                ApplyInbox(text, form);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged; the next poll that sees the inbox flag calls again.
            NativeLog.Write("inbox: could not be taken (" + ex.GetType().Name + "); the next poll asks again");
        }
        finally
        {
            _takingInbox = false;
        }
    }

    public void ApplyInbox(string text, string form)
    {
        PutIntoBox(text, form, $"inbox: from an AI app form={form} chars={text.Length}");
        OnWindowWanted?.Invoke("a text from an AI app");
    }

    private void PutIntoBox(string text, string form, string log)
    {
        // The form is switched only when the server offers the form switch.
        if (OffersInputForm) ChosenInputForm = form;
        // The free text box is shown whenever the keypoint fields would otherwise hide the new
        // text.
        if (form == "keypoints" || Kp.ShowsFields) Kp.ShowFreeForExternalText();
        Input = text;
        // The baseline equals the new text, so it does not count as unsent typing.
        _inputBaseline = text;
        NativeLog.Write(log);
        if (Tab != AppTab.Rewrite) Tab = AppTab.Rewrite;
    }

    public Func<bool>? WindowIsShowing { get; set; }

    private async Task DecideGuide(Backend backend, StatusSnapshot s)
    {
        // Applies only to a cloud engine with a person present. A signed-out snapshot resets the
        // guide state; otherwise the guide is decided once per sign-in and only while the window
        // shows.
        if (s.Engine != "cloud" || Unattended) return;
        if (!s.SignedIn.GetValueOrDefault())
        {
            SeenSignedOut();
            return;
        }
        _signedInSeen = true;
        // Once decided, later polls stop here until a sign-out clears the flag.
        if (_guideDecided) return;
        var noStyle = s.State == "error" && s.ErrorKey == "status_error_no_profile";
        if (s.State != "ready" && !noStyle) return;
        var showing = WindowIsShowing;
        // A hidden window leaves the flag unset, so a later poll decides instead.
        if (showing != null && !showing()) return;
        ReopenWritingScreen();
        _guideDecided = true;
        var guide = await backend.Guide(true);
        if (guide != null) Post(() => Onboarding.NoteGuide(guide));
        // The guide may open by itself only when the server reports no style; a ready engine stops
        // after noting the guide.
        if (!noStyle) return;
        // GuideRules decides from the guide and the local training state; when it says no, the
        // reasons are logged.
        if (!GuideRules.OpensByItself(guide, Training.IsRunning))
        {
            NativeLog.Write($"guide: not opened by itself (style={guide?.HasStyle.ToString() ?? "-"}, training={guide?.Training?.State ?? "-"}, " + $"open={guide?.Train?.Open != null}, here={Training.IsRunning})");
            return;
        }
        NativeLog.Write("guide: opened by itself (no style, nothing training)");
        Post(() =>
        {
            if (Tab != AppTab.Onboarding) Tab = AppTab.Onboarding;
        });
    }

    internal bool ReopenPending => _reopenOnboarding;

    internal void SeenSignedOut()
    {
        // The guide decision is always forgotten, but the heavier cleanup below runs only on the
        // first signed-out snapshot after a signed-in one, so repeated signed-out polls do little.
        _guideDecided = false;
        Post(Onboarding.ForgetGuide);
        if (!_signedInSeen) return;
        _signedInSeen = false;
        Post(() =>
        {
            var onOnboarding = Tab == AppTab.Onboarding;
            Training.ForgetAll();
            Onboarding.ForgetSession();
            ForgetHistory();
            Kp.ForgetAccount();
            ForgetWritingPanes();
            // Remembers that onboarding was showing so it can be reopened after the next sign-in,
            // and arms a training restore for then.
            if (onOnboarding) _reopenOnboarding = true;
            _restoreWatchPending = true;
        });
    }

    private void ForgetWritingPanes()
    {
        _resultPoll?.Cancel();
        // A sign-in error already on screen is kept so the person still sees why the pane stopped.
        if (Result != ResultKind.Done || !ResultIsError || ResultErrorKey != "status_error_signin")
            SetResult(ResultKind.Empty, "");
        JobId = null;
        RedoTargetId = null;
        _restoredRowId = null;
        Working = false;
        Canceling = false;
        IsEditing = false;
        SavingEdit = false;
        EditingText = "";
        EditErrorKey = null;
        HideEditedNote();
        NoteKey = null;
        LastCompletedOutput = null;
        _hotkeyJobActive = false;
        // Bumping the epoch makes a split question still being asked skip its start.
        _splitEpoch++;
        DropSplitNote();
        ClearStopped();
        Chunk = 0;
        Chunks = 0;
        EtaSec = null;
        Input = "";
        _inputBaseline = "";
        RaiseStopped();
        Files.Forget();
    }

    internal void ReopenWritingScreen()
    {
        // Runs only once per armed reopen, and only reopens onboarding if that tab is still the
        // one showing.
        if (!_reopenOnboarding) return;
        _reopenOnboarding = false;
        Post(() =>
        {
            if (Tab == AppTab.Onboarding) Onboarding.Open();
        });
    }

    internal bool WritingScreenWaitsForSignIn()
    {
        // Called by onboarding: on a signed-out cloud engine it arms the reopen and tells the
        // caller to wait.
        var s = Status;
        if (s is not { IsCloud: true, SignedIn: false }) return false;
        _reopenOnboarding = true;
        return true;
    }

    internal void SeenSignedInForSelftest() => _signedInSeen = true;

    internal bool RestoreWatchPending => _restoreWatchPending;

    internal async Task RestoreWatchIfPending(StatusSnapshot snapshot)
    {
        // Runs only after the account is known. A false from the training restore re-arms the
        // flag, so the next poll tries again.
        if (!_restoreWatchPending || !AccountIsKnown(snapshot)) return;
        _restoreWatchPending = false;
        if (!await Training.RestoreIfNeeded()) _restoreWatchPending = true;
    }

    // -- polling -------------------------------------------------------------

    private async Task PollLoop(Backend backend)
    {
        // Loops while this backend is current. Each pass reads status and adopts it, then in order
        // reads history once the account is known, reads stored keypoints, restores training,
        // checks the training badge, decides the guide and takes the inbox; the first pass also
        // rereads history and arms the restore watch.
        var first = true;
        while (ReferenceEquals(_backend, backend))
        {
            try
            {
                var snapshot = await backend.Status(3, WritingLang, InputIsUnsent, TriedProfile);
                // A reply from a replaced backend is thrown away before it touches any state.
                if (!ReferenceEquals(_backend, backend)) break;
                Adopt(snapshot);
                if (first)
                {
                    first = false;
                    await RefreshHistory();
                    _restoreWatchPending = true;
                }
                await ReadHistoryOnceAccountIsKnown(snapshot);
                if (AccountIsKnown(snapshot)) await Kp.ReadStored();
                await RestoreWatchIfPending(snapshot);
                await PollTrainingBadge(backend);
                await DecideGuide(backend, snapshot);
                if (snapshot.Inbox) await ReceiveInbox(backend);
            }
            catch (Exception ex)
            {
                if (!ReferenceEquals(_backend, backend)) break;
                _failStreak++;
                // Equality rather than >= means the fatal key is set and logged once per streak.
                // The fifth failure in a row sets it, the sixth stays quiet, and the next success
                // resets the count through Adopt.
                if (_failStreak == 5)
                {
                    FatalKey = "status_error_generic";
                    NativeLog.Write($"status unreachable {_failStreak}x at {backend.BaseUrl}: {ex.Message}");
                }
            }
            // The delay follows success and failure alike, so one loop never has two status
            // requests in flight.
            await Task.Delay(1000);
        }
    }

    private void Adopt(StatusSnapshot snapshot)
    {
        // Pinned screenshot status makes every poll a no-op.
        if (_statusPinned) return;
        // File runs see the snapshot before Status is replaced.
        FilesAdopt(snapshot);
        var changed = Status?.State != snapshot.State
                      || Status?.Stage != snapshot.Stage
                      || Status?.Engine != snapshot.Engine
                      || Status?.SignedIn != snapshot.SignedIn;
        // The limits and the hint depend on the unit table, so they are raised when it changes.
        var unitsChanged = Status?.UnitTable != snapshot.UnitTable;
        if (!_loggedTokenStore)
        {
            _loggedTokenStore = true;
            NativeLog.Write("start: the server keeps the sign-in in: " + (snapshot.TokenStore ?? "(not said: an older server)"));
        }
        // Any notice other than near re-arms the near banner for the next time it appears.
        if (snapshot.Quota?.Notice != "near") _quotaNearClosed = false;
        Status = snapshot;
        if (unitsChanged)
        {
            Raise(nameof(Limits));
            Raise(nameof(HintText));
            Raise(nameof(CanRewrite));
        }
        _failStreak = 0;
        if (FatalKey != null) FatalKey = null;
        // Only a change of state, stage, engine or sign-in is logged, so steady polls leave the
        // log quiet.
        if (!changed) return;
        var engine = snapshot.Engine == null
            ? ""
            : " | engine=" + snapshot.Engine + " signedIn=" + (snapshot.SignedIn is { } signedIn ? (signedIn ? "true" : "false") : "-");
        NativeLog.Write($"state={snapshot.State} stage={snapshot.Stage ?? "-"} "
                        + $"port={snapshot.Port?.ToString(CultureInfo.InvariantCulture) ?? "-1"} "
                        + $"| statusLine=\"{StatusLine}\" "
                        + $"| badge={(snapshot.Mock ? "\"" + T("mock_badge") + "\"" : "hidden")}"
                        + engine);
    }

    private async Task PollTrainingBadge(Backend backend)
    {
        // Runs only when the config remembers a training id. A change in its running state updates
        // the badge, and an account-loading refusal is ignored silently.
        if (string.IsNullOrWhiteSpace(Config.TrainSid)) return;
        try
        {
            var t = await backend.TrainStatus(Config.TrainSid);
            if (_configTrainingRunning != t.IsRunning)
            {
                _configTrainingRunning = t.IsRunning;
                UpdateTrainingRunning();
                NativeLog.Write($"train: sid={t.Sid} state={t.State} stage={t.Stage ?? "-"}");
            }
        }
        catch (ApiException e) when (e.AccountLoading) { }
        catch (Exception ex)
        {
            NativeLog.Write("train: status poll failed (" + ex.Message + ")");
        }
    }

    // -- rewrite commands -------------------------------------------------------

    public bool StartHotkeyRewrite(string text)
    {
        // Runs the given text through the input box in draft form. When the keypoint fields are
        // showing, the box is put back afterwards so the fields' own text survives.
        var before = Input;
        var fields = Kp.ShowsFields;
        Input = text;
        // Forced to draft, so a hotkey text is never read as keypoints.
        var started = Rewrite("draft");
        _hotkeyJobActive = started;
        if (fields)
        {
            var note = NoteKey;
            Input = before;
            // Setting Input clears NoteKey, so a note the attempt set is saved first and put back.
            NoteKey = note;
        }
        return started;
    }

    /// <summary>The window's Rewrite button. Keypoint fields are assembled
    /// into the input first.</summary>
    public void RewriteFromWindow()
    {
        // The fields are assembled off the UI thread, and their verdict is checked on the UI
        // thread before the normal path runs.
        if (Kp.ShowsFields)
        {
            _ = Task.Run(async () =>
            {
                var ok = await Kp.AssembleNow();
                Post(() =>
                {
                    if (!ok) { NoteKey = "status_error_generic"; return; }
                    if (Kp.Assembled?.Error == "too_short") { NoteKey = "input_too_short"; return; }
                    if (Kp.Assembled?.Error == "too_long") { NoteKey = UnitKey("input_too_long"); return; }
                    RewriteChecked();
                });
            });
            return;
        }
        RewriteChecked();
    }

    private void RewriteChecked()
    {
        if (Working) return;
        // A long input may ask the person first; Rewrite runs only if they agree.
        StartAfterSplitQuestion(InputLength, WritingLang, CurrentForm, () => Rewrite());
    }

    public bool Rewrite(string? forceForm = null)
    {
        // Validates the length for the form and records the run's form, units and language for
        // Again and for error wording. It then resets the pane and submits in the background.
        // Returns whether a run was started, not whether it succeeded.
        var backend = _backend; if (backend == null || Working || FilesBusy) return false;
        // The trimmed text is sent, while the untrimmed input is the one measured and kept as the
        // baseline.
        var text = Input.Trim();
        var n = InputLength;
        var runForm = forceForm ?? CurrentForm;
        var (min, max) = Limits.RewriteRange(runForm);
        var lang = WritingLang;
        // The form is sent only when forced or when the server offers the form switch; otherwise
        // null is sent.
        var sent = forceForm ?? (OffersInputForm ? CurrentForm : null);
        if (n < min) { NoteKey = "input_too_short"; return false; }
        if (n > max) { NoteKey = UnitKey("input_too_long"); return false; }

        _runForm = runForm;
        _runUnits = n;
        _runLang = lang;
        NoteKey = null;
        _inputBaseline = Input;
        // The tried profile is read before BeginRun, on the calling thread.
        var tried = TriedProfile;
        BeginRun();
        _ = Task.Run(async () =>
        {
            // A cloud engine in an error state refuses before anything is sent, and a sign-in
            // refusal reopens the sign-in dialog.
            var refusal = CloudRefusalKey;
            if (refusal != null)
            {
                NativeLog.Write("rewrite: the cloud engine is in " + refusal + "; not sent");
                Post(() =>
                {
                    FinishWithError(refusal);
                    if (refusal == "status_error_signin") ReopenSignIn();
                });
                return;
            }
            if (Status?.State == "idle")
            {
                NativeLog.Write("rewrite: engine idle -> POST /api/load");
                // A failed load request is ignored; WaitForReady decides from the polled status,
                // for up to twenty minutes.
                try { await backend.Load(); }
                catch { }
                var ready = await WaitForReady(backend);
                // When the backend changed while waiting, nothing is posted here.
                if (!ReferenceEquals(_backend, backend))
                {
                    NativeLog.Write("rewrite: the server this run started on is gone; not sent");
                    return;
                }
                if (!ready)
                {
                    Post(() => FinishWithError("status_error_generic"));
                    return;
                }
            }
            await Submit(backend, () => backend.Rewrite(text, tried, lang, sent));
        });
        return true;
    }

    /// <summary>Runs the current job again, in the language and form it was
    /// first run with.</summary>
    public void Again()
    {
        var backend = _backend;
        // Reuses the units, language and form of the last run, so the split question and limits
        // match what first ran.
        if (backend is null || JobId is not { } id || Working || SplitChecking || FilesBusy) return;
        // _runUnits is zero before any run, so the current input's length is used.
        var units = _runUnits > 0 ? _runUnits : InputLength;
        StartAfterSplitQuestion(units, _runLang ?? WritingLang, _runForm ?? CurrentForm, () =>
        {
            // Rechecked after the question, because the job, backend or busy state may have
            // changed while the person was asked.
            if (Working || FilesBusy || !ReferenceEquals(_backend, backend) || JobId != id) return;
            BeginRun();
            _ = Submit(backend, () => backend.Again(id));
        });
    }

    /// <summary>Continues a stopped run. A refusal puts the stopped screen
    /// back as it was.</summary>
    public void ResumeRewrite()
    {
        // Snapshots the stopped screen before BeginRun clears it, then shows the kept text as
        // busy. A refusal puts the stopped screen back; a 409 turns Resume off, while any other
        // code keeps it on.
        if (!CanResume || SplitChecking || _backend is not { } backend || JobId is not { } id) return;
        var text = Partial;
        var done = _stoppedDone;
        var total = _stoppedTotal;
        var redoLeft = RedoLeft;
        var redoUsed = RedoMonthUsedUp;
        var redoParts = RedoParts;
        BeginRun();
        SetResult(ResultKind.Busy, text);
        _ = Submit(backend, () => backend.Resume(id), (key, code) =>
        {
            SetResult(ResultKind.Canceled, text);
            JobId = id;
            Working = false;
            Canceling = false;
            _stoppedDone = done;
            _stoppedTotal = total;
            _stoppedErrorKey = UnitKey(key);
            _resumable = code != 409;
            RedoLeft = redoLeft;
            RedoMonthUsedUp = redoUsed;
            RedoParts = redoParts;
            NativeLog.Write($"resume: refused ({key}, {code})");
            RaiseStopped();
        });
    }

    /// <summary>Redoes the result, or one picked part of it.</summary>
    public void Redo(int? part = null, string? forId = null, bool revert = false)
    {
        var backend = _backend;
        if (backend == null) return;
        // RedoSend returns the id, part and revert flag, or null when no redo should be sent.
        if (RedoSend(part, forId, revert) is not { } send) return;
        // From a stopped screen a refusal restores that screen; from a done screen the screen is
        // snapshotted so RedoRefused can put it back.
        if (OnStoppedScreen)
        {
            RedoStopped(backend, send);
            return;
        }
        var screen = SnapshotDone();
        BeginRun();
        // Captured after BeginRun bumped it, so RedoRefused can tell whether another run has
        // started since.
        var seq = _runSeq;
        _ = Submit(backend, () => backend.Redo(send.Id, send.Part, send.Revert), null,
            e => RedoRefused(e, send, screen, seq));
    }

    private void RedoStopped(Backend backend, (string Id, int? Part, bool Revert) send)
    {
        var refused = BeginRedoStopped();
        _ = Submit(backend, () => backend.Redo(send.Id, send.Part, send.Revert), refused);
    }

    private Action<string, int> BeginRedoStopped()
    {
        // Captures everything the stopped screen shows before BeginRun clears it. The returned
        // action restores all of it on a refusal and restarts the stopped-run refetch.
        var text = Partial;
        var done = _stoppedDone;
        var total = _stoppedTotal;
        var resumable = _resumable;
        var stop = _stoppedStop;
        var waitMin = _stoppedWaitMin;
        var left = RedoLeft;
        var used = RedoMonthUsedUp;
        var parts = RedoParts;
        var id = JobId;
        BeginRun();
        // The kept text stays visible while the redo works.
        SetResult(ResultKind.Busy, text);
        Redoing = true;
        Raise(nameof(Redoing));
        return (key, code) =>
        {
            SetResult(ResultKind.Canceled, text);
            JobId = id;
            Working = false;
            Canceling = false;
            _stoppedDone = done;
            _stoppedTotal = total;
            _stoppedErrorKey = UnitKey(key);
            _resumable = resumable;
            _stoppedStop = stop;
            _stoppedWaitMin = waitMin;
            RedoLeft = left;
            RedoMonthUsedUp = used;
            RedoParts = parts;
            NativeLog.Write($"redo: refused on a stopped run ({key}, {code})");
            RaiseStopped();
            ScheduleStoppedRefetch(SplitRules.StoppedRefetchMs);
        };
    }

    internal (string Id, int? Part, bool Revert)? RedoSend(int? part = null, string? forId = null, bool revert = false)
    {
        // Returns null unless a redo is allowed for this id. With a part picker, a pickable part
        // must be given. Where a correction would be lost (never checked on a stopped screen), the
        // caller must pass revert true.
        var id = JobId ?? RedoTargetId;
        if (id == null || !CanRedo) return null;
        if (forId != null && forId != id) return null;
        int? picked = null;
        if (SplitRules.OffersPartPicker(RedoParts))
        {
            if (part is not { } p || !SplitRules.CanPickPart(RedoParts, p)) return null;
            picked = p;
        }
        var needsConfirm = !OnStoppedScreen && SplitRules.NeedsRevertConfirm(RedoParts, RedoEdited, picked);
        if (needsConfirm && !revert) return null;
        // Revert is true only when confirmation was needed and given; needsConfirm false with
        // revert true sends false.
        return (id, picked, needsConfirm && revert);
    }

    /// <summary>
    /// Everything RestoreDone needs to rebuild the done screen exactly, including ids and diff
    /// pairs.
    /// </summary>
    private DoneScreen SnapshotDone()
        => new(Partial, Warns, Regen, TookSec, ResultEdited, RedoLeft, RedoMonthUsedUp, RedoParts, RedoEdited,
               ProfileChanged, ResultForm, ResultInputProse, JobId, RedoTargetId, _restoredRowId, ResultPairs);

    private void RestoreDone(DoneScreen d)
    {
        // SetResult resets every redo, form and pair field, so the snapshot values are applied
        // after it.
        SetResult(ResultKind.Done, d.Text, d.Warns, d.Regen, d.TookSec);
        ResultEdited = d.Edited;
        RedoLeft = d.Left;
        RedoMonthUsedUp = d.MonthUsedUp;
        RedoParts = d.Parts;
        RedoEdited = d.WholeEdited;
        ProfileChanged = d.ProfileChanged;
        ResultForm = d.Form;
        ResultInputProse = d.Prose;
        JobId = d.JobId;
        RedoTargetId = d.TargetId;
        _restoredRowId = d.RestoredId;
        ResultPairs = d.Pairs;
        Working = false;
        Canceling = false;
        RaiseResultFlags();
    }

    /// <summary>A redo the server says would take a correction away: the
    /// done screen comes back and the person is asked.</summary>
    private bool RedoRefused(ApiException e, (string Id, int? Part, bool Revert) sent, DoneScreen screen, int seq)
    {
        // Handles only a refusal that would revert an edit on a request sent without revert.
        // Returning true stops Submit's normal error handling.
        if (!e.RevertsEdit || sent.Revert) return false;
        // Any of these means the screen no longer belongs to this redo, so the refusal is
        // swallowed without changing anything.
        if (seq != _runSeq || JobId != null || Result != ResultKind.Busy) return true;
        RestoreDone(screen);
        RevertRange? run = null;
        if (sent.Part is { } i)
        {
            // Marks the part as edited and takes the server's revert data when it sent any.
            RedoParts = RedoParts?.Select(p => p.I != i ? p : p with { Edited = true, Reverts = e.Reverts ?? p.Reverts }).ToList();
            // The range falls back to the part alone when none is known.
            run = RedoParts?.FirstOrDefault(p => p.I == i)?.RevertRun ?? new RevertRange(i, i);
        }
        else
        {
            RedoEdited = true;
        }
        RaiseResultFlags();
        NativeLog.Write("redo: the server says it would take a correction away (409); asking");
        RevertAsked?.Invoke(new RevertAsk(sent.Id, sent.Part, run));
        return true;
    }

    private void BeginRun()
    {
        // Shared reset before every submit: bumps the run sequence, marks working, drops job ids
        // and stopped and editing state, and clears the pane to Busy with no text. Callers that
        // need the old values read them before calling.
        _runSeq++;
        Working = true;
        Canceling = false;
        JobId = null;
        RedoTargetId = null;
        _restoredRowId = null;
        SetResult(ResultKind.Busy, "");
        Chunk = 0;
        Chunks = 0;
        EtaSec = null;
        ClearStopped();
        RaiseStopped();
        IsEditing = false;
        EditingText = "";
        EditErrorKey = null;
        HideEditedNote();
    }

    private async Task Submit(Backend backend, Func<Task<string>> send, Action<string, int>? onRefused = null, Func<ApiException, bool>? intercept = null)
    {
        try
        {
            // Sends a request that answers with a job id, then starts polling that job.
            var id = await send();
            Post(() =>
            {
                // A reply for a replaced backend is not tracked.
                if (!ReferenceEquals(_backend, backend)) return;
                JobId = id;
                StartResultPolling(id, backend);
            });
        }
        catch (ApiException e)
        {
            Post(() =>
            {
                // Refusals go, in order, to the intercept, then to onRefused, then to the 400
                // rule, and otherwise end as an error screen.
                if (intercept != null && intercept(e)) return;
                if (onRefused != null)
                {
                    onRefused(e.Key, e.Code);
                    return;
                }
                // A 400 is treated as a problem with the input: the note shows under the box and
                // the pane goes empty instead of showing an error.
                if (e.Code == 400)
                {
                    NoteKey = e.Key;
                    SetResult(ResultKind.Empty, "");
                    Working = false;
                    Canceling = false;
                    FinishHotkeyJob(null, e.Key);
                    return;
                }
                FinishWithError(e.Key);
            });
        }
        catch (Exception ex)
        {
            NativeLog.Write("rewrite: submit failed " + ex.Message);
            Post(() =>
            {
                // Transport failures also go to onRefused, with code 0, so a stopped screen comes
                // back rather than an error.
                if (onRefused != null)
                {
                    onRefused("status_error_generic", 0);
                    return;
                }
                FinishWithError("status_error_generic");
            });
        }
    }

    private void StartResultPolling(string id, Backend backend)
    {
        // Replaces any earlier poll. After 400 ms the job is read every 500 ms until it is done,
        // canceled or failed, and each state is posted to the UI.
        _resultPoll?.Cancel();
        var cts = new CancellationTokenSource();
        _resultPoll = cts;
        _ = Task.Run(async () =>
        {
            // The first wait ignores cancellation; the loop condition catches a cancel that came
            // during it.
            await Task.Delay(400, CancellationToken.None);
            while (!cts.IsCancellationRequested)
            {
                // A changed backend fails the run, but only if this job is still the one working.
                if (!ReferenceEquals(_backend, backend))
                {
                    Post(() =>
                    {
                        if (JobId == id && Working) FinishWithError("status_error_generic");
                    });
                    return;
                }
                try
                {
                    var r = await backend.Result(id);
                    // A cancel during the request drops its reply.
                    if (cts.IsCancellationRequested) return;
                    switch (r.State)
                    {
                        case "done":
                            Post(() =>
                            {
                                ShowDone(r);
                                Working = false;
                                Canceling = false;
                                Copied = false;
                                LastCompletedOutput = r.Output;
                                FinishHotkeyJob(r.Output, null);
                            });
                            // History is reread after a finished or stopped run so its new row
                            // appears.
                            await RefreshHistory();
                            return;
                        case "canceled":
                            Post(() =>
                            {
                                SetResult(ResultKind.Canceled, r.Partial);
                                NoteStopped(r, null);
                                Working = false;
                                Canceling = false;
                                NativeLog.Write($"cancel: job {id} ended canceled, {r.Partial.Length} chars kept");
                                FinishHotkeyJob(null, "canceled_note");
                            });
                            await RefreshHistory();
                            return;
                        case "error":
                            Post(() =>
                            {
                                // An error after some parts finished shows as a stopped run with
                                // its kept text, not as an error screen.
                                if (SplitRules.ShowsStopped("error", r.DoneParts))
                                {
                                    FinishStopped(r);
                                    return;
                                }
                                FinishWithError(r.ErrorKey ?? "status_error_generic");
                            });
                            // Only a stopped run adds a history row worth rereading.
                            if (SplitRules.ShowsStopped("error", r.DoneParts)) await RefreshHistory();
                            return;
                        default:    // queued or running
                            Post(() =>
                            {
                                SetResult(ResultKind.Busy, r.Partial);
                                Redoing = r.Redoing;
                                Raise(nameof(Redoing));
                                Chunk = r.Chunk ?? 0;
                                Chunks = r.Chunks ?? 0;
                                EtaSec = r.EtaSec;
                            });
                            break;
                    }
                }
                catch (ApiException e)
                {
                    Post(() => FinishWithError(e.Key));
                    return;
                }
                catch { }
                await Task.Delay(500);
            }
        });
    }

    private void FinishStopped(JobResult r)
    {
        // Shows a failure with kept parts as a stopped screen, passing the unit-adjusted key as
        // the stop's error.
        var key = UnitKey(r.ErrorKey ?? "status_error_generic");
        _resultPoll?.Cancel();
        SetResult(ResultKind.Canceled, r.Partial);
        NoteStopped(r, key);
        Working = false;
        Canceling = false;
        NativeLog.Write($"run: stopped after {r.DoneParts} of {r.PartsTotal} pieces ({key}), {r.Partial.Length} chars kept");
        FinishHotkeyJob(null, key);
    }

    private void FinishWithError(string key)
    {
        // The error is shown as a Done result whose text is the form's error copy; ResultIsError
        // keeps the Done-based commands off.
        key = UnitKey(key);
        _resultPoll?.Cancel();
        SetResult(ResultKind.Done, T(FormKey(key, _runForm)));
        ResultIsError = true;
        ResultErrorKey = key;
        Working = false;
        Canceling = false;
        FinishHotkeyJob(null, key);
    }

    private void FinishHotkeyJob(string? output, string? errorKey)
    {
        // Fires the hotkey callback at most once per hotkey run.
        if (!_hotkeyJobActive) return;
        _hotkeyJobActive = false;
        OnHotkeyJobFinished?.Invoke(output, errorKey);
    }

    private async Task<bool> WaitForReady(Backend backend)
    {
        // Watches Status, which the poll loop keeps updating, once a second for up to twenty
        // minutes; false on error, timeout or a changed backend.
        var deadline = DateTime.UtcNow.AddMinutes(20);
        while (DateTime.UtcNow < deadline)
        {
            if (!ReferenceEquals(_backend, backend)) return false;
            if (Status?.State == "ready") return true;
            if (Status?.State == "error") return false;
            await Task.Delay(1000);
        }
        return false;
    }

    public void CancelRewrite()
    {
        var backend = _backend;
        // Only sends the request; the result poll sees the canceled state and ends the run.
        if (backend == null || JobId is not { } id || !Working || Canceling) return;
        Canceling = true;
        NativeLog.Write("cancel: POST /api/cancel id=" + id);
        _ = Task.Run(async () =>
        {
            try { await backend.Cancel(id); }
            catch (Exception ex)
            {
                NativeLog.Write("cancel: refused (" + ex.Message + "); the poll decides");
                // A refused cancel clears Canceling so the person can try again.
                Post(() => Canceling = false);
            }
        });
    }

    public void CopyOutput()
    {
        if (!CanCopy) return;
        Clip.Set(Partial);
        Copied = true;
        // Each copy cancels the earlier timer, so repeated copies keep the copied label on for two
        // seconds after the last one.
        _copiedTimer?.Cancel();
        var cts = new CancellationTokenSource();
        _copiedTimer = cts;
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000);
            if (!cts.IsCancellationRequested) Post(() => Copied = false);
        });
    }

    // -- editing ----------------------------------------------------------------

    public void BeginEdit()
    {
        // The editor starts from the shown text and turns the diff view off.
        if (!CanEdit) return;
        EditingText = Partial;
        EditErrorKey = null;
        IsEditing = true;
        ShowDiff = false;
        HideEditedNote();
    }

    public void CancelEdit()
    {
        IsEditing = false;
        EditingText = "";
        EditErrorKey = null;
    }

    public void SaveEdit()
    {
        var backend = _backend;
        // Sends the edited text for the current job. Errors keep the editor open with a message.
        if (backend == null || JobId is not { } id || !CanSaveEdit) return;
        var text = EditingText;
        SavingEdit = true;
        EditErrorKey = null;
        _ = Task.Run(async () =>
        {
            try
            {
                await backend.SaveOutput(id, text);
                Post(() =>
                {
                    // Keeps warnings, regen and time, but SetResult clears the redo fields, which
                    // RefreshRedoView then fills again from the server.
                    SetResult(ResultKind.Done, text, Warns, Regen, TookSec);
                    ResultEdited = true;
                    LastCompletedOutput = text;
                    IsEditing = false;
                    EditingText = "";
                    SavingEdit = false;
                    Copied = false;
                    ShowEditedNote();
                    NativeLog.Write($"edit: POST /api/output id={id} {text.Length} chars saved");
                });
                await RefreshRedoView(backend, id);
                await RefreshHistory();
            }
            catch (ApiException e)
            {
                Post(() =>
                {
                    SavingEdit = false;
                    EditErrorKey = e.Key;
                });
                NativeLog.Write($"edit: POST /api/output refused {e.Code} {e.Key}");
            }
            catch (Exception ex)
            {
                Post(() =>
                {
                    SavingEdit = false;
                    EditErrorKey = "status_error_generic";
                });
                NativeLog.Write("edit: POST /api/output failed " + ex.Message);
            }
        });
    }

    private async Task RefreshRedoView(Backend backend, string id)
    {
        JobResult r;
        try { r = await backend.Result(id); }
        catch { return; }
        Post(() =>
        {
            if (!ReferenceEquals(_backend, backend) || JobId != id || Result != ResultKind.Done || ResultIsError || Working || IsEditing) return;
            RedoLeft = r.RedoLeft;
            RedoMonthUsedUp = r.RedoMonthUsedUp;
            RedoParts = r.RedoParts;
            RedoEdited = r.RedoEdited;
            RaiseResultFlags();
        });
    }

    private void ShowEditedNote()
    {
        EditedNoteVisible = true;
        // A newer note cancels the earlier four-second timer so it cannot hide the newer note.
        _editedNoteTimer?.Cancel();
        var cts = new CancellationTokenSource();
        _editedNoteTimer = cts;
        _ = Task.Run(async () =>
        {
            await Task.Delay(4000);
            if (!cts.IsCancellationRequested) Post(() => EditedNoteVisible = false);
        });
    }

    private void HideEditedNote()
    {
        _editedNoteTimer?.Cancel();
        _editedNoteTimer = null;
        EditedNoteVisible = false;
    }

    // -- history ----------------------------------------------------------------

    public async Task RefreshHistory()
    {
        // Reads one history page and shows its first five rows. The reply is ignored if an account
        // change bumped the epoch. A page still loading schedules another read, and a restored row
        // still missing its redo counts retries while the server marks them pending.
        var backend = _backend;
        if (backend == null) return;
        IReadOnlyList<HistoryItem> rows;
        var pending = false;
        var loading = false;
        // The epoch is read before the request, so a sign-out during it drops the reply.
        var epoch = Volatile.Read(ref _historyEpoch);
        try
        {
            (rows, pending, loading) = await backend.HistoryPage();
        }
        catch
        {
            // A failed read shows an empty list rather than keeping old rows.
            rows = Array.Empty<HistoryItem>();
        }
        Post(() =>
        {
            if (epoch != _historyEpoch) return;
            History.Clear();
            foreach (var item in rows.Take(5))
                History.Add(new HistoryRow(item, T("history_restore_hint"), item.OpensAsStopped ? T("history_partial_tag") : ""));
            Raise(nameof(HistoryIsEmpty));
            if (loading)
            {
                ScheduleHistoryRead(epoch);
                return;
            }
            // Reaching here means the page was complete, so the loading retry budget starts over.
            _historyLoadingRetries = 0;
            var id = _restoredRowId;
            if (id == null || Result != ResultKind.Done || ResultIsError) return;
            var row = rows.FirstOrDefault(r => r.JobId == id);
            if (row != null && row.RedoLeft.HasValue)
            {
                RedoLeft = row.RedoLeft;
                RedoMonthUsedUp = row.RedoMonthUsedUp;
                RedoParts = row.RedoParts;
                RedoEdited = row.RedoEdited;
                // The target id is taken only when no live job is shown, so a live job's id stays
                // in charge.
                if (JobId == null) RedoTargetId = id;
                RaiseResultFlags();
                return;
            }
            // Restore resets _historyRetries, so each restored row gets up to 20 one-second
            // retries.
            if (pending && _historyRetries < 20)
            {
                _historyRetries++;
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    await RefreshHistory();
                });
            }
        });
    }

    private void ScheduleHistoryRead(int epoch)
    {
        // Up to 120 one-second rereads while the server says history is loading; a changed epoch
        // drops the reread.
        if (_historyLoadingRetries >= 120) return;
        _historyLoadingRetries++;
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000);
            if (epoch == Volatile.Read(ref _historyEpoch)) await RefreshHistory();
        });
    }

    internal static bool AccountIsKnown(StatusSnapshot s)
    {
        // Non-cloud engines always count as known. A cloud engine needs sign-in and either ready
        // or the no-profile error.
        if (s.Engine != "cloud") return true;
        return s.SignedIn.GetValueOrDefault()
               && (s.State == "ready" || s.State == "error" && s.ErrorKey == "status_error_no_profile");
    }

    internal async Task ReadHistoryOnceAccountIsKnown(StatusSnapshot s)
    {
        // Reads history once per account; ForgetHistory clears the flag on sign-out.
        if (_historyReadForAccount || !AccountIsKnown(s)) return;
        _historyReadForAccount = true;
        await RefreshHistory();
    }

    private void ForgetHistory()
    {
        // The bump makes every read still in flight and every scheduled reread drop its result.
        Interlocked.Increment(ref _historyEpoch);
        _historyLoadingRetries = 0;
        _historyRetries = 0;
        _historyReadForAccount = false;
        History.Clear();
        Raise(nameof(HistoryIsEmpty));
        ForgetHistoryRedo();
    }

    internal bool HistoryReadForAccount => _historyReadForAccount;

    internal int HistoryLoadingRetries => _historyLoadingRetries;

    public bool HistoryIsEmpty => History.Count == 0;

    public void Restore(HistoryRow row)
    {
        // Puts a history row back as a Done result with no live job. Rows marked as stopped go to
        // RestorePartial instead.
        var item = row.Item;
        ClearStopped();
        if (item.OpensAsStopped)
        {
            RestorePartial(item);
            return;
        }
        if (item.Form == "keypoints" || CurrentForm == "keypoints") Kp.ShowFreeForExternalText();
        Input = item.Input;
        _inputBaseline = item.Input;
        _resultPoll?.Cancel();
        JobId = null;
        Working = false;
        Canceling = false;
        NoteKey = null;
        IsEditing = false;
        EditingText = "";
        EditErrorKey = null;
        HideEditedNote();
        SetResult(ResultKind.Done, item.Output, item.Warns, item.Regen, 0);
        ResultEdited = item.Edited;
        // Redo then works through RedoTargetId when the row carries counts; otherwise a history
        // reread is started to fetch them.
        RedoTargetId = item.RedoLeft.HasValue ? item.JobId : null;
        RedoLeft = item.RedoLeft;
        RedoMonthUsedUp = item.RedoMonthUsedUp;
        RedoParts = item.RedoParts;
        RedoEdited = item.RedoEdited;
        ResultForm = item.Form;
        NativeLog.Write($"history: a row put back (row form {item.Form}, the switch stays on {CurrentForm})");
        _restoredRowId = item.JobId;
        _historyRetries = 0;
        RaiseResultFlags();
        if (!item.RedoLeft.HasValue) _ = RefreshHistory();
        LastCompletedOutput = item.Output;
        // A restored row is never reported to the hotkey callback.
        _hotkeyJobActive = false;
    }

    private void RestorePartial(HistoryItem item)
    {
        // Puts a stopped row back as a Canceled screen with its done and total parts. With no job
        // id and _resumable left false, Resume is not offered, and _partialRow hides the refusal
        // wording.
        if (item.Form == "keypoints" || CurrentForm == "keypoints") Kp.ShowFreeForExternalText();
        Input = item.Input;
        _inputBaseline = item.Input;
        _resultPoll?.Cancel();
        JobId = null;
        Working = false;
        Canceling = false;
        NoteKey = null;
        IsEditing = false;
        EditingText = "";
        EditErrorKey = null;
        HideEditedNote();
        _runForm = item.Form;
        SetResult(ResultKind.Canceled, item.Output);
        ResultForm = item.Form;
        // A row that opens as stopped carries its done count. The total is never below it, so done
        // 3 with no total shows 3 of 3.
        _stoppedDone = item.DoneParts!.Value;
        _stoppedTotal = Math.Max(item.PartsTotal ?? 0, _stoppedDone);
        _stoppedErrorKey = item.ErrorKey is { Length: > 0 } key ? UnitKey(key) : null;
        _partialRow = true;
        NativeLog.Write($"history: a stopped row put back (row form {item.Form}, the switch stays on {CurrentForm})");
        _restoredRowId = null;
        _historyRetries = 0;
        _hotkeyJobActive = false;
        RaiseStopped();
        Raise(nameof(PartialRowNote));
        Raise(nameof(IsPartialRowScreen));
    }

    public async Task ClearHistoryConfirmed()
    {
        var backend = _backend;
        if (backend == null) return;
        var cleared = false;
        try
        {
            await backend.ClearHistory();
            cleared = true;
        }
        catch { }
        // The stored keypoint values are told only when the clear succeeded, while the history
        // reread and the redo-target reset happen either way.
        if (cleared) Post(Kp.StoredCleared);
        await RefreshHistory();
        Post(ForgetHistoryRedo);
    }

    private void ForgetHistoryRedo()
    {
        // The restored-row redo target is dropped; the redo fields are reset only when such a
        // target was set.
        _restoredRowId = null;
        if (RedoTargetId == null) return;
        RedoTargetId = null;
        RedoLeft = null;
        RedoMonthUsedUp = false;
        RedoParts = null;
        RedoEdited = false;
        RaiseResultFlags();
    }

    public void Unload()
    {
        var backend = _backend;
        if (backend == null) return;
        // The done message shows for three seconds even when the unload request failed.
        _ = Task.Run(async () =>
        {
            try { await backend.Unload(); }
            catch { }
            NativeLog.Write("unload: POST /api/unload");
            Post(() => ShowOverride("menu_unload_done", 3));
        });
    }

    private void ShowOverride(string key, double seconds)
    {
        // A newer override cancels the earlier timer so it cannot clear the newer key.
        StatusOverrideKey = key;
        _overrideTimer?.Cancel();
        var cts = new CancellationTokenSource();
        _overrideTimer = cts;
        _ = Task.Run(async () =>
        {
            await Task.Delay((int)(seconds * 1000));
            if (!cts.IsCancellationRequested) Post(() => StatusOverrideKey = null);
        });
    }

    // -- account, trial, profiles ------------------------------------------------

    public SignInFlow SignIn { get; }

    public bool IsCloud => Status?.IsCloud ?? false;

    /// <summary>
    /// Offered on cloud when more than one language is offered, or whenever a language other than
    /// ja is in use, so it can be switched back.
    /// </summary>
    public bool OffersWritingLanguage => IsCloud && Units.OfferedWritingLanguages.Length > 1 || WritingLang != "ja";

    public string? TrialLine
    {
        get
        {
            if (!IsCloud || Status?.Trial is not { } trial) return null;
            return Strings.Fill("trial_left_pattern",
                ("left", trial.Left.ToString(CultureInfo.InvariantCulture)),
                ("limit", trial.Limit.ToString(CultureInfo.InvariantCulture)),
                ("used", trial.Used.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public bool IsSignedIn => Status?.SignedIn ?? false;

    public IReadOnlyList<ProfileRef> Profiles => Status?.Profiles ?? Array.Empty<ProfileRef>();

    public string? CurrentProfileSid => Status?.Profile?.Sid;

    public bool CanSwitchProfile => CanSwitchWriting && Profiles.Count >= 2;

    public bool CanChooseTried => CanSwitchWriting && TriedProfile != null;

    public bool ShowsStyleSwitch => Profiles.Count >= 2 && TrialCandidates.Count == 0;

    public bool IsInTrial => IsCloud && Status?.Trial != null;

    public IReadOnlyList<Candidate> Candidates => Status?.Candidates ?? Array.Empty<Candidate>();

    /// <summary>
    /// The candidates whose Training value equals the first candidate's; empty outside a cloud
    /// trial.
    /// </summary>
    public IReadOnlyList<Candidate> TrialCandidates
    {
        get
        {
            if (!IsInTrial || Candidates.Count == 0) return Array.Empty<Candidate>();
            var newest = Candidates[0].Training;
            return Candidates.Where(c => c.Training == newest).ToList();
        }
    }

    public string? TryingProfile
    {
        get => _tryingProfile;
        set
        {
            // A real change rereads status at once, since the status request carries the tried
            // profile.
            if (!Set(ref _tryingProfile, value)) return;
            Raise(nameof(TriedProfile));
            _ = RefreshStatusOnce();
        }
    }

    public string? TriedProfile
    {
        // Picks, in order, the trying profile, then the current profile, then the first candidate,
        // each only if it is among the trial candidates; null with no candidates.
        get
        {
            var candidates = TrialCandidates;
            if (candidates.Count == 0) return null;
            var trying = TryingProfile;
            if (trying != null && candidates.Any(c => c.Profile == trying)) return trying;
            var current = CurrentProfileSid;
            if (current != null && candidates.Any(c => c.Profile == current)) return current;
            return candidates[0].Profile;
        }
    }

    public string CandidateLabel(Candidate c)
        => Strings.Fill("candidate_pattern", ("n", c.N.ToString(CultureInfo.InvariantCulture)));

    public string ProfileMenuTitle(ProfileRef p)
    {
        // A profile that is a candidate gets a numbered, dated title, with its use name when
        // onboarding copy has a label for that use.
        var candidate = Candidates.FirstOrDefault(c => c.Profile == p.Sid);
        if (candidate is null) return p.MenuTitle;
        if (candidate.Use is { } use && UseName(use) is { } name)
            return Strings.Fill("candidate_dated_use_pattern",
                ("n", candidate.N.ToString(CultureInfo.InvariantCulture)),
                ("use", name),
                ("date", Fmt.StyleDate(candidate.Date)));
        return Strings.Fill("candidate_dated_pattern",
            ("n", candidate.N.ToString(CultureInfo.InvariantCulture)),
            ("date", Fmt.StyleDate(candidate.Date)));
    }

    private string? UseName(string id)
        => Onboarding.Copy.Has("use_label_" + id) ? Onboarding.Copy.T("use_label_" + id) : null;

    public Func<IReadOnlyList<string>, Task>? ShowStartupProblem { get; set; }

    private void ReportStartupProblem(string? detail)
    {
        // The strings read error and the detail are combined and shown once per run; when
        // unattended or shutting down they are only logged.
        var lines = StartupProblemLines(Strings.ReadError, detail);
        if (lines.Count == 0 || _startupProblemSaid) return;
        _startupProblemSaid = true;
        NativeLog.Write("startup problem" + (Unattended ? " (unattended, no dialog)" : "") + ": " + string.Join(" | ", lines));
        if (Unattended || _shuttingDown || ShowStartupProblem is not { } show) return;
        Post(() => show(lines));
    }

    public static IReadOnlyList<string> StartupProblemLines(string? readError, string? detail)
        => new[] { readError, detail }
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .Select(l => l!)
            .Distinct()
            .ToList();

    public void ChooseTriedCandidate()
    {
        if (TriedProfile is { } sid) _ = RequestProfile(sid);
    }

    public async Task RequestProfile(string sid)
    {
        // Choosing a trial candidate needs the person's confirmation and is sent even when it is
        // already current; other profiles switch straight away.
        if (IsInTrial && Candidates.FirstOrDefault(c => c.Profile == sid) is { } candidate)
        {
            if (Unattended)
            {
                NativeLog.Write("profile: " + sid + " needs the trial question; selftest, not asked");
                return;
            }
            var title = Strings.Fill("trial_choose_confirm_title_pattern", ("n", candidate.N.ToString(CultureInfo.InvariantCulture)));
            if (!await ConfirmChoice(title, T(ChooseConfirm.ConfirmBodyKey(Status?.Provider))))
            {
                NativeLog.Write("profile: choosing " + sid + " declined");
                return;
            }
            SelectProfile(sid, true);
            return;
        }
        SelectProfile(sid);
    }

    private void SelectProfile(string sid, bool evenIfCurrent = false)
    {
        var backend = _backend;
        // Without evenIfCurrent, choosing the current profile sends nothing.
        if (backend == null || !evenIfCurrent && sid == CurrentProfileSid) return;
        NativeLog.Write("profile: POST /api/profile sid=" + sid);
        _ = Task.Run(async () =>
        {
            try
            {
                // After a switch, status is reread, then any notice the server returned is shown;
                // a refusal shows its key on the status line for four seconds.
                var notice = await backend.SetProfile(sid);
                await RefreshStatusOnce();
                if (notice != null)
                {
                    NativeLog.Write("profile: notice " + notice);
                    if (!Unattended) Post(() => ShowNotice(notice, Notice.IsWarning(notice)));
                }
            }
            catch (ApiException e)
            {
                NativeLog.Write($"profile: switch to {sid} refused: {e.Code} {e.Key}");
                Post(() => ShowOverride(e.Key, 4));
            }
            catch (Exception ex)
            {
                NativeLog.Write("profile: switch to " + sid + " refused: " + ex.GetType().Name);
                Post(() => ShowOverride("status_error_generic", 4));
            }
        });
    }

    public bool NeedsSignIn => Status?.AsksForSignIn ?? false;

    public bool SignInShown => _signInPresenter.Shown;

    public bool CanSignOut => IsCloud && IsSignedIn;

    public string? StatusErrorKey
    {
        get
        {
            // An active override hides errors; after that the fatal key wins over the server's
            // error state.
            if (StatusOverrideKey != null) return null;
            if (FatalKey is { } fatal) return fatal;
            var s = Status;
            if (s == null || s.State != "error") return null;
            return s.ErrorKey ?? "status_error_generic";
        }
    }

    public bool StatusLineReopensSignIn
        => NeedsSignIn && StatusErrorKey == "status_error_signin" && !_signInPresenter.Shown;

    private string? CloudRefusalKey
    {
        get
        {
            var s = Status;
            // Only a cloud engine in an error state refuses a rewrite before sending.
            if (s == null || !s.IsCloud || s.State != "error") return null;
            return s.ErrorKey ?? "status_error_generic";
        }
    }

    private void ObserveAccount()
    {
        // The presenter observes into next and is compared with the stored one; only a difference
        // leads to the episode and visibility checks and the store.
        var next = _signInPresenter;
        next.Observe(IsCloud, NeedsSignIn, DateTime.UtcNow);
        if (next == _signInPresenter) return;
        // A new episode starts the sign-in flow over.
        if (next.Episode != _signInPresenter.Episode) SignIn.StartOver();
        if (next.Shown != _signInPresenter.Shown)
            NativeLog.Write($"signin: dialog {(next.Shown ? "shown" : "hidden")} " + $"(episode {next.Episode}, asking={(next.Asking ? "true" : "false")})");
        _signInPresenter = next;
    }

    public void ReopenSignIn()
    {
        // Only when the server asks for sign-in and the dialog is hidden.
        if (!NeedsSignIn || _signInPresenter.Shown) return;
        _signInPresenter.Reopen();
        NativeLog.Write("signin: dialog reopened");
        Raise(nameof(SignInShown));
        Raise(nameof(StatusLineReopensSignIn));
    }

    public void CancelSignIn()
    {
        if (!_signInPresenter.Shown) return;
        SignIn.Cancel();
        // The flow is cancelled before the presenter is put away; the status line can reopen it.
        _signInPresenter.Cancel();
        NativeLog.Write("signin: dialog put away; the status line reopens it");
        Raise(nameof(SignInShown));
        Raise(nameof(StatusLineReopensSignIn));
    }

    public void SignInSucceeded()
    {
        // The status is reread right after, so the signed-in state shows without waiting for the
        // next poll.
        _signInPresenter.Succeeded(DateTime.UtcNow);
        NativeLog.Write("signin: dialog closed on success; re-reading status");
        Raise(nameof(SignInShown));
        Raise(nameof(StatusLineReopensSignIn));
        _ = RefreshStatusOnce();
    }

    public void SignOutConfirmed()
    {
        var backend = _backend;
        if (backend == null || !CanSignOut) return;
        // A file run in flight is marked as stopped by the sign-out before the logout is sent.
        if (HasFileRunInFlight || FilesBusy) Files.NoteSignOutStop();
        NativeLog.Write("account: POST /api/account/logout");
        _ = Task.Run(async () =>
        {
            try { await backend.AccountLogout(); }
            catch (Exception ex)
            {
                var key = SignInRules.MessageKey(ex);
                NativeLog.Write("account: logout refused (" + ex.GetType().Name + ") -> " + key);
                Post(() => ShowOverride(key, 4));
            }
            // Status is reread whether or not the logout succeeded.
            await RefreshStatusOnce();
        });
    }

    public void OpenAccountPage()
    {
        NativeLog.Write("account: opening " + AccountPage.Url);
        try
        {
            Process.Start(new ProcessStartInfo(AccountPage.Url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NativeLog.Write("account: the browser would not open (" + ex.GetType().Name + ")");
        }
    }

    public void OpenConsentPage()
    {
        var url = ConsentPage.Url;
        NativeLog.Write("account: opening " + url);
        OpenInBrowser(url, "consent");
    }

    public void OpenExtraUsePurchase()
    {
        var url = QuotaPage.Url(QuotaBuy.ExtraUse);
        NativeLog.Write("extra use: opening " + url);
        // The open time lets WindowActivated recheck the account once the person comes back.
        _purchaseOpenedAt = DateTime.UtcNow;
        OpenInBrowser(url, "extra use");
    }

    public void OpenSupportPage()
    {
        var url = SupportPage.Url;
        NativeLog.Write("support: opening " + url);
        OpenInBrowser(url, "support");
    }

    private static void OpenInBrowser(string url, string what)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NativeLog.Write(what + ": the browser would not open (" + ex.GetType().Name + ")");
        }
    }

    public void OpenRetrainPurchase()
    {
        var url = QuotaPage.Url(QuotaBuy.Retrain);
        NativeLog.Write("retrain: opening " + url);
        _purchaseOpenedAt = DateTime.UtcNow;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NativeLog.Write("retrain: the browser would not open (" + ex.GetType().Name + ")");
        }
    }

    public void OpenPurchasePage()
    {
        // When resuming is offered, the resume page is opened instead of the purchase page.
        var url = ResumeOffered ? ResumePage.Url : PurchasePage.Url;
        NativeLog.Write((ResumeOffered ? "resume" : "purchase") + ": opening " + url);
        _purchaseOpenedAt = DateTime.UtcNow;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NativeLog.Write("purchase: the browser would not open (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// The not-entitled key switches to its resume variant only when resuming is offered and the
    /// copy has that key.
    /// </summary>
    public string ResumeKey(string key)
        => key == "status_error_not_entitled" && ResumeOffered && Strings.Has(key + "_resume") ? key + "_resume" : key;

    public bool ResumeOffered => IsCloud && (Status?.CanResume ?? false);

    public string PurchaseEntryKey => ResumeOffered ? "resume_open_page" : "purchase_open_page";

    public bool ShowsPurchaseMenuItem
        => PurchaseLink.ShowsMenuItem(PurchaseLink.IsOn, IsCloud, Onboarding.Guide?.Train?.Entitled);

    public void WindowActivated(DateTime? now = null)
    {
        // On activation a stopped run is refetched and quota rechecked. Once after the purchase
        // page was opened, the account guide is also reread, when PurchaseLink.ShouldRecheck
        // agrees with the open time.
        RefetchStoppedNow();
        QuotaWindowActivated(now);
        if (!PurchaseLink.ShouldRecheck(_purchaseOpenedAt, now ?? DateTime.UtcNow) || !IsCloud || !IsSignedIn) return;
        _purchaseOpenedAt = null;
        NativeLog.Write("purchase: back in front, asking the account service once");
        Onboarding.RefreshGuide(true);
    }

    internal Func<string, Task<string?>>? WarmSenderForSelftest { get; set; }

    /// <summary>Tells the server to prepare for the Rewrite screen when it
    /// is the one showing.</summary>
    public void WarmForRewriteScreen(string why)
    {
        // Only for a signed-in cloud account on the visible Rewrite screen with no run; the
        // answer, or the exception's type name, is only logged.
        if (!IsCloud || !IsSignedIn || Working || Tab != AppTab.Rewrite || !RewriteScreenShowing()) return;
        var send = WarmSenderForSelftest;
        // The selftest sender wins over the backend's.
        if (send == null && _backend is { } backend) send = backend.WarmOnOpen;
        if (send == null) return;
        var lang = WritingLang;
        _ = Task.Run(async () =>
        {
            string? answer = null;
            try { answer = await send(lang); }
            catch (Exception ex) { answer = ex.GetType().Name; }
            NativeLog.Write("warm: " + why + " -> " + (answer ?? "no answer"));
        });
    }

    // -- quota ------------------------------------------------------------------

    public Quota? QuotaInfo => !IsCloud || !IsSignedIn ? null : Status?.Quota;

    /// <summary>
    /// Formats a count in the quota's unit wording.
    /// </summary>
    private string QuotaCount(int n, Quota q)
        => Strings.Fill(Units.Key("input_count_pattern", q.Unit), ("n", Fmt.Count(n)));

    public string? QuotaRemainingLine
    {
        get
        {
            // Extra allowance with a known expiry is shown apart from the base with its date.
            // Otherwise the two are added with negative extra clamped to zero, so Left 100 and
            // ExtraLeft -5 shows 100.
            var q = QuotaInfo;
            if (q is null) return null;
            if (q.ExtraLeft > 0 && q.ExtraNextExpiresAt is { } at && Fmt.ShortDate(at) is { Length: > 0 } date)
                return Strings.Fill(QuotaText.Key("quota_remaining_extra_pattern", q.Unit),
                    ("left", QuotaCount(q.Left, q)),
                    ("extra", QuotaCount(q.ExtraLeft, q)),
                    ("date", date));
            return Strings.Fill("quota_remaining_pattern", ("left", QuotaCount(q.Left + Math.Max(0, q.ExtraLeft), q)));
        }
    }

    /// <summary>
    /// Closing the notice only hides it here; Adopt re-arms it once the server stops sending near.
    /// </summary>
    public bool ShowsQuotaNear => QuotaInfo is { } q && q.Notice == "near" && !q.Out && !_quotaNearClosed;

    public string? QuotaNearText
        => QuotaInfo is { } q
            ? Strings.Fill(QuotaText.Key("quota_near_notice_pattern", q.Unit), ("left", QuotaCount(q.Left, q)))
            : null;

    public bool ShowsQuotaOut => QuotaInfo is { } q && q.ShowsOutPanel;

    public string? QuotaOutBodyKey
    {
        get
        {
            var q = QuotaInfo;
            if (q is null) return null;
            // Chooses the body by what can be bought: both, only extra, only an upgrade, or
            // nothing, which gives null.
            var key = (q.CanBuyExtra, q.CanUpgrade) switch
            {
                (true, true) => "quota_out_body",
                (true, false) => "quota_out_body_buy",
                (false, true) => "quota_out_body_upgrade",
                _ => null,
            };
            return key != null ? QuotaText.Key(key, q.Unit) : null;
        }
    }

    /// <summary>
    /// Without quota data the chars wording is used.
    /// </summary>
    public string QuotaT(string key) => T(QuotaText.Key(key, QuotaInfo?.Unit ?? "chars"));

    public string? QuotaResetsLine
        => QuotaInfo?.ResetsAt is { } at && Fmt.ShortDateTime(at) is { Length: > 0 } date
            ? Strings.Fill("quota_resets_pattern", ("date", date))
            : null;

    public void OpenQuotaBuyPage(QuotaBuy buy)
    {
        var url = QuotaPage.Url(buy);
        NativeLog.Write("quota: opening " + url);
        _quotaBuyOpenedAt = DateTime.UtcNow;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            NativeLog.Write("quota: the browser would not open (" + ex.GetType().Name + ")");
        }
    }

    public void CloseQuotaNear()
    {
        if (!ShowsQuotaNear) return;
        // The notice hides at once, and the server is then told it was seen.
        _quotaNearClosed = true;
        Raise(nameof(ShowsQuotaNear));
        var backend = _backend;
        if (backend == null) return;
        var lang = WritingLang;
        _ = Task.Run(async () =>
        {
            try { await backend.QuotaSeen(lang); }
            catch (Exception ex)
            {
                NativeLog.Write("quota: the notice could not be recorded (" + ex.GetType().Name + ")");
            }
        });
    }

    private void QuotaWindowActivated(DateTime? now)
    {
        // Once after a buy page was opened, coming back asks the server to reread the allowance;
        // the mark is cleared so it asks only once.
        if (!PurchaseLink.ShouldRecheck(_quotaBuyOpenedAt, now ?? DateTime.UtcNow) || !IsCloud || !IsSignedIn) return;
        _quotaBuyOpenedAt = null;
        var backend = _backend;
        if (backend == null) return;
        NativeLog.Write("quota: back in front, asking the server to read the allowance again");
        var lang = WritingLang;
        _ = Task.Run(async () =>
        {
            try { await backend.QuotaRefresh(lang); }
            catch (Exception ex)
            {
                NativeLog.Write("quota: the refresh could not be asked (" + ex.GetType().Name + ")");
            }
        });
    }

    internal void MarkQuotaBuyOpenedForSelftest(DateTime? at) => _quotaBuyOpenedAt = at;

    internal bool QuotaBuyMarkedForSelftest => _quotaBuyOpenedAt.HasValue;

    private async Task RefreshStatusOnce()
    {
        // One status read outside the loop, adopted only if the backend is unchanged; failures are
        // ignored since the loop reads again a second later.
        var backend = _backend;
        if (backend == null) return;
        try
        {
            var snapshot = await backend.Status(3, WritingLang, InputIsUnsent, TriedProfile);
            Post(() =>
            {
                if (ReferenceEquals(_backend, backend)) Adopt(snapshot);
            });
        }
        catch { }
    }

    // -- screenshots and selftest -------------------------------------------------

    internal void PinStatusForShots(StatusSnapshot snapshot)
    {
        // Pinning makes Adopt ignore every later poll so screenshots keep this snapshot;
        // Raise(null) refreshes all bindings.
        _statusPinned = true;
        Status = snapshot;
        Raise(null);
    }

    internal void ClearInputFormChoiceForShots()
    {
        // Clearing the saved choice lets the form fall back to the server's default for the shot.
        Config.InputFormChoice = null;
        try { Config.Save(); }
        catch (Exception ex) { NativeLog.Write($"config: could not be written ({ex.Message})"); }
        NoteKey = null;
        RaiseFormFlags();
    }

    internal void ShowErrorForShots(string key) => FinishWithError(key);

    internal void ShowDoneForSelftest(JobResult r) => ShowDone(r);

    internal void SetInputFormForShots(string form)
    {
        // The forced form takes priority in CurrentForm over every other source.
        _selftestForm = form;
        RaiseFormFlags();
    }

    internal void ShowEmptyForShots()
    {
        Working = false;
        Input = "";
        JobId = null;
        RedoTargetId = null;
        SetResult(ResultKind.Empty, "");
        RaiseResultFlags();
    }

    internal void ShowKeypointsResultForShots(string output, IReadOnlyList<string> warns, int left)
    {
        Working = false;
        SetResult(ResultKind.Done, output, warns, 0, 3.2);
        ResultForm = "keypoints";
        ResultInputProse = true;
        RedoLeft = left;
        JobId = "shots";
        RedoTargetId = null;
        RaiseResultFlags();
    }

    internal void ShowRedoForShots(string output, int? left, bool monthUsedUp = false, bool profileChanged = false)
    {
        Working = false;
        SetResult(ResultKind.Done, output, Array.Empty<string>(), 0, 3.2);
        RedoLeft = left;
        RedoMonthUsedUp = monthUsedUp;
        ProfileChanged = profileChanged;
        JobId = "shots";
        RedoTargetId = null;
        _restoredRowId = null;
        RaiseResultFlags();
    }

    internal void ShowDiffForShots(IReadOnlyList<DiffPair> pairs, bool on)
    {
        Working = false;
        // The shown text joins the after sides with blank lines, so the diff and the text agree.
        SetResult(ResultKind.Done, string.Join("\n\n", pairs.Select(p => p.After)), Array.Empty<string>(), 0, 3.2);
        ResultForm = "draft";
        ResultPairs = pairs;
        RedoLeft = 2;
        JobId = "shots";
        RedoTargetId = null;
        _restoredRowId = null;
        ShowDiff = on;
        RaiseResultFlags();
    }

    internal void ShowRedoingForShots()
    {
        Working = true;
        JobId = "shots";
        RedoTargetId = null;
        _restoredRowId = null;
        SetResult(ResultKind.Busy, "");
        Redoing = true;
        Raise(nameof(Redoing));
    }

    internal void IngestStatusForSelftest(StatusSnapshot snapshot) => Status = snapshot;

    internal void BeginRunForSelftest() => BeginRun();

    internal void UseStringsForSelftest(Strings strings) => Strings = strings;

    internal void ForgetWritingPanesForSelftest() => ForgetWritingPanes();

    internal Task ReceiveInboxForSelftest(Backend backend) => ReceiveInbox(backend);

    internal void EndRunForSelftest(string? errorKey)
    {
        // Ends a run as an error, or as a plain Done result with text x.
        if (errorKey != null)
        {
            FinishWithError(errorKey);
            return;
        }
        SetResult(ResultKind.Done, "x");
        Working = false;
        Canceling = false;
    }

    internal void ApplyPolledForSelftest(JobResult r)
    {
        // Mirrors the result poll's state handling without posting, history reads or the hotkey
        // callback.
        switch (r.State)
        {
            case "done":
                ShowDone(r);
                Working = false;
                Canceling = false;
                return;
            case "canceled":
                SetResult(ResultKind.Canceled, r.Partial);
                NoteStopped(r, null);
                Working = false;
                Canceling = false;
                return;
            case "error":
                if (SplitRules.ShowsStopped("error", r.DoneParts))
                {
                    FinishStopped(r);
                    return;
                }
                break;
            default:
                SetResult(ResultKind.Busy, r.Partial);
                Chunk = r.Chunk ?? 0;
                Chunks = r.Chunks ?? 0;
                EtaSec = r.EtaSec;
                return;
        }
        FinishWithError(r.ErrorKey ?? "status_error_generic");
    }

    internal Func<ApiException, bool>? BeginRedoForSelftest(int? part = null, string? id = null, bool revert = false)
    {
        // Starts a redo without sending it and returns the refusal handler the real send would
        // use.
        if (RedoSend(part, id, revert) is not { } send) return null;
        var screen = SnapshotDone();
        BeginRun();
        var seq = _runSeq;
        return e => RedoRefused(e, send, screen, seq);
    }

    internal Action<string, int>? BeginRedoStoppedForSelftest(int? part = null, string? id = null)
    {
        // Only on a stopped screen with a redo that RedoSend would send.
        if (!OnStoppedScreen || !RedoSend(part, id).HasValue) return null;
        return BeginRedoStopped();
    }

    internal void RestoreForSelftest(HistoryItem item) => Restore(new HistoryRow(item, "", ""));

    internal void SetJobIdForSelftest(string? id) => JobId = id;

    internal void ConnectForSelftest(Backend backend) => ConnectTo(backend);

    internal void UseBackendForSelftest(Backend? backend) => _backend = backend;

    internal void DisconnectForSelftest()
    {
        // Cancels polling and refetching before dropping the backend so no loop acts on it again.
        _resultPoll?.Cancel();
        StopStoppedRefetch();
        _backend = null;
    }

    // -- notification helpers -------------------------------------------------------

    private void RaiseAccountFlags()
    {
        // Everything that reads status, the fatal key or the sign-in presenter.
        Raise(nameof(IsCloud));
        Raise(nameof(IsSignedIn));
        Raise(nameof(NeedsSignIn));
        Raise(nameof(CanSignOut));
        Raise(nameof(StatusErrorKey));
        Raise(nameof(SignInShown));
        Raise(nameof(StatusLineReopensSignIn));
    }

    private void SetResult(ResultKind kind, string text, IReadOnlyList<string>? warns = null, int regen = 0, double tookSec = 0)
    {
        // Resets every per-result field before setting the kind, so callers that need redo counts,
        // form or pairs set them afterwards, as ShowDone and RestoreDone do. ResultForm defaults
        // to the current form.
        Partial = text;
        Warns = warns ?? Array.Empty<string>();
        Regen = regen;
        TookSec = tookSec;
        RedoLeft = null;
        RedoMonthUsedUp = false;
        RedoParts = null;
        RedoEdited = false;
        ProfileChanged = false;
        ResultForm = CurrentForm;
        ResultInputProse = false;
        Redoing = false;
        ResultIsError = false;
        ResultErrorKey = null;
        ResultEdited = false;
        ResultPairs = Array.Empty<DiffPair>();
        ShowDiff = false;
        // Set last, so its notification and the flags it raises see the cleared fields.
        Result = kind;
        Raise(nameof(MetaLine));
        Raise(nameof(WarnLines));
    }

    private void ShowDone(JobResult r)
    {
        // Copies the finished job's output, redo data, form and diff pairs onto the pane.
        SetResult(ResultKind.Done, r.Output, r.Warns, r.Regen, r.TookSec);
        RedoLeft = r.RedoLeft;
        RedoMonthUsedUp = r.RedoMonthUsedUp;
        RedoParts = r.RedoParts;
        RedoEdited = r.RedoEdited;
        ProfileChanged = r.ProfileChanged;
        ResultForm = r.Form;
        ResultInputProse = r.InputProse;
        ResultPairs = r.Pairs;
        RaiseResultFlags();
    }

    private void RaiseResultFlags()
    {
        // Notifies every command flag and line that reads result state; setters call this rather
        // than tracking exact dependencies.
        Raise(nameof(CanCancel));
        Raise(nameof(CanAgain));
        Raise(nameof(CanEdit));
        Raise(nameof(CanRedo));
        Raise(nameof(RedoLeftLine));
        Raise(nameof(RedoOffered));
        Raise(nameof(ProfileChangedLine));
        Raise(nameof(ProseNoteLine));
        Raise(nameof(CanCopy));
        Raise(nameof(CanSaveEdit));
        Raise(nameof(MetaLine));
        Raise(nameof(WarnLines));
        Raise(nameof(CanResume));
        Raise(nameof(CanShowDiff));
        Raise(nameof(DiffPairRuns));
    }

    public void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    /// <summary>Runs the work on the UI thread; inline when there is no UI
    /// context or the caller is already on it.</summary>
    private void Post(Action work)
    {
        var enqueue = _enqueue;
        // Runs inline when no queue is set, or when the UI check says the caller is already on the
        // UI thread or no check is set; otherwise the work is queued.
        if (enqueue == null || (_onUi?.Invoke() ?? true))
        {
            work();
            return;
        }
        enqueue(work);
    }

    private bool Set<TValue>(ref TValue storage, TValue value, [CallerMemberName] string? name = null)
    {
        // Stores and notifies only when the value differs by default equality; the returned flag
        // lets setters skip side effects on no change.
        if (EqualityComparer<TValue>.Default.Equals(storage, value)) return false;
        storage = value;
        Raise(name);
        return true;
    }

    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // -- file runs ----------------------------------------------------------------------

    public FilesFlow Files
    {
        get
        {
            // Created on first read and wired once: it reads the current backend, posts through
            // this model, holds sleep through FilesHoldSleep, and each change refreshes the
            // rewrite and result flags.
            if (_files != null) return _files;
            _files = new FilesFlow(() => _backend, Post, FilesHoldSleep)
            {
                ServerSaysRunning = () => Status?.FilesJobRunning ?? false,
            };
            _files.Changed += () =>
            {
                Raise(nameof(Files));
                Raise(nameof(CanRewrite));
                RaiseResultFlags();
            };
            return _files;
        }
    }

    private void FilesHoldSleep(bool hold)
    {
        // The counterpart of the Working setter: a release happens only when no rewrite is
        // working.
        _filesHoldSleep = hold;
        if (hold)
        {
            Sleep.Hold();
            return;
        }
        if (!Working) Sleep.Release();
    }

    /// <summary>
    /// File runs are offered only in the draft form and only when the server enables them.
    /// </summary>
    public bool OffersFiles => (Status?.Files?.Enabled ?? false) && CurrentForm == "draft";

    public IReadOnlyList<string> FileExts => Status?.Files?.Exts ?? FilesStatus.DefaultExts;

    public bool CanStartFiles => FilesMayStart && !Files.Busy;

    public bool FilesMayStart
        => OffersFiles && _backend != null && !Working && !SplitChecking && !Files.Running && !Files.Starting
           && Status?.FilesJobRunning != true && Status?.State == "ready";

    public string? FilesStartRefusal
        => FilesMayStart ? null : _backend != null ? "status_busy" : "status_error_generic";

    public bool HasFileRunInFlight
    {
        get
        {
            var files = _files;
            // A local run that is running or starting counts, and so does a server-reported run
            // unless the file flow was told to ignore it.
            if (files != null && (files.Running || files.Starting)) return true;
            return (Status?.FilesJobRunning ?? false) && _files?.IgnoresServerRun != true;
        }
    }

    public string? SignOutFilesBodyKey
        => HasFileRunInFlight && Strings.Has("account_signout_confirm_files") ? "account_signout_confirm_files" : null;

    public QuitRules.Ask QuitAsk => QuitRules.For(HasLongRunInFlight, HasFileRunInFlight);

    public int? TrialLeftFromStatus => IsInTrial ? Status?.Trial?.Left : null;

    /// <summary>
    /// Inbox texts wait while a rewrite or a file run is busy.
    /// </summary>
    public bool InboxWaits => Working || FilesBusy;

    public bool FilesBusy => (_files?.Busy ?? false) || (Status?.FilesJobRunning ?? false);

    /// <summary>
    /// A quit waits for a file run that is busy, was stopped by a sign-out, or is being saved by
    /// the quit itself.
    /// </summary>
    internal bool FileQuitWait => FilesBusy || (_files?.SignOutStoppedRun ?? false) || _shutdownSaving;

    public bool CanSwitchWriting => !Working && !FilesBusy;

    internal void FilesHoldSleepForSelftest(bool hold) => FilesHoldSleep(hold);

    internal void FilesAdoptForSelftest(StatusSnapshot snapshot) => FilesAdopt(snapshot);

    private void FilesAdopt(StatusSnapshot snapshot)
    {
        // A server run the file flow was ignoring is dropped once the server reports none.
        if (!snapshot.FilesJobRunning && _files is { IgnoresServerRun: true } files) Post(files.ServerRunGone);
        // A signed-out cloud account does not start watching a server file run.
        if (snapshot is { IsCloud: true, SignedIn: false }) return;
        if (snapshot.FilesJobRunning && _backend != null && _files?.Watching != true)
            Post(() => Files.Watch());
    }

    public void Start(DispatcherQueue ui)
        => StartOn(() => ui.HasThreadAccess, work => ui.TryEnqueue(() => work()));

    /// <summary>
    /// Delay of the refetch asked for by window activation; zero fetches at once.
    /// </summary>
    internal static int StoppedNowDelayMs = 0;

    /// <summary>
    /// Only these codes can become warning lines; any other code from the server is dropped by
    /// WarnCopyKeys.
    /// </summary>
    public static readonly string[] KnownWarns =
    {
        "entity_new", "entity_lost", "broken", "keitai", "keitai_lost", "names_lost", "greeting", "length",
        "train_copy", "points_missing", "not_in_points", "quotes_added", "empty_brackets", "meta_line",
        "num_flip", "weekday_added", "kana_symbol", "katakana_person", "typo", "register_mixed",
        "honor_flip", "num_style", "lang_mismatch", "lang_script_mix", "lang_simp_trad", "lang_latin_word",
        "lang_register", "lang_short", "lang_form", "lang_notes_copy", "lang_tail",
    };

    /// <summary>
    /// The copy keys of a result's warnings: <c>warn_&lt;code&gt;</c> for each known code, in the form's
    /// variant, once each, leaving out what the catalogue does not have.
    /// </summary>
    public static IEnumerable<string> WarnCopyKeys(IReadOnlyList<string> warns, string form, Func<string, bool> has)
        => warns.Where(KnownWarns.Contains)
            .Select(w => InputForm.CopyKey("warn_" + w, form, has))
            .Where(has)
            .Distinct();

    /// <summary>
    /// True when started with --selftest or --shots in any letter case; dialogs, split questions
    /// and the guide are then skipped.
    /// </summary>
    internal static bool Unattended { get; } = Environment.GetCommandLineArgs().Any(a =>
        a.Equals("--selftest", StringComparison.OrdinalIgnoreCase) || a.Equals("--shots", StringComparison.OrdinalIgnoreCase));

    /// <summary>The done screen as it was before a redo, put back when the
    /// redo is refused.</summary>
    private sealed record DoneScreen(
        string Text,
        IReadOnlyList<string> Warns,
        int Regen,
        double TookSec,
        bool Edited,
        int? Left,
        bool MonthUsedUp,
        IReadOnlyList<RedoPart>? Parts,
        bool WholeEdited,
        bool ProfileChanged,
        string Form,
        bool Prose,
        string? JobId,
        string? TargetId,
        string? RestoredId,
        IReadOnlyList<DiffPair> Pairs);

    public enum AppTab
    {
        Rewrite = 0,
        Onboarding = 1,
    }

    public enum ResultKind
    {
        Empty = 0,
        Busy = 1,
        Done = 2,
        /// <summary>
        /// Also the stopped screen: Canceled with a done count above zero shows a split run that
        /// kept some parts.
        /// </summary>
        Canceled = 3,
    }
}
