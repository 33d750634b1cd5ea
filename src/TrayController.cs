/*
 * Owns the shared services and the tray icon. App builds this object, gives its Services to the
 * main window, and then calls Start with that window. Start adds the icon and its menu, subscribes
 * to server events for tooltip and balloon updates, and starts the server. Stop disposes the
 * server and removes the icon. ExitApp calls Stop before shutting down, and App.OnExit calls Stop
 * again.
 */
using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;
using WifiScannerReceiver.Helpers;

namespace WifiScannerReceiver;

public sealed class TrayController
{
    /// <summary>
    /// Created along with the controller, so the services exist before App builds the main window.
    /// </summary>
    public AppServices Services { get; } = new();
    private MainWindow? _window;
    private WinForms.NotifyIcon? _icon;

    public void Start(MainWindow window)
    {
        _window = window;
        _window.Closed += (_, _) => _window = null;
        _icon = new WinForms.NotifyIcon
        {
            Text = "WiFi Scanner Receiver",
            Icon = TrayIconHelper.CreateScannerIcon(),
            Visible = true
        };

        _icon.DoubleClick += (_, _) => ShowWindow();

        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        // The window may be gone, so the pairing refresh is skipped when there is no window.
        menu.Items.Add("New pairing code", null, (_, _) =>
        {
            Services.Server.RegenerateToken();
            _window?.RefreshPairing();
        });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        _icon.ContextMenuStrip = menu;

        // Keeps the icon's hover text in step with the server's latest status message.
        Services.Server.StatusChanged += msg => _icon.Text = $"WiFi Scanner - {msg}";
        Services.Server.ClientConnected += device =>
            _icon?.ShowBalloonTip(3000, "WiFi Scanner", $"Phone connected: {device}", WinForms.ToolTipIcon.Info);
        Services.Server.ClientDisconnected += () =>
            _icon?.ShowBalloonTip(3000, "WiFi Scanner", "Phone disconnected", WinForms.ToolTipIcon.Warning);

        try
        {
            Services.StartServer();
            // A failed start may not throw, so IsRunning is checked to pick the warning balloon
            // instead of the ready balloon.
            if (Services.Server.IsRunning)
            {
                _icon.ShowBalloonTip(4000, "WiFi Scanner",
                    "Running in system tray. Double-click icon to open.",
                    WinForms.ToolTipIcon.Info);
            }
            else
            {
                _icon.ShowBalloonTip(6000, "WiFi Scanner",
                    "Server could not start (port 8765 may be in use). Open app to fix.",
                    WinForms.ToolTipIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from starting the server are shown as a balloon, and the icon stays
            // available.
            _icon.ShowBalloonTip(6000, "WiFi Scanner", ex.Message, WinForms.ToolTipIcon.Error);
        }
    }

    private void ShowWindow()
    {
        // A window that was closed, not just hidden, cannot be shown again, so a fresh one is
        // built; the Closed handler clears the stale reference. A hidden window, even one that
        // never loaded because the app started minimized, is shown as it is.
        if (_window == null)
        {
            _window = new MainWindow(Services);
            _window.Closed += (_, _) => _window = null;
        }

        _window.Show();
        _window.WindowState = WindowState.Normal;
        _window.Activate();
    }

    private void ExitApp()
    {
        Stop();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// The null check on _icon lets this run a second time, as happens when ExitApp is followed by
    /// App.OnExit, without touching the disposed icon again.
    /// </summary>
    public void Stop()
    {
        Services.Server.Dispose();
        if (_icon != null)
        {
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
    }
}
