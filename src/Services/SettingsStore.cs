/*
 * Loads and saves the options as indented JSON in the per-user application-data folder; Load falls
 * back to defaults on any failure, while Save lets errors propagate.
 */
using System.IO;
using System.Text.Json;
using WifiScannerReceiver.Models;

namespace WifiScannerReceiver.Services;

public static class SettingsStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "WifiScannerReceiver", "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A file holding just "null" deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        // Creates the folder on the first save, because WriteAllText fails when it is missing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
