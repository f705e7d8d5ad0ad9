using FlightSim.Telemetry.Client;
using Xunit;

namespace FlightSim.Telemetry.Client.Tests;

public class SimConnectServiceTests : IDisposable
{
    /// <summary>
    /// A fresh name per test keeps the tests apart, and the file does not exist until
    /// StartSimulator writes it.
    /// </summary>
    private readonly string _simulator = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sim");
    private readonly SimConnectService _service = new();

    public SimConnectServiceTests() => Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN_FILE", _simulator);

    public void Dispose()
    {
        _service.Dispose();
        File.Delete(_simulator);
    }

    /// <summary>
    /// These values are the ones ReadsTheUsersAircraft expects back in the sample.
    /// </summary>
    private void StartSimulator() => File.WriteAllLines(_simulator,
    [
        "TITLE=Cessna 172", "ATC ID=N172SP", "PLANE LATITUDE=47.4502", "PLANE LONGITUDE=-122.3088",
        "PLANE ALTITUDE=4500.5", "PLANE HEADING DEGREES TRUE=271.25", "GROUND VELOCITY=110.75", "VERTICAL SPEED=-350",
    ]);

    private void Read()
    {
        _service.RequestUpdate();
        _service.HandleWindowMessage(SimConnectService.WM_USER_SIMCONNECT);
    }

    [Fact]
    public void ConnectsOnlyWhileTheSimulatorRuns()
    {
        Assert.False(_service.TryConnect(IntPtr.Zero));
        Assert.False(_service.IsConnected);

        StartSimulator();

        Assert.True(_service.TryConnect(IntPtr.Zero));
        Assert.True(_service.IsConnected);
    }

    [Fact]
    public void ReadsTheUsersAircraft()
    {
        StartSimulator();
        _service.TryConnect(IntPtr.Zero);

        _service.RequestUpdate();
        // A different message id must not deliver the queued reply, so LatestSample is still null
        // until the SimConnect message arrives.
        _service.HandleWindowMessage(SimConnectService.WM_USER_SIMCONNECT + 1);
        Assert.Null(_service.LatestSample);
        _service.HandleWindowMessage(SimConnectService.WM_USER_SIMCONNECT);

        Assert.Equal(new TelemetrySample("Cessna 172", "N172SP", 47.4502, -122.3088, 4500.5, 271.25, 110.75, -350),
                     _service.LatestSample);
    }

    [Fact]
    public void SimulatorClosingDisconnectsUntilItRunsAgain()
    {
        StartSimulator();
        _service.TryConnect(IntPtr.Zero);
        Read();
        Assert.NotNull(_service.LatestSample);
        var disconnected = false;
        _service.Disconnected += () => disconnected = true;

        // With the file gone, the next request queues a quit reply instead of data. Handling it
        // must raise Disconnected, clear the connection and the sample, and still allow a later
        // reconnect.
        File.Delete(_simulator);
        Read();

        Assert.True(disconnected);
        Assert.False(_service.IsConnected);
        Assert.Null(_service.LatestSample);

        StartSimulator();
        Assert.True(_service.TryConnect(IntPtr.Zero));
    }
}
