/*
 * Runs an offline self-check suite over the assistant's account parsing, portal login and logout,
 * live event gating, event-stream reading, opponent lookup, release verification and feedback
 * sound code, using in-memory transports, streams and audio fakes in place of the network and
 * sound devices. Run clears the shared result list and then calls Test once per case in source
 * order. Each case builds JSON with the factory helpers, feeds it to one component and asserts
 * with Check or Throws. The first failing case is rethrown wrapped in its name, which ends Run. A
 * full pass returns one PASS line per case plus a closing count line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace GarnoRa
{
    internal static partial class SelfTests
    {
        /// <summary>
        /// Shared by every call to Run and cleared at its start, so two concurrent Run calls would
        /// interleave their PASS lines in one list.
        /// </summary>
        private static readonly List<string> results = new List<string>();
        /// <summary>
        /// The player identity every fake account, packet and event is bound to. Cases swap in a
        /// different 17-digit ID only when they want a mismatch exception.
        /// </summary>
        private const string Steam = "76561198000000001";
        /// <summary>
        /// A failed assertion raises a plain Exception carrying the message. Test then wraps it
        /// with the case name.
        /// </summary>
        private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
        /// <summary>
        /// Passes only when the action throws TException or a type derived from it, because catch
        /// matches subclasses. Any other exception type propagates unchanged and fails the
        /// enclosing case with its own message.
        /// </summary>
        private static void Throws<TException>(Action action) where TException : Exception
        {
            try { action(); }
            catch (TException) { return; }
            // Reached only when the action returned normally, so a silent success counts as a
            // failure.
            throw new Exception("expected " + typeof(TException).Name);
        }
        /// <summary>
        /// A PASS line is added only after the action completes. Any exception becomes "FAIL name"
        /// with the original as the inner exception, so later cases never run after a failure.
        /// </summary>
        private static void Test(string name, Action action)
        {
            try { action(); results.Add("PASS " + name); }
            catch (Exception ex) { throw new Exception("FAIL " + name, ex); }
        }
        /// <summary>
        /// Kill events carry no steam_id, so they exercise the path where per-event identity is
        /// absent. received_at is compared with the packet's server_time to judge freshness. The
        /// distance is cast to double? so the serializer writes a JSON number.
        /// </summary>
        private static object Kill(string id, double time, bool head = false, int streak = 1)
        { return new { id, kind = "kill", victim_name = "测试玩家", weapon_name = "M4", distance_m = (double?)32.5, headshot = head, streak, received_at = time }; }
        /// <summary>
        /// Unlike Kill, a death names its recipient through steam_id and always has a killer
        /// identity, a headshot and a 62.5 m distance. It has no streak field.
        /// </summary>
        private static object Death(string id, double time)
        { return new { id, steam_id = Steam, kind = "death", killer_name = "击杀者甲", killer_steam_id = "76561198211955855", weapon_name = "AK74", distance_m = (double?)62.5, headshot = true, received_at = time }; }
        /// <summary>
        /// Returns the serialized envelope text, for cases that push raw frames through the
        /// event-stream reader instead of parsing directly.
        /// </summary>
        private static string PacketJson(string cursor, double now, bool reset, params object[] events)
        { return Json.Serializer.Serialize(new { schema_version = 1, steam_id = Steam, cursor, reset, server_time = now, events }); }
        /// <summary>
        /// Builds the same envelope as PacketJson but parses it immediately. Validation failures
        /// therefore surface as exceptions from this call, inside the Throws lambda.
        /// </summary>
        private static EventPacket Packet(string cursor, double now, bool reset, params object[] events)
        { return EventPacket.Parse(Json.Serializer.Serialize(new { schema_version = 1, steam_id = Steam, cursor, reset, server_time = now, events })); }
        /// <summary>
        /// A gate that has already consumed an empty baseline packet with cursor "baseline" at
        /// server time 1000. The next packet can therefore yield a batch instead of becoming the
        /// baseline.
        /// </summary>
        private static EventGate Ready()
        { var gate = new EventGate(Steam); gate.Accept(Packet("baseline", 1000, false)); return gate; }
        /// <summary>
        /// Round-trips a kill through JSON to obtain a mutable dictionary, then overwrites one key.
        /// Passing null stores an explicit JSON null instead of removing the key, which the parsers
        /// treat differently from an absent field.
        /// </summary>
        private static Dictionary<string, object> KillWith(string field, object value)
        { var item = Json.Parse(Json.Serializer.Serialize(Kill("event", 1000))); item[field] = value; return item; }
        /// <summary>
        /// The default hashes are 64 'a', 64 'b' and 64 'c' characters for the executable, config
        /// and archive. The verification cases pass the first two to VerifyHashes to match.
        /// </summary>
        private static string Manifest(string product = "VelvaVio", string creator = "MiteRio", string version = "1.7.0", string hash = null)
        { return Json.Serializer.Serialize(new { schema_version = 1, product, creator, version, exe_sha256 = hash ?? new string('a', 64), config_sha256 = new string('b', 64), zip_sha256 = new string('c', 64) }); }
        /// <summary>
        /// kd, level and rank are all set to 9999, so the checks can tell whether the parser
        /// ignores these server values. Kd must come from the kill and death counts, and Level must
        /// stay null.
        /// </summary>
        private static string StatsJson(string steamId, bool found, object kills, object deaths)
        { return Json.Serializer.Serialize(new { steam_id = steamId, found, enemy_kills = kills, deaths, kd = 9999, level = 9999, rank = 9999 }); }
        /// <summary>
        /// The bound_player steam_id is what account parsing compares with the expected identity.
        /// session_scope selects between assistant and website sessions.
        /// </summary>
        internal static object AssistantSession(string scope = "assistant", string steam = Steam)
        { return new { authenticated = true, session_scope = scope, csrf_token = "offline-csrf", bound_player = new { steam_id = steam, name = "测试玩家" } }; }
        /// <summary>
        /// level and effective are typed object so cases can inject wrong JSON types such as
        /// strings, booleans or fractions. Both default to 0 when null. The first three feature
        /// flags follow enabled, while card appearance and horn follow their own switches.
        /// </summary>
        internal static string AccountJson(string scope = "assistant", string steam = Steam, object level = null, object effective = null, bool enabled = true, bool horn = false, bool custom = false, string expiry = null)
        {
            return Json.Serializer.Serialize(new
            {
                session = AssistantSession(scope, steam),
                entitlements = new
                {
                    level = level ?? 0,
                    effective_level = effective ?? 0,
                    expires_at = expiry,
                    enabled,
                    version = 2,
                    updated_at = (string)null,
                    features = new { opponent_cards = enabled, death_history = enabled, notification_preferences = enabled, custom_appearance = custom, server_horn = horn }
                }
            });
        }
        /// <summary>
        /// A horn history entry in the shape the dogtag response lists under horn.recent. The
        /// status defaults to queued, and the request ID is supplied by the caller.
        /// </summary>
        internal static object HornRecord(string id, string status = "queued", string text = "测试消息")
        { return new { request_id = id, status, text, created_at = "2026-10-09T00:00:00Z", updated_at = "2026-10-09T00:00:01Z", error_code = (string)null }; }
        /// <summary>
        /// Reuses the account entitlements and adds tier gates: level 2 grants horn and preset
        /// broadcasts, level 3 card customization, and level 4 custom broadcasts. For example,
        /// DogtagJson(0) yields all four off and an empty kill_presets list. The horn balance of 20
        /// is written both into the entitlements and into the horn block, so one copy can be
        /// altered to test that the two must agree.
        /// </summary>
        internal static string DogtagJson(int level = 4, params object[] recent)
        {
            // Sets level and effective level together, so every dogtag fake is an unexpired tier.
            var value = (Dictionary<string, object>)Json.Get(Json.Parse(AccountJson(level: level, effective: level, horn: level >= 2)), "entitlements");
            var features = (Dictionary<string, object>)value["features"];
            features["kill_broadcast_presets"] = level >= 2;
            features["custom_kill_broadcast"] = level >= 4;
            features["profile_card_customization"] = level >= 3;
            value["horn_balance"] = 20;
            return Json.Serializer.Serialize(new
            {
                entitlements = value,
                preferences = new { version = 3, kill_presets = level >= 2 ? new[] { "concise" } : new string[0], custom_kill_template = (string)null, card_theme = "ink", card_signature = "" },
                presets = new object[] {
                    new { id = "concise", label = "简洁", template = "击杀 {victim}" },
                    new { id = "precision", label = "精准", template = "{weapon} · {distance}" },
                    new { id = "hunter", label = "猎手", template = "{count} 次击杀" }
                },
                card_themes = new object[] {
                    new { id ="ink", label ="水墨" },
                    new { id ="silver", label ="银色" },
                    new { id ="gold", label ="金色" },
                    new { id ="diamond", label ="钻石" },
                    new { id ="legendary", label ="传奇" }
                },
                horn = new { balance = 20, max_chars = 100, cooldown_seconds = 300, next_send_at = (string)null, recent = recent }
            });
        }
        /// <summary>
        /// Mutates the entitlement dictionary in place. It adds the operator override, a preset
        /// limit of 3 and unlimited horn, and switches on all four paid feature flags while leaving
        /// level and effective_level untouched at their prior values.
        /// </summary>
        private static void OpRights(Dictionary<string, object> entitlement)
        {
            entitlement["op_override"] = true;
            entitlement["preset_limit"] = 3;
            entitlement["horn_unlimited"] = true;
            var features = (Dictionary<string, object>)entitlement["features"];
            foreach (string feature in new[] { "server_horn", "kill_broadcast_presets", "custom_kill_broadcast", "profile_card_customization" })
                features[feature] = true;
        }
        /// <summary>
        /// An operator account whose paid tier stays 0, so the checks can show that capabilities
        /// come from the override and not from the tier.
        /// </summary>
        internal static string OpAccountJson()
        { var value = Json.Parse(AccountJson()); OpRights((Dictionary<string, object>)value["entitlements"]); return Json.Serializer.Serialize(value); }
        /// <summary>
        /// Starts from a level 0 dogtag, applies OpRights, then zeroes both balance copies and
        /// marks horn unlimited. The parser must accept a zero wallet alongside unlimited use
        /// without inventing a balance.
        /// </summary>
        internal static string OpDogtagJson()
        { var value = Json.Parse(DogtagJson(0)); var entitlements = (Dictionary<string, object>)value["entitlements"]; OpRights(entitlements); entitlements["horn_balance"] = 0; var horn = (Dictionary<string, object>)value["horn"]; horn["balance"] = 0; horn["unlimited"] = true; return Json.Serializer.Serialize(value); }
        /// <summary>
        /// The check callback does nothing, so only the stream's text decides the outcome. The
        /// using block disposes the memory stream after Read returns or throws.
        /// </summary>
        private static void ReadEvents(string text, Action<EventPacket> action)
        { using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(text))) EventStreamReader.Read(stream, action, () => { }); }
        /// <summary>
        /// The factory hands back the same probe for every wave, so counters on the probe cover all
        /// playback attempts made by the SoundFeedback.
        /// </summary>
        private static void WithAudioProbe(Action<SoundFeedback, AudioProbe> action)
        {
            var probe = new AudioProbe();
            using (var sound = new SoundFeedback(wave => probe))
                try { action(sound, probe); }
                finally { sound.Clear(); probe.ContinueLoad.Set(); if (probe.Finished.WaitOne(2000)) probe.CloseEvents(); }
        }

        /// <summary>
        /// Cases run sequentially on the calling thread. Several of them start background work in
        /// the components and synchronize with it through wait handles with one- to three-second
        /// timeouts.
        /// </summary>
        public static string Run()
        {
            results.Clear();
            // Operator access is checked against a real tier of 0. Level and effective level must
            // stay 0 while override, unlimited horn and a preset limit of 3 are all present. The
            // legacy account without operator fields must report a preset limit of 0.
            Test("OP capability is independent of real paid tier and zero horn wallet", () =>
            {
                var account = AssistantAccount.Parse(OpAccountJson(), Steam);
                Check(account.Level == 0 && account.EffectiveLevel == 0 && account.OpOverride && account.HornUnlimited && account.PresetLimit == 3, "OP forged a paid tier or lost permissions");
                Check(account.MembershipText == "OP 功能权限" && account.CanCustomizeCard && account.CanCustomBroadcast && account.CanPresetBroadcast, "OP UI capability lost");
                var dogtag = DogtagData.Parse(OpDogtagJson(), account);
                Check(dogtag.HornBalance == 0 && dogtag.Account.HornUnlimited, "OP wallet fabricated");
                var legacy = AssistantAccount.Parse(AccountJson(), Steam);
                Check(!legacy.OpOverride && !legacy.HornUnlimited && legacy.PresetLimit == 0, "old server/basic capability compatibility lost");
            });
            // Each Replace relies on the serializer writing compact text such as
            // "op_override":true with no spaces. If the target were not found, the JSON would be
            // unchanged, parsing would succeed and Throws would fail.
            Test("OP fields reject malformed grants and disabled access still wins", () =>
            {
                // A quoted string, the number 1 and null are all non-boolean grants and must be
                // rejected as format errors, not coerced.
                foreach (var bad in new[] { "\"true\"", "1", "null" })
                    Throws<FormatException>(() => AssistantAccount.Parse(OpAccountJson().Replace("\"op_override\":true", "\"op_override\":" + bad), Steam));
                // An explicit false override that still carries the other operator fields, and a
                // preset limit of 4, are inconsistent grants and must be format errors. Disabled
                // access is an ApiException instead, so it wins even over operator rights.
                Throws<FormatException>(() => AssistantAccount.Parse(OpAccountJson().Replace("\"op_override\":true", "\"op_override\":false"), Steam));
                Throws<FormatException>(() => AssistantAccount.Parse(OpAccountJson().Replace("\"preset_limit\":3", "\"preset_limit\":4"), Steam));
                Throws<ApiException>(() => AssistantAccount.Parse(OpAccountJson().Replace("\"enabled\":true", "\"enabled\":false"), Steam));
                var op = AssistantAccount.Parse(OpAccountJson(), Steam);
                // An operator account paired with a dogtag that says horn is not unlimited is a
                // contradiction that dogtag parsing must reject.
                Throws<FormatException>(() => DogtagData.Parse(OpDogtagJson().Replace("\"unlimited\":true", "\"unlimited\":false"), op));
            });
            // Feature-level refusals must leave the session intact. Session-level codes, the empty
            // code and any 401 whatever its code must demand reauthentication.
            Test("feature denial does not revoke the whole assistant session", () =>
            {
                foreach (var code in new[] { "feature_unavailable", "access_denied", "insufficient_balance" })
                    Check(!new ApiException(403, "locked", code).RequiresReauthentication, "feature denied as session error");
                foreach (var code in new[] { "assistant_disabled", "binding_changed", "assistant_upgrade_required", "session_revoked", "" })
                    Check(new ApiException(403, "denied", code).RequiresReauthentication, "session error ignored");
                Check(new ApiException(401, "denied", "access_denied").RequiresReauthentication, "401 must revoke");
                // A code containing a newline is reduced to "". By the empty-code rule above it
                // then counts as a session error.
                Check(new ApiException(403, "denied", "wrong\ncode").Code == "", "unsafe error code");
                // The error frame arrives through the event-stream reader. Its error field must
                // become the ApiException code, so a locked feature seen over the stream also
                // keeps the session.
                try { ReadEvents("event:error\ndata:{\"status\":403,\"error\":\"feature_unavailable\",\"message\":\"未解锁\"}\n\n", packet => { }); throw new Exception("error lost"); }
                catch (ApiException ex) { Check(ex.Code == "feature_unavailable" && !ex.RequiresReauthentication, "SSE error code lost"); }
            });
            // The account is parsed at level 0, yet the default dogtag response at level 4 must
            // raise Account.EffectiveLevel to 4. Dogtag parsing therefore replaces the account
            // view with the entitlements it receives.
            Test("dogtag configuration binds server features, catalogs and horn balances", () =>
            {
                var account = AssistantAccount.Parse(AccountJson(), Steam);
                var dogtag = DogtagData.Parse(DogtagJson(), account);
                Check(dogtag.Account.EffectiveLevel == 4 && dogtag.Account.CanCustomizeCard && dogtag.Account.CanCustomBroadcast && dogtag.HornBalance == 20 && dogtag.Preferences.KillPresets[0] == "concise", "dogtag fields lost");
                var lowTier = DogtagData.Parse(DogtagJson(0), account);
                Check(!lowTier.Account.CanHorn && !lowTier.Account.CanCustomizeCard && lowTier.Account.EffectiveLevel == 0, "basic account granted paid features");
                // The horn block says 19 while the entitlements still say 20, so the two balance
                // copies disagree.
                Throws<FormatException>(() => DogtagData.Parse(DogtagJson().Replace("\"balance\":20", "\"balance\":19"), account));
                // A card theme outside the five-entry catalog must be rejected even when it looks
                // like a URL.
                Throws<FormatException>(() => DogtagData.Parse(DogtagJson().Replace("\"card_theme\":\"ink\"", "\"card_theme\":\"https://example.test/payload\""), account));
                var record = HornRecord(new string('a', 32));
                // The same 32-character request ID listed twice in recent horn history is a
                // duplicate and must fail parsing, as must the status "surprise", which is not a
                // known value.
                Throws<FormatException>(() => DogtagData.Parse(DogtagJson(4, record, record), account));
                Throws<FormatException>(() => DogtagData.Parse(DogtagJson(4, HornRecord(new string('a', 32), "surprise")), account));
            });
            // null counts as valid, meaning no custom template. Every brace must open one of the
            // six listed placeholders.
            Test("custom broadcast accepts only bounded literal text and approved placeholders", () =>
            {
                Check(DogtagData.ValidTemplate("{victim} {weapon} {distance} {headshot} {count} {points}") && DogtagData.ValidTemplate("正常击杀提示") && DogtagData.ValidTemplate(null), "valid template refused");
                // 101 'x' characters and 51 emoji are both refused. The emoji string is 51 code
                // points but 102 UTF-16 code units.
                foreach (var template in new[] { "{command}", "{{victim}}", "{victim", "victim}", "line\nnext", "<b>name</b>", new string('x', 101), string.Concat(Enumerable.Repeat("😀", 51)) })
                    Check(!DogtagData.ValidTemplate(template), "unsafe template accepted");
            });
            // The fake transport routes by request path and throws on any other path, so an
            // unexpected extra request fails the case.
            Test("horn uncertainty retains the action ID and never automatically re-posts", () =>
            {
                var id = new string('b', 32); int posts = 0;
                var client = new PortalClient((path, body, cancel) =>
                {
                    if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                    if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(AssistantSession());
                    if (path == "/api/companion/account") return AccountJson();
                    // Every horn post is counted. The body must hold exactly two fields, one being
                    // the 32-character request ID. The transport then simulates an unknown outcome
                    // with status 0, so the client cannot tell whether the server accepted the
                    // message.
                    if (path == "/api/companion/dogtag/horn") { posts++; var value = Json.Parse(body); Check(value.Count == 2 && Json.Text(value, "request_id", 32, true) == id, "wrong horn payload"); throw new ApiException(0, "timeout"); }
                    if (path == "/api/companion/dogtag") return DogtagJson(4, HornRecord(id));
                    throw new Exception("unexpected path");
                });
                client.Login("tester", "offline-password", CancellationToken.None);
                // SendHorn surfaces the timeout instead of retrying. The later Dogtag fetch shows
                // the same ID still queued on the server.
                Throws<ApiException>(() => client.SendHorn(id, "测试消息", CancellationToken.None));
                var data = client.Dogtag(CancellationToken.None);
                // posts == 1 proves there was no automatic resend. Unresolved marks the entry
                // whose outcome the client never confirmed.
                Check(posts == 1 && data.Recent[0].Id == id && data.Recent[0].Unresolved, "horn was replayed or ID lost");
                // An ID that is not 32 characters must be refused before any request is made,
                // which the unchanged post count confirms.
                Throws<ApiException>(() => client.SendHorn("arbitrary-id", "x", CancellationToken.None));
                Check(posts == 1, "invalid id was sent");
                client.Clear();
            });
            Test("dogtag preference updates stay bounded and do not clear auth on feature denial", () =>
            {
                int posts = 0;
                var client = new PortalClient((path, body, cancel) =>
                {
                    if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                    if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(AssistantSession());
                    if (path == "/api/companion/account") return AccountJson();
                    // The save body must have five fields and echo expected_version 3, the version
                    // the draft was loaded with. It must not carry a level. The transport then
                    // answers with a feature-level 403.
                    if (path == "/api/companion/dogtag/preferences") { posts++; var value = Json.Parse(body); Check(value.Count == 5 && Json.Number(value, "expected_version") == 3 && !value.ContainsKey("level"), "invalid preferences authority"); throw new ApiException(403, "未解锁", "feature_unavailable"); }
                    throw new Exception("unexpected path");
                });
                client.Login("tester", "offline-password", CancellationToken.None);
                var draft = new DogtagPreferences { Version = 3, KillPresets = new[] { "concise" }, CustomKillTemplate = null, CardTheme = "ink", CardSignature = "" };
                Throws<ApiException>(() => client.SaveDogtag(draft, CancellationToken.None));
                // Authenticated stays true because feature_unavailable does not require
                // reauthentication.
                Check(client.Authenticated && posts == 1, "feature error cleared session");
                draft.CustomKillTemplate = "{victim}";
                Throws<ApiException>(() => client.SaveDogtag(draft, CancellationToken.None));
                // A custom template combined with a non-empty preset list is refused locally, so
                // the post count stays at 1.
                Check(posts == 1, "custom plus presets sent");
                // A 41-character signature must also be refused before sending.
                draft.CustomKillTemplate = null; draft.CardSignature = new string('x', 41);
                Throws<ApiException>(() => client.SaveDogtag(draft, CancellationToken.None));
                Check(posts == 1, "oversized signature sent");
                client.Clear();
            });
            // A level 0 account must show the plain no-dogtag label.
            Test("assistant account rejects website scope, wrong identity and disabled access", () =>
            {
                var account = AssistantAccount.Parse(AccountJson(), Steam); Check(account.MembershipText == "无狗牌", "ordinary label");
                // A website-scope session and a disabled account are ApiExceptions, while a bound
                // player with another Steam ID is an IdentityException. Callers can therefore tell
                // a wrong account from refused access.
                Throws<ApiException>(() => AssistantAccount.Parse(AccountJson(scope: "web"), Steam));
                Throws<IdentityException>(() => AssistantAccount.Parse(AccountJson(steam: "76561198211955855"), Steam));
                Throws<ApiException>(() => AssistantAccount.Parse(AccountJson(enabled: false), Steam));
                // Removing "session_scope":"assistant" together with its trailing comma still
                // leaves valid JSON, which relies on csrf_token following the scope in the
                // serializer's key order. Only the missing field triggers the format error.
                Throws<FormatException>(() => AssistantAccount.Parse(AccountJson().Replace("\"session_scope\":\"assistant\",", ""), Steam));
            });
            Test("dogtag tiers remain server-authoritative and features are individually gated", () =>
            {
                var account = AssistantAccount.Parse(AccountJson(level: 3, effective: 3, expiry: "2030-01-01T00:00:00Z"), Steam);
                // The expiry is sent at UTC midnight and must be shown as 08:00, eight hours
                // ahead.
                Check(account.MembershipText == "钻石狗牌 · 至 2030-01-01 08:00", "expiry timezone");
                var expired = AssistantAccount.Parse(AccountJson(level: 2, effective: 0, expiry: "2030-01-01T00:00:00Z"), Steam);
                // The level is 2 but the effective level is 0 with an expiry still in the future.
                // The label must follow the server's effective level and report the gold tier as
                // expired instead of consulting the local clock.
                Check(expired.MembershipText == "无狗牌 · 金色已到期", "must obey server effective level, not local clock");
                // -1 and 5 fall outside the accepted tiers 0 to 4, and 1.2, "1" and true are the
                // wrong JSON types.
                foreach (var bad in new object[] { -1, 5, 1.2, "1", true }) Throws<FormatException>(() => AssistantAccount.Parse(AccountJson(level: bad), Steam));
                // An effective level above the purchased level is contradictory and must fail.
                Throws<FormatException>(() => AssistantAccount.Parse(AccountJson(level: 1, effective: 2), Steam));
                Check(AssistantAccount.Parse(AccountJson(horn: true), Steam).CanHorn, "horn capability lost");
                // The older custom_appearance flag alone must not enable card customization, which
                // only the dogtag tier feature grants.
                Check(!AssistantAccount.Parse(AccountJson(custom: true), Steam).CanCustomizeCard, "legacy appearance flag granted card capability");
                Check(AssistantAccount.Parse(AccountJson(level: 4, effective: 4), Steam).MembershipText == "传奇狗牌 · 长期", "legendary level lost");
                // An expiry without a zone designator is ambiguous and is rejected.
                Throws<FormatException>(() => AssistantAccount.Parse(AccountJson(expiry: "2030-01-01T00:00:00"), Steam));
            });
            Test("assistant login only uses dedicated routes and rejects legacy downgrade", () =>
            {
                var calls = new List<string>(); bool legacy = false;
                var client = new PortalClient((path, body, cancel) =>
                {
                    calls.Add(path);
                    if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                    if (path == "/api/companion/auth/login")
                    {
                        var value = Json.Parse(body);
                        // The login body must have exactly four fields: protocol version 2,
                        // remember false, and no client-chosen level.
                        Check(value.Count == 4 && Json.Number(value, "protocol_version") == 2 && !Json.Bool(value, "remember") && !value.ContainsKey("level"), "client supplied authority");
                        // When legacy is set, the server answers with a website-scope session,
                        // which the client must refuse.
                        return Json.Serializer.Serialize(AssistantSession(legacy ? "web" : "assistant"));
                    }
                    if (path == "/api/companion/account") return AccountJson();
                    if (path == "/api/companion/auth/logout") return "{\"authenticated\":false,\"session_scope\":\"assistant\",\"signed_out\":true}";
                    throw new Exception("unexpected route");
                });
                client.Login("tester", "offline-password", CancellationToken.None);
                Check(client.Authenticated && client.AccountInfo != null, "dedicated login");
                client.Logout(CancellationToken.None);
                Check(!client.Authenticated, "logout did not clear");
                legacy = true;
                Throws<ApiException>(() => client.Login("tester", "offline-password", CancellationToken.None));
                // No request may fall back to the older /api/auth/ routes, and a refused login
                // must leave the client signed out.
                Check(!client.Authenticated && !calls.Any(p => p.StartsWith("/api/auth/", StringComparison.Ordinal)), "legacy auth attempted");
            });
            Test("revoked assistant session clears account and cannot continue event requests", () =>
            {
                bool revoked = false; int eventRequests = 0;
                var client = new PortalClient((path, body, cancel) =>
                {
                    if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                    if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(AssistantSession());
                    // Once revoked is set, the account route returns a 403 with no error code, and
                    // the empty code counts as a session error.
                    if (path == "/api/companion/account") { if (revoked) throw new ApiException(403, "revoked"); return AccountJson(); }
                    if (path == "/api/companion/auth/logout") return "{\"authenticated\":false,\"session_scope\":\"assistant\",\"signed_out\":true}";
                    // Any path not matched above counts as an event request, so the count covers
                    // whatever route the event call would use.
                    eventRequests++; return "{}";
                });
                client.Login("tester", "offline-password", CancellationToken.None);
                revoked = true;
                Throws<ApiException>(() => client.RefreshAccount(CancellationToken.None));
                // A failed refresh must drop the account, the authenticated flag and the bound
                // SteamId together.
                Check(!client.Authenticated && client.AccountInfo == null && client.SteamId == null, "revoked identity retained");
                // Events must fail locally without reaching the transport, which the zero request
                // count confirms.
                Throws<ApiException>(() => client.Events(null, CancellationToken.None));
                Check(eventRequests == 0, "event request after revocation");
            });
            Test("integration logout verifies the captured cookie is no longer accepted", () =>
            {
                bool loggedOut = false; bool actuallyRevoked = true;
                var client = new PortalClient((path, body, cancel) =>
                {
                    if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                    if (path == "/api/companion/auth/login") { loggedOut = false; return Json.Serializer.Serialize(AssistantSession()); }
                    // After logout the account route answers 401 only while actuallyRevoked is
                    // true. This lets the case simulate a server that keeps honouring the old
                    // cookie.
                    if (path == "/api/companion/account") { if (loggedOut && actuallyRevoked) throw new ApiException(401, "expired"); return AccountJson(); }
                    if (path == "/api/companion/auth/logout") { loggedOut = true; return "{\"authenticated\":false,\"session_scope\":\"assistant\",\"signed_out\":true}"; }
                    throw new Exception("unexpected route");
                });
                client.Login("tester", "offline-password", CancellationToken.None);
                // The second argument asks Logout to confirm revocation by probing the account
                // route afterwards. In this first round the probe gets the 401, so logout
                // succeeds.
                client.Logout(CancellationToken.None, true);
                Check(!client.Authenticated, "logout retained identity");
                actuallyRevoked = false;
                client.Login("tester", "offline-password", CancellationToken.None);
                // Now the probe still succeeds, so Logout reports InvalidOperationException. The
                // following check shows that local identity is cleared anyway.
                Throws<InvalidOperationException>(() => client.Logout(CancellationToken.None, true));
                Check(!client.Authenticated, "failed logout retained local identity");
            });
            Test("close logout detaches old session and never clears a newer login", () =>
            {
                using (var entered = new ManualResetEvent(false))
                using (var release = new ManualResetEvent(false))
                {
                    var client = new PortalClient((path, body, cancel) =>
                    {
                        if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                        if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(AssistantSession());
                        if (path == "/api/companion/account") return AccountJson();
                        // Blocks the logout request until release is set. This holds the old
                        // sign-out in flight while a new login completes.
                        if (path == "/api/companion/auth/logout") { entered.Set(); Check(release.WaitOne(1000), "logout not released"); return "{}"; }
                        throw new Exception("unexpected route");
                    });
                    client.Login("tester", "offline-password", CancellationToken.None);
                    // The returned task is awaited later. Local state must be detached
                    // immediately, before the blocked request returns.
                    var logout = client.SignOutOnCloseAsync();
                    Check(!client.Authenticated && entered.WaitOne(1000), "close did not detach");
                    client.Login("new-user", "offline-password", CancellationToken.None);
                    release.Set();
                    // After the old logout finishes, the newer login must still be authenticated,
                    // so completion of the old request may clear only the session it detached.
                    Check(logout.Wait(1000) && client.Authenticated, "old logout cleared new identity");
                    client.Clear();
                }
            });

            // The first packet a gate sees is a baseline. Its events are recorded but never
            // displayed, and its cursor is kept for resuming.
            Test("initial baseline never replays returned events", () =>
            {
                var gate = new EventGate(Steam);
                Check(gate.Accept(Packet("c1", 1000, false, Kill("old", 999))) == null, "baseline replayed");
                Check(gate.HasBaseline && gate.Cursor == "c1", "missing baseline");
            });
            Test("fresh kill parses exact victim, weapon, distance and streak", () =>
            {
                // The kill was received at 1000 and the packet time is 1001, so it is 1 s old and
                // inside the freshness window. Its headshot, streak 4, distance and weapon must
                // reach the batch.
                var batch = Ready().Accept(Packet("c2", 1001, false, Kill("a", 1000, true, 4)));
                Check(batch != null && batch.Count == 1 && batch.Headshot && batch.Streak == 4 && batch.Distance == 32.5 && batch.Weapon == "M4", "lost fields");
            });
            Test("death maps killer identity and weapon without requiring a streak", () =>
            {
                var packet = Packet("death", 1001, false, Death("d1", 1000));
                var death = packet.Events[0];
                // For a death the killer fills the opponent fields, VictimSteamId stays null and
                // the streak is 0 because deaths carry none.
                Check(death.IsDeath && death.OpponentName == "击杀者甲" && death.OpponentSteamId == "76561198211955855" && death.VictimSteamId == null && death.Streak == 0 && death.Weapon == "AK74" && death.Distance == 62.5 && death.Headshot, "death fields mixed");
                // With false as the second argument, the card heading must mark the event as a
                // death, and the card identity must be the killer's Steam ID.
                Check(OpponentCard.Heading(death, false) == "被击杀 · 击杀者" && OpponentCard.Identity(death) == death.KillerSteamId, "death card mislabeled");
            });
            Test("death rejects invalid killer identities and wrong recipient", () =>
            {
                // null, the empty string, a number and a 17-character value with a trailing letter
                // are all invalid killer IDs.
                foreach (var killer in new object[] { null, "", 123, "1234567890123456x" })
                {
                    var value = Json.Parse(Json.Serializer.Serialize(Death("d", 1000)));
                    value["killer_steam_id"] = killer;
                    Throws<FormatException>(() => Packet("d", 1001, false, value));
                }
                var wrong = Json.Parse(Json.Serializer.Serialize(Death("d", 1000)));
                wrong["steam_id"] = "76561198142161540";
                // A death addressed to another player fails during packet parsing, before any gate
                // is involved.
                Throws<IdentityException>(() => Packet("d", 1001, false, wrong));
            });
            Test("mixed combat batches retain kill and death details and deduplicate both", () =>
            {
                var gate = Ready();
                // The duplicate death "d" inside one packet collapses, leaving two opponents in
                // arrival order: the kill, then the death.
                var batch = gate.Accept(Packet("mixed", 1001, false, Kill("k", 1000), Death("d", 1001), Death("d", 1001)));
                Check(batch.Opponents.Count == 2 && !batch.Opponents[0].IsDeath && batch.Opponents[1].IsDeath, "mixed events lost");
                Check(gate.Accept(Packet("again", 1002, false, Kill("k", 1000), Death("d", 1001))) == null, "death replayed");
                // After Disconnect the next packet becomes a new baseline, so a death that
                // happened while offline is never shown.
                gate.Disconnect(); Check(gate.Accept(Packet("reset", 1003, false, Death("offline", 1002))) == null, "offline death replayed");
            });
            Test("death freshness and baseline match kill behavior", () =>
            {
                // Freshness uses packet server_time minus event received_at. Here 1006 − 1000 = 6
                // s is too old, and 1000 − 1002 is 2 s in the future. Both are dropped, which
                // matches the kill rules for stale and future events.
                Check(new EventGate(Steam).Accept(Packet("initial", 1000, false, Death("d", 1000))) == null, "initial death replayed");
                // Both cases use Ready, so the baseline is already in place and only freshness
                // decides the outcome.
                Check(Ready().Accept(Packet("stale", 1006, false, Death("d", 1000))) == null, "old death displayed");
                Check(Ready().Accept(Packet("future", 1000, false, Death("d", 1002))) == null, "future death displayed");
            });
            // Both values of the flag produce include_deaths=1. In the cursor, & must be encoded
            // as %26 and = as %3D so the cursor cannot add query parameters.
            Test("stream and polling explicitly opt into deaths with encoded cursor", () =>
            {
                foreach (bool death in new[] { false, true })
                {
                    var path = PortalClient.EventPath(death, "a&x=1");
                    Check(path.Contains("?include_deaths=1&cursor=a%26x%3D1"), "death capability or cursor encoding lost");
                    // Without a cursor the path ends right after the capability flag, which
                    // requests a fresh baseline.
                    Check(PortalClient.EventPath(death, null).EndsWith("?include_deaths=1"), "baseline capability lost");
                }
                // A cursor containing a newline is refused instead of encoded.
                Throws<FormatException>(() => PortalClient.EventPath(true, "bad\n"));
            });
            Test("notification preference parser binds account and preserves strict booleans and version", () =>
            {
                // Builds a preference body with muted and version as object, so wrong JSON types
                // can be injected.
                Func<object, object, string> body = (muted, version) => Json.Serializer.Serialize(new { steam_id = Steam, muted, version, verification_messages_exempt = true, updated_at = (string)null });
                var preferences = NotificationPreferences.Parse(body(true, 7), Steam);
                Check(preferences.Muted && preferences.Version == 7 && preferences.SteamId == Steam, "preference fields lost");
                // A valid body for Steam parsed against another expected ID must raise
                // IdentityException.
                Throws<IdentityException>(() => NotificationPreferences.Parse(body(false, 0), "76561198211955855"));
                foreach (var bad in new object[] { null, "true", 1 }) Throws<FormatException>(() => NotificationPreferences.Parse(body(bad, 0), Steam));
                // The rejected versions are a negative, a fraction, a string and 2147483648, which
                // is one past Int32.MaxValue.
                foreach (var bad in new object[] { -1, 1.5, "2", 2147483648.0 }) Throws<FormatException>(() => NotificationPreferences.Parse(body(false, bad), Steam));
                // verification_messages_exempt must be true, and a body that claims otherwise is
                // rejected.
                Throws<FormatException>(() => NotificationPreferences.Parse(body(false, 1).Replace("\"verification_messages_exempt\":true", "\"verification_messages_exempt\":false"), Steam));
            });

            Test("victim Steam ID is optional for legacy events and validated when present", () =>
            {
                // Kill omits victim_steam_id, and the parsed event must keep it null instead of
                // inventing a value.
                var legacy = Packet("legacy", 1001, false, Kill("old-client", 1000));
                Check(legacy.Events[0].VictimSteamId == null, "missing victim ID invented");
                var current = Packet("current", 1001, false, KillWith("victim_steam_id", "76561198211955855"));
                Check(current.Events[0].VictimSteamId == "76561198211955855", "victim ID lost");
                // The rejected values are null, empty, a number, 16 digits, 18 digits, a trailing
                // letter, a trailing newline and a full-width leading digit, so only exactly 17
                // ASCII digits pass.
                foreach (var malformed in new object[] { null, "", 123, "7656119821195585", "765611982119558551", "7656119821195585x", "7656119821195585\n", "７6561198211955855" })
                    Throws<FormatException>(() => Packet("bad", 1001, false, KillWith("victim_steam_id", malformed)));
            });

            Test("coalesced kills retain each opponent's identity, headshot, weapon, distance and expiry", () =>
            {
                var first = KillWith("victim_steam_id", "76561198211955855");
                first["id"] = "head"; first["victim_name"] = "甲"; first["headshot"] = true; first["weapon_name"] = "M4"; first["distance_m"] = 82.5;
                var second = KillWith("victim_steam_id", "76561198142161540");
                // The first kill keeps received_at 1000 from KillWith, and the second is moved to
                // 1003. At packet time 1004 they are 4 s and 1 s old.
                second["id"] = "normal"; second["victim_name"] = "乙"; second["received_at"] = 1003; second["weapon_name"] = "AK74"; second["distance_m"] = 12;
                var before = DateTime.UtcNow;
                var batch = Ready().Accept(Packet("two", 1004, false, first, second));
                Check(batch.Count == 2 && batch.Headshot && batch.Opponents.Count == 2, "opponents merged or aggregate changed");
                Check(batch.Opponents[0].Id == "head" && batch.Opponents[0].Victim == "甲" && batch.Opponents[0].VictimSteamId == "76561198211955855" && batch.Opponents[0].Headshot && batch.Opponents[0].Weapon == "M4" && batch.Opponents[0].Distance == 82.5, "first opponent fields mixed");
                Check(batch.Opponents[1].Id == "normal" && batch.Opponents[1].Victim == "乙" && batch.Opponents[1].VictimSteamId == "76561198142161540" && !batch.Opponents[1].Headshot && batch.Opponents[1].Weapon == "AK74" && batch.Opponents[1].Distance == 12, "second opponent fields mixed");
                Check(batch.Opponents[0].Source == "服务器记录" && batch.Opponents[1].Source == "服务器记录", "live source mislabeled");
                // With a five-second window the first opponent has about 1 s left, so its expiry
                // lies between one second after the start and one second after the check.
                Check(batch.Opponents[0].ExpiresUtc >= before.AddSeconds(1) && batch.Opponents[0].ExpiresUtc <= DateTime.UtcNow.AddSeconds(1), "old opponent expiry extended");
                // The second opponent has 3 s more of freshness than the first, 4 s against 1 s.
                // The batch as a whole expires with its earliest opponent.
                Check(batch.Opponents[1].ExpiresUtc - batch.Opponents[0].ExpiresUtc == TimeSpan.FromSeconds(3) && batch.ExpiresUtc == batch.Opponents[0].ExpiresUtc, "per-opponent expiry collapsed");
            });

            Test("opponent cards contain only fresh, nonduplicate events after the baseline", () =>
            {
                var gate = new EventGate(Steam);
                // A reset packet is treated as a baseline. It shows nothing but remembers "seen",
                // so that ID counts as a duplicate later.
                Check(gate.Accept(Packet("baseline", 1000, true, Kill("seen", 1000))) == null, "baseline produced cards");
                // At 1007, "seen" is a duplicate, "stale" is 6 s old and "fresh" appears twice,
                // leaving exactly one opponent.
                var batch = gate.Accept(Packet("new", 1007, false, Kill("seen", 1000), Kill("stale", 1001), Kill("fresh", 1007), Kill("fresh", 1007)));
                Check(batch != null && batch.Opponents.Count == 1 && batch.Opponents[0].Id == "fresh", "stale or duplicate opponent card");
                Check(gate.Accept(Packet("again", 1008, false, Kill("fresh", 1007))) == null, "opponent card replayed");
            });

            Test("duplicate event IDs are ignored across repeated responses", () =>
            {
                var gate = Ready();
                Check(gate.Accept(Packet("c2", 1001, false, Kill("a", 1000))) != null, "missing first");
                // Same ID "a" with a new cursor and packet time, so only the remembered ID causes
                // the drop.
                Check(gate.Accept(Packet("c3", 1002, false, Kill("a", 1000))) == null, "duplicate replay");
            });
            Test("events older than five seconds are dropped", () =>
            {
                // 1006 − 1000 = 6 s, one second beyond the five-second window.
                Check(Ready().Accept(Packet("c2", 1006, false, Kill("a", 1000))) == null, "stale replay");
            });
            Test("accepted feedback expires within its remaining freshness window", () =>
            {
                var before = DateTime.UtcNow;
                // The kill is 4 s old, so the batch should expire about 1 s after acceptance and
                // never later than one second past the check.
                var batch = Ready().Accept(Packet("c2", 1004, false, Kill("a", 1000)));
                Check(batch.ExpiresUtc >= before && batch.ExpiresUtc <= DateTime.UtcNow.AddSeconds(1), "freshness window extended");
            });
            Test("implausible future timestamps are dropped", () =>
            {
                // The event's received_at is 4 s after the packet's server time, so it claims to
                // come from the future.
                Check(Ready().Accept(Packet("c2", 1000, false, Kill("a", 1004))) == null, "future accepted");
            });
            Test("reset packets clear old state and never replay their events", () =>
            {
                var gate = Ready();
                // The reset packet is a new baseline, so "a" is remembered without being shown and
                // the cursor moves to "reset".
                Check(gate.Accept(Packet("reset", 1001, true, Kill("a", 1000))) == null, "reset replay");
                Check(gate.Cursor == "reset", "cursor missing");
                // At 1002, "a" is a duplicate from the reset and "b" has age 0, so the batch
                // counts one kill.
                Check(gate.Accept(Packet("next", 1002, false, Kill("a", 1000), Kill("b", 1002))).Count == 1, "reset duplicate replay");
            });
            Test("disconnect forces an un-cursored baseline and skips offline events", () =>
            {
                var gate = Ready();
                // Disconnect drops the cursor and baseline, so the next request asks for a fresh
                // baseline.
                gate.Disconnect();
                Check(gate.Cursor == null && !gate.HasBaseline, "cursor retained");
                // The packet at 1010 is the new baseline, so "offline" is hidden even though it is
                // only 1 s old. The next packet at 1011 yields output again.
                Check(gate.Accept(Packet("new", 1010, false, Kill("offline", 1009))) == null, "offline replay");
                Check(gate.Accept(Packet("after", 1011, false, Kill("new-kill", 1011))) != null, "no recovery");
            });
            Test("another player's identity is a fatal mismatch", () =>
            {
                var packet = Packet("c2", 1001, false);
                // SteamId is changed after parsing, so the mismatch is caught by Accept rather
                // than by Parse.
                packet.SteamId = "76561198211955855";
                Throws<IdentityException>(() => Ready().Accept(packet));
            });
            Test("one response is coalesced to one triple-kill feedback", () =>
            {
                // Three fresh kills merge into one batch with the triple-kill title. The headshot
                // comes from "b" and the streak of 3 is both the largest and the last in the
                // packet.
                var batch = Ready().Accept(Packet("c2", 1002, false, Kill("a", 1001), Kill("b", 1002, true, 2), Kill("c", 1002, false, 3)));
                Check(batch.Count == 3 && batch.Title == "三杀" && batch.Headshot && batch.Streak == 3, "not merged");
            });
            Test("duplicate IDs inside one packet do not inflate multi-kills", () =>
            {
                Check(Ready().Accept(Packet("c2", 1001, false, Kill("a", 1001), Kill("a", 1001))).Count == 1, "count inflated");
            });
            Test("more than 32 events is rejected", () =>
            {
                // 33 kills is one more than the 32 events a packet may carry.
                Throws<FormatException>(() => Packet("large", 1001, false, Enumerable.Range(0, 33).Select(i => Kill(i.ToString(), 1001)).ToArray()));
            });
            Test("cursor and schema validation prevent invalid payloads", () =>
            {
                // A 4097-character cursor must be rejected, as must any schema_version other than
                // 1.
                Throws<FormatException>(() => Packet(new string('x', 4097), 1001, false));
                Throws<FormatException>(() => EventPacket.Parse("{\"schema_version\":2}"));
            });
            Test("per-event player identity must match its envelope", () =>
            {
                // A per-event steam_id equal to the envelope's is accepted, a different one is an
                // identity error and an explicit null is a format error.
                Check(Packet("c", 1001, false, KillWith("steam_id", Steam)).Events.Count == 1, "own event rejected");
                Throws<IdentityException>(() => Packet("c", 1001, false, KillWith("steam_id", "76561198211955855")));
                Throws<FormatException>(() => Packet("c", 1001, false, KillWith("steam_id", null)));
            });
            Test("display controls are neutralized while protocol controls are rejected", () =>
            {
                var packet = Packet("c", 1001, false, KillWith("victim_name", "甲\r\n\u202E乙😀"));
                // CR, LF and the U+202E direction override each become one space, giving three
                // spaces. The emoji's surrogate pair must survive intact.
                Check(packet.Events[0].Victim == "甲   乙😀", "display text unsafe or Unicode damaged");
                // A CR LF in the cursor or a NUL in an event ID can change protocol framing, so
                // these fail parsing instead of being neutralized.
                Throws<FormatException>(() => Packet("cursor\r\nheader", 1001, false));
                Throws<FormatException>(() => Packet("c", 1001, false, KillWith("id", "id\0")));
                // A lone high surrogate is not valid text and is refused.
                Throws<FormatException>(() => Json.DisplayText("bad\uD800", 256));
            });
            Test("invalid numbers and implausible Unix timestamps are rejected", () =>
            {
                // A server time far past the accepted Unix range, a fractional streak and a
                // negative distance must each fail as format errors.
                Throws<FormatException>(() => Packet("c", 253402300800, false));
                Throws<FormatException>(() => Packet("c", 1001, false, KillWith("streak", 1.5)));
                Throws<FormatException>(() => Packet("c", 1001, false, KillWith("distance_m", -1)));
            });
            Test("credentials are bounded without silently changing valid passwords", () =>
            {
                // Spaces around the password and an emoji inside it are accepted as they are,
                // because credentials must not be trimmed or normalized.
                PortalClient.ValidateCredentials("MiteRio", " 密码 😀 ");
                // A newline in the user name, a 257-character password and a lone surrogate are
                // refused with ApiException before any request.
                Throws<ApiException>(() => PortalClient.ValidateCredentials("user\nname", "password"));
                Throws<ApiException>(() => PortalClient.ValidateCredentials("user", new string('x', 257)));
                Throws<ApiException>(() => PortalClient.ValidateCredentials("user", "bad\uD800"));
            });
            Test("JSON response reading enforces byte limit and strict UTF-8", () =>
            {
                // With a 2-byte limit, "{}" is exactly 2 bytes and must pass. Three bytes must
                // fail.
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes("{}"))) Check(HttpSafety.ReadUtf8(stream, 2, () => { }) == "{}", "boundary rejected");
                Throws<FormatException>(() => { using (var stream = new MemoryStream(new byte[] { 1, 2, 3 })) HttpSafety.ReadUtf8(stream, 2, () => { }); });
                // 0xC0 can never start a valid UTF-8 sequence, so strict decoding must throw
                // instead of substituting a replacement character.
                Throws<FormatException>(() => { using (var stream = new MemoryStream(new byte[] { 0xC0, 0xAF })) HttpSafety.ReadUtf8(stream, 2, () => { }); });
            });
            Test("response cancellation and overall deadline abort pending work", () =>
            {
                using (var cancellation = new CancellationTokenSource())
                {
                    cancellation.Cancel();
                    // The third argument is the per-read check callback. A pre-cancelled token
                    // makes the read throw OperationCanceledException.
                    Throws<OperationCanceledException>(() => { using (var stream = new MemoryStream(new byte[] { 1 })) HttpSafety.ReadUtf8(stream, 10, cancellation.Token.ThrowIfCancellationRequested); });
                    // Constructing a deadline on a cancelled token throws at once.
                    Throws<OperationCanceledException>(() => new RequestDeadline(cancellation.Token, () => { }, 100));
                }
                using (var aborted = new ManualResetEvent(false))
                using (var deadline = new RequestDeadline(CancellationToken.None, () => aborted.Set(), 10))
                {
                    // A 10 ms deadline fires its abort action on its own, after which Check
                    // reports TimeoutException.
                    Check(aborted.WaitOne(1000), "deadline did not abort");
                    Throws<TimeoutException>(deadline.Check);
                }
            });
            Test("event stream delivers fragmented UTF-8 and mixed LF/CRLF packets before stream end", () =>
            {
                var gate = new EventGate(Steam); int received = 0, checks = 0; FeedbackBatch batch = null;
                // The first frame ends lines with CR LF and the second with bare LF, and the
                // terminating frame goes back to CR LF.
                string first = "data: " + PacketJson("baseline", 1000, true) + "\r\n\r\n";
                string second = "event: message\ndata:" + PacketJson("next", 1001, false, KillWith("victim_name", "玩家😀")) + "\n\n";
                var bytes = Encoding.UTF8.GetBytes(first + second + "event:end\r\ndata:{}\r\n\r\n");
                // One byte per read splits the emoji's UTF-8 bytes and every CR LF pair across
                // separate reads.
                using (var input = new FragmentedInput(bytes, 1))
                {
                    // Position < Length inside the callback proves each packet is delivered as
                    // soon as its frame ends, not after the whole stream has been read.
                    EventStreamReader.Read(input, packet => { received++; Check(input.Position < input.Length, "packet buffered until end"); batch = gate.Accept(packet); }, () => checks++);
                    // The reader must leave the caller's stream open.
                    Check(input.CanRead, "reader closed transport stream");
                }
                // checks > received shows the check callback runs between reads, more often than
                // packets arrive.
                Check(received == 2 && batch != null && batch.Count == 1 && batch.Victim == "玩家😀" && checks > received, "fragmented live event lost");
            });
            Test("event stream rejects malformed UTF-8 without silently replacing bytes", () =>
            {
                var bytes = Encoding.ASCII.GetBytes("data:").Concat(new byte[] { 0xC0, 0xAF }).Concat(Encoding.ASCII.GetBytes("\n\n")).ToArray();
                using (var input = new FragmentedInput(bytes, 1)) Throws<FormatException>(() => EventStreamReader.Read(input, _ => { }, () => { }));
            });
            Test("event stream requires an explicit graceful end after at least one packet", () =>
            {
                string packet = "data:" + PacketJson("one", 1000, true) + "\n\n";
                // An empty stream, a packet with no end frame, an end frame without its blank line
                // and a truncated end body all end early and raise IOException.
                foreach (string input in new[] { "", packet, packet + "event:end\ndata:{}\n", packet + "event:end\ndata:{" })
                    Throws<IOException>(() => ReadEvents(input, _ => { }));
                // An end frame before any packet, or an end body that is not an empty object, is a
                // protocol violation and raises FormatException.
                foreach (string input in new[] { "event:end\ndata:{}\n\n", packet + "event:end\ndata:{\"unexpected\":true}\n\n" })
                    Throws<FormatException>(() => ReadEvents(input, _ => { }));
            });
            Test("event stream rejects unknown fields, duplicate data, reordered fields and invalid line endings", () =>
            {
                // Rejected in order: a retry field, a comment line, an unknown event name,
                // repeated data, data before event, event without data, a lone CR line break and a
                // line with no colon.
                foreach (string input in new[] { "retry:100\n\n", ":heartbeat\n\n", "event:other\ndata:{}\n\n", "data:{}\ndata:{}\n\n", "data:{}\nevent:message\n\n", "event:message\n\n", "event:message\revent:end\n\n", "eventmessage\n\n" })
                    Throws<FormatException>(() => ReadEvents(input, _ => { }));
            });
            Test("event stream error frames preserve account revocation and bounded status codes", () =>
            {
                foreach (int status in new[] { 401, 403, 429, 503 })
                {
                    try { ReadEvents("event:error\ndata:" + Json.Serializer.Serialize(new { status, message = "连接已停止" }) + "\n\n", _ => { }); throw new Exception("error frame ignored"); }
                    catch (ApiException ex) { Check(ex.Status == status && ex.Message == "连接已停止", "error status changed"); }
                    // The message's CR LF must become two spaces, and the status must be kept
                    // unchanged.
                    try { ReadEvents("event:error\ndata:" + Json.Serializer.Serialize(new { status, error = "session_revoked", message = "连接\r\n已停止" }) + "\n\n", _ => { }); throw new Exception("coded error frame ignored"); }
                    catch (ApiException ex) { Check(ex.Status == status && ex.Message == "连接  已停止", "coded error changed or unsafe display text"); }
                }
                // Rejected error bodies: a non-error status of 200, a fractional status, an extra
                // field, a message of only a newline, and an error code that is not a string.
                foreach (var error in new[] { "{\"status\":200,\"message\":\"x\"}", "{\"status\":401.5,\"message\":\"x\"}", "{\"status\":401,\"message\":\"x\",\"extra\":true}", "{\"status\":401,\"message\":\"\\n\"}", "{\"status\":401,\"message\":\"x\",\"error\":false}" })
                    Throws<FormatException>(() => ReadEvents("event:error\ndata:" + error + "\n\n", _ => { }));
                // A 513-character message is over the bound for error messages.
                Throws<FormatException>(() => ReadEvents("event:error\ndata:" + Json.Serializer.Serialize(new { status = 401, message = new string('x', 513) }) + "\n\n", _ => { }));
            });
            Test("event stream keeps packet and per-event identity validation in force", () =>
            {
                var wrong = PacketJson("one", 1001, false).Replace(Steam, "76561198211955855");
                // Envelope identity is checked by the gate inside the callback.
                Throws<IdentityException>(() => ReadEvents("data:" + wrong + "\n\n", packet => Ready().Accept(packet)));
                wrong = PacketJson("one", 1001, false, KillWith("steam_id", "76561198211955855"));
                // Per-event identity fails during frame parsing, even with a callback that does
                // nothing.
                Throws<IdentityException>(() => ReadEvents("data:" + wrong + "\n\n", _ => { }));
            });
            Test("event stream bounds individual frames, stream size and frame count", () =>
            {
                // One data line of 262144 characters plus its prefix overflows the single-frame
                // limit.
                Throws<FormatException>(() => ReadEvents("data:" + new string('x', 262144) + "\n\n", _ => { }));
                // 4194305 newlines is one byte past 4 MiB of stream input.
                Throws<FormatException>(() => ReadEvents(new string('\n', 4194305), _ => { }));
                string packet = "data:" + PacketJson("one", 1000, true) + "\n\n";
                // 4097 valid packets is one frame past a 4096-frame limit.
                Throws<FormatException>(() => ReadEvents(string.Concat(Enumerable.Repeat(packet, 4097)), _ => { }));
            });
            Test("event stream checks cancellation between live packets", () =>
            {
                string packet = "data:" + PacketJson("one", 1000, true) + "\n\n";
                int delivered = 0;
                using (var input = new MemoryStream(Encoding.UTF8.GetBytes(packet + packet + "event:end\ndata:{}\n\n")))
                    Throws<OperationCanceledException>(() => EventStreamReader.Read(input, _ => delivered++, () => { if (delivered > 0) throw new OperationCanceledException(); }));
                Check(delivered == 1, "cancelled stream delivered extra packets");
            });
            Test("short healthy streams retain pacing even after a slow HTTP setup", () =>
            {
                double clock = 0; var rotation = new StreamReconnectTiming(() => clock);
                clock = 5000; // the handler may spend seconds creating/reading HTTP before the first packet
                // No packet has been observed yet, so the full 250 ms gap applies however long the
                // HTTP setup took.
                Check(rotation.DelayMilliseconds == 250, "HTTP setup bypassed pacing");
                ReadEvents("data:" + PacketJson("short", 1000, true) + "\n\nevent:end\ndata:{}\n\n", packet => rotation.ObservePacket());
                // A stream that delivers one packet and ends at once still needs the whole 250 ms
                // before reconnecting.
                Check(rotation.DelayMilliseconds == 250, "immediate healthy end entered a busy loop");
                clock += 49.5;
                // 49.5 ms have passed, so the delay must be at least 200.5. A fractional remainder
                // must round up, not down.
                Check(clock - 5000 + rotation.DelayMilliseconds >= 250, "fractional delay fell below pacing floor");
                clock = 5250;
                // 250 ms after the first packet the window has elapsed, so reconnecting may be
                // immediate.
                Check(rotation.DelayMilliseconds == 0, "elapsed healthy stream retained a fixed gap");
            });
            Test("healthy stream heartbeats do not restart the reconnect pacing window", () =>
            {
                double clock = 0;
                var rotation = new StreamReconnectTiming(() => clock);
                rotation.ObservePacket();
                for (int second = 1; second <= 20; second++) { clock = second * 1000.0; rotation.ObservePacket(); }
                // Packets arrived every second for 20 s. The window is measured from the first
                // packet, not the last, so no gap remains.
                Check(rotation.DelayMilliseconds == 0, "last heartbeat added a reconnect gap");
                for (int i = 0; i < 20; i++)
                {
                    var next = new StreamReconnectTiming(() => clock);
                    next.ObservePacket();
                    double opened = clock;
                    // Each new stream observes a packet, then waits its reported delay plus a
                    // small varying lag. Opening to reopening must never be shorter than 250 ms.
                    clock += i / 10.0 + next.DelayMilliseconds;
                    Check(clock - opened >= 250, "repeated legal short streams bypassed rate limit margin");
                }
            });
            Test("immediate graceful stream rotation preserves cursor and neither skips nor duplicates live kills", () =>
            {
                var gate = new EventGate(Steam); int kills = 0; double clock = 0;
                var rotation = new StreamReconnectTiming(() => clock);
                Action<EventPacket> receive = packet =>
                {
                    rotation.ObservePacket();
                    var batch = gate.Accept(packet);
                    if (batch != null) kills += batch.Count;
                    // Advancing 1000 ms per packet keeps the pacing window elapsed, so the delay
                    // is 0 and only cursor handling is under test.
                    clock += 1000; // isolate cursor behavior from pacing
                };
                ReadEvents("data:" + PacketJson("first", 1000, true) + "\n\n" +
                    "data:" + PacketJson("second", 1001, false, Kill("one", 1001)) + "\n\n" + "event:end\ndata:{}\n\n", receive);
                Check(gate.HasBaseline && gate.Cursor == "second" && kills == 1, "first stream state missing");
                Check(rotation.DelayMilliseconds == 0, "healthy rotation delayed before reusing its live cursor");
                // The second stream resumes from cursor "second", so it is not a baseline. "one"
                // is a duplicate and "two" is new, raising the total to 2.
                ReadEvents("data:" + PacketJson("third", 1002, false, Kill("one", 1001), Kill("two", 1002)) + "\n\n" + "event:end\ndata:{}\n\n", receive);
                Check(gate.Cursor == "third" && kills == 2, "rotation reset baseline or replayed event");
            });

            Test("opponent statistics use matching public counts without inventing game level or zero-death KD", () =>
            {
                var stats = OpponentStats.Parse(StatsJson(Steam, true, 7, 2), Steam);
                // KD is 7 / 2 = 3.5 from the counts, and Level stays null even though the server
                // sent 9999.
                Check(stats.Found && stats.SteamId == Steam && stats.Kd == 3.5 && stats.Level == null && stats.Status == "ready", "public statistics mixed or guessed");
                // With 0 deaths there is no finite ratio, so Kd is null instead of a fabricated
                // number.
                Check(OpponentStats.Parse(StatsJson(Steam, true, 7, 0), Steam).Kd == null, "zero deaths fabricated KD");
                var missing = OpponentStats.Parse(StatsJson(Steam, false, 0, 0), Steam);
                Check(!missing.Found && missing.Kd == null && missing.Level == null && missing.Status == "not_found", "missing profile fabricated zeros");
                // Statistics for a different Steam ID are a format error here, not an identity
                // error.
                Throws<FormatException>(() => OpponentStats.Parse(StatsJson("76561198142161540", true, 7, 2), Steam));
                // The rejected counts are a negative, a fraction, a string, a boolean and 2^53,
                // checked in both the kill and death positions.
                foreach (var bad in new object[] { -1, 1.5, "2", true, 9.007199254740992e15 })
                {
                    Throws<FormatException>(() => OpponentStats.Parse(StatsJson(Steam, true, bad, 2), Steam));
                    Throws<FormatException>(() => OpponentStats.Parse(StatsJson(Steam, true, 2, bad), Steam));
                }
            });
            Test("opponent lookup uses the official HTTPS origin without credentials, cookies or redirects", () =>
            {
                var request = OpponentProfiles.CreateRequest(Steam);
                Check(request.RequestUri.Scheme == "https" && request.RequestUri.Host == new Uri("https://portal.example").Host &&
                    request.RequestUri.AbsolutePath == "/api/player-stats" && request.RequestUri.Query == "?steam_id=" + Steam, "wrong profile endpoint");
                // The lookup must send no cookies or credentials and must not follow redirects. It
                // keeps default certificate validation, uses a 10-second timeout and allows at
                // least four parallel connections.
                Check(!request.AllowAutoRedirect && request.CookieContainer == null && request.Credentials == null &&
                    !request.UseDefaultCredentials && request.ServerCertificateValidationCallback == null && request.Timeout == 10000 &&
                    request.ServicePoint.ConnectionLimit >= 4, "unsafe profile transport or concurrent request starvation");
                // The request is only built, never sent, so it is aborted to release it.
                request.Abort();
                // Appending a query fragment to the ID must be refused with ArgumentException
                // instead of reaching the URL.
                Throws<ArgumentException>(() => OpponentProfiles.CreateRequest(Steam + "&other=1"));
            });
            Test("opponent lookup deduplicates an active ID, keeps the latest callback and expires cached results", () =>
            {
                using (var entered = new ManualResetEvent(false))
                using (var release = new ManualResetEvent(false))
                using (var done = new AutoResetEvent(false))
                {
                    int calls = 0, oldCallbacks = 0, newCallbacks = 0;
                    var clock = DateTime.UtcNow;
                    // The fetch blocks until release is set and reads time from the local clock
                    // variable, so cache expiry can be advanced by hand.
                    var profiles = new OpponentProfiles((id, token) => { Interlocked.Increment(ref calls); entered.Set(); Check(release.WaitOne(3000), "fetch not released"); return new OpponentStats(id, true, 2, null, "ready"); }, () => clock);
                    try
                    {
                        profiles.Request(Steam, _ => Interlocked.Increment(ref oldCallbacks));
                        Check(entered.WaitOne(1000), "lookup did not start");
                        // This second request for the same ID arrives while the first is still
                        // fetching. It must replace the callback instead of starting another
                        // fetch.
                        profiles.Request(Steam, _ => { Interlocked.Increment(ref newCallbacks); done.Set(); });
                        release.Set(); Check(done.WaitOne(1000), "replacement callback missing");
                        Check(calls == 1 && oldCallbacks == 0 && newCallbacks == 1, "duplicate lookup or wrong callback");
                        // Within the cache lifetime the same ID is answered from cache, so calls
                        // stays 1.
                        profiles.Request(Steam, result => { Check(result.Kd == 2, "cache changed values"); done.Set(); });
                        Check(done.WaitOne(1000) && calls == 1, "cache missed");
                        // 61 seconds later the cached entry is too old and a second fetch must
                        // run.
                        clock = clock.AddSeconds(61);
                        profiles.Request(Steam, _ => done.Set());
                        Check(done.WaitOne(1000) && calls == 2, "expired cache was reused");
                    }
                    finally { release.Set(); profiles.Dispose(); }
                }
            });
            Test("opponent lookup bounds its waiting queue and runs only one fetch at a time", () =>
            {
                using (var entered = new ManualResetEvent(false))
                using (var release = new ManualResetEvent(false))
                using (var done = new ManualResetEvent(false))
                {
                    int calls = 0, active = 0, maxActive = 0, completed = 0; OpponentStats overflow = null;
                    var profiles = new OpponentProfiles((id, token) =>
                    {
                        int current = Interlocked.Increment(ref active); maxActive = Math.Max(maxActive, current);
                        int call = Interlocked.Increment(ref calls);
                        // Only the first fetch blocks. Later ones return at once, so any overlap
                        // would show up as active above 1.
                        if (call == 1) { entered.Set(); Check(release.WaitOne(3000), "fetch not released"); }
                        Interlocked.Decrement(ref active);
                        return new OpponentStats(id, true, 1, null, "ready");
                    });
                    Action<OpponentStats> complete = _ => { if (Interlocked.Increment(ref completed) == 17) done.Set(); };
                    try
                    {
                        profiles.Request("00000000000000001", complete);
                        Check(entered.WaitOne(1000), "lookup did not start");
                        // 16 more IDs queue behind the blocked first fetch.
                        for (int i = 2; i <= 17; i++)
                            profiles.Request(i.ToString("D17"), complete);
                        // The eighteenth request exceeds the queue. It must be answered at once as
                        // unavailable, without a fetch or invented numbers.
                        profiles.Request("00000000000000018", result => overflow = result);
                        Check(overflow != null && !overflow.Found && overflow.Kd == null && overflow.Status == "unavailable" && calls == 1, "overflow queued or fabricated statistics");
                        release.Set();
                        // All 17 accepted requests complete one fetch at a time, with maxActive
                        // staying 1.
                        Check(done.WaitOne(3000) && completed == 17 && calls == 17 && maxActive == 1, "queue unbounded or fetches overlapped");
                    }
                    finally { release.Set(); profiles.Dispose(); }
                }
            });
            Test("opponent reset cancels active lookup, suppresses old callbacks and clears cached identities", () =>
            {
                using (var entered = new ManualResetEvent(false))
                using (var cancelled = new ManualResetEvent(false))
                using (var done = new AutoResetEvent(false))
                {
                    int calls = 0, oldCallbacks = 0;
                    var profiles = new OpponentProfiles((id, token) =>
                    {
                        if (Interlocked.Increment(ref calls) == 1)
                        {
                            entered.Set();
                            // The first fetch waits on its cancellation token, which only Reset
                            // can signal.
                            Check(token.WaitHandle.WaitOne(3000), "reset did not cancel");
                            cancelled.Set();
                        }
                        return new OpponentStats(id, true, 1, null, "ready");
                    });
                    try
                    {
                        profiles.Request(Steam, _ => Interlocked.Increment(ref oldCallbacks));
                        Check(entered.WaitOne(1000), "lookup did not start");
                        // Reset cancels the active fetch, and the cancelled fetch's callback must
                        // never fire.
                        profiles.Reset();
                        profiles.Request(Steam, _ => done.Set());
                        Check(cancelled.WaitOne(1000) && done.WaitOne(1000) && calls == 2 && oldCallbacks == 0, "old generation leaked or new lookup lost");
                        profiles.Reset();
                        profiles.Request(Steam, _ => done.Set());
                        // The second Reset also empties the cache, so the same ID needs a third
                        // fetch.
                        Check(done.WaitOne(1000) && calls == 3, "reset retained cached profile");
                    }
                    finally { profiles.Dispose(); }
                }
            });
            Test("opponent cache stays bounded and failed lookups remain unavailable", () =>
            {
                using (var done = new AutoResetEvent(false))
                {
                    int calls = 0; long ticks = DateTime.UtcNow.Ticks;
                    var profiles = new OpponentProfiles((id, token) =>
                    {
                        Interlocked.Increment(ref calls);
                        if (id == Steam) throw new IOException("offline");
                        return new OpponentStats(id, true, 1, null, "ready");
                    }, () => new DateTime(Interlocked.Increment(ref ticks), DateTimeKind.Utc));
                    try
                    {
                        // 129 different IDs are fetched, one more than the cache holds.
                        for (int i = 1; i <= 129; i++)
                        {
                            profiles.Request(i.ToString("D17"), _ => done.Set());
                            Check(done.WaitOne(1000), "cache setup lookup missing");
                        }
                        profiles.Request("00000000000000129", _ => done.Set());
                        // The most recent ID is still cached, so the count stays at 129.
                        Check(done.WaitOne(1000) && calls == 129, "recent cache entry lost");
                        profiles.Request("00000000000000001", _ => done.Set());
                        // The oldest ID was evicted, so requesting it again needs a fresh fetch,
                        // giving 130.
                        Check(done.WaitOne(1000) && calls == 130, "cache exceeded128 entries");
                        OpponentStats failed = null; profiles.Request(Steam, stats => { failed = stats; done.Set(); });
                        // A fetch that throws must produce an unavailable result with no found
                        // flag, KD or level.
                        Check(done.WaitOne(1000) && failed != null && !failed.Found && failed.Kd == null && failed.Level == null && failed.Status == "unavailable", "failed lookup fabricated data");
                    }
                    finally { profiles.Dispose(); }
                }
            });
            Test("official-check request has no credentials, cookies or redirects", () =>
            {
                var request = (HttpWebRequest)WebRequest.Create("https://portal.example/assets/downloads/VelvaVio-1.7.0.release.json");
                // The generic configuration must apply the same transport limits as the opponent
                // lookup request.
                HttpSafety.Configure(request);
                Check(request.RequestUri.Scheme == "https" && request.RequestUri.Host == new Uri("https://portal.example").Host && request.RequestUri.AbsolutePath == "/assets/downloads/VelvaVio-1.7.0.release.json" && request.RequestUri.Query == "" && !request.AllowAutoRedirect &&
                    request.CookieContainer == null && request.Credentials == null && !request.UseDefaultCredentials && request.Timeout == 10000 &&
                    request.ServerCertificateValidationCallback == null, "unsafe request defaults");
                request.Abort();
            });
            Test("official manifest pins creator, product, version and SHA-256 formats", () =>
            {
                // The parsed hashes are compared with the two values passed in: the executable
                // hash first, then the config hash.
                var manifest = ReleaseManifest.Parse(Manifest());
                manifest.VerifyHashes(new string('a', 64), new string('b', 64));
                // A different product, a different creator, and versions "9.0" and "1.5.1" are
                // refused as release verification failures.
                Throws<ReleaseVerificationException>(() => ReleaseManifest.Parse(Manifest("OtherApp")));
                Throws<ReleaseVerificationException>(() => ReleaseManifest.Parse(Manifest(creator: "OtherCreator")));
                Throws<ReleaseVerificationException>(() => ReleaseManifest.Parse(Manifest(version: "9.0")));
                Throws<ReleaseVerificationException>(() => ReleaseManifest.Parse(Manifest(version: "1.5.1")));
                // A hash written with non-hex characters is a format error, and so is a document
                // padded with 16384 extra spaces.
                Throws<FormatException>(() => ReleaseManifest.Parse(Manifest(hash: new string('z', 64))));
                Throws<FormatException>(() => ReleaseManifest.Parse(Manifest() + new string(' ', 16384)));
            });
            Test("modified executable or adjacent config fails release verification", () =>
            {
                var manifest = ReleaseManifest.Parse(Manifest());
                // Changing only the executable hash, or only the config hash, each fails
                // verification.
                Throws<ReleaseVerificationException>(() => manifest.VerifyHashes(new string('f', 64), new string('b', 64)));
                Throws<ReleaseVerificationException>(() => manifest.VerifyHashes(new string('a', 64), new string('f', 64)));
            });
            Test("file hashing is exact, bounded and cancellable", () =>
            {
                using (var stream = new MemoryStream(Encoding.ASCII.GetBytes("abc")))
                    Check(ReleaseVerifier.HashStream(stream, 3, CancellationToken.None) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", "bad SHA-256");
                // Four bytes against a 3-byte limit and an empty stream are both refused.
                Throws<ReleaseVerificationException>(() => { using (var stream = new MemoryStream(new byte[4])) ReleaseVerifier.HashStream(stream, 3, CancellationToken.None); });
                Throws<ReleaseVerificationException>(() => { using (var stream = new MemoryStream()) ReleaseVerifier.HashStream(stream, 3, CancellationToken.None); });
                using (var cancel = new CancellationTokenSource())
                {
                    cancel.Cancel();
                    // A pre-cancelled token stops hashing before any result.
                    Throws<OperationCanceledException>(() => { using (var stream = new MemoryStream(new byte[1])) ReleaseVerifier.HashStream(stream, 3, cancel.Token); });
                }
            });
            Test("all impact sounds are bounded mono PCM with linear volume and silence", () =>
            {
                foreach (int sample in new[] { 0, 1, 2 })
                {
                    var batch = FeedbackBatch.Sample(sample);
                    // Volume 25 and volume 0 must produce waves of the same length as volume 100.
                    var wave = SoundFeedback.Wave(batch, 100); var quiet = SoundFeedback.Wave(batch, 25); var mute = SoundFeedback.Wave(batch, 0);
                    Check(Encoding.ASCII.GetString(wave, 0, 4) == "RIFF" && Encoding.ASCII.GetString(wave, 8, 4) == "WAVE", "bad WAV");
                    // The header offsets hold the PCM format code 1 at 20, the mono channel count
                    // at 22, the 44100 Hz sample rate at 24 and 16 bits per sample at 34.
                    Check(BitConverter.ToInt16(wave, 22) == 1 && BitConverter.ToInt32(wave, 24) == 44100 && BitConverter.ToInt16(wave, 34) == 16, "bad PCM");
                    // The RIFF size covers everything after its first 8 bytes, and the data size
                    // covers everything after the 44-byte header.
                    Check(BitConverter.ToInt32(wave, 4) == wave.Length - 8 && BitConverter.ToInt32(wave, 40) == wave.Length - 44, "bad chunk length");
                    Check(wave.Length == quiet.Length && quiet.Length == mute.Length, "volume changed duration");
                    int max = 0;
                    for (int i = 44; i < wave.Length; i += 2)
                    {
                        int s = BitConverter.ToInt16(wave, i); max = Math.Max(max, Math.Abs(s));
                        // At volume 25 each sample must be a quarter of the full-volume sample,
                        // within one step of rounding.
                        Check(Math.Abs(BitConverter.ToInt16(quiet, i) - s / 4.0) <= 1.0, "nonlinear volume");
                        Check(BitConverter.ToInt16(mute, i) == 0, "not silent");
                    }
                    Check(max <= 22281 && max >= 10000, "missing impact or excessive amplitude");
                    // Repeated calls must give identical bytes, and volume 150 must be clamped to
                    // the same result as 100.
                    Check(wave.SequenceEqual(SoundFeedback.Wave(batch, 100)) && wave.SequenceEqual(SoundFeedback.Wave(batch, 150)), "nondeterministic or unclamped volume");
                }
            });
            Test("impact sounds have distinct durations and audible decaying tails without hard cuts", () =>
            {
                // Lengths in milliseconds for samples 0, 1 and 2. For example, 774.04 ms × 44.1
                // samples per ms is about 34135 samples.
                var expected = new[] { 774.04, 897.05, 774.04 };
                foreach (int sample in new[] { 0, 1, 2 })
                {
                    var wave = SoundFeedback.Wave(FeedbackBatch.Sample(sample), 100);
                    int samples = (wave.Length - 44) / 2;
                    Check(Math.Abs(samples * 1000.0 / 44100.0 - expected[sample]) < 1.0, "sound length");
                    // The first and last samples must be zero so playback starts and stops without
                    // a click.
                    Check(BitConverter.ToInt16(wave, 44) == 0 && BitConverter.ToInt16(wave, wave.Length - 2) == 0, "hard edge");
                    double impact = 0, body = 0, quietTail = 0;
                    for (int i = 0; i < samples; i++)
                    {
                        double value = BitConverter.ToInt16(wave, 44 + i * 2) / 32768.0;
                        // 4410 samples is the first 100 ms at 44100 Hz. 882 samples is the final
                        // 20 ms.
                        if (i < 4410) impact += value * value;
                        if (i > samples / 2 && i < samples * 3 / 4) body += value * value;
                        if (i > samples - 882) quietTail += value * value;
                    }
                    // The energy between the half and three-quarter points must be audible, not
                    // silent.
                    Check(body / (samples / 4) > 0.000001, "tail is only silence");
                    // The tail's mean power must be under one hundredth of the impact's mean
                    // power.
                    Check(quietTail / 882 < impact / 4410 / 100, "tail not faded");
                }
            });
            Test("only normal and headshot cues exist regardless of kill count or streak", () =>
            {
                var normal = SoundFeedback.Wave(FeedbackBatch.Sample(0), 100); var head = SoundFeedback.Wave(FeedbackBatch.Sample(1), 100);
                Check(!normal.SequenceEqual(head), "headshot cue must be distinct");
                foreach (int count in new[] { 1, 2, 3, 8, 32 })
                    foreach (int streak in new[] { 1, 3, 99 })
                    {
                        // Count and streak change, but the wave must stay the normal cue. Setting
                        // Headshot alone switches it to the headshot cue.
                        var batch = FeedbackBatch.Sample(0); batch.Count = count; batch.Streak = streak;
                        Check(SoundFeedback.Wave(batch, 100).SequenceEqual(normal), "unexpected multikill cue");
                        batch.Headshot = true;
                        Check(SoundFeedback.Wave(batch, 100).SequenceEqual(head), "headshot lost priority");
                    }
                // Writing into a returned array must not change later results. Each call must hand
                // out its own copy.
                normal[44] = 123;
                Check(SoundFeedback.Wave(FeedbackBatch.Sample(0), 100)[44] == 0, "cached audio was mutated");
            });
            Test("audio that expires while loading never starts playback", () =>
            {
                WithAudioProbe((sound, probe) =>
                {
                    var batch = FeedbackBatch.Sample(0);
                    // Demo is cleared and a future expiry is set so the batch is treated as live.
                    // The expiry is then moved into the past while Load is still blocked.
                    batch.Demo = false; batch.ExpiresUtc = DateTime.UtcNow.AddMinutes(1);
                    sound.Play(batch, 25);
                    Check(probe.Loaded.WaitOne(1000), "audio load missing");
                    batch.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
                    probe.ContinueLoad.Set();
                    // Load completes after expiry, so Play must never be called.
                    Check(probe.Finished.WaitOne(1000) && probe.Plays == 0, "expired sound played");
                });
            });
            Test("clear and dispose invalidate pending audio before it can start", () =>
            {
                foreach (bool dispose in new[] { false, true })
                    WithAudioProbe((sound, probe) =>
                    {
                        sound.Play(FeedbackBatch.Sample(0), 25);
                        Check(probe.Loaded.WaitOne(1000), "audio load missing");
                        // Both Dispose and Clear must invalidate the load already in progress.
                        if (dispose) sound.Dispose(); else sound.Clear();
                        probe.ContinueLoad.Set();
                        Check(probe.Finished.WaitOne(1000) && probe.Plays == 0, "cancelled sound started");
                    });
            });
            Test("clear stops active audio and removes queued feedback", () =>
            {
                WithAudioProbe((sound, probe) =>
                {
                    sound.Play(FeedbackBatch.Sample(2), 25);
                    Check(probe.Loaded.WaitOne(1000), "audio load missing"); probe.ContinueLoad.Set();
                    Check(probe.Playing.WaitOne(1000), "audio never started");
                    // A second cue is queued while the first is playing. Clear must stop the
                    // active player once and drop the queued one.
                    sound.Play(FeedbackBatch.Sample(2), 25);
                    sound.Clear();
                    Check(probe.Stops == 1 && probe.Plays == 1, "audio overlap or stop failed");
                    Check(probe.Finished.WaitOne(1000) && probe.Plays == 1, "sound restarted after clear");
                });
            });
            Test("dense live kills merge into one serial pending cue with headshot priority", () =>
            {
                var first = new AudioProbe(); var next = new AudioProbe();
                int created = 0; byte[] queuedWave = null;
                // The first created player is the blocked one. Any later wave is recorded and
                // served by the second probe.
                using (var sound = new SoundFeedback(wave => { if (Interlocked.Increment(ref created) == 1) return first; queuedWave = wave; return next; }))
                    try
                    {
                        sound.Play(FeedbackBatch.Sample(0), 25); Check(first.Loaded.WaitOne(1000), "first load missing");
                        for (int i = 0; i < 8; i++)
                        {
                            var collapsed = FeedbackBatch.Sample(0); collapsed.Headshot = i == 3; collapsed.Demo = false;
                            // Eight live kills arrive while the first cue is still loading. The
                            // fourth of them is a headshot.
                            collapsed.ExpiresUtc = DateTime.UtcNow.AddSeconds(5); sound.Play(collapsed, 25);
                        }
                        // Still only one player has been created, so the eight kills merged
                        // instead of starting parallel players.
                        Check(created == 1, "parallel players created");
                        first.ContinueLoad.Set(); Check(first.Playing.WaitOne(1000), "first cue missing");
                        // The next player loads only after the first has finished, so cues never
                        // overlap.
                        Check(next.Loaded.WaitOne(2000) && first.Finished.WaitOne(0), "pending cue overlapped or lost");
                        // The merged cue must be the headshot wave at volume 25, because one
                        // merged kill was a headshot.
                        Check(queuedWave.SequenceEqual(SoundFeedback.Wave(FeedbackBatch.Sample(1), 25)), "merged headshot lost priority");
                        next.ContinueLoad.Set(); Check(next.Playing.WaitOne(1000), "merged cue missing");
                        // After Clear, no third player may appear.
                        sound.Clear(); Check(next.Finished.WaitOne(1000) && created == 2, "unbounded queue");
                    }
                    finally { sound.Clear(); first.ContinueLoad.Set(); next.ContinueLoad.Set(); if (first.Finished.WaitOne(2000)) first.CloseEvents(); if (next.Finished.WaitOne(2000)) next.CloseEvents(); }
            });
            Test("a queued event expiring behind a longer cue is discarded", () =>
            {
                var first = new AudioProbe(); int created = 0;
                using (var sound = new SoundFeedback(wave => { Interlocked.Increment(ref created); return first; }))
                    try
                    {
                        sound.Play(FeedbackBatch.Sample(2), 25); Check(first.Loaded.WaitOne(1000), "first load missing");
                        // This batch expires 30 ms from now, long before the first cue can finish.
                        var stale = FeedbackBatch.Sample(0); stale.Demo = false; stale.ExpiresUtc = DateTime.UtcNow.AddMilliseconds(30);
                        sound.Play(stale, 25);
                        first.ContinueLoad.Set(); Check(first.Finished.WaitOne(2000), "first never finished");
                        // The 100 ms sleep gives the worker time to start any queued cue. It must
                        // have discarded the expired one instead.
                        Thread.Sleep(100); Check(created == 1 && first.Plays == 1, "stale queued sound played");
                    }
                    finally { sound.Clear(); first.ContinueLoad.Set(); if (first.Finished.WaitOne(2000)) first.CloseEvents(); }
            });
            Test("expired queued kills do not suppress a later fresh kill or inflate its sound", () =>
            {
                var first = new AudioProbe(); var next = new AudioProbe();
                int created = 0; byte[] queuedWave = null;
                using (var sound = new SoundFeedback(wave => { if (Interlocked.Increment(ref created) == 1) return first; queuedWave = wave; return next; }))
                    try
                    {
                        sound.Play(FeedbackBatch.Sample(0), 25); Check(first.Loaded.WaitOne(1000), "first load missing");
                        // The expired kill is a headshot and the fresh kill is normal.
                        var stale = FeedbackBatch.Sample(1); stale.Demo = false; stale.ExpiresUtc = DateTime.UtcNow.AddMilliseconds(30);
                        sound.Play(stale, 25);
                        var fresh = FeedbackBatch.Sample(0); fresh.Demo = false; fresh.ExpiresUtc = DateTime.UtcNow.AddSeconds(5);
                        sound.Play(fresh, 25);
                        first.ContinueLoad.Set();
                        Check(next.Loaded.WaitOne(2000), "fresh kill lost with expired kill");
                        // The queued wave must be the plain normal cue. The expired headshot must
                        // neither suppress the fresh kill nor upgrade its sound.
                        Check(queuedWave.SequenceEqual(SoundFeedback.Wave(FeedbackBatch.Sample(0), 25)), "expired kill inflated confirmation");
                        next.ContinueLoad.Set(); Check(next.Playing.WaitOne(1000), "fresh cue missing");
                        sound.Clear(); Check(next.Finished.WaitOne(1000) && created == 2, "extra playback");
                    }
                    finally { sound.Clear(); first.ContinueLoad.Set(); next.ContinueLoad.Set(); if (first.Finished.WaitOne(2000)) first.CloseEvents(); if (next.Finished.WaitOne(2000)) next.CloseEvents(); }
            });
            Test("preview samples are explicitly marked as demos", () =>
            {
                // Every preview sample must be flagged as a demo so it is never treated as a live
                // kill.
                foreach (int sample in new[] { 0, 1, 2 }) Check(FeedbackBatch.Sample(sample).Demo, "unmarked demo");
            });
            Test("opponent preview never poses as a real player or mixes headshot variants", () =>
            {
                foreach (int sample in new[] { 0, 1, 2 })
                {
                    var batch = FeedbackBatch.Sample(sample);
                    Check(batch.Demo && batch.Opponents.Count == batch.Count, "unmarked or missing opponent preview");
                    for (int i = 0; i < batch.Opponents.Count; i++)
                    {
                        var opponent = batch.Opponents[i]; string suffix = "甲乙丙"[i].ToString();
                        // Preview opponents carry the demo source label and the training-target
                        // name. Sample 2 adds a per-index suffix. Their IDs are 16 zeros plus a
                        // 1-based index.
                        Check(opponent.Source == "演示数据" && opponent.Victim == (sample == 2 ? "训练目标" + suffix : "训练目标") && opponent.VictimSteamId == "0000000000000000" + (i + 1), "unlabeled opponent preview");
                        // Only sample 1 is a headshot preview, and weapon and distance must match
                        // the batch.
                        Check(opponent.Headshot == (sample == 1) && opponent.Weapon == batch.Weapon && opponent.Distance == batch.Distance, "preview fields mixed");
                    }
                }
            });
            // Counted before this line is added, so the number equals the PASS lines.
            results.Add(results.Count + " tests passed. Offline only; no network, audio playback, or overlay display.");
            return string.Join(Environment.NewLine, results.ToArray());
        }

        /// <summary>
        /// A memory stream whose reads return at most fragment bytes. It is used to split frames
        /// and UTF-8 sequences across reads.
        /// </summary>
        private sealed class FragmentedInput : MemoryStream
        {
            private readonly int fragment;
            public FragmentedInput(byte[] value, int fragment) : base(value) { this.fragment = fragment; }
            public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, fragment)); }
        }
        /// <summary>
        /// An audio fake whose Load blocks until ContinueLoad is set, and throws after 2 s so a
        /// stuck case cannot hang. Play and Stop counts use Interlocked because a feedback worker
        /// calls them. Dispose sets Finished to show the player was released.
        /// </summary>
        private sealed class AudioProbe : IFeedbackAudio
        {
            public readonly ManualResetEvent Loaded = new ManualResetEvent(false), ContinueLoad = new ManualResetEvent(false), Playing = new ManualResetEvent(false), Finished = new ManualResetEvent(false);
            public int Plays, Stops;
            public void Load() { Loaded.Set(); if (!ContinueLoad.WaitOne(2000)) throw new TimeoutException("Test did not release audio load."); }
            public void Play() { Interlocked.Increment(ref Plays); Playing.Set(); }
            public void Stop() { Interlocked.Increment(ref Stops); }
            public void Dispose() { Finished.Set(); }
            /// <summary>
            /// Kept separate from Dispose so the wait handles are freed only once the worker is
            /// done with them.
            /// </summary>
            public void CloseEvents() { Loaded.Dispose(); ContinueLoad.Dispose(); Playing.Dispose(); Finished.Dispose(); }
        }
    }
}
