// Stand-in for Microsoft Flight Simulator and its SimConnect library (Microsoft.FlightSimulator.SimConnect),
// which can't be had on this machine. Its simulator is the text file that SIMCONNECT_SIMVARS names, one
// NAME=value line a variable; the file is read afresh at each request, and a missing file is a simulator
// that isn't running or has quit. Only the members that TeltaZa.SimConnectBridge calls are here.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING32, STRING256 }

public enum SIMCONNECT_SIMOBJECT_TYPE { USER }

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
{
    public uint dwRequestID;
    public object[] dwData = [];
}

public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;

    // Mono's internal XplatUI.PostMessage puts a real message into the window's queue.
    private static readonly MethodInfo PostMessage = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")!
        .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
        .First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);

    private readonly string _path = Environment.GetEnvironmentVariable("SIMCONNECT_SIMVARS") ?? "";
    private readonly IntPtr _window;
    private readonly Dictionary<string, string> _variablesAtConnect;
    private readonly object _userMessage;
    private readonly Dictionary<Enum, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = [];
    private readonly Dictionary<Enum, Type> _structs = [];
    private readonly Queue<Action> _queue = new();

    public event Action<SimConnect, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>? OnRecvSimobjectDataBytype;

    public event Action<SimConnect, object?>? OnRecvQuit;

    public event Action<SimConnect, Exception>? OnRecvException;

    public SimConnect(string name, IntPtr window, uint userMessage, WaitHandle eventHandle, uint configIndex)
    {
        if (!File.Exists(_path))
            throw new COMException("No simulator is running.");

        _variablesAtConnect = ReadVariables();
        _window = window;
        _userMessage = Enum.ToObject(PostMessage.GetParameters()[1].ParameterType, userMessage);
    }

    /// <summary>
    /// The unit, epsilon and datum ID are ignored in this stub, so values arrive as written in the
    /// file, where SimConnect converts them to the unit asked for; an unknown name also throws here
    /// at once, where SimConnect reports it later through OnRecvException.
    /// </summary>
    public void AddToDataDefinition(Enum definition, string name, string? unit, SIMCONNECT_DATATYPE type, float epsilon, uint datumId)
    {
        if (!_variablesAtConnect.ContainsKey(name))
            throw new COMException($"The simulator has no variable {name}.");

        if (!_definitions.TryGetValue(definition, out var data))
            _definitions[definition] = data = [];
        data.Add((name, type));
    }

    public void RegisterDataDefineStruct<T>(Enum definition) => _structs[definition] = typeof(T);

    public void RequestDataOnSimObjectType(Enum request, Enum definition, uint radius, SIMCONNECT_SIMOBJECT_TYPE type)
    {
        if (!File.Exists(_path))
        {
            Post(() => OnRecvQuit?.Invoke(this, null));
            return;
        }

        object value;
        try
        {
            value = ReadStruct(definition);
        }
        catch (Exception e) when (e is FormatException or KeyNotFoundException)
        {
            Post(() => OnRecvException?.Invoke(this, e));
            return;
        }

        var data = new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = Convert.ToUInt32(request), dwData = [value] };
        Post(() => OnRecvSimobjectDataBytype?.Invoke(this, data));
    }

    public void ReceiveMessage()
    {
        while (_queue.Count > 0)
            _queue.Dequeue()();
    }

    /// <summary>
    /// This stub's Dispose only drops undelivered messages, while SimConnect's Dispose closes the
    /// connection to the simulator.
    /// </summary>
    public void Dispose() => _queue.Clear();

    private void Post(Action message)
    {
        _queue.Enqueue(message);
        PostMessage.Invoke(null, [_window, _userMessage, IntPtr.Zero, IntPtr.Zero]);
    }

    private Dictionary<string, string> ReadVariables()
    {
        var variables = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(_path))
        {
            var split = line.IndexOf('=');
            if (split > 0)
                variables[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
        }

        return variables;
    }

    // Lays the values out as the simulator sends them and marshals them into the registered struct.
    private object ReadStruct(Enum definition)
    {
        var variables = ReadVariables();
        using var bytes = new MemoryStream();
        using var writer = new BinaryWriter(bytes);
        foreach (var (name, type) in _definitions[definition])
        {
            var text = variables[name];
            switch (type)
            {
                case SIMCONNECT_DATATYPE.FLOAT64:
                    writer.Write(Number(text));
                    break;
                case SIMCONNECT_DATATYPE.INT32:
                    writer.Write((int)Number(text));
                    break;
                default:
                    var ansi = new byte[type == SIMCONNECT_DATATYPE.STRING32 ? 32 : 256];
                    var raw = Encoding.Default.GetBytes(text);
                    Array.Copy(raw, ansi, Math.Min(raw.Length, ansi.Length - 1));
                    writer.Write(ansi);
                    break;
            }
        }

        var handle = GCHandle.Alloc(bytes.ToArray(), GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), _structs[definition])!;
        }
        finally
        {
            handle.Free();
        }
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
}
