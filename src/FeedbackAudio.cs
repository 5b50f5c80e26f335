/*
 * Plays a wave sound held in a byte array by wrapping it in a memory stream for SoundPlayer, and
 * releases the player and then the stream on dispose.
 */
using System;
using System.IO;
using System.Media;

namespace GarnoRa
{
    internal sealed class FeedbackAudio : IFeedbackAudio
    {
        private readonly MemoryStream stream;
        private readonly SoundPlayer player;

        public FeedbackAudio(byte[] wave)
        {
            this.stream = new MemoryStream(wave);
            this.player = new SoundPlayer(stream) { LoadTimeout = 1000 };
        }

        public void Load() { player.Load(); }
        public void Play() { player.Play(); }
        public void Stop() { player.Stop(); }
        public void Dispose()
        {
            // The finally block still disposes the stream if disposing the player throws.
            try { player.Dispose(); }
            finally { stream.Dispose(); }
        }
    }
}
