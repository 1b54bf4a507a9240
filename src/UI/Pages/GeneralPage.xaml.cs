/*
 * Fills the general settings lists from Options, makes the settings object the page's data
 * context, and can open a fresh wizard.
 */
using Fener.Core;

namespace Fener.UI.Pages;

public partial class GeneralPage : System.Windows.Controls.UserControl
{
    private readonly FenerHost _host;

    public GeneralPage(FenerHost host)
    {
        _host = host;
        InitializeComponent();
        FenerKeyBox.ItemsSource = Options.FenerKeys;
        ThemeBox.ItemsSource = Options.Themes;
        ScaleBox.ItemsSource = Options.Scales;
        VerbosityBox.ItemsSource = Options.Verbosities;
        DataContext = host.Settings;
    }

    /// <summary>
    /// Each click shows a new non-modal wizard. The instances share only the static download task.
    /// </summary>
    private void Wizard_Click(object sender, System.Windows.RoutedEventArgs e)
        => new WelcomeWindow(_host).Show();
}
