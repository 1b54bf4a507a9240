/*
 * Joins the screen reader's parts: loads the settings, creates speech, the command table, the
 * UI Automation service and the keyboard hook, registers every command, and disposes them in
 * reverse order. Requests for windows are raised on the thread that created the host (the UI
 * thread in the app), because commands run on the hook thread. Settings changes that need work
 * outside the settings (engine reload, the Windows autostart entry) are handled here.
 */
using System.ComponentModel;
using Fener.Access;
using Fener.Input;
using Fener.Speech;

namespace Fener.Core;

public sealed class FenerHost : IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    public SettingsStore Store { get; }
    public FenerSettings Settings => Store.Settings;
    public SpeechManager Speech { get; }
    public CommandRegistry Commands { get; }
    public AccessibilityService Access { get; }
    public KeyboardHook Keyboard { get; }

    /// <summary>Sayfa anahtarı ("keyboard" gibi) ya da null: mevcut sayfa.</summary>
    public event Action<string?>? ShowControlCenterRequested;
    public event Action? ShowSpeechViewerRequested;
    public event Action? QuitRequested;

    public FenerHost(SettingsStore? store = null)
    {
        Store = store ?? new SettingsStore();
        Speech = new SpeechManager(Settings);
        Commands = new CommandRegistry(Settings);
        Access = new AccessibilityService(Settings, Speech);
        Keyboard = new KeyboardHook(Settings, Commands, Speech, Access);
        RegisterCommands();
        Commands.Rebuild();
        Settings.PropertyChanged += OnSettingChanged;
    }

    public void Start()
    {
        Speech.ApplyEngineFromSettings();
        Speech.PlayEarcon(Earcon.Startup);
        Speech.Speak("Fener başladı");
        Keyboard.Start();
        Log.Info("Fener başladı");
    }

    private void RegisterCommands()
    {
        const string reading = "Okuma", help = "Yardım", fener = "Fener";
        Commands.Register("say_focus", "Odaktaki öğeyi oku", reading, "Fener+Tab", Access.SayFocus);
        Commands.Register("say_all", "Tümünü oku", reading, "Fener+Down", Access.SayAll);
        Commands.Register("say_line", "Geçerli satırı oku", reading, "Fener+Up", Access.SayLine);
        Commands.Register("say_selection", "Seçili metni oku", reading, "Fener+Shift+Down", Access.SaySelection);
        Commands.Register("say_title", "Pencere başlığını oku", reading, "Fener+T", Access.SayTitle);
        Commands.Register("say_font", "Yazı tipini oku", reading, "Fener+F", Access.SayFont);
        Commands.Register("say_window", "Pencereyi oku", reading, "Fener+B", Access.SayWindow);
        Commands.Register("say_status_bar", "Durum çubuğunu oku", reading, "Fener+End", Access.SayStatusBar);
        Commands.Register("keyboard_help", "Klavye yardımı", help, "Fener+1", ToggleHelpMode);
        Commands.Register("shortcut_list", "Tüm kısayolların listesi", help, "Fener+H",
            () => OnUi(() => ShowControlCenterRequested?.Invoke("keyboard")));
        Commands.Register("control_center", "Fener Kontrol Merkezi", fener, "Fener+N",
            () => OnUi(() => ShowControlCenterRequested?.Invoke(null)));
        Commands.Register("speech_viewer", "Konuşma görüntüleyici", fener, "Fener+V",
            () => OnUi(() => ShowSpeechViewerRequested?.Invoke()));
        Commands.Register("toggle_speech", "Konuşmayı aç veya kapat", fener, "Fener+S", ToggleSpeech);
        Commands.Register("quit", "Fener'den çık", fener, "Fener+Q", () => OnUi(() => QuitRequested?.Invoke()));
    }

    private void ToggleHelpMode()
    {
        Keyboard.HelpMode = !Keyboard.HelpMode;
        Speech.PlayEarcon(Keyboard.HelpMode ? Earcon.ModeOn : Earcon.ModeOff);
        Speech.Speak(Keyboard.HelpMode ? "Klavye yardımı açık" : "Klavye yardımı kapalı", interrupt: false);
    }

    private void ToggleSpeech()
    {
        // As in the tray: any mode but Off turns speech off, Off turns it back to Talk.
        Settings.SpeechMode = Settings.SpeechMode == SpeechMode.Off ? SpeechMode.Talk : SpeechMode.Off;
        if (Settings.SpeechMode == SpeechMode.Talk) Speech.Speak("konuşma açık");
    }

    private void OnUi(Action action)
    {
        if (_ui == null) action();
        else _ui.Post(_ => action(), null);
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(FenerSettings.Engine) or nameof(FenerSettings.PiperVoice) or nameof(FenerSettings.OneCoreVoice):
                Speech.ReloadEngine();
                break;
            case nameof(FenerSettings.StartWithWindows) when OperatingSystem.IsWindows():
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
                    if (Settings.StartWithWindows) key.SetValue("Fener", $"\"{Environment.ProcessPath}\" --autostart");
                    else key.DeleteValue("Fener", false);
                }
                catch (Exception ex) { Log.Error("Otomatik başlatma ayarlanamadı", ex); }
                break;
        }
    }

    public void Dispose()
    {
        Settings.PropertyChanged -= OnSettingChanged;
        Keyboard.Dispose();
        Access.Dispose();
        Speech.Dispose();
        Store.SaveNow();
    }
}
