/*
 * Shows the settings window: a status header, a navigation list and a content area whose page is
 * rebuilt from the Pages table each time the selection changes. The header shows the host's
 * engine, voice, Fener key and speech mode. It is refreshed through the dispatcher whenever the
 * speech engine or any setting changes, and both subscriptions are removed when the window closes.
 * Keyboard handling adds page cycling, focus switching between the list and the page, and
 * Enter-to-close. The speech checkbox writes the speech mode straight into settings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fener.Core;
using Fener.Input;
using Fener.UI.Pages;

namespace Fener.UI
{
    /// <summary>Ana pencere: solda gezinti listesi, sağda seçili sayfa.</summary>
    public partial class ControlCenterWindow : Window
    {
        private readonly FenerHost _host;

        /// <summary>
        /// Each key must match a ListBoxItem Tag in the XAML. Nav_SelectionChanged looks entries up
        /// with First, which throws if a tag has no entry here.
        /// </summary>
        private static readonly (string key, string title, string help)[] Pages =
        {
            ("general",  "Genel",               "Fener'in nasıl başlayacağını, görünümünü ve ne kadar ayrıntı vereceğini belirleyin."),
            ("speech",   "Ses ve konuşma",      "Sesi seçin, hızını ve düzeyini ayarlayın, anında dinleyin."),
            ("reading",  "Okuma",               "Yazarken neyin okunacağını ve noktalamanın ne kadar seslendirileceğini seçin."),
            ("keyboard", "Klavye kısayolları",  "Tüm Fener komutları. Bir komutu seçip Enter'a basarak kısayolunu değiştirebilirsiniz."),
            ("about",    "Hakkında",            "Fener; görme engelli kullanıcılar için ücretsiz Türkçe ekran okuyucudur."),
        };

        public ControlCenterWindow(FenerHost host)
        {
            _host = host;
            InitializeComponent();
            // Scaling runs after InitializeComponent because ApplyScale transforms the window's
            // root content, which exists only from then on.
            ThemeManager.ApplyScale(this);
            UpdateStatus();
            _host.Speech.EngineChanged += OnEngineChanged;
            _host.Settings.PropertyChanged += OnSettingsChanged;
            Closed += (_, _) =>
            {
                _host.Speech.EngineChanged -= OnEngineChanged;
                _host.Settings.PropertyChanged -= OnSettingsChanged;
            };
            PreviewKeyDown += OnPreviewKeyDown;
            // On load the first page is selected unless Navigate already chose one, and then focus
            // goes to the selected list item.
            Loaded += (_, _) => { if (Nav.SelectedIndex < 0) Nav.SelectedIndex = 0; FocusNav(); };
        }

        /// <summary>
        /// The update is queued through the dispatcher rather than run in the handler, so it
        /// executes on the window's thread whichever thread raises the event.
        /// </summary>
        private void OnEngineChanged() => Dispatcher.BeginInvoke(new Action(UpdateStatus));

        private void OnSettingsChanged(object s, PropertyChangedEventArgs e)
            => Dispatcher.BeginInvoke(new Action(UpdateStatus));

        private void UpdateStatus()
        {
            var s = _host.Settings;
            StatusVoice.Text = _host.Speech.ActiveEngineName + " · " + _host.Speech.ActiveVoiceName;
            // First throws if the saved FenerKey matches no entry in Options.FenerKeys.
            StatusKeys.Text = "Fener tuşu: " + Options.FenerKeys.First(o => o.Value == s.FenerKey).Label;
            // Any mode other than Beeps or Off is shown as running, and the checkbox is checked
            // for every mode except Off.
            StatusTitle.Text = s.SpeechMode == SpeechMode.Beeps ? "Yalnızca bip" : s.SpeechMode == SpeechMode.Off ? "Sessiz" : "Çalışıyor";
            SpeechToggle.IsChecked = s.SpeechMode != SpeechMode.Off;
        }

        public void Navigate(string key)
        {
            if (key == null) return;
            // An unknown key matches no item and leaves the selection unchanged.
            var item = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(i => (string)i.Tag == key);
            if (item != null) Nav.SelectedItem = item;
        }

        private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Nav.SelectedItem is not ListBoxItem item) return;
            var key = (string)item.Tag;
            var page = Pages.First(p => p.key == key);
            PageTitle.Text = page.title;
            PageSubtitle.Text = page.help;
            // A new page instance is built on every selection, so pages keep no state between
            // visits. Any key not listed here, which in practice is "about", gets AboutPage.
            PageHost.Content = key switch
            {
                "general" => new GeneralPage(_host),
                "speech" => new SpeechPage(_host),
                "reading" => new ReadingPage(_host),
                "keyboard" => new KeyboardPage(_host),
                _ => new AboutPage(_host),
            };
            Scroller.ScrollToTop();
        }

        private void FocusNav()
        {
            // Math.Max maps "no selection" (-1) to the first item. If the container has not been
            // generated yet, ContainerFromIndex gives null and nothing is focused.
            if (Nav.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, Nav.SelectedIndex)) is ListBoxItem item)
                item.Focus();
        }

        /// <summary>
        /// Ctrl+Tab / Ctrl+Shift+Tab sayfa değiştirir, F6 gruplar arasında geçer, Enter kapatır;
        /// açılır listelerde, düğmelerde ve sayfadaki listelerin öğelerinde Enter'a dokunmaz.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (ctrl && e.Key == Key.Tab)
            {
                int count = Nav.Items.Count;
                // The double modulo keeps the index in range when stepping back. With 5 items at
                // index 0 and Shift held, (-1 % 5 + 5) % 5 = 4, so selection wraps to the last
                // page.
                Nav.SelectedIndex = ((Nav.SelectedIndex + (shift ? -1 : 1)) % count + count) % count;
                FocusNav(); e.Handled = true;
            }
            else if (e.Key == Key.F6)
            {
                // From the list, focus moves to the next focusable element after the page host.
                // From anywhere else, focus returns to the list.
                if (Nav.IsKeyboardFocusWithin) PageHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                else FocusNav();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Açılır listelerde Enter seçimi onaylar, düğmede düğmeye basar, sayfadaki bir listede
                // sayfaya bırakılır; başka her yerde (gezinti listesi de) pencereyi kapatır.
                var focus = Keyboard.FocusedElement;
                if (focus is not ComboBox && focus is not ComboBoxItem && focus is not Button
                    && !(focus is ListBoxItem && PageHost.IsKeyboardFocusWithin))
                { Close(); e.Handled = true; }
            }
        }

        private void SpeechToggle_Click(object sender, RoutedEventArgs e)
        {
            // Checking the box always restores Talk mode, even if Beeps was in use before.
            // UpdateStatus then picks up the change through PropertyChanged, and only turning
            // speech on is announced.
            _host.Settings.SpeechMode = SpeechToggle.IsChecked == true ? SpeechMode.Talk : SpeechMode.Off;
            if (_host.Settings.SpeechMode == SpeechMode.Talk)
                _host.Speech.Speak("konuşma açık", true);
        }

        private void Viewer_Click(object sender, RoutedEventArgs e)
            => ((App)Application.Current).ShowSpeechViewer();
    }
}
