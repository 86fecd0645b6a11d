using System.ComponentModel;

namespace PelraTia.App.Services;

/// <summary>
/// The browser sign-in: asks the engine to open the sign-in page, then reads the attempt's status
/// until it is done (<see cref="OnSignedIn"/>, through <c>post</c>), failed (<see cref="ErrorKey"/>)
/// or put away. A status read of an attempt that was started over or cancelled is dropped.
/// </summary>
public sealed class SignInFlow(SignInTransport transport, Action<Action> post) : INotifyPropertyChanged
{
    public enum StepKind { Start, Waiting }

    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(1);

    private int _gen;

    public event PropertyChangedEventHandler? PropertyChanged;

    public StepKind Step { get; private set; } = StepKind.Start;
    /// <summary>Why the last attempt failed; null while none has.</summary>
    public string? ErrorKey { get; private set; }
    public Action? OnSignedIn { get; set; }

    /// <summary>Opens the sign-in page in the browser and waits for the attempt to end.</summary>
    public async Task Start()
    {
        int gen = Interlocked.Increment(ref _gen);
        Set(StepKind.Waiting, null);
        try
        {
            await transport.Start();
            while (gen == Volatile.Read(ref _gen))
            {
                await Task.Delay(PollEvery);
                if (gen != Volatile.Read(ref _gen)) return;
                var status = await transport.Status();
                if (status.State == "waiting") continue;
                post(() =>
                {
                    if (gen != Volatile.Read(ref _gen)) return;
                    NativeLog.Write("signin: the browser sign-in is " + status.State + (status.ErrorKey is { } k ? " (" + k + ")" : ""));
                    // "idle": the engine dropped the attempt; the dialog offers it again.
                    Set(StepKind.Start, status.State == "error" ? status.ErrorKey ?? "status_error_signin" : null);
                    if (status.State == "done") OnSignedIn?.Invoke();
                });
                return;
            }
        }
        catch (Exception ex)
        {
            var key = SignInRules.MessageKey(ex);
            NativeLog.Write("signin: the browser sign-in failed (" + ex.GetType().Name + ") -> " + key);
            post(() => { if (gen == Volatile.Read(ref _gen)) Set(StepKind.Start, key); });
        }
    }

    /// <summary>A new sign-in episode: back to the first step, the last failure put away.</summary>
    public void StartOver()
    {
        Interlocked.Increment(ref _gen);
        Set(StepKind.Start, null);
    }

    /// <summary>The person put the dialog away: the engine stops waiting for the browser.</summary>
    public void Cancel()
    {
        bool waiting = Step == StepKind.Waiting;
        StartOver();
        if (!waiting) return;
        _ = transport.Cancel().ContinueWith(
            t => NativeLog.Write("signin: cancel not taken (" + t.Exception!.InnerException?.GetType().Name + ")"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Set(StepKind step, string? errorKey)
    {
        Step = step;
        ErrorKey = errorKey;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }
}
