/*
 * Plays impact feedback sounds one at a time on a background task. Play either starts the worker
 * loop or leaves a single pending cue. While one is busy, normal batches of the same generation
 * are folded together, and a demo request never replaces a pending normal one. Clear and Dispose
 * raise the generation, drop the pending cue, and stop the active sound and its wait. A running
 * worker checks the generation before and after loading, so stale cues end early.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarnoRa
{
internal sealed class SoundFeedback : IDisposable
{
    sealed class Cue
    {
        public FeedbackBatch Batch;
        /// <summary>
        /// Set only when normal batches were folded together; holds at most 32, oldest first.
        /// </summary>
        public List<FeedbackBatch> Parts;
        public int Volume;
        public int Generation;
    }

    readonly object sync = new object();
    readonly Func<byte[], IFeedbackAudio> createAudio;
    IFeedbackAudio active;
    CancellationTokenSource activeWait;
    Cue pending;
    bool busy;
    bool disposed;
    /// <summary>
    /// Raised by StopLocked; a cue whose generation no longer matches is dropped.
    /// </summary>
    int generation;

    public SoundFeedback() : this(wave => new FeedbackAudio(wave)) { }

    internal SoundFeedback(Func<byte[], IFeedbackAudio> createAudio)
    {
        if (createAudio == null) throw new ArgumentNullException("createAudio");
        this.createAudio = createAudio;
    }

    public static byte[] Wave(FeedbackBatch batch, int volume)
    { return ImpactSound.Wave(batch, volume); }

    public void Play(FeedbackBatch batch, int volume)
    {
        Cue cue = null;
        lock (sync)
        {
            // Ignores null batches, zero volume, a disposed player, and normal batches already
            // past expiry; demo batches never expire.
            if (disposed || volume <= 0 || batch == null ||
                (!batch.Demo && DateTime.UtcNow >= batch.ExpiresUtc)) return;
            cue = new Cue { Batch = batch, Volume = volume, Generation = generation };
            if (busy)
            {
                if (pending != null && !pending.Batch.Demo && !batch.Demo && pending.Generation == generation)
                {
                    // Copies the pending parts into a new list rather than adding to the old one.
                    cue.Parts = pending.Parts == null
                        ? new List<FeedbackBatch> { pending.Batch }
                        : new List<FeedbackBatch>(pending.Parts);
                    cue.Parts.Add(batch);
                    if (cue.Parts.Count > 32)
                        cue.Parts.RemoveAt(0);
                }
                // A demo request does not displace a pending normal cue; other requests replace
                // what is pending.
                if (pending == null || !batch.Demo || pending.Batch.Demo) pending = cue;
                return;
            }
            busy = true;
        }
        Task.Run(async delegate
        {
            while (cue != null)
            {
                await PlayCue(cue).ConfigureAwait(false);
                lock (sync)
                {
                    cue = pending;
                    pending = null;
                    // busy is cleared under the same lock that takes pending, so Play cannot queue
                    // a cue that no worker will pick up.
                    if (cue == null) busy = false;
                }
            }
        });
    }

    static FeedbackBatch CurrentBatch(Cue cue)
    {
        DateTime now = DateTime.UtcNow;
        if (cue.Parts == null)
            return !cue.Batch.Demo && now >= cue.Batch.ExpiresUtc ? null : cue.Batch;

        var merged = new FeedbackBatch();
        foreach (FeedbackBatch part in cue.Parts)
        {
            // Expired parts are skipped, so a merged cue plays only what is still current, with a
            // count capped at 32.
            if (now >= part.ExpiresUtc) continue;
            merged.Count = Math.Min(32, merged.Count + part.Count);
            merged.Streak = Math.Max(merged.Streak, part.Streak);
            merged.Headshot |= part.Headshot;
            if (part.ExpiresUtc < merged.ExpiresUtc) merged.ExpiresUtc = part.ExpiresUtc;
        }
        return merged.Count == 0 ? null : merged;
    }

    async Task PlayCue(Cue cue)
    {
        // Repeats only when the batch expired between loading and playing; CurrentBatch then
        // removes expired parts or ends the cue.
        for (int i = 0; i <= 32; i++)
        {
            IFeedbackAudio audio = null;
            var wait = new CancellationTokenSource();
            try
            {
                try
                {
                    bool play;
                    lock (sync) play = !disposed && cue.Generation == generation;
                    if (!play) break;
                    FeedbackBatch batch = CurrentBatch(cue);
                    if (batch == null) break;
                    byte[] wave = Wave(batch, cue.Volume);
                    audio = createAudio(wave);
                    audio.Load();
                    lock (sync)
                    {
                        // Checked again after Load, because Clear or Dispose may have run while
                        // the audio loaded.
                        if (disposed || cue.Generation != generation) break;
                        if (!batch.Demo && DateTime.UtcNow >= batch.ExpiresUtc) continue;
                        active = audio;
                        activeWait = wait;
                        audio.Play();
                    }
                    // Waits as long as the sound lasts, treating data after a 44-byte header as
                    // 88,200 bytes per second, plus 15 ms; 44,144 bytes waits 515 ms. Cancelling
                    // the token ends the wait through the catch.
                    await Task.Delay((wave.Length - 44) * 1000 / 88200 + 15, wait.Token)
                        .ConfigureAwait(false);
                    break;
                }
                catch { break; }
                finally
                {
                    lock (sync)
                    {
                        // Clears the shared fields only if they still point at this audio, so a
                        // newer sound is left alone.
                        if (ReferenceEquals(active, audio)) { active = null; activeWait = null; }
                    }
                    if (audio != null) try { audio.Dispose(); } catch { }
                }
            }
            finally { wait.Dispose(); }
        }
    }

    /// <summary>
    /// Caller must hold sync.
    /// </summary>
    void StopLocked()
    {
        ++generation;
        pending = null;
        if (active != null) try { active.Stop(); } catch { }
        if (activeWait != null) activeWait.Cancel();
    }

    public void Clear() { lock (sync) StopLocked(); }

    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            StopLocked();
        }
    }

}
}
