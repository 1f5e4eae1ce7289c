/*
 * Taps LibVLC's decoded audio, measures it and replays it through an NAudio output device. The
 * audio callback turns each block of 16-bit stereo frames into per-channel RMS levels and a
 * 1024-sample mono ring, then queues the bytes into a two-second buffer that a WaveOutEvent plays.
 * Snapshot turns the ring into a waveform and a 32-bar spectrum. The gate lock is shared by the
 * callback, device switching, Snapshot and Dispose, and the disposed flag makes late callbacks
 * return without touching the device.
 */
using LibVLCSharp.Shared;
using NAudio.Dsp;
using NAudio.Wave;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LorneTra;

public sealed class AudioAnalysis : IDisposable
{
    private int cursor;
    private double left, right;
    private long lastSample;
    private bool disposed;
    /// <summary>
    /// Matches the format the player is told to deliver in the constructor; when the buffer
    /// overflows, new data is dropped instead of throwing.
    /// </summary>
    private readonly BufferedWaveProvider buffer = new(new WaveFormat(48000, 16, 2))
    {
        BufferDuration = TimeSpan.FromSeconds(2),
        DiscardOnBufferOverflow = true
    };
    private WaveOutEvent output = new() { DesiredLatency = 100 };
    private readonly object gate = new();
    /// <summary>
    /// Ring of the most recent mono samples; cursor is the next write position and so also the
    /// oldest sample.
    /// </summary>
    private readonly float[] samples = new float[1024];

    public AudioAnalysis(MediaPlayer player)
    {
        output.Init(buffer);
        // S16N is signed 16-bit native-endian, so each frame is four bytes, left then right.
        player.SetAudioFormat("S16N", 48000, 2);
        void SafeOutput(Action action)
        {
            try
            {
                lock (gate) if (!disposed) action();
            }
            catch (Exception error)
            {
                DiagnosticLog.Write("audio.output-control", exception: error);
            }
        }
        player.SetAudioCallbacks(
            (_, pcm, count, _) =>
            {
                try
                {
                    // count is in frames. 96,000 frames is two seconds at 48 kHz, the buffer's
                    // whole capacity, so larger blocks are ignored.
                    if (disposed || count > 96_000) return;
                    byte[] bytes = new byte[checked((int)count * 4)];
                    Marshal.Copy(pcm, bytes, 0, bytes.Length);
                    lock (gate)
                    {
                        double l = 0, r = 0;
                        for (int offset = 0; offset < bytes.Length; offset += 4)
                        {
                            float a = BitConverter.ToInt16(bytes, offset) / 32768f;
                            float b = BitConverter.ToInt16(bytes, offset + 2) / 32768f;
                            l += a * a;
                            r += b * b;
                            samples[cursor] = (a + b) * .5f;
                            cursor = (cursor + 1) % samples.Length;
                        }
                        // RMS per channel is the square root of the mean squared sample. Max(1u,
                        // count) avoids dividing by zero on an empty block, which gives 0.
                        left = Math.Sqrt(l / Math.Max(1u, count));
                        right = Math.Sqrt(r / Math.Max(1u, count));
                        lastSample = Environment.TickCount64;
                    }
                    // Normal playback stays at its original timestamps; only unusually full buffers are relieved slightly.
                    long retry = Environment.TickCount64 + 500;
                    while (!disposed && buffer.BufferedDuration.TotalMilliseconds > 180 && Environment.TickCount64 < retry) Thread.Sleep(5);
                    // The callback first waits up to 500 ms, in 5 ms steps, for queued audio to
                    // fall to 180 ms. If the buffer is still above that, it is emptied, which
                    // drops the backlog before this block is queued.
                    if (buffer.BufferedDuration.TotalMilliseconds > 180) buffer.ClearBuffer();
                    if (disposed) return;
                    lock (gate)
                    {
                        // Checked again inside the lock because Dispose may have run while this
                        // thread slept.
                        if (disposed) return;
                        buffer.AddSamples(bytes, 0, bytes.Length);
                        // Calling Play on every block starts output on the first block and also
                        // resumes a paused device.
                        output.Play();
                    }
                }
                catch (Exception error)
                {
                    // LibVLC can call this callback after the analyzer has been disposed during a rapid player switch.
                    // Dropping that already-dead sample avoids a global unhandled exception at process exit.
                    DiagnosticLog.Write("audio.output", exception: error);
                }
            },
            (_, _) => SafeOutput(() => output.Pause()),
            (_, _) => SafeOutput(() => output.Play()),
            (_, _) => SafeOutput(buffer.ClearBuffer),
            _ => { });
    }

    public float Volume { set => output.Volume = Math.Clamp(value, 0, 1); }

    public static string[] Devices => Enumerable.Range(0, WaveOut.DeviceCount).Select(i => WaveOut.GetCapabilities(i).ProductName).ToArray();

    /// <summary>
    /// The new device is initialized before the old one is touched, so a failed Init leaves the
    /// current output running and rethrows. Volume carries over, and playback resumes only if it
    /// was running.
    /// </summary>
    public void SelectDevice(int device)
    {
        lock (gate)
        {
            var replacement = new WaveOutEvent { DesiredLatency = 100, DeviceNumber = device };
            try { replacement.Init(buffer); replacement.Volume = output.Volume; }
            catch { replacement.Dispose(); throw; }
            bool wasPlaying = output.PlaybackState == PlaybackState.Playing;
            output.Stop();
            output.Dispose();
            output = replacement;
            if (wasPlaying) output.Play();
        }
    }

    public (double Left, double Right, float[] Wave, double[] Spectrum) Snapshot(bool playing)
    {
        lock (gate)
        {
            var wave = new float[1024];
            // Returns silence when not playing or when no block has arrived for 500 ms: zero
            // levels and zeroed arrays.
            if (!playing || Environment.TickCount64 - lastSample > 500) return (0, 0, wave, new double[32]);
            var fft = new Complex[1024];
            for (int i = 0; i < 1024; i++)
            {
                wave[i] = samples[(cursor + i) % 1024];
                fft[i].X = (float)(wave[i] * FastFourierTransform.HannWindow(i, 1024));
            }
            // Exponent 10 means 2^10 = 1024 points; only bins below 512 are used.
            FastFourierTransform.FFT(true, 10, fft);
            var spectrum = new double[32];
            for (int bar = 0; bar < 32; bar++)
            {
                // Bar edges grow as powers of 512, so low bars span few bins and high bars many:
                // bar 0 takes bin 1, and bar 16 takes bins 22 to 26. Each bar keeps its largest
                // magnitude, multiplied by 12.
                int first = Math.Max(1, (int)Math.Pow(512, bar / 32.0));
                int last = Math.Max(first + 1, (int)Math.Pow(512, (bar + 1) / 32.0));
                for (int i = first; i < Math.Min(512, last); i++)
                    spectrum[bar] = Math.Max(spectrum[bar], Math.Sqrt(fft[i].X * fft[i].X + fft[i].Y * fft[i].Y) * 12);
            }
            return (left, right, wave, spectrum);
        }
    }

    /// <summary>
    /// Sets the flag without taking the lock, so a callback waiting for buffer space stops waiting;
    /// the device stays open until Dispose.
    /// </summary>
    public void BeginShutdown() => disposed = true;
    public void Dispose()
    {
        // Under the gate, so the device is never torn down while SelectDevice swaps it or the
        // callback plays it, and a freshly swapped device is the one disposed.
        lock (gate)
        {
            disposed = true;
            output.Stop();
            output.Dispose();
        }
    }
}
