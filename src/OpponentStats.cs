using System;
using System.Collections.Generic;

namespace GarnoRa
{
    /// <summary>
    /// An opponent's public statistics as the site reports them. Kd is worked out here from the
    /// public kill and death counts; the reply's own kd, level or rank fields are never read, so
    /// Level stays null unless a caller supplies one.
    /// </summary>
    internal sealed class OpponentStats
    {
        /// <summary>
        /// 2^53. From here on a double no longer holds every whole number, so a count at or above
        /// it cannot be trusted to be the number the site sent.
        /// </summary>
        private const double CountLimit = 9007199254740992d;
        public readonly string SteamId;
        public readonly bool Found;
        public readonly double? Kd;
        public readonly int? Level;
        /// <summary>
        /// "ready" (found), "not_found" (the site has no public record) or "unavailable" (the
        /// lookup failed or was refused).
        /// </summary>
        public readonly string Status;

        public OpponentStats(string steamId, bool found, double? kd, int? level, string status)
        {
            SteamId = steamId;
            Found = found;
            Kd = kd;
            Level = level;
            Status = status;
        }

        /// <summary>
        /// Reads {steam_id, found, enemy_kills, deaths, ...}. A reply for another player, or a count
        /// that is not a whole non-negative number below 2^53, throws FormatException. Kd is null
        /// when there are no deaths or no record, rather than a made-up ratio.
        /// </summary>
        public static OpponentStats Parse(string json, string expectedSteamId)
        {
            Dictionary<string, object> value = Json.Parse(json);
            string steamId = Json.Text(value, "steam_id", 17, true);
            if (!Json.IsSteamId(steamId) || steamId != expectedSteamId) { throw new FormatException("玩家战绩与请求的玩家不一致。"); }
            bool found = Json.Bool(value, "found");
            double kills = Count(value, "enemy_kills"), deaths = Count(value, "deaths");
            double? kd = found && deaths > 0 ? kills / deaths : (double?)null;
            return new OpponentStats(steamId, found, kd, null, found ? "ready" : "not_found");
        }

        private static double Count(Dictionary<string, object> value, string key)
        {
            double count = Json.Number(value, key);
            if (count < 0 || count >= CountLimit || Math.Floor(count) != count) { throw new FormatException("玩家战绩数字不正确：" + key); }
            return count;
        }
    }
}
