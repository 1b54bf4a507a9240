/*
 * Extracts 16-bit PCM samples from RIFF/WAVE bytes by walking the chunks after the header, and
 * downmixes any channel count to mono by averaging.
 */
using System.Text;

namespace Fener.Speech;

/// <summary>Basit RIFF/WAV ayrıştırıcı — PCM16, mono/çok kanallı.</summary>
internal static class Wav
{
    /// <summary>
    /// Parsing starts at byte 12, past the RIFF id, size and WAVE tag. If no data chunk is found,
    /// the result is an empty array with the last known rate.
    /// </summary>
    public static (short[] samples, int sampleRate) Parse(byte[] data)
    {
        // "RIFF" + size + "WAVEfmt " + size + fields ...
        int pos = 12;
        // These defaults apply when no fmt chunk comes before the data chunk.
        int rate = 22050;
        int channels = 1;
        int bits = 16;
        while (pos + 8 <= data.Length)
        {
            var id = Encoding.ASCII.GetString(data, pos, 4);
            int size = BitConverter.ToInt32(data, pos + 4);
            int body = pos + 8;
            if (id == "fmt ")
            {
                // Channels, sample rate and bits per sample sit at offsets 2, 4 and 14 of the fmt
                // body.
                channels = BitConverter.ToInt16(data, body + 2);
                rate = BitConverter.ToInt32(data, body + 4);
                bits = BitConverter.ToInt16(data, body + 14);
            }
            else if (id == "data")
            {
                if (bits != 16) throw new NotSupportedException("Yalnızca 16-bit PCM destekleniyor");
                // The size is capped at the bytes actually present. The count is in frames, so 8
                // bytes of stereo give 2 frames, each the integer average of its two samples.
                size = Math.Min(size, data.Length - body);
                int count = size / 2 / channels;
                var outSamples = new short[count];
                for (int i = 0; i < count; i++)
                {
                    int sum = 0;
                    for (int c = 0; c < channels; c++)
                        sum += BitConverter.ToInt16(data, body + (i * channels + c) * 2);
                    outSamples[i] = (short)(sum / channels);
                }
                return (outSamples, rate);
            }
            // An odd-sized chunk is followed by a pad byte, which size & 1 skips.
            pos = body + size + (size & 1);
        }
        return (Array.Empty<short>(), rate);
    }
}
