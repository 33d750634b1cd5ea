using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using WifiScannerReceiver.Services;
using Xunit;

namespace WifiScannerReceiver.Tests;

/// <summary>Plays the phone app on loopback: one JSON object per line.</summary>
internal sealed class Phone : IDisposable
{
    private readonly TcpClient _client = new();
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;

    public Phone()
    {
        _client.Connect(IPAddress.Loopback, ScannerServerService.Port);
        _client.ReceiveTimeout = 5000;
        _reader = new StreamReader(_client.GetStream());
        _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>Sends the hello with the code and returns the server's answer.</summary>
    public string? Hello(string token)
    {
        Send(new { type = "hello", token, device = "Pixel" });
        return _reader.ReadLine();
    }

    public void Send(object message) => _writer.WriteLine(JsonSerializer.Serialize(message));

    public string? ReadLine() => _reader.ReadLine();

    public void Dispose() => _client.Dispose();
}

/// <summary>An event's arguments, collected as they come from the server's socket threads.</summary>
internal sealed class Received<T> : BlockingCollection<T>
{
    public T Next()
    {
        Assert.True(TryTake(out var item, 5000), "the event was not raised");
        return item!;
    }
}
