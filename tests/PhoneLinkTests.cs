/*
 * Tests the TCP link between a phone client and the receiver's scanner server. The tests cover
 * pairing with the current token, delivery of scans in send order, refusal of a wrong code,
 * disconnects, a port that is already taken, and token regeneration. Each test subscribes to
 * server events before StartServer and then drives a Phone client against it. Dispose shuts the
 * server so the next test can bind the port.
 */
using System.Net;
using System.Net.Sockets;
using WifiScannerReceiver.Models;
using WifiScannerReceiver.Services;
using Xunit;

namespace WifiScannerReceiver.Tests;

public class PhoneLinkTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own services and server.
    /// </summary>
    private readonly AppServices _services = new();

    /// <summary>
    /// Freeing the listening port here keeps the next test's StartServer from failing as in the
    /// taken-port case.
    /// </summary>
    public void Dispose() => _services.Server.Dispose();

    /// <summary>
    /// Read anew on every use, so after RegenerateToken it yields the new token.
    /// </summary>
    private string Code => _services.Server.GetPairingInfo().Token;

    [Fact]
    public void PairedPhoneSendsScansInOrder()
    {
        var connected = new Received<string>();
        var scans = new Received<ScanLogEntry>();
        // Handlers are attached before StartServer so no event is missed.
        _services.Server.ClientConnected += connected.Add;
        _services.Server.ScanReceived += scans.Add;
        _services.StartServer();
        Assert.True(_services.Server.IsRunning);

        using var phone = new Phone();
        Assert.Equal("{\"type\":\"ok\"}", phone.Hello(Code));
        Assert.Equal("Pixel", connected.Next());
        Assert.Equal("Pixel", _services.Server.ConnectedDevice);

        phone.Send(new { type = "scan", data = "4006381333931", symbology = "EAN_13" });
        // An empty data string must still arrive as a scan, second, in send order.
        phone.Send(new { type = "scan", data = "", symbology = "QR_CODE" });

        var first = scans.Next();
        Assert.Equal(("4006381333931", "EAN_13", "Pixel"), (first.Data, first.Symbology, first.Device));
        var second = scans.Next();
        Assert.Equal(("", "QR_CODE", "Pixel"), (second.Data, second.Symbology, second.Device));
    }

    [Fact]
    public void WrongCodeIsRefused()
    {
        var connected = new Received<string>();
        _services.Server.ClientConnected += connected.Add;
        _services.StartServer();

        using var phone = new Phone();
        Assert.StartsWith("{\"type\":\"error\"", phone.Hello("not the code"));
        // A null line after the error reply shows that the server closed the connection.
        Assert.Null(phone.ReadLine());
        Assert.Empty(connected);
        Assert.Null(_services.Server.ConnectedDevice);
    }

    [Fact]
    public void ClosingThePhoneDisconnectsIt()
    {
        var disconnected = new Received<bool>();
        _services.Server.ClientDisconnected += () => disconnected.Add(true);
        _services.StartServer();

        using (var phone = new Phone())
            phone.Hello(Code);

        // The disconnect event is taken before ConnectedDevice is checked, so the check follows
        // the server's cleanup.
        disconnected.Next();
        Assert.Null(_services.Server.ConnectedDevice);
    }

    [Fact]
    public void TakenPortLeavesTheServerStoppedWithoutAThrow()
    {
        // Binding the server's port first makes its own bind fail, and StartServer must absorb
        // that with IsRunning staying false.
        var other = new TcpListener(IPAddress.Any, ScannerServerService.Port);
        other.Start();
        try
        {
            _services.StartServer();
            Assert.False(_services.Server.IsRunning);
        }
        finally
        {
            // Stopping in finally frees the port even if an assertion fails.
            other.Stop();
        }
    }

    [Fact]
    public void NewPairingCodeRefusesTheOldOne()
    {
        var pairingChanged = new Received<bool>();
        _services.Server.PairingChanged += () => pairingChanged.Add(true);
        _services.StartServer();
        var oldCode = Code;

        _services.Server.RegenerateToken();

        pairingChanged.Next();
        Assert.NotEqual(oldCode, Code);
        // Each code is tried on a separate connection.
        using (var phone = new Phone())
            Assert.StartsWith("{\"type\":\"error\"", phone.Hello(oldCode));
        using (var phone = new Phone())
            Assert.Equal("{\"type\":\"ok\"}", phone.Hello(Code));
    }
}
