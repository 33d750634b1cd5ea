/*
 * Points the application-data folder and the key log at one temporary folder before any test runs.
 * The tests then check that settings survive a save and a reload, and that a missing or broken
 * file gives the defaults. Parallel runs are off for the whole assembly because all tests share
 * that folder, the fixed port and the log file.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WifiScannerReceiver.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WifiScannerReceiver.Tests;

public static class TestFolder
{
    /// <summary>
    /// One temporary folder per test run, created the first time the class is touched.
    /// </summary>
    public static readonly string Path = Directory.CreateTempSubdirectory("wifiscanner-tests").FullName;
    public static string SettingsFile => System.IO.Path.Combine(Path, "WifiScannerReceiver", "settings.json");
    public static string TypedKeysFile => System.IO.Path.Combine(Path, "typed-keys");

    // The settings store writes to the application-data folder, which is XDG_CONFIG_HOME on Linux:
    // pointed at a temporary folder, the tests never touch the real user's settings. The stand-in
    // for user32 reads its log's name from the native environment, hence setenv.
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);
        // The last argument, 1, overwrites any value inherited from the shell.
        setenv("USER32_STUB_LOG", TypedKeysFile, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

public class SettingsTests
{
    [Fact]
    public void SavedSettingsComeBackAtTheNextStart()
    {
        var services = new AppServices();
        services.Settings.KeyboardOutputEnabled = false;
        services.Settings.SuffixEnter = false;
        services.Settings.SuffixTab = true;
        services.Settings.BeepOnScan = false;
        services.Settings.StartMinimized = true;
        services.Settings.ScanCountDate = "2026-12-13";
        services.Settings.TodayScanCount = 7;
        services.SaveSettings();

        // Read through a new instance rather than the one that saved.
        var loaded = new AppServices().Settings;

        Assert.False(loaded.KeyboardOutputEnabled);
        Assert.False(loaded.SuffixEnter);
        Assert.True(loaded.SuffixTab);
        Assert.False(loaded.BeepOnScan);
        Assert.True(loaded.StartMinimized);
        Assert.Equal("2026-12-13", loaded.ScanCountDate);
        Assert.Equal(7, loaded.TodayScanCount);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void MissingOrBrokenFileGivesTheDefaults(string? content)
    {
        // The folder must exist so the broken-file case can write into it; deleting first makes
        // the null case a truly missing file.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TestFolder.SettingsFile)!);
        File.Delete(TestFolder.SettingsFile);
        if (content != null)
            File.WriteAllText(TestFolder.SettingsFile, content);

        var settings = SettingsStore.Load();

        Assert.True(settings.KeyboardOutputEnabled);
        Assert.True(settings.SuffixEnter);
        Assert.True(settings.BeepOnScan);
        Assert.False(settings.StartMinimized);
    }
}
