using System.ComponentModel;

namespace PelraTia.App.Services;

/// <summary>
/// Watches one training session's status on the engine: asks at once, then every few seconds, until
/// the training is done, has failed or was refused. Answers are handed on through <c>post</c> (the UI
/// thread in the app), and an answer that arrives after the watch moved on is dropped.
/// </summary>
public sealed class TrainingMonitor(Func<Backend?> client, Action<Action> post, Func<Task> refreshStatus)
    : INotifyPropertyChanged
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    // Bumped by every new watch, Stop and ForgetAll: a poll or a look of an older generation ends.
    private int _gen;
    private bool _watching;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The session watched, or the one last taken in.</summary>
    public string? Sid { get; private set; }
    /// <summary>The last answer; null until one comes for this session.</summary>
    public TrainStatus? Status { get; private set; }
    /// <summary>When a done answer first came (UTC).</summary>
    public DateTime? DoneAt { get; private set; }

    /// <summary>Where a run finished counts as done, the onboarding refreshes its guide.</summary>
    public Action? AfterDone { get; set; }
    /// <summary>The sessions remembered on this machine, newest first, for <see cref="RestoreIfNeeded"/>.</summary>
    public Func<IReadOnlyList<string>>? Remembered { get; set; }

    public bool HasState => Status is not null;
    public bool IsRunning => Status?.IsRunning == true;
    /// <summary>Watched, and not yet done, failed or refused.</summary>
    public bool IsOnItsWay => _watching;
    public bool IsDone => Status?.State == "done";
    public bool IsFailed => Status?.State == "failed";
    /// <summary>Why the engine would not start the training (a "none" answer with a key).</summary>
    public string? RefusalKey => Status is { State: "none", ErrorKey: { } key } ? key : null;
    public string? FailureKey => IsFailed ? Status!.ErrorKey : null;
    public bool CanRetry => IsFailed && Status!.Retry;
    public double ElapsedSec => Status?.ElapsedSec ?? 0;

    /// <summary>Watches a session; another session's answer and end are put away first.</summary>
    public void Watch(string sid)
    {
        if (sid != Sid) { Status = null; DoneAt = null; }
        Begin(sid);
    }

    /// <summary>Watches a run started afresh: even for the same session, the last answer is put away.</summary>
    public void WatchNewRun(string sid)
    {
        Status = null;
        DoneAt = null;
        Begin(sid);
    }

    /// <summary>Stops asking; what was answered stays.</summary>
    public void Stop()
    {
        Interlocked.Increment(ref _gen);
        _watching = false;
        Raise();
    }

    /// <summary>Puts away a finished session when nothing is on its way.</summary>
    public void ForgetFinished()
    {
        if (IsOnItsWay) return;
        Sid = null;
        Status = null;
        DoneAt = null;
        Raise();
    }

    /// <summary>Stops and puts everything away, answers on their way too (a sign-out, another account).</summary>
    public void ForgetAll()
    {
        Interlocked.Increment(ref _gen);
        if (Sid is null && Status is null && !_watching) return;
        _watching = false;
        Sid = null;
        Status = null;
        DoneAt = null;
        Raise();
    }

    /// <summary>Takes in a status as if the engine had answered it.</summary>
    public void IngestForSelftest(TrainStatus? status)
    {
        if (status is not null) Apply(status);
    }

    /// <summary>
    /// With nothing watched, looks for a training of this account still running among the remembered
    /// sessions and watches the first found. False while the engine is still loading the account, so
    /// the caller asks again; true once settled, whether found or not.
    /// </summary>
    public async Task<bool> RestoreIfNeeded()
    {
        if (Sid is not null || _watching) return true;
        if (client() is not { } backend || Remembered?.Invoke() is not { } sids) return true;
        int gen = Volatile.Read(ref _gen);
        foreach (var sid in sids)
        {
            TrainStatus status;
            try { status = await backend.TrainStatus(sid); }
            catch (ApiException e) when (e.AccountLoading) { return false; }
            catch (Exception ex)
            {
                NativeLog.Write($"training: could not look at {sid} ({ex.GetType().Name})");
                continue;
            }
            if (gen != Volatile.Read(ref _gen)) return true;
            if (!status.IsRunning) continue;
            NativeLog.Write($"training: {sid} is still running; watching it again");
            post(() =>
            {
                if (gen != Volatile.Read(ref _gen)) return;
                Watch(sid);
                Apply(status);
            });
            return true;
        }
        return true;
    }

    private void Begin(string sid)
    {
        int gen = Interlocked.Increment(ref _gen);
        Sid = sid;
        _watching = true;
        Raise();
        _ = Poll(sid, gen);
    }

    private async Task Poll(string sid, int gen)
    {
        while (gen == Volatile.Read(ref _gen))
        {
            if (client() is { } backend)
            {
                try
                {
                    var status = await backend.TrainStatus(sid);
                    post(() => { if (gen == Volatile.Read(ref _gen)) Apply(status); });
                }
                catch (Exception ex)
                {
                    // The account still loading, or the engine not answering: asked again next time.
                    if (ex is not ApiException { AccountLoading: true })
                        NativeLog.Write($"training: status of {sid} not read ({ex.GetType().Name})");
                }
            }
            await Task.Delay(PollEvery);
        }
    }

    private void Apply(TrainStatus status)
    {
        bool wasWatching = _watching;
        if (status.Sid != Sid) DoneAt = null;
        Sid = status.Sid;
        Status = status;
        if (status.State == "done") DoneAt ??= DateTime.UtcNow;
        if (status.IsFinished || RefusalKey is not null)
        {
            Interlocked.Increment(ref _gen);
            _watching = false;
        }
        Raise();
        if (!wasWatching || !status.IsFinished) return;
        NativeLog.Write($"training: {status.Sid} {status.State}{(status.ErrorKey is { } key ? " (" + key + ")" : "")}");
        if (status.State == "done") AfterDone?.Invoke();
        _ = refreshStatus();
    }

    private void Raise() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
