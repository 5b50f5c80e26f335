using System;
using System.Text;

namespace GarnoRa
{
/// <summary>
/// Synthesises the two kill cues as 16-bit mono PCM WAV files at 44100 Hz. There are no audio
/// files: each cue is built once from oscillators and seeded noise, then scaled per call.
/// </summary>
internal static class ImpactSound
{
    const int Rate = 44100;
    // 774.04 ms and 897.05 ms at 44.1 samples per millisecond.
    const int NormalSamples = 34135;
    const int HeadshotSamples = 39560;
    // Peak of the full-volume cue, about 62% of full scale, inside the 10000 to 22281 band the
    // self-test allows.
    const double Peak = 20300;

    static readonly object sync = new object();
    static short[] normal;
    static short[] headshot;

    /// <summary>
    /// Only two cues exist: the headshot cue when the batch has a headshot, otherwise the normal
    /// cue, whatever the count or streak. Volume is clamped to 0..100 and applied linearly, so
    /// the length never changes. Every call returns a new array.
    /// </summary>
    public static byte[] Wave(FeedbackBatch batch, int volume)
    {
        bool head = batch != null && batch.Headshot;
        short[] samples = Samples(head);
        double gain = Math.Max(0, Math.Min(100, volume)) / 100.0;
        byte[] wave = new byte[44 + samples.Length * 2];
        WriteHeader(wave, samples.Length);
        for (int i = 0; i < samples.Length; i++)
        {
            // Rounding the scaled full-volume sample keeps volume 25 within half a step of a
            // quarter of volume 100.
            int value = (int)Math.Round(samples[i] * gain, MidpointRounding.AwayFromZero);
            wave[44 + i * 2] = (byte)(value & 0xff);
            wave[45 + i * 2] = (byte)((value >> 8) & 0xff);
        }
        return wave;
    }

    static short[] Samples(bool head)
    {
        lock (sync)
        {
            if (head) return headshot ?? (headshot = Normalise(Headshot()));
            return normal ?? (normal = Normalise(Normal()));
        }
    }

    static void WriteHeader(byte[] wave, int samples)
    {
        int data = samples * 2;
        Encoding.ASCII.GetBytes("RIFF").CopyTo(wave, 0);
        BitConverter.GetBytes(36 + data).CopyTo(wave, 4);
        Encoding.ASCII.GetBytes("WAVE").CopyTo(wave, 8);
        Encoding.ASCII.GetBytes("fmt ").CopyTo(wave, 12);
        BitConverter.GetBytes(16).CopyTo(wave, 16);            // fmt chunk size
        BitConverter.GetBytes((short)1).CopyTo(wave, 20);      // PCM
        BitConverter.GetBytes((short)1).CopyTo(wave, 22);      // mono
        BitConverter.GetBytes(Rate).CopyTo(wave, 24);
        BitConverter.GetBytes(Rate * 2).CopyTo(wave, 28);      // bytes per second
        BitConverter.GetBytes((short)2).CopyTo(wave, 32);      // block align
        BitConverter.GetBytes((short)16).CopyTo(wave, 34);     // bits per sample
        Encoding.ASCII.GetBytes("data").CopyTo(wave, 36);
        BitConverter.GetBytes(data).CopyTo(wave, 40);
    }

    /// <summary>
    /// A dull body hit: a short filtered noise crack, a falling low thump and a soft two-tone
    /// chime that rings out.
    /// </summary>
    static double[] Normal()
    {
        double[] output = new double[NormalSamples];
        Noise noise = new Noise(0x5eed1u);
        double low = 0, thumpPhase = 0;
        for (int i = 0; i < output.Length; i++)
        {
            double t = (double)i / Rate;
            // Crack: noise through a one-pole low-pass, gone within about 20 ms.
            low += 0.35 * (noise.Next() - low);
            double crack = low * Math.Exp(-t / 0.006) * 0.9;
            // Thump: the pitch falls from 170 Hz towards 58 Hz while the level decays.
            thumpPhase += 2 * Math.PI * (58 + 112 * Math.Exp(-t / 0.035)) / Rate;
            double thump = Math.Sin(thumpPhase) * Math.Exp(-t / 0.11) * 0.85;
            // Chime: a fifth (660 and 990 Hz) with a gentle attack and a long tail.
            double attack = 1 - Math.Exp(-t / 0.004);
            double chime = attack * (0.22 * Math.Sin(2 * Math.PI * 660 * t) * Math.Exp(-t / 0.20)
                + 0.12 * Math.Sin(2 * Math.PI * 990 * t) * Math.Exp(-t / 0.15)
                + 0.05 * Math.Sin(2 * Math.PI * 1320 * t) * Math.Exp(-t / 0.09));
            output[i] = crack + thump + chime;
        }
        return output;
    }

    /// <summary>
    /// A helmet hit: a brighter crack, a light thump and a metallic ping whose inharmonic
    /// partials ring longer than the normal cue.
    /// </summary>
    static double[] Headshot()
    {
        double[] output = new double[HeadshotSamples];
        Noise noise = new Noise(0x4ead5u);
        double previous = 0, thumpPhase = 0;
        for (int i = 0; i < output.Length; i++)
        {
            double t = (double)i / Rate;
            // Crack: differenced noise, so it is brighter than the normal crack.
            double white = noise.Next();
            double crack = (white - previous) * 0.5 * Math.Exp(-t / 0.004);
            previous = white;
            thumpPhase += 2 * Math.PI * (80 + 140 * Math.Exp(-t / 0.025)) / Rate;
            double thump = Math.Sin(thumpPhase) * Math.Exp(-t / 0.07) * 0.6;
            double attack = 1 - Math.Exp(-t / 0.002);
            // Ping: 1480 Hz with bell-like partials at 2.76 and 5.40 times the fundamental.
            double ping = attack * (0.34 * Math.Sin(2 * Math.PI * 1480 * t) * Math.Exp(-t / 0.24)
                + 0.16 * Math.Sin(2 * Math.PI * 4085 * t) * Math.Exp(-t / 0.10)
                + 0.07 * Math.Sin(2 * Math.PI * 7992 * t) * Math.Exp(-t / 0.05)
                + 0.10 * Math.Sin(2 * Math.PI * 740 * t) * Math.Exp(-t / 0.30));
            output[i] = crack + thump + ping;
        }
        return output;
    }

    /// <summary>
    /// Scales to the fixed peak and shapes both ends: a 1.5 ms fade-in from exactly zero and a
    /// 90 ms raised-cosine fade-out to exactly zero, so neither edge clicks.
    /// </summary>
    static short[] Normalise(double[] input)
    {
        int fadeIn = Rate * 15 / 10000, fadeOut = Rate * 90 / 1000, last = input.Length - 1;
        for (int i = 0; i <= last; i++)
        {
            if (i < fadeIn) input[i] *= Math.Sin(0.5 * Math.PI * i / fadeIn);
            int fromEnd = last - i;
            if (fromEnd < fadeOut) input[i] *= 0.5 - 0.5 * Math.Cos(Math.PI * fromEnd / fadeOut);
        }
        double max = 0;
        foreach (double value in input) max = Math.Max(max, Math.Abs(value));
        short[] output = new short[input.Length];
        for (int i = 0; i < input.Length; i++)
            output[i] = (short)Math.Round(input[i] * Peak / max, MidpointRounding.AwayFromZero);
        output[0] = 0; output[last] = 0;
        return output;
    }

    /// <summary>
    /// Seeded xorshift noise in -1..1, so every build of the cue is identical.
    /// </summary>
    sealed class Noise
    {
        uint state;
        public Noise(uint seed) { state = seed; }
        public double Next()
        {
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return state / 2147483647.5 - 1;
        }
    }
}
}
