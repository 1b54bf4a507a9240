/*
 * Plays 16-bit mono PCM through one shared-mode WASAPI output fed by an in-memory buffer, and
 * synthesizes short sine tones for notifications. EnsureFormat builds the output on first use and
 * rebuilds it when the sample rate changes, which drops audio still queued. Enqueue scales and
 * converts samples into the buffer. The _gate lock guards output and buffer, and a playback error
 * triggers a rebuild at the last rate.
 */
using Fener.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Fener.Speech;

public sealed class AudioOutput : IDisposable
{
    private readonly object _gate = new();
    private WasapiOut? _out;
    private BufferedWaveProvider? _buffer;
    private int _sampleRate;

    public int SampleRate => _sampleRate;

    public void EnsureFormat(int sampleRate)
    {
        lock (_gate)
        {
            if (_out != null && _sampleRate == sampleRate)
            {
                return;
            }
            DisposeOutput();

            _sampleRate = sampleRate;
            _buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, 1))
            {
                BufferDuration = TimeSpan.FromMinutes(3),
                DiscardOnBufferOverflow = true,
                ReadFully = true
            };
            _out = new WasapiOut(AudioClientShareMode.Shared, true, 30);
            _out.PlaybackStopped += OnPlaybackStopped;
            _out.Init(_buffer);
            _out.Play();
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null)
        {
            return;
        }
        Log.Warn("Ses çıkışı durdu, yeniden başlatılıyor: " + e.Exception.Message);
        // The rebuild runs on the thread pool, away from the callback that reported the error; the
        // old output is disposed under the lock, so EnsureFormat then creates a fresh one at the
        // remembered rate.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            int rate;
            lock (_gate)
            {
                rate = _sampleRate;
                DisposeOutput();
            }
            try
            {
                EnsureFormat(rate);
            }
            catch (Exception ex)
            {
                Log.Error("Ses çıkışı kurulamadı", ex);
            }
        });
    }

    /// <summary>Örnekleri 16-bit PCM olarak sıraya ekler; fazlası düşer (ek arabellek yok).</summary>
    public void Enqueue(short[] samples, int sampleRate, float volume)
    {
        EnsureFormat(sampleRate);
        var bytes = new byte[samples.Length * 2];
        var index = 0;
        for (var i = 0; i < samples.Length; i++)
        {
            int v = (int)(samples[i] * volume);
            // Scaling can exceed 16 bits: 30000 at volume 1.5 gives 45000, clamped to 32767; bytes
            // are then written low byte first, as 16-bit PCM expects.
            if (v > short.MaxValue) { v = short.MaxValue; }
            else if (v < short.MinValue) { v = short.MinValue; }
            bytes[index] = (byte)v;
            bytes[index + 1] = (byte)(v >> 8);
            index += 2;
        }
        lock (_gate)
        {
            _buffer?.AddSamples(bytes, 0, bytes.Length);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _buffer?.ClearBuffer();
        }
    }

    public bool IsPlaying
    {
        get
        {
            lock (_gate)
            {
                return _buffer != null && _buffer.BufferedBytes > 0;
            }
        }
    }

    /// <summary>Earcon sesi: kısa sinüs dalgası, başı ve sonu yumuşatılır.</summary>
    public void Tone(double freqHz, int ms, float volume)
    {
        var rate = _sampleRate > 0 ? _sampleRate : 22050;
        // Before any output exists the rate is 22050 Hz. A 100 ms tone then gives 2205 samples and
        // a fade of min(551, 110) = 110 samples, about 5 ms at each end, with a peak of 9000
        // before volume scaling.
        var total = rate * ms / 1000;
        var fade = Math.Min(total / 4, rate / 200);
        var samples = new short[total];
        for (var i = 0; i < total; i++)
        {
            double env = 1.0;
            if (i < fade) { env = (double)i / fade; }
            else if (i > total - fade) { env = (double)(total - i) / fade; }
            samples[i] = (short)(Math.Sin(2 * Math.PI * freqHz * i / rate) * 9000 * env);
        }
        Enqueue(samples, rate, volume);
    }

    private void DisposeOutput()
    {
        if (_out != null)
        {
            // Unsubscribing before Stop keeps this deliberate stop from reaching
            // OnPlaybackStopped.
            _out.PlaybackStopped -= OnPlaybackStopped;
            try { _out.Stop(); } catch { }
            _out.Dispose();
            _out = null;
        }
        _buffer = null;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            DisposeOutput();
        }
    }
}
