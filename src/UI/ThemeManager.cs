/*
 * Chooses the light, dark or high-contrast resource dictionary and the window scale from
 * FenerSettings. Init stores the settings and applies the theme once. The theme is applied again
 * when the Theme setting, the Windows high-contrast flag or user preferences change, and a UiScale
 * change rescales every open window. Apply swaps slot 0 of the application's merged dictionaries,
 * so the theme must be the first merged dictionary.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Fener.Core;
using Microsoft.Win32;

namespace Fener.UI
{
    /// <summary>
    /// Tema yönetimi: açık / karanlık / otomatik (Windows izliyor) / yüksek karşıtlık.
    /// </summary>
    public static class ThemeManager
    {
        private static FenerSettings _settings;

        public static void Init(FenerSettings settings)
        {
            _settings = settings;
            Apply();
            settings.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(FenerSettings.Theme)) Apply();
                if (e.PropertyName == nameof(FenerSettings.UiScale)) ApplyScaleAll();
            };
            SystemParameters.StaticPropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(SystemParameters.HighContrast)) Apply();
            };
            SystemEvents.UserPreferenceChanged += (_, _) =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Apply));
        }

        /// <summary>Verilen ayara göre çözümlenmiş tema adı (Light / Dark / HighContrast).</summary>
        public static string EffectiveTheme()
        {
            // Before Init runs, the mode defaults to System.
            var mode = _settings?.Theme ?? ThemeMode.System;
            // High contrast wins when it is chosen explicitly, or in System mode when Windows
            // reports high contrast.
            if (mode == ThemeMode.HighContrast || (mode == ThemeMode.System && SystemParameters.HighContrast))
                return "HighContrast";
            if (mode == ThemeMode.Dark) return "Dark";
            if (mode == ThemeMode.Light) return "Light";
            // Sistem: Windows'un kendi koyu/açık tercihi.
            try
            {
                // In System mode the AppsUseLightTheme value decides. Only a value of 1 gives
                // Light; a missing key, any other value or a read error falls back to Dark.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                if (key?.GetValue("AppsUseLightTheme") is int light && light == 1)
                    return "Light";
            }
            catch { }
            return "Dark";
        }

        public static void Apply()
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;
            var name = EffectiveTheme();

            // The theme name maps to a XAML file in this assembly, for example Dark loads
            // UI/Themes/Dark.xaml.
            var dict = new ResourceDictionary { Source = new Uri($"pack://application:,,,/UI/Themes/{name}.xaml", UriKind.Absolute) };
            var merged = app.Resources.MergedDictionaries;
            // Replacing index 0 instead of adding keeps a single theme dictionary no matter how
            // often the theme changes.
            if (merged.Count > 0) merged[0] = dict; else merged.Add(dict);
        }

        /// <summary>Pencere içeriğini ayardaki ölçeğe göre büyütür veya küçültür.</summary>
        public static void ApplyScale(Window w)
        {
            if (_settings == null || w.Content is not FrameworkElement root) return;
            // UiScale is a percentage: 125 gives a 1.25 layout transform on the root, and exactly
            // 100 uses the identity transform.
            double s = _settings.UiScale / 100.0;
            root.LayoutTransform = s == 1 ? Transform.Identity : new ScaleTransform(s, s);
        }

        private static void ApplyScaleAll()
        {
            if (System.Windows.Application.Current == null) return;
            foreach (Window w in System.Windows.Application.Current.Windows)
                ApplyScale(w);
        }
    }
}
