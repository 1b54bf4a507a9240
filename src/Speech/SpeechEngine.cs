using Fener.Core;
 
namespace Fener.Speech;

/// <summary>Bir sese ait bilgiler (UI listesi için).</summary>
public sealed record VoiceInfo(string Id, string DisplayName, bool Installed, string Detail = "");

/// <summary>Konuşma parametreleri; motorlar kendi ölçeğine çevirir.</summary>
public sealed record SpeechParams(int Rate, int Pitch);

/// <summary>Bir cümlenin sentezlenmiş ses parçası (PCM int16, mono).</summary>
public sealed record AudioChunk(short[] Samples, int SampleRate);
