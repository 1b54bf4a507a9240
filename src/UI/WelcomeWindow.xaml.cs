/*
 * Runs a four-step first-run wizard, one StackPanel per step, with _step as the shared index into
 * the panels, titles and spoken intros. The constructor loads the current settings into the
 * controls, and GoTo(0) runs on Loaded. Each Next click writes that step's choice into the host
 * settings before GoTo advances, and the last step saves the store and closes the window. Choosing
 * the natural voice without its model starts a background download that reports progress on the
 * last page and switches the engine only once the download has finished, if that card is still
 * chosen.
 */
using System.Windows;
using Fener.Core;
using Fener.Speech;

namespace Fener.UI;

/// <summary>
/// Four-step first-run wizard: welcome, voice, Fener key, start-up + practice.
/// Uses the normal WPF form controls – everything is a plain Tab stop.
/// </summary>
public partial class WelcomeWindow : Window
{
    private readonly FenerHost _host;
    private readonly System.Windows.Controls.StackPanel[] _panels;
    /// <summary>
    /// Current step, 0 to 3. It indexes _panels, StepTitles and StepIntros alike, so those three
    /// must keep the same length and order.
    /// </summary>
    private int _step;

    private static readonly string[] StepTitles = { "Hoş geldiniz", "Ses", "Fener tuşu", "Hazır" };
    private static readonly string[] StepIntros =
    {
        "Fener'e hoş geldiniz. Birkaç kısa adımda sesinizi ve kısayol tuşunuzu seçeceğiz. Başlamak için Enter'a basın.",
        "Adım 2 / 4. Sesinizi seçin. Ok tuşlarıyla seçenekler arasında gezinin, dinlemek için Tab ile Seçili sesi dinle düğmesine gidin.",
        "Adım 3 / 4. Fener tuşunu seçin. Fener komutlarını bu tuşu basılı tutarak kullanırsınız.",
        "Adım 4 / 4. Her şey hazır. Bitirmek için Enter'a basın."
    };

    public WelcomeWindow(FenerHost host)
    {
        _host = host;
        InitializeComponent();
        ThemeManager.ApplyScale(this);

        // Panel order must match step order, since GoTo shows _panels[step] and hides the rest.
        _panels = new[] { Step1, Step2, Step3, Step4 };

        ScaleBox.ItemsSource = Options.Scales;
        // If the saved scale is not among Options.Scales, nothing is selected, and the finish step
        // then leaves UiScale unchanged because SelectedValue is not an int.
        ScaleBox.SelectedValue = host.Settings.UiScale;
        AutoStart.IsChecked = host.Settings.StartWithWindows;

        switch (host.Settings.FenerKey)
        {
            case FenerKeyMode.Insert: KeyInsert.IsChecked = true; break;
            case FenerKeyMode.CapsLock: KeyCaps.IsChecked = true; break;
            // Any key mode other than Insert or CapsLock preselects the combined option.
            default: KeyBoth.IsChecked = true; break;
        }

        // Preselect the active voice card.
        switch (host.Settings.Engine)
        {
            case SpeechEngineKind.OneCore: ChooseOneCore.IsChecked = true; break;
            case SpeechEngineKind.Espeak: ChooseEspeak.IsChecked = true; break;
            // Any engine other than OneCore or Espeak preselects the natural voice card.
            default: ChoosePiper.IsChecked = true; break;
        }

        // The OneCore card describes which Turkish voice would be used and disables
        // itself if Windows has no Turkish voice installed.
        var turkishVoice = host.Speech.GetVoices(SpeechEngineKind.OneCore)
            .FirstOrDefault(v => v.Detail.Contains("tr", StringComparison.OrdinalIgnoreCase));
        // Only the first OneCore voice whose Detail contains "tr", in any letter case, is used.
        // With none, the card is disabled so it cannot be picked.
        if (turkishVoice is null)
        {
            OneCoreInfo.Text = "Bu bilgisayarda Windows Türkçe sesi yüklü değil. Windows Ayarlar > Saat ve dil > Konuşma bölümünden eklenebilir.";
            ChooseOneCore.IsEnabled = false;
        }
        else
        {
            OneCoreInfo.Text = $"{turkishVoice.DisplayName}. Windows ile gelir, hemen kullanılabilir.";
        }

        Cheats.ItemsSource = new[]
        {
            new CheatRow(new[] { "Ctrl" }, "Konuşmayı sustur"),
            new CheatRow(new[] { "Fener", "Tab" }, "Odaktaki öğeyi tekrar oku"),
            new CheatRow(new[] { "Fener", "Aşağı Ok" }, "Tümünü oku"),
            new CheatRow(new[] { "Fener", "1" }, "Klavye yardımı: tuşların ne yaptığını öğrenin"),
            new CheatRow(new[] { "Fener", "H" }, "Tüm kısayolların listesi"),
            new CheatRow(new[] { "Fener", "N" }, "Fener Kontrol Merkezi"),
        };

        // Escape goes back one step while the user is anywhere inside.
        PreviewKeyDown += (_, e) =>
        {
            // On step 0 the key is left unhandled, so Escape keeps its normal behaviour there.
            if (e.Key == System.Windows.Input.Key.Escape && _step > 0)
            {
                GoTo(_step - 1);
                e.Handled = true;
            }
        };

        // Deferred to Loaded so the first panel's focus and spoken intro run once the window is
        // laid out.
        Loaded += (_, _) => GoTo(0);
    }

    private void GoTo(int step)
    {
        _step = step;
        // Exactly one panel is visible. Collapsed rather than Hidden keeps the other steps out of
        // layout and out of the Tab order.
        for (var i = 0; i < _panels.Length; i++)
            _panels[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;

        BackButton.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The label follows position: step 0 gives "Başlayalım", step 3 (the last) gives "Bitir",
        // and steps 1 and 2 give "İleri".
        NextButton.Content = step == 0 ? "Başlayalım" : step == StepTitles.Length - 1 ? "Bitir" : "İleri";
        StepLabel.Text = $"Adım {step + 1} / {StepTitles.Length}";
        RenderSteps();

        // Low priority so WPF's own keyboard focus settles before ours; otherwise
        // Tab would immediately jump from our focused control to the next one.
        Dispatcher.BeginInvoke(() =>
        {
            // On the choice steps, focus goes to the checked radio button of the group. If none is
            // checked, the target is null and focus stays where it is.
            System.Windows.Controls.Control? target = step switch
            {
                1 => new[] { ChoosePiper, ChooseOneCore, ChooseEspeak }.FirstOrDefault(r => r.IsChecked == true),
                2 => new[] { KeyBoth, KeyInsert, KeyCaps }.FirstOrDefault(r => r.IsChecked == true),
                3 => AutoStart,
                _ => NextButton,
            };
            target?.Focus();

            var intro = StepIntros[step];
            // The intro text is copied before the delay. The 450 ms wait then continues on a pool
            // thread, so Speak is called from that thread with interrupt off.
            Task.Delay(450).ContinueWith(_ => _host.Speech.Speak(intro, interrupt: false));
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Rebuilds the whole step strip from _step on each call. Earlier steps show a check mark with
    /// accent fill, the current one its number with accent fill and normal text, and later ones
    /// their number with a transparent fill and muted colours. For _step 2 the dots read ✓, ✓, 3,
    /// 4. FindResource throws if a brush key is missing.
    /// </summary>
    private void RenderSteps()
    {
        var accent = (System.Windows.Media.Brush)FindResource("Brush.Accent");
        var onAccent = (System.Windows.Media.Brush)FindResource("Brush.OnAccent");
        var border = (System.Windows.Media.Brush)FindResource("Brush.BorderStrong");
        var text = (System.Windows.Media.Brush)FindResource("Brush.Text");
        var muted = (System.Windows.Media.Brush)FindResource("Brush.TextMuted");

        Steps.ItemsSource = StepTitles.Select((t, i) =>
        {
            var done = i < _step;
            var current = i == _step;
            return new StepDot(
                done ? "✓" : (i + 1).ToString(), t,
                done || current ? accent : System.Windows.Media.Brushes.Transparent,
                done || current ? accent : border,
                done || current ? onAccent : muted,
                current ? text : muted);
        }).ToList();
    }

    /// <summary>
    /// OneCore wins if checked, then eSpeak. Anything else, including no checked card, counts as
    /// Piper.
    /// </summary>
    private SpeechEngineKind ChosenEngine =>
        ChooseOneCore.IsChecked == true ? SpeechEngineKind.OneCore :
        ChooseEspeak.IsChecked == true ? SpeechEngineKind.Espeak : SpeechEngineKind.Piper;

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // Step 0 only advances. The finish case returns after Close, so GoTo is never called with
        // 4, which would index past the arrays.
        switch (_step)
        {
            case 1: // voice
                ApplyVoiceChoice();
                break;
            case 2: // key
                // Like the voice choice, this is written to the settings at once. Going Back does
                // not undo it, and only the finish step saves the store.
                _host.Settings.FenerKey =
                    KeyInsert.IsChecked == true ? FenerKeyMode.Insert :
                    KeyCaps.IsChecked == true ? FenerKeyMode.CapsLock : FenerKeyMode.Both;
                break;
            case 3:
                _host.Settings.StartWithWindows = AutoStart.IsChecked == true;
                if (ScaleBox.SelectedValue is int s) _host.Settings.UiScale = s;
                // Clearing ShowWelcome before SaveNow means the stored settings record that the
                // wizard was completed.
                _host.Settings.ShowWelcome = false;
                _host.Store.SaveNow();
                _host.Speech.Speak("Kurulum tamamlandı. Fener hazır. Kontrol Merkezi için Fener artı N.");
                Close();
                return;
        }

        GoTo(_step + 1);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_step > 0) GoTo(_step - 1);
    }

    /// <summary>
    /// Static, so it is shared by every wizard instance. Reopening the wizard while a download runs
    /// does not start a second one.
    /// </summary>
    private static Task? _backgroundDownload;

    /// <summary>
    /// Applies the picked voice. The natural Turkish voice is the one card that cannot be used
    /// offline, so it is downloaded in the background while the wizard continues: the user is
    /// never stuck waiting, and the voice simply appears when it is ready.
    /// </summary>
    private void ApplyVoiceChoice()
    {
        var chosen = ChosenEngine;
        // OneCore and eSpeak need nothing downloaded, so their choice takes effect in the settings
        // immediately.
        if (chosen != SpeechEngineKind.Piper)
        {
            _host.Settings.Engine = chosen;
            return;
        }

        // The first catalog entry is the natural voice used here. If its model is already found,
        // it is selected with no download.
        var voiceId = PiperEngine.Catalog[0].Id;
        if (PiperEngine.FindModel(voiceId) is not null)
        {
            _host.Settings.PiperVoice = voiceId;
            _host.Settings.Engine = SpeechEngineKind.Piper;
            return;
        }

        // A download still running from an earlier click is left alone. A finished or faulted one
        // lets a new attempt start.
        if (_backgroundDownload is { IsCompleted: false })
            return;

        // The box sits in the last panel, so it shows once GoTo moves there after this call
        // returns.
        DownloadBox.Visibility = Visibility.Visible;
        _host.Speech.Speak(
            "Doğal ses arka planda indiriliyor. Bu sırada kuruluma devam edebilirsiniz.",
            interrupt: false);

        // Created on the UI thread, so Progress posts each report back to that thread and the
        // callback may touch controls. p is a fraction matching the bar's 0 to 1 range. For
        // example, 0.375 shows "%37", since the cast truncates.
        var progress = new Progress<double>(p =>
        {
            DownloadBar.Value = p;
            DownloadText.Text = $"Doğal ses indiriliyor… %{(int)(p * 100)}";
        });

        var host = _host;
        // Until the download finishes, the engine setting is not changed, so the voice that was
        // active keeps speaking.
        _backgroundDownload = Task.Run(async () =>
        {
            try
            {
                await VoiceDownloader.DownloadAsync(voiceId, progress, CancellationToken.None);
                // Settings, engine reload and text are changed through the dispatcher because this
                // code runs on a pool thread. The engine switches only if the natural voice is
                // still the card chosen, so a voice picked after going Back is kept.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (ChosenEngine == SpeechEngineKind.Piper)
                    {
                        host.Settings.PiperVoice = voiceId;
                        host.Settings.Engine = SpeechEngineKind.Piper;
                        host.Speech.ReloadEngine();
                    }
                    DownloadText.Text = "Doğal ses hazır.";
                });
                host.Speech.Speak("Doğal Türkçe ses hazır.", interrupt: false);
            }
            catch (Exception ex)
            {
                // Settings are left as they were, so the previously chosen engine stays in use.
                Log.Error("Sihirbazda ses indirilemedi", ex);
                // A failed download must never leave the voice in a broken state: the
                // verified default remains active so speech always works.
                host.Speech.Speak(
                    "Doğal ses indirilemedi. Kontrol Merkezi'nden daha sonra tekrar deneyebilirsiniz.",
                    interrupt: false);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    () => DownloadText.Text = "İndirilemedi. Kontrol Merkezi > Ses bölümünden tekrar deneyin.");
            }
        });
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        var chosen = ChosenEngine;
        // Natural voice not downloaded yet: do not preview a robotic voice and call it that.
        if (chosen == SpeechEngineKind.Piper && PiperEngine.FindModel(PiperEngine.Catalog[0].Id) is null)
        {
            _host.Speech.Speak("Doğal ses henüz indirilmedi. İleri dediğinizde indirilecek.");
            return;
        }

        // The engine setting is switched before the sample is spoken. This assignment stays even
        // if the user then goes Back.
        _host.Settings.Engine = chosen;
        _host.Speech.Speak("Merhaba, ben Fener. Bilgisayarınızdaki her şeyi sizin için sesli okuyorum.", interrupt: false);
    }
}
