using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GarnoRa
{
    /// <summary>
    /// The opponent card's wording and the on-screen info cards' lifetime.
    /// </summary>
    internal static class OverlayTests
    {
        private const string Killer = "76561198211955855", Victim = "76561198142161540", Other = "76561199204533147";
        private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
        private static KillEvent Kill(string id, string steam, double? distance, bool headshot)
        { return new KillEvent { Id = id, Victim = "对手" + id, VictimSteamId = steam, Weapon = "M4", Distance = distance, Headshot = headshot, Streak = 1 }; }
        private static KillEvent Death(string id, string steam)
        { return new KillEvent { Id = id, IsDeath = true, Killer = "击杀者" + id, KillerSteamId = steam, Weapon = "AK74", Distance = 62.5, Headshot = true }; }
        /// <summary>
        /// Runs the message loop until the condition holds or a second passes, so the overlay's
        /// own timer gets to tick.
        /// </summary>
        private static bool Pump(Func<bool> condition)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            while (!condition() && elapsed.ElapsedMilliseconds < 1000) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            return condition();
        }

        /// <summary>
        /// Throws on the first failed check. Otherwise it returns the PASS lines, each ending in
        /// CRLF.
        /// </summary>
        internal static string Run()
        {
            var lines = new List<string>();

            var kill = Kill("k", Victim, 82.46, false);
            var death = Death("d", Killer);
            var demo = FeedbackBatch.Sample(3).Opponents[0];
            Check(OpponentCard.Heading(kill, false) == "击杀 · 对手" && OpponentCard.Identity(kill) == Victim && OpponentCard.Distance(kill) == "82.5 米", "kill card mislabeled");
            // A death names the killer, whose ID is the one shown and copied, not the player's own.
            Check(OpponentCard.Heading(death, false) == "被击杀 · 击杀者" && OpponentCard.Identity(death) == Killer && OpponentCard.Distance(death) == "62.5 米", "death card mislabeled");
            Check(OpponentCard.Heading(demo, true) == "被击杀 · 击杀者（演示）" && OpponentCard.Heading(kill, true).EndsWith("（演示）") &&
                OpponentCard.Identity(demo) == demo.KillerSteamId && OpponentCard.Distance(demo) == "36 米", "demo card not marked as a demo");
            // A kill may arrive without the victim's ID or distance; neither is made up.
            var bare = Kill("bare", null, null, false);
            Check(OpponentCard.Identity(bare) == null && OpponentCard.Distance(bare) == "距离未知", "missing identity or distance fabricated");
            lines.Add("PASS opponent card heading, identity and distance for a kill, a death and a demo");

            Check(OpponentCard.StatsText(kill, null, false) == "正在查询公开战绩…", "pending lookup mislabeled");
            Check(OpponentCard.StatsText(kill, new OpponentStats(Victim, true, 3.5, null, "ready"), false) == "公开 K/D 3.50", "ready statistics mislabeled");
            Check(OpponentCard.StatsText(kill, new OpponentStats(Victim, true, null, null, "ready"), false) == "公开 K/D 暂无（无死亡记录）", "zero-death KD fabricated");
            Check(OpponentCard.StatsText(kill, new OpponentStats(Victim, false, null, null, "not_found"), false) == "站内暂无该玩家的公开战绩", "missing profile mislabeled");
            Check(OpponentCard.StatsText(kill, new OpponentStats(Victim, false, null, null, "unavailable"), false) == "公开战绩暂时无法获取", "failed lookup mislabeled");
            // A demo card never shows statistics, and a kill without the victim's ID promises none.
            Check(OpponentCard.StatsText(demo, new OpponentStats(demo.KillerSteamId, true, 9, null, "ready"), true) == "演示卡片，不查询公开战绩", "demo card showed statistics");
            Check(OpponentCard.StatsText(bare, null, false) == "未提供玩家 ID，无法查询公开战绩", "lookup promised without an ID");
            lines.Add("PASS opponent statistics text for pending, ready, zero-death, not-found, unavailable, demo and ID-less cards");

            DateTime clock = DateTime.UtcNow;
            Screen screen = Screen.PrimaryScreen;
            using (var overlay = new OpponentOverlay(() => clock))
            {
                var known = new OpponentStats(Killer, true, 2, null, "ready");
                overlay.ProfileLookup = id => id == Killer ? known : null;
                kill.ExpiresUtc = clock.AddSeconds(2); death.ExpiresUtc = clock.AddSeconds(4);
                var stale = Kill("stale", Other, 10, false); stale.ExpiresUtc = clock;
                overlay.Present(new List<KillEvent> { kill, death, stale }, false, true, screen);
                Form[] open = overlay.OpenForms;
                Check(open.Length == 2 && open.All(card => card.Visible && card.TopMost && !card.ShowInTaskbar && card.FormBorderStyle == FormBorderStyle.None), "fresh cards missing, expired card shown or cards not top-most");
                // Top right of the working area, newest (the death) on top, no overlap.
                Rectangle area = screen.WorkingArea;
                Form top = open.OrderBy(card => card.Top).First(), below = open.OrderBy(card => card.Top).Last();
                Check(open.All(card => area.Contains(card.Bounds) && card.Right > area.Left + area.Width / 2) && below.Top >= top.Bottom, "cards not stacked at the top right");
                OpponentCard deathCard = (OpponentCard)top.Controls[0];
                Check(deathCard.Opponent == death && deathCard.Stats == known && !deathCard.Demo, "card lost its opponent or statistics");
                // A newer event for the same opponent refreshes that card instead of adding one.
                var again = Death("d2", Killer); again.ExpiresUtc = clock.AddSeconds(6);
                overlay.Present(new List<KillEvent> { again }, false, false, screen);
                open = overlay.OpenForms;
                Check(open.Length == 2 && open.Any(card => ((OpponentCard)card.Controls[0]).Opponent == again) &&
                    open.All(card => Math.Abs(card.Left + card.Width / 2 - (area.Left + area.Width / 2)) <= 1), "same opponent duplicated or cards not centred");
                // Invalidate takes the statistics the lookup knows now.
                known = new OpponentStats(Killer, false, null, null, "not_found");
                overlay.Invalidate();
                Check(overlay.OpenForms.Any(card => ((OpponentCard)card.Controls[0]).Stats == known), "cards kept old statistics");
                // Past the kill's expiry its card closes on the overlay's own timer; the death's stays.
                clock = clock.AddSeconds(3);
                Check(Pump(() => overlay.OpenForms.Length == 1) && ((OpponentCard)overlay.OpenForms[0].Controls[0]).Opponent == again, "expired card stayed or live card closed early");
                clock = clock.AddSeconds(4);
                Check(Pump(() => overlay.OpenForms.Length == 0), "last card outlived its event");
                // Demo cards are shown whatever the event's expiry, marked, without statistics,
                // and close after a few seconds.
                overlay.Present(new List<KillEvent> { demo }, true, true, screen);
                open = overlay.OpenForms;
                Check(open.Length == 1 && ((OpponentCard)open[0].Controls[0]).Demo && ((OpponentCard)open[0].Controls[0]).Stats == null, "demo card missing or unmarked");
                clock = clock.AddSeconds(10);
                Check(Pump(() => overlay.OpenForms.Length == 0), "demo card stayed");
                // A burst stacks only as many cards as fit, newest first; Clear closes them all.
                var burst = Enumerable.Range(1, 8).Select(i => { var item = Kill("b" + i, "7656119800000000" + i, 5, i % 2 == 0); item.ExpiresUtc = clock.AddSeconds(5); return item; }).ToList();
                overlay.Present(burst, false, true, screen);
                Form[] burstCards = overlay.OpenForms;
                int fits = burstCards.Length == 0 ? 0 : Math.Min(burst.Count, (area.Height - 16 + 10) / (burstCards[0].Height + 10));
                Check(burstCards.Length == fits && fits > 0 && burstCards.All(card => card.Visible && area.Contains(card.Bounds)) &&
                    burstCards.Any(card => ((OpponentCard)card.Controls[0]).Opponent == burst.Last()), "cards ran off the screen or newest card dropped");
                overlay.Clear();
                Check(overlay.OpenForms.Length == 0 && burstCards.All(card => card.IsDisposed), "Clear left cards on screen");
            }
            lines.Add("PASS info cards open per fresh opponent, stack top right or centre, take fresh statistics, close at expiry and on Clear");
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
