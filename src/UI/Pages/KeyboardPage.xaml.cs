/*
 * Lists every host command grouped by category, with its shortcut shown as keycaps and as a spoken
 * phrase, and lets the user search, reassign, remove or reset shortcuts. Row objects are built
 * once. RefreshRows rewrites their texts from the host's gesture table at start and after each
 * Changed event. Editing runs in a modal capture window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Fener.Core;
using Fener.Input;

namespace Fener.UI.Pages;

public partial class KeyboardPage : UserControl
{
    private readonly FenerHost _host;
    private readonly List<CommandRow> _rows;
    private readonly ICollectionView _view;

    public KeyboardPage(FenerHost host)
    {
        _host = host;
        InitializeComponent();
        _rows = host.Commands.All.Select(c => new CommandRow { Command = c }).ToList();
        RefreshRows();
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        _view.Filter = Filter;
        List.ItemsSource = _view;

        _host.Commands.Changed += OnCommandsChanged;
        Unloaded += (_, _) => _host.Commands.Changed -= OnCommandsChanged;
    }

    private void OnCommandsChanged()
    {
        // Queued on the page's dispatcher so the rows are rewritten on the UI thread, whichever
        // thread raises Changed.
        Dispatcher.BeginInvoke(new Action(RefreshRows));
    }

    private void RefreshRows()
    {
        foreach (var row in _rows)
        {
            var text = _host.Commands.GestureFor(row.Command);
            var gesture = Gesture.Parse(text);
            row.GestureText = text;
            // Parse returns null when the text is not a gesture; such a row shows a single
            // placeholder keycap and an "unassigned" spoken suffix.
            row.Keycaps = gesture?.DisplayParts() ?? new List<string> { "atanmamış" };
            row.Spoken = gesture is null
                ? row.Title + ", kısayol atanmamış"
                : row.Title + ", " + gesture.Value.Spoken();
        }
    }

    private bool Filter(object o)
    {
        var q = Search.Text.Trim();
        if (q.Length == 0)
        {
            return true;
        }
        var r = (CommandRow)o;
        // Matching on Spoken lets users find a command by its key names as well as its title; case
        // is ignored under the current culture.
        return r.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.Spoken.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.Category.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint checks the untrimmed text, so typing only spaces hides it while the filter
        // still shows every row.
        SearchHint.Visibility = Search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _view.Refresh();
    }

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (List.SelectedItem is not CommandRow row)
        {
            return;
        }
        if (e.Key == Key.Enter || e.Key == Key.F2)
        {
            Edit(row);
            e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            // Stores an empty override for this command id, then rebuilds the command table and
            // confirms by speech; the key press is consumed so the list does not act on it.
            _host.Settings.GestureOverrides[row.Command.Id] = "";
            _host.Settings.NotifyGesturesChanged();
            _host.Commands.Rebuild();
            _host.Speech.Speak(row.Title + " kısayolu kaldırıldı", interrupt: true);
            e.Handled = true;
        }
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (List.SelectedItem is CommandRow row)
        {
            Edit(row);
        }
    }

    private void Change_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is CommandRow row)
        {
            List.SelectedItem = row;
            Edit(row);
        }
    }

    private void Edit(CommandRow row)
    {
        var win = new KeyCaptureWindow(_host, row.Command) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        (List.ItemContainerGenerator.ContainerFromItem(row) as ListBoxItem)?.Focus();
    }

    private void ResetAll_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(Window.GetWindow(this),
            "Tüm kısayollar varsayılan değerlerine döndürülsün mü?",
            "Fener", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }
        _host.Commands.ResetAll();
        _host.Speech.Speak("tüm kısayollar varsayılana döndürüldü", interrupt: true);
    }
}
