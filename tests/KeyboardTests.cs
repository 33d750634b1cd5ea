/*
 * Checks keyboard output end to end. A Phone client pairs over loopback and sends scans, and the
 * characters that were sent as input are read back from the typed-keys log as UTF-16 text. Each
 * test starts from an empty log and disposes the server afterwards, so the port is free for the
 * next test.
 */
using System.Text;
using WifiScannerReceiver.Models;
using Xunit;

namespace WifiScannerReceiver.Tests;

public class KeyboardTests : IDisposable
{
    private readonly AppServices _services = new();

    /// <summary>
    /// Deleting first keeps one test's keystrokes out of the next; File.Delete does nothing when
    /// the file is absent.
    /// </summary>
    public KeyboardTests() => File.Delete(TestFolder.TypedKeysFile);

    public void Dispose() => _services.Server.Dispose();

    /// <summary>What the focused app received, as recorded by the stand-in for user32.</summary>
    private static string Typed() =>
        File.Exists(TestFolder.TypedKeysFile) ? File.ReadAllText(TestFolder.TypedKeysFile, Encoding.Unicode) : "";

    private Received<ScanLogEntry> PairAndScan(params string[] data)
    {
        var scans = new Received<ScanLogEntry>();
        _services.Server.ScanReceived += scans.Add;
        var phone = new Phone();
        phone.Hello(_services.Server.GetPairingInfo().Token);
        foreach (var item in data)
            phone.Send(new { type = "scan", data = item, symbology = "CODE_128" });
        return scans;
    }

    [Fact]
    public void ScansAreTypedEachFollowedByEnter()
    {
        var status = new Received<string>();
        _services.Server.KeyboardStatusChanged += status.Add;
        _services.Settings.KeyboardOutputEnabled = true;
        _services.Settings.SuffixEnter = true;
        _services.StartServer();

        var scans = PairAndScan("ABC-1", "Zoë 42");
        // Waiting for both scan events means both lines were typed, because OnScan types before it
        // raises ScanReceived.
        scans.Next();
        scans.Next();

        Assert.Equal("ABC-1\rZoë 42\r", Typed());
        Assert.Equal("Typed: ABC-1", status.Next());
    }

    [Fact]
    public void NothingIsTypedWithKeyboardOutputOff()
    {
        _services.Settings.KeyboardOutputEnabled = true;
        _services.StartServer();
        // Turned off only after the start, so the test covers a change made while the server is
        // running.
        _services.Settings.KeyboardOutputEnabled = false;
        _services.SaveSettings();

        Assert.Equal("ABC-1", PairAndScan("ABC-1").Next().Data);
        Assert.Equal("", Typed());
    }

    [Fact]
    public void TestKeyboardTypes12345AndTab()
    {
        var settings = new AppSettings { SuffixEnter = false, SuffixTab = true };

        var result = _services.Keyboard.RunTest(settings);

        Assert.True(result.Success, result.Message);
        Assert.Equal("12345\t", Typed());
    }
}
