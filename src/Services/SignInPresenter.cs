namespace PelraTia.App.Services;

/// <summary>
/// Whether the sign-in dialog is up, as a value the app model copies, observes and compares. Each
/// time the cloud engine starts to ask for a sign-in is a new episode, with the dialog shown; put
/// away, it stays away for the rest of the episode unless reopened. Just after a success, a status
/// read before it still asks: that starts no episode.
/// </summary>
public record struct SignInPresenter
{
    private static readonly TimeSpan SuccessGrace = TimeSpan.FromSeconds(10);

    private DateTime? _succeededAt;

    public bool Shown { get; private set; }
    public int Episode { get; private set; }
    /// <summary>The engine asks for a sign-in, and this episode is on.</summary>
    public bool Asking { get; private set; }

    public void Observe(bool isCloud, bool needsSignIn, DateTime now)
    {
        if (!isCloud || !needsSignIn)
        {
            Asking = false;
            Shown = false;
            _succeededAt = null;
            return;
        }
        if (Asking || _succeededAt is { } at && now - at < SuccessGrace) return;
        Episode++;
        Asking = true;
        Shown = true;
    }

    public void Reopen() => Shown = true;

    public void Cancel() => Shown = false;

    public void Succeeded(DateTime now)
    {
        Shown = false;
        Asking = false;
        _succeededAt = now;
    }
}
