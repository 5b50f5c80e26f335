using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace GarnoRa {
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
