/*
 * Records connection health for one listening session under a single lock, and turns it into
 * snapshots and a JSON export that hold only fixed codes, timestamps and numbers. Each session has
 * a revision: callers read Revision when work starts and pass it back as the epoch, so callbacks
 * from a session that Reset has since replaced are dropped. Packet, rotation, disconnect and probe
 * callbacks update one mutable snapshot plus a queue of the newest disconnects. Snapshot copies
 * that state out for display, and Export serializes the copy. FailureCode reduces exceptions to
 * allowlisted codes, and StateText and FailureText turn codes into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;

namespace GarnoRa {
	internal sealed class ConnectionDiagnostics {
		private readonly object sync = new object();
		private readonly Queue<DiagnosticDisconnect> history = new Queue<DiagnosticDisconnect>();
		/// <summary>
		/// Clock source that tests can inject to pin timestamps; it defaults to the system UTC
		/// clock.
		/// </summary>
		private readonly Func<DateTime> utc;
		private DiagnosticSnapshot data;
		/// <summary>
		/// Session counter bumped by every Reset, including the one in the constructor, so the
		/// first session's epoch is 1.
		/// </summary>
		private int revision;
		internal ConnectionDiagnostics(Func<DateTime> utc = null) {
			this.utc = utc ?? (() => DateTime.UtcNow);
			Reset();
		}
		internal int Revision { get { lock (sync) return revision; } }
		internal void Reset() {
			lock (sync) {
				// Bumping first makes any epoch captured earlier stale, so late callbacks from the
				// old session cannot refill the cleared data.
				revision++;
				history.Clear();
				data = new DiagnosticSnapshot { State = "stopped" };
			}
		}
		internal void Start() { lock (sync) data.State = "connecting"; }
		internal void Stop() { lock (sync) data.State = "stopped"; }
		/// <summary>
		/// State and frame counters change for every packet, but combat time, counts and event wait
		/// change only when newEvents is positive, so an idle or baseline frame never looks like
		/// combat.
		/// </summary>
		internal void ObservePacket(int epoch, bool streaming, bool reset, int newEvents, int expiredEvents, double? eventWaitMilliseconds) {
			lock (sync) {
				if (epoch != revision) return;
				data.State = streaming ? "streaming" : "polling";
				data.LastFrameUtc = utc();
				data.Frames++;
				if (reset) data.Resets++;
				if (newEvents > 0) {
					data.CombatEvents += newEvents;
					data.ExpiredEvents += Math.Max(0, expiredEvents);
					data.LastCombatUtc = data.LastFrameUtc;
					// A missing or out-of-range wait clears the previous value rather than keeping
					// it, so an old wait is never shown beside a newer combat time.
					data.EventWaitMilliseconds = ValidMilliseconds(eventWaitMilliseconds) ? eventWaitMilliseconds : null;
				}
			}
		}
		internal void Rotate(int epoch) { lock (sync) if (epoch == revision) data.Rotations++; }
		internal void Disconnect(int epoch, Exception error) {
			lock (sync) {
				// Cancellation is treated as a deliberate stop, so it neither counts as a failure
				// nor enters history.
				if (epoch != revision || error is OperationCanceledException) return;
				var code = FailureCode(error);
				// Identity changes and lost authentication both map to the authentication state;
				// every other code maps to reconnecting.
				data.State = code == "authentication" || code == "identity_changed" ? "authentication" : "reconnecting";
				data.Failures++;
				// History is trimmed to the newest 20 entries after each add, while Failures keeps
				// the full count: 25 disconnects leave Failures at 25 and 20 entries.
				history.Enqueue(new DiagnosticDisconnect { AtUtc = utc(), Code = code });
				while (history.Count > 20) history.Dequeue();
			}
		}
		internal void Probe(int epoch, double milliseconds) {
			lock (sync) {
				if (epoch != revision) return;
				data.LastProbeUtc = utc();
				data.ProbeFailure = null;
				// A successful probe clears any earlier failure code, and an invalid duration is
				// stored as null rather than as a number.
				data.RequestMilliseconds = ValidMilliseconds(milliseconds) ? (double?)milliseconds : null;
			}
		}
		internal void ProbeFailed(int epoch, Exception error) {
			lock (sync) {
				if (epoch != revision || error is OperationCanceledException) return;
				data.LastProbeUtc = utc();
				// Clearing the roundtrip keeps a failed probe from showing the last healthy timing
				// beside its failure code.
				data.RequestMilliseconds = null;
				data.ProbeFailure = FailureCode(error);
			}
		}
		internal DiagnosticSnapshot Snapshot(bool overlayEnabled) {
			// Disconnect entries are rebuilt as new objects, so changing a returned entry does not
			// alter the stored history.
			lock (sync) return new DiagnosticSnapshot {
				State = data.State, LastFrameUtc = data.LastFrameUtc, LastCombatUtc = data.LastCombatUtc,
				LastProbeUtc = data.LastProbeUtc, RequestMilliseconds = data.RequestMilliseconds, EventWaitMilliseconds = data.EventWaitMilliseconds,
				ProbeFailure = data.ProbeFailure, Frames = data.Frames, CombatEvents = data.CombatEvents, ExpiredEvents = data.ExpiredEvents,
				Resets = data.Resets, Rotations = data.Rotations, Failures = data.Failures, OverlayEnabled = overlayEnabled,
				Disconnects = history.Select(item => new DiagnosticDisconnect { AtUtc = item.AtUtc, Code = item.Code }).ToArray()
			};
		}
		/// <summary>
		/// Accepts finite values from 0 to 86400000, one day in milliseconds; NaN, infinities and
		/// negative (skewed) values are rejected.
		/// </summary>
		private static bool ValidMilliseconds(double? value) { return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0 && value.Value <= 86400000; }
		/// <summary>
		/// Checks run from most specific to least: identity, then ApiException by its
		/// reauthentication flag and status ranges, with 429 tested before the 500 and 400 bands so
		/// it yields rate_limit, then generic exception types. Only codes from a fixed list come
		/// back, so messages and arbitrary server codes never reach diagnostics; an ApiException
		/// with status 0 and code "secret_error_code" yields network_failure.
		/// </summary>
		internal static string FailureCode(Exception error) {
			if (error is IdentityException) return "identity_changed";
			var api = error as ApiException;
			if (api != null) {
				if (api.RequiresReauthentication) return "authentication";
				if (api.Status == 429) return "rate_limit";
				if (api.Status >= 500) return "server_unavailable";
				if (api.Status >= 400) return "request_rejected";
				return new[] { "network_timeout", "dns_failure", "tls_failure", "connection_closed" }.Contains(api.Code) ? api.Code : "network_failure";
			}
			if (error is TimeoutException) return "network_timeout";
			if (error is IOException) return "connection_closed";
			if (error is FormatException) return "invalid_data";
			return "unexpected_error";
		}
		/// <summary>
		/// Any code not listed, including network_failure, falls to the default text.
		/// </summary>
		internal static string FailureText(string code) {
			switch (code) { case "identity_changed": return "绑定身份发生变化"; case "authentication": return "登录或权限已失效"; case "rate_limit": return "请求频率或连接数受限"; case "server_unavailable": return "服务暂不可用"; case "request_rejected": return "请求未被接受"; case "network_timeout": return "连接超时"; case "dns_failure": return "域名解析失败"; case "tls_failure": return "安全连接校验失败"; case "connection_closed": return "连接提前关闭"; case "invalid_data": return "事件格式异常"; case "unexpected_error": return "连接处理异常"; default: return "网络连接中断"; }
		}
		/// <summary>
		/// Unknown states, including stopped, fall to the default text.
		/// </summary>
		internal static string StateText(string code) {
			switch (code) { case "connecting": return "连接中"; case "streaming": return "实时推送"; case "polling": return "备用连接"; case "reconnecting": return "自动重连中"; case "authentication": return "需要重新登录"; default: return "未监听"; }
		}
		/// <summary>
		/// Builds every field from one Snapshot so they agree with each other; game-to-screen
		/// latency is always null, and measurement_scope describes what each timing covers.
		/// </summary>
		internal string Export(bool overlayEnabled) {
			var snapshot = Snapshot(overlayEnabled);
			var export = new {
				schema_version = 1, product = AppInfo.Product, version = AppInfo.Version, exported_at_utc = Iso(utc()), connection_state = snapshot.State, last_frame_at_utc = Iso(snapshot.LastFrameUtc),
				last_combat_at_utc = Iso(snapshot.LastCombatUtc), request_roundtrip_ms = snapshot.RequestMilliseconds, request_measured_at_utc = Iso(snapshot.LastProbeUtc),
				request_failure_code = snapshot.ProbeFailure, service_event_wait_ms = snapshot.EventWaitMilliseconds, game_to_screen_latency_ms = (double?)null,
				information_card_enabled = snapshot.OverlayEnabled, counters = new { frames = snapshot.Frames, combat_events = snapshot.CombatEvents, expired_events = snapshot.ExpiredEvents, cursor_resets = snapshot.Resets, normal_rotations = snapshot.Rotations, disconnects = snapshot.Failures },
				disconnect_history = snapshot.Disconnects.Select(item => new { at_utc = Iso(item.AtUtc), reason_code = item.Code }).ToArray(),
				measurement_scope = new { request_roundtrip = "Authenticated read-only account request; includes DNS/TLS if needed, transport and server processing.", service_event_wait = "Server response timestamp minus event ingestion timestamp. Excludes game/Nightwatch upstream and client transport. Different server clocks may affect it.", game_to_screen = "Unavailable: no trustworthy game occurrence timestamp in this protocol." }
			};
			return Json.Serializer.Serialize(export);
		}
		/// <summary>
		/// Null stays null so absent times serialize as null; other values are written in
		/// round-trip "o" format in UTC with invariant culture.
		/// </summary>
		private static string Iso(DateTime? value) { return value == null ? null : value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture); }
	}
}
