using System.IO;
using System.Text.Json;

namespace FlightSim.Telemetry.Client;

/// <summary>
/// The key pilots paste in. Saved in the user's application data folder so you don't re-paste it each launch.
/// </summary>
public class AppConfig
{
    public string? TelemetryKey { get; set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "FlightSimTelemetryClient",
        "config.json");

    /// <summary>
    /// Returns a new empty config when the file is missing, unreadable or deserialises to null, so
    /// callers never get null.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig();
        }
        catch
        {
            // A corrupt config just means the pilot pastes their key again.
        }
        return new AppConfig();
    }

    public void Save()
    {
        // The folder may not exist yet on first save; CreateDirectory does nothing when it already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
