/*
 * User options plus today's scan count, saved as JSON by the settings store; the defaults here are
 * what a missing or unreadable file yields.
 */
namespace WifiScannerReceiver.Models;

public sealed class AppSettings
{
    public bool KeyboardOutputEnabled { get; set; } = true;
    public bool SuffixEnter { get; set; } = true;
    public bool SuffixTab { get; set; }
    public bool BeepOnScan { get; set; } = true;
    public bool StartMinimized { get; set; }

    /// <summary>Local date of TodayScanCount, as "yyyy-MM-dd".</summary>
    public string ScanCountDate { get; set; } = "";
    public int TodayScanCount { get; set; }
}
