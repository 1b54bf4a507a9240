/*
 * Wraps the Windows speech synthesizer. Voices are listed with Turkish ones first, and the chosen
 * voice is set on one shared SpeechSynthesizer. Each sentence is synthesized to a WAV stream,
 * parsed into mono 16-bit samples by Wav.Parse, and trimmed at both ends by AudioUtil before it is
 * yielded. SelectVoice must succeed before Synthesize yields anything, because only it sets
 * _voice.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Fener.Core;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace Fener.Speech;

/// <summary>Windows OneCore konuşma sentezleyicisi.</summary>
public sealed class OneCoreEngine : ISpeechEngine
{
    private readonly SpeechSynthesizer _synth = new();
    private VoiceInformation? _voice;
    
    public string Name => "Windows OneCore";
    public bool SupportsPitch => true;
    public string CurrentVoiceId => _voice?.Id ?? "";

    public IReadOnlyList<VoiceInfo> GetVoices()
    {
        try
        {
            // OrderByDescending on a bool puts voices whose language starts with "tr" first, and
            // each group is then sorted by display name. Detail shows "Kadın" for female voices
            // and "Erkek" for any other gender, followed by the language tag.
            return SpeechSynthesizer.AllVoices
                .OrderByDescending(v => v.Language.StartsWith("tr", StringComparison.OrdinalIgnoreCase))
                .ThenBy(v => v.DisplayName)
                .Select(v => new VoiceInfo(v.Id, v.DisplayName, true,
                    (v.Gender == VoiceGender.Female ? "Kadın" : "Erkek") + " · " + v.Language))
                .ToList();
        }
        catch (Exception ex) { Log.Error("OneCore sesleri listelenemedi", ex); return Array.Empty<VoiceInfo>(); }
    }

    public bool SelectVoice(string voiceId)
    {
        try
        {
            var all = SpeechSynthesizer.AllVoices;
            // An unknown or empty ID falls back to the first Turkish voice; the method fails only
            // when neither kind of voice exists.
            var v = all.FirstOrDefault(x => x.Id == voiceId)
                 ?? all.FirstOrDefault(x => x.Language.StartsWith("tr", StringComparison.OrdinalIgnoreCase));
            if (v is null) return false;
            _synth.Voice = v; _voice = v;
            // Mikroskobik gecikme: cümleler arası duraklamaları kaldır, sesi boğma.
            _synth.Options.AppendedSilence = SpeechAppendedSilence.Min;
            _synth.Options.PunctuationSilence = SpeechPunctuationSilence.Min;
            return true;
        }
        catch (Exception ex) { Log.Error("OneCore sesi seçilemedi", ex); return false; }
    }

    public IEnumerable<AudioChunk> Synthesize(string text, SpeechParams p, CancellationToken ct)
    {
        // Only a successful SelectVoice sets _voice; without it nothing is produced.
        if (_voice is null) yield break;
        foreach (var (s, pct) in TurkishText.SplitSentences(text))
        {
            if (ct.IsCancellationRequested) break;
            // A '\0' punctuation value means the sentence has no closing mark; otherwise the mark
            // is put back onto the spoken text.
            var seg = pct == '\0' ? s : s + pct;
            var chunk = SynthOne(seg, p);
            // A synthesis error ends the whole text instead of skipping one sentence, and a
            // cancellation during synthesis discards the chunk just made.
            if (chunk is null || ct.IsCancellationRequested) break;
            yield return chunk;
        }
    }

    /// <summary>
    /// Rate maps linearly to 0.5–1.0 up to 50 and to 1.0–4.0 above it, so 75 gives 2.5. Pitch 50
    /// maps to 1.0, and pitch is clamped to 0–2. Any failure is logged and returns null.
    /// </summary>
    private AudioChunk? SynthOne(string text, SpeechParams p)
    {
        try
        {
            // OneCore SpeakingRate: 0.5 .. 6.0 (1.0 normal).
            _synth.Options.SpeakingRate = p.Rate <= 50 ? 0.5 + p.Rate / 100.0   // 0.5..1.0
                                                       : 1.0 + (p.Rate - 50) / 50.0 * 3.0;  // 1.0..4.0
            _synth.Options.AudioPitch = Math.Clamp(p.Pitch / 50.0, 0.0, 2.0);
            _synth.Options.AudioVolume = 1.0;
 
            // The method blocks on the asynchronous call so that the synchronous iterator can
            // yield chunks in order.
            using var stream = _synth.SynthesizeTextToStreamAsync(text).AsTask().GetAwaiter().GetResult();
            using var src = stream.AsStreamForRead();
            using var ms = new MemoryStream();
            // The whole stream is copied out because Wav.Parse needs the complete RIFF bytes.
            src.CopyTo(ms);
            var (samples, rate) = Wav.Parse(ms.ToArray());

            // Baş/son sessizliği buduyoruz — duraklamaları önler (mikroskobik gecikme hedefi).
            samples = AudioUtil.TrimLeadingSilence(samples, rate, 300);
            // Samples below an absolute value of 300 count as silence. 5 ms before the first
            // louder sample and 40 ms after the last one are kept.
            samples = AudioUtil.TrimTrailingSilence(samples, rate, 300);

            return new AudioChunk(samples, rate);
        }
        catch (Exception ex)
        {
            Log.Error("OneCore sentez hatası", ex);
            return null;
        }
    }

    public void Dispose() => _synth.Dispose();
}
