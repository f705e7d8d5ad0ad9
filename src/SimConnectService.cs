/*
 * Wraps one SimConnect session for the user's aircraft. TryConnect opens the session on the given
 * window handle, registers eight variables and subscribes to data and quit events. RequestUpdate
 * asks for one snapshot, but the reply is only handled when the window forwards WM_USER_SIMCONNECT
 * to HandleWindowMessage. ReceiveMessage then runs OnRecvSimobjectDataBytype, which replaces
 * LatestSample. A quit or a failed call goes through HandleDisconnect, which clears the session so
 * the next TryConnect builds a new one.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace FlightSim.Telemetry.Client;

/// <summary>
/// Reads telemetry from MSFS through SimConnect.
/// </summary>
public sealed class SimConnectService : IDisposable
{
    public const int WM_USER_SIMCONNECT = 0x0402;

    private SimConnect? _simConnect;

    public bool IsConnected { get; private set; }
    public TelemetrySample? LatestSample { get; private set; }

    public event Action? Disconnected;

    public bool TryConnect(IntPtr windowHandle)
    {
        // An existing session is reused as it is, without registering the definition again.
        if (_simConnect is not null) return true;
        try
        {
            _simConnect = new SimConnect("FlightSim Telemetry Client", windowHandle, WM_USER_SIMCONNECT, null, 0);

            // The order of these calls must match the field order of TelemetryStruct, and the
            // units chosen here decide what the doubles hold: degrees, feet, knots and feet per
            // minute.
            _simConnect.AddToDataDefinition(Definition.Telemetry, "TITLE",                      null, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "ATC ID",                     null, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE LATITUDE",             "degrees",           SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE LONGITUDE",            "degrees",           SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE ALTITUDE",             "feet",              SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "PLANE HEADING DEGREES TRUE", "degrees",           SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "GROUND VELOCITY",            "knots",             SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            _simConnect.AddToDataDefinition(Definition.Telemetry, "VERTICAL SPEED",             "feet per minute",   SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
            // Registering the struct is what lets OnRecvSimobjectDataBytype cast dwData[0] to
            // TelemetryStruct.
            _simConnect.RegisterDataDefineStruct<TelemetryStruct>(Definition.Telemetry);

            _simConnect.OnRecvSimobjectDataBytype += OnRecvSimobjectDataBytype;
            _simConnect.OnRecvQuit += (_, _) => HandleDisconnect();
            _simConnect.OnRecvException += (_, _) => { };

            IsConnected = true;
            return true;
        }
        catch
        {
            // The constructor throws when no simulator is reachable; resetting the state lets the
            // caller retry later.
            _simConnect = null;
            IsConnected = false;
            return false;
        }
    }

    public void RequestUpdate()
    {
        if (_simConnect is null) return;
        try
        {
            // Radius 0 with the USER object type asks for the user's own aircraft only, as a
            // single reply rather than a subscription.
            _simConnect.RequestDataOnSimObjectType(Request.Telemetry, Definition.Telemetry, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
        }
        catch
        {
            HandleDisconnect();
        }
    }

    public void HandleWindowMessage(int message)
    {
        if (message != WM_USER_SIMCONNECT) return;
        // ReceiveMessage runs the event handlers on the calling thread, here the UI thread, so
        // LatestSample is written there.
        try { _simConnect?.ReceiveMessage(); }
        catch { HandleDisconnect(); }
    }

    private void OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
    {
        var s = (TelemetryStruct)data.dwData[0];
        LatestSample = new TelemetrySample(s.Title, s.Registration, s.Latitude, s.Longitude,
                                           s.Altitude,
                                           s.HeadingTrue, s.GroundSpeed, s.VerticalSpeed);
    }

    /// <summary>
    /// State is cleared before Disconnected fires, so handlers already see IsConnected false and no
    /// sample.
    /// </summary>
    private void HandleDisconnect()
    {
        IsConnected = false;
        LatestSample = null;
        _simConnect?.Dispose();
        _simConnect = null;
        Disconnected?.Invoke();
    }

    /// <summary>
    /// Unlike HandleDisconnect, this does not raise Disconnected or clear IsConnected.
    /// </summary>
    public void Dispose()
    {
        _simConnect?.Dispose();
        _simConnect = null;
    }

    private enum Definition { Telemetry }
    private enum Request { Telemetry }

    /// <summary>
    /// Pack = 1 and the 256-character strings match the STRING256 and FLOAT64 layout that
    /// SimConnect sends, with no padding between fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TelemetryStruct
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Registration;
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double HeadingTrue;
        public double GroundSpeed;
        public double VerticalSpeed;
    }
}

public record TelemetrySample(
    string AircraftTitle,
    string Registration,
    double Latitude,
    double Longitude,
    double Altitude,
    double HeadingTrue,
    double GroundSpeed,
    double VerticalSpeed);
