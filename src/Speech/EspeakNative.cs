/*
 * Loads eSpeak NG from the app's native folder, initializes it once for synchronous Turkish
 * output, and offers phonemization and per-sentence PCM synthesis. Synthesize puts a sample list
 * and an abort check in static fields and then calls espeak_Synth, which runs the registered
 * OnSynth callback during that call. The callback either appends each delivered block to the list
 * or asks eSpeak to stop. Both public operations call EnsureInitialized first and return an empty
 * result when it fails. The static fields are shared by all callers and hold per-call data only
 * while Synthesize runs.
 */
using System.Runtime.InteropServices;
using System.Text;
using Fener.Core;

namespace Fener.Speech;

/// <summary>
/// eSpeak-ng P/Invoke sarmalayıcı — deterministik, robotik ama çok hızlı sentez motoru.
/// Kullanım: Initialize → SetVoice → (Phonemize | Synthesize)
/// </summary>
internal static class EspeakNative
{
    /// <summary>
    /// Only this file name is redirected by the resolver below, and the same name is checked on
    /// disk to report whether the engine is installed.
    /// </summary>
    private const string Dll = "espeak-ng.dll";
    private const int AUDIO_OUTPUT_SYNCHRONOUS = 2;
    private const int espeakCHARS_UTF8 = 1;
    private const int espeakPHONEMES_IPA = 2;
    private const int POS_CHARACTER = 1;

    /// <summary>
    /// These are the parameter identifiers for espeak_SetParameter; Synthesize sets all three
    /// before each sentence.
    /// </summary>
    public const int espeakRATE = 1;  // kelime/dk
    public const int espeakVOLUME = 2;  // 0-100
    public const int espeakPITCH = 3;  // 0-100

    // ---- P/Invoke imzaları ----
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int espeak_Initialize(int output, int buflength,
        [MarshalAs(UnmanagedType.LPStr)] string path, int options);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int espeak_SetVoiceByName([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr espeak_TextToPhonemes(ref IntPtr textPtr, int textMode, int phonemeMode);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void espeak_SetSynthCallback(SynthCallback cb);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int espeak_Synth(byte[] text, nuint size,
        uint position, int positionType, uint endPosition,
        uint flags, IntPtr uniqueId, IntPtr userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int espeak_SetParameter(int parameter, int value, int relative);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SynthCallback(IntPtr wav, int numSamples, IntPtr events);

    // ---- iç durum ----
    private static bool _initialized;
    /// <summary>
    /// Holds the value returned by espeak_Initialize, so SampleRate reads 0 until initialization
    /// succeeds.
    /// </summary>
    private static int _sampleRate;
    private static SynthCallback? _callback;   // GC'den koru
    /// <summary>
    /// Synthesize sets both only for the length of one espeak_Synth call and clears them in its
    /// finally block, so OnSynth collects nothing outside that call.
    /// </summary>
    private static List<short>? _collect;
    private static Func<bool>? _abort;

    public static int SampleRate => _sampleRate;

    static EspeakNative()
    {
        // Returning IntPtr.Zero for any other library name lets .NET fall back to its default
        // search, while espeak-ng.dll is loaded from Paths.NativeDir.
        NativeLibrary.SetDllImportResolver(typeof(EspeakNative).Assembly, (name, _, _) =>
            name == Dll ? NativeLibrary.Load(Path.Combine(Paths.NativeDir, Dll)) : IntPtr.Zero);
    }

    public static bool EnsureInitialized()
    {
        // Initialization runs only once; after a failure _initialized stays false, so the next
        // call tries again.
        if (_initialized) return true;
        try
        {
            // The result is the output sample rate in Hz, and zero or a negative value counts as
            // failure; the data path also points at Paths.NativeDir.
            _sampleRate = espeak_Initialize(AUDIO_OUTPUT_SYNCHRONOUS, 0, Paths.NativeDir, 0);
            if (_sampleRate <= 0)
            {
                Log.Error($"espeak-ng başlatılamadı, dönüş: {_sampleRate}", null);
                return false;
            }
            if (espeak_SetVoiceByName("tr") != 0)
            {
                Log.Error("espeak-ng Türkçe dil verisi yüklenemedi", null);
                return false;
            }
            // The callback is registered only after both checks pass, and _initialized is set
            // last, so a failure at any earlier step leaves the engine marked uninitialized.
            _callback = OnSynth;
            espeak_SetSynthCallback(_callback);
            _initialized = true;
            return true;
        }
        catch (Exception ex) { Log.Error($"espeak-ng yüklenemedi ({Path.Combine(Paths.NativeDir, Dll)})", ex); return false; }
    }

    private static int OnSynth(IntPtr wav, int numSamples, IntPtr events)
    {
        if (_abort is { } a && a()) return 1;   // 1 = sentez durdurma isteği
        // A block with a null buffer or no samples adds nothing; any other block is copied into a
        // managed array before it is appended.
        if (wav != IntPtr.Zero && numSamples > 0 && _collect is not null)
        {
            var buf = new short[numSamples];
            Marshal.Copy(wav, buf, 0, numSamples);
            _collect.AddRange(buf);
        }
        return 0;
    }

    /// <summary>Metni fonemlere çevirir (eSpeak'in "robot" dilinde gösterdiği hali).</summary>
    public static string Phonemize(string text)
    {
        if (!EnsureInitialized()) return "";
        // The trailing NUL ends the C string that eSpeak reads, and the text goes into unmanaged
        // memory because the call moves the pointer through it.
        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        var buf = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, buf, bytes.Length);
            var ptr = buf;
            var sb = new StringBuilder();
            int guard = 0;
            // Each call translates one clause and advances ptr. The loop stops when ptr becomes
            // null, when a call returns null, or after 10000 rounds. Clause results are trimmed
            // and joined with single spaces, and blank ones are skipped.
            while (ptr != IntPtr.Zero && guard++ < 10000)
            {
                var res = espeak_TextToPhonemes(ref ptr, espeakCHARS_UTF8, espeakPHONEMES_IPA);
                if (res == IntPtr.Zero) break;
                var s = Marshal.PtrToStringUTF8(res);
                if (!string.IsNullOrWhiteSpace(s)) { if (sb.Length > 0) sb.Append(' '); sb.Append(s!.Trim()); }
            }
            return sb.ToString();
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    /// <summary>Bir cümleyi PCM int16 örnekleri olarak sentezler.</summary>
    public static short[] Synthesize(string text, int rateWpm, int pitch, Func<bool> abort)
    {
        if (!EnsureInitialized()) return Array.Empty<short>();
        // A relative flag of 0 makes these absolute values, and they stay in effect inside eSpeak
        // until the next call changes them.
        espeak_SetParameter(espeakRATE, rateWpm, 0);
        espeak_SetParameter(espeakPITCH, pitch, 0);
        espeak_SetParameter(espeakVOLUME, 100, 0);

        var bytes = Encoding.UTF8.GetBytes(text + "\0");
        // The starting capacity is two seconds of samples; at 22050 Hz that is 44100.
        _collect = new List<short>(_sampleRate * 2);
        _abort = abort;
        try
        {
            // With synchronous output this returns only after all audio has passed through
            // OnSynth, so the list is complete, or cut short by abort, when ToArray runs. The size
            // passed includes the NUL.
            espeak_Synth(bytes, (UIntPtr)bytes.Length, 0, POS_CHARACTER, 0,
                         espeakCHARS_UTF8, IntPtr.Zero, IntPtr.Zero);
            return _collect.ToArray();
        }
        finally { _collect = null; _abort = null; }
    }
}
