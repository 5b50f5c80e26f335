/*
 * Self-test routine that drives the diagnostics, the event gate and the portal client through
 * fixed scenarios, returning one PASS line per group and throwing on the first failed check. A
 * controllable clock makes timestamps exact. Strings holding token-like text, a URL, a Steam ID
 * and a player name are fed in as errors to prove none of them reaches the export. Later groups
 * reset the diagnostics and reuse the stale epoch to show that old-session callbacks are ignored.
 * They then exercise failure classification, and the account probe against a fake transport.
 */
using System;
using System.Collections.Generic;
using System.Linq; using System.IO;
using System.Net;
using System.Threading;

namespace GarnoRa {
	internal static class DiagnosticTests {
		private static readonly string Steam = "76561198000000001";
		/// <summary>
		/// Throws with the message on failure, ending Run at the first broken check.
		/// </summary>
		private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
		private static EventPacket Packet(string cursor, double now, params KillEvent[] events) {
			var packet = new EventPacket { SteamId = Steam, Cursor = cursor, ServerTime = now };
			packet.Events.AddRange(events);
			return packet;
		}
		private static KillEvent Event(string id, double time) { return new KillEvent { Id = id, Victim = "secret-player-name", VictimSteamId = "76561198000000000", Weapon = "M4", Received = time, Streak = 1 }; }
		internal static string Run() {
			var lines = new List<string>();
			// The clock lambda captures this variable, so reassigning now moves the time
			// diagnostics sees.
			var now = new DateTime(2026, 10, 10, 1, 2, 3, DateTimeKind.Utc);
			var diagnostics = new ConnectionDiagnostics(() => now);
			var epoch = diagnostics.Revision; diagnostics.Start();
			// The first packet is a reset with no new events, so it must set the frame time but
			// leave combat time null.
			diagnostics.ObservePacket(epoch, true, true, 0, 0, null);
			Check(diagnostics.Snapshot(true).LastFrameUtc == now && diagnostics.Snapshot(true).LastCombatUtc == null, "Baseline or idle frame counted as combat");
			now = now.AddSeconds(4);
			// Four seconds later, two new events and one expired event arrive with a 6200 ms wait;
			// the separate 42 ms probe must not be mixed into it.
			diagnostics.ObservePacket(epoch, true, false, 2, 1, 6200);
			diagnostics.Probe(epoch, 42);
			var data = diagnostics.Snapshot(false);
			Check(data.LastCombatUtc == now && data.CombatEvents == 2 && data.ExpiredEvents == 1 && data.RequestMilliseconds == 42 && data.EventWaitMilliseconds == 6200 && !data.OverlayEnabled, "Metrics or clocks mixed");
			// Moving the clock back eight hours and passing no wait checks that a combat packet
			// with unknown timing clears the 6200 ms wait, while the probe's 42 ms stays.
			now = now.AddHours(-8); diagnostics.ObservePacket(epoch, false, false, 1, 0, null);
			Check(diagnostics.Snapshot(true).EventWaitMilliseconds == null && diagnostics.Snapshot(true).RequestMilliseconds == 42, "Unknown or skewed event timing fabricated a delay");
			lines.Add("PASS diagnostic frames/combat, independent request timing, unknown timing and expired counts");

			var gate = new EventGate(Steam);
			// The first packet to the gate must count nothing as new; the next event, received
			// 0.025 s before server time 1001, must give a 25 ms wait.
			gate.Accept(Packet("baseline", 1000, Event("baseline-event", 1000))); Check(gate.NewEventCount == 0, "Baseline combat counted");
			gate.Accept(Packet("next", 1001, Event("fresh", 1000.975))); Check(gate.NewEventCount == 1 && Math.Abs(gate.LastEventWaitMilliseconds.Value - 25) < .001, "Event wait incorrect");
			// Repeating the same event id must count nothing and clear the wait.
			gate.Accept(Packet("duplicate", 1001.1, Event("fresh", 1000.975))); Check(gate.NewEventCount == 0 && gate.LastEventWaitMilliseconds == null, "Duplicate counted");
			// An event at 1001 under server time 1008 must make Accept return null while still
			// counting one new and one expired event.
			Check(gate.Accept(Packet("expired", 1008, Event("old", 1001))) == null && gate.NewEventCount == 1 && gate.ExpiredEventCount == 1, "Expired receipt lost from diagnostics");
			// An event stamped after server time would give a negative wait, which must be null
			// rather than clamped to zero.
			gate.Accept(Packet("future", 1009, Event("future", 1009.5))); Check(gate.NewEventCount == 1 && gate.LastEventWaitMilliseconds == null, "Negative wait displayed as zero");
			lines.Add("PASS diagnostic event gate excludes baseline/duplicates, observes expired receipt and rejects negative wait");

			// Rotations are counted separately and must not raise Failures.
			diagnostics.Rotate(epoch); Check(diagnostics.Snapshot(true).Failures == 0 && diagnostics.Snapshot(true).Rotations == 1, "Normal stream rotation treated as disconnect");
			var secret = "token_secret https://evil.example/?cookie=password_secret SteamID " + Steam + " secret-player-name";
			// Status 0 with a code outside the allowlist must classify as network_failure; 25
			// calls test the 20-entry cap against the full count.
			for (var i = 0; i < 25; i++) diagnostics.Disconnect(epoch, new ApiException(0, secret, "secret_error_code"));
			// Cancellation must add neither a failure nor a history entry.
			diagnostics.Disconnect(epoch, new OperationCanceledException(secret));
			data = diagnostics.Snapshot(true); Check(data.Failures == 25 && data.Disconnects.Length == 20 && data.Disconnects.All(item => item.Code == "network_failure"), "Disconnect bounds/code allowlist failed");
			var export = diagnostics.Export(true);
			// None of the secret fragments may appear in the exported JSON.
			foreach (var sensitive in new[] { "token_secret", "evil.example", "cookie", "password_secret", Steam, "secret-player-name", "secret_error_code" }) Check(!export.Contains(sensitive), "Sensitive data exported");
			var parsed = Json.Parse(export);
			Check(parsed.ContainsKey("game_to_screen_latency_ms") && parsed["game_to_screen_latency_ms"] == null, "Unsupported end-to-end latency invented");
			// Editing the returned copy must leave the stored history unchanged.
			data.Disconnects[0].Code = "injected"; Check(diagnostics.Snapshot(true).Disconnects[0].Code == "network_failure", "Snapshot mutates stored history");
			lines.Add("PASS bounded disconnect history, normal rotations, cancellation and allowlisted diagnostic export");

			diagnostics.Reset();
			// epoch still holds the revision from before Reset, so every one of these calls must
			// be ignored.
			diagnostics.ObservePacket(epoch, true, false, 5, 1, 5); diagnostics.Probe(epoch, 5); diagnostics.ProbeFailed(epoch, new Exception(secret)); diagnostics.Disconnect(epoch, new Exception(secret)); diagnostics.Rotate(epoch);
			data = diagnostics.Snapshot(true);
			Check(data.Frames == 0 && data.Failures == 0 && data.Rotations == 0 && data.Disconnects.Length == 0 && data.RequestMilliseconds == null && data.LastCombatUtc == null, "Old session diagnostics returned after reset");
			// Rereading Revision gives the new session's epoch, so the NaN is actually evaluated,
			// and it must be rejected.
			epoch = diagnostics.Revision; diagnostics.Probe(epoch, double.NaN); Check(diagnostics.Snapshot(true).RequestMilliseconds == null, "NaN metric accepted");
			// A failed probe after a good one must clear the 10 ms timing and record
			// network_timeout.
			diagnostics.Probe(epoch, 10); diagnostics.ProbeFailed(epoch, new TimeoutException(secret));
			Check(diagnostics.Snapshot(true).ProbeFailure == "network_timeout" && diagnostics.Snapshot(true).RequestMilliseconds == null, "Failed probe displays old healthy timing");
			lines.Add("PASS diagnostic session reset rejects stale callbacks and failed/invalid measurements");
			// Transport failures must carry their WebException status through as dns_failure or
			// tls_failure.
			Check(ConnectionDiagnostics.FailureCode(ApiException.Transport(new WebException(secret, WebExceptionStatus.NameResolutionFailure), secret)) == "dns_failure", "DNS category missing");
			Check(ConnectionDiagnostics.FailureCode(ApiException.Transport(new WebException(secret, WebExceptionStatus.TrustFailure), secret)) == "tls_failure", "TLS category missing");
			Check(ConnectionDiagnostics.FailureCode(new ApiException(429, secret, null)) == "rate_limit" && ConnectionDiagnostics.FailureCode(new IdentityException()) == "identity_changed", "Safe classification failed");
			lines.Add("PASS transport failures use fixed DNS/TLS/rate/identity categories");

			var wrong = false; var reads = 0;
			// Fake transport that answers the session, login and account paths; account reads must
			// send no body and are counted.
			var client = new PortalClient((path, body, token) => {
				if (path == "/api/session") return "{\"csrf_token\":\"fixture\"}";
				if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", Steam));
				if (path == "/api/companion/account") { Check(body == null, "Diagnostic probe mutates account"); reads++; return SelfTests.AccountJson("assistant", wrong ? "76561198000000000" : Steam, null, null, true, false, false, null); }
				throw new Exception("Unexpected diagnostic endpoint");
			});
			// Probing before login must throw ApiException without reading the account.
			var rejected = false; try { client.MeasureConnection(CancellationToken.None); } catch (ApiException) { rejected = true; }
			Check(rejected && reads == 0, "Probe sent before login");
			client.Login("offline-fixture", "offline-password", CancellationToken.None);
			// Login and one probe together must make exactly two account reads.
			Check(client.MeasureConnection(CancellationToken.None) >= 0 && client.Authenticated && reads == 2, "Authenticated read-only probe failed");
			// Switching the account's Steam ID must make the probe throw IdentityException and
			// drop authentication.
			wrong = true; rejected = false; try { client.MeasureConnection(CancellationToken.None); } catch (IdentityException) { rejected = true; }
			Check(rejected && !client.Authenticated, "Probe accepted another bound identity");
			lines.Add("PASS request probe uses validated read-only account endpoint and rejects changed identity");
			return string.Join("\r\n", lines) + "\r\n";
		}
	}
}
