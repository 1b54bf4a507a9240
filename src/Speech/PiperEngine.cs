/*
 * Turns text into 16-bit PCM with a VITS ONNX voice model. SelectVoice finds the model and its
 * JSON config, opens an InferenceSession, then reads the sample rate, inference scales and
 * phoneme-to-id map, and runs a warm-up. Synthesize splits text into sentences and phonemizes each
 * through EspeakNative, then maps the phonemes to ids with ToIds, runs Infer and trims silence.
 * Audio for short sentences is kept in a least-recently-used cache keyed by voice, rate and text,
 * and the cache is emptied when a voice is loaded. Synthesize yields nothing until SelectVoice has
 * succeeded.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Fener.Core;

namespace Fener.Speech;

/// <summary>
/// Piper TTS (VITS ONNX modeli) ile Türkçe sentezleme. espeak-ng phonemizer'ı kullanır.
/// Model dosyaları (.onnx + .onnx.json) voices/ klasöründen yüklenir.
/// </summary>
public sealed class PiperEngine : ISpeechEngine
{
    // İndirme adresi: https://github.com/rhasspy/piper/blob/master/VOICES.md
    public static readonly (string Id, string DisplayName, string Description)[] Catalog =
    {
        ("tr_TR-fahrettin-medium", "Fahrettin", "Erkek · doğal · önerilen"),
        ("tr_TR-fettah-medium", "Fettah", "Erkek · net"),
        ("tr_TR-dfki-medium", "DFKI", "Erkek · hızlı okumada anlaşılır"),
    };

    /// <summary>
    /// Null until a voice loads; IsReady and Synthesize both depend on it.
    /// </summary>
    private InferenceSession? _session;
    /// <summary>
    /// Maps a phoneme string to one or more model ids; LoadConfig replaces the whole dictionary.
    /// </summary>
    private Dictionary<string, long[]> _idMap = new();
    private int _sampleRate = 22050;
    /// <summary>
    /// Defaults for configs without an inference section; when a loaded config omits a key, the
    /// value from the previous load stays.
    /// </summary>
    private float _noiseScale = 0.667f, _lengthScale = 1.0f, _noiseW = 0.8f;
    /// <summary>
    /// True when the model takes a speaker input; Infer then always passes speaker 0.
    /// </summary>
    private bool _hasSid;
    private string _voiceId = "";
    /// <summary>
    /// Holds at most 400 clips.
    /// </summary>
    private readonly ShortClipCache _cache = new(400);

    public string Name => "Piper";
    public bool SupportsPitch => false;
    public string CurrentVoiceId => _voiceId;
    public bool IsReady => _session != null;

    /// Önce kullanıcı klasörüne, sonra paketli (bundled) modellere bakar.
    public static string? FindModel(string voiceId)
    {
        // The user folder is checked first, so a user copy of a voice wins over the bundled one.
        foreach (var dir in new[] { Paths.VoicesDir, Paths.BundledVoicesDir })
        {
            var p = Path.Combine(dir, voiceId + ".onnx");
            // A model counts only when its .onnx.json config sits beside it.
            if (File.Exists(p) && File.Exists(p + ".json")) return p;
        }
        return null;
    }

    public IReadOnlyList<VoiceInfo> GetVoices() =>
        Catalog.Select(c => new VoiceInfo(c.Id, c.DisplayName, FindModel(c.Id) != null, c.Description)).ToList();

    public bool SelectVoice(string voiceId)
    {
        // Reselecting the loaded voice does no work.
        if (voiceId == _voiceId && _session != null) return true;
        var modelPath = FindModel(voiceId);
        if (modelPath == null) return false;
        // Phonemization needs eSpeak, so a voice cannot load without it.
        if (!EspeakNative.EnsureInitialized()) return false;
        try
        {
            using var opts = new SessionOptions
            {
                GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
                ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
                IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            };
            // The new session and config are loaded before the old session is disposed, so a
            // failing load leaves the previous session usable with its own config.
            var newSession = new InferenceSession(modelPath, opts);
            try { LoadConfig(modelPath + ".json"); }
            catch { newSession.Dispose(); throw; }
            _session?.Dispose();
            _session = newSession;
            _hasSid = newSession.InputMetadata.ContainsKey("sid");
            _voiceId = voiceId;
            // Drops clips cached for the previous voice.
            _cache.Clear();
            // Isınma: ilk gerçek cümlede gecikme olmaması için küçük bir örnek sentezle.
            foreach (var _ in Synthesize("Fener", new SpeechParams(50, 50), CancellationToken.None)) { }
            // Cleared again because the warm-up word is short enough to have been cached.
            _cache.Clear();
            Log.Info($"Piper sesi yüklendi: {voiceId}");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error($"Piper sesi yüklenemedi: {voiceId}", ex);
            return false;
        }
    }

    private void LoadConfig(string jsonPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath, Encoding.UTF8));
        var root = doc.RootElement;
        // sample_rate is required; if it is missing, GetProperty throws and SelectVoice returns
        // false. Fields change only once the whole config has been read.
        var sampleRate = root.GetProperty("audio").GetProperty("sample_rate").GetInt32();
        float noiseScale = _noiseScale, lengthScale = _lengthScale, noiseW = _noiseW;
        if (root.TryGetProperty("inference", out var inf))
        {
            if (inf.TryGetProperty("noise_scale", out var ns)) noiseScale = ns.GetSingle();
            if (inf.TryGetProperty("length_scale", out var ls)) lengthScale = ls.GetSingle();
            if (inf.TryGetProperty("noise_w", out var nw)) noiseW = nw.GetSingle();
        }
        var map = new Dictionary<string, long[]>();
        // Each JSON key is a phoneme and its value is an array of ids.
        foreach (var p in root.GetProperty("phoneme_id_map").EnumerateObject())
            map[p.Name] = p.Value.EnumerateArray().Select(x => x.GetInt64()).ToArray();
        (_sampleRate, _noiseScale, _lengthScale, _noiseW) = (sampleRate, noiseScale, lengthScale, noiseW);
        _idMap = map;
    }

    /// <summary>
    /// Metni cümle cümle sentezler ve parça parça verir. Cümle sonu işareti fonem dizisine eklenir.
    /// </summary>
    public IEnumerable<AudioChunk> Synthesize(string text, SpeechParams p, CancellationToken ct)
    {
        // With no voice loaded, nothing is yielded.
        if (_session == null) yield break;
        var speed = RateToSpeed(p.Rate);
        foreach (var (sentence, terminator) in TurkishText.SplitSentences(text))
        {
            if (ct.IsCancellationRequested) yield break;
            // Rate is in the key because it changes clip length; pitch is left out because this
            // engine ignores it.
            var key = _voiceId + "|" + p.Rate + "|" + sentence + terminator;
            if (!_cache.TryGet(key, out var audio))
            {
                var phonemes = EspeakNative.Phonemize(sentence);
                // Sentences that give no phonemes, such as bare punctuation, are skipped.
                if (string.IsNullOrWhiteSpace(phonemes)) continue;
                // '\0' means the sentence had no terminator; otherwise the mark is passed on so
                // the model can shape the intonation.
                if (terminator != '\0') phonemes += terminator;
                // Dividing by speed shortens the output: at speed 2.0 with a config scale of 1.0,
                // the model gets 0.5.
                audio = Infer(ToIds(phonemes), _lengthScale / speed);
                audio = AudioUtil.TrimLeadingSilence(audio, _sampleRate);
                audio = AudioUtil.TrimTrailingSilence(audio, _sampleRate);
                // Only sentences of up to 32 characters are cached, which keeps the 400-entry
                // cache small.
                if (sentence.Length <= 32) _cache.Add(key, audio); // tek harf/sayı/kısa sözcük önbelleği
            }
            // Checked again because inference can take long enough for a cancel to arrive.
            if (ct.IsCancellationRequested) yield break;
            yield return new AudioChunk(audio, _sampleRate);
        }
    }

    /// 0 = 0.6x, 50 = 1.0x, 100 = 2.6x (parçalı doğrusal).
    private static float RateToSpeed(int rate)
        => rate > 50 ? 1f + (rate - 50) / 50f * 1.6f : 0.6f + rate / 50f * 0.4f;

    /// <summary>
    /// Piper'ın phonemize'i: başa ^ ve _, her fonemden sonra _, sona $.
    /// </summary>
    private long[] ToIds(string phonemes)
    {
        // Capacity guess: one id plus one pad per character, plus the start and end markers.
        var ids = new List<long>(phonemes.Length * 2 + 4);
        // Falls back to id 0 when the map has no pad symbol.
        var pad = _idMap.TryGetValue("_", out var tp) ? tp : new[] { 0L };
        if (_idMap.TryGetValue("^", out var bos)) ids.AddRange(bos);
        ids.AddRange(pad);
        // Runes keep characters outside the BMP whole; phonemes missing from the map are dropped
        // without a pad.
        foreach (var rune in phonemes.EnumerateRunes())
        {
            if (_idMap.TryGetValue(rune.ToString(), out var pid))
            {
                ids.AddRange(pid);
                ids.AddRange(pad);
            }
        }
        // For "ab" the result is ^ _ a _ b _ $, each symbol replaced by its ids.
        if (_idMap.TryGetValue("$", out var eos)) ids.AddRange(eos);
        return ids.ToArray();
    }

    private short[] Infer(long[] ids, float lengthScale)
    {
        // Batch size 1: a [1, n] id tensor, its length, and noise, length and noise-width scales
        // in that order.
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<long>(ids, new[] { 1, ids.Length })),
            NamedOnnxValue.CreateFromTensor("input_lengths", new DenseTensor<long>(new[] { (long)ids.Length }, new[] { 1 })),
            NamedOnnxValue.CreateFromTensor("scales", new DenseTensor<float>(new[] { _noiseScale, lengthScale, _noiseW }, new[] { 3 })),
        };
        if (_hasSid)
            inputs.Add(NamedOnnxValue.CreateFromTensor("sid", new DenseTensor<long>(new[] { 0L }, new[] { 1 })));

        using var result = _session!.Run(inputs);
        // The first output holds the waveform as floats.
        var floats = result.First().AsEnumerable<float>().ToArray();
        // Normalize et (tepe ~%90): modeller çok kısık üretebiliyor.
        var max = 0.01f;
        foreach (var f in floats) max = Math.Max(max, Math.Abs(f));
        var gain = 32767f / max * 0.9f;
        var pcm = new short[floats.Length];
        for (int i = 0; i < floats.Length; i++)
            pcm[i] = (short)Math.Clamp(floats[i] * gain, -32768f, 32767f);
        return pcm;
    }

    public void Dispose()
    {
        _session?.Dispose();
        _session = null;
    }
}

/// <summary>Tekrar eden kısa sesler (tek harf, sayı) için küçük LRU önbellek.</summary>
internal sealed class ShortClipCache
{
    /// <summary>
    /// The dictionary finds a key in one lookup, and the list keeps recency with the newest clip at
    /// the head.
    /// </summary>
    private readonly int _capacity;
    private readonly Dictionary<string, LinkedListNode<(string Key, short[] Audio)>> _map = new();
    private readonly LinkedList<(string Key, short[] Audio)> _lru = new();

    public ShortClipCache(int capacity) => _capacity = capacity;

    public bool TryGet(string key, out short[] audio)
    {
        if (_map.TryGetValue(key, out var node))
        {
            // A hit moves the clip to the head so it is evicted last.
            _lru.Remove(node);
            _lru.AddFirst(node);
            audio = node.Value.Audio;
            return true;
        }
        audio = Array.Empty<short>();
        return false;
    }

    public void Add(string key, short[] audio)
    {
        // A duplicate key is ignored and does not refresh its position.
        if (_map.ContainsKey(key)) return;
        _lru.AddFirst((key, audio));
        _map[key] = _lru.First!;
        // Each Add inserts at most one entry, so removing one tail node is enough to stay within
        // capacity.
        if (_map.Count > _capacity)
        {
            var last = _lru.Last!;
            _lru.RemoveLast();
            _map.Remove(last.Value.Key);
        }
    }

    public void Clear() { _map.Clear(); _lru.Clear(); }
}
