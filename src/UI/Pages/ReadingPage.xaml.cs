/*
 * Binds the reading options page to the host settings and fills the echo and punctuation lists
 * from fixed option sets.
 */
using System.Windows.Controls;
using Fener.Core;

namespace Fener.UI.Pages;

public partial class ReadingPage : UserControl
{
    public ReadingPage(FenerHost host)
    {
        InitializeComponent();
        EchoBox.ItemsSource = Options.Echoes;
        PunctBox.ItemsSource = Options.Punctuations;
        DataContext = host.Settings;
    }
}
