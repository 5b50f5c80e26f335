using System;
using System.Collections.Generic;
using System.Linq; using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GarnoRa {
	internal static class DiagnosticTests {
		private static readonly string Steam = "76561198000000001";
		private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
		private static EventPacket Packet(string cursor, double now, params KillEvent[] events) {
			var packet = new EventPacket { SteamId = Steam, Cursor = cursor, ServerTime = now };
			packet.Events.AddRange(events);
			return packet;
		}
		private static KillEvent Event(string id, double time) { return new KillEvent { Id = id, Victim = "secret-player-name", VictimSteamId = "76561198000000000", Weapon = "M4", Received = time, Streak = 1 }; }
		/// <summary>
		/// Throws on the first failed check. Otherwise it returns the PASS lines, each ending in
		/// CRLF.
		/// </summary>
		internal static string Run() {
			var lines = new List<string>();
			// The lambda captures now, so each later assignment moves the diagnostics clock.
			var now = new DateTime(2026, 10, 10, 1, 2, 3, DateTimeKind.Utc);
			var diagnostics = new ConnectionDiagnostics(() => now);
			var epoch = diagnostics.Revision; diagnostics.Start();
			// No new events, so this frame must not set LastCombatUtc.
			diagnostics.ObservePacket(epoch, true, true, 0, 0, null);
			Check(diagnostics.Snapshot(true).LastFrameUtc == now && diagnostics.Snapshot(true).LastCombatUtc == null, "Baseline or idle frame counted as combat");
			now = now.AddSeconds(4);
			diagnostics.ObservePacket(epoch, true, false, 2, 1, 6200);
			diagnostics.Probe(epoch, 42);
			var data = diagnostics.Snapshot(false);
			Check(data.LastCombatUtc == now && data.CombatEvents == 2 && data.ExpiredEvents == 1 && data.RequestMilliseconds == 42 && data.EventWaitMilliseconds == 6200 && !data.OverlayEnabled, "Metrics or clocks mixed");
			// The clock moves back 8 hours and no wait is supplied. The event wait must clear
			// while the earlier 42 ms probe value stays, because the two timings are independent.
			now = now.AddHours(-8); diagnostics.ObservePacket(epoch, false, false, 1, 0, null);
			Check(diagnostics.Snapshot(true).EventWaitMilliseconds == null && diagnostics.Snapshot(true).RequestMilliseconds == 42, "Unknown or skewed event timing fabricated a delay");
			lines.Add("PASS diagnostic frames/combat, independent request timing, unknown timing and expired counts");

			var gate = new EventGate(Steam);
			gate.Accept(Packet("baseline", 1000, Event("baseline-event", 1000))); Check(gate.NewEventCount == 0, "Baseline combat counted");
			// The wait is server time minus receipt time: 1001 - 1000.975 = 0.025 s, which is 25
			// ms.
			gate.Accept(Packet("next", 1001, Event("fresh", 1000.975))); Check(gate.NewEventCount == 1 && Math.Abs(gate.LastEventWaitMilliseconds.Value - 25) < .001, "Event wait incorrect");
			gate.Accept(Packet("duplicate", 1001.1, Event("fresh", 1000.975))); Check(gate.NewEventCount == 0 && gate.LastEventWaitMilliseconds == null, "Duplicate counted");
			// Expects Accept to return null while still counting one new and one expired event.
			// The event was received at 1001 and the packet is stamped 1008.
			Check(gate.Accept(Packet("expired", 1008, Event("old", 1001))) == null && gate.NewEventCount == 1 && gate.ExpiredEventCount == 1, "Expired receipt lost from diagnostics");
			// The receipt is 0.5 s after the server time, which would give -500 ms. A null wait is
			// expected, not zero.
			gate.Accept(Packet("future", 1009, Event("future", 1009.5))); Check(gate.NewEventCount == 1 && gate.LastEventWaitMilliseconds == null, "Negative wait displayed as zero");
			lines.Add("PASS diagnostic event gate excludes baseline/duplicates, observes expired receipt and rejects negative wait");

			diagnostics.Rotate(epoch); Check(diagnostics.Snapshot(true).Failures == 0 && diagnostics.Snapshot(true).Rotations == 1, "Normal stream rotation treated as disconnect");
			// Mixes token text, a URL, the account id and a player name. None of these may appear
			// in the export.
			var secret = "token_secret https://evil.example/?cookie=password_secret SteamID " + Steam + " secret-player-name";
			// Status 0 and an unlisted code are expected to map to network_failure. 25 calls
			// exceed the 20-entry cap.
			for (var i = 0; i < 25; i++) diagnostics.Disconnect(epoch, new ApiException(0, secret, "secret_error_code"));
			diagnostics.Disconnect(epoch, new OperationCanceledException(secret));
			data = diagnostics.Snapshot(true); Check(data.Failures == 25 && data.Disconnects.Length == 20 && data.Disconnects.All(item => item.Code == "network_failure"), "Disconnect bounds/code allowlist failed");
			var export = diagnostics.Export(true);
			foreach (var sensitive in new[] { "token_secret", "evil.example", "cookie", "password_secret", Steam, "secret-player-name", "secret_error_code" }) Check(!export.Contains(sensitive), "Sensitive data exported");
			var parsed = Json.Parse(export);
			Check(parsed.ContainsKey("game_to_screen_latency_ms") && parsed["game_to_screen_latency_ms"] == null, "Unsupported end-to-end latency invented");
			// Edits the returned copy, then checks that the stored history is unchanged.
			data.Disconnects[0].Code = "injected"; Check(diagnostics.Snapshot(true).Disconnects[0].Code == "network_failure", "Snapshot mutates stored history");
			lines.Add("PASS bounded disconnect history, normal rotations, cancellation and allowlisted diagnostic export");

			diagnostics.Reset();
			// epoch still holds the pre-reset revision, so every one of these calls must be
			// ignored.
			diagnostics.ObservePacket(epoch, true, false, 5, 1, 5); diagnostics.Probe(epoch, 5); diagnostics.ProbeFailed(epoch, new Exception(secret)); diagnostics.Disconnect(epoch, new Exception(secret)); diagnostics.Rotate(epoch);
			data = diagnostics.Snapshot(true);
			Check(data.Frames == 0 && data.Failures == 0 && data.Rotations == 0 && data.Disconnects.Length == 0 && data.RequestMilliseconds == null && data.LastCombatUtc == null, "Old session diagnostics returned after reset");
			epoch = diagnostics.Revision; diagnostics.Probe(epoch, double.NaN); Check(diagnostics.Snapshot(true).RequestMilliseconds == null, "NaN metric accepted");
			diagnostics.Probe(epoch, 10); diagnostics.ProbeFailed(epoch, new TimeoutException(secret));
			Check(diagnostics.Snapshot(true).ProbeFailure == "network_timeout" && diagnostics.Snapshot(true).RequestMilliseconds == null, "Failed probe displays old healthy timing");
			lines.Add("PASS diagnostic session reset rejects stale callbacks and failed/invalid measurements");
			Check(ConnectionDiagnostics.FailureCode(ApiException.Transport(new WebException(secret, WebExceptionStatus.NameResolutionFailure), secret)) == "dns_failure", "DNS category missing");
			Check(ConnectionDiagnostics.FailureCode(ApiException.Transport(new WebException(secret, WebExceptionStatus.TrustFailure), secret)) == "tls_failure", "TLS category missing");
			Check(ConnectionDiagnostics.FailureCode(new ApiException(429, secret, null)) == "rate_limit" && ConnectionDiagnostics.FailureCode(new IdentityException()) == "identity_changed", "Safe classification failed");
			lines.Add("PASS transport failures use fixed DNS/TLS/rate/identity categories");

			var wrong = false; var reads = 0;
			var client = new PortalClient((path, body, token) => {
				if (path == "/api/session") return "{\"csrf_token\":\"fixture\"}";
				if (path == "/api/companion/auth/login") return Json.Serializer.Serialize(SelfTests.AssistantSession("assistant", Steam));
				if (path == "/api/companion/account") { Check(body == null, "Diagnostic probe mutates account"); reads++; return SelfTests.AccountJson("assistant", wrong ? "76561198000000000" : Steam, null, null, true, false, false, null); }
				throw new Exception("Unexpected diagnostic endpoint");
			});
			// Before login the probe must fail with ApiException without any account read.
			var rejected = false; try { client.MeasureConnection(CancellationToken.None); } catch (ApiException) { rejected = true; }
			Check(rejected && reads == 0, "Probe sent before login");
			client.Login("offline-fixture", "offline-password", CancellationToken.None);
			// Two account reads are expected after login plus one probe, each with a null body.
			Check(client.MeasureConnection(CancellationToken.None) >= 0 && client.Authenticated && reads == 2, "Authenticated read-only probe failed");
			// The account now returns a different id. The probe must throw IdentityException and
			// leave the client unauthenticated.
			wrong = true; rejected = false; try { client.MeasureConnection(CancellationToken.None); } catch (IdentityException) { rejected = true; }
			Check(rejected && !client.Authenticated, "Probe accepted another bound identity");
			lines.Add("PASS request probe uses validated read-only account endpoint and rejects changed identity");
			return string.Join("\r\n", lines) + "\r\n";
		}
	}
	internal sealed class UpdateException : Exception { internal UpdateException(string message) : base(message) { } }
	internal sealed class UpdateFile { internal string Name; internal string Hash; internal long Size; }
	internal sealed class UpdateManifest {
		/// <summary>
		/// 32 KiB manifest, 25 MiB archive, 40 MiB total expanded size.
		/// </summary>
		internal const int ManifestLimit = 32 * 1024, ArchiveLimit = 25 * 1024 * 1024, ExpandedLimit = 40 * 1024 * 1024;
		internal static readonly string[] AllowedFiles = { "VelvaVio.exe", "VelvaVio.exe.config", "README.txt", "OFL.txt" };
		internal string VersionText, ArchiveName, ArchiveHash, SignedText; internal string[] Notes; internal long ArchiveSize; internal Version Version; internal Dictionary<string, UpdateFile> Files;
		/// <summary>
		/// Passed through AppInfo.Site here, so the download request and the updater's ResponseUri
		/// comparison both see the same address.
		/// </summary>
		internal Uri DownloadUri { get { return new Uri(AppInfo.Site("https://assistant-site.example/assets/downloads/" + ArchiveName)); } }
		/// <summary>
		/// Compared against the fixed 1.7.0, the same text Export reports.
		/// </summary>
		internal bool IsNewer { get { return Version.CompareTo(ParseVersion("1.7.0")) > 0; } }
		internal static Version ParseVersion(string text) {
			if (text == null || text.Length > 32 || text.Split('.').Length != 3 || text.Any(c => c != '.' && (c < '0' || c > '9'))) throw new UpdateException("版本号格式不正确。");
			var parts = text.Split('.'); var numbers = new int[3];
			// Empty parts and leading zeros are rejected, so each version has one spelling. For
			// example, "1.07.0" fails and "1.7.0" gives 1.7.0. Each part must be at most 65535.
			for (var i = 0; i < 3; i++) if (parts[i].Length == 0 || (parts[i].Length > 1 && parts[i][0] == '0') || !Int32.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]) || numbers[i] > ushort.MaxValue) throw new UpdateException("版本号格式不正确。");
			return new Version(numbers[0], numbers[1], numbers[2]);
		}
		internal static UpdateManifest Parse(string signedText, string publicKeyXml) {
			try {
				// The size limit is measured in UTF-8 bytes and checked before any parsing.
				if (signedText == null || Encoding.UTF8.GetByteCount(signedText) > ManifestLimit || String.IsNullOrWhiteSpace(publicKeyXml)) throw new UpdateException("更新签名信息不可用。");
				var signed = Json.Parse(signedText);
				// The envelope must have exactly three members, so any extra key fails.
				if (signed.Count != 3 || Json.Number(signed, "schema_version") != 1) throw new UpdateException("更新签名格式不正确。");
				var payload = Convert.FromBase64String(Json.Text(signed, "payload", 24000, true));
				var signature = Convert.FromBase64String(Json.Text(signed, "signature", 1400, true));
				// Payload must be 2 to 16000 bytes and signature 256 to 1024 bytes.
				if (payload.Length < 2 || payload.Length > 16000 || signature.Length < 256 || signature.Length > 1024) throw new UpdateException("更新签名格式不正确。");
				using (var rsa = new RSACryptoServiceProvider()) {
					rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKeyXml);
					// The key must be at least 2048 bits. The SHA-256 signature is checked over
					// the raw payload bytes before the payload is parsed.
					if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new UpdateException("更新签名未通过，请稍后重试。");
				}
				// The strict UTF-8 decoder throws on invalid bytes, and that is reported as the
				// generic failure below.
				var value = Json.Parse(new UTF8Encoding(false, true).GetString(payload));
				// Exactly nine members are allowed in the payload.
				if (value.Count != 9 || Json.Number(value, "schema_version") != 1 || Json.Text(value, "product", 64, true) != "VelvaVio" || Json.Text(value, "creator", 64, true) != "MiteRio") throw new UpdateException("更新包不属于田园助手。");
				var manifest = new UpdateManifest();
				manifest.VersionText = Json.Text(value, "version", 32, true); manifest.Version = ParseVersion(manifest.VersionText);
				manifest.ArchiveName = Json.Text(value, "archive", 100, true);
				// The archive name is bound to the version text. Version 1.8.0 requires
				// VelvaVio-1.8.0.zip.
				if (manifest.ArchiveName != "VelvaVio-" + manifest.VersionText + ".zip") throw new UpdateException("更新下载地址不正确。");
				manifest.ArchiveSize = Integer(value, "archive_size", ArchiveLimit); manifest.ArchiveHash = Hash(value, "archive_sha256");
				var notes = Json.Get(value, "notes") as object[]; if (notes == null || notes.Length > 8 || notes.Any(n => !(n is string) || ((string)n).Length > 180 || !Json.SafeText((string)n))) throw new UpdateException("更新说明格式不正确。");
				manifest.Notes = notes.Cast<string>().ToArray();
				// The count must equal the allowlist, and duplicates are rejected below, so every
				// allowed file appears exactly once.
				var files = Json.Get(value, "files") as object[]; if (files == null || files.Length != AllowedFiles.Length) throw new UpdateException("更新包文件清单不完整。");
				manifest.Files = new Dictionary<string, UpdateFile>(StringComparer.Ordinal); long expanded = 0;
				foreach (var item in files) {
					var row = item as Dictionary<string, object>; if (row == null || row.Count != 3) throw new UpdateException("更新包文件清单不正确。");
					var name = Json.Text(row, "name", 80, true); if (!AllowedFiles.Contains(name) || manifest.Files.ContainsKey(name)) throw new UpdateException("更新包包含不允许的文件。");
					// Names ending in .exe may reach ArchiveLimit. Every other file is capped at 1
					// MiB.
					var size = Integer(row, "size", name.EndsWith(".exe", StringComparison.Ordinal) ? ArchiveLimit : 1024 * 1024); expanded += size;
					manifest.Files.Add(name, new UpdateFile { Name = name, Size = size, Hash = Hash(row, "sha256") });
				}
				if (expanded > ExpandedLimit) throw new UpdateException("更新包展开后超出限制。");
				manifest.SignedText = signedText; return manifest;
			} catch (UpdateException) { throw; } catch (Exception error) { if (error is OutOfMemoryException) throw; throw new UpdateException("更新信息验证失败，请稍后重试。"); }
		}
		/// <summary>
		/// Exactly 64 lowercase hex characters. Uppercase is rejected.
		/// </summary>
		internal static string Hash(Dictionary<string, object> value, string key) { var text = Json.Text(value, key, 64, true); if (text.Length != 64 || text.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f'))) throw new UpdateException("更新文件摘要不正确。"); return text; }
		/// <summary>
		/// The value must be a whole number from 1 to maximum. Zero and fractions are rejected.
		/// </summary>
		internal static long Integer(Dictionary<string, object> value, string key, long maximum) { var number = Json.Number(value, key); if (number < 1 || number > maximum || number != Math.Floor(number)) throw new UpdateException("更新文件大小不正确。"); return (long)number; }
	}
	internal sealed class PreparedUpdate { internal string Id; internal string Directory; internal UpdateManifest Manifest; }
}
