/*
 * Runs the shortcut-recording dialog for one command. While loaded, the dialog installs itself as
 * the keyboard's capture handler, so each gesture the hook reports goes to OnCaptured on the UI
 * thread. The handler is cleared again on close. OnCaptured treats bare Escape and Enter as cancel
 * and confirm, rejects gestures that lack the Fener modifier or Ctrl+Alt, and keeps a valid
 * gesture in _captured, warning if another command already uses it. Save, Cancel and Default each
 * close the dialog, and only Save and Default change the command table.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fener.Core;
using Fener.Input;

namespace Fener.UI
{
    /// <summary>
    /// "Kısayol ayarla" iletişim kutusu. Klavye kancası yakalamayı onaylar; hiçbir şey
    /// yazıya ya da uygulamaya gitmez. Tam erişilebilir: her yeni kısayol konuşarak da söylenir.
    /// </summary>
    public partial class KeyCaptureWindow : Window
    {
        private readonly FenerHost _host;
        private readonly Command _command;
        /// <summary>
        /// Holds only a gesture that passed the usability check. Save does nothing while it is
        /// null.
        /// </summary>
        private Gesture? _captured;

        public KeyCaptureWindow(FenerHost host, Command command)
        {
            _host = host;
            _command = command;
            InitializeComponent();
            ThemeManager.ApplyScale(this);

            CommandTitle.Text = command.Title;
            // The null-conditional leaves the key caps empty when Parse returns no gesture for the
            // current binding.
            var current = Gesture.Parse(host.Commands.GestureFor(command));
            Caps.ItemsSource = current?.DisplayParts();

            Loaded += (_, _) =>
            {
                // The handler is set on Loaded and removed on Closed, so captured keys reach this
                // dialog only while it exists.
                _host.Keyboard.CaptureHandler = g => Dispatcher.BeginInvoke(new Action(() => OnCaptured(g)));
                _host.Speech.Speak(command.Title + " için yeni kısayola basın. Vazgeçmek için Escape.", true);
            };
            Closed += (_, _) => _host.Keyboard.CaptureHandler = null;
        }

        private void OnCaptured(Gesture g)
        {
            if (g.Mods == Mods.None && g.Key == "Escape")
            {
                Close(); // Escape ile vazgeç
                return;
            }
            if (g.Mods == Mods.None && g.Key == "Enter")
            {
                // Yakalama modu klavye vuruşlarını okumaktan çıkardığı için Enter burada iletilmez;
                // Kaydet düğmesi aktifken onaylanır.
                if (_captured.HasValue) Save();
                return;
            }

            // Geçerli kısayol Fener tuşunu ya da Ctrl ile Alt'ı birlikte içermeli; yoksa
            // normal yazma engellenir ve üstelik komut yazı girildiği anda tetiklenirdi.
            bool usable = g.Mods.HasFlag(Mods.Fener) || (g.Mods.HasFlag(Mods.Ctrl) && g.Mods.HasFlag(Mods.Alt));
            // The caps show every captured gesture, valid or not, so the user sees exactly what
            // was pressed.
            Caps.ItemsSource = g.DisplayParts();

            if (!usable)
            {
                // Clearing the field here means a later Enter cannot save a gesture that was
                // accepted earlier.
                _captured = null;
                SaveButton.IsEnabled = false;
                ShowWarning("Bu kısayol normal yazmayı engeller. Fener tuşuyla ya da Ctrl ve Alt ile birlikte basın.");
                _host.Speech.Speak(g.Spoken() + ". Geçersiz. Fener tuşuyla birlikte basın.", true);
                return;
            }

            _captured = g;
            SaveButton.IsEnabled = true;

            var other = _host.Commands.CommandFor(g);
            // A gesture already bound to this same command counts as free and produces no warning.
            if (other != null && other.Id != _command.Id)
            {
                ShowWarning($"Bu kısayol şu an \"{other.Title}\" komutunda. Kaydederseniz o komuttan kaldırılır.");
                _host.Speech.Speak($"{g.Spoken()}. Bu kısayol {other.Title} komutunda kullanılıyor. Yine de kaydetmek için Enter.", true);
            }
            else
            {
                WarningBox.Visibility = Visibility.Collapsed;
                _host.Speech.Speak(g.Spoken() + ". Kaydetmek için Enter.", true);
            }
        }

        private void ShowWarning(string text)
        {
            WarningText.Text = text;
            WarningBox.Visibility = Visibility.Visible;
        }

        private void Save()
        {
            if (_captured is not { } g) return;
            // Assign returns the command that lost this gesture, or null when none did, and the
            // spoken confirmation changes accordingly.
            var displaced = _host.Commands.Assign(_command, g);
            _host.Speech.Speak(displaced == null
                ? $"kaydedildi: {_command.Title}, {g.Spoken()}"
                : "kaydedildi. " + displaced.Title + " komutunun kısayolu kaldırıldı.", true);
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e) => Save();
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Default_Click(object sender, RoutedEventArgs e)
        {
            // Restores the default binding without asking and closes the dialog.
            _host.Commands.ResetToDefault(_command);
            _host.Speech.Speak("varsayılan kısayol geri yüklendi", true);
            Close();
        }
    }
}
