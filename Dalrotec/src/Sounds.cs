/*
 * Plays short tone cues that are synthesized in memory as WAV bytes rather than loaded from files.
 * Play does nothing while Settings.SoundsEnabled is off. Otherwise it builds and caches one
 * SoundPlayer per Kind on first use, then plays it. Synth renders each note as a sine with its
 * second harmonic, shaped by fade-in and fade-out ramps and followed by a short silence. It then
 * prefixes a 44-byte RIFF header for 22,050 Hz mono 16-bit PCM.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// Short synthesized cues for record start / transcription done / error.
/// </summary>
internal static class Sounds
{
    public enum Kind { Start, Done, Error }

    private const int SampleRate = 22050;
    /// <summary>
    /// Each cue is synthesized once, then reused for every later play.
    /// </summary>
    private static readonly Dictionary<Kind, SoundPlayer> Players = new();

    public static void Play(Kind kind)
    {
        if (!Settings.SoundsEnabled)
        {
            return;
        }

        try
        {
            if (!Players.TryGetValue(kind, out var player))
            {
                // Each tuple is frequency in Hz, length in ms and gain. Done plays two notes in
                // sequence; every other kind gets the single longer low note.
                player = new SoundPlayer(new MemoryStream(kind switch
                {
                    Kind.Start => Synth((880, 70, 0.35)),
                    Kind.Done => Synth((660, 80, 0.30), (990, 130, 0.30)),
                    _ => Synth((196, 200, 0.40)),
                }));
                player.Load(); // pre-load: the first cue must not stall the dictation path
                Players[kind] = player;
            }
            player.Play();
        }
        catch
        {
            // Cue playback is decoration — a missing audio service must never surface as an error.
        }
    }

    private static byte[] Synth(params (double freq, int ms, double gain)[] notes)
    {
        var samples = new List<short>();
        foreach (var (freq, ms, gain) in notes)
        {
            // For example, a 70 ms note gives 22050 × 70 / 1000 = 1,543 samples after integer
            // division.
            int count = SampleRate * ms / 1000;
            for (int i = 0; i < count; i++)
            {
                double t = i / (double)SampleRate;
                // The envelope rises from 0 to 1 over the first 8 ms (about 176 samples) and falls
                // back to 0 over the last 30 ms, so notes start and end without a hard jump.
                double edge = Math.Min(1, i / (SampleRate * 0.008)) * Math.Min(1, (count - i) / (SampleRate * 0.030));
                // The fundamental at 0.8 plus the octave at 0.2 never exceeds magnitude 1, so
                // after gain and 32767 the value stays within short range.
                double tone = Math.Sin(2 * Math.PI * freq * t) * 0.8 + Math.Sin(2 * Math.PI * freq * 2 * t) * 0.2;
                samples.Add((short)(tone * edge * gain * 32767));
            }
            // 441 zero samples (20 ms) follow every note, which separates the two Done notes.
            for (int i = 0; i < SampleRate * 0.020; i++)
            {
                samples.Add(0);
            }
        }

        byte[] data = new byte[samples.Count * 2];
        Buffer.BlockCopy(samples.ToArray(), 0, data, 0, data.Length);

        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            w.Write("RIFF"u8.ToArray());
            // The RIFF size excludes its first 8 bytes: the 36 remaining header bytes plus the
            // sample data.
            w.Write(36 + data.Length);
            w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray());
            // A 16-byte fmt chunk follows: PCM format 1, 1 channel, the sample rate, a byte rate
            // of rate × 2, a block align of 2 and 16 bits per sample.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(SampleRate);
            w.Write(SampleRate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data"u8.ToArray());
            w.Write(data.Length);
            w.Write(data);
        }
        // ToArray still works on the MemoryStream after the BinaryWriter above has closed it.
        return stream.ToArray();
    }
}
