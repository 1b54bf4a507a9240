/*
 * The user's settings as one bindable object. Each property raises PropertyChanged with its own
 * name when it changes, which the settings store uses to save and the host, theme manager and
 * control center use to react. GestureOverrides is edited in place by CommandRegistry, which then
 * calls NotifyGesturesChanged. Defaults are the values a first run starts with.
 */
namespace Fener.Core;

public sealed class FenerSettings : Observable
{
    private ThemeMode _theme = ThemeMode.System;
    private int _uiScale = 100;
    private FenerKeyMode _fenerKey = FenerKeyMode.Both;
    private Verbosity _verbosity = Verbosity.Beginner;
    private SpeechEngineKind _engine = SpeechEngineKind.Espeak;
    private string _piperVoice = "";
    private string _oneCoreVoice = "";
    private SpeechMode _speechMode = SpeechMode.Talk;
    private CapitalMode _capitalMode = CapitalMode.Pitch;
    private TypingEcho _typingEcho = TypingEcho.Characters;
    private PunctuationLevel _punctuation = PunctuationLevel.Some;
    private int _rate = 50;
    private int _pitch = 50;
    private int _volume = 100;
    private bool _showWelcome = true;
    private bool _startWithWindows;
    private bool _announceWindowTitle = true;

    public ThemeMode Theme { get => _theme; set => Set(ref _theme, value); }
    /// <summary>Yüzde olarak arayüz ölçeği (100, 125, …).</summary>
    public int UiScale { get => _uiScale; set => Set(ref _uiScale, value); }
    public FenerKeyMode FenerKey { get => _fenerKey; set => Set(ref _fenerKey, value); }
    public Verbosity Verbosity { get => _verbosity; set => Set(ref _verbosity, value); }
    public SpeechEngineKind Engine { get => _engine; set => Set(ref _engine, value); }
    public string PiperVoice { get => _piperVoice; set => Set(ref _piperVoice, value); }
    public string OneCoreVoice { get => _oneCoreVoice; set => Set(ref _oneCoreVoice, value); }
    public SpeechMode SpeechMode { get => _speechMode; set => Set(ref _speechMode, value); }
    public CapitalMode CapitalMode { get => _capitalMode; set => Set(ref _capitalMode, value); }
    public TypingEcho TypingEcho { get => _typingEcho; set => Set(ref _typingEcho, value); }
    public PunctuationLevel Punctuation { get => _punctuation; set => Set(ref _punctuation, value); }
    /// <summary>0–100.</summary>
    public int Rate { get => _rate; set => Set(ref _rate, value); }
    /// <summary>0–100.</summary>
    public int Pitch { get => _pitch; set => Set(ref _pitch, value); }
    /// <summary>0–100.</summary>
    public int Volume { get => _volume; set => Set(ref _volume, value); }
    public bool ShowWelcome { get => _showWelcome; set => Set(ref _showWelcome, value); }
    public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }
    public bool AnnounceWindowTitle { get => _announceWindowTitle; set => Set(ref _announceWindowTitle, value); }

    /// <summary>Komut kimliği → kısayol metni; boş metin komutu kısayolsuz bırakır.</summary>
    public Dictionary<string, string> GestureOverrides { get; set; } = new();

    /// <summary>Raised after GestureOverrides was edited in place.</summary>
    public void NotifyGesturesChanged() => Raise(nameof(GestureOverrides));
}
