/*
 * Piper voices through ONNX Runtime, with a tiny model written here that hands the "scales" input
 * back as its waveform: a voice that fails to load leaves the loaded one speaking as before.
 */
using System.Text;
using Fener.Core;
using Fener.Speech;
using Xunit;

namespace Fener.Tests;

public class PiperTests
{
    [Fact]
    public void VoiceThatFailsToLoadLeavesTheLoadedVoiceAsItWas()
    {
        WriteVoice("test-good", ScalesEchoModel(), 22050);
        // Bytes that are not a model, with a different sample rate, so the rate of a later chunk
        // shows which voice is actually speaking.
        WriteVoice("test-broken", Encoding.ASCII.GetBytes("not a model"), 16000);
        using var engine = new PiperEngine();
        Assert.True(engine.SelectVoice("test-good"));

        Assert.False(engine.SelectVoice("test-broken"));

        // The failed SelectVoice must not replace the current voice id.
        Assert.Equal("test-good", engine.CurrentVoiceId);
        var chunk = Assert.Single(engine.Synthesize("Merhaba", new SpeechParams(50, 50), CancellationToken.None));
        // A single chunk at 22050 Hz comes from the good voice's model and settings.
        Assert.Equal(22050, chunk.SampleRate);
    }

    private static void WriteVoice(string id, byte[] model, int sampleRate)
    {
        // Each voice is a model file plus a JSON file of the same name with ".json" added, holding
        // its sample rate and phoneme map.
        var path = Path.Combine(Paths.VoicesDir, id + ".onnx");
        File.WriteAllBytes(path, model);
        File.WriteAllText(path + ".json",
            $$"""{ "audio": { "sample_rate": {{sampleRate}} }, "phoneme_id_map": { "_": [0], "^": [1], "$": [2], "m": [3] } }""");
    }

    /// <summary>An ONNX model, in protobuf form, whose output is its "scales" input.</summary>
    private static byte[] ScalesEchoModel()
    {
        // Builds one input or output description: a name, then a type with an element type and a
        // shape. A string dimension is written as a name and a number as a fixed size.
        byte[] Tensor(string name, int elemType, params object[] dims) => Concat(Str(1, name), Field(2, Field(1,
            Varint(1, elemType), Field(2, dims.Select(d => Field(1, d is string p ? Str(2, p) : Varint(1, (int)d))).ToArray()))));
        // The graph holds one Identity node from "scales" to "output", so whatever scales the
        // engine passes comes back as the waveform.
        var graph = Concat(
            Field(1, Str(1, "scales"), Str(2, "output"), Str(4, "Identity")),
            Str(2, "echo"),
            Field(11, Tensor("input", 7, 1, "n")),
            Field(11, Tensor("input_lengths", 7, 1)),
            Field(11, Tensor("scales", 1, 3)),
            Field(12, Tensor("output", 1, 3)));
        return Concat(Varint(1, 8), Field(8, Str(1, ""), Varint(2, 13)), Field(7, graph));
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// Protobuf field key: the field number shifted left three bits, joined with the wire type (0
    /// for varint, 2 for length-delimited).
    /// </summary>
    private static byte[] Key(int field, int wireType) => Raw((ulong)(field << 3 | wireType));

    private static byte[] Varint(int field, long value) => Concat(Key(field, 0), Raw((ulong)value));

    private static byte[] Str(int field, string value) => Field(field, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// A length-delimited field: the key, the body length as a varint, then the joined body bytes.
    /// </summary>
    private static byte[] Field(int field, params byte[][] body)
    {
        var bytes = Concat(body);
        return Concat(Key(field, 2), Raw((ulong)bytes.Length), bytes);
    }

    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        // Writes seven bits per byte, low bits first, with the high bit set on every byte but the
        // last. For 300, the loop adds 0xAC, the value drops to 2, and the final byte is 0x02.
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return bytes.ToArray();
    }
}
