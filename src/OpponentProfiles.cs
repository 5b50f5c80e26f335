using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace GarnoRa
{
    /// <summary>
    /// Looks up opponents' public statistics in the background, one fetch at a time. Callbacks run
    /// on the worker thread, or on the caller's thread when the answer is known at once (a cached
    /// result or a full queue), so callers marshal to their own thread themselves.
    /// </summary>
    internal sealed class OpponentProfiles : IDisposable
    {
        private const string StatsUrl = "https://portal.example/api/player-stats?steam_id=";
        /// <summary>
        /// Waiting requests beside the active one. A further request is answered "unavailable"
        /// at once instead of growing the queue.
        /// </summary>
        private const int WaitingLimit = 16;
        private const int CacheLimit = 128;
        private const int ReplyLimit = 16384;
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);

        private sealed class CacheEntry
        {
            public OpponentStats Stats;
            public DateTime StoredUtc;
            public LinkedListNode<string> Node;
        }

        private readonly Func<string, CancellationToken, OpponentStats> fetch;
        private readonly Func<DateTime> utcClock;
        private readonly object gate = new object();
        private readonly Queue<string> waiting = new Queue<string>();
        /// <summary>
        /// One callback per id that is waiting or active. A repeated request replaces it, so only
        /// the latest caller hears the result.
        /// </summary>
        private readonly Dictionary<string, Action<OpponentStats>> callbacks = new Dictionary<string, Action<OpponentStats>>(StringComparer.Ordinal);
        private readonly Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Cached ids, oldest first, so the oldest entry is the one evicted.
        /// </summary>
        private readonly LinkedList<string> cacheOrder = new LinkedList<string>();
        private Thread worker;
        private CancellationTokenSource activeCancellation;
        /// <summary>
        /// Reset and Dispose bump this, so a fetch that started before them is neither cached
        /// nor reported.
        /// </summary>
        private int generation;
        private bool disposed;

        public OpponentProfiles() : this(Fetch) { }
        public OpponentProfiles(Func<string, CancellationToken, OpponentStats> fetch) : this(fetch, () => DateTime.UtcNow) { }
        public OpponentProfiles(Func<string, CancellationToken, OpponentStats> fetch, Func<DateTime> utcClock)
        {
            this.fetch = fetch;
            this.utcClock = utcClock;
        }

        /// <summary>
        /// Builds the GET for one player's public statistics. Only a 17-digit id is accepted, so
        /// nothing but the id can reach the query string.
        /// </summary>
        internal static HttpWebRequest CreateRequest(string steamId)
        {
            if (!Json.IsSteamId(steamId)) { throw new ArgumentException("玩家 ID 无效。", "steamId"); }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(AppInfo.Site(StatsUrl + steamId));
            HttpSafety.Configure(request);
            request.Method = "GET";
            return request;
        }

        private static OpponentStats Fetch(string steamId, CancellationToken cancellation)
        {
            HttpWebRequest request = CreateRequest(steamId);
            // Cancellation and the 10 s deadline both abort the request, which ends a blocked read.
            using (RequestDeadline deadline = new RequestDeadline(cancellation, request.Abort, 10000))
            {
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        deadline.Check();
                        // Redirects are not followed, so a 3xx arrives here and is refused.
                        if (response.StatusCode != HttpStatusCode.OK) { throw new WebException("玩家战绩暂不可用。"); }
                        return OpponentStats.Parse(HttpSafety.ReadJson(response, request.RequestUri, ReplyLimit, deadline.Check), steamId);
                    }
                }
                catch (WebException exception) { if (exception.Response != null) { exception.Response.Dispose(); } deadline.Check(); throw; }
                catch (IOException) { deadline.Check(); throw; }
            }
        }

        private static OpponentStats Unavailable(string steamId)
        {
            return new OpponentStats(steamId, false, null, null, "unavailable");
        }

        public void Request(string id, Action<OpponentStats> callback)
        {
            OpponentStats answer = null;
            lock (gate)
            {
                if (disposed) { return; }
                CacheEntry entry;
                if (cache.TryGetValue(id, out entry))
                {
                    // A clock that went backwards also counts as expired.
                    TimeSpan age = utcClock() - entry.StoredUtc;
                    if (age >= TimeSpan.Zero && age < CacheLifetime) { answer = entry.Stats; }
                    else { cache.Remove(id); cacheOrder.Remove(entry.Node); }
                }
                if (answer == null)
                {
                    // Already waiting or active: no second fetch, the new callback replaces the old.
                    if (callbacks.ContainsKey(id)) { callbacks[id] = callback; return; }
                    if (waiting.Count >= WaitingLimit) { answer = Unavailable(id); }
                    else
                    {
                        waiting.Enqueue(id);
                        callbacks[id] = callback;
                        if (worker == null)
                        {
                            worker = new Thread(Work) { IsBackground = true, Name = "OpponentProfiles" };
                            worker.Start();
                        }
                        Monitor.Pulse(gate);
                        return;
                    }
                }
            }
            // Answered outside the lock, so a callback that requests again cannot deadlock.
            callback(answer);
        }

        private void Work()
        {
            while (true)
            {
                string id;
                int epoch;
                CancellationTokenSource cancellation;
                lock (gate)
                {
                    while (!disposed && waiting.Count == 0) { Monitor.Wait(gate); }
                    if (disposed) { return; }
                    id = waiting.Dequeue();
                    epoch = generation;
                    cancellation = activeCancellation = new CancellationTokenSource();
                }
                OpponentStats result;
                try { result = fetch(id, cancellation.Token); }
                catch (Exception) { result = Unavailable(id); }
                Action<OpponentStats> callback = null;
                lock (gate)
                {
                    if (ReferenceEquals(activeCancellation, cancellation)) { activeCancellation = null; }
                    if (epoch == generation && !disposed)
                    {
                        // Failures are not cached, so the next request tries again.
                        if (result.Status != "unavailable") { Remember(id, result); }
                        if (callbacks.TryGetValue(id, out callback)) { callbacks.Remove(id); }
                    }
                }
                // Disposed only now: the fetch may still have been waiting on the token's handle.
                cancellation.Dispose();
                if (callback != null) { callback(result); }
            }
        }

        private void Remember(string id, OpponentStats stats)
        {
            CacheEntry entry;
            if (cache.TryGetValue(id, out entry)) { cache.Remove(id); cacheOrder.Remove(entry.Node); }
            while (cache.Count >= CacheLimit)
            {
                string oldest = cacheOrder.First.Value;
                cacheOrder.RemoveFirst();
                cache.Remove(oldest);
            }
            cache[id] = new CacheEntry { Stats = stats, StoredUtc = utcClock(), Node = cacheOrder.AddLast(id) };
        }

        /// <summary>
        /// Cancels the active fetch, drops waiting requests and their callbacks and empties the
        /// cache. A fetch already running finishes on its own but its result is discarded.
        /// </summary>
        public void Reset()
        {
            lock (gate)
            {
                generation++;
                waiting.Clear();
                callbacks.Clear();
                cache.Clear();
                cacheOrder.Clear();
                if (activeCancellation != null) { activeCancellation.Cancel(); activeCancellation = null; }
            }
        }

        /// <summary>
        /// Does what Reset does and stops the worker. Later requests are ignored.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) { return; }
                disposed = true;
                Monitor.PulseAll(gate);
            }
            Reset();
        }
    }
}
