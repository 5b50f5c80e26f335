/*
 * Turns JSON responses into validated account, preference and horn models, throwing
 * FormatException or ApiException at the first value that is missing, out of range or
 * inconsistent. AssistantAccount.Parse checks the session scope and that the bound Steam id equals
 * the expected one, then hands the entitlements to ParseEntitlements. DogtagData.Parse runs that
 * same entitlement check again against the current account's id and name. It then checks
 * preferences against the preset and theme lists from the same response, and checks horn state
 * against the entitlement balance. HornRequest and HornReceipt parse single horn send records. The
 * receipt must match the id and text that were sent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarnoRa
{
/// <summary>
/// Holds the signed-in player's dog-tag level, expiry and feature switches, built only by
/// ParseEntitlements.
/// </summary>
internal sealed class AssistantAccount
{
    public string SteamId, DisplayName;
    public int Level, EffectiveLevel, Version, PresetLimit;
    public bool CanHorn, CanPresetBroadcast, CanCustomBroadcast, CanCustomizeCard;
    public bool OpOverride;
    public bool HornUnlimited;
    public DateTimeOffset? ExpiresAt;
    public string MembershipText
    {
        get
        {
            // An OP override is shown first, ahead of any level or expiry text.
            if (OpOverride)
                return "OP 功能权限" + (EffectiveLevel > 0 ? " · " + LevelName(EffectiveLevel) + "狗牌" : "");
            // An effective level of 0 with a stored level above 0 means the membership lapsed;
            // level 2 with effective 0 shows the expired form with LevelName(2).
            if (EffectiveLevel == 0)
                return (Level <= 0 ? "无狗牌" : "无狗牌 · " + LevelName(Level) + "已到期");
            // Expiry is shown in UTC+8 whatever the local zone; a null ExpiresAt shows the
            // open-ended label.
            return LevelName(EffectiveLevel) + "狗牌" +
                (ExpiresAt.HasValue ? " · 至 " + ExpiresAt.Value.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : " · 长期");
        }
    }

    internal static string LevelName(int level)
    {
        string[] names = { "无", "银色", "金色", "钻石", "传奇" };
        // Only levels 0 to 4 map to names, matching the maximum of 4 that ParseEntitlements
        // accepts.
        if (level < 0 || level > 4) throw new ArgumentOutOfRangeException("level");
        return names[level];
    }

    /// <summary>
    /// A missing feature key counts as off rather than as an error.
    /// </summary>
    static bool Feature(Dictionary<string, object> features, string key)
    { return features.ContainsKey(key) && Json.Bool(features, key); }

    internal static void RequireScope(Dictionary<string, object> session)
    {
        // The scope is checked before authentication, so an old-style session gets the
        // upgrade-required code rather than a plain 401.
        if (Json.Text(session, "session_scope", 24, true) != "assistant")
            throw new ApiException(403, "助手安全登录不可用，请更新软件或联系管理员。", "assistant_upgrade_required");
        if (!Json.Bool(session, "authenticated")) throw new ApiException(401, "登录已失效，请重新登录。", null);
    }

    internal static string BoundSteam(Dictionary<string, object> session)
    {
        RequireScope(session);
        var bound = Json.Get(session, "bound_player") as Dictionary<string, object>;
        string steam = bound == null ? null : Json.Get(bound, "steam_id") as string;
        // Calls RequireScope first, so an unbound account fails only after scope and login pass.
        if (!Json.IsSteamId(steam))
            throw new ApiException(403, "请先在网站“我的”完成游戏账号绑定，再登录本软件。", "binding_required");
        return steam;
    }

    static int Integer(Dictionary<string, object> value, string key, int maximum)
    {
        double number = Json.Number(value, key);
        // Rejects negatives, values above the limit and fractions; 2.5 or 5 fail for a limit of 4.
        if (number < 0 || number > maximum || number != Math.Floor(number))
            throw new FormatException("助手权限格式不正确。");
        return (int)number;
    }

    internal static DateTimeOffset? Timestamp(Dictionary<string, object> value, string key)
    {
        // The key must be present, but an explicit null is allowed and means no time.
        if (!value.ContainsKey(key)) throw new FormatException("助手权限时间缺失。");
        if (Json.Get(value, key) == null) return null;
        string text = Json.Text(value, key, 48, true);
        DateTimeOffset time;
        // Text must carry an explicit zone, either a trailing Z or a sign six characters from the
        // end as in "+08:00", so a bare local time is never accepted.
        if ((!text.EndsWith("Z", StringComparison.Ordinal) &&
                (text.Length < 6 || (text[text.Length-6] != '+' && text[text.Length-6] != '-'))) ||
            !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            throw new FormatException("助手权限时间无效。");
        return time;
    }

    public static AssistantAccount Parse(string text, string expectedSteam)
    {
        Dictionary<string, object> root = Json.Parse(text);
        Dictionary<string, object> session = Json.Get(root, "session") as Dictionary<string, object>;
        Dictionary<string, object> entitlement = Json.Get(root, "entitlements") as Dictionary<string, object>;
        if (session == null || entitlement == null) throw new FormatException("助手账户信息不完整。");
        string steam = BoundSteam(session);
        // A valid but different Steam id raises IdentityException rather than a format error.
        if (!Json.IsSteamId(expectedSteam) || steam != expectedSteam) throw new IdentityException();
        var bound = (Dictionary<string, object>)Json.Get(session, "bound_player");
        string name = Json.Get(bound, "name") as string;
        if (name != null) name = Json.DisplayText(name, 256);
        // A blank or missing player name falls back to the Steam id.
        return ParseEntitlements(entitlement, steam, string.IsNullOrWhiteSpace(name) ? steam : name);
    }

    internal static AssistantAccount ParseEntitlements(
        Dictionary<string, object> entitlement, string steam, string name)
    {
        if (!Json.IsSteamId(steam) || entitlement == null)
            throw new FormatException("助手账户信息不完整。");
        if (!Json.Bool(entitlement, "enabled"))
            throw new ApiException(403, "此账号的助手访问已停用，请联系管理员。", "assistant_disabled");
        int level = Integer(entitlement, "level", 4);
        int effective = Integer(entitlement, "effective_level", 4);
        // Effective level is either 0 (lapsed) or equal to the stored level; level 3 with
        // effective 2 is rejected.
        if (effective != 0 && effective != level) throw new FormatException("助手等级信息不正确。");
        bool opOverride = entitlement.ContainsKey("op_override") && Json.Bool(entitlement, "op_override");
        bool hornUnlimited = entitlement.ContainsKey("horn_unlimited") && Json.Bool(entitlement, "horn_unlimited");
        // The client works out the preset limit on its own: OP or level 3 and up gives 3, level 2
        // gives 1, lower gives 0. When the server sends preset_limit, it must match exactly.
        int presetLimit = opOverride || effective >= 3 ? 3 : effective == 2 ? 1 : 0;
        int serverPresetLimit = entitlement.ContainsKey("preset_limit")
            ? Integer(entitlement, "preset_limit", 3) : presetLimit;
        // Unlimited horn use is accepted only together with an OP override.
        if ((hornUnlimited && !opOverride) || serverPresetLimit != presetLimit)
            throw new FormatException("助手功能权限不正确。");
        var features = Json.Get(entitlement, "features") as Dictionary<string, object>;
        // These three features must all be on; if any is off, the whole account is refused with
        // 403.
        if (features == null ||
            !Json.Bool(features, "opponent_cards") || !Json.Bool(features, "death_history") ||
            !Json.Bool(features, "notification_preferences"))
            throw new ApiException(403, "当前助手功能权限不可用，请重新登录。", null);
        // updated_at is only checked for format; its value is thrown away.
        Timestamp(entitlement, "updated_at");
        return new AssistantAccount {
            SteamId = steam, DisplayName = string.IsNullOrWhiteSpace(name) ? steam : name,
            Level = level, EffectiveLevel = effective, OpOverride = opOverride, HornUnlimited = hornUnlimited,
            PresetLimit = presetLimit,
            Version = Integer(entitlement, "version", Int32.MaxValue),
            ExpiresAt = Timestamp(entitlement, "expires_at"),
            CanHorn = Feature(features, "server_horn"),
            CanPresetBroadcast = Feature(features, "kill_broadcast_presets"),
            CanCustomBroadcast = Feature(features, "custom_kill_broadcast"),
            CanCustomizeCard = Feature(features, "profile_card_customization")
        };
    }
}

/// <summary>
/// A selectable preset or card theme. ToString returns the label so list controls show it.
/// </summary>
internal sealed class FeatureOption
{
    public string Id, Label, Template;
    public override string ToString() { return Label; }
}

internal sealed class DogtagPreferences
{
    public int Version;
    public string[] KillPresets;
    public string CustomKillTemplate;
    public string CardTheme, CardSignature;
}

internal sealed class HornRequest
{
    /// <summary>
    /// Status is one of the six values that Parse accepts.
    /// </summary>
    public string Id, Status, Text, ErrorCode;
    public DateTimeOffset Created, Updated;
    /// <summary>
    /// These states may still send, which is why the unknown text warns against sending again.
    /// </summary>
    public bool Unresolved { get { return Status == "pending" || Status == "queued" || Status == "unknown"; } }
    public string StatusText
    {
        get
        {
            switch (Status)
            {
            case "pending": return "请求已保存";
            case "queued": return "已排队";
            case "sent": return "已发送";
            case "unknown": return "结果待确认，请勿重复发送";
            case "expired": return "请求已过期";
            // Covers rejected, the only accepted status without its own case.
            default: return "请求未通过";
            }
        }
    }

    internal static bool ValidId(string value)
    {
        // Exactly 32 lowercase hex characters; uppercase digits fail.
        return value != null && value.Length == 32 &&
            value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    }

    internal static HornRequest Parse(Dictionary<string, object> value)
    {
        if (value == null) throw new FormatException("喇叭记录不完整。");
        string id = Json.Text(value, "request_id", 32, true);
        string status = Json.Text(value, "status", 16, true);
        string text = Json.Text(value, "text", 100, true);
        // Id and status are checked only after length-limited reads, so an over-long value fails
        // inside Json.Text first.
        if (!ValidId(id) || !new[] { "pending", "queued", "sent", "unknown", "expired", "rejected" }.Contains(status))
            throw new FormatException("喇叭记录格式不正确。");
        string error = null;
        // An error code is optional, but when present it may hold only lowercase letters, digits
        // and underscores.
        if (Json.Get(value, "error_code") != null)
        {
            error = Json.Text(value, "error_code", 64, true);
            if (!error.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                throw new FormatException("喇叭状态格式不正确。");
        }
        DateTimeOffset? created = AssistantAccount.Timestamp(value, "created_at");
        DateTimeOffset? updated = AssistantAccount.Timestamp(value, "updated_at");
        // Timestamp allows null, but a horn record needs both times.
        if (!created.HasValue || !updated.HasValue) throw new FormatException("喇叭时间不完整。");
        return new HornRequest {
            Id = id, Status = status, Text = text, Created = created.Value,
            Updated = updated.Value, ErrorCode = error
        };
    }
}

internal sealed class HornReceipt
{
    public HornRequest Request;
    public int Balance;
    public static HornReceipt Parse(string text, string expectedId, string expectedText)
    {
        Dictionary<string, object> root = Json.Parse(text);
        HornRequest request = HornRequest.Parse(Json.Get(root, "request") as Dictionary<string, object>);
        // Checking id and text ties the receipt to the request just submitted.
        if (request.Id != expectedId || request.Text != expectedText)
            throw new FormatException("喇叭请求身份不一致。");
        return new HornReceipt { Request = request, Balance = DogtagData.Count(root, "horn_balance") };
    }
}

internal sealed class DogtagData
{
    public AssistantAccount Account;
    public DogtagPreferences Preferences;
    public FeatureOption[] Presets, CardThemes;
    public int HornBalance, HornMaxChars, HornCooldownSeconds;
    public DateTimeOffset? NextSendAt;
    public HornRequest[] Recent;

    /// <summary>
    /// Checks a kill-broadcast template: null passes; otherwise at most 100 characters, SafeText,
    /// and no angle brackets.
    /// </summary>
    internal static bool ValidTemplate(string text)
    {
        if (text == null) return true;
        if (text.Length > 100 || !Json.SafeText(text) ||
            text.IndexOf('<') >= 0 || text.IndexOf('>') >= 0) return false;
        string[] allowed = { "victim", "weapon", "distance", "headshot", "count", "points" };
        // Braces may appear only as whole placeholders from the allowed list: "{victim} x{count}"
        // passes, while "{name}", "{victim" and a lone "}" fail.
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '}') return false;
            if (text[i] != '{') continue;
            int end = text.IndexOf('}', i + 1);
            if (end < 0 || !allowed.Contains(text.Substring(i + 1, end - i - 1))) return false;
            // Skips to the closing brace so the placeholder's inner text is not scanned again.
            i = end;
        }
        return true;
    }

    /// <summary>
    /// Same whole-number rule as AssistantAccount.Integer, but with its own message and no limit by
    /// default.
    /// </summary>
    internal static int Count(Dictionary<string, object> value, string key, int maximum = Int32.MaxValue)
    {
        double number = Json.Number(value, key);
        if (number < 0 || number > maximum || Math.Floor(number) != number)
            throw new FormatException("狗牌配置数字无效。");
        return (int)number;
    }

    static object[] Items(Dictionary<string, object> value, string key, int maximum)
    {
        var array = Json.Get(value, key) as object[];
        // A missing key, a non-array value or too many entries all fail alike.
        if (array == null || array.Length > maximum) throw new FormatException("狗牌配置列表无效。");
        return array;
    }

    static FeatureOption[] Options(Dictionary<string, object> data, string key,
        string[] allowed, bool templates)
    {
        var result = new List<FeatureOption>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // The list can be no longer than the allowed ids, and each id may appear once.
        foreach (object raw in Items(data, key, allowed.Length))
        {
            var item = raw as Dictionary<string, object>;
            if (item == null) throw new FormatException("狗牌选项格式不正确。");
            string id = Json.Text(item, "id", 32, true);
            if (!allowed.Contains(id) || !ids.Add(id)) throw new FormatException("未知或重复的狗牌选项。");
            result.Add(new FeatureOption {
                Id = id, Label = Json.DisplayText(Json.Get(item, "label") as string, 40),
                Template = templates ? Json.Text(item, "template", 256, true) : null
            });
        }
        return result.ToArray();
    }

    public static DogtagData Parse(string text, AssistantAccount current)
    {
        if (current == null) throw new ApiException(401, "请重新登录。", null);
        Dictionary<string, object> root = Json.Parse(text);
        var entitlement = Json.Get(root, "entitlements") as Dictionary<string, object>;
        var preferences = Json.Get(root, "preferences") as Dictionary<string, object>;
        var horn = Json.Get(root, "horn") as Dictionary<string, object>;
        if (entitlement == null || preferences == null || horn == null)
            throw new FormatException("狗牌信息不完整。");
        // Entitlements are checked again against the signed-in account's id and name, so a level
        // or feature change since login shows up here.
        AssistantAccount account = AssistantAccount.ParseEntitlements(
            entitlement, current.SteamId, current.DisplayName);
        FeatureOption[] presets = Options(root, "presets", new[] { "concise", "precision", "hunter" }, true);
        FeatureOption[] themes = Options(root, "card_themes", new[] { "ink", "silver", "gold", "diamond", "legendary" }, false);
        var chosen = new List<string>();
        // Up to three chosen presets, each from the offered list and each listed once.
        foreach (object raw in Items(preferences, "kill_presets", 3))
        {
            string id = raw as string;
            if (id == null || !presets.Any(p => p.Id == id) || chosen.Contains(id))
                throw new FormatException("播报预设不正确。");
            chosen.Add(id);
        }
        string custom = Json.Get(preferences, "custom_kill_template") == null
            ? null : Json.Text(preferences, "custom_kill_template", 100, false);
        // A non-empty custom template cannot be combined with any chosen preset; an empty or null
        // one can.
        if (!ValidTemplate(custom) || !String.IsNullOrEmpty(custom) && chosen.Count > 0)
            throw new FormatException("自定义播报不正确。");
        string theme = Json.Text(preferences, "card_theme", 16, true);
        if (!themes.Any(t => t.Id == theme)) throw new FormatException("名片主题不正确。");
        var recent = new List<HornRequest>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (object raw in Items(horn, "recent", 20))
        {
            HornRequest item = HornRequest.Parse(raw as Dictionary<string, object>);
            if (!ids.Add(item.Id)) throw new FormatException("喇叭记录重复。");
            recent.Add(item);
        }
        int balance = Count(horn, "balance");
        // The horn balance must agree between the horn and entitlement sections.
        if (Count(entitlement, "horn_balance") != balance)
            throw new FormatException("喇叭余额不一致。");
        // The unlimited flag is optional, but when sent it must match the entitlement's
        // HornUnlimited.
        if (horn.ContainsKey("unlimited") && Json.Bool(horn, "unlimited") != account.HornUnlimited)
            throw new FormatException("喇叭权限不一致。");
        // max_chars must lie in 1 to 100 and the cooldown in 0 to 86400 seconds.
        int maximum = Count(horn, "max_chars", 100);
        int cooldown = Count(horn, "cooldown_seconds", 86400);
        if (maximum < 1) throw new FormatException("喇叭字数限制无效。");
        return new DogtagData {
            Account = account, Preferences = new DogtagPreferences {
                Version = Count(preferences, "version"), KillPresets = chosen.ToArray(),
                CustomKillTemplate = custom, CardTheme = theme,
                CardSignature = Json.Text(preferences, "card_signature", 40, false)
            }, Presets = presets, CardThemes = themes,
            HornBalance = balance, HornMaxChars = maximum,
            HornCooldownSeconds = cooldown, NextSendAt = AssistantAccount.Timestamp(horn, "next_send_at"),
            Recent = recent.ToArray()
        };
    }
}
}
