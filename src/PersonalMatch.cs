/*
 * Describes one personal match record with its per-faction scores and weapon stats, and formats
 * them for display, using dashes or placeholder text for missing values.
 */
using System;
using System.Globalization;

namespace GarnoRa {
    internal sealed class MatchScore { public string Faction; public double Score; }
    internal sealed class MatchWeapon { public string Name; public int? Kills; public int? Headshots; public double? MaxDistance; }
    internal sealed class PersonalMatch {
        public string Id; public string Map; public string Status;
        public string Winner; public string Faction; public string Outcome; public string Coverage;
        public DateTimeOffset? StartedAt; public DateTimeOffset? EndedAt;
        public MatchScore[] Scores; public MatchWeapon[] Weapons; public int? Kills; public int? Deaths; public int? Headshots; public int? LongestStreak;
        public int? PointsDelta; public double? MaxDistance; public bool Complete;
        internal string OutcomeText {
            // Status is checked before Outcome, so a conflicting or unknown match never shows a
            // win or loss. Any unrecognized outcome falls back to the pending text.
            get {
                if (Status == "conflict") return "结算待核对";
                if (Status == "unknown") return "结果待确认";
                if (Outcome == "win") return "胜利";
                if (Outcome == "loss") return "失利";
                if (Outcome == "draw") return "平局";
                return "结果待确认";
            }
        }
        internal static string Count(int? value) { return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "—"; }
        /// <summary>
        /// Keeps one optional decimal: 12.34 gives 12.3 and 12.0 gives 12.
        /// </summary>
        internal static string Distance(double? value) { return value.HasValue ? value.Value.ToString("0.#", CultureInfo.InvariantCulture) + " 米" : "—"; }
        /// <summary>
        /// Converts to a fixed UTC+8 offset, so 16:30 UTC displays as 00:30 on the next day.
        /// </summary>
        internal static string Time(DateTimeOffset? value) { return value.HasValue ? value.Value.ToOffset(TimeSpan.FromHours(8)).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) : "未记录"; }
        internal string ListLabel { get { return Time(EndedAt) + "  ·  " + Map + "  ·  " + OutcomeText + "  ·  " + Count(Kills) + " 杀 / " + Count(Deaths) + " 死"; } }
        /// <summary>
        /// Any coverage other than complete or partial, including null, shows the unavailable
        /// message.
        /// </summary>
        internal string CoverageText { get { return Coverage == "complete" ? "已保存本局记录" : (Coverage == "partial" ? "部分记录：以下数值仅统计已收到的事件。" : "本局个人记录暂不可用。"); } }
        public override string ToString() { return ListLabel; }
    }
}
