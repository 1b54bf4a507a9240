/*
 * Shows what the host's speech component speaks as a list of timestamped lines. The constructor
 * subscribes to the Spoken event, and the Closed handler unsubscribes so a closed window stops
 * receiving lines. Each line is added on the window's dispatcher and the list is capped at the
 * newest 500. The lines can be copied to the clipboard or cleared.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Fener.Core;

namespace Fener.UI;

public sealed record SpokenLine(string Time, string Text)
{
    /// <summary>
    /// The list box shows only the text; the time appears only in copied output.
    /// </summary>
    public override string ToString() => Text;
}

public partial class SpeechViewerWindow : Window
{
    private const int MaxLines = 500;

    private readonly FenerHost _host;
    private readonly ObservableCollection<SpokenLine> _lines = new();

    public SpeechViewerWindow(FenerHost host)
    {
        _host = host;
        InitializeComponent();
        ThemeManager.ApplyScale(this);
        Lines.ItemsSource = _lines;

        _host.Speech.Spoken += OnSpoken;
        Closed += (_, _) => _host.Speech.Spoken -= OnSpoken;
    }

    private void OnSpoken(string text)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _lines.Add(new SpokenLine(DateTime.Now.ToString("HH:mm:ss"), text));
            // At 501 lines the oldest line is removed, leaving the newest 500.
            while (_lines.Count > MaxLines)
            {
                _lines.RemoveAt(0);
            }

            // Skipping the scroll while the list has keyboard focus keeps the user's place as new
            // lines arrive.
            if (!Lines.IsKeyboardFocusWithin)
            {
                Lines.ScrollIntoView(_lines[^1]);
            }
        });
    }

    private void Topmost_Click(object sender, RoutedEventArgs e)
    {
        Topmost = TopmostToggle.IsChecked ?? false;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(string.Join(Environment.NewLine, _lines.Select(l => $"{l.Time}  {l.Text}")));
        _host.Speech.Speak("kopyalandı", interrupt: true);
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _lines.Clear();
    }
}
