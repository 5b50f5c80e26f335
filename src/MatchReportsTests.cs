/*
 * Checks offline how match reports are parsed and how the portal client reads them. The JSON
 * fixtures are built from dictionaries and anonymous objects. MatchData builds one complete report
 * that each case copies and changes. ListJson, EmptyJson and DetailJson wrap reports in list and
 * detail envelopes for the fixed Steam id, and Client feeds those envelopes to a PortalClient
 * through an in-memory transport. Run calls the parsers directly first, then drives the client
 * through login, reads, cancellation, a denied read and a session cleared mid-read, and returns
 * one summary line with the number of checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarnoRa
{
    internal static class MatchReportsTests
    {
        internal const string Steam = "76561198000000001";
        internal const string Id = "aabbccddaabbccddaabbccddaabbccdd";

        /// <summary>
        /// Throws as soon as a check fails, with a fixed prefix, so Run stops at the first failure
        /// and returns no count.
        /// </summary>
        static void Require(bool condition, string message) { if (!condition) throw new Exception("Match reports: " + message); }

        /// <summary>
        /// Passes only when the action throws TException or a type derived from it. Any other
        /// exception escapes unchanged, and a normal return fails with the expected type's name.
        /// </summary>
        static void Throws<TException>(Action action) where TException : Exception
        {
            try { action(); }
            catch (TException) { return; }
            throw new Exception("Match reports: expected " + typeof(TException).Name);
        }

        /// <summary>
        /// Each call builds fresh dictionaries, so a case can change or remove keys without
        /// touching any other case. With partial set, the player's complete flag becomes false and
        /// coverage becomes "partial"; the wrongCoverage case expects these two to agree. The
        /// player's max_distance equals the larger of the two weapon values.
        /// </summary>
        internal static Dictionary<string, object> MatchData(string id = Id, bool partial = false)
        {
            return new Dictionary<string, object>
            {
                { "id", id }, { "map", "Blackstone" }, { "started_at", "2026-10-17T15:10:00Z" }, { "ended_at", "2026-10-17T15:45:00Z" },
                { "status", "completed" }, { "winner", "Valkyra" }, { "time_basis", "observed_interval" },
                { "final_scores", new object[] { new { faction = "Valkyra", score = 1000 }, new { faction = "Lonestar", score = 835 }, new { faction = "Manticore", score = 692 } } },
                { "player", new Dictionary<string, object> {
                    { "faction", "Valkyra" }, { "outcome", "win" }, { "kills", 18 }, { "deaths", 6 }, { "headshots", 5 }, { "max_distance", 287.4 },
                    { "longest_streak", 7 }, { "points_delta", 240 }, { "complete", !partial }, { "coverage", partial ? "partial" : "complete" },
                    { "weapons", new object[] { new { name = "M4", kills = 12, headshots = 4, max_distance = 169.7 }, new { name = "M14", kills = 6, headshots = 1, max_distance = 287.4 } } }
                } }
            };
        }

        /// <summary>
        /// total always equals the number of reports passed and has_more is always false, so every
        /// list built here claims to be complete.
        /// </summary>
        internal static string ListJson(params Dictionary<string, object>[] matches)
        {
            // With no arguments the list holds one default report; an empty list comes from
            // EmptyJson instead.
            if (matches.Length == 0) matches = new[] { MatchData() };
            return Json.Serializer.Serialize(new
            {
                schema_version = 1, steam_id = Steam, matches = matches, total = matches.Length, offset = 0, limit = 20, has_more = false,
                coverage = new { source_status = "ready", known_since = "2026-10-17T12:00:00Z", last_synced_at = "2026-10-17T15:46:00Z" }
            });
        }

        /// <summary>
        /// Both timestamps are null whichever way the flag is set; only source_status changes. Run
        /// uses this to tell an empty history from an unreachable source.
        /// </summary>
        internal static string EmptyJson(bool unavailable = false)
        {
            return Json.Serializer.Serialize(new
            {
                schema_version = 1, steam_id = Steam, matches = new object[0], total = 0, offset = 0, limit = 20, has_more = false,
                coverage = new { source_status = unavailable ? "unavailable" : "ready", known_since = (string)null, last_synced_at = (string)null }
            });
        }

        /// <summary>
        /// Null selects the default report, so the detail id is Id unless another report is passed.
        /// </summary>
        internal static string DetailJson(Dictionary<string, object> match = null)
        {
            return Json.Serializer.Serialize(new { schema_version = 1, steam_id = Steam, match = match ?? MatchData() });
        }

        /// <summary>
        /// Login and account paths always get canned answers. Only the report paths go through
        /// matchTransport when one is given, which lets a case make reads fail, or change the
        /// client mid-read, while sign-in still succeeds. Without one, the exact first-page path
        /// gets the list and every other report path gets the default detail.
        /// </summary>
        internal static PortalClient Client(Func<string, System.Threading.CancellationToken, string> matchTransport = null)
        {
            return new PortalClient((path, body, token) =>
            {
                // The offline transport answers only known paths. Any other path cancels the call.
                if (path == "/api/session") return "{\"csrf_token\":\"offline\"}";
                if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", Steam));
                if (path == "/api/companion/account") return SelfTests.AccountJson("assistant", Steam, null, null, true, false, false, null);
                if (path.StartsWith("/api/account/matches", StringComparison.Ordinal))
                {
                    // Report reads must be plain reads that carry no request body.
                    Require(body == null, "report sends a mutation");
                    if (matchTransport != null) return matchTransport(path, token);
                    return path == "/api/account/matches?limit=20" ? ListJson() : DetailJson();
                }
                if (path == "/api/companion/auth/logout") return "{\"authenticated\":false,\"session_scope\":\"assistant\",\"signed_out\":true}";
                throw new OperationCanceledException();
            });
        }

        internal static string Run()
        {
            // Incremented by hand after each group of checks. On a full pass the total is 35.
            int checks = 0;
            var parsed = MatchReports.ParseList(ListJson(), Steam);
            // The default report must parse with its 18 kills, its three final scores and its
            // points delta of 240 intact.
            Require(parsed.Matches.Length == 1 && parsed.Matches[0].Kills == 18 && parsed.Matches[0].Scores.Length == 3 && parsed.Matches[0].PointsDelta == 240, "valid complete report");
            checks++;
            // The player's outcome is "win", so the detail must carry the matching outcome text.
            Require(MatchReports.ParseDetail(DetailJson(), Steam, Id).OutcomeText == "胜利", "detail parse");
            checks++;

            var partial = MatchData(Id, true);
            var player = (Dictionary<string, object>)partial["player"];
            // All six player metrics become explicit nulls, not missing keys.
            foreach (var key in new[] { "kills", "deaths", "headshots", "max_distance", "longest_streak", "points_delta" }) player[key] = null;
            partial["started_at"] = null;
            partial["final_scores"] = null;
            partial["winner"] = null;
            player["faction"] = null;
            player["outcome"] = "unknown";
            // The parser must keep null metrics as null rather than zero, leave scores and faction
            // null, and give the unknown outcome the unconfirmed text instead of a win. Count
            // renders the null kill count as a dash.
            var missing = MatchReports.ParseList(ListJson(partial), Steam).Matches[0];
            Require(missing.Kills == null && missing.PointsDelta == null && missing.Scores == null && missing.Faction == null &&
                PersonalMatch.Count(missing.Kills) == "—" && missing.OutcomeText == "结果待确认" && missing.Coverage == "partial", "missing data fabricated zero/win");
            checks++;
            var conflicting = MatchData();
            // The winner and outcome still say win here, so only the status can keep the result
            // from showing as settled.
            conflicting["status"] = "conflict";
            Require(MatchReports.ParseList(ListJson(conflicting), Steam).Matches[0].OutcomeText == "结算待核对", "conflicting result looked settled");
            checks++;
            var unknownResult = MatchData();
            unknownResult["status"] = "unknown";
            Require(MatchReports.ParseList(ListJson(unknownResult), Steam).Matches[0].OutcomeText == "结果待确认", "unconfirmed result looked settled");
            checks++;
            // The empty page marked unavailable must report that status, and an empty ready page
            // must parse to zero reports.
            var unavailable = MatchReports.ParseList(EmptyJson(true), Steam);
            Require(unavailable.SourceStatus == "unavailable" && MatchReports.ParseList(EmptyJson(), Steam).Matches.Length == 0, "empty/source unavailable");
            checks++;

            // The JSON names Steam. Passing any other expected id must raise IdentityException for
            // both the list and the detail.
            Throws<IdentityException>(() => MatchReports.ParseList(ListJson(), "76561199204533148"));
            Throws<IdentityException>(() => MatchReports.ParseDetail(DetailJson(), "76561199204533148", Id));
            checks += 2;
            // The detail holds Id, so asking for a different well-formed id must fail as a format
            // error instead of returning the wrong report.
            Throws<FormatException>(() => MatchReports.ParseDetail(DetailJson(), Steam, new string('b', 32)));
            checks++;
            // A path escape, an id one digit short, uppercase hex and an id with a query appended
            // must all be refused. Only ids in the same form as Id are accepted.
            foreach (var id in new[] { "../x", new string('a', 31), new string('A', 32), new string('a', 32) + "?q=x" })
            {
                var bad = MatchData(id);
                Throws<FormatException>(() => MatchReports.ParseList(ListJson(bad), Steam));
                checks++;
            }
            // Two copies of the default report share one id, and a list with a repeated id must be
            // refused.
            Throws<FormatException>(() => MatchReports.ParseList(ListJson(MatchData(), MatchData()), Steam));
            checks++;
            // The format "x32" pads each index to 32 lowercase hex digits, giving 21 distinct
            // valid ids. For example, 1 becomes thirty-one zeros followed by 1. The 21st report
            // exceeds the 20-item limit.
            Throws<FormatException>(() => MatchReports.ParseList(ListJson(Enumerable.Range(0, 21).Select(i => MatchData(i.ToString("x32"))).ToArray()), Steam));
            checks++;
            // Each value must be rejected as a kill count: below range, fractional, a string, a
            // boolean and NaN.
            foreach (var value in new object[] { -1, 1.5, "18", true, double.NaN })
            {
                var bad = MatchData();
                ((Dictionary<string, object>)bad["player"])["kills"] = value;
                Throws<FormatException>(() => MatchReports.ParseList(ListJson(bad), Steam));
                checks++;
            }
            // Removing final_scores fails as well, because only an explicit null is accepted for
            // it.
            foreach (var key in new[] { "id", "map", "player", "final_scores", "ended_at" })
            {
                var bad = MatchData();
                bad.Remove(key);
                Throws<FormatException>(() => MatchReports.ParseList(ListJson(bad), Steam));
                checks++;
            }
            var duplicate = MatchData();
            // Two rows for one faction must be refused even though there are still three rows.
            duplicate["final_scores"] = new object[] { new { faction = "Valkyra", score = 1 }, new { faction = "Valkyra", score = 1 }, new { faction = "Manticore", score = 1 } };
            Throws<FormatException>(() => MatchReports.ParseList(ListJson(duplicate), Steam));
            checks++;
            // complete stays true while coverage says partial, and that mismatch must be refused.
            var wrongCoverage = MatchData();
            ((Dictionary<string, object>)wrongCoverage["player"])["coverage"] = "partial";
            Throws<FormatException>(() => MatchReports.ParseList(ListJson(wrongCoverage), Steam));
            checks++;
            var badTime = MatchData();
            // This start lies after the report's ended_at, so the interval is reversed and must be
            // refused.
            badTime["started_at"] = "2026-10-18T15:10:00Z";
            Throws<FormatException>(() => MatchReports.ParseList(ListJson(badTime), Steam));
            // A start time without a zone designator must be rejected.
            badTime["started_at"] = "2026-10-17T15:10:00";
            Throws<FormatException>(() => MatchReports.ParseList(ListJson(badTime), Steam));
            checks += 2;

            // Before Login the client holds no session, so Matches must raise ApiException.
            var client = Client();
            // Reading reports before login must fail.
            Throws<ApiException>(() => client.Matches(System.Threading.CancellationToken.None));
            client.Login("fixture", "offline", System.Threading.CancellationToken.None);
            // After Login, the list read must return the single default report, and Match(Id) must
            // return the detail with that id.
            Require(client.Matches(System.Threading.CancellationToken.None).Matches.Length == 1 && client.Match(Id, System.Threading.CancellationToken.None).Id == Id, "authenticated report reads");
            // An id that is not in the accepted form must be refused with ArgumentException by the
            // client itself.
            Throws<ArgumentException>(() => client.Match("../x", System.Threading.CancellationToken.None));
            checks += 3;
            using (var source = new System.Threading.CancellationTokenSource())
            {
                // The token is cancelled before the call, so Matches must throw
                // OperationCanceledException.
                source.Cancel();
                Throws<OperationCanceledException>(() => client.Matches(source.Token));
            }
            checks++;
            // A 401 on a report read must leave the client signed out.
            var denied = Client((path, token) => { throw new ApiException(401, "expired", null); });
            denied.Login("fixture", "offline", System.Threading.CancellationToken.None);
            Throws<ApiException>(() => denied.Matches(System.Threading.CancellationToken.None));
            Require(!denied.Authenticated, "revoked read retained identity");
            checks++;
            // Declared before it is assigned so the transport lambda can capture the variable and
            // call Clear on the finished client.
            PortalClient changed = null;
            // The session is cleared while the read is in progress. The report that arrives
            // afterwards must be dropped as a cancellation and must not be accepted.
            changed = Client((path, token) => { changed.Clear(); return ListJson(); });
            changed.Login("fixture", "offline", System.Threading.CancellationToken.None);
            Throws<OperationCanceledException>(() => changed.Matches(System.Threading.CancellationToken.None));
            Require(!changed.Authenticated, "stale session accepted report");
            checks++;
            // On a full pass the count is 35. The line ends in CRLF.
            return "PASS: " + checks + " match report identity, null metrics, partial coverage, malformed data, read-only paths and stale-session checks\r\n";
        }
    }
}
