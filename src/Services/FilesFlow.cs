using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelraTia.App.Services;

/// One job at a time: planning, asking, running, closing, signing out.
public sealed class FilesFlow
{
    /// <summary>
    /// The poll reads the job once per Interval, and with the failure limit this sets how long the
    /// server can be silent before the run is given up.
    /// </summary>
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    readonly Func<Backend?> _backend;
    readonly Action<Action> _post;
    readonly Action<bool> _holdSleep;
    private CancellationTokenSource? _poll;
    /// The id and the backend of the plan being read right now, so a click
    /// that changes the app's mind can stop the server reading.
    private (string Id, Backend Backend)? _reading;
    /// When this app last cancelled a reading itself. A plan asked at once
    /// can find the one just cancelled still standing down (409); that
    /// answer is heard once more (a few times, within a few seconds)
    /// instead of shown.
    private long? _ownCancelAt;

    public FilesFlow(Func<Backend?> backend, Action<Action> post, Action<bool> holdSleep)
    {
        _backend = backend;
        _post = post;
        _holdSleep = holdSleep;
    }

    public event Action? Changed;

    /// The job this flow shows.
    public FilesJob? Job { get; private set; }
    /// The asking before a start is under way.
    public bool Asking { get; private set; }

    /// A plan is being read by the server right now.
    public bool Planning { get; private set; }

    /// A Start is being answered.
    public bool Starting { get; private set; }

    /// Stop is being answered.
    public bool Stopping { get; private set; }

    public bool Running => Job?.IsRunning ?? false;

    /// Asking or starting makes the job a job every other flow waits around.
    public bool Busy => Asking || Starting || Running;

    /// The job is still this flow's to show and drive.
    public bool ShowsList => Job != null;

    public bool Watching => _poll != null;

    /// The account this app is loyal to. Bumped at sign-out (and when a
    /// plan is cancelled), so an action answered after that goes unheard.
    public int Epoch { get; private set; }

    /// A run was stopped on the server when this account signed out.
    /// Drives the notice on the connect view.
    public bool SignOutStoppedRun { get; private set; }

    public void NoteSignOutStop() => SignOutStoppedRun = true;

    /// The app has given this flow up, so what the server says about a run
    /// is no longer this app's to follow, until a run is started here again
    /// or the server is seen with nothing running.
    public bool IgnoresServerRun { get; private set; }

    /// <summary>
    /// A false return means another ask, start or run already holds the flow; the caller must not
    /// go on.
    /// </summary>
    public bool TryBeginAsk()
    {
        if (Busy) return false;
        Asking = true;
        Changed?.Invoke();
        return true;
    }

    public void EndAsk()
    {
        if (!Asking) return;
        Asking = false;
        Changed?.Invoke();
    }

    /// Folders dropped into the list are not read: they go into the plan as
    /// folder rows; only loose files are sent to the server to plan.
    public async Task<FilesPlan?> Plan(IReadOnlyList<string> paths, string lang)
    {
        var backend = _backend();
        if (backend is null) return FilesPlan.Failed("status_error_generic");
        var folders = paths.Where(IsFolder).Select(FilesRules.FolderRow).ToList();
        // When nothing was dropped as a folder, the caller's list is used as it stands and no copy
        // is made.
        var files = folders.Count == 0
            ? paths
            : paths.Where(p => !IsFolder(p)).ToList();
        if (folders.Count > 0)
            NativeLog.Write($"files: {folders.Count} folder(s) dropped, not read; {files.Count} file(s) asked about");
        // A drop made only of folders never reaches the server and never sets Planning.
        if (files.Count == 0) return FilesRules.AddingFolders(folders, null);
        var epoch = Epoch;
        var id = Guid.NewGuid().ToString("N");
        // The id is sent with the plan request, so CancelPlan can stop this exact reading on the
        // server through the same backend.
        _reading = (id, backend);
        Planning = true;
        Changed?.Invoke();
        try
        {
            var plan = await AskPlan(backend, files, lang, id, epoch);
            return FilesRules.AddingFolders(folders, plan);
        }
        catch (ApiException e)
        {
            NativeLog.Write($"files: no plan ({e.Code} {e.Key})");
            return FilesPlan.Failed(FilesRules.ErrorKey(e.Key));
        }
        catch (Exception e)
        {
            NativeLog.Write($"files: no plan ({e.GetType().Name})");
            return FilesPlan.Failed("status_error_generic");
        }
        finally
        {
            // Only the call that still owns the current epoch clears Planning and _reading; after
            // a CancelPlan or Forget, a newer plan may already hold them, and this late finally
            // must not clear its state.
            if (epoch == Epoch)
            {
                Planning = false;
                _reading = null;
                Changed?.Invoke();
            }
        }
    }

    /// How long a plan is asked again after the server says its own cancel
    /// is still standing down. Past that it is reported.
    internal static readonly TimeSpan QuietBusyFor = TimeSpan.FromSeconds(5);
    /// The wait between asks.
    internal static readonly TimeSpan QuietBusyEvery = TimeSpan.FromMilliseconds(250);
    /// How long after this app's own cancel a 409 still counts as the old
    /// cancel's: past that it is a genuine one, and asked once, at once.
    internal static readonly TimeSpan QuietBusyAfterCancel = TimeSpan.FromSeconds(5);
    /// The time source, swapped by the selftest to run the retry without
    /// the real waits.
    internal Func<long> NowMs { get; set; } = () => Environment.TickCount64;
    /// The wait between asks, swapped by the selftest, like NowMs.
    internal Func<TimeSpan, Task> Delay { get; set; } = t => Task.Delay(t);

    private async Task<FilesPlan> AskPlan(Backend b, IReadOnlyList<string> files, string lang,
        string id, int epoch)
    {
        var started = NowMs();
        // Quiet retrying applies only when this app itself cancelled a reading within the last
        // QuietBusyAfterCancel; a 409 with no recent cancel of our own is reported on the first
        // answer. Example: cancelled at tick 10000, asked at 13000, so 3000 <= 5000 and a busy
        // answer is asked again.
        var quiet = _ownCancelAt is { } c && started - c <= (long)QuietBusyAfterCancel.TotalMilliseconds;
        var asked = 0;
        do
        {
            try
            {
                return await b.PlanFiles(files, lang, id);
            }
            catch (ApiException e)
                when (quiet && FilesRules.ErrorKey(e.Key) == "status_busy" && epoch == Epoch
                      && NowMs() - started < (long)QuietBusyFor.TotalMilliseconds)
            {
                // Only the first quiet retry is logged, so a five-second run of 250 ms retries
                // leaves one log line instead of about twenty.
                if (asked++ == 0)
                    NativeLog.Write("files: the server is still stopping the reading just cancelled; asking again quietly (up to 5 s)");
            }
            // Reached only after a filtered busy answer; any other exception, or a busy answer
            // past QuietBusyFor, leaves the loop through the throw and is handled by Plan.
            await Delay(QuietBusyEvery);
        }
        while (epoch == Epoch);
        return FilesPlan.Failed("status_busy");
    }

    /// Back out of the suffix question before an answer came in. The
    /// reading is told to stop, and its answer goes unheard.
    public void CancelPlan()
    {
        if (!Planning) return;
        var reading = _reading;
        // Epoch is bumped before anything else changes, so the awaiting Plan call sees the change
        // in its finally and leaves the state alone.
        Epoch++;
        _reading = null;
        Planning = false;
        Asking = false;
        NativeLog.Write("files: the reading of the files was cancelled before the question");
        Changed?.Invoke();
        if (reading is { } r) _ = CancelReadingAsync(r.Backend, r.Id);
    }

    /// Asked for by the id the plan was asked with; a failure says nothing
    /// to anyone but the log.
    private async Task CancelReadingAsync(Backend b, string id)
    {
        // The timestamp is taken before the cancel is awaited, so a plan asked right after it
        // already counts as following our own cancel.
        _ownCancelAt = NowMs();
        try { await b.CancelPlan(id); }
        catch (Exception e) { NativeLog.Write($"files: the reading could not be cancelled on the server ({e.GetType().Name})"); }
    }

    /// Whether a dropped path is a folder rather than a file. A seam, so
    /// the selftest can say which is which without a real folder.
    internal Func<string, bool> IsFolder { get; set; } = System.IO.Directory.Exists;

    /// What the server says about a run now. A seam, so the selftest can
    /// say it without a server to ask; by default nothing is running.
    internal Func<bool> ServerSaysRunning { get; set; } = () => false;

    /// Start the run. Null when the server took the job; otherwise the key
    /// to show in its place — and for a start the server refused, a refused
    /// card of its own with that sentence and no files under it.
    public async Task<string?> Start(
        IReadOnlyList<string> paths, string lang, string suffix, string suffixPartial, string profile)
    {
        var b = _backend();
        if (b is null) return Refuse(paths, "status_error_generic");
        var epoch = Epoch;
        Starting = true;
        Changed?.Invoke();
        try
        {
            await b.StartFiles(paths, lang, suffix, suffixPartial, profile);
        }
        catch (Exception e)
        {
            var key = e is ApiException ae ? FilesRules.ErrorKey(ae.Key) : "status_error_generic";
            NativeLog.Write($"files: not started ({(e is ApiException ape ? $"{ape.Code} {ape.Key}" : e.GetType().Name)})");
            // Signed out while it was being answered: there is no account
            // for the answer to belong to.
            if (epoch != Epoch) return key;
            Starting = false;
            return Refuse(paths, key);
        }
        // Signed out while the 200 came home: the run is not this flow's
        // to show.
        if (epoch != Epoch)
        {
            NativeLog.Write($"files: started, {paths.Count} file(s), but the account signed out meanwhile; not followed");
            // The server accepted a run that no account here shows, so later polling through Watch
            // is held off until ServerRunGone or a new local start.
            IgnoresServerRun = true;
            return null;
        }
        NativeLog.Write($"files: started, {paths.Count} file(s)");
        IgnoresServerRun = false;
        Job = FilesJob.Pending(paths);
        Starting = false;
        // A poll that is already running picks the new job up on its next read, so only Changed is
        // raised in that case.
        if (_poll == null) Poll(b);
        else Changed?.Invoke();
        return null;
    }

    /// The start was put up but cannot go ahead; the card says what
    /// refused it.
    public void RefuseStart(IReadOnlyList<string> paths, string key, string why = "things changed while the question was up")
    {
        NativeLog.Write($"files: not started ({key}: {why})");
        _ = Refuse(paths, key);
    }

    /// A refused card of its own: the words are staged in the list as the
    /// sentence they are, over an empty run.
    private string Refuse(IReadOnlyList<string> paths, string key)
    {
        Job = FilesJob.Refused(paths, key);
        Stopping = false;
        Changed?.Invoke();
        return key;
    }

    /// Follow what the server is running, unless a poll is already going
    /// or the server's run is not this app's to follow.
    public void Watch()
    {
        if (_poll != null || IgnoresServerRun) return;
        var b = _backend();
        if (b is not null) Poll(b);
    }

    /// The server was seen with nothing running, so the app follows its
    /// runs again.
    public void ServerRunGone() => IgnoresServerRun = false;

    /// The account is gone. Loyalty to the server returns only when it is
    /// seen with nothing running.
    public void Forget()
    {
        var hadList = Job != null || Asking || Starting || Watching;
        // This app showed, started or was following a run whose account
        // has gone: that run does not outlive the account on this server.
        if (Running || Starting || Watching || ServerSaysRunning())
            SignOutStoppedRun = true;
        // The reading is captured before the reset below clears _reading, so it can still be
        // cancelled through that account's backend.
        var reading = Planning ? _reading : null;
        // What a watcher still threads must not land on the account that
        // signs in next.
        Epoch++;
        StopPolling();
        Job = null;
        Asking = false;
        Planning = false;
        _reading = null;
        Starting = false;
        Stopping = false;
        IgnoresServerRun = true;
        // Told to stop, through its own backend: it is that account's
        // reading it is stopping.
        if (reading is { } r) _ = CancelReadingAsync(r.Backend, r.Id);
        if (hadList) NativeLog.Write("files: the account signed out; its file run is no longer shown or followed");
        Changed?.Invoke();
    }

    /// The button that was put up. Can be sent again until the server has been
    /// heard; a reply never makes it clickable once stopping is set.
    public void Stop()
    {
        if (!Running || Stopping) return;
        var b = _backend();
        if (b is null) return;
        Stopping = true;
        Changed?.Invoke();
        _ = StopAsync(b);
    }

    private async Task StopAsync(Backend b)
    {
        try { await b.CancelFiles(); }
        catch (Exception e)
        {
            // Not dead yet: the run, the poll and the seat, all as they were.
            NativeLog.Write($"files: stop failed ({e.GetType().Name})");
            // The reset is posted back because StopAsync finishes on whatever thread the await
            // resumes on, while the flow's state is changed on the posting thread.
            _post(() => { Stopping = false; Changed?.Invoke(); });
        }
    }

    /// Leaving the screen: a run that has not finished keeps until Stop or
    /// a sign-out; one that has finished is taken down, and its workspace
    /// on the server cleared.
    public void Close()
    {
        // A running job, or no job at all, makes Close do nothing; only a finished or refused job
        // is taken down.
        if (Running || Job is not { } old) return;
        StopPolling();
        Job = null;
        Stopping = false;
        // What the screen showed is gone from it; a run the server still
        // reports is not this app's to follow.
        if (ServerSaysRunning()) IgnoresServerRun = true;
        Changed?.Invoke();
        // A local job, such as a refused card, has no server workspace to clear.
        if (!old.Local && _backend() is { } b) _ = ClearAsync(b);
    }

    /// A finished job's workspace is cleared on the server. An unreachable
    /// server is left as it is.
    private static async Task ClearAsync(Backend b)
    {
        try { await b.ClearFiles(); }
        catch (Exception e)
        {
            NativeLog.Write($"files: clear failed ({e.GetType().Name})");
        }
    }

    private void Poll(Backend b)
    {
        var cts = new CancellationTokenSource();
        _poll = cts;
        _holdSleep(true);
        Changed?.Invoke();
        _ = Task.Run(async () =>
        {
            var failures = 0;
            while (!cts.IsCancellationRequested)
            {
                // A backend swapped out, or gone to null, ends this poll, because its reads would
                // describe another server.
                if (_backend() != b)
                {
                    _post(() => { if (_poll == cts) Lost(); });
                    break;
                }
                try
                {
                    var job = await b.ReadFilesJob();
                    // Each posted update checks _poll == cts, so a poll that was stopped or
                    // replaced cannot write over the current job.
                    _post(() => { if (_poll == cts) Apply(job); });
                    // The failure count resets on every good read, so only ten failed reads in a
                    // row, about ten seconds apart by Interval, end the poll.
                    failures = 0;
                    // The loop ends after the first non-running read has been posted, so the final
                    // state is applied exactly once.
                    if (!job.IsRunning) break;
                }
                catch (Exception e)
                {
                    // One missed read is news; the same one every second is not.
                    if (++failures == 1) NativeLog.Write($"files: job read failed ({e.GetType().Name})");
                    if (failures >= 10)
                    {
                        // Ten missed reads in a row: stop asking, and say so
                        // rather than go on as before.
                        _post(() => { if (_poll == cts) Lost(); });
                        break;
                    }
                }
                try { await Task.Delay(Interval, cts.Token); }
                catch (OperationCanceledException) { break; }
            }
            // This cleanup runs however the loop ended. If StopPolling already cleared _poll, the
            // check skips it, so _holdSleep(false) is not issued twice for the same poll.
            _post(() =>
            {
                if (_poll != cts) return;
                _poll = null;
                _holdSleep(false);
                Changed?.Invoke();
            });
        });
    }

    private void StopPolling()
    {
        var cts = _poll;
        if (cts is null) return;
        // _poll is cleared before Cancel, so the posted callbacks of the cancelled loop see a
        // different _poll and do nothing.
        _poll = null;
        cts.Cancel();
        _holdSleep(false);
    }

    /// What the server said about the job: an idle one with no files is
    /// nothing to show.
    private void Apply(FilesJob job)
    {
        // An idle report with no files clears the job, which also turns ShowsList off.
        Job = job.State == "idle" && job.Files.Count == 0 ? null : job;
        if (!job.IsRunning)
        {
            // Whatever finished the run, the app is no longer waiting on a
            // stop it asked for.
            if (Stopping) Stopping = false;
            NativeLog.Write($"files: run {job.State}{(job.Error is null ? "" : " " + job.Error)}, {job.Files.Count(r => r.State == "saved")} of {job.Files.Count} saved");
        }
        Changed?.Invoke();
    }

    private void Lost()
    {
        NativeLog.Write("files: the server stopped answering about the run");
        var seen = Job;
        // What was on the screen stops being claimed as live.
        if (seen is not null) Job = FilesRules.Lost(seen);
        // Nobody is holding Stop's answer, so its spinner is given up too.
        Stopping = false;
        Changed?.Invoke();
    }

    /// A job to show without a server behind it, for the preview and the
    /// selftest.
    internal void ShowForShots(FilesJob job)
    {
        StopPolling();
        Job = job;
        Stopping = false;
        Changed?.Invoke();
    }

    internal void ShowPlanningForShots(bool on)
    {
        Planning = on;
        Asking = on;
        Changed?.Invoke();
    }

    /// For the shots and the selftest: a job that arrived from the server.
    internal void ApplyForSelftest(FilesJob job) => Apply(job);

    internal void LostForSelftest() => Lost();
}
