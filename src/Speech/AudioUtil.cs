/*
 * Cuts near-silent samples from the start or end of a chunk while keeping a short pad, and returns
 * the input array unchanged when there is nothing to cut.
 */
namespace Fener.Speech;

/// <summary>Ses parçalarını mikroskobik gecikme hedefine göre düzenler — baş/son sessizliği keser.</summary>
internal static class AudioUtil
{
    public static short[] TrimLeadingSilence(short[] s, int sampleRate, short threshold = 300)
    {
        // At 22050 Hz the pad is 110 samples. If the first loud sample lies within the pad, start
        // is 0 and nothing is copied. An all-quiet input keeps only its last pad-length samples.
        int keepPad = sampleRate / 200;    // 5 ms pad
        int i = 0;
        while (i < s.Length && Math.Abs((int)s[i]) < threshold) i++;
        int start = Math.Max(0, i - keepPad);
        if (start == 0) return s;
        var res = new short[s.Length - start];
        Array.Copy(s, start, res, 0, res.Length);
        return res;
    }

    public static short[] TrimTrailingSilence(short[] s, int sampleRate, short threshold = 300)
    {
        // At 22050 Hz the pad is 882 samples. The scan stops at index 0, so an all-quiet input
        // keeps its first sample plus the pad.
        int keepPad = sampleRate / 25;     // 40 ms pad
        int j = s.Length - 1;
        while (j > 0 && Math.Abs((int)s[j]) < threshold) j--;
        int end = Math.Min(s.Length, j + 1 + keepPad);
        if (end == s.Length) return s;
        var res = new short[end];
        Array.Copy(s, res, end);
        return res;
    }
}
