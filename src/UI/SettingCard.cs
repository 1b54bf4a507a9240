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

        /// <summary>The header last written as the control's automation name.</summary>
        private string? _appliedName;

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
            // A name given in markup is never overwritten, so it wins over the header; a name
            // that came from an earlier header follows the header when it changes.
            var name = AutomationProperties.GetName(obj);
            if (string.IsNullOrEmpty(name) || name == _appliedName)
                AutomationProperties.SetName(obj, _appliedName = Header);
            // An empty description leaves any existing help text as it is.
            if (!string.IsNullOrEmpty(Description))
                AutomationProperties.SetHelpText(obj, Description);
        }
    }
}
