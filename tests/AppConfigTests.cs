/*
 * Checks that AppConfig saves its telemetry key and loads it back, and that a malformed file loads
 * as an empty config; each test gets its own temporary config folder, which is deleted afterwards.
 */
using FlightSim.Telemetry.Client;
using Xunit;

namespace FlightSim.Telemetry.Client.Tests;

public class AppConfigTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    // The application data folder is $XDG_CONFIG_HOME on Linux.
    public AppConfigTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void SavedKeyLoadsBack()
    {
        new AppConfig { TelemetryKey = "key-123" }.Save();

        Assert.Equal("key-123", AppConfig.Load().TelemetryKey);
    }

    [Fact]
    public void CorruptConfigLoadsEmpty()
    {
        var file = Path.Combine(_folder, "FlightSimTelemetryClient", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The test expects Load to read this file, so the null key shows that unparseable JSON
        // gives an empty config instead of an exception.
        File.WriteAllText(file, "{ not json");

        Assert.Null(AppConfig.Load().TelemetryKey);
    }
}
