using System.Text.Json.Nodes;
using PelraTia.App.Services;
using Xunit;

namespace PelraTia.App.Tests;

/// <summary>When the app model shows the sign-in dialog (SignInPresenter's episodes).</summary>
public class SignInTests
{
    private static StatusSnapshot Cloud(bool signedIn) => StatusSnapshot.From(JsonNode.Parse(signedIn
        ? """{"state": "ready", "model_ok": true, "engine": "cloud", "account": {"signed_in": true}}"""
        : """{"state": "error", "model_ok": true, "error": "status_error_signin", "engine": "cloud", "account": {"signed_in": false}}"""))!;

    [Fact]
    public void EachNeedToSignInIsOneEpisodeThatThePersonMayPutAwayAndReopen()
    {
        var path = Path.Combine(Path.GetTempPath(), $"signin-tests-{Guid.NewGuid():N}.json");
        var m = new AppModel(path);
        try
        {
            m.IngestStatusForSelftest(Cloud(false));
            Assert.True(m.SignInShown);

            m.CancelSignIn();
            m.IngestStatusForSelftest(Cloud(false));
            Assert.False(m.SignInShown);
            Assert.True(m.StatusLineReopensSignIn);

            m.ReopenSignIn();
            Assert.True(m.SignInShown);

            // A status read before the success still asks: no new episode.
            m.SignInSucceeded();
            m.IngestStatusForSelftest(Cloud(false));
            Assert.False(m.SignInShown);

            // Signed in, then out again: a new episode shows the dialog again.
            m.IngestStatusForSelftest(Cloud(true));
            m.IngestStatusForSelftest(Cloud(false));
            Assert.True(m.SignInShown);
        }
        finally
        {
            m.DisconnectForSelftest();
            File.Delete(path);
        }
    }
}
