/*
 * Validates match report JSON and turns it into PersonalMatch and MatchReportList objects.
 * Envelope checks the schema version and that the response belongs to the expected Steam id;
 * ParseList and ParseDetail then run each match object through Read. The small helpers tell a
 * missing key apart from an explicit null and throw FormatException on any type, range or
 * enumeration mismatch, so a partly valid report is rejected as a whole.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarnoRa
{
    internal static class MatchReports
    {
        /// <summary>
        /// The only faction names accepted for scores, the winner and the player's faction;
        /// matching is case-sensitive.
        /// </summary>
        internal static readonly string[] Factions = new[] { "Valkyra", "Lonestar", "Manticore" };

        /// <summary>
        /// Exactly 32 lowercase hexadecimal characters; uppercase letters or any other length fail.
        /// </summary>
        internal static bool ValidId(string value)
        {
            return value != null && value.Length == 32 &&
                value.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f');
        }

        /// <summary>
        /// Any value that is not a JSON object, including null, throws.
        /// </summary>
        static Dictionary<string, object> Object(Dictionary<string, object> source, string key)
        {
            var value = Json.Get(source, key) as Dictionary<string, object>;
            if (value == null) throw new FormatException("战报字段不完整。");
            return value;
        }

        /// <summary>
        /// With nullable set, an explicitly present null returns null; otherwise the value must be
        /// an array no longer than maximum.
        /// </summary>
        static object[] Array(Dictionary<string, object> source, string key, int maximum, bool nullable = false)
        {
            var value = Json.Get(source, key);
            if (nullable && source.ContainsKey(key) && value == null) return null;
            var items = value as object[];
            if (items == null || items.Length > maximum) throw new FormatException("战报列表格式不正确。");
            return items;
        }

        /// <summary>
        /// Text up to 40 characters that must equal one of the allowed values exactly, using
        /// ordinal, case-sensitive string equality.
        /// </summary>
        static string Enum(Dictionary<string, object> source, string key, string[] allowed)
        {
            var value = Json.Text(source, key, 40, true);
            if (!allowed.Contains(value)) throw new FormatException("战报状态不正确。");
            return value;
        }

        /// <summary>
        /// The key must exist, but it may hold null, meaning no faction.
        /// </summary>
        static string Faction(Dictionary<string, object> source, string key)
        {
            if (!source.ContainsKey(key)) throw new FormatException("战报阵营缺失。");
            return Json.Get(source, key) == null ? null : Enum(source, key, Factions);
        }

        /// <summary>
        /// A missing key throws, while an explicit null yields null. With integer set, 3.5 fails
        /// the Floor check and -2.0 passes.
        /// </summary>
        static double? Number(Dictionary<string, object> source, string key, double minimum, double maximum, bool integer = false)
        {
            if (!source.ContainsKey(key)) throw new FormatException("战报数值缺失。");
            if (Json.Get(source, key) == null) return null;
            var value = Json.Number(source, key);
            if (value < minimum || value > maximum || (integer && value != Math.Floor(value)))
                throw new FormatException("战报数值不正确。");
            return value;
        }

        static int? Count(Dictionary<string, object> source, string key, int minimum = 0, int maximum = 1000000000)
        {
            var value = Number(source, key, minimum, maximum, true);
            // The cast cannot overflow because Number already bounded the value to the int range
            // given by the caller.
            return value == null ? (int?)null : (int)value.Value;
        }

        static DateTimeOffset? Timestamp(Dictionary<string, object> source, string key)
        {
            return AssistantAccount.Timestamp(source, key);
        }

        static Dictionary<string, object> Envelope(string text, string expectedSteam)
        {
            var response = Json.Parse(text);
            if (Json.Number(response, "schema_version") != 1) throw new FormatException("战报版本暂不支持。");
            var steam = Json.Text(response, "steam_id", 17, true);
            // The expected id is checked first, so an invalid expected id fails even when it
            // equals the response's id.
            if (!Json.IsSteamId(expectedSteam) || steam != expectedSteam) throw new IdentityException();
            return response;
        }

        internal static PersonalMatch Read(Dictionary<string, object> source)
        {
            var id = Json.Text(source, "id", 32, true);
            if (!ValidId(id)) throw new FormatException("战报编号不正确。");
            var player = Object(source, "player");
            var coverage = Enum(player, "coverage", new[] { "complete", "partial", "unavailable" });
            var complete = Json.Bool(player, "complete");
            // The flag must agree with coverage, so coverage "partial" with complete true throws.
            if (complete != (coverage == "complete")) throw new FormatException("战报完整性状态不一致。");
            var scoreValues = Array(source, "final_scores", 3, true);
            var scores = new List<MatchScore>();
            if (scoreValues != null)
            {
                // Scores are either absent (null) or exactly three entries. The duplicate-faction
                // check therefore means each faction appears once.
                if (scoreValues.Length != 3) throw new FormatException("三方比分不完整。");
                foreach (var item in scoreValues)
                {
                    var value = item as Dictionary<string, object>;
                    if (value == null) throw new FormatException("比分格式不正确。");
                    var faction = Enum(value, "faction", Factions);
                    var score = Number(value, "score", 0, 1000000000);
                    // A score entry whose score is null is rejected, although Number allows null.
                    if (score == null || scores.Any(s => s.Faction == faction)) throw new FormatException("比分阵营或数值不正确。");
                    scores.Add(new MatchScore { Faction = faction, Score = score.Value });
                }
            }

            var weapons = new List<MatchWeapon>();
            // Unlike final_scores, the weapons array is required and allows at most 128 entries.
            foreach (var item in Array(player, "weapons", 128))
            {
                var value = item as Dictionary<string, object>;
                if (value == null) throw new FormatException("武器战报格式不正确。");
                weapons.Add(new MatchWeapon
                {
                    Name = Json.DisplayText(Json.Text(value, "name", 128, true), 128),
                    Kills = Count(value, "kills"),
                    Headshots = Count(value, "headshots"),
                    MaxDistance = Number(value, "max_distance", 0, 1000000)
                });
            }

            var match = new PersonalMatch
            {
                Id = id,
                Map = Json.DisplayText(Json.Text(source, "map", 128, true), 128),
                Status = Enum(source, "status", new[] { "completed", "draw", "unknown", "conflict" }),
                Winner = Faction(source, "winner"),
                StartedAt = Timestamp(source, "started_at"),
                EndedAt = Timestamp(source, "ended_at"),
                Scores = scoreValues == null ? null : scores.ToArray(),
                Weapons = weapons.ToArray(),
                Faction = Faction(player, "faction"),
                Outcome = Enum(player, "outcome", new[] { "win", "loss", "draw", "unknown" }),
                Coverage = coverage,
                Complete = complete,
                Kills = Count(player, "kills"),
                Deaths = Count(player, "deaths"),
                Headshots = Count(player, "headshots"),
                LongestStreak = Count(player, "longest_streak"),
                PointsDelta = Count(player, "points_delta", -1000000000),
                MaxDistance = Number(player, "max_distance", 0, 1000000)
            };
            // An end time is required. A missing start passes, because the lifted comparison with
            // null is false.
            if (match.EndedAt == null || match.StartedAt != null && match.StartedAt > match.EndedAt)
                throw new FormatException("战报时间不正确。");
            return match;
        }

        internal static MatchReportList ParseList(string text, string steam)
        {
            var source = Envelope(text, steam);
            var matches = new List<PersonalMatch>();
            // A page holds at most 20 matches, and ids must be unique within it.
            foreach (var item in Array(source, "matches", 20))
            {
                var value = item as Dictionary<string, object>;
                if (value == null) throw new FormatException("战报条目格式不正确。");
                var match = Read(value);
                if (matches.Any(existing => existing.Id == match.Id)) throw new FormatException("战报编号重复。");
                matches.Add(match);
            }
            var coverage = Object(source, "coverage");
            var total = Count(source, "total");
            // The total counts all matches, not just this page, so 20 matches with total 15
            // throws, while 5 matches with total 40 is accepted.
            if (total == null || total.Value < matches.Count) throw new FormatException("战报总数不正确。");
            return new MatchReportList
            {
                Matches = matches.ToArray(),
                Total = total.Value,
                HasMore = Json.Bool(source, "has_more"),
                SourceStatus = Json.Text(coverage, "source_status", 40, true),
                LastSyncedAt = Timestamp(coverage, "last_synced_at")
            };
        }

        internal static PersonalMatch ParseDetail(string text, string steam, string expectedId)
        {
            var match = Read(Object(Envelope(text, steam), "match"));
            // Read has already validated the id's shape, so this only confirms the response is for
            // the requested match.
            if (match.Id != expectedId) throw new FormatException("战报编号与请求不一致。");
            return match;
        }
    }
}
