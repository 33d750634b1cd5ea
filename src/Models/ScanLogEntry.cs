namespace WifiScannerReceiver.Models;

/// <summary>One scan as received from the phone; the strings are never null.</summary>
public sealed record ScanLogEntry(DateTime Time, string Data, string Symbology, string Device);
