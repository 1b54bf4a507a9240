/*
 * Lists the voices of the engine chosen in settings, marks which one is in use or installed, and
 * installs or activates the selected voice. RefreshVoices rebuilds the VoiceItem list from the
 * speech host, ApplyStatus sets each badge, and UpdateAction sets the action button and hint for
 * the selection. RunAction downloads a missing Piper voice, announcing progress at quarter steps,
 * then activates it; an installed voice is activated straight away. Engine change events and the
 * engine combo box both queue a refresh on the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fener.Core;
using Fener.Speech;

namespace Fener.UI.Pages;

/// <summary>
/// View model for one voice row; setting Status or Downloading also raises change notifications for
/// the properties computed from them.
/// </summary>
public sealed class VoiceItem : Observable
{
    private string _status = "";
    private double _progress;
    private bool _downloading;
    private Brush? _badgeBrush;
    private Brush? _badgeForeground;

    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Detail { get; init; }
    public bool Installed { get; set; }
    public bool Active { get; set; }
    public string Status { get => _status; set { if (Set(ref _status, value)) Raise(nameof(Spoken)); } }
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public bool Downloading { get => _downloading; set { if (Set(ref _downloading, value)) Raise(nameof(ProgressVisibility)); } }
    public Visibility ProgressVisibility => Downloading ? Visibility.Visible : Visibility.Collapsed;
    public Brush? BadgeBrush { get => _badgeBrush; set => Set(ref _badgeBrush, value); }
    public Brush? BadgeForeground { get => _badgeForeground; set => Set(ref _badgeForeground, value); }
    public string Spoken => $"{Name}, {Detail}, {Status}";
    /// <summary>
    /// The item's text form is its spoken phrase, so anything showing the item as plain text reads
    /// the same words as Spoken.
    /// </summary>
    public override string ToString() => Spoken;
}

public partial class SpeechPage : UserControl
{
    private readonly FenerHost _host;
    private readonly ObservableCollection<VoiceItem> _voices = new();
    /// <summary>
    /// One source for every download the page starts; cancelling it on Unloaded ends all downloads
    /// still in progress when the page goes away.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    public SpeechPage(FenerHost host)
    {
        _host = host;
        InitializeComponent();
        EngineBox.ItemsSource = Options.Engines;
        ModeBox.ItemsSource = Options.SpeechModes;
        CapitalBox.ItemsSource = Options.Capitals;
        VoiceList.ItemsSource = _voices;
        DataContext = host.Settings;
        _host.Speech.EngineChanged += OnEngineChanged;
        Unloaded += (_, _) =>
        {
            _host.Speech.EngineChanged -= OnEngineChanged;
            _downloadCts?.Cancel();
        };
        RefreshVoices();
        UpdateCurrentVoice();
    }

    private void OnEngineChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateCurrentVoice();
            RefreshVoices();
        }));
    }

    private void UpdateCurrentVoice()
    {
        CurrentVoice.Text = $"{_host.Speech.ActiveVoiceName} · {_host.Speech.ActiveEngineName}";
        var piper = _host.Speech.ActiveEngineKind == SpeechEngineKind.Piper;
        PitchSlider.IsEnabled = !piper;
        PitchCard.Description = piper ? "Piper seslerinde ton ayarı yoktur." : "";
    }

    /// <summary>
    /// Returns the voice id that settings name for an engine kind. For OneCore with an empty
    /// setting, the running engine's current voice is used, but only when OneCore is the active
    /// engine. Other kinds get "tr".
    /// </summary>
    private string SelectedVoiceIdFor(SpeechEngineKind kind)
    {
        return kind switch
        {
            SpeechEngineKind.Piper => _host.Settings.PiperVoice,
            SpeechEngineKind.OneCore => string.IsNullOrEmpty(_host.Settings.OneCoreVoice) && _host.Speech.ActiveEngineKind == kind
                ? _host.Speech.GetEngine(kind).CurrentVoiceId
                : _host.Settings.OneCoreVoice,
            _ => "tr"
        };
    }

    private void RefreshVoices()
    {
        var kind = _host.Settings.Engine;
        var keepSelection = (VoiceList.SelectedItem as VoiceItem)?.Id;
        // Only a running engine supplies a current voice id to mark as active.
        var active = _host.Speech.ActiveEngineKind == kind ? _host.Speech.GetEngine(kind).CurrentVoiceId : "";
        var chosenId = SelectedVoiceIdFor(kind);

        _voices.Clear();
        foreach (var v in _host.Speech.GetVoices(kind))
        {
            var item = new VoiceItem
            {
                Id = v.Id,
                Name = v.DisplayName,
                Detail = v.Detail,
                Installed = v.Installed,
                Active = v.Id == active
            };
            ApplyStatus(item);
            _voices.Add(item);
        }
        // Selection prefers the previously selected id, else the settings id, then the active
        // item, then the first item. A kept id missing from the new list does not fall back to the
        // settings id: after switching engines with a Piper voice selected, the first lookup finds
        // nothing and the active or first item is chosen.
        VoiceList.SelectedItem = _voices.FirstOrDefault(v => v.Id == (keepSelection ?? chosenId))
                                 ?? _voices.FirstOrDefault(v => v.Active)
                                 ?? _voices.FirstOrDefault();
        UpdateAction();
    }

    private void ApplyStatus(VoiceItem item)
    {
        // A downloading item keeps the percentage text written by the progress callback.
        if (item.Downloading)
        {
            return;
        }
        if (item.Active)
        {
            item.Status = "Kullanımda";
            item.BadgeBrush = (Brush)FindResource("Brush.Accent");
            item.BadgeForeground = (Brush)FindResource("Brush.OnAccent");
        }
        else if (item.Installed)
        {
            item.Status = "Yüklü";
            item.BadgeBrush = (Brush)FindResource("Brush.SurfaceHover");
            item.BadgeForeground = (Brush)FindResource("Brush.Text");
        }
        else
        {
            item.Status = "İndirilmedi";
            item.BadgeBrush = Brushes.Transparent;
            item.BadgeForeground = (Brush)FindResource("Brush.TextMuted");
        }
    }

    private void UpdateAction()
    {
        var item = VoiceList.SelectedItem as VoiceItem;
        // The button works only for a selected voice that is neither in use nor downloading; with
        // an empty list under OneCore, the hint points to the Windows speech settings.
        VoiceAction.IsEnabled = item is not null && !item.Active && !item.Downloading;
        if (item is null)
        {
            VoiceAction.Content = "Ses yok";
            VoiceHint.Text = _host.Settings.Engine == SpeechEngineKind.OneCore
                ? "Windows Ayarlar > Saat ve dil > Konuşma bölümünden Türkçe ses ekleyin."
                : "";
        }
        else if (item.Downloading)
        {
            VoiceAction.Content = "İndiriliyor…";
            VoiceHint.Text = "İndirme sürerken Fener çalışmaya devam eder.";
        }
        else if (!item.Installed)
        {
            VoiceAction.Content = "İndir (yaklaşık 63 MB)";
            VoiceHint.Text = "Bir kez indirilir, sonra internetsiz çalışır.";
        }
        else if (item.Active)
        {
            VoiceAction.Content = "Kullanımda";
            VoiceHint.Text = "";
        }
        else
        {
            VoiceAction.Content = "Bu sesi kullan";
            VoiceHint.Text = "Enter'a basarak da seçebilirsiniz.";
        }
    }

    private void EngineBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while the page is still being built are ignored; the
        // constructor refreshes once itself.
        if (!IsLoaded)
        {
            return;
        }
        Dispatcher.BeginInvoke(new Action(RefreshVoices));
    }

    private void VoiceList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateAction();

    private void VoiceList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => RunAction();

    private void VoiceList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            RunAction();
            e.Handled = true;
        }
    }

    private void VoiceAction_Click(object sender, RoutedEventArgs e) => RunAction();

    private async void RunAction()
    {
        // Repeated clicks or Enter presses are ignored while the voice downloads or is already in
        // use.
        if (VoiceList.SelectedItem is not VoiceItem item || item.Active || item.Downloading)
        {
            return;
        }
        var kind = _host.Settings.Engine;

        // Only Piper voices are downloaded here; an uninstalled voice of another engine does
        // nothing.
        if (!item.Installed && kind == SpeechEngineKind.Piper)
        {
            _downloadCts ??= new CancellationTokenSource();
            item.Downloading = true;
            item.Status = "İndiriliyor";
            UpdateAction();
            _host.Speech.Speak($"{item.Name} sesi indiriliyor", interrupt: true);

            var lastAnnounced = 0;
            // Progress created here reports back on the UI thread, so the callback may update the
            // item and speak directly.
            var progress = new Progress<double>(p =>
            {
                item.Progress = p;
                var pct = (int)(p * 100);
                item.Status = $"%{pct}";
                // Ekran okuyucuyu her yüzde birde değil, yalnızca %25 adımlarında rahatsız et.
                if (pct / 25 > lastAnnounced / 25 && pct < 100)
                {
                    // With reports at 10, 26, 49 and 50 percent, announcements happen at 26 (1 >
                    // 0) and 50 (2 > 1); 100 is never announced because the completion message
                    // follows.
                    lastAnnounced = pct;
                    _host.Speech.Speak($"yüzde {pct}", interrupt: false);
                }
            });
            try
            {
                await VoiceDownloader.DownloadAsync(item.Id, progress, _downloadCts.Token);
                item.Downloading = false;
                item.Installed = true;
                _host.Speech.Speak($"{item.Name} sesi indirildi ve etkinleştiriliyor", interrupt: true);
                Activate(item, kind);
            }
            catch (OperationCanceledException)
            {
                // Cancellation restores the previous badge quietly, with no tone or message.
                item.Downloading = false;
                ApplyStatus(item);
            }
            catch (Exception ex)
            {
                Log.Error("Ses indirilemedi: " + item.Id, ex);
                item.Downloading = false;
                ApplyStatus(item);
                // Any other failure is logged, then reported with an error tone and an
                // interrupting spoken message.
                _host.Speech.PlayEarcon(Earcon.Error);
                _host.Speech.Speak("Ses indirilemedi. İnternet bağlantınızı kontrol edip tekrar deneyin.", interrupt: true);
                VoiceHint.Text = "İndirme başarısız oldu. İnternet bağlantısını kontrol edin.";
            }
            UpdateAction();
            return;
        }

        if (item.Installed)
        {
            Activate(item, kind);
        }
    }

    private void Activate(VoiceItem item, SpeechEngineKind kind)
    {
        // Other engine kinds count as unchanged and so take the reload path.
        var changed = kind switch
        {
            SpeechEngineKind.Piper => _host.Settings.PiperVoice != item.Id,
            SpeechEngineKind.OneCore => _host.Settings.OneCoreVoice != item.Id,
            _ => false
        };
        // Ayar daha önce bu sese denk geldiyse değişiklik olayı motoru yeniden kurmaz.
        if (!changed)
        {
            _host.Speech.ReloadEngine();
            return;
        }
        // A new id is only written to settings here; this method does not reload the engine
        // itself.
        if (kind == SpeechEngineKind.Piper)
        {
            _host.Settings.PiperVoice = item.Id;
        }
        else
        {
            _host.Settings.OneCoreVoice = item.Id;
        }
    }

    private void Listen_Click(object sender, RoutedEventArgs e)
    {
        // Speaks the sample box text and cuts off any current speech, so the voice settings can be
        // heard.
        _host.Speech.Speak(SampleText.Text, interrupt: true);
    }
}
