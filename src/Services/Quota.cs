/*
 * Turns account JSON nodes into a metered quota record and sign-in info. Each From method returns
 * null when the node is not an object or a required field is missing or out of range, so one
 * malformed quota is dropped rather than half-filled. Optional fields fall back to empty strings,
 * zero or false.
 */
using System.Text.Json.Nodes;

namespace PelraTia.App.Services;

/// <summary>一个额度计量滑块（AI样式 / 一键精修）。来自 /api/account.quota。
/// 字段与 CloudApi.check_quota 一致；实测一键精修时 near/out 尚未由后端接线，
/// 客户端发生 402 时据此本地补算（见 SlickViewModel）。</summary>
public sealed record Quota(
    string Unit, string Plan, int Limit, int Used, int Left,
    bool Near, bool Out, double? ResetsAt,
    int ExtraLeft, double? ExtraNextExpiresAt,
    bool CanBuyExtra, bool CanUpgrade, string? Notice)
{
    public static Quota? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        string? unit = Json.Str(o, "unit");
        // Unit must be exactly "chars" or "words"; any other value, or a missing one, rejects the
        // whole quota.
        if (unit is null or not ("chars" or "words")) return null;
        // left 是可用数：缺失或为负都是脏数据，按异常丢弃——范围/弹层逻辑建在它之上
        if (Json.Int(o, "left") is not ( >= 0)) return null;
        // The nested extra object is required, and its left must also be a non-negative integer,
        // so extra {"left": -1} or no extra at all yields null.
        var extra = o["extra"] as JsonObject;
        if (extra == null || Json.Int(extra, "left") is not ( >= 0))
            return null;
        string? notice = Json.Str(o, "notice");
        return new Quota(
            Unit: unit,
            Plan: Json.Str(o, "plan") ?? "",
            Limit: Json.Int(o, "limit") ?? 0,
            Used: Json.Int(o, "used") ?? 0,
            Left: Json.Int(o, "left")!.Value,
            Near: Json.Bool(o, "near") ?? false,
            Out: Json.Bool(o, "out") ?? false,
            ResetsAt: Json.Double(o, "resets_at"),
            ExtraLeft: Json.Int(extra, "left")!.Value,
            ExtraNextExpiresAt: Json.Double(extra, "next_expires_at"),
            CanBuyExtra: Json.Bool(o, "can_buy_extra") ?? false,
            CanUpgrade: Json.Bool(o, "can_upgrade") ?? false,
            Notice: notice == "near" || notice == "out" ? notice : null);
    }

    /// <summary>弹出"已用超"面板：后端直接给 notice="out"，或 out 标记为真</summary>
    public bool ShowsOutPanel => Notice == "out" || Out;
}

/// <summary>登录态（account 端点的字段）。monthly 是服务端给出的展示串，不参与任何范围判断。</summary>
public sealed class AccountInfo
{
    public bool SignedIn { get; init; }
    public string? Email { get; init; }
    public string? Plan { get; init; }
    public string? Monthly { get; init; }

    public static AccountInfo? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        bool? si = Json.Bool(o, "signed_in");
        // signed_in is the only required field; email, plan and monthly may each stay null.
        if (si is null) return null;
        return new AccountInfo
        {
            SignedIn = si.Value,
            Email = Json.Str(o, "email"),
            Plan = Json.Str(o, "plan"),
            Monthly = Json.Str(o, "monthly"),
        };
    }
}
