namespace Microsoft.FlightSimulator.SimConnect;
public enum SIMCONNECT_DATATYPE { INT32, FLOAT64, STRING256 }
public enum SIMCONNECT_PERIOD { ONCE }
public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }
public class SIMCONNECT_RECV {}
public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { public string szApplicationName=""; public uint dwApplicationVersionMajor, dwApplicationVersionMinor, dwApplicationBuildMajor, dwApplicationBuildMinor, dwSimConnectVersionMajor, dwSimConnectVersionMinor, dwSimConnectBuildMajor, dwSimConnectBuildMinor; }
public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException; }
public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID, dwDefineID, dwFlags; public object[] dwData = []; }
public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV { public uint uEventID, dwData; }
public class SIMCONNECT_RECV_EVENT_FILENAME : SIMCONNECT_RECV_EVENT { public string szFileName=""; }
public class SIMCONNECT_RECV_EVENT_FRAME : SIMCONNECT_RECV_EVENT { public float fFrameRate, fSimSpeed; }
public delegate void RecvHandler<T>(SimConnect sender, T data);
public class SimConnect : IDisposable {
 public const uint SIMCONNECT_UNUSED = uint.MaxValue; public const uint SIMCONNECT_OBJECT_ID_USER = 0;
 public SimConnect(string n, IntPtr h, uint u, EventWaitHandle? e, uint c){}
 public event RecvHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
 public event RecvHandler<SIMCONNECT_RECV>? OnRecvQuit;
 public event RecvHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
 public event RecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
 public event RecvHandler<SIMCONNECT_RECV_EVENT_FILENAME>? OnRecvEventFilename;
 public event RecvHandler<SIMCONNECT_RECV_EVENT>? OnRecvEvent;
 public event RecvHandler<SIMCONNECT_RECV_EVENT_FRAME>? OnRecvEventFrame;
 public void AddToDataDefinition(Enum d, string name, string? units, SIMCONNECT_DATATYPE t, float eps, uint id){}
 public void RegisterDataDefineStruct<T>(Enum d){}
 public void RequestDataOnSimObject(Enum r, Enum d, uint o, SIMCONNECT_PERIOD p, SIMCONNECT_DATA_REQUEST_FLAG f, uint a, uint b, uint c){}
 public void SubscribeToSystemEvent(Enum e, string n){}
 public void UnsubscribeFromSystemEvent(Enum e){}
 public void ReceiveMessage(){}
 public void Dispose(){}
}
