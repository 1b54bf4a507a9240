/*
 * Puts the app's icon in the Windows notification area with a right-click menu whose items call
 * the actions passed to the constructor. The menu also has a speech toggle that flips the host's
 * SpeechMode setting between Off and Talk. The toggle's label is refreshed each time the menu
 * opens, so it reflects changes made elsewhere. Double-clicking the icon opens the control center,
 * and Dispose hides the icon before releasing it.
 */
using System.Windows;
using Fener.Core;
using WinForms = System.Windows.Forms;

namespace Fener.UI;

/// <summary>
/// Notification area icon. WinForms is already in the framework, so no extra package.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly WinForms.NotifyIcon _icon;
    private readonly FenerHost _host;
    private readonly WinForms.ToolStripMenuItem _speechItem;

    public TrayIcon(FenerHost host, Action openControlCenter, Action openViewer, Action quit)
    {
        _host = host;

        // The icon file is read from the application's packaged resources, not from a loose file
        // on disk.
        var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/fener.ico")).Stream;

        _icon = new WinForms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            Text = "Fener Ekran Okuyucu",
            Visible = true
        };

        var menu = new WinForms.ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add("Kontrol Merkezi", null, (_, _) => openControlCenter());
        menu.Items.Add("Konuşma görüntüleyici", null, (_, _) => openViewer());

        _speechItem = new WinForms.ToolStripMenuItem("Konuşmayı kapat", null, (_, _) => ToggleSpeech());
        menu.Items.Add(_speechItem);

        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Fener'i kapat", null, (_, _) => quit());

        menu.Opening += (_, _) =>
            _speechItem.Text = _host.Settings.SpeechMode == SpeechMode.Off ? "Konuşmayı aç" : "Konuşmayı kapat";

        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => openControlCenter();
    }

    private void ToggleSpeech()
    {
        var settings = _host.Settings;
        // Any mode other than Off, including Beeps, switches speech off; Off switches it back to
        // Talk.
        settings.SpeechMode = settings.SpeechMode == SpeechMode.Off
            ? SpeechMode.Talk
            : SpeechMode.Off;

        if (settings.SpeechMode == SpeechMode.Talk)
        {
            _host.Speech.Speak("konuşma açık", interrupt: true);
        }
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
