/*
 * Fetches a signed release manifest, downloads and unpacks the release archive into a private
 * stage directory named by a fresh GUID, and later swaps the installed files for the staged ones
 * with a verified backup and rollback. The running assistant calls Check, then Download, which
 * leaves release.signed.json, package.zip and a candidate folder in the stage. BeginInstall then
 * writes job.json, copies its own executable into the stage as UpdateHelper.exe and starts it with
 * --apply-update and the stage id. That helper enters through TryHandleCommand and Apply, waits
 * for the old process to exit, replaces the files and starts the new version with --updated, whose
 * MarkStartupReady writes ready.json for the helper to poll. result.json records progress, and
 * hashes and sizes from the signed manifest are re-checked at several points rather than trusting
 * earlier checks.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GarnoRa {
    internal static class AssistantUpdater {
    			internal const string ManifestUrl = "https://updates.example/assets/downloads/VelvaVio-latest.signed.json";

    			/// <summary>
    			/// Requests the manifest under a 10000 ms deadline that can abort the request, and
    			/// parses it against UpdateTrust.PublicKeyXml. The result is returned only if its
    			/// version is not older than the running one; an equal version still passes here,
    			/// and Download decides whether it is actually newer.
    			/// </summary>
    			internal static UpdateManifest Check(System.Threading.CancellationToken cancellation) {
    				System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(AppInfo.Site(ManifestUrl));
    				HttpSafety.Configure(request);
    				using (RequestDeadline deadline = new RequestDeadline(cancellation, request.Abort, 10000)) {
    					try {
    						using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
    							if (response.StatusCode != System.Net.HttpStatusCode.OK) {
    								throw new UpdateException("更新服务暂不可用。");
    							}
    							// The body is read through HttpSafety.ReadJson with 32768 as its
    							// size argument, and the deadline's Check is handed over as a
    							// callback.
    							UpdateManifest result = UpdateManifest.Parse(HttpSafety.ReadJson(response, request.RequestUri, 32768, deadline.Check), UpdateTrust.PublicKeyXml);
    							if (result.Version.CompareTo(UpdateManifest.ParseVersion(AppInfo.Version)) < 0) {
    								throw new UpdateException("更新服务返回了旧版本，请稍后再试。");
    							}
    							return result;
    						}
    					} catch (System.Net.WebException error) {
    						// An error response carried by the WebException is disposed so its
    						// connection is released. Check then runs first, so an abort caused by
    						// cancellation or the deadline can be reported as such instead of the
    						// generic connection message.
    						if (error.Response != null) {
    							error.Response.Dispose();
    						}
    						deadline.Check();
    						throw new UpdateException("无法连接更新服务，请检查网络后重试。");
    					}
    				}
    			}

    			/// <summary>
    			/// Rejects link paths, then opens with FileShare.Read so no other handle can write
    			/// while the stream is hashed; limit and cancellation go straight to
    			/// ReleaseVerifier.HashStream.
    			/// </summary>
    			internal static string HashFile(string path, int limit, System.Threading.CancellationToken cancellation) {
    				UpdatePaths.NoLinks(path);
    				using (System.IO.FileStream stream = System.IO.File.Open(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
    					return ReleaseVerifier.HashStream(stream, limit, cancellation);
    				}
    			}

    			internal static void VerifyFile(string path, string hash, long size, System.Threading.CancellationToken cancellation) {
    				UpdatePaths.NoLinks(path);
    				System.IO.FileInfo information = new System.IO.FileInfo(path);
    				// Ordered cheapest first: a missing file or wrong length fails before any
    				// hashing, so the hash is computed only when the length already matches. The
    				// limit here is 41943040 bytes, which is 40 MiB.
    				if (!information.Exists || information.Length != size || HashFile(path, 41943040, cancellation) != hash) {
    					throw new UpdateException("更新文件校验失败，未修改当前版本。");
    				}
    			}

    			/// <summary>
    			/// Unpacks an archive into a destination that must not exist yet. Only a flat set
    			/// of regular files that the manifest names with exact sizes is accepted, and each
    			/// written file plus the main executable's version resource are checked before
    			/// returning.
    			/// </summary>
    			internal static void Extract(UpdateManifest manifest, string archive, string destination, System.Threading.CancellationToken cancellation) {
    				VerifyFile(archive, manifest.ArchiveHash, manifest.ArchiveSize, cancellation);
    				UpdatePaths.NoLinks(destination);
    				// Refusing an existing directory means every output file is created by this
    				// call; with FileMode.CreateNew below, a leftover or planted file makes
    				// extraction fail instead of being reused.
    				if (System.IO.Directory.Exists(destination)) {
    					throw new UpdateException("更新暂存目录已存在。");
    				}
    				System.IO.Directory.CreateDirectory(destination);
    				// Case-insensitive like Windows paths, so two entries that differ only in case
    				// count as duplicates.
    				System.Collections.Generic.HashSet<string> expected = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    				using (System.IO.Compression.ZipArchive archiveFile = System.IO.Compression.ZipFile.OpenRead(archive)) {
    					// With the count equal to AllowedFiles.Length and each entry required to
    					// be a distinct manifest file, no extra or repeated entry can pass.
    					if (archiveFile.Entries.Count != UpdateManifest.AllowedFiles.Length) {
    						throw new UpdateException("更新包文件数量不正确。");
    					}
    					foreach (System.IO.Compression.ZipArchiveEntry entry in archiveFile.Entries) {
    						cancellation.ThrowIfCancellationRequested();
    						// The upper 16 bits of ExternalAttributes hold the Unix mode when an
    						// archive was made on Unix. Masking with 61440 (0xF000) keeps the
    						// file-type bits, where 32768 (0x8000) is a regular file and 0 means
    						// no Unix type was recorded; a symbolic link, type 0xA000, is
    						// rejected.
    						int mode = (entry.ExternalAttributes >> 16) & 61440;
    						UpdateFile file;
    						// Name equals FullName only when the entry has no directory part, so
    						// entries like sub/file or ../file fail. The low attribute bits 1040
    						// are the Windows directory (0x10) and reparse-point (0x400) flags.
    						// The declared Length must match the manifest size before anything is
    						// written.
    						if (!manifest.Files.TryGetValue(entry.FullName, out file) || !expected.Add(entry.FullName) || entry.Name != entry.FullName || (mode != 0 && mode != 32768) || ((entry.ExternalAttributes & 1040) != 0) || entry.Length != file.Size) {
    							throw new UpdateException("更新包包含不安全的路径或文件。");
    						}
    						string output = System.IO.Path.Combine(destination, file.Name);
    						using (System.IO.Stream source = entry.Open()) {
    							using (System.IO.FileStream target = new System.IO.FileStream(output, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
    								byte[] buffer = new byte[65536];
    								long extracted = 0;
    								int read;
    								// The declared Length is only header data, so the decompressed
    								// bytes are counted too. A stream that yields more than
    								// file.Size stops at the first buffer past it, and a shorter
    								// one fails after the loop.
    								while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
    									cancellation.ThrowIfCancellationRequested();
    									extracted += read;
    									if (extracted > file.Size) {
    										throw new UpdateException("更新文件超出预期大小。");
    									}
    									target.Write(buffer, 0, read);
    								}
    								if (extracted != file.Size) {
    									throw new UpdateException("更新包不完整。");
    								}
    								// Flush(true) pushes the data to disk before the file is read
    								// back and hashed.
    								target.Flush(true);
    							}
    						}
    						// Reads the written file back from disk and compares length and hash
    						// to the manifest, instead of relying on the archive's own checksums.
    						VerifyFile(output, file.Hash, file.Size, cancellation);
    					}
    				}
    				// The main executable's ProductVersion must equal the signed manifest's
    				// version text and its ProductName a fixed value, tying the binary inside the
    				// archive to the manifest that selected it.
    				System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(destination, "VelvaVio.exe"));
    				if (version.ProductVersion != manifest.VersionText || version.ProductName != "\u7530\u56ed\u52a9\u624b") {
    					throw new UpdateException("更新程序版本与签名清单不一致。");
    				}
    			}

    			/// <summary>
    			/// Downloads the archive into a new stage and extracts it, returning stage id, path
    			/// and manifest for BeginInstall. The manifest is parsed again from
    			/// selected.SignedText, so only signature-checked fields are used even if the
    			/// passed object was changed after Check. progress may be null; otherwise it
    			/// receives whole percentages.
    			/// </summary>
    			internal static PreparedUpdate Download(UpdateManifest selected, System.Threading.CancellationToken cancellation, System.Action<int> progress) {
    				UpdateManifest manifest = UpdateManifest.Parse(selected.SignedText, UpdateTrust.PublicKeyXml);
    				if (!manifest.IsNewer) {
    					throw new UpdateException("当前已经是最新版本。");
    				}
    				UpdatePaths.PrivateDirectory(UpdatePaths.Root);
    				// The N format gives 32 hex digits; PruneCompleted only considers stage
    				// directories whose names parse in this format.
    				string id = System.Guid.NewGuid().ToString("N");
    				string stage = UpdatePaths.Stage(id);
    				UpdatePaths.PrivateDirectory(stage);
    				try {
    					// The signed text is saved so BeginInstall and the helper can re-read and
    					// re-verify the manifest from the stage instead of taking it from memory
    					// or an argument.
    					System.IO.File.WriteAllText(System.IO.Path.Combine(stage, "release.signed.json"), manifest.SignedText, Utf8);
    					System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(manifest.DownloadUri);
    					HttpSafety.Configure(request);
    					request.Accept = "application/zip";
    					// Without automatic decompression, the bytes counted and hashed are the
    					// exact archive bytes whose size and hash the manifest gives.
    					// ReadWriteTimeout bounds each stalled read at 15 s, and the deadline is
    					// given 120000 ms.
    					request.AutomaticDecompression = System.Net.DecompressionMethods.None;
    					request.ReadWriteTimeout = 15000;
    					using (RequestDeadline deadline = new RequestDeadline(cancellation, request.Abort, 120000)) {
    						try {
    							using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
    								// A redirect changes ResponseUri, so any redirected response
    								// is refused. ContentLength is -1 when the server sends none;
    								// only a known length that differs from ArchiveSize is
    								// rejected here, and the loop enforces the size either way.
    								if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ResponseUri != manifest.DownloadUri || (response.ContentLength >= 0 && response.ContentLength != manifest.ArchiveSize)) {
    									throw new UpdateException("更新包下载响应不正确。");
    								}
    								using (System.IO.Stream source = response.GetResponseStream()) {
    									using (System.IO.FileStream target = new System.IO.FileStream(System.IO.Path.Combine(stage, "package.zip"), System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
    										byte[] buffer = new byte[65536];
    										long received = 0;
    										int read;
    										while (true) {
    											// Check runs on both sides of each blocking Read, so
    											// cancellation or the deadline is noticed between
    											// chunks, including right after a read cut short by
    											// request.Abort.
    											deadline.Check();
    											read = source.Read(buffer, 0, buffer.Length);
    											deadline.Check();
    											if (read == 0) {
    												break;
    											}
    											received += read;
    											if (received > manifest.ArchiveSize) {
    												throw new UpdateException("下载文件超出预期大小。");
    											}
    											target.Write(buffer, 0, read);
    											if (progress != null) {
    												// Whole percent of the signed size: 32768 bytes of
    												// 131072 gives 3276800 / 131072 = 25. The size check
    												// above keeps received at or below ArchiveSize, so
    												// the value stays within 0 to 100.
    												progress((int)((received * 100) / manifest.ArchiveSize));
    											}
    										}
    										if (received != manifest.ArchiveSize) {
    											throw new UpdateException("更新包下载不完整。");
    										}
    										target.Flush(true);
    									}
    								}
    							}
    						} catch (System.Net.WebException error) {
    							if (error.Response != null) {
    								error.Response.Dispose();
    							}
    							deadline.Check();
    							throw new UpdateException("更新下载中断，请重试。");
    						}
    					}
    					// Extract checks package.zip against the manifest once more before opening
    					// it, then fills the candidate subfolder.
    					Extract(manifest, System.IO.Path.Combine(stage, "package.zip"), System.IO.Path.Combine(stage, "candidate"), cancellation);
    					return new PreparedUpdate {Id = id, Directory = stage, Manifest = manifest};
    				} catch {
    					try {
    						UpdatePaths.DeleteStage(id);
    					} catch {
    					}
    					throw;
    				}
    			}

    			/// <summary>
    			/// Runs in the assistant that is about to be replaced: re-verifies the prepared
    			/// stage, records the installation's file hashes and this process's identity in
    			/// job.json, and starts a copy of itself from the stage as the helper. Apply waits
    			/// up to 60 s for this process to end, so the caller is expected to exit after this
    			/// returns.
    			/// </summary>
    			internal static void BeginInstall(PreparedUpdate prepared) {
    				string stage = UpdatePaths.Stage(prepared.Id);
    				// Recomputing the path from the id and comparing it to the stored Directory
    				// rejects a PreparedUpdate whose two fields point at different places.
    				if (!string.Equals(stage, prepared.Directory, System.StringComparison.OrdinalIgnoreCase)) {
    					throw new UpdateException("更新任务路径不正确。");
    				}
    				// The manifest is read from the stage's release.signed.json and
    				// signature-checked again, not taken from prepared.Manifest.
    				UpdateManifest manifest = ReadManifest(stage);
    				if (!manifest.IsNewer) {
    					throw new UpdateException("当前已经是最新版本。");
    				}
    				VerifyCandidate(stage, manifest);
    				string currentAssistant = System.Reflection.Assembly.GetExecutingAssembly().Location;
    				string installation = System.IO.Path.GetDirectoryName(currentAssistant);
    				if (System.IO.Path.GetFileName(currentAssistant) != "VelvaVio.exe") {
    					throw new UpdateException("请从完整安装目录启动田园助手再更新。");
    				}
    				// After ReleaseVerifier checks the current installation, each allowed file is
    				// hashed; Apply requires these old_hashes to be unchanged before replacing
    				// anything and checks the backup and rollback against them.
    				ReleaseVerifier.VerifyCurrentInstallation(System.Threading.CancellationToken.None);
    				UpdatePaths.Installation(installation);
    				System.Collections.Generic.Dictionary<string, object> hashes = new System.Collections.Generic.Dictionary<string, object>();
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					hashes.Add(name, HashFile(System.IO.Path.Combine(installation, name), 41943040, System.Threading.CancellationToken.None));
    				}
    				System.Diagnostics.Process parent = System.Diagnostics.Process.GetCurrentProcess();
    				// Seven keys are written, the exact count ReadJob accepts. parent_pid plus the
    				// UTC start ticks identify this process even if its id is later reused, and
    				// the nonce is a fresh 32-hex-digit value that the new version must echo back
    				// in ready.json.
    				System.Collections.Generic.Dictionary<string, object> job = new System.Collections.Generic.Dictionary<string, object> {
    					{"schema_version", 1},
    					{"installation", installation},
    					{"parent_pid", parent.Id},
    					{"parent_started", parent.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)},
    					{"current_version", AppInfo.Version},
    					{"old_hashes", hashes},
    					{"nonce", System.Guid.NewGuid().ToString("N")}
    				};
    				WriteJson(System.IO.Path.Combine(stage, "job.json"), job);
    				// Both copies use overwrite false, so a stage that already holds a helper
    				// fails instead of being overwritten. The helper runs from the stage because
    				// the installed executable gets overwritten during the update.
    				System.IO.File.Copy(currentAssistant, System.IO.Path.Combine(stage, "UpdateHelper.exe"), false);
    				System.IO.File.Copy(currentAssistant + ".config", System.IO.Path.Combine(stage, "UpdateHelper.exe.config"), false);
    				// The helper is a byte copy of the running executable, so its hash must equal
    				// the installed VelvaVio.exe hash.
    				if (HashFile(System.IO.Path.Combine(stage, "UpdateHelper.exe"), 41943040, System.Threading.CancellationToken.None) != (string)hashes["VelvaVio.exe"]) {
    					throw new UpdateException("更新工具校验失败。");
    				}
    				System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
    				start.FileName = System.IO.Path.Combine(stage, "UpdateHelper.exe");
    				// Only the stage id is passed; the helper rebuilds every path and value from
    				// the stage and job.json.
    				start.Arguments = "--apply-update " + prepared.Id;
    				start.UseShellExecute = false;
    				start.CreateNoWindow = true;
    				start.WorkingDirectory = stage;
    				System.Diagnostics.Process.Start(start);
    			}

    			/// <summary>
    			/// Caps release.signed.json at 32768 bytes, the same number Check passes to
    			/// ReadJson, and reads it with strict UTF-8 before signature parsing.
    			/// </summary>
    			private static UpdateManifest ReadManifest(string stage) {
    				string path = System.IO.Path.Combine(stage, "release.signed.json");
    				UpdatePaths.NoLinks(path);
    				if (new System.IO.FileInfo(path).Length > 32768) {
    					throw new UpdateException("更新信息超出限制。");
    				}
    				return UpdateManifest.Parse(System.IO.File.ReadAllText(path, Utf8), UpdateTrust.PublicKeyXml);
    			}

    			/// <summary>
    			/// Accepts only a job.json of at most 16384 bytes with exactly seven keys and
    			/// schema_version 1, the shape BeginInstall writes; anything else throws
    			/// UpdateException.
    			/// </summary>
    			private static System.Collections.Generic.Dictionary<string, object> ReadJob(string stage) {
    				string path = System.IO.Path.Combine(stage, "job.json");
    				UpdatePaths.NoLinks(path);
    				if (new System.IO.FileInfo(path).Length > 16384) {
    					throw new UpdateException("更新任务超出限制。");
    				}
    				System.Collections.Generic.Dictionary<string, object> job = Json.Parse(System.IO.File.ReadAllText(path, Utf8));
    				if (job.Count != 7 || Json.Number(job, "schema_version") != 1) {
    					throw new UpdateException("更新任务格式不正确。");
    				}
    				return job;
    			}

    			/// <summary>
    			/// Re-checks package.zip and every extracted candidate file against the manifest;
    			/// Apply calls it before and after waiting for the old process, since the stage
    			/// could change in between.
    			/// </summary>
    			private static void VerifyCandidate(string stage, UpdateManifest manifest) {
    				VerifyFile(System.IO.Path.Combine(stage, "package.zip"), manifest.ArchiveHash, manifest.ArchiveSize, System.Threading.CancellationToken.None);
    				foreach (UpdateFile file in manifest.Files.Values) {
    					VerifyFile(System.IO.Path.Combine(stage, "candidate", file.Name), file.Hash, file.Size, System.Threading.CancellationToken.None);
    				}
    			}

    			/// <summary>
    			/// Writes path.tmp first and then swaps it in with File.Replace or File.Move, so
    			/// readers such as Ready or PruneCompleted see the old file or the finished new one
    			/// rather than a half-written one. CreateNew makes a leftover .tmp fail the call
    			/// instead of being appended to.
    			/// </summary>
    			private static void WriteJson(string path, object value) {
    				UpdatePaths.NoLinks(path);
    				string temporary = path + ".tmp";
    				using (System.IO.FileStream stream = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
    					byte[] bytes = Utf8.GetBytes(Json.Serializer.Serialize(value));
    					stream.Write(bytes, 0, bytes.Length);
    					stream.Flush(true);
    				}
    				if (System.IO.File.Exists(path)) {
    					System.IO.File.Replace(temporary, path, null);
    				} else {
    					System.IO.File.Move(temporary, path);
    				}
    			}

    			/// <summary>
    			/// Records progress in result.json with a round-trip UTC timestamp; PruneCompleted
    			/// treats only complete and rolled_back stages as finished.
    			/// </summary>
    			private static void State(string stage, string state) {
    				WriteJson(System.IO.Path.Combine(stage, "result.json"), new System.Collections.Generic.Dictionary<string, object> {
    					{"state", state},
    					{"utc", System.DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture)}
    				});
    			}

    			/// <summary>
    			/// Returns false for any other command line so normal startup continues; otherwise
    			/// it sets the exit code. A wrong argument count exits with 1 silently, while a
    			/// failure in Apply exits with 1 after an information box, since the helper is
    			/// started without a window.
    			/// </summary>
    			internal static bool TryHandleCommand(string[] args, out int exitCode) {
    				exitCode = 0;
    				if (args.Length == 0 || args[0] != "--apply-update") {
    					return false;
    				}
    				if (args.Length != 2) {
    					exitCode = 1;
    					return true;
    				}
    				try {
    					Apply(args[1]);
    				} catch {
    					exitCode = 1;
    					System.Windows.Forms.MessageBox.Show("更新未完成，请保留更新目录。若助手无法启动，请从官网下载完整安装包重新解压。", "\u7530\u56ed\u52a9\u624b", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
    				}
    				return true;
    			}

    			/// <summary>
    			/// Runs inside UpdateHelper.exe in the stage. Order: validate job and the helper's
    			/// own integrity, wait for the old assistant, re-check stage and installation, back
    			/// up, replace, start the new version and wait for its ready signal, and restore
    			/// the backup if anything after replacement begins fails.
    			/// </summary>
    			private static void Apply(string id) {
    				string stage = UpdatePaths.Stage(id);
    				UpdatePaths.NoLinks(stage);
    				// Must run from the stage copy, because the installation's files, including
    				// its executable, are overwritten below.
    				if (!string.Equals(System.Reflection.Assembly.GetExecutingAssembly().Location, System.IO.Path.Combine(stage, "UpdateHelper.exe"), System.StringComparison.OrdinalIgnoreCase)) {
    					throw new UpdateException("更新工具位置不正确。");
    				}
    				// Opened with FileShare.None and held for the whole apply, so a second helper
    				// for the same stage cannot open it and cannot run at the same time.
    				using (System.IO.FileStream applyLock = new System.IO.FileStream(System.IO.Path.Combine(stage, "apply.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) {
    				System.Collections.Generic.Dictionary<string, object> job = ReadJob(stage);
    				string installation = Json.Text(job, "installation", 1024, true);
    				string nonce = Json.Text(job, "nonce", 32, true);
    				System.Guid typedNonce;
    				// Requires exactly 32 hex digits, the N format BeginInstall generated.
    				if (!System.Guid.TryParseExact(nonce, "N", out typedNonce)) {
    					throw new UpdateException("更新任务凭据无效。");
    				}
    				UpdatePaths.Installation(installation);
    				if (Json.Text(job, "current_version", 32, true) != AppInfo.Version) {
    					throw new UpdateException("更新工具版本不正确。");
    				}
    				System.Collections.Generic.Dictionary<string, object> oldHashes = Json.Get(job, "old_hashes") as System.Collections.Generic.Dictionary<string, object>;
    				if (oldHashes == null || oldHashes.Count != UpdateManifest.AllowedFiles.Length) {
    					throw new UpdateException("回退文件清单不正确。");
    				}
    				// Validating each entry through Hash up front makes a job that lacks any
    				// allowed file fail before waiting or copying.
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					UpdateManifest.Hash(oldHashes, name);
    				}
    				// The helper is a byte copy of the old executable and its config, so both must
    				// hash to the old_hashes values; a different helper or an edited config stops
    				// here.
    				if (HashFile(System.Reflection.Assembly.GetExecutingAssembly().Location, 41943040, System.Threading.CancellationToken.None) != UpdateManifest.Hash(oldHashes, "VelvaVio.exe") ||
    					HashFile(System.Reflection.Assembly.GetExecutingAssembly().Location + ".config", 41943040, System.Threading.CancellationToken.None) != UpdateManifest.Hash(oldHashes, "VelvaVio.exe.config")) {
    					throw new UpdateException("更新工具完整性校验失败。");
    				}
    				UpdateManifest manifest = ReadManifest(stage);
    				if (!manifest.IsNewer) {
    					throw new UpdateException("不允许降级更新。");
    				}
    				VerifyCandidate(stage, manifest);
    				// Bounded by int.MaxValue so the cast to int cannot overflow.
    				int parentPid = (int)UpdateManifest.Integer(job, "parent_pid", int.MaxValue);
    				long parentStarted;
    				// NumberStyles.None accepts digits only, so signs, spaces and separators fail.
    				if (!long.TryParse(Json.Text(job, "parent_started", 30, true), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out parentStarted)) {
    					throw new UpdateException("更新进程标识不正确。");
    				}
    				try {
    					// GetProcessById throws ArgumentException when no process has that id, and the
    					// process reads throw InvalidOperationException once it has exited. The catches
    					// below then treat the helper's parent as already gone; so does another start
    					// time, which means the id now belongs to another process.
    					using (System.Diagnostics.Process parent = System.Diagnostics.Process.GetProcessById(parentPid)) {
    					// Different start times mean the id now belongs to another process, so
    					// neither the module check nor the wait applies. When they match, the
    					// process must be the installation's own executable and gets 60000 ms to
    					// exit.
    					bool sameProcess = parent.StartTime.ToUniversalTime().Ticks == parentStarted;
    					if (sameProcess && !string.Equals(parent.MainModule.FileName, System.IO.Path.Combine(installation, "VelvaVio.exe"), System.StringComparison.OrdinalIgnoreCase)) {
    						throw new UpdateException("等待退出的助手进程不正确。");
    					}
    					if (sameProcess && !parent.WaitForExit(60000)) {
    						throw new UpdateException("助手尚未退出，未开始更新。");
    					}
    					}
    				} catch (System.ArgumentException) {
    				} catch (System.InvalidOperationException) {
    				}
    				// Installation folder and candidate are checked again after the wait, since
    				// either could have changed while the old process was running.
    				UpdatePaths.Installation(installation);
    				VerifyCandidate(stage, manifest);
    				// An installed file that no longer matches old_hashes cancels the update
    				// before any backup or replacement.
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					if (HashFile(System.IO.Path.Combine(installation, name), 41943040, System.Threading.CancellationToken.None) != UpdateManifest.Hash(oldHashes, name)) {
    						throw new UpdateException("安装文件已变化，已取消更新。");
    					}
    				}
    				string backup = System.IO.Path.Combine(stage, "previous");
    				// Each copy uses overwrite false and is hashed, so a previous folder with
    				// stale files fails the update instead of becoming the rollback source.
    				System.IO.Directory.CreateDirectory(backup);
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					System.IO.File.Copy(System.IO.Path.Combine(installation, name), System.IO.Path.Combine(backup, name), false);
    					if (HashFile(System.IO.Path.Combine(backup, name), 41943040, System.Threading.CancellationToken.None) != UpdateManifest.Hash(oldHashes, name)) {
    						throw new UpdateException("旧版本备份校验失败。");
    					}
    				}
    				State(stage, "installing");
    				bool replaced = false;
    				System.Diagnostics.Process child = null;
    				try {
    					// Set before ReplaceSet so a failure partway through, with only some files
    					// replaced, still triggers the rollback.
    					replaced = true;
    					ReplaceSet(System.IO.Path.Combine(stage, "candidate"), installation, null);
    					foreach (UpdateFile file in manifest.Files.Values) {
    						VerifyFile(System.IO.Path.Combine(installation, file.Name), file.Hash, file.Size, System.Threading.CancellationToken.None);
    					}
    					State(stage, "starting");
    					System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
    					start.FileName = System.IO.Path.Combine(installation, "VelvaVio.exe");
    					// The new version receives the stage id and the nonce; its
    					// MarkStartupReady writes ready.json, which Ready polls for below.
    					start.Arguments = "--updated " + id + " " + nonce;
    					start.UseShellExecute = false;
    					start.WorkingDirectory = installation;
    					child = System.Diagnostics.Process.Start(start);
    					System.Diagnostics.Stopwatch startupTimer = System.Diagnostics.Stopwatch.StartNew();
    					bool ready = false;
    					// Polls every 200 ms for up to 45 s and stops early if the new process
    					// exits; an exit after 3 s without ready.json ends the loop with ready
    					// false and leads to rollback.
    					while (startupTimer.ElapsedMilliseconds < 45000) {
    						if (child.HasExited) {
    							break;
    						}
    						if (Ready(stage, nonce, manifest.VersionText)) {
    							ready = true;
    							break;
    						}
    						System.Threading.Thread.Sleep(200);
    					}
    					if (!ready) {
    						throw new UpdateException("新版本未能完成启动。");
    					}
    					State(stage, "complete");
    					// Deletes older finished stages but never this one.
    					PruneCompleted(id);
    				} catch {
    					// A still-running new version is killed and given 10 s to exit; if it
    					// keeps running the update stops here without attempting the rollback.
    					if (child != null && !child.HasExited) {
    						child.Kill();
    						if (!child.WaitForExit(10000)) {
    							throw new UpdateException("请先退出新版本后恢复旧版。");
    						}
    					}
    					// Rollback happens only once replacement began. result.json moves through
    					// rolling_back to rolled_back or rollback_failed, and after a successful
    					// restore the old version is started with --update-rolled-back so
    					// MarkStartupReady shows a notice.
    					if (replaced) {
    						State(stage, "rolling_back");
    						try {
    							Rollback(backup, installation, oldHashes);
    						} catch {
    							State(stage, "rollback_failed");
    							throw;
    						}
    						State(stage, "rolled_back");
    						System.Diagnostics.ProcessStartInfo back = new System.Diagnostics.ProcessStartInfo();
    						back.FileName = System.IO.Path.Combine(installation, "VelvaVio.exe");
    						back.Arguments = "--update-rolled-back";
    						back.UseShellExecute = false;
    						back.WorkingDirectory = installation;
    						System.Diagnostics.Process.Start(back);
    					}
    					throw;
    				} finally {
    					if (child != null) {
    						child.Dispose();
    					}
    				}
    				}
    			}

    			/// <summary>
    			/// Copies the source to a uniquely named temporary file in the target's own folder,
    			/// then swaps it in with File.Replace or File.Move; keeping it on the same volume
    			/// lets the last step be a rename. The finally removes the temporary file only if
    			/// the swap did not consume it, for example when Replace throws.
    			/// </summary>
    			internal static void ReplaceFile(string source, string target) {
    				UpdatePaths.NoLinks(source);
    				UpdatePaths.NoLinks(target);
    				string temporary = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target), ".evnotra-update-" + System.Guid.NewGuid().ToString("N") + ".tmp");
    				try {
    					System.IO.File.Copy(source, temporary, false);
    					if (System.IO.File.Exists(target)) {
    						System.IO.File.Replace(temporary, target, null);
    					} else {
    						System.IO.File.Move(temporary, target);
    					}
    				} finally {
    					if (System.IO.File.Exists(temporary)) {
    						System.IO.File.Delete(temporary);
    					}
    				}
    			}

    			/// <summary>
    			/// Replaces files in AllowedFiles order; checkpoint, when given, gets the count
    			/// done so far, from 1 up to AllowedFiles.Length. A failure leaves earlier files
    			/// replaced and later ones untouched.
    			/// </summary>
    			internal static void ReplaceSet(string source, string target, System.Action<int> checkpoint) {
    				int index = 0;
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					ReplaceFile(System.IO.Path.Combine(source, name), System.IO.Path.Combine(target, name));
    					index++;
    					if (checkpoint != null) {
    						checkpoint(index);
    					}
    				}
    			}

    			/// <summary>
    			/// Checks every backup against the old hashes before touching the installation, so
    			/// a damaged backup aborts without overwriting anything; each restored file is then
    			/// hashed again.
    			/// </summary>
    			internal static void Rollback(string backup, string installation, System.Collections.Generic.Dictionary<string, object> hashes) {
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					if (HashFile(System.IO.Path.Combine(backup, name), 41943040, System.Threading.CancellationToken.None) != UpdateManifest.Hash(hashes, name)) {
    						throw new UpdateException("回退文件校验失败，请保留更新目录。");
    					}
    				}
    				ReplaceSet(backup, installation, null);
    				foreach (string name in UpdateManifest.AllowedFiles) {
    					if (HashFile(System.IO.Path.Combine(installation, name), 41943040, System.Threading.CancellationToken.None) != UpdateManifest.Hash(hashes, name)) {
    						throw new UpdateException("原版本恢复校验失败，请保留更新目录。");
    					}
    				}
    			}

    			/// <summary>
    			/// Returns false instead of throwing for a missing, oversized (over 1024 bytes) or
    			/// unparsable file, so a half-written ready.json just means keep waiting. Nonce and
    			/// version must both match, tying the signal to this job and release.
    			/// </summary>
    			private static bool Ready(string stage, string nonce, string version) {
    				string path = System.IO.Path.Combine(stage, "ready.json");
    				if (!System.IO.File.Exists(path)) {
    					return false;
    				}
    				UpdatePaths.NoLinks(path);
    				if (new System.IO.FileInfo(path).Length > 1024) {
    					return false;
    				}
    				try {
    					System.Collections.Generic.Dictionary<string, object> value = Json.Parse(System.IO.File.ReadAllText(path, Utf8));
    					return Json.Text(value, "nonce", 32, true) == nonce && Json.Text(value, "version", 32, true) == version;
    				} catch {
    					return false;
    				}
    			}

    			/// <summary>
    			/// Runs at assistant startup. For --updated it confirms that the nonce matches,
    			/// that it is the job's installed executable and that it runs the manifest's
    			/// version, verifies the installed files, and only then writes ready.json. Failures
    			/// are swallowed, so the helper gets no signal and rolls back after its timeout.
    			/// </summary>
    			internal static void MarkStartupReady(string[] args) {
    				if (args.Length == 1 && args[0] == "--update-rolled-back") {
    					System.Windows.Forms.MessageBox.Show("新版本启动未完成，已恢复原版本。可在版本更新中重试。", "\u7530\u56ed\u52a9\u624b", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
    					return;
    				}
    				if (args.Length != 3 || args[0] != "--updated") {
    					return;
    				}
    				try {
    					string stage = UpdatePaths.Stage(args[1]);
    					System.Collections.Generic.Dictionary<string, object> job = ReadJob(stage);
    					string nonce = Json.Text(job, "nonce", 32, true);
    					string installation = Json.Text(job, "installation", 1024, true);
    					// The nonce from job.json must equal the argument, so a stale or guessed
    					// command line does nothing.
    					if (nonce != args[2] || !string.Equals(System.Reflection.Assembly.GetExecutingAssembly().Location, System.IO.Path.Combine(installation, "VelvaVio.exe"), System.StringComparison.OrdinalIgnoreCase)) {
    						return;
    					}
    					UpdateManifest manifest = ReadManifest(stage);
    					if (manifest.VersionText != AppInfo.Version) {
    						return;
    					}
    					foreach (UpdateFile file in manifest.Files.Values) {
    						VerifyFile(System.IO.Path.Combine(installation, file.Name), file.Hash, file.Size, System.Threading.CancellationToken.None);
    					}
    					WriteJson(System.IO.Path.Combine(stage, "ready.json"), new System.Collections.Generic.Dictionary<string, object> {
    						{"nonce", nonce},
    						{"version", AppInfo.Version}
    					});
    				} catch {
    				}
    			}

    			/// <summary>
    			/// Keeps the current stage and the most recently written finished stage and deletes
    			/// other finished ones; stages in other states or not named as N-format GUIDs stay.
    			/// Finished stages written at times 1, 5 and 9 sort as 9, 5, 1, and Skip(1) keeps 9
    			/// and deletes 5 and 1. Any error stops pruning silently.
    			/// </summary>
    			private static void PruneCompleted(string current) {
    				try {
    					System.Collections.Generic.List<System.IO.DirectoryInfo> completed = new System.Collections.Generic.List<System.IO.DirectoryInfo>();
    					foreach (System.IO.DirectoryInfo directory in new System.IO.DirectoryInfo(UpdatePaths.Root).GetDirectories()) {
    						if (directory.Name == current) {
    							continue;
    						}
    						System.Guid id;
    						if (!System.Guid.TryParseExact(directory.Name, "N", out id)) {
    							continue;
    						}
    						string result = System.IO.Path.Combine(directory.FullName, "result.json");
    						UpdatePaths.NoLinks(result);
    						if (!System.IO.File.Exists(result) || new System.IO.FileInfo(result).Length > 1024) {
    							continue;
    						}
    						string state = Json.Text(Json.Parse(System.IO.File.ReadAllText(result, Utf8)), "state", 32, true);
    						if (state == "complete" || state == "rolled_back") {
    							completed.Add(directory);
    						}
    					}
    					foreach (System.IO.DirectoryInfo directory in System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderByDescending(completed, delegate(System.IO.DirectoryInfo x) { return x.LastWriteTimeUtc; }), 1)) {
    						UpdatePaths.DeleteStage(directory.Name);
    					}
    				} catch {
    				}
    			}

    			/// <summary>
    			/// No byte order mark on write, and throwOnInvalidBytes true so reading malformed
    			/// UTF-8 throws instead of substituting characters, which makes the JSON readers
    			/// fail rather than parse altered text.
    			/// </summary>
    			private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    }
}
