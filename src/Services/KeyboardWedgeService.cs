using WifiScannerReceiver.Models;

namespace WifiScannerReceiver.Services;

public sealed class KeyboardWedgeService
{
    public (bool Success, string Message) RunTest(AppSettings settings) =>
        (false, "Keyboard output is not available yet.");
}
