// Stand-in for the flight simulator's SimConnect API, which these machines lack. It is not the
// simulator's library: it has only the members that src/SimConnectService.cs calls, and its
// simulator is a text file named by SIMCONNECT_STANDIN_FILE holding the user's aircraft, one
// simulation variable a line as NAME=value (numbers in invariant culture).
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { STRING256, FLOAT64 }

public enum SIMCONNECT_SIMOBJECT_TYPE { USER }

public class SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV
{
    public object[] dwData = [];
}

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    private readonly string _file;
    private readonly IntPtr _windowHandle;
    private readonly uint _userMessage;
    private readonly Dictionary<Enum, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = [];
    private readonly Dictionary<Enum, Type> _structs = [];
    private readonly Queue<Action> _replies = new();

    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>? OnRecvSimobjectDataBytype;
    public event Action<SimConnect, SIMCONNECT_RECV>? OnRecvQuit;
    public event Action<SimConnect, SIMCONNECT_RECV>? OnRecvException;

    /// <summary>Throws when the simulator is not running: the file is unnamed or missing.</summary>
    public SimConnect(string name, IntPtr hWnd, uint userMessage, WaitHandle? eventHandle, uint configIndex)
    {
        _file = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN_FILE") ?? "";
        // A missing simulator gives IOException in this stub, whereas SimConnect itself reports a
        // failed connection with a COMException.
        if (!File.Exists(_file)) throw new IOException("The simulator is not running.");
        _windowHandle = hWnd;
        _userMessage = userMessage;
    }

    /// <summary>
    /// The units, epsilon and datum id are ignored here, so each value arrives exactly as written
    /// in the file, unlike SimConnect, which converts every datum to the named units.
    /// </summary>
    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
    {
        if (!_definitions.TryGetValue(defineId, out var data)) _definitions[defineId] = data = [];
        data.Add((datumName, datumType));
    }

    public void RegisterDataDefineStruct<T>(Enum defineId) => _structs[defineId] = typeof(T);

    public void RequestDataOnSimObjectType(Enum requestId, Enum defineId, uint radiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
    {
        if (!File.Exists(_file))
        {
            _replies.Enqueue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
        }
        else
        {
            var values = File.ReadAllLines(_file)
                .Select(line => line.Split('=', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim());
            var reply = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwData = [Marshalled(_structs[defineId], _definitions[defineId], values)] };
            _replies.Enqueue(() => OnRecvSimobjectDataBytype?.Invoke(this, reply));
        }
        if (_windowHandle != IntPtr.Zero && OperatingSystem.IsWindows())
            PostMessage(_windowHandle, _userMessage, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>Lays the values out in the definition's order and marshals that block into the struct.</summary>
    private static object Marshalled(Type type, List<(string Name, SIMCONNECT_DATATYPE Type)> definition, Dictionary<string, string> values)
    {
        using var block = new MemoryStream();
        foreach (var (name, datumType) in definition)
        {
            var value = values.GetValueOrDefault(name, "");
            if (datumType == SIMCONNECT_DATATYPE.STRING256)
            {
                var text = new byte[256];
                Encoding.UTF8.GetBytes(value).Take(255).ToArray().CopyTo(text, 0);
                block.Write(text);
            }
            else
            {
                block.Write(BitConverter.GetBytes(value == "" ? 0 : double.Parse(value, CultureInfo.InvariantCulture)));
            }
        }
        var memory = Marshal.AllocHGlobal((int)block.Length);
        try
        {
            Marshal.Copy(block.ToArray(), 0, memory, (int)block.Length);
            return Marshal.PtrToStructure(memory, type)!;
        }
        finally
        {
            Marshal.FreeHGlobal(memory);
        }
    }

    /// <summary>Raises the queued replies in order.</summary>
    public void ReceiveMessage()
    {
        while (_replies.TryDequeue(out var reply)) reply();
    }

    /// <summary>
    /// This stub only drops the queued replies, while SimConnect's Dispose also closes the
    /// connection to the simulator.
    /// </summary>
    public void Dispose() => _replies.Clear();

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
