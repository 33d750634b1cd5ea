using System.Text.Json;

namespace WifiScannerReceiver.Models;

public sealed record PairingInfo(string Host, int Port, string Token)
{
    /// <summary>The QR's text, which the phone app reads to connect.</summary>
    public string ToQrJson() => JsonSerializer.Serialize(new { host = Host, port = Port, token = Token });
}
