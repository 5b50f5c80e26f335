/*
 * Runs four groups of updater checks in a fresh temporary folder: signed-notice parsing, archive
 * extraction, file replacement with rollback, and stage-path handling. Notices and Packages share
 * one pair of throwaway RSA keys. The helpers build a notice as a release would: Payload assembles
 * the members, Bytes serializes them without a byte-order mark, Sign signs those exact bytes and
 * Envelope wraps payload and signature in Base64. Zip builds archives in memory from entry specs,
 * so each case controls names, contents and attributes. Run deletes the work folder whether or not
 * a group fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GarnoRa {
    /// <summary>
    /// Offline checks of the updater's own rules. The maker's private key is not part of the
    /// project, so every notice here is signed with an RSA key the test creates and verified with
    /// its public half through the same UpdateManifest.Parse the updater uses.
    /// </summary>
    internal static class UpdaterTests {
        /// <summary>
        /// Static and shared across runs. Run clears it first, so only the current run's lines are
        /// returned.
        /// </summary>
        private static readonly List<string> results = new List<string>();
        private static void Check(bool value, string message) { if (!value) throw new Exception(message); }
        private static void Throws<TException>(Action action) where TException : Exception {
            try { action(); }
            catch (TException) { return; }
            throw new Exception("expected " + typeof(TException).Name);
        }
        /// <summary>
        /// A failure is rethrown with the test name, so Run stops at the first failure.
        /// </summary>
        private static void Test(string name, Action action) {
            try { action(); results.Add("PASS " + name); }
            catch (Exception ex) { throw new Exception("FAIL " + name, ex); }
        }

        /// <summary>
        /// symlink from libc returns 0 on success. It is called only when the platform reports Unix
        /// or macOS.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string link);

        /// <summary>
        /// Returns the PASS lines, each ending in CRLF.
        /// </summary>
        internal static string Run() {
            results.Clear();
            // A new GUID per run keeps runs apart and lets the finally block remove the whole tree
            // at once.
            string work = Path.Combine(Path.GetTempPath(), "velvavio-updater-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try {
                // other signs notices that must fail verification against the public half of key.
                using (RSACryptoServiceProvider key = NewKey(2048))
                using (RSACryptoServiceProvider other = NewKey(2048)) {
                    // false exports only the public parameters, which is all that Parse receives.
                    string publicKey = key.ToXmlString(false);
                    Notices(key, other, publicKey);
                    Packages(key, publicKey, work);
                }
                // Replacement and Paths need no keys, so they run after the keys are disposed.
                Replacement(work);
                Paths(work);
            } finally {
                // Cleanup errors are swallowed so that they cannot replace a test failure or a
                // passing result.
                try { Directory.Delete(work, true); } catch { }
            }
            // Three passing groups give three PASS lines, each followed by CRLF. A failure never
            // reaches this point.
            return string.Join("\r\n", results.ToArray()) + "\r\n";
        }

        private static void Notices(RSACryptoServiceProvider key, RSACryptoServiceProvider other, string publicKey) {
            // These bytes only serve as the archive whose size and digest the notice records.
            // Nothing is downloaded.
            byte[] archive = Encoding.ASCII.GetBytes("fixture archive bytes");
            Test("a notice signed with the test key parses into version, notes, archive and the four files", () => {
                var payload = Payload("1.8.0", archive, Files());
                string text = Sign(payload, key);
                UpdateManifest manifest = UpdateManifest.Parse(text, publicKey);
                // 1.8.0 is above this build's 1.7.0, so IsNewer must hold.
                Check(manifest.VersionText == "1.8.0" && manifest.Version == new Version(1, 8, 0) && manifest.IsNewer, "version");
                Check(manifest.ArchiveName == "VelvaVio-1.8.0.zip" && manifest.ArchiveSize == archive.Length && manifest.ArchiveHash == Sha(archive), "archive");
                // The download path is derived from the archive name, which in turn comes from the
                // version.
                Check(manifest.DownloadUri.AbsolutePath == "/assets/downloads/VelvaVio-1.8.0.zip", "download address");
                Check(manifest.Notes.SequenceEqual(new[] { "修复连接状态显示", "改进击杀音效" }), "notes");
                Check(manifest.Files.Count == 4 && UpdateManifest.AllowedFiles.All(name => manifest.Files.ContainsKey(name)), "file list");
                foreach (var file in Files()) Check(manifest.Files[file.Key].Size == file.Value.Length && manifest.Files[file.Key].Hash == Sha(file.Value), "file " + file.Key);
                // The signed text is kept whole, so Download and Apply can verify it again.
                Check(manifest.SignedText == text, "signed text");
            });
            Test("a wrong signature or key, product, archive name or file list is refused", () => {
                var good = Payload("1.8.0", archive, Files());
                // One flipped signature byte, and a notice signed with another key.
                byte[] signature = Convert.FromBase64String((string)Json.Parse(Sign(good, key))["signature"]);
                signature[17] ^= 0x40;
                Throws<UpdateException>(() => UpdateManifest.Parse(Envelope(Bytes(good), signature), publicKey));
                // Signed with other but verified with the public half of key.
                Throws<UpdateException>(() => UpdateManifest.Parse(Sign(good, other), publicKey));
                // With copies the payload, so good stays unchanged for the cases that follow.
                Throws<UpdateException>(() => UpdateManifest.Parse(Sign(With(good, "product", "OtherAssistant"), key), publicKey));
                // The archive name is bound to the version.
                Throws<UpdateException>(() => UpdateManifest.Parse(Sign(With(good, "archive", "VelvaVio-1.9.0.zip"), key), publicKey));
                // File list: one file missing, and an unknown file in place of a known one.
                var files = Files();
                Throws<UpdateException>(() => UpdateManifest.Parse(Sign(With(good, "files", Rows(files).Take(3).ToArray()), key), publicKey));
                Throws<UpdateException>(() => UpdateManifest.Parse(Sign(With(good, "files", Rows(files).Take(3).Concat(new[] { Row("evil.dll", archive) }).ToArray()), key), publicKey));
            });
        }

        private static void Packages(RSACryptoServiceProvider key, string publicKey, string work) {
            Test("Extract takes a good package and refuses a changed archive, unsafe or oversized entries and a wrong version", () => {
                // The package executable is this build itself, whose version resource says
                // 田园助手 1.7.0, so the notice is for 1.7.0.
                var files = Files();
                // The running assembly's bytes replace the fixture executable so that Extract can
                // read a real version resource.
                files["VelvaVio.exe"] = File.ReadAllBytes(Assembly.GetExecutingAssembly().Location);
                int run = 0;
                // Each call returns a new folder name (extract-1, extract-2 and so on), because
                // Extract refuses a destination that exists.
                Func<string> destination = () => Path.Combine(work, "extract-" + (++run).ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Each package gets a notice signed over its own bytes, so only the entry rules
                // decide below.
                Func<byte[], Dictionary<string, byte[]>, string, UpdateManifest> notice = (zip, signedFiles, version) => {
                    // Every notice overwrites the same package.zip, which is the archive path
                    // passed to Extract below.
                    File.WriteAllBytes(Path.Combine(work, "package.zip"), zip);
                    return UpdateManifest.Parse(Sign(Payload(version, zip, signedFiles), key), publicKey);
                };
                string archive = Path.Combine(work, "package.zip");

                // All four files, each under its own name, with a notice whose sizes and digests
                // match.
                byte[] good = Zip(files.Select(file => Entry(file.Key, file.Value)).ToArray());
                UpdateManifest manifest = notice(good, files, "1.7.0");
                string target = destination();
                AssistantUpdater.Extract(manifest, archive, target, CancellationToken.None);
                foreach (var file in files) Check(File.ReadAllBytes(Path.Combine(target, file.Key)).SequenceEqual(file.Value), "extracted " + file.Key);
                // Exactly the four signed files must appear, with nothing else beside them.
                Check(Directory.GetFileSystemEntries(target).Length == 4, "extra extracted entries");
                // A destination that already exists is never reused.
                Throws<UpdateException>(() => AssistantUpdater.Extract(manifest, archive, target, CancellationToken.None));
                // The archive is checked against the signed digest before it is opened.
                File.WriteAllBytes(archive, good.Select((b, i) => i == good.Length / 2 ? (byte)(b ^ 1) : b).ToArray());
                Throws<UpdateException>(() => AssistantUpdater.Extract(manifest, archive, destination(), CancellationToken.None));

                // Keeps all four entries but renames the README entry to the given name.
                Func<string, ZipEntrySpec[]> replacing = name => files.Select(file => file.Key == "README.txt" ? Entry(name, file.Value) : Entry(file.Key, file.Value)).ToArray();
                // A path outside the folder.
                Throws<UpdateException>(() => AssistantUpdater.Extract(notice(Zip(replacing("../README.txt")), files, "1.7.0"), archive, destination(), CancellationToken.None));
                // A repeated entry in place of a missing one.
                Throws<UpdateException>(() => AssistantUpdater.Extract(notice(Zip(files.Where(file => file.Key != "OFL.txt").Select(file => Entry(file.Key, file.Value)).Concat(new[] { Entry("README.txt", files["README.txt"]) }).ToArray()), files, "1.7.0"), archive, destination(), CancellationToken.None));
                // An entry recorded as a Unix symbolic link (mode 0120777).
                var link = files.Select(file => Entry(file.Key, file.Value)).ToArray(); link[3].Attributes = 0xA1FF << 16;
                Throws<UpdateException>(() => AssistantUpdater.Extract(notice(Zip(link), files, "1.7.0"), archive, destination(), CancellationToken.None));
                // An entry larger than its signed size.
                var smaller = new Dictionary<string, byte[]>(files); smaller["README.txt"] = files["README.txt"].Take(files["README.txt"].Length - 1).ToArray();
                Throws<UpdateException>(() => AssistantUpdater.Extract(notice(good, smaller, "1.7.0"), archive, destination(), CancellationToken.None));
                // The executable's own version resource must match the signed version.
                Throws<UpdateException>(() => AssistantUpdater.Extract(notice(good, files, "1.8.0"), archive, destination(), CancellationToken.None));
            });
        }

        private static void Replacement(string work) {
            Test("ReplaceSet swaps the four files in order and Rollback restores the verified backup", () => {
                // Three folders: the current installation, a backup of it, and a set of new
                // candidate files.
                string installation = Path.Combine(work, "installation"), backup = Path.Combine(work, "previous"), candidate = Path.Combine(work, "candidate");
                Directory.CreateDirectory(installation); Directory.CreateDirectory(backup); Directory.CreateDirectory(candidate);
                var hashes = new Dictionary<string, object>();
                foreach (string name in UpdateManifest.AllowedFiles) {
                    byte[] old = Encoding.UTF8.GetBytes("old " + name), next = Encoding.UTF8.GetBytes("new version of " + name);
                    File.WriteAllBytes(Path.Combine(installation, name), old);
                    File.WriteAllBytes(Path.Combine(backup, name), old);
                    File.WriteAllBytes(Path.Combine(candidate, name), next);
                    // The hashes record the backup contents that Rollback has to verify before it
                    // restores anything.
                    hashes[name] = Sha(old);
                }
                var checkpoints = new List<int>();
                // checkpoints.Add receives each checkpoint. The test expects 1 to 4 in order, one
                // per file.
                AssistantUpdater.ReplaceSet(candidate, installation, checkpoints.Add);
                Check(checkpoints.SequenceEqual(new[] { 1, 2, 3, 4 }), "checkpoints");
                foreach (string name in UpdateManifest.AllowedFiles) Check(File.ReadAllText(Path.Combine(installation, name)) == "new version of " + name, "not replaced " + name);
                AssistantUpdater.Rollback(backup, installation, hashes);
                foreach (string name in UpdateManifest.AllowedFiles) Check(File.ReadAllText(Path.Combine(installation, name)) == "old " + name, "not restored " + name);
                // No temporary copy from the swap or the restore may remain, so exactly the four
                // files must be left.
                Check(Directory.GetFiles(installation).Length == 4, "temporary files left behind");
                // A backup that no longer matches the recorded hashes is refused before anything
                // in the installation is touched.
                AssistantUpdater.ReplaceSet(candidate, installation, null);
                File.WriteAllText(Path.Combine(backup, "OFL.txt"), "changed backup");
                Throws<UpdateException>(() => AssistantUpdater.Rollback(backup, installation, hashes));
                foreach (string name in UpdateManifest.AllowedFiles) Check(File.ReadAllText(Path.Combine(installation, name)) == "new version of " + name, "partial rollback " + name);
                // An installation folder missing one of the four files is refused.
                File.Delete(Path.Combine(installation, "OFL.txt"));
                // Installation must refuse a folder that lacks one of the required files.
                Throws<UpdateException>(() => UpdatePaths.Installation(installation));
            });
        }

        private static void Paths(string work) {
            Test("UpdatePaths refuses stage ids that are not GUIDs, refuses links and deletes stages without following links", () => {
                string id = Guid.NewGuid().ToString("N");
                // A valid id maps to Root joined with the id.
                Check(UpdatePaths.Stage(id) == Path.Combine(UpdatePaths.Root, id), "stage path");
                Guid sample = Guid.NewGuid();
                // Only the plain 32-hex-digit form passes. Null, dot-dot, a traversal, the
                // hyphenated form and a string ending in a non-hex letter are all refused.
                foreach (string bad in new[] { null, "..", "../" + id, sample.ToString("D"), id.Substring(0, 31) + "g" })
                    Throws<UpdateException>(() => UpdatePaths.Stage(bad));
                // A stage folder and its contents are removed.
                string stage = UpdatePaths.Stage(id);
                // Creates the stage folder that DeleteStage removes later on.
                UpdatePaths.PrivateDirectory(stage);
                try {
                    Directory.CreateDirectory(Path.Combine(stage, "candidate"));
                    File.WriteAllText(Path.Combine(stage, "candidate", "README.txt"), "staged");
                    File.WriteAllText(Path.Combine(stage, "job.json"), "{}");
                    string outside = Path.Combine(work, "outside");
                    Directory.CreateDirectory(outside);
                    File.WriteAllText(Path.Combine(outside, "keep.txt"), "keep");
                    // The link cases run only where the platform reports Unix or macOS.
                    bool links = Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
                    if (links) {
                        // Links are made only where an unprivileged process can make them; on
                        // Windows the same rules run through the reparse-point attribute.
                        string linked = Path.Combine(work, "linked");
                        Check(symlink(outside, linked) == 0, "test link not created");
                        // NoLinks must refuse the link itself and also a path that passes through
                        // it.
                        Throws<UpdateException>(() => UpdatePaths.NoLinks(linked));
                        Throws<UpdateException>(() => UpdatePaths.NoLinks(Path.Combine(linked, "keep.txt")));
                        // A file link inside candidate and a folder link standing in for previous
                        // both point outside the stage.
                        Check(symlink(Path.Combine(outside, "keep.txt"), Path.Combine(stage, "candidate", "OFL.txt")) == 0, "test file link not created");
                        Check(symlink(outside, Path.Combine(stage, "previous")) == 0, "test folder link not created");
                    }
                    // A path whose folders do not exist yet contains no link and must pass.
                    UpdatePaths.NoLinks(Path.Combine(stage, "not-yet", "file"));
                    UpdatePaths.DeleteStage(id);
                    Check(!Directory.Exists(stage), "stage not deleted");
                    // keep.txt surviving shows that DeleteStage removed the links and not the
                    // files they point to.
                    Check(File.ReadAllText(Path.Combine(outside, "keep.txt")) == "keep", "deleting a stage followed a link");
                } finally {
                    // Removes the stage if a check failed before DeleteStage ran. Errors here are
                    // ignored.
                    try { if (Directory.Exists(stage)) UpdatePaths.DeleteStage(id); } catch { }
                }
            });
        }

        private static RSACryptoServiceProvider NewKey(int bits) {
            // With PersistKeyInCsp set to false, the generated key is not kept in the machine's
            // key store.
            return new RSACryptoServiceProvider(bits) { PersistKeyInCsp = false };
        }

        private static string Sha(byte[] data) {
            // Gives 64 lowercase hex characters, the form that is compared with the hashes in the
            // manifest.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Small stand-ins for the three text files of a release; the executable is replaced
        /// where a real one is needed.
        /// </summary>
        private static Dictionary<string, byte[]> Files() {
            return new Dictionary<string, byte[]>(StringComparer.Ordinal) {
                { "VelvaVio.exe", Encoding.ASCII.GetBytes("MZ fixture executable") },
                { "VelvaVio.exe.config", Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><configuration />") },
                { "README.txt", Encoding.UTF8.GetBytes("田园助手 fixture readme") },
                { "OFL.txt", Encoding.UTF8.GetBytes("fixture font note") }
            };
        }

        private static Dictionary<string, object> Row(string name, byte[] content) {
            // The size and sha256 come from the content, so a row is valid for whatever name it is
            // given.
            return new Dictionary<string, object> { { "name", name }, { "size", content.Length }, { "sha256", Sha(content) } };
        }

        private static Dictionary<string, object>[] Rows(Dictionary<string, byte[]> files) {
            return files.Select(file => Row(file.Key, file.Value)).ToArray();
        }

        /// <summary>
        /// The nine members of a release notice.
        /// </summary>
        private static Dictionary<string, object> Payload(string version, byte[] archive, Dictionary<string, byte[]> files) {
            // The archive name follows the version, so changing only version or only archive
            // breaks the match.
            return new Dictionary<string, object> {
                { "schema_version", 1 },
                { "product", "VelvaVio" },
                { "creator", "MiteRio" },
                { "version", version },
                { "archive", "VelvaVio-" + version + ".zip" },
                { "archive_size", archive.Length },
                { "archive_sha256", Sha(archive) },
                { "notes", new[] { "修复连接状态显示", "改进击杀音效" } },
                { "files", Rows(files) }
            };
        }

        private static Dictionary<string, object> With(Dictionary<string, object> payload, string name, object value) {
            // A shallow copy: only the named top-level member is replaced, and nested arrays stay
            // shared with the original.
            var copy = new Dictionary<string, object>(payload);
            copy[name] = value;
            return copy;
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark, so the signed bytes are exactly the JSON
        /// text.
        /// </summary>
        private static byte[] Bytes(Dictionary<string, object> payload) { return new UTF8Encoding(false).GetBytes(Json.Serializer.Serialize(payload)); }

        private static string Sign(Dictionary<string, object> payload, RSACryptoServiceProvider key) {
            byte[] bytes = Bytes(payload);
            // Signs with SHA-256, chosen by its OID.
            return Envelope(bytes, key.SignData(bytes, CryptoConfig.MapNameToOID("SHA256")));
        }

        private static string Envelope(byte[] payload, byte[] signature) {
            // The signature covers the decoded payload bytes, not the envelope around them.
            return Json.Serializer.Serialize(new Dictionary<string, object> {
                { "schema_version", 1 },
                { "payload", Convert.ToBase64String(payload) },
                { "signature", Convert.ToBase64String(signature) }
            });
        }

        /// <summary>
        /// An Attributes value of 0 leaves the entry's default external attributes.
        /// </summary>
        private sealed class ZipEntrySpec { public string Name; public byte[] Content; public int Attributes; }

        private static ZipEntrySpec Entry(string name, byte[] content) { return new ZipEntrySpec { Name = name, Content = content }; }

        private static byte[] Zip(params ZipEntrySpec[] entries) {
            using (MemoryStream memory = new MemoryStream()) {
                // leaveOpen keeps the memory stream usable after the archive is disposed.
                // Disposing the archive writes its central directory, so ToArray has to come after
                // the inner using.
                using (ZipArchive zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) {
                    foreach (ZipEntrySpec spec in entries) {
                        ZipArchiveEntry entry = zip.CreateEntry(spec.Name, CompressionLevel.Optimal);
                        if (spec.Attributes != 0) entry.ExternalAttributes = spec.Attributes;
                        using (Stream output = entry.Open()) output.Write(spec.Content, 0, spec.Content.Length);
                    }
                }
                return memory.ToArray();
            }
        }
    }
}
