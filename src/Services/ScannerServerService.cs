using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using WifiScannerReceiver.Models;

namespace WifiScannerReceiver.Services;

public sealed class ScannerServerService : IDisposable
{
    public const int Port = 8765;

    private readonly KeyboardWedgeService _keyboard;
    private AppSettings _settings = new();
    private string _token = NewToken();

    public ScannerServerService(KeyboardWedgeService keyboard)
    {
        _keyboard = keyboard;
    }

    public event Action<string>? StatusChanged;
    public event Action<string>? ClientConnected;
    public event Action? ClientDisconnected;
    public event Action? PairingChanged;
    public event Action<ScanLogEntry>? ScanReceived;
    public event Action<string>? KeyboardStatusChanged;

    public bool IsRunning { get; private set; }
    public string? ConnectedDevice { get; private set; }

    public void ApplySettings(AppSettings settings) => _settings = settings;

    public void Start()
    {
    }

    /// <summary>Works before Start: this PC's LAN IPv4 address, the port and the current code.</summary>
    public PairingInfo GetPairingInfo() => new(LocalIPv4(), Port, _token);

    public void RegenerateToken()
    {
        _token = NewToken();
        PairingChanged?.Invoke();
    }

    public void Dispose()
    {
    }

    private static string NewToken() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    private static string LocalIPv4()
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        // Without a network the phone cannot reach this PC anyway; loopback still fills the box.
        return (address ?? System.Net.IPAddress.Loopback).ToString();
    }
}
