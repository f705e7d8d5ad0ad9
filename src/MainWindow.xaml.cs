/*
 * Ties the saved telemetry key, the simulator link and the uploads together on the UI thread. Two
 * DispatcherTimers drive everything: the one-second sim timer either retries the connection or
 * asks SimConnect for a fresh snapshot. The reply comes back as a window message that the hook
 * hands to the service, which replaces LatestSample. The 30-second upload timer posts whatever
 * sample is current with the saved key. The hook can only be added once the window has a handle,
 * and Closing stops both timers before disposing the services they use.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace FlightSim.Telemetry.Client;

public partial class MainWindow : Window
{
    private static readonly TimeSpan UploadInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SimPollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ConnectRetryInterval = TimeSpan.FromSeconds(5);

    private const string TelemetryAccountPageUrl = "https://flight-telemetry.example/account/telemetry";

    private readonly AppConfig _config;
    private readonly SimConnectService _simConnect = new();
    private readonly TelemetryUploader _uploader;
    private readonly DispatcherTimer _simTimer;
    private readonly DispatcherTimer _uploadTimer;
    private DateTime _lastConnectAttempt = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();

        _config = AppConfig.Load();
        TelemetryKeyTextBox.Text = _config.TelemetryKey ?? "";

        // The environment variable, when set, replaces the default server base address.
        _uploader = new TelemetryUploader(Environment.GetEnvironmentVariable("TELEMETRY_API_URL") ?? "https://flight-telemetry.example");

        // The handler only updates the status text; reconnecting is left to the sim timer, which
        // sees IsConnected false on its next tick.
        _simConnect.Disconnected += () => Dispatcher.Invoke(() => SimStatusText.Text = "Not connected to simulator");

        _simTimer = new DispatcherTimer { Interval = SimPollInterval };
        _simTimer.Tick += SimTimer_Tick;

        _uploadTimer = new DispatcherTimer { Interval = UploadInterval };
        _uploadTimer.Tick += UploadTimer_Tick;

        Loaded += MainWindow_Loaded;
        Closing += (_, _) =>
        {
            _simTimer.Stop();
            _uploadTimer.Stop();
            _simConnect.Dispose();
            _uploader.Dispose();
        };
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The same handle is given to SimConnect in TryConnect, so its notification messages reach
        // this hook.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(WndProc);
        _simTimer.Start();
        _uploadTimer.Start();
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        _simConnect.HandleWindowMessage(msg);
        // Returning zero without setting handled leaves WPF's normal message processing untouched.
        return IntPtr.Zero;
    }

    private void SimTimer_Tick(object? sender, EventArgs e)
    {
        if (!_simConnect.IsConnected)
        {
            // Don't hammer the sim every second while it's closed.
            if (DateTime.UtcNow - _lastConnectAttempt < ConnectRetryInterval) return;
            // Because the field starts at DateTime.MinValue, the first tick connects at once;
            // after that, a tick three seconds after an attempt returns early, and the tick at
            // five seconds tries again.
            _lastConnectAttempt = DateTime.UtcNow;

            var handle = new WindowInteropHelper(this).Handle;
            if (_simConnect.TryConnect(handle))
                SimStatusText.Text = "Connected to simulator";
            return;
        }

        _simConnect.RequestUpdate();
    }

    private async void UploadTimer_Tick(object? sender, EventArgs e)
    {
        // Only the saved key in _config is used, so text typed but not saved has no effect.
        // LatestSample is cleared on disconnect, which stops uploads until new data arrives.
        var key = _config.TelemetryKey;
        var sample = _simConnect.LatestSample;
        if (string.IsNullOrWhiteSpace(key) || sample is null) return;

        var ok = await _uploader.SendAsync(sample, key);
        UploadStatusText.Text = ok
            ? $"Connected - last sent {DateTime.Now:HH:mm:ss}"
            : $"Could not reach the server - last attempt {DateTime.Now:HH:mm:ss}";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _config.TelemetryKey = TelemetryKeyTextBox.Text.Trim();
        _config.Save();
        UploadStatusText.Text = "Code saved.";
    }

    private void TelemetryPageLink_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(TelemetryAccountPageUrl) { UseShellExecute = true });
    }
}
