using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>
/// The three backend calls the browser sign-in flow uses, bundled in one record:
/// <see cref="FromBackend"/> binds them to <see cref="Backend.AccountBrowserStart"/> /
/// <see cref="Backend.AccountBrowserStatus"/> / <see cref="Backend.AccountBrowserCancel"/>.
/// </summary>
public sealed record SignInTransport(
    Func<Task> Start,
    Func<Task<BrowserSignInStatus>> Status,
    Func<Task> Cancel)
{
    /// <summary>
    /// Builds a transport that defers resolving the backend until each call, so a flow created
    /// before the backend is known still works.
    /// </summary>
    public static SignInTransport FromBackend(Func<Backend?> provide) => new(
        Start: () => (provide() ?? throw new ApiException("status_error_generic", 0)).AccountBrowserStart(),
        Status: () => (provide() ?? throw new ApiException("status_error_generic", 0)).AccountBrowserStatus(),
        Cancel: () => provide()?.AccountBrowserCancel() ?? Task.CompletedTask);
}

/// <summary>
/// One reading of the backend's background sign-in attempt.
///
/// The status document holds a <c>"state"</c> field plus an <c>"error"</c> field. Parsing the
/// document here keeps it out of the flow's bookkeeping.
/// </summary>
public sealed record BrowserSignInStatus(string State, string? ErrorKey = null)
{
    /// <summary>
    /// Parses a status document, or <c>null</c> when there is none to parse.
    ///
    /// A state with no error key still counts as a reading; only a missing or unrecognised
    /// <c>state</c> is treated as "no status available", since none of the four states is safe
    /// to invent.
    /// </summary>
    public static BrowserSignInStatus? From(object? body)
    {
        // Anything that is not a JSON object, including null or a JSON array, yields no reading
        // rather than an exception, so callers must handle a null result.
        if (body is not JsonObject root)
        {
            return null;
        }

        var state = Json.Str(root, "state");
        // Only these four states are accepted; a missing state or any other value returns null
        // instead of mapping to a default, because guessing a state could end or stall the flow
        // wrongly.
        if (state is not ("idle" or "waiting" or "done" or "error"))
        {
            return null;
        }

        // The error key is optional and stays null when absent, even for the "error" state.
        return new BrowserSignInStatus(state, Json.Str(root, "error"));
    }
}
