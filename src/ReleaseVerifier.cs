using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;

namespace GarnoRa
{
    internal sealed class ReleaseVerificationException : Exception
    {
        public ReleaseVerificationException(string message) : base(message) {}
    }

    internal sealed class ReleaseManifest
    {
        public string ExeHash;
        public string ConfigHash;
        public string ZipHash;

        public static ReleaseManifest Parse(string text)
        {
            // The strict encoder throws on unpaired surrogates. The 16384-byte cap matches the
            // read limit in Fetch.
            if (text == null || new UTF8Encoding(false, true).GetByteCount(text) > 16384) throw new FormatException("版本信息超出限制。");
            Dictionary<string, object> manifest = Json.Parse(text);
            if (Json.Number(manifest, "schema_version") != 1
                || Json.Text(manifest, "product", 64, true) != ReleaseVerifier.Product
                || Json.Text(manifest, "creator", 64, true) != ReleaseVerifier.Creator
                || Json.Text(manifest, "version", 32, true) != ReleaseVerifier.Version)
                throw new ReleaseVerificationException("当前版本与官方版本不一致，请从官网重新下载田园助手。");
            return new ReleaseManifest { ExeHash = Hash(manifest, "exe_sha256"), ConfigHash = Hash(manifest, "config_sha256"), ZipHash = Hash(manifest, "zip_sha256") };
        }
        private static string Hash(Dictionary<string, object> value, string key)
        {
            string hash = Json.Text(value, key, 64, true);
            if (hash.Length != 64 || !hash.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) throw new FormatException("版本摘要格式不正确。");
            return hash.ToLowerInvariant();
        }
        public void VerifyHashes(string exeHash, string configHash)
        {
            if (!string.Equals(ExeHash, exeHash, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(ConfigHash, configHash, StringComparison.OrdinalIgnoreCase))
                throw new ReleaseVerificationException("文件校验未通过，请从官网重新下载并完整解压田园助手。");
        }
    }

    internal static class ReleaseVerifier
    {
        internal const string Product = AppInfo.Product, Creator = "MiteRio", Version = AppInfo.Version;
        internal const string ManifestUrl = AppInfo.ReleaseManifestUrl;
        private const int ExeLimit = 26214400, ConfigLimit = 65536;
        public static void VerifyCurrentInstallation(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                using (FileStream exe = File.Open(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream cfg = File.Open(assemblyPath + ".config", FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Both files stay open with FileShare.Read until the comparison finishes, so
                    // other processes cannot write them in between.
                    string exeHash = HashStream(exe, ExeLimit, cancellation);
                    string configHash = HashStream(cfg, ConfigLimit, cancellation);
                    ReleaseManifest manifest = ReleaseManifest.Parse(Fetch(cancellation)); cancellation.ThrowIfCancellationRequested();
                    manifest.VerifyHashes(exeHash, configHash);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (ReleaseVerificationException) { throw; }
            catch (WebException)
            {
                // The request may have been aborted by cancellation, so cancellation is checked
                // again here. That way it surfaces as OperationCanceledException instead of a
                // network message.
                cancellation.ThrowIfCancellationRequested();
                throw new ReleaseVerificationException("暂时无法连接官方校验服务，请检查网络后重试。");
            }
            catch (TimeoutException)
            {
                cancellation.ThrowIfCancellationRequested();
                throw new ReleaseVerificationException("官方校验超时，请稍后重试。");
            }
            catch (IOException)
            {
                cancellation.ThrowIfCancellationRequested();
                throw new ReleaseVerificationException("无法完成文件校验，请确认软件已完整解压且网络正常后重试。");
            }
            catch (UnauthorizedAccessException)
            {
                throw new ReleaseVerificationException("无法读取程序文件，请将官方软件完整解压到可读取的文件夹后重试。");
            }
            catch (Exception)
            {
                cancellation.ThrowIfCancellationRequested();
                throw new ReleaseVerificationException("官方版本校验未通过，请检查网络或从官网重新下载田园助手。");
            }
        }
        private static string Fetch(CancellationToken cancellation)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppInfo.Site(ManifestUrl));
            HttpSafety.Configure(request); request.Method = "GET";
            using (RequestDeadline deadline = new RequestDeadline(cancellation, request.Abort, 10000))
            {
                // Only 200 is accepted, and the body is read under the same 16384-byte limit Parse
                // enforces.
                try { using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { deadline.Check(); if (response.StatusCode != HttpStatusCode.OK) throw new ReleaseVerificationException("官方校验服务暂不可用，请稍后重试。"); return HttpSafety.ReadJson(response, request.RequestUri, 16384, deadline.Check); } }
                catch (WebException exception) { if (exception.Response != null) exception.Response.Dispose(); deadline.Check(); throw; }
                catch (IOException) { deadline.Check(); throw; }
            }
        }
        internal static string HashStream(Stream input, int maximum, CancellationToken cancellation)
        {
            if (input == null || maximum < 1) throw new ArgumentException("文件限制无效。");
            // Seekable streams are rejected up front by length. Non-seekable ones rely on the
            // running total in the loop below.
            if (input.CanSeek && (input.Length < 1 || input.Length > maximum)) throw new ReleaseVerificationException("程序文件缺失或大小异常，请从官网重新下载并完整解压。");
            using (SHA256 sha256 = SHA256.Create())
            {
                // One 64 KiB buffer serves both files, whatever their limit.
                byte[] bytes = new byte[ConfigLimit]; int total = 0;
                while (true)
                {
                    // At most one byte more than the remaining allowance is requested, so an
                    // oversized stream is caught as soon as it passes the limit instead of being
                    // read to the end. For example, with maximum 65536 and total 65536 only 1 byte
                    // is asked for, and any byte read makes total 65537 and throws.
                    cancellation.ThrowIfCancellationRequested(); int read = input.Read(bytes, 0, Math.Min(bytes.Length, maximum - total + 1)); cancellation.ThrowIfCancellationRequested();
                    if (read == 0) break;
                    total += read;
                    if (total > maximum) throw new ReleaseVerificationException("程序文件超出预期大小，请从官网重新下载。");
                    sha256.TransformBlock(bytes, 0, read, bytes, 0);
                }
                if (total == 0) throw new ReleaseVerificationException("程序文件为空，请从官网重新下载。");
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                // 64 lowercase hex characters, the same form Hash returns from the manifest.
                return BitConverter.ToString(sha256.Hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
