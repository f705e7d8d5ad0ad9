using System.Windows;

namespace FlightSim.Telemetry.Client;

public partial class App : Application;
