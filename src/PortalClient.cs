/*
 * Signs a desktop assistant into a website account over cookie-based HTTP, then reads and writes
 * account, dogtag, horn, notification, match and event data for it. Each sign-in gets a fresh
 * SessionState holding cookies, CSRF token, SteamId and account, and clearing replaces the object,
 * so reference identity marks a session generation. Calls capture the session at the start, send
 * with that session's cookies, and call EnsureCurrent before publishing, so a superseded reply
 * becomes OperationCanceledException. Every read or swap of the state field and of the in-flight
 * request set happens under one lock. Authenticated calls fail with a 401 ApiException until Login
 * has published an account.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GarnoRa
{
    // Owns the only mutable association between the desktop and one signed-in
    // site account.  The request helpers intentionally remain synchronous and
    // return/parse fully-owned immutable strings, so UI editors cannot retain a
    // live Dictionary, List, Uri, stream, or response object across threads.
    internal sealed class PortalClient
    {
        public const string Origin = "https://companion.example";
        internal const string LoginPath = "/api/companion/auth/login";
        internal const string LogoutPath = "/api/companion/auth/logout";
        internal const string AccountPath = "/api/companion/account";
        internal const string DogtagPath = "/api/companion/dogtag";
        internal const string DogtagPreferencesPath = "/api/companion/dogtag/preferences";
        internal const string HornPath = "/api/companion/dogtag/horn";
        internal const string MatchesPath = "/api/account/matches?limit=20";

        /// <summary>
        /// One sign-in generation. Cookies is created with each instance, so replacing the object
        /// also starts an empty cookie jar; the other fields are filled in by Login and later
        /// updates.
        /// </summary>
        private sealed class SessionState
        {
            public string Csrf;
            public string SteamId;
            public string DisplayName;
            public AssistantAccount Account;
            public readonly CookieContainer Cookies = new CookieContainer();
        }

        /// <summary>
        /// Swapped for a new object rather than reset, so code holding an older reference can use
        /// ReferenceEquals to detect that a logout or login happened.
        /// </summary>
        private SessionState state = new SessionState();
        /// <summary>
        /// Requests in Send or StreamEvents, added before they start and removed in finally blocks
        /// so Abort can reach them; guarded by sync like state.
        /// </summary>
        private readonly HashSet<HttpWebRequest> activeRequests = new HashSet<HttpWebRequest>();
        private readonly object sync = new object();
        /// <summary>
        /// When set, Send returns this function's result for the path, body and token instead of
        /// making an HTTP request, so no cookies, headers or request tracking are involved.
        /// </summary>
        private readonly Func<string, string, CancellationToken, string> testTransport;

        public PortalClient()
        {
        }

        internal PortalClient(Func<string, string, CancellationToken, string> transport)
        {
            this.testTransport = transport;
        }

        // These are deliberately read-only. Requests work on a private
        // SessionState snapshot, so a late response from an old login can never
        // be substituted for the current site identity.
        public string SteamId { get { lock (sync) return state.SteamId; } }
        public string DisplayName { get { lock (sync) return state.DisplayName; } }
        public AssistantAccount AccountInfo { get { lock (sync) return state.Account; } }

        public bool Authenticated
        {
            get
            {
                lock (sync) return state.Account != null && Json.IsSteamId(state.SteamId);
            }
        }

        /// <summary>
        /// Aborts every tracked request from any generation, which makes their blocked calls fail
        /// and leave through the catch paths of Send or StreamEvents.
        /// </summary>
        public void Abort()
        {
            lock (sync)
            {
                foreach (HttpWebRequest request in activeRequests) request.Abort();
            }
        }

        /// <summary>
        /// Abort runs while sync is held, which works because C# locks are re-entrant, so no
        /// request can be added between the abort and the swap to an empty session.
        /// </summary>
        public void Clear()
        {
            lock (sync)
            {
                Abort();
                state = new SessionState();
            }
        }

        /// <summary>
        /// Clears only if expected is still current, so a late failure from an older session cannot
        /// wipe a newer login.
        /// </summary>
        private void ClearIfCurrent(SessionState expected)
        {
            lock (sync)
            {
                if (ReferenceEquals(state, expected)) Clear();
            }
        }

        // All model, auth-state, and error-mutation paths use this session
        // snapshot, so logout/login cannot let a predecessor be mutated.
        private SessionState Current(bool authenticated = true)
        {
            lock (sync)
            {
                // With authenticated true, a missing account or invalid SteamId raises a 401
                // ApiException; with false the object is returned as is, as Login and Logout need.
                // The reference returned is the live object, not a copy.
                if (authenticated && (state.Account == null || !Json.IsSteamId(state.SteamId)))
                    throw new ApiException(401, "请重新登录。", null);
                return state;
            }
        }

        /// <summary>
        /// A reply that outlived its session therefore reaches callers as a cancellation, which
        /// IsRecoverable accepts.
        /// </summary>
        private void EnsureCurrent(SessionState expected)
        {
            lock (sync)
            {
                if (!ReferenceEquals(state, expected))
                    throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Clears any session, then works on the fresh object from Current(false): fetches a CSRF
        /// token, posts the credentials, checks scope and bound SteamId, loads the account for that
        /// SteamId, and only then publishes SteamId, name and account together. Validation runs
        /// after Clear, so bad credentials still end the previous session.
        /// </summary>
        public void Login(string username, string password, CancellationToken cancellation)
        {
            Clear();
            SessionState current = Current(false);
            bool created = false;
            try
            {
                ValidateCredentials(username, password);
                Dictionary<string, object> csrf =
                    Json.Parse(Send(current, "/api/session", null, cancellation));
                current.Csrf = Json.Text(csrf, "csrf_token", 512, true);

                string body = Json.Serializer.Serialize(
                    new { username = username, password = password, remember = false, protocol_version = 2 });
                Dictionary<string, object> response =
                    Json.Parse(Send(current, LoginPath, body, cancellation));
                // Refresh CSRF from the login response.  The site may rotate it,
                // and using a stale value would make the following steps fail.
                current.Csrf = Json.Text(response, "csrf_token", 512, true);
                AssistantAccount.RequireScope(response);
                // created becomes true only after RequireScope returns, so a reply lacking the
                // scope is not followed by a logout attempt.
                created = true;
                string expectedSteam = AssistantAccount.BoundSteam(response);

                AssistantAccount account = AssistantAccount.Parse(
                    Send(current, AccountPath, null, cancellation), expectedSteam);
                // A response for an old username may finish after Logout.  Never
                // publish its state once another session has won.
                cancellation.ThrowIfCancellationRequested();
                EnsureCurrent(current);
                // The check outside the lock fails fast; the repeat inside makes check and writes
                // one step that Clear, which also takes sync, cannot interleave.
                lock (sync)
                {
                    EnsureCurrent(current);
                    current.SteamId = expectedSteam;
                    current.DisplayName = account.DisplayName;
                    current.Account = account;
                }
            }
            catch
            {
                // If a created cookie session was never published, try to revoke
                // it with its still-valid Origin/CSRF pair.
                if (created)
                {
                    // Best effort: errors are swallowed so the original exception is the one
                    // rethrown.
                    try { Send(current, LogoutPath, "{}", cancellation); }
                    catch { }
                }
                ClearIfCurrent(current);
                throw;
            }
        }

        /// <summary>
        /// Reloads the account for the stored SteamId and stores it if the session is unchanged. A
        /// reauthentication ApiException or an IdentityException signs out locally; other failures,
        /// such as transport errors, keep the session.
        /// </summary>
        public AssistantAccount RefreshAccount(CancellationToken cancellation)
        {
            SessionState current = Current(true);
            try
            {
                string response = Send(current, AccountPath, null, cancellation);
                AssistantAccount account = AssistantAccount.Parse(response, current.SteamId);
                EnsureCurrent(current);
                lock (sync)
                {
                    EnsureCurrent(current);
                    current.Account = account;
                    current.DisplayName = account.DisplayName;
                }
                return account;
            }
            catch (ApiException exception)
            {
                if (exception.RequiresReauthentication) ClearIfCurrent(current);
                throw;
            }
            catch (IdentityException)
            {
                ClearIfCurrent(current);
                throw;
            }
        }

        /// <summary>
        /// Parses the reply against the cached account and, if the session is still current, stores
        /// the account DogtagData carries, so both reading and saving refresh it.
        /// </summary>
        private DogtagData ReadDogtag(
            SessionState current, string path, string body, CancellationToken cancellation)
        {
            DogtagData value = DogtagData.Parse(
                Send(current, path, body, cancellation), current.Account);
            EnsureCurrent(current);
            lock (sync)
            {
                EnsureCurrent(current);
                current.Account = value.Account;
            }
            return value;
        }

        public DogtagData Dogtag(CancellationToken cancellation)
        {
            return ReadDogtag(Current(true), DogtagPath, null, cancellation);
        }

        /// <summary>
        /// Rejects locally a null value, a negative version, more than three or repeated kill
        /// presets, presets outside the three known ids, an unknown card theme, an unsafe or
        /// over-40-character signature, an invalid template, and a custom template combined with
        /// any preset. For example ["concise","concise"] fails the distinct count, and a template
        /// with ["hunter"] fails the last test.
        /// </summary>
        public DogtagData SaveDogtag(DogtagPreferences value, CancellationToken cancellation)
        {
            if (value == null || value.Version < 0 ||
                value.KillPresets == null || value.KillPresets.Length > 3 ||
                value.KillPresets.Distinct().Count() != value.KillPresets.Length ||
                value.KillPresets.Any(
                    id => !new[] { "concise", "precision", "hunter" }.Contains(id)) ||
                !new[] { "ink", "silver", "gold", "diamond", "legendary" }
                    .Contains(value.CardTheme) ||
                !Json.SafeText(value.CardSignature) || value.CardSignature.Length > 40 ||
                !DogtagData.ValidTemplate(value.CustomKillTemplate) ||
                (!string.IsNullOrEmpty(value.CustomKillTemplate) &&
                    value.KillPresets.Length > 0))
                throw new ApiException(400, "请检查播报与名片设置。", "invalid_preferences");
            return ReadDogtag(
                Current(true), DogtagPreferencesPath,
                Json.Serializer.Serialize(new
                {
                    expected_version = value.Version,
                    kill_presets = value.KillPresets,
                    custom_kill_template = value.CustomKillTemplate,
                    card_theme = value.CardTheme,
                    card_signature = value.CardSignature
                }),
                cancellation);
        }

        /// <summary>
        /// Text must be 1 to 100 characters, not all whitespace, and pass SafeText;
        /// HornReceipt.Parse receives the same request id and text that were posted.
        /// </summary>
        public HornReceipt SendHorn(string requestId, string text, CancellationToken cancellation)
        {
            if (!HornRequest.ValidId(requestId) ||
                string.IsNullOrWhiteSpace(text) || text.Length > 100 ||
                !Json.SafeText(text))
                throw new ApiException(
                    400, "喇叭内容须为1至100字，且不能含换行或控制字符。", "invalid_horn");
            SessionState current = Current(true);
            HornReceipt receipt = HornReceipt.Parse(
                Send(current, HornPath,
                    Json.Serializer.Serialize(new { request_id = requestId, text = text }),
                    cancellation),
                requestId, text);
            // The post has already completed here, so a session change discards the receipt with
            // OperationCanceledException even though the server answered.
            EnsureCurrent(current);
            return receipt;
        }

        public void Logout(CancellationToken cancellation)
        {
            Logout(cancellation, false);
        }

        /// <summary>
        /// Accepts any session through Current(false) and calls the server only when a CSRF token
        /// and account exist. The reply must report not authenticated, scope assistant and signed
        /// out, or FormatException is thrown; finally clears locally whatever the outcome.
        /// </summary>
        internal void Logout(CancellationToken cancellation, bool verifyRevocation)
        {
            SessionState current = Current(false);
            try
            {
                if (current.Csrf != null && current.Account != null)
                {
                    Dictionary<string, object> response =
                        Json.Parse(Send(current, LogoutPath, "{}", cancellation));
                    if (Json.Bool(response, "authenticated") ||
                        Json.Text(response, "session_scope", 24, true) != "assistant" ||
                        !Json.Bool(response, "signed_out"))
                        throw new FormatException("助手会话注销未确认。");
                    if (verifyRevocation)
                    {
                        // Only a 401 from the account endpoint counts as proof of revocation; any
                        // other ApiException is rethrown and a successful reply raises
                        // InvalidOperationException.
                        bool revoked = false;
                        try { Send(current, AccountPath, null, cancellation); }
                        catch (ApiException exception)
                        {
                            if (exception.Status != 401) throw;
                            revoked = true;
                        }
                        if (!revoked)
                            throw new InvalidOperationException("注销后会话仍有效。");
                    }
                }
            }
            finally
            {
                ClearIfCurrent(current);
            }
        }

        // Closing the window must remain responsive, so the application can
        // start this server revocation and exit within its own hard deadline.
        // Take the cookie snapshot before clearing the visible session; the
        // detached handshake uses its own bounded cancellation token.
        public Task SignOutOnCloseAsync()
        {
            SessionState detached;
            // Taking the reference and calling Clear in one locked block leaves no gap for another
            // thread to swap state; Clear also aborts in-flight requests, while the detached
            // object keeps its cookies and CSRF token.
            lock (sync)
            {
                detached = state;
                Clear();
            }
            return Task.Run(delegate
            {
                // 1400 is passed as milliseconds to the token source. Send does not check whether
                // detached is current, so the logout still goes out with the old cookies, and
                // every exception, cancellation included, is swallowed so the task does not fault.
                using (var bounded = new CancellationTokenSource(1400))
                    try
                    {
                        if (detached.Csrf != null && detached.Account != null)
                            Send(detached, LogoutPath, "{}", bounded.Token);
                    }
                    catch
                    {
                        // Exit remains immediate.
                    }
            });
        }

        /// <summary>
        /// Preferences and SavePreferences check Authenticated, read SteamId, then use the
        /// one-argument Send, which takes the current session again; Parse receives the SteamId
        /// read beforehand.
        /// </summary>
        public NotificationPreferences Preferences(CancellationToken cancellation)
        {
            if (!Authenticated) throw new ApiException(401, "请重新登录。", null);
            string expected = SteamId;
            return NotificationPreferences.Parse(
                Send("/api/account/notification-preferences", null, cancellation), expected);
        }

        public NotificationPreferences SavePreferences(
            bool muted, int expectedVersion, CancellationToken cancellation)
        {
            if (!Authenticated) throw new ApiException(401, "请重新登录。", null);
            if (expectedVersion < 0) throw new ArgumentOutOfRangeException("expectedVersion");
            string expected = SteamId;
            string request = Json.Serializer.Serialize(new
            {
                muted = muted,
                expected_version = expectedVersion
            });
            return NotificationPreferences.Parse(
                Send("/api/account/notification-preferences", request, cancellation), expected);
        }

        /// <summary>
        /// Builds the polling or streaming path with deaths included and an escaped cursor. For
        /// example stream false and cursor null give
        /// /api/account/companion-events?include_deaths=1, and cursor "a b" appends
        /// &amp;cursor=a%20b. A non-null cursor that is empty, longer than 4096 characters or fails
        /// SafeText is a FormatException.
        /// </summary>
        internal static string EventPath(bool stream, string cursor)
        {
            if (cursor != null &&
                (cursor.Length == 0 || cursor.Length > 4096 || !Json.SafeText(cursor)))
                throw new FormatException("事件游标无效。");
            return "/api/account/companion-" + (stream ? "stream" : "events") +
                "?include_deaths=1" +
                (cursor == null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        }

        public EventPacket Events(string cursor, CancellationToken cancellation)
        {
            if (!Authenticated) throw new ApiException(401, "请重新登录。", null);
            if (cursor != null && (cursor.Length == 0 || cursor.Length > 4096 || !Json.SafeText(cursor)))
                throw new FormatException("事件游标无效。");
            return EventPacket.Parse(Send(EventPath(false, cursor), null, cancellation));
        }

        // What a connection probe may meet and report: cancellation, API, identity, transport,
        // timeout and data faults. Anything else is a fault in the program and must surface.
        internal static bool IsRecoverable(Exception error)
        {
            return error is OperationCanceledException || error is ApiException || error is IdentityException
                || error is WebException || error is IOException || error is TimeoutException || error is FormatException;
        }

        // Times one authenticated account request as a transport baseline.
        internal double MeasureConnection(CancellationToken cancellation)
        {
            SessionState current = Current(true);
            // The timing covers the request and the account parse, and a value is returned only if
            // the reply still belongs to the current session; the parsed account is not stored.
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                AssistantAccount.Parse(Send(current, AccountPath, null, cancellation), current.SteamId);
                cancellation.ThrowIfCancellationRequested();
                EnsureCurrent(current);
                watch.Stop();
                return watch.Elapsed.TotalMilliseconds;
            }
            catch (IdentityException)
            {
                ClearIfCurrent(current);
                throw;
            }
            catch (ApiException exception)
            {
                if (exception.RequiresReauthentication) ClearIfCurrent(current);
                throw;
            }
        }

        /// <summary>
        /// Opens the streaming event path with the session's cookies and passes each packet, with a
        /// delay estimate in milliseconds, to receive.
        /// </summary>
        public void StreamEvents(
            string cursor, CancellationToken cancellation, Action<EventPacket, double> receive)
        {
            if (!Authenticated) throw new ApiException(401, "请重新登录。", null);
            if (receive == null) throw new ArgumentNullException("receive");
            if (cursor != null && (cursor.Length == 0 || cursor.Length > 4096 || !Json.SafeText(cursor)))
                throw new FormatException("事件游标无效。");
            cancellation.ThrowIfCancellationRequested();
            SessionState current = Current(true);
            var request = (HttpWebRequest)WebRequest.Create(
                AppInfo.Site(Origin + EventPath(true, cursor)));
            HttpSafety.Configure(request);
            request.CookieContainer = current.Cookies;
            request.Method = "GET";
            request.Headers["X-Assistant-Protocol"] = "2";
            request.Accept = "text/event-stream";
            request.AutomaticDecompression = DecompressionMethods.None;
            // Decompression is off and identity encoding is requested, so the event bytes are read
            // as sent.
            request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
            // Bounds each stream read or write at 4000 milliseconds, separate from the 30000 given
            // to RequestDeadline.
            request.ReadWriteTimeout = 4000;
            // Started before the request is sent, so the first packet's elapsed time includes
            // connecting and receiving headers.
            Stopwatch transit = Stopwatch.StartNew();
            using (var deadline = new RequestDeadline(cancellation, request.Abort, 30000))
                try
                {
                    lock (sync) activeRequests.Add(request);
                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException webException)
                    {
                        // An error status still has a typed response.
                        try { deadline.Check(); }
                        catch
                        {
                            // If Check throws, the error response is disposed here and Check's
                            // exception, not the WebException, propagates.
                            if (webException.Response != null) webException.Response.Dispose();
                            throw;
                        }
                        response = webException.Response as HttpWebResponse;
                        if (response == null)
                            throw ApiException.Transport(webException, "实时连接中断。");
                    }

                    using (response)
                    {
                        deadline.Check();
                        int code = (int)response.StatusCode;
                        // Only 200 is accepted; 401 and 403 get their own messages, every other
                        // status the generic one.
                        if (code != 200)
                            throw ApiException.Response(
                                response, request.RequestUri, deadline.Check,
                                code == 401 ? "登录已失效，请重新登录。" :
                                code == 403 ? "请核对助手权限并重新登录。" :
                                "实时连接暂不可用。");

                        // A redirected response or a non-event-stream body is rejected.
                        if (response.ResponseUri != request.RequestUri ||
                            !string.Equals(
                                (response.ContentType ?? "").Split(';')[0].Trim(),
                                "text/event-stream", StringComparison.OrdinalIgnoreCase))
                            throw new FormatException("实时响应格式不正确。");

                        // allowance is the first packet's elapsed time; each later packet adds how
                        // far local time has run ahead of server time since the first, clamped at
                        // zero. ServerTime is multiplied by 1000, so it is treated as seconds.
                        double firstServer = 0, firstElapsed = 0, allowance = 0;
                        bool first = true;
                        using (Stream body = response.GetResponseStream())
                            EventStreamReader.Read(body, delegate(EventPacket packet)
                            {
                                double elapsed = transit.Elapsed.TotalMilliseconds;
                                if (first)
                                {
                                    first = false;
                                    firstServer = packet.ServerTime;
                                    firstElapsed = elapsed;
                                    allowance = elapsed;
                                }
                                // Example: first packet at 120 ms with ServerTime 100.0 gives 120
                                // + 0; a packet at 2150 ms with ServerTime 102.0 gives 2150 - 120
                                // - 2000 = 30, reported as 150; at 2100 ms the -20 clamps to 0,
                                // reported as 120.
                                double transport = Math.Max(
                                    0,
                                    elapsed - firstElapsed -
                                    (packet.ServerTime - firstServer) * 1000.0);
                                // Never publish a packet once the session has changed.
                                EnsureCurrent(current);
                                // Guard the account binding before the packet is published.
                                if (packet.SteamId != current.SteamId) throw new IdentityException();
                                // receive runs only after both checks pass; an IdentityException
                                // raised above is not among the catch clauses below and the
                                // session is not cleared here.
                                receive(packet, allowance + transport);
                            },
                            deadline.Check);
                    }
                }
                catch (WebException webException)
                {
                    // Here and in the IOException path Check runs first, so its exception, when
                    // thrown, replaces the transport error.
                    deadline.Check();
                    throw ApiException.Transport(webException, "实时连接中断。");
                }
                catch (IOException)
                {
                    deadline.Check();
                    throw new ApiException(0, "实时连接中断。", "connection_closed");
                }
                catch (System.TimeoutException)
                {
                    // A cancelled token becomes OperationCanceledException rather than the timeout
                    // ApiException.
                    cancellation.ThrowIfCancellationRequested();
                    throw new ApiException(0, "实时连接超时。", "network_timeout");
                }
                finally
                {
                    lock (sync) activeRequests.Remove(request);
                }
        }

        // Rejects malformed or oversized credentials before they are sent.
        internal static void ValidateCredentials(string username, string password)
        {
            // Username must be 1 to 128 characters and pass SafeText; password 1 to 256
            // characters, otherwise checked only for encoding.
            if (string.IsNullOrEmpty(username) || username.Length > 128 ||
                !Json.SafeText(username) || string.IsNullOrEmpty(password) || password.Length > 256)
                throw new ApiException(400, "账号或密码格式不正确，请核对后重试。", null);
            try
            {
                // With throwOnInvalidBytes true the encoder throws EncoderFallbackException for a
                // lone surrogate, which the catch turns into the same 400 ApiException as an
                // oversized byte count.
                if (new UTF8Encoding(false, true).GetByteCount(password) > 1024)
                    throw new EncoderFallbackException();
            }
            catch (EncoderFallbackException)
            {
                throw new ApiException(400, "密码包含不支持的字符或过长，请核对后重试。", null);
            }
        }

        /// <summary>
        /// Uses the current authenticated session, so it throws a 401 ApiException when nobody is
        /// signed in.
        /// </summary>
        private string Send(string path, string body, CancellationToken cancellation)
        {
            return Send(Current(true), path, body, cancellation);
        }

        // Every HTTP request is bound to one account generation and returns
        // copied strings only, so replies are never consumed or trusted
        // across a logout/login boundary.
        private string Send(
            SessionState current, string path, string body, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!path.StartsWith("/api/", StringComparison.Ordinal) ||
                path.StartsWith("//", StringComparison.Ordinal))
                throw new InvalidOperationException("非法接口地址。");
            // Token and path checks run before this, so they apply to the test transport too.
            if (testTransport != null) return testTransport(path, body, cancellation);

            // The session's own cookie jar is attached, so each generation's cookies stay in its
            // own container.
            var request = (HttpWebRequest)WebRequest.Create(AppInfo.Site(Origin + path));
            HttpSafety.Configure(request);
            request.CookieContainer = current.Cookies;
            request.Method = body == null ? "GET" : "POST";
            request.Headers["X-Assistant-Protocol"] = "2";
            if (body != null)
            {
                request.ContentType = "application/json; charset=utf-8";
                // Only POSTs carry Origin and CSRF. A missing token is sent as an empty header.
                // Site(Origin) keeps Origin as written when unset; otherwise it ends in "/".
                request.Headers["Origin"] = AppInfo.Site(Origin).TrimEnd('/');
                request.Headers["X-CSRF-Token"] = current.Csrf ?? "";
            }
            using (var deadline = new RequestDeadline(cancellation, request.Abort, 10000))
                try
                {
                    lock (sync) activeRequests.Add(request);
                    if (body != null)
                    {
                        // Strict UTF-8 without a byte order mark; clearing the array in finally
                        // removes the encoded body, which for login holds the password, once the
                        // upload ends.
                        byte[] data = new UTF8Encoding(false, true).GetBytes(body);
                        try
                        {
                            request.ContentLength = data.Length;
                            using (Stream upload = request.GetRequestStream())
                                upload.Write(data, 0, data.Length);
                        }
                        finally { Array.Clear(data, 0, data.Length); }
                        deadline.Check();
                    }

                    HttpWebResponse response;
                    try { response = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException webException)
                    {
                        try { deadline.Check(); }
                        catch
                        {
                            if (webException.Response != null) webException.Response.Dispose();
                            throw;
                        }
                        // A WebException without a response is a real transport failure.
                        response = webException.Response as HttpWebResponse;
                        if (response == null)
                            throw ApiException.Transport(webException, "连接服务器失败，请检查网络。将自动重试。");
                    }

                    using (response)
                    {
                        deadline.Check();
                        int code = (int)response.StatusCode;
                        // This cookie client follows no redirects; every 3xx
                        // status is reported as an error.
                        if (code >= 300 && code <= 399)
                            throw new ApiException(code,
                                "服务器返回了跳转；为保护登录会话，软件未跟随跳转。", null);
                        // Any other status outside 200-299 becomes ApiException.Response; for
                        // example 429 carries the rate message and 503 the generic service
                        // message.
                        if (code < 200 || code >= 300)
                        {
                            string message =
                                code == 401 ? "账号或密码错误，或登录已失效。请核对后重试。" :
                                code == 403 ? "此账号暂无访问权限，请检查网站绑定并重新登录。" :
                                code == 400 ? "请求未被接受，请检查输入。" :
                                code == 429 ? "请求过于频繁，请稍后重试。" :
                                              "服务器暂时无法提供服务，请稍后重试。";
                            throw ApiException.Response(response, request.RequestUri, deadline.Check, message);
                        }
                        return HttpSafety.ReadJson(
                            response, request.RequestUri, 262144, deadline.Check);
                    }
                }
                catch (WebException webException)
                {
                    deadline.Check();
                    throw ApiException.Transport(webException, "网络连接中断，将自动重试。");
                }
                catch (IOException)
                {
                    deadline.Check();
                    throw new ApiException(0, "网络连接中断，将自动重试。", "connection_closed");
                }
                catch (System.TimeoutException)
                {
                    throw new ApiException(0, "服务器响应超时，请稍后重试。", "network_timeout");
                }
                finally
                {
                    lock (sync) activeRequests.Remove(request);
                }
        }

        /// <summary>
        /// Matches and Match parse replies against the session's SteamId and clear the session, if
        /// still current, on an IdentityException or a reauthentication ApiException, as
        /// RefreshAccount does.
        /// </summary>
        internal MatchReportList Matches(CancellationToken cancellation)
        {
            SessionState current = Current(true);
            try
            {
                MatchReportList value = MatchReports.ParseList(
                    Send(current, MatchesPath, null, cancellation), current.SteamId);
                cancellation.ThrowIfCancellationRequested();
                EnsureCurrent(current);
                return value;
            }
            catch (IdentityException)
            {
                ClearIfCurrent(current);
                throw;
            }
            catch (ApiException exception)
            {
                if (exception.RequiresReauthentication) ClearIfCurrent(current);
                throw;
            }
        }

        internal PersonalMatch Match(string id, CancellationToken cancellation)
        {
            // The id is checked with ValidId before it is appended to the path.
            if (!MatchReports.ValidId(id)) throw new ArgumentException("id");
            SessionState current = Current(true);
            try
            {
                PersonalMatch value = MatchReports.ParseDetail(
                    Send(current, "/api/account/matches/" + id, null, cancellation), current.SteamId, id);
                cancellation.ThrowIfCancellationRequested();
                EnsureCurrent(current);
                return value;
            }
            catch (IdentityException)
            {
                ClearIfCurrent(current);
                throw;
            }
            catch (ApiException exception)
            {
                if (exception.RequiresReauthentication) ClearIfCurrent(current);
                throw;
            }
        }
    }
}
