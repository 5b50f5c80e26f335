/*
 * Validates server JSON and turns kill and death events into on-screen feedback batches.
 * HttpSafety sets up requests and reads size-capped, strict UTF-8 JSON bodies, and the Json
 * helpers check each field. EventPacket.Parse builds KillEvent records from a packet, and
 * EventGate.Accept drops repeated ids and keeps only recent events, merging them into one
 * FeedbackBatch. EventGate holds state between packets: the seen ids, the cursor and whether a
 * baseline exists. ApiException turns transport failures and error responses into short codes, and
 * RequestDeadline aborts a request on cancellation or when its timer fires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GarnoRa {
/// <summary>
/// A Status of 0 marks a failure with no HTTP response, as built by Transport.
/// </summary>
internal sealed class ApiException : Exception {
    public readonly int Status;
    public readonly string Code;
    public ApiException(int status, string message, string code = null) : base(message) { Status = status; Code = SafeCode(code); }
    internal static ApiException Transport(WebException error, string message) {
        // Each listed WebExceptionStatus maps to a short code; for example Timeout gives
        // "network_timeout", and any status not listed gives "network_failure".
        string code = error.Status == WebExceptionStatus.Timeout ? "network_timeout" : error.Status == WebExceptionStatus.NameResolutionFailure || error.Status == WebExceptionStatus.ProxyNameResolutionFailure ? "dns_failure" : error.Status == WebExceptionStatus.TrustFailure || error.Status == WebExceptionStatus.SecureChannelFailure ? "tls_failure" : error.Status == WebExceptionStatus.ConnectionClosed || error.Status == WebExceptionStatus.ReceiveFailure ? "connection_closed" : "network_failure";
        return new ApiException(0, message, code);
    }
    /// <summary>
    /// Keeps the code only if it has 1 to 64 characters, all lowercase ASCII letters, digits or
    /// underscores; otherwise it becomes the empty string, so "Bad-Code" is stored as "".
    /// </summary>
    private static string SafeCode(string code) { return string.IsNullOrEmpty(code) || code.Length > 64 || !code.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_') ? "" : code; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so every 401 needs reauthentication, and so does a 403
    /// unless its code is one of the three listed; a 403 with "access_denied" does not.
    /// </summary>
    public bool RequiresReauthentication { get { return Status == 401 || Status == 403 && Code != "feature_unavailable" && Code != "access_denied" && Code != "insufficient_balance"; } }
    /// <summary>
    /// Reads an error body of at most 4096 bytes and uses the original status. Cancellation and
    /// timeout pass through, but any other read or parse failure is swallowed, so the status is
    /// still reported with the fallback message.
    /// </summary>
    internal static ApiException Response(HttpWebResponse response, Uri expected, Action checkpoint, string fallback) {
        string code = null; string message = fallback;
        try {
            Dictionary<string,object> value = Json.Parse(HttpSafety.ReadJson(response, expected, 4096, checkpoint));
            code = Json.Get(value, "error") as string;
            string server = Json.Get(value, "message") as string;
            // The server message replaces the fallback only if it is non-empty after cleaning; a
            // message over 512 characters throws inside the try and so keeps the fallback.
            if (server != null) { server = Json.DisplayText(server, 512); if (server.Length > 0) message = server; }
        } catch (OperationCanceledException) { throw; } catch (TimeoutException) { throw; } catch {}
        return new ApiException((int)response.StatusCode, message, code);
    }
}
internal sealed class IdentityException : Exception { public IdentityException() : base("绑定身份已变化，已停止监听。请重新登录并确认网站绑定。") {} }
internal static class Json {
    /// <summary>
    /// Builds a new serializer on each access, capping input at 262144 characters and nesting at 24
    /// levels.
    /// </summary>
    public static JavaScriptSerializer Serializer { get { return new JavaScriptSerializer { MaxJsonLength = 262144, RecursionLimit = 24 }; } }
    public static Dictionary<string,object> Parse(string json) {
        // The top level must be a JSON object, so an array or scalar also fails; serializer errors
        // are rethrown as FormatException so callers catch a single type.
        try { Dictionary<string,object> value = Serializer.DeserializeObject(json) as Dictionary<string,object>; if (value == null) throw new FormatException("服务器响应格式不正确。"); return value; }
        catch (ArgumentException) { throw new FormatException("服务器响应格式不正确。"); } catch (InvalidOperationException) { throw new FormatException("服务器响应格式不正确。"); }
    }
    /// <summary>
    /// Returns null both for a missing key and for a JSON null, so callers cannot tell the two
    /// apart.
    /// </summary>
    public static object Get(Dictionary<string,object> value, string key) { object item; return value.TryGetValue(key, out item) ? item : null; }
    /// <summary>
    /// Rejects a value that is missing, not a string, longer than max, empty when required, or that
    /// contains hidden controls or broken surrogate pairs; the message names the key.
    /// </summary>
    public static string Text(Dictionary<string,object> value, string key, int max, bool required) { string text = Get(value, key) as string; if (text == null || text.Length > max || (required && text.Length == 0) || !SafeText(text)) throw new FormatException("响应字段不完整：" + key); return text; }
    /// <summary>
    /// Besides control characters, this matches line and paragraph separators and the bidirectional
    /// marks, embeddings and isolates that can reorder or hide displayed text.
    /// </summary>
    private static bool HiddenControl(char c) { return char.IsControl(c) || c == '\u2028' || c == '\u2029' || c == '\u200e' || c == '\u200f' || c >= '\u202a' && c <= '\u202e' || c >= '\u2066' && c <= '\u2069'; }
    /// <summary>
    /// A high surrogate must be followed by a low one, and the index skips past the pair; a lone
    /// low surrogate fails.
    /// </summary>
    public static bool SafeText(string text) { if (text == null) return false; for (int i = 0; i < text.Length; i++) { char c = text[i]; if (HiddenControl(c)) return false; if (char.IsHighSurrogate(c)) { if (i + 1 >= text.Length || !char.IsLowSurrogate(text[++i])) return false; } else if (char.IsLowSurrogate(c)) return false; } return true; }
    public static string DisplayText(string text, int max) {
        if (text == null || text.Length > max) throw new FormatException("显示文字格式不正确。"); StringBuilder builder = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++) { char c = text[i]; if (HiddenControl(c)) builder.Append(' '); else if (char.IsHighSurrogate(c)) { if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) throw new FormatException("显示文字格式不正确。"); builder.Append(c); builder.Append(text[++i]); } else if (char.IsLowSurrogate(c)) throw new FormatException("显示文字格式不正确。"); else builder.Append(c); }
        return builder.ToString().Trim();
    }
    public static bool Bool(Dictionary<string,object> value, string key) { object item = Get(value, key); if (!(item is bool)) throw new FormatException("响应字段不正确：" + key); return (bool)item; }
    /// <summary>
    /// Accepts only the numeric types the serializer produces, so a number sent as a string or bool
    /// is rejected, as are NaN and infinity.
    /// </summary>
    public static double Number(Dictionary<string,object> value, string key) {
        object item = Get(value, key); if (!(item is int || item is long || item is double || item is decimal)) throw new FormatException("响应字段不正确：" + key);
        double result = Convert.ToDouble(item, CultureInfo.InvariantCulture); if (double.IsNaN(result) || double.IsInfinity(result)) throw new FormatException("响应数字不正确：" + key); return result;
    }
    /// <summary>
    /// Exactly 17 ASCII digits; no sign, spaces or other digit scripts.
    /// </summary>
    public static bool IsSteamId(string value) { return value != null && value.Length == 17 && value.All(c => c >= '0' && c <= '9'); }
}
internal sealed class KillEvent {
    /// <summary>
    /// For a death only the Killer fields are set, and for a kill only the Victim fields.
    /// ExpiresUtc stays at MaxValue until EventGate sets it.
    /// </summary>
    public string Id, Victim, VictimSteamId, Weapon, Source = "服务器记录", Killer, KillerSteamId; public bool IsDeath; public double? Distance; public double Received; public bool Headshot; public int Streak; public DateTime ExpiresUtc = DateTime.MaxValue;
    public string OpponentName { get { return IsDeath ? Killer : Victim; } }
    public string OpponentSteamId { get { return IsDeath ? KillerSteamId : VictimSteamId; } }
}
internal sealed class EventPacket {
    public readonly List<KillEvent> Events = new List<KillEvent>();
    public string SteamId, Cursor; public bool Reset; public double ServerTime;
    public static EventPacket Parse(string text) {
        Dictionary<string,object> value = Json.Parse(text);
        // The version must equal 1 exactly; 1.5 or 2 is rejected.
        if (Json.Number(value, "schema_version") != 1) throw new FormatException("暂不支持此事件接口版本。");
        EventPacket packet = new EventPacket { SteamId = Json.Text(value, "steam_id", 17, true), Cursor = Json.Text(value, "cursor", 4096, true), Reset = Json.Bool(value, "reset"), ServerTime = Json.Number(value, "server_time") };
        // Server time must lie between 0 and 253402300799, the same bound that is applied to each
        // event's received_at.
        if (!Json.IsSteamId(packet.SteamId) || packet.ServerTime < 0 || packet.ServerTime > 253402300799.0) throw new FormatException("事件身份或时间无效。");
        // A missing events array or one with more than 32 entries rejects the whole packet.
        object[] events = Json.Get(value, "events") as object[]; if (events == null || events.Length > 32) throw new FormatException("事件批次超出限制。");
        foreach (object raw in events) {
            // The per-event steam_id is optional, but if present it must match the packet's id; a
            // mismatch throws IdentityException rather than FormatException.
            Dictionary<string,object> item = raw as Dictionary<string,object>; if (item == null) throw new FormatException("事件格式不完整。"); if (item.ContainsKey("steam_id")){ string eventSteamId=Json.Text(item,"steam_id",17,true); if(!Json.IsSteamId(eventSteamId)||eventSteamId!=packet.SteamId) throw new IdentityException(); }
            string kind = Json.Text(item, "kind", 24, true);
            // Other kinds are skipped only after steam_id and kind have been checked, so a new
            // kind does not fail the packet.
            if (kind != "kill" && kind != "death") continue;
            // Streak is read only for kills, and deaths get 0; it must be a whole number from 0 to
            // 1000000 before the cast to int.
            bool death=kind=="death"; double streak=death?0:Json.Number(item,"streak"), received=Json.Number(item, "received_at"); if (streak<0 || streak>1000000 || Math.Floor(streak)!=streak || received<0 || received>253402300799.0) throw new FormatException("事件计数或时间无效。");
            // A missing distance_m or a JSON null leaves Distance null; any other value must be a
            // number from 0 to 100000.
            double? distance = null; if (Json.Get(item, "distance_m") != null) { distance = Json.Number(item, "distance_m"); if (distance < 0 || distance > 100000) throw new FormatException("事件距离无效。"); }
            // For a death the killer id is required; for a kill the victim id is checked only when
            // the key is present, so it may stay null.
            string opponentId=null,opponentSideKey=death?"killer_steam_id":"victim_steam_id";if(death||item.ContainsKey(opponentSideKey)){opponentId=Json.Text(item,opponentSideKey,17,true);if(!Json.IsSteamId(opponentId))throw new FormatException("对方玩家 ID 无效。");}
            // The opponent name comes from killer_name for a death and victim_name for a kill; a
            // missing name makes DisplayText throw, so the name is effectively required, as is
            // weapon_name below.
            string decoratedName=Json.DisplayText(Json.Get(item,death?"killer_name":"victim_name") as string,256);
            packet.Events.Add(new KillEvent {Id=Json.Text(item,"id",256,true),IsDeath=death,Victim=death?null:decoratedName,VictimSteamId=death?null:opponentId,Killer=death?decoratedName:null,KillerSteamId=death?opponentId:null,Weapon=Json.DisplayText(Json.Get(item,"weapon_name") as string,256),Headshot=Json.Bool(item,"headshot"),Streak=(int)streak,Received=received,Distance=distance});
        }
        return packet;
    }
}
internal sealed class FeedbackBatch {
    public readonly List<KillEvent> Opponents = new List<KillEvent>();
    public DateTime ExpiresUtc = DateTime.MaxValue;
    public int Count, Streak; public bool Headshot, Demo; public string Victim, Weapon; public double? Distance;
    /// <summary>
    /// Count wins over headshot, so Count 2 with a headshot gives 双杀; a single kill shows the
    /// headshot title first, then the streak if it is 2 or more.
    /// </summary>
    public string Title { get { if (Count==2) return "双杀"; if (Count==3) return "三杀"; if (Count>3) return Count + " 连杀"; if (Headshot) return "爆头击杀"; return Streak>=2 ? "击杀 · " + Streak + " 连杀" : "确认击杀"; } }
    /// <summary>
    /// A blank weapon shows a placeholder, and distance uses at most one decimal, so 36 shows as
    /// "36" and 12.5 as "12.5".
    /// </summary>
    public string Detail { get { return (string.IsNullOrWhiteSpace(Weapon)?"武器记录":Weapon) + (Distance.HasValue ? "  ·  " + Distance.Value.ToString("0.#", CultureInfo.InvariantCulture) + " 米" : ""); } }
    /// <summary>
    /// Kind 2 gives three opponents with suffixes 甲乙丙, kind 1 a headshot at 82 m, and kind 3 marks
    /// its single opponent as a death; victim ids are 1 to n padded to 17 digits so they pass
    /// IsSteamId.
    /// </summary>
    public static FeedbackBatch Sample(int kind) { FeedbackBatch batch = new FeedbackBatch { Count = kind==2?3:1, Headshot=kind==1, Streak=kind==2?3:1, Victim="训练目标 · 演示", Weapon="M4", Distance=kind==1?82:36, Demo=true }; for (int i=0;i<batch.Count;i++) batch.Opponents.Add(new KillEvent { Id="demo-"+kind+"-opponent-"+i, IsDeath=kind==3, Killer=kind==3?"演示击杀者":null, KillerSteamId=kind==3?"00000000000000002":null, Victim=batch.Count==1?"训练目标":"训练目标" + "甲乙丙"[i], VictimSteamId=(i+1).ToString("D17", CultureInfo.InvariantCulture), Weapon=batch.Weapon, Distance=batch.Distance, Headshot=batch.Headshot, Streak=batch.Streak, Source="演示数据" }); return batch; }
}
internal sealed class EventGate {
    /// <summary>
    /// Together with order, remembers the last 512 accepted ids so repeats across packets are
    /// dropped.
    /// </summary>
    private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
    private readonly Queue<string> order = new Queue<string>();
    private readonly string expected;
    public string Cursor { get; private set; }
    public bool HasBaseline { get; private set; }
    internal int NewEventCount { get; private set; }
    internal int ExpiredEventCount { get; private set; }
    internal double? LastEventWaitMilliseconds { get; private set; }
    public EventGate(string steamId) { if (!Json.IsSteamId(steamId)) throw new ArgumentException("steamId"); expected=steamId; }
    /// <summary>
    /// Clears the baseline, so the next accepted packet is treated as a reset.
    /// </summary>
    public void Disconnect() { HasBaseline=false; Cursor=null; seen.Clear(); order.Clear(); }
    public FeedbackBatch Accept(EventPacket packet) {
        // The identity is checked before any state changes, and the per-call counters start from
        // zero.
        if (packet.SteamId != expected) throw new IdentityException(); NewEventCount=ExpiredEventCount=0; LastEventWaitMilliseconds=null;
        // On the first packet or a server reset, ids are recorded but nothing is counted or shown,
        // so a backlog is not replayed.
        bool reset=!HasBaseline || packet.Reset;
        if (reset) { seen.Clear(); order.Clear(); }
        HasBaseline=true; Cursor=packet.Cursor; List<KillEvent> live=new List<KillEvent>();
        DateTime now=DateTime.UtcNow;
        foreach (KillEvent item in packet.Events) {
            if (!seen.Add(item.Id)) continue;
            order.Enqueue(item.Id);
            while (order.Count > 512) seen.Remove(order.Dequeue());
            // Age is measured on the server's clock, received_at subtracted from server_time, so
            // the local clock does not affect it.
            double age=packet.ServerTime-item.Received;
            // The wait keeps the last event in packet order; a negative age leaves it null.
            if(!reset){NewEventCount++;if(age>5.0)ExpiredEventCount++;LastEventWaitMilliseconds=age>=0?age*1000.0:(double?)null;}
            // Only ages from -1 to 5 seconds are shown; expiry is now plus 5 minus age, so age 2
            // gives 3 s and age -0.5 gives 5.5 s.
            if (!reset && age >= -1 && age <= 5) { item.ExpiresUtc = now.AddSeconds(Math.Max(0, 5 - age)); live.Add(item); }
        }
        if (live.Count==0) return null;
        // OrderBy is stable, so among equal received times the event later in the packet counts as
        // latest.
        KillEvent latest=live.OrderBy(item => item.Received).Last();
        // Merges live events: any headshot, highest streak, and the latest event's name, weapon
        // and distance; the batch expires with its earliest event.
        FeedbackBatch batch=new FeedbackBatch { Count=live.Count, Headshot=live.Any(item => item.Headshot), Streak=live.Max(item => item.Streak), Victim=live.Count==1?latest.OpponentName:latest.OpponentName+" 等 "+live.Count+" 名玩家", Weapon=latest.Weapon, Distance=latest.Distance, ExpiresUtc=live.Min(item => item.ExpiresUtc) };
        batch.Opponents.AddRange(live);
        return batch;
    }
}
internal sealed class RequestDeadline : IDisposable {
    private readonly CancellationToken cancellation; private readonly int milliseconds; private readonly Stopwatch elapsed=Stopwatch.StartNew(); private readonly System.Threading.Timer timer; private readonly CancellationTokenRegistration registration; private int expired;
    /// <summary>
    /// Abort runs on cancellation or once when the timer fires (an infinite period means it
    /// does not repeat).
    /// </summary>
    public RequestDeadline(CancellationToken cancellation,Action abort,int milliseconds){ cancellation.ThrowIfCancellationRequested(); this.cancellation=cancellation; this.milliseconds=milliseconds; registration=cancellation.Register(abort); timer=new System.Threading.Timer(delegate{Interlocked.Exchange(ref expired,1);abort();},null,milliseconds,Timeout.Infinite); }
    /// <summary>
    /// The stopwatch test also catches the case where the deadline has passed but the timer
    /// callback has not yet set the flag.
    /// </summary>
    public void Check(){ cancellation.ThrowIfCancellationRequested(); if(Interlocked.CompareExchange(ref expired,0,0)!=0 || elapsed.ElapsedMilliseconds>=milliseconds) throw new TimeoutException("服务器响应超时，请稍后重试。"); }
    public void Dispose(){ timer.Dispose(); registration.Dispose(); }
}
internal static class HttpSafety {
    /// <summary>
    /// Turns off redirects, caching and credentials and sets 10 s timeouts;
    /// MaximumResponseHeadersLength is in kilobytes, so headers are capped at 32 KB.
    /// </summary>
    public static void Configure(HttpWebRequest request) { request.AllowAutoRedirect=false;request.Accept="application/json";request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);request.UseDefaultCredentials=false;request.Credentials=null;request.PreAuthenticate=false;request.UserAgent="VelvaVio/1.7.0";request.Timeout=10000;request.ReadWriteTimeout=10000;request.MaximumResponseHeadersLength=32;request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;request.ServicePoint.ConnectionLimit=Math.Max(4,request.ServicePoint.ConnectionLimit); }
    /// <summary>
    /// The final URI must equal the expected one, and the media type is compared without its
    /// parameters; an unknown ContentLength (-1) passes here and is capped while streaming instead.
    /// </summary>
    public static string ReadJson(HttpWebResponse response, Uri expected, int limit, Action checkpoint) { checkpoint(); if(response.ResponseUri!=expected) throw new FormatException("服务器响应地址不正确。"); string contentType=(response.ContentType??"").Split(new char[]{';'})[0].Trim(); if(!string.Equals(contentType,"application/json",StringComparison.OrdinalIgnoreCase)) throw new FormatException("服务器未返回 JSON 数据。"); if(response.ContentLength>limit) throw new FormatException("服务器响应超出限制。"); using(Stream input=response.GetResponseStream()) return ReadUtf8(input,limit,checkpoint); }
    /// <summary>
    /// Each read asks for at most the bytes left to reach limit plus one, so an oversized body
    /// shows up as one extra byte; checkpoint runs around every read so cancellation or the
    /// deadline stop it, and the strict decoder rejects invalid UTF-8.
    /// </summary>
    internal static string ReadUtf8(Stream input,int limit,Action checkpoint){ if(input==null) throw new FormatException("服务器响应为空。"); using(MemoryStream memory=new MemoryStream()){ byte[] buffer=new byte[4096];while(true){checkpoint();int read=input.Read(buffer,0,Math.Min(buffer.Length,limit-(int)memory.Length+1));checkpoint();if(read==0)break;if(memory.Length+read>limit)throw new FormatException("服务器响应超出限制。");memory.Write(buffer,0,read);} try{return new UTF8Encoding(false,true).GetString(memory.ToArray());}catch(DecoderFallbackException){throw new FormatException("服务器响应编码不正确。");}}}
}
/// <summary>
/// The steam id must match the expected account or IdentityException is thrown; version must be a
/// whole number from 0 to int.MaxValue, and verification_messages_exempt must be true, otherwise a
/// FormatException is thrown.
/// </summary>
internal sealed class NotificationPreferences { public string SteamId; public bool Muted; public int Version; public static NotificationPreferences Parse(string text, string expectedSteamId){ Dictionary<string,object> value=Json.Parse(text);string steamId=Json.Text(value,"steam_id",17,true);if(!Json.IsSteamId(steamId)||steamId!=expectedSteamId) throw new IdentityException();double version=Json.Number(value,"version");if(version<0||version>int.MaxValue||Math.Floor(version)!=version||!Json.Bool(value,"verification_messages_exempt")) throw new FormatException("提示设置格式不正确。");return new NotificationPreferences{SteamId=steamId,Muted=Json.Bool(value,"muted"),Version=(int)version};} }
}
