/*
 * Captures microphone audio through NAudio's WaveInEvent into a temporary 16 kHz mono 16-bit WAV
 * file. Start resolves the device from Settings.Microphone, opens the writer and starts capture,
 * publishing its fields only after capture has begun. OnData runs for each captured buffer: it
 * appends the bytes, counts them and updates Level and the running peak. Stop detaches capture,
 * finishes the file and returns a Recording with path, duration and peak. One lock guards the
 * writer, path, byte count and peak. The caller owns the temp file and removes it with
 * Recording.Delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// Microphone capture. Records straight to a 16 kHz mono 16-bit WAV.
/// </summary>
internal sealed class Recorder
{
    public const int SampleRate = 16000;

    /// <summary>Smoothed 0–1 level for the overlay meter.</summary>
    public float Level { get; private set; }
    /// <summary>
    /// Recording state depends on _waveIn alone, and Stop clears it first.
    /// </summary>
    public bool IsRecording => _waveIn != null;

    private WaveInEvent? _waveIn;
    private WaveFileWriter? _writer;
    private string? _path;
    /// <summary>
    /// Number of PCM bytes written so far; Stop turns it into a duration.
    /// </summary>
    private long _bytes;
    /// <summary>
    /// Highest Level seen in the current recording; it becomes Recording.Peak and drives IsSilent.
    /// </summary>
    private float _peak;
    private readonly object _lock = new();

    public static List<string> Devices()
    {
        var result = new List<string>();
        try
        {
            // The list position equals the WaveInEvent device number, which is why Start can use
            // IndexOf directly.
            for (int i = 0; i < WaveInEvent.DeviceCount; i++)
            {
                result.Add(WaveInEvent.GetCapabilities(i).ProductName);
            }
        }
        catch
        {
            // No audio stack at all — callers treat an empty list as "no microphone".
        }
        return result;
    }

    public void Start()
    {
        if (_waveIn != null)
        {
            throw new InvalidOperationException("Already recording");
        }

        var devices = Devices();
        if (devices.Count == 0)
        {
            throw new InvalidOperationException("No microphone was found. Plug one in, or check Windows Sound settings.");
        }

        // Falls back to device 0 when the chosen microphone isn't present.
        int device = Math.Max(0, devices.IndexOf(Settings.Microphone));
        string path = Path.Combine(Path.GetTempPath(), $"dalrotec-{Guid.NewGuid()}.wav");

        // A 50 ms buffer at 16 kHz mono 16-bit is 800 samples, or 1,600 bytes, so OnData runs
        // about 20 times a second.
        var waveIn = new WaveInEvent
        {
            DeviceNumber = device,
            WaveFormat = new WaveFormat(SampleRate, 16, 1),
            BufferMilliseconds = 50,
            NumberOfBuffers = 4,
        };
        var writer = new WaveFileWriter(path, waveIn.WaveFormat);
        // The handler is attached before capture starts, but OnData ignores buffers until _writer
        // is published below.
        waveIn.DataAvailable += OnData;

        try
        {
            waveIn.StartRecording();
        }
        catch (Exception e)
        {
            // Everything created in this call is undone and no field is touched, so the recorder
            // stays idle and Start can be tried again.
            waveIn.DataAvailable -= OnData;
            waveIn.Dispose();
            writer.Dispose();
            try { File.Delete(path); } catch { }
            throw new InvalidOperationException("The microphone is busy or unavailable. Check that Windows allows desktop apps to use it (Settings → Privacy → Microphone). " + e.Message);
        }

        // The fields are set together under the lock, so OnData sees either no writer or a
        // complete set.
        lock (_lock)
        {
            _waveIn = waveIn;
            _writer = writer;
            _path = path;
            _bytes = 0;
            _peak = 0;
            Level = 0;
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        lock (_lock)
        {
            if (_writer is null || e.BytesRecorded <= 0)
            {
                return;
            }

            // A failed write drops this buffer without counting its bytes or updating the meter.
            try { _writer.Write(e.Buffer, 0, e.BytesRecorded); } catch { return; }
            _bytes += e.BytesRecorded;

            // RMS → dBFS over 16-bit little-endian samples, mapped onto 0–1 with a -50 dB floor.
            double sum = 0;
            int samples = e.BytesRecorded / 2;
            for (int i = 0; i < samples; i++)
            {
                // Low byte first, then high byte shifted up; for example bytes 0x10,0x00 give 16.
                short s = (short)(e.Buffer[i * 2] | (e.Buffer[i * 2 + 1] << 8));
                sum += (double)s * s;
            }
            double rms = samples > 0 ? Math.Sqrt(sum / samples) / 32768.0 : 0;
            double db = rms > 0 ? 20 * Math.Log10(rms) : -160;
            // Worked values: rms 0.1 is -20 dB, giving (−20+50)/50 = 0.6. At -50 dB or below the
            // level is 0, and at 0 dB it is 1. Pure silence uses -160, which clamps to 0.
            float level = (float)Math.Max(0, Math.Min(1, (db + 50) / 50));
            Level = level;
            if (level > _peak)
            {
                _peak = level;
            }
        }
    }

    public Recording? Stop()
    {
        WaveInEvent? waveIn;
        lock (_lock)
        {
            // Clearing _waveIn under the lock first makes a second Stop return null and
            // IsRecording false at once.
            waveIn = _waveIn;
            _waveIn = null;
        }
        if (waveIn is null)
        {
            return null;
        }

        try { waveIn.StopRecording(); } catch { }
        waveIn.DataAvailable -= OnData;
        try { waveIn.Dispose(); } catch { }

        lock (_lock)
        {
            // The writer is disposed under the lock so no OnData write can interleave; disposing
            // it completes the WAV file.
            try { _writer?.Dispose(); } catch { }
            _writer = null;
            string? path = _path;
            _path = null;
            long bytes = _bytes;
            float peak = _peak;
            Level = 0;
            if (path is null)
            {
                return null;
            }
            // At 32,000 bytes per second, 48,000 recorded bytes give a Duration of 1.5 seconds.
            return new Recording(path, bytes / (SampleRate * 2.0), peak);
        }
    }
}

internal sealed record Recording(string Path, double Duration, float Peak)
{
    /// <summary>
    /// On the meter's scale, 0.08 is about -46 dBFS, so a recording whose loudest buffer stayed
    /// below that counts as silent.
    /// </summary>
    public bool IsSilent => Peak < 0.08f;
    public void Delete() { try { File.Delete(Path); } catch { } }
}
