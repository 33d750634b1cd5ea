/*
 * Listens on TCP for the phone app, checks its six-digit pairing code, then turns each scan line
 * into a ScanLogEntry that is typed through the keyboard service and published as events. Start
 * launches an accept loop, and each accepted socket gets its own HandleClientAsync run. That run
 * registers through Connect, so only the latest paired phone stays held, and unregisters through
 * Disconnect when its stream ends. _gate guards _client, ConnectedDevice and _disposed together.
 * Dispose closes the held phone and stops the listener; after that, Raise lets no event through.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WifiScannerReceiver.Models;

namespace WifiScannerReceiver.Services;

/// <summary>
/// The PC's end of the link with the phone app: TCP on port 8765, UTF-8, one JSON object per line.
/// The phone first sends {"type":"hello","token":"...","device":"..."}; with the right code it gets
/// {"type":"ok"} and then sends {"type":"scan","data":"...","symbology":"..."} for each scan.
/// Events are raised on socket threads.
/// </summary>
public sealed class ScannerServerService : IDisposable
{
    public const int Port = 8765;

    /// <summary>
    /// Web defaults match property names case-insensitively, so lowercase keys such as "type" bind
    /// to Message's properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly KeyboardWedgeService _keyboard;
    private readonly object _gate = new();
    private AppSettings _settings = new();
    /// <summary>
    /// Each instance starts with its own random six-digit code.
    /// </summary>
    private string _token = NewToken();
    private TcpListener? _listener;
    private TcpClient? _client;
    /// <summary>
    /// Volatile because Raise and the accept loop's exception filter read it from socket threads
    /// without taking the lock.
    /// </summary>
    private volatile bool _disposed;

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

    public bool IsRunning => _listener != null;
    public string? ConnectedDevice { get; private set; }

    /// <summary>
    /// Swaps the whole object; OnScan copies the reference once, so a single scan never mixes two
    /// settings objects.
    /// </summary>
    public void ApplySettings(AppSettings settings) => _settings = settings;

    /// <summary>When the port is taken, returns without throwing and IsRunning stays false.</summary>
    public void Start()
    {
        var listener = new TcpListener(IPAddress.Any, Port);
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            StatusChanged?.Invoke($"Port {Port} is in use");
            return;
        }

        _listener = listener;
        _ = AcceptLoopAsync(listener);
        StatusChanged?.Invoke($"Listening on port {Port}");
    }

    /// <summary>Works before Start: this PC's LAN IPv4 address, the port and the current code.</summary>
    public PairingInfo GetPairingInfo() => new(LocalIPv4(), Port, _token);

    public void RegenerateToken()
    {
        // Only hellos that arrive later are checked against the new code; a phone that is already
        // paired stays connected.
        _token = NewToken();
        PairingChanged?.Invoke();
    }

    /// <summary>Stops listening and drops the phone; the connection raises no more events.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _client?.Close();
            _client = null;
            ConnectedDevice = null;
        }

        // Stopping the listener makes the pending AcceptTcpClientAsync throw, and the accept loop
        // swallows that because _disposed is already true.
        _listener?.Stop();
        _listener = null;
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            // Each client is handled unawaited, so a slow or silent phone never blocks accepting
            // the next one.
            while (true)
                _ = HandleClientAsync(await listener.AcceptTcpClientAsync());
        }
        catch (Exception) when (_disposed)
        {
            // Dispose stopped the listener.
        }
    }

    private async Task HandleClientAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                // No BOM, LF line endings and autoflush, so each reply reaches the phone at once
                // as one complete line.
                var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };

                var hello = Parse(await reader.ReadLineAsync());
                // A null line (the phone closed first), bad JSON, another type or a different code
                // all fail here; for example, a hello carrying "012345" fails while the code is
                // "123456".
                if (hello?.Type != "hello" || hello.Token != _token)
                {
                    await writer.WriteLineAsync("{\"type\":\"error\",\"message\":\"Wrong pairing code\"}");
                    return;
                }

                var device = hello.Device ?? "Phone";
                // Returns false only after Dispose; the using block then closes the client without
                // sending a reply.
                if (!Connect(client, device))
                    return;
                await writer.WriteLineAsync("{\"type\":\"ok\"}");

                try
                {
                    string? line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        var message = Parse(line);
                        // Lines that are not valid JSON, or are not scans, are ignored and the
                        // connection stays open.
                        if (message?.Type == "scan")
                            OnScan(new ScanLogEntry(DateTime.Now, message.Data ?? "", message.Symbology ?? "", device));
                    }
                }
                finally
                {
                    // Runs on both a clean close and an exception, so ConnectedDevice is cleared
                    // unless a newer phone has already taken over.
                    Disconnect(client);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                // The phone or Dispose closed the connection.
            }
        }
    }

    private void OnScan(ScanLogEntry entry)
    {
        var settings = _settings;
        // Empty scans are still published through ScanReceived but are never typed.
        if (entry.Data.Length > 0 && settings.KeyboardOutputEnabled)
        {
            var (_, message) = _keyboard.TypeText(entry.Data, settings);
            if (settings.BeepOnScan)
                Console.Beep();
            Raise(() => KeyboardStatusChanged?.Invoke(message));
        }

        Raise(() => ScanReceived?.Invoke(entry));
    }

    /// <summary>One phone at a time: a newly paired phone replaces the one before it.</summary>
    private bool Connect(TcpClient client, string device)
    {
        TcpClient? previous;
        lock (_gate)
        {
            if (_disposed)
                return false;
            previous = _client;
            _client = client;
            ConnectedDevice = device;
        }

        // Closed outside the lock. The old handler then hits IOException or
        // ObjectDisposedException, and its Disconnect does nothing because _client no longer
        // points to it.
        previous?.Close();
        Raise(() => ClientConnected?.Invoke(device));
        Raise(() => StatusChanged?.Invoke("Phone connected"));
        return true;
    }

    private void Disconnect(TcpClient client)
    {
        lock (_gate)
        {
            // A replaced connection must not clear the newer phone's registration.
            if (_client != client)
                return;
            _client = null;
            ConnectedDevice = null;
        }

        Raise(() => ClientDisconnected?.Invoke());
        Raise(() => StatusChanged?.Invoke("Phone disconnected"));
    }

    private void Raise(Action raise)
    {
        if (!_disposed)
            raise();
    }

    private static Message? Parse(string? line)
    {
        try
        {
            // Valid JSON of the wrong shape, such as a bare number, also throws JsonException and
            // yields null; properties the line lacks just stay null.
            return line == null ? null : JsonSerializer.Deserialize<Message>(line, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// D6 keeps leading zeros, so 4217 becomes "004217" and every code is six digits, from 000000
    /// to 999999.
    /// </summary>
    private static string NewToken() => RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");

    private static string LocalIPv4()
    {
        // Picks the first IPv4 unicast address on any up, non-loopback interface, in the order the
        // system lists the interfaces.
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        // Without a network the phone cannot reach this PC anyway; loopback still fills the box.
        return (address ?? IPAddress.Loopback).ToString();
    }

    private sealed record Message(string? Type, string? Token, string? Device, string? Data, string? Symbology);
}
