/*
 * Declares a disposable contract with Load, Play and Stop members for feedback audio.
 */
using System;

namespace GarnoRa {
    internal interface IFeedbackAudio : IDisposable { void Load(); void Play(); void Stop(); }
}
