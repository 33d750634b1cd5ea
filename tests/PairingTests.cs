/*
 * Parses the QR text as JSON and checks that host, port and code match the pairing info, with the
 * port fixed at 8765, without ever starting the server.
 */
using System.Text.Json;
using Xunit;

namespace WifiScannerReceiver.Tests;

public class PairingTests
{
    [Fact]
    public void QrJsonCarriesHostPortAndCode()
    {
        var info = new AppServices().Server.GetPairingInfo();

        using var json = JsonDocument.Parse(info.ToQrJson());

        Assert.Equal(info.Host, json.RootElement.GetProperty("host").GetString());
        Assert.Equal(8765, json.RootElement.GetProperty("port").GetInt32());
        Assert.Equal(info.Token, json.RootElement.GetProperty("token").GetString());
    }
}
