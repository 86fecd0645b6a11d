/*
 * Parses the training status object into GuideTrain. Required counts come from the top level and
 * from the nested window object. The running job, retrain, styles and extra-use parts are built by
 * their own From methods. Each parser returns null for a non-object node or a missing required
 * field.
 */
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>会员训练状态：资格 + 时间窗内的训练余量 + retrain / styles / extra_use 用量</summary>
public sealed record GuideTrain(bool Entitled, int? Included, int Done, int? Remaining,
    GuideRunning? Open, int WindowLimit, int WindowUsed, DateTimeOffset? NextFreeAt,
    bool CanStart, string? BlockedBy)
{
    public GuideRetrain? Retrain { get; init; }
    public GuideStyles? Styles { get; init; }
    public GuideRetrain? ExtraUse { get; init; }

    public static GuideTrain? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        bool? entitled = Json.Bool(o, "entitled");
        int? done = Json.Int(o, "done");
        bool? canStart = Json.Bool(o, "can_start");
        var win = o["window"] as JsonObject;
        int? limit = win == null ? null : Json.Int(win, "limit");
        int? used = win == null ? null : Json.Int(win, "used");
        // All five values are required; a missing window leaves limit and used null, so the whole
        // status is rejected.
        if (entitled is null || done is null || canStart is null || limit is null || used is null) return null;
        double? nf = win == null ? null : Json.Double(win, "next_free_at");
        return new GuideTrain(
            Entitled: entitled.Value,
            Included: Json.Int(o, "included"),
            Done: done.Value,
            Remaining: Json.Int(o, "remaining"),
            Open: GuideRunning.From(o["open"]),
            WindowLimit: limit.Value,
            WindowUsed: used.Value,
            NextFreeAt: nf == null ? null : DateTimeOffset.FromUnixTimeMilliseconds((long)nf.Value),
            CanStart: canStart.Value,
            BlockedBy: Json.Str(o, "blocked_by"))
        {
            // These nested parts are optional: a missing or malformed one only leaves its property
            // null and does not reject the status.
            Retrain = GuideRetrain.From(o["retrain"]),
            Styles = GuideStyles.From(o["styles"]),
            ExtraUse = GuideRetrain.From(o["extra_use"]),
        };
    }
}

public sealed record GuideRunning(string Id, string Sid, string Status)
{
    public static GuideRunning? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        string? id = Json.Str(o, "id"), sid = Json.Str(o, "sid"), status = Json.Str(o, "status");
        // id, sid and status are all required; if any is absent, Open on the parent is null.
        if (id is null || sid is null || status is null) return null;
        return new GuideRunning(id, sid, status);
    }
}
