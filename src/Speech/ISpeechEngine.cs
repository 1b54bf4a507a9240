/*
 * Defines the common contract for speech engines: listing and selecting voices, a pitch capability
 * flag, and lazy synthesis that yields one audio chunk per sentence.
 */
using System.Threading;
using Fener.Core;

namespace Fener.Speech;

public interface ISpeechEngine : IDisposable
{
    string Name { get; }

    bool SupportsPitch { get; }

    /// <summary>Metni cümle cümle sentezleyip sesleri üretir.</summary>
    IEnumerable<AudioChunk> Synthesize(string text, SpeechParams p, CancellationToken ct);

    string CurrentVoiceId { get; }

    IReadOnlyList<VoiceInfo> GetVoices();

    bool SelectVoice(string voiceId);
}
