/*
 * Bundles the settings loaded at construction, the keyboard service and a server built on it.
 * Saving writes the settings and then pushes them to the server, which also receives them just
 * before it starts.
 */
using WifiScannerReceiver.Helpers;
using WifiScannerReceiver.Models;
using WifiScannerReceiver.Services;

namespace WifiScannerReceiver;

public sealed class AppServices
{
    public AppSettings Settings { get; private set; } = SettingsStore.Load();
    public ScannerServerService Server { get; }
    public KeyboardWedgeService Keyboard { get; } = new();

    public AppServices()
    {
        Server = new ScannerServerService(Keyboard);
    }

    public void SaveSettings()
    {
        SettingsStore.Save(Settings);
        Server.ApplySettings(Settings);
    }

    public void StartServer()
    {
        Server.ApplySettings(Settings);
        Server.Start();
    }
}
