/*
 * eSpeak NG speech through Debian's libespeak-ng: choosing the engine in the settings makes the
 * host reload it, and the Turkish voice produces audio.
 */
using Fener.Core;
using Fener.Speech;
using Xunit;

namespace Fener.Tests;

public class EspeakTests
{
    [Fact]
    public void ChoosingEspeakLoadsItAndItSpeaksTurkish()
    {
        var file = TestSetup.SettingsFile();
        // Writing through a separate store puts Piper in the file before the host opens it, so the
        // host starts on another engine and the later switch to eSpeak is a real change that has
        // to raise EngineChanged.
        new SettingsStore(file).Settings.Engine = SpeechEngineKind.Piper;
        using var host = new FenerHost(new SettingsStore(file));
        // The reload can finish on another thread, so the handler sets this event and the test
        // blocks on it instead of checking right away.
        var changed = new ManualResetEventSlim();
        host.Speech.EngineChanged += changed.Set;

        host.Settings.Engine = SpeechEngineKind.Espeak;
        Assert.True(changed.Wait(10000));
        Assert.Equal(SpeechEngineKind.Espeak, host.Speech.ActiveEngineKind);
        Assert.Equal("eSpeak Türkçe", host.Speech.ActiveVoiceName);

        var engine = host.Speech.GetEngine(SpeechEngineKind.Espeak);
        // Two sentences, ended by '.' and '?', come back as two chunks.
        var chunks = engine.Synthesize("Merhaba dünya. Nasılsın?", new SpeechParams(50, 50), CancellationToken.None).ToList();
        Assert.Equal(2, chunks.Count);
        // Each chunk must be longer than a tenth of a second: at 22050 Hz that is more than 2205
        // samples.
        Assert.All(chunks, c => Assert.True(c.Samples.Length > c.SampleRate / 10));
        // At least one sample in the first chunk must exceed 1000 in size, so a chunk of silence
        // fails.
        Assert.Contains(chunks[0].Samples, s => Math.Abs((int)s) > 1000);
    }

    [Fact]
    public void CancelledSynthesisYieldsNothing()
    {
        var engine = new EspeakEngine();
        Assert.True(engine.SelectVoice("tr"));
        // The token is already cancelled, so none of the three sentences may produce a chunk once
        // Assert.Empty enumerates the result.
        var chunks = engine.Synthesize("Bir. İki. Üç.", new SpeechParams(50, 50), new CancellationToken(true));
        Assert.Empty(chunks);
    }
}
