/*
 * Sends all speech and tones through one background thread that drains an unbounded job queue.
 * Each job carries the generation that was current when it was posted. Cancel raises the
 * generation, cancels the shared token source and clears playback, so the worker skips stale jobs
 * and a running synthesis stops at its next token check. Control jobs posted with generation -1,
 * such as engine loading, are never skipped. Speak, SpeakChar and PlayEarcon post work.
 * LoadEngineInternal picks the first engine that loads a voice, and SpeakNow streams that engine's
 * chunks into AudioOutput.
 */
using System.Collections.Concurrent;
using Fener.Core;

namespace Fener.Speech;

/// <summary>
/// Ses sistemi: tüm sentez ve ses çıkışı tek bir arkaplan iş parçacığında (kuyruk)
/// çalışır, arayüz asla beklemez. Kesme = jenerasyon artır + kuyruğu boşalt + oynatıyı sustur.
/// </summary>
public sealed class SpeechManager : IDisposable
{
    /// <summary>
    /// Read afresh on every call, so changes to rate, pitch, volume or mode apply to the next
    /// utterance.
    /// </summary>
    private readonly FenerSettings _settings;
    private readonly AudioOutput _audio = new();
    // Sınırsız kuyruk: Add tüketiciyi asla bekletmemeli (sınırlıyken kuyruk dolduğunda
    // UI/ana iş parçacığı Add'de bloklanıyordu = arayüz donması). Bellek, jenerasyon
    // kontrolüyle sınırlı: kesilen işler worker'da atlanır.
    private readonly BlockingCollection<Job> _queue = new();
    private readonly Thread _worker;
    /// <summary>
    /// Replaced by Cancel; the worker hands each job the token of whichever source is current when
    /// the job starts.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Only Cancel raises it; jobs stamped with an older value are dropped.
    /// </summary>
    private long _generation;

    /// <summary>
    /// Engines are created on first use and kept per kind; the lock exists because GetEngine is
    /// public and can be called from any thread.
    /// </summary>
    private readonly Dictionary<SpeechEngineKind, ISpeechEngine> _engines = new();
    /// <summary>
    /// Assigned only inside LoadEngineInternal, which runs on the speech thread.
    /// </summary>
    private ISpeechEngine? _engine;

    public event Action<string>? Spoken;   // konuşulan metin (sonuç penceresi için)
    public event Action? EngineChanged;

    public string ActiveEngineName { get; private set; } = "-";
    public string ActiveVoiceName { get; private set; } = "-";
    public SpeechEngineKind? ActiveEngineKind { get; private set; }

    public SpeechManager(FenerSettings settings)
    {
        _settings = settings;
        // A background thread does not keep the process alive at exit; the raised priority helps
        // keep speech responsive.
        _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "Fener.Speech", Priority = ThreadPriority.AboveNormal };
        _worker.Start();
    }

    // ---------------------------------------------------------------------
    // Motor / ses seçimi
    // ---------------------------------------------------------------------

    public void ApplyEngineFromSettings() => RunOnSpeechThread(LoadEngineInternal);

    /// <summary>
    /// Example: with OneCore chosen in settings, the order is OneCore, Piper, Espeak, and each kind
    /// is tried once.
    /// </summary>
    private void LoadEngineInternal()
    {
        // Seçilen motor olmazsa sırayla dene: Piper -> OneCore -> eSpeak
        var order = new List<SpeechEngineKind> { _settings.Engine };
        foreach (var k in new[] { SpeechEngineKind.Piper, SpeechEngineKind.OneCore, SpeechEngineKind.Espeak })
            if (!order.Contains(k)) order.Add(k);

        foreach (var kind in order)
        {
            try
            {
                var engine = GetEngine(kind);
                // eSpeak is always asked for the "tr" voice.
                var wantedVoice = kind == SpeechEngineKind.Piper ? _settings.PiperVoice
                    : kind == SpeechEngineKind.OneCore ? _settings.OneCoreVoice : "tr";
                var ok = engine.SelectVoice(wantedVoice);
                // Only Piper falls back to another installed voice; the other engines move
                // straight to the next kind.
                if (!ok && kind == SpeechEngineKind.Piper)
                {
                    // Seçili ses yok/bozuk: yüklü ilk sesi dene
                    foreach (var v in engine.GetVoices())
                        if (v.Installed && engine.SelectVoice(v.Id)) { ok = true; break; }
                }
                // If every kind fails, _engine keeps the previously loaded engine.
                if (!ok) continue;
                _engine = engine;
                ActiveEngineKind = kind;
                ActiveEngineName = engine.Name;
                ActiveVoiceName = FindVoiceName(engine);
                if (kind != _settings.Engine)
                    Log.Warn($"{_settings.Engine} kullanılamadı, {kind} motoruna geçildi");
                EngineChanged?.Invoke();
                return;
            }
            catch (Exception ex)
            {
                Log.Error($"Ses motoru yüklenemedi: {kind}", ex);
            }
        }
        // Reached only when no engine in the order loaded a voice.
        Log.Error("Hiçbir ses motoru yüklenemedi", null);
    }

    private static string FindVoiceName(ISpeechEngine e)
    {
        foreach (var v in e.GetVoices())
            if (v.Id == e.CurrentVoiceId) return v.DisplayName;
        // Falls back to the raw id when the engine does not list its current voice.
        return e.CurrentVoiceId;
    }

    public ISpeechEngine GetEngine(SpeechEngineKind kind)
    {
        lock (_engines)
        {
            if (!_engines.TryGetValue(kind, out var e))
            {
                e = kind switch
                {
                    SpeechEngineKind.Piper => new PiperEngine(),
                    SpeechEngineKind.OneCore => new OneCoreEngine(),
                    _ => new EspeakEngine(),
                };
                _engines[kind] = e;
            }
            return e;
        }
    }

    public IReadOnlyList<VoiceInfo> GetVoices(SpeechEngineKind kind) => GetEngine(kind).GetVoices();

    // ---------------------------------------------------------------------
    // Konuşma API'si
    // ---------------------------------------------------------------------

    public void Speak(string text, bool interrupt = true)
    {
        // Blank text neither cancels nor speaks.
        if (string.IsNullOrWhiteSpace(text)) return;
        if (interrupt) Cancel();
        // Read after Cancel, so the job belongs to the new generation and is not skipped.
        var gen = Interlocked.Read(ref _generation);
        // Raised in every speech mode, so the text still reaches the display when speech is off.
        Spoken?.Invoke(text);
        if (_settings.SpeechMode == SpeechMode.Off) return;   // sadece ekranda göster
        if (_settings.SpeechMode == SpeechMode.Beeps)
        {
            // Beeps mode plays a short tone instead of the text.
            Post(_ => _audio.Tone(660, 40, Volume), gen);
            return;
        }
        var normalized = TurkishText.Normalize(text, _settings.Punctuation);
        Post(ct => SpeakNow(normalized, ct), gen);
    }

    /// <summary>Tek harf okuma. Türkçe harfse HER ZAMAN Türkçe adıyla söylenir.</summary>
    public void SpeakChar(char c, bool interrupt = true)
    {
        // capital tells whether c was an upper-case letter.
        var name = TurkishText.CharName(c, out var capital);
        if (!capital || _settings.CapitalMode == CapitalMode.None)
        {
            Speak(name, interrupt);
            return;
        }
        switch (_settings.CapitalMode)
        {
            case CapitalMode.Word:
                Speak("büyük " + name, interrupt);      // "N büyük" DEĞİL (bkz. TurkishText.CharName)
                break;
            case CapitalMode.Beep:
                // Cancels once here, then posts the tone and the name in the same generation;
                // interrupt: false keeps the tone from being cancelled.
                if (interrupt) Cancel();
                PlayEarcon(Earcon.Capital);
                Speak(name, interrupt: false);
                break;
            case CapitalMode.Pitch:
                // Example: pitch 80 plus 30 is capped at 100. In this branch nothing is posted
                // outside Talk mode.
                if (_engine?.SupportsPitch == true)
                {
                    if (interrupt) Cancel();
                    var gen = Interlocked.Read(ref _generation);
                    Spoken?.Invoke(name);
                    if (_settings.SpeechMode == SpeechMode.Talk)
                        Post(ct => SpeakNow(name, ct, pitchOverride: Math.Min(100, _settings.Pitch + 30)), gen);
                }
                else
                {
                    Speak("büyük " + name, interrupt);
                }
                break;
        }
    }

    private void SpeakNow(string text, CancellationToken ct, int? pitchOverride = null)
    {
        // A local copy keeps one engine for the whole utterance, even if a reload swaps _engine.
        var engine = _engine;
        if (engine == null) return;
        var p = new SpeechParams(_settings.Rate, pitchOverride ?? _settings.Pitch);
        try
        {
            foreach (var chunk in engine.Synthesize(text, p, ct))
            {
                // Stops queueing audio as soon as a cancel arrives, even if the engine yields more
                // chunks.
                if (ct.IsCancellationRequested) break;
                _audio.Enqueue(chunk.Samples, chunk.SampleRate, Volume);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Sentez hatası", ex);
        }
    }

    /// <summary>Anlık kes: bekleyen kuyruk boşalır, konuşan ses susar, önbekleme iptal olur.</summary>
    public void Cancel()
    {
        // Order matters: raising the generation first makes queued jobs stale. Swapping the source
        // gives new jobs a live token. Cancelling the old source stops the synthesis in progress,
        // and Clear silences audio already queued for playback.
        Interlocked.Increment(ref _generation);
        var old = Interlocked.Exchange(ref _cts, new CancellationTokenSource());
        old.Cancel();
        old.Dispose();
        _audio.Clear();
    }

    /// <summary>Bu jenerasyondaki son parça seslendirilene kadar bekler (kesilirse false).</summary>
    public async Task<bool> WaitUntilDoneAsync(long generation)
    {
        // Asynchronous continuations keep the awaiting caller from running on the speech thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The queue is first-in, first-out, so this marker runs after every earlier job of that
        // generation. It is a control job, so it is never skipped: if the generation has moved
        // on, the check below returns false as soon as it runs.
        Post(_ => tcs.TrySetResult(true), -1);
        // İş kesilirse/atlanırsa takılmasın diye zaman aşımı.
        if (await Task.WhenAny(tcs.Task, Task.Delay(60000)) != tcs.Task || Interlocked.Read(ref _generation) != generation)
            return false;
        // After synthesis is queued, polls every 30 ms until playback ends or a cancel happens.
        while (Interlocked.Read(ref _generation) == generation && _audio.IsPlaying)
            await Task.Delay(30);
        return Interlocked.Read(ref _generation) == generation;
    }

    public long CurrentGeneration => Interlocked.Read(ref _generation);

    public void PlayEarcon(Earcon e)
    {
        // Tied to the current generation, so a Cancel drops the tone if it is still queued.
        var gen = Interlocked.Read(ref _generation);
        Post(_ =>
        {
            // Tones play at 80% of the speech volume.
            var v = Volume * 0.8f;
            switch (e)
            {
                case Earcon.Startup: _audio.Tone(523, 70, v); _audio.Tone(659, 70, v); _audio.Tone(784, 120, v); break;
                case Earcon.Shutdown: _audio.Tone(784, 70, v); _audio.Tone(659, 70, v); _audio.Tone(523, 120, v); break;
                case Earcon.Error: _audio.Tone(220, 160, v); break;
                case Earcon.ModeOn: _audio.Tone(880, 60, v); break;
                case Earcon.ModeOff: _audio.Tone(440, 60, v); break;
                case Earcon.Focus: _audio.Tone(660, 30, v); break;
                case Earcon.Boundary: _audio.Tone(330, 50, v); break;
                case Earcon.Capital: _audio.Tone(1200, 35, v); break;
            }
        }, gen);
    }

    /// <summary>
    /// Settings hold 0–100; for example, 75 becomes 0.75.
    /// </summary>
    private float Volume => _settings.Volume / 100f;

    // ---------------------------------------------------------------------
    // İş kuyruğu (tüm ses üretimi tek iş parçacığında)
    // ---------------------------------------------------------------------

    private sealed record Job(long Generation, Action<CancellationToken> Work);

    /// <summary>
    /// Without a generation, the job takes the current one.
    /// </summary>
    private void Post(Action<CancellationToken> work, long? generation = null)
    {
        // Dispose sonrası gelebilen geç çağrılar (tamamlanma/ipucu olayları) için:
        // CompleteAdding sonrası Add exception fırlatırdı ve olay dolaplarında çökertirdi.
        if (_queue.IsAddingCompleted) return;
        // Add never blocks because the queue is unbounded.
        _queue.Add(new Job(generation ?? Interlocked.Read(ref _generation), work));
    }

    private void WorkerLoop()
    {
        foreach (var job in _queue.GetConsumingEnumerable())
        {
            // Read before the job runs, so the job gets the token current at that moment.
            var cts = _cts;
            // Stale jobs are skipped without running; control jobs always run.
            if (job.Generation != Interlocked.Read(ref _generation) && !IsControlJob(job)) continue;
            try { job.Work(cts.Token); }
            catch (ObjectDisposedException) { }
            catch (Exception ex) { Log.Error("Konuşma iş parçacığı hatası", ex); }
        }
    }

    /// <summary>
    /// Only jobs posted with -1 are negative, since real generations start at 0 and only increase.
    /// </summary>
    private static bool IsControlJob(Job job) => job.Generation < 0;

    /// <summary>Bir jenerasyona bağlı olmayan iş (ör. motor/ses yükleme): iptal edilmez.</summary>
    public void RunOnSpeechThread(Action work) => _queue.Add(new Job(-1, _ => work()));

    public void ReloadEngine() => RunOnSpeechThread(LoadEngineInternal);

    public void Dispose()
    {
        // CompleteAdding comes first so later Posts return and the worker loop ends once the queue
        // drains. Cancel then marks the remaining jobs stale. Engines are disposed after up to 1.5
        // seconds of waiting for the worker.
        _queue.CompleteAdding();
        Cancel();
        _worker.Join(1500);
        lock (_engines) foreach (var e in _engines.Values) e.Dispose();
        _audio.Dispose();
    }
}
