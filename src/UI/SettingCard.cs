/*
 * Wraps a setting's control in a card with a header, a description and a glyph. It copies the
 * header and description onto the control's UI Automation name and help text so a screen reader
 * announces them. The copy runs again whenever Header, Description or Content changes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fener.UI
{
    /// <summary>
    /// Erişilebilir alan kartı: başlık + kısa açıklama + asıl denetim.
    /// Denetimin otomasyon adı kartın başlığı, yardım metni kartın açıklamasıdır.
    /// </summary>
    public class SettingCard : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(string), typeof(SettingCard),
                new PropertyMetadata("", OnTextChanged));
        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(SettingCard),
                new PropertyMetadata("", OnTextChanged));
        /// <summary>
        /// Glyph has no change callback because it plays no part in the automation properties.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(SettingCard),
                new PropertyMetadata("\uE713"));

        public string Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => ((SettingCard)d).ApplyAutomation();

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            ApplyAutomation();
        }

        private void ApplyAutomation()
        {
            // Content that is not a DependencyObject, such as a plain string, gets no automation
            // properties.
            if (Content is not DependencyObject obj) return;
            // Panellerde ilk denetime, değilse kendisine yaz.
            if (obj is Panel panel)
                obj = panel.Children.OfType<Control>().FirstOrDefault() ?? (DependencyObject)panel;
            // An automation name that is already set is never overwritten, so a name given in
            // markup wins over the header.
            if (string.IsNullOrEmpty(AutomationProperties.GetName(obj)))
                AutomationProperties.SetName(obj, Header);
            // An empty description leaves any existing help text as it is.
            if (!string.IsNullOrEmpty(Description))
                AutomationProperties.SetHelpText(obj, Description);
        }
    }
}
