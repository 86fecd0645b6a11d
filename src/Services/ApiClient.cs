/*
 * Holds a training-status record read leniently from a JSON object, and an exception that pairs a
 * message key with a numeric code. The exception recognises two specific key-and-code pairs.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

public sealed record TrainStatus(
    string State,
    string Stage,
    double ElapsedSec,
    string Sid,
    string? ErrorKey = null,
    TrainSelection? Selection = null,
    string? LogTail = null,
    bool Retry = false,
    bool UsedStored = false)
{
    public bool IsRunning => State == "running";
    public bool IsFinished => State is "done" or "failed";

    public static TrainStatus? From(JsonNode? node, string sid)
    {
        // Returns null unless the node is an object with a string state. Other missing fields fall
        // back: elapsed time to 0 and sid to the argument.
        if (node is not JsonObject o || Json.Str(o, "state") is not { } state) return null;
        // Retry is kept only for failed states. For example, state running with retry true yields
        // Retry false.
        return new TrainStatus(
            state,
            Json.Str(o, "stage"),
            Json.Double(o, "elapsed_sec") ?? 0,
            Json.Str(o, "sid") ?? sid,
            Json.Str(o, "error"),
            TrainSelection.From(o["selection"]),
            Json.Str(o, "log_tail"),
            state == "failed" && (Json.Bool(o, "retry") ?? false),
            Json.Bool(o, "use_stored") ?? false);
    }
}

public sealed class ApiException(string key, int code)
    : Exception($"{key} ({code})")
{
    public const string AccountLoadingKey = "onb_account_loading";
    public const string RevertsEditKey = "redo_reverts_edit";
    public string Key { get; } = key;
    public int Code { get; } = code;
    public bool AccountLoading => Code == 503 && Key == AccountLoadingKey;
    public bool RevertsEdit => Code == 409 && Key == RevertsEditKey;
    public RevertRange? Reverts { get; init; }
}
