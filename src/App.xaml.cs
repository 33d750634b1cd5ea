/*
 * Runs the app as one tray-resident instance. A named mutex turns away a second launch, then a
 * TrayController is built, its services go to the main window, and the tray is started with that
 * window. Unhandled dispatcher exceptions are shown in a dialog and do not end the process. On
 * exit the tray is stopped and the mutex is released.
 */
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using WifiScannerReceiver.Helpers;

namespace WifiScannerReceiver;

public partial class App : Application
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the namespace shared by all sessions, so copies started
    /// in other user sessions also see it.
    /// </summary>
    private const string MutexName = "Global\\WifiScannerReceiver_SingleInstance";
    private static Mutex? _mutex;
    private TrayController? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Marking the exception handled keeps the app running after the message is shown.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "WiFi Scanner Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        if (!TryAcquireSingleInstance())
        {
            MessageBox.Show(
                "WiFi Scanner is already running.\n\n" +
                "Look for the icon in the system tray (bottom-right, near the clock).",
                "Already running",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        try
        {
            _tray = new TrayController();
            var window = new MainWindow(_tray.Services);
            MainWindow = window;

            if (_tray.Services.Settings.StartMinimized)
            {
                window.Hide();
            }
            else
            {
                window.Show();
                window.Activate();
                window.WindowState = WindowState.Normal;
                // Turning Topmost on and then off raises the window above the others without
                // leaving it pinned on top.
                window.Topmost = true;
                window.Topmost = false;
            }

            _tray.Start(window);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not start app:\n{ex.Message}", "Startup failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Stop();
        // Only the instance that owns the mutex keeps it (see TryAcquireSingleInstance), so a
        // second instance has nothing to release.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }

    private static bool TryAcquireSingleInstance()
    {
        try
        {
            // With initial ownership requested, the first instance holds the mutex until OnExit.
            // When the mutex already exists, ownership is not granted and the handle is dropped.
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            if (!createdNew)
            {
                _mutex.Dispose();
                _mutex = null;
            }
            return createdNew;
        }
        catch
        {
            // If the mutex cannot be created, this counts the processes with this name. The count
            // includes the current process, so two running copies give 2 and the launch is
            // refused.
            var current = System.Diagnostics.Process.GetCurrentProcess();
            var instances = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);
            return instances.Length <= 1;
        }
    }
}
