/*
 * Starts the screen reader as one instance per session. A named mutex gates startup, and a second
 * launch quits before building anything. After that, global exception handlers are installed, the
 * FenerHost is created and started, themes are bound to its settings, and the tray icon is built.
 * The host and the tray both send requests back into ShowControlCenter and ShowSpeechViewer, which
 * keep at most one live window of each kind and reuse it. On exit the tray and host are disposed
 * and the mutex is released.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Fener.Core;
using Fener.UI;

namespace Fener
{
    public partial class App : Application
    {
        private System.Threading.Mutex _mutex;
        private FenerHost _host;
        private TrayIcon _tray;
        private ControlCenterWindow _controlCenter;
        private SpeechViewerWindow _viewer;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The mutex is created already owned. isNew is false when another process in this
            // session holds the same name, and then this instance shuts down without creating a
            // host.
            _mutex = new System.Threading.Mutex(true, "Local\\Fener.ScreenReader", out var isNew);
            if (!isNew)
            {
                // Zaten çalışıyor — sessizce çık.
                _mutex.Dispose();
                _mutex = null;
                Shutdown();
                return;
            }

            // UI-thread exceptions are logged and marked handled, so the process keeps running.
            // The AppDomain handler can only log, and unobserved task faults are logged and marked
            // observed.
            DispatcherUnhandledException += (_, ex) =>
            {
                Log.Error("Arayüz hatası", ex.Exception);
                ex.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, ex) => Log.Error("Beklenmeyen hata", ex.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) => { Log.Error("Görev hatası", ex.Exception); ex.SetObserved(); };

            _host = new FenerHost();
            // Init must run before any window is built, because ApplyScale does nothing while the
            // theme settings are unset.
            ThemeManager.Init(_host.Settings);
            _host.ShowControlCenterRequested += ShowControlCenter;
            _host.ShowSpeechViewerRequested += ShowSpeechViewer;
            _host.QuitRequested += () => Shutdown();
            _host.Start();

            _tray = new TrayIcon(_host, () => ShowControlCenter(null), ShowSpeechViewer, () => Shutdown());

            // The welcome window takes priority. Otherwise the control center opens on a manual
            // launch, but not when started with --autostart, which leaves only the tray.
            var fromAutostart = e.Args.Contains("--autostart");
            if (_host.Settings.ShowWelcome)
            {
                new WelcomeWindow(_host).Show();
            }
            else if (!fromAutostart)
            {
                ShowControlCenter(null);
            }
        }

        public void ShowControlCenter(string page)
        {
            if (_host == null) return;
            // IsLoaded is checked as well as null, so a window that is no longer loaded is
            // replaced by a new one. A null page keeps the current selection, because Navigate
            // ignores null.
            if (_controlCenter == null || !_controlCenter.IsLoaded)
            {
                _controlCenter = new ControlCenterWindow(_host);
                _controlCenter.Closed += (_, _) => _controlCenter = null;
            }
            _controlCenter.Navigate(page);
            BringToFront(_controlCenter);
        }

        public void ShowSpeechViewer()
        {
            if (_host == null) return;
            if (_viewer == null || !_viewer.IsLoaded)
            {
                _viewer = new SpeechViewerWindow(_host);
                _viewer.Closed += (_, _) => _viewer = null;
            }
            BringToFront(_viewer);
        }

        private static void BringToFront(Window w)
        {
            if (!w.IsVisible) w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Topmost = true;   // ön plana getirmeyi Windows'a zorlat
            w.Activate();
            // Topmost is cleared right after activation so the window does not stay above other
            // windows.
            w.Topmost = false;
            w.Focus();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // The tray and host are disposed before the mutex is released. ReleaseMutex is skipped
            // when a second instance already set the field to null.
            _tray?.Dispose();
            _host?.Dispose();
            _mutex?.ReleaseMutex();
            base.OnExit(e);
        }
    }
}
