// Stand-in for the simulator: the managed SimConnect SDK assembly is part of the simulator's SDK
// and is on no registry. It plays the simulator's side of one connection from the files in the
// folder that SIMCONNECT_STANDIN_DIR names (state.json, see README.md), with only the members the
// connector calls. It is no simulator: values are whatever the state file says.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Microsoft.FlightSimulator.SimConnect;

public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING256 }

public enum SIMCONNECT_PERIOD { ONCE }

public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }

public class SIMCONNECT_RECV { }

public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
{
    public string szApplicationName = string.Empty;
    public uint dwApplicationVersionMajor, dwApplicationVersionMinor, dwApplicationBuildMajor, dwApplicationBuildMinor;
    public uint dwSimConnectVersionMajor, dwSimConnectVersionMinor, dwSimConnectBuildMajor, dwSimConnectBuildMinor;
}

public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
{
    public uint dwException;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
{
    public uint dwRequestID, dwDefineID, dwFlags;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
{
    public uint uEventID, dwData;
}

public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT
{
    public string szFileName = string.Empty;
}

public class SIMCONNECT_RECV_EVENT_FRAME : SIMCONNECT_RECV_EVENT
{
    public float fFrameRate, fSimSpeed;
}

public delegate void SimConnectRecvHandler<T>(SimConnect sender, T data);

/// <summary>
/// Messages are queued by the calls below and raised on the caller's thread by ReceiveMessage,
/// the open message first. The state file is read again on every ReceiveMessage: a new aircraft
/// path, pause or approach-pause value raises its event, and a removed file raises a quit.
/// </summary>
public sealed class SimConnect : IDisposable
{
    public const uint SIMCONNECT_UNUSED = uint.MaxValue;
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    /// <summary>
    /// dwException of a data request whose definition or struct does not fit.
    /// </summary>
    private const uint ExceptionDataDefinition = 1;

    readonly string _statePath;
    readonly EventWaitHandle? _signal;
    readonly Queue<Action> _queue = new();
    readonly Dictionary<uint, List<(string Name, SIMCONNECT_DATATYPE Type)>> _definitions = new();
    readonly Dictionary<uint, Type> _structs = new();
    readonly Dictionary<uint, string> _events = new();
    JsonElement _state;
    bool _quit, _disposed;

    public event SimConnectRecvHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
    public event SimConnectRecvHandler<SIMCONNECT_RECV>? OnRecvQuit;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EVENT_FILENAME>? OnRecvEventFilename;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event SimConnectRecvHandler<SIMCONNECT_RECV_EVENT_FRAME>? OnRecvEventFrame;

    /// <summary>
    /// Throws when there is no state file, as when the simulator is not running.
    /// </summary>
    public SimConnect(string name, IntPtr window, uint userEventWin32, EventWaitHandle? eventHandle, uint configIndex)
    {
        _statePath = Path.Combine(Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN_DIR") ?? ".", "state.json");
        if (!File.Exists(_statePath) || !TryReadState(out _state))
            throw new COMException("Simulator not running: no readable " + _statePath, unchecked((int)0x80004005));
        // window and userEventWin32 are ignored, so only the event handle is signalled when
        // messages are queued, unlike the simulator, which also posts that user message to the
        // given window.
        _signal = eventHandle;
        uint[] app = Versions("application_version"), sdk = Versions("simconnect_version");
        Queue(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN
        {
            szApplicationName = Text("application_name"),
            dwApplicationVersionMajor = app[0], dwApplicationVersionMinor = app[1],
            dwApplicationBuildMajor = app[2], dwApplicationBuildMinor = app[3],
            dwSimConnectVersionMajor = sdk[0], dwSimConnectVersionMinor = sdk[1],
            dwSimConnectBuildMajor = sdk[2], dwSimConnectBuildMinor = sdk[3],
        }));
    }

    /// <summary>
    /// Only the name and type are kept, while unitsName, epsilon and datumId are ignored, so values
    /// arrive exactly as the state file holds them, unlike the simulator, which converts each value
    /// to the requested units.
    /// </summary>
    public void AddToDataDefinition(Enum defineId, string datumName, string? unitsName,
        SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
    {
        uint define = Id(defineId);
        if (!_definitions.TryGetValue(define, out var fields)) _definitions[define] = fields = new();
        fields.Add((datumName, datumType));
    }

    public void RegisterDataDefineStruct<T>(Enum defineId) => _structs[Id(defineId)] = typeof(T);

    /// <summary>
    /// Replies with the definition's fields in order (FLOAT64 8 bytes, INT32 4, STRING256 256),
    /// marshalled into the registered struct. A name the state lacks reads 0 or empty.
    /// </summary>
    public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period,
        SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
    {
        // objectId, origin, interval and limit are ignored. The reply always reads the state
        // file's one simvars object, whereas the simulator reads the variables of the object asked
        // for.
        uint request = Id(requestId), define = Id(defineId);
        if (!_definitions.TryGetValue(define, out var fields) || !_structs.TryGetValue(define, out var type))
        {
            QueueException(ExceptionDataDefinition);
            return;
        }
        using var block = new MemoryStream();
        var simvars = _state.TryGetProperty("simvars", out var found) ? found : default;
        foreach (var (name, datumType) in fields)
        {
            JsonElement value = simvars.ValueKind == JsonValueKind.Object && simvars.TryGetProperty(name, out var v) ? v : default;
            if (datumType == SIMCONNECT_DATATYPE.FLOAT64) block.Write(BitConverter.GetBytes(Number(value)));
            else if (datumType == SIMCONNECT_DATATYPE.INT32) block.Write(BitConverter.GetBytes((int)Number(value)));
            else
            {
                var text = new byte[256];
                var bytes = Encoding.UTF8.GetBytes(value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty);
                Array.Copy(bytes, text, Math.Min(255, bytes.Length));
                block.Write(text);
            }
        }
        if (Marshal.SizeOf(type) != block.Length)
        {
            QueueException(ExceptionDataDefinition);
            return;
        }
        var handle = GCHandle.Alloc(block.ToArray(), GCHandleType.Pinned);
        object data;
        try { data = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type)!; }
        finally { handle.Free(); }
        Queue(() => OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
        {
            dwRequestID = request, dwDefineID = define, dwFlags = (uint)flags, dwData = [data],
        }));
    }

    /// <summary>
    /// AircraftLoaded, Pause and Pause_EX1 report their current value at once and again on each
    /// change; Frame gives one frame event per ReceiveMessage until unsubscribed.
    /// </summary>
    public void SubscribeToSystemEvent(Enum eventId, string systemEventName)
    {
        uint id = Id(eventId);
        _events[id] = systemEventName;
        QueueStateEvent(id, systemEventName);
    }

    public void UnsubscribeFromSystemEvent(Enum eventId) => _events.Remove(Id(eventId));

    public void ReceiveMessage()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!File.Exists(_statePath))
        {
            if (!_quit) Queue(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV()));
            _quit = true;
        }
        else if (!_quit && TryReadState(out var state))
        {
            var previous = _state;
            _state = state;
            foreach (var (id, name) in _events.ToArray())
                if (StateKey(name) is { } key && Raw(previous, key) != Raw(state, key))
                    QueueStateEvent(id, name);
        }
        if (!_quit)
            foreach (var (id, name) in _events.ToArray())
                if (name == "Frame")
                    Queue(() => OnRecvEventFrame?.Invoke(this, new SIMCONNECT_RECV_EVENT_FRAME
                    {
                        uEventID = id, fFrameRate = (float)Number(Property("frame_rate")), fSimSpeed = (float)Number(Property("sim_speed")),
                    }));
        while (!_disposed && _queue.TryDequeue(out var message)) message();
    }

    public void Dispose()
    {
        _disposed = true;
        _queue.Clear();
    }

    static uint Id(Enum id) => Convert.ToUInt32(id, CultureInfo.InvariantCulture);

    static string? StateKey(string systemEventName) => systemEventName switch
    {
        "AircraftLoaded" => "aircraft_path", "Pause" => "paused", "Pause_EX1" => "approach_pause_flags", _ => null,
    };

    void QueueStateEvent(uint id, string name)
    {
        if (name == "AircraftLoaded")
            Queue(() => OnRecvEventFilename?.Invoke(this, new SIMCONNECT_RECV_EVENT_FILENAME { uEventID = id, szFileName = Text("aircraft_path") }));
        else if (StateKey(name) is { } key)
            Queue(() => OnRecvEvent?.Invoke(this, new SIMCONNECT_RECV_EVENT { uEventID = id, dwData = (uint)Number(Property(key)) }));
    }

    void QueueException(uint exception) =>
        Queue(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = exception }));

    void Queue(Action message)
    {
        _queue.Enqueue(message);
        _signal?.Set();
    }

    /// <summary>
    /// A file caught half-written keeps the previous state.
    /// </summary>
    bool TryReadState(out JsonElement state)
    {
        state = default;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_statePath));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            state = document.RootElement.Clone();
            return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    static string Raw(JsonElement state, string key) => state.TryGetProperty(key, out var value) ? value.GetRawText() : string.Empty;

    JsonElement Property(string name) => _state.TryGetProperty(name, out var value) ? value : default;

    string Text(string name) => Property(name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : string.Empty;

    uint[] Versions(string name)
    {
        var versions = new uint[4];
        if (Property(name) is { ValueKind: JsonValueKind.Array } array)
            for (int i = 0; i < Math.Min(4, array.GetArrayLength()); i++) versions[i] = (uint)Number(array[i]);
        return versions;
    }

    static double Number(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.GetDouble(),
        JsonValueKind.True => 1,
        _ => 0,
    };
}
