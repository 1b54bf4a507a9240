/*
 * Fits the eSpeak NG wrapper to the engine contract with one fixed Turkish voice. Rate and pitch
 * are converted once per text. Each sentence then goes through EspeakNative.Synthesize with an
 * abort check tied to the cancellation token, and only leading silence is trimmed.
 */
using System.IO;
using Fener.Core;

namespace Fener.Speech;

/// <summary>eSpeak-ng formant sentezi  — mikroskobik gecikme, robotik ses.</summary>
public sealed class EspeakEngine : ISpeechEngine
{
    public string Name => "eSpeak NG";
    public bool SupportsPitch => true;
    public string CurrentVoiceId => "tr";

    /// <summary>
    /// Installed reflects whether the native DLL exists on disk, without loading it.
    /// </summary>
    public IReadOnlyList<VoiceInfo> GetVoices() =>
        new[] { new VoiceInfo("tr", "eSpeak Türkçe", File.Exists(Path.Combine(Paths.NativeDir, "espeak-ng.dll")),
                              "Robotik · çok hızlı") };

    /// <summary>
    /// The ID is ignored; success means the native library initialized.
    /// </summary>
    public bool SelectVoice(string voiceId) => EspeakNative.EnsureInitialized();

    public IEnumerable<AudioChunk> Synthesize(string text, SpeechParams p, CancellationToken ct)
    {
        // Rate (%0-100) → wpm 120..470 aralığı. Pitch eSpeak 0-100.
        int wpm = p.Rate <= 50 ? 120 + p.Rate * 2 : 220 + (p.Rate - 50) * 5;
        // Rate maps to 120–220 wpm up to 50 and then adds 5 wpm per step, so Rate 80 gives 370.
        int pitch = Math.Clamp(p.Pitch, 0, 100);
        foreach (var (s, pct) in TurkishText.SplitSentences(text))
        {
            if (ct.IsCancellationRequested) break;
            var seg = pct == '\0' ? s : s + pct;
            var samples = EspeakNative.Synthesize(seg, wpm, pitch, () => ct.IsCancellationRequested);
            // An empty result, from failed initialization or an abort before any audio, skips the
            // sentence instead of ending the loop.
            if (samples.Length == 0) continue;
            samples = AudioUtil.TrimLeadingSilence(samples, EspeakNative.SampleRate, 300);
            yield return new AudioChunk(samples, EspeakNative.SampleRate);
        }
    }

    public void Dispose() { }
}
