/*
 * Shows the running assembly's version and offers two buttons that hand a web address or the log
 * folder to the Windows shell to open.
 */
using System.Reflection;

namespace Fener.UI.Pages;

public partial class AboutPage : System.Windows.Controls.UserControl
{
    public AboutPage(Core.FenerHost host)
    {
        InitializeComponent();
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"Sürüm {v?.Major}.{v?.Minor}.{v?.Build}";
    }

    /// <summary>
    /// UseShellExecute must be true for the shell to open an address with its default handler.
    /// </summary>
    private void Web_Click(object sender, System.Windows.RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://author.example") { UseShellExecute = true });

    private void Logs_Click(object sender, System.Windows.RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Core.Paths.LogsDir) { UseShellExecute = true });
}
