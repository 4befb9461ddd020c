/*
 * Sends JSON strings as UDP datagrams to a resolved endpoint, checks that the managed and native
 * SimConnect libraries can be loaded, registers a loader hook for the managed wrapper, prints
 * help, records synthetic reconnect events for a probe, and builds connector options from
 * environment variables and command-line arguments. SendUdp depends on the shared static fields
 * _udpClient, _udpEndpoint and _lastSentUtc of the partial class, and does nothing until both
 * client and endpoint are set. ConnectorOptions.Parse reads environment defaults first, lets
 * arguments override them, then derives and validates the control port. The load probe returns 0
 * on success and 2 on any exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;

internal static partial class Program
{
    private static void SendUdp(string json)
    {
        // Without a client or an endpoint the payload is dropped with no error or log, so calls
        // made before setup are silent no-ops.
        if (_udpClient is null || _udpEndpoint is null)
        {
            return;
        }

        // Send errors are written to the console and swallowed, so a failed datagram does not stop
        // the caller, and _lastSentUtc keeps its earlier value.
        try
        {
            // The whole JSON string is UTF-8 encoded and sent as a single datagram.
            var data = System.Text.Encoding.UTF8.GetBytes(json);
            _udpClient.Send(data, data.Length, _udpEndpoint);
            _lastSentUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"UDP send failed: {ex.Message}");
        }
    }

    private static System.Net.IPEndPoint ResolveEndpoint(string host, int port)
    {
        if (System.Net.IPAddress.TryParse(host, out var ip))
        {
            return new System.Net.IPEndPoint(ip, port);
        }

        // There is no catch here, so lookup exceptions reach the caller.
        var addresses = System.Net.Dns.GetHostAddresses(host);
        var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        if (ipv4 is not null)
        {
            return new System.Net.IPEndPoint(ipv4, port);
        }

        // An empty address list is turned into an InvalidOperationException naming the host.
        var fallback = addresses.FirstOrDefault();
        if (fallback is null)
        {
            throw new InvalidOperationException($"Could not resolve host: {host}");
        }

        return new System.Net.IPEndPoint(fallback, port);
    }

    /// <summary>
    /// The checks run in this order: the managed DLL file exists in the base directory, the
    /// assembly loads by name, the native SimConnect.dll exists and loads, and the public static
    /// SIMCONNECT_OBJECT_ID_USER field reads back as an unsigned integer. The first failure jumps
    /// to the catch, which writes the full exception to stderr and returns 2.
    /// </summary>
    private static int RunSimConnectLoadProbe()
    {
        Console.WriteLine("SimConnect runtime probe starting.");
        Console.WriteLine($"Base directory: {AppContext.BaseDirectory}");
        Console.WriteLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}");

        try
        {
            const string managedAssemblyName = "Microsoft.FlightSimulator.SimConnect";
            var managedPath = Path.Combine(AppContext.BaseDirectory, managedAssemblyName + ".dll");
            // Checking the file first gives a FileNotFoundException that carries the expected
            // path.
            if (!File.Exists(managedPath))
            {
                throw new FileNotFoundException("Managed SimConnect wrapper DLL was not found next to msfs_connector.", managedPath);
            }

            // Loading by name goes through normal probing; if that fails, a Resolving handler
            // registered by ConfigureSimConnectAssemblyResolution can supply the file.
            var managedAssembly = System.Reflection.Assembly.Load(managedAssemblyName);
            var managedName = managedAssembly.GetName();
            Console.WriteLine($"Managed wrapper loaded: {managedName.FullName}");
            // Location is empty for assemblies not loaded from a file, so the path line is printed
            // only when it has a value.
            if (!string.IsNullOrWhiteSpace(managedAssembly.Location))
            {
                Console.WriteLine($"Managed wrapper path: {managedAssembly.Location}");
            }

            var nativePath = Path.Combine(AppContext.BaseDirectory, "SimConnect.dll");
            if (!File.Exists(nativePath))
            {
                throw new FileNotFoundException("Native SimConnect.dll was not found next to msfs_connector.", nativePath);
            }

            // The handle starts at zero so the finally frees only a library that was actually
            // loaded. The load is only a check, so the library is released right away.
            var nativeHandle = nint.Zero;
            try
            {
                nativeHandle = NativeLibrary.Load(nativePath);
                Console.WriteLine($"Native SimConnect loaded: {nativePath}");
            }
            finally
            {
                if (nativeHandle != nint.Zero)
                {
                    NativeLibrary.Free(nativeHandle);
                }
            }

            // With throwOnError set to true, a missing type throws inside the try and fails the
            // probe.
            var simConnectType = managedAssembly.GetType("Microsoft.FlightSimulator.SimConnect.SimConnect", true)!;
            var userObjectField = simConnectType.GetField(
                "SIMCONNECT_OBJECT_ID_USER",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (userObjectField is null)
            {
                throw new MissingFieldException("SimConnect runtime probe could not find SIMCONNECT_OBJECT_ID_USER.");
            }

            var rawUserObjectId = userObjectField.GetValue(null);
            if (rawUserObjectId is null)
            {
                throw new InvalidOperationException("SimConnect runtime probe returned null for SIMCONNECT_OBJECT_ID_USER.");
            }

            // Invariant-culture conversion to uint throws for a value outside the uint range or
            // one that cannot be converted, and that also fails the probe.
            var userObjectId = Convert.ToUInt32(rawUserObjectId, System.Globalization.CultureInfo.InvariantCulture);
            Console.WriteLine($"SimConnect static probe OK: SIMCONNECT_OBJECT_ID_USER={userObjectId}");
            Console.WriteLine("SimConnect runtime probe passed.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SimConnect runtime probe failed.");
            Console.Error.WriteLine(ex.ToString());
            return 2;
        }
    }

    /// <summary>
    /// The flag makes registration happen once per process. The handler answers only for the exact
    /// ordinal, case-sensitive name Microsoft.FlightSimulator.SimConnect. For that name it loads
    /// the DLL from the base directory, and for any other name, or a missing file, it returns null
    /// so that loading falls through.
    /// </summary>
    private static void ConfigureSimConnectAssemblyResolution()
    {
        if (_simConnectAssemblyResolverConfigured)
        {
            return;
        }

        System.Runtime.Loader.AssemblyLoadContext.Default.Resolving += (_, assemblyName) =>
        {
            if (!string.Equals(
                assemblyName.Name,
                "Microsoft.FlightSimulator.SimConnect",
                StringComparison.Ordinal))
            {
                return null;
            }

            var managedPath = Path.Combine(
                AppContext.BaseDirectory,
                "Microsoft.FlightSimulator.SimConnect.dll");
            return File.Exists(managedPath)
                ? System.Runtime.Loader.AssemblyLoadContext.Default
                    .LoadFromAssemblyPath(managedPath)
                : null;
        };
        // The flag is set after subscribing; without it, each call would add another identical
        // handler.
        _simConnectAssemblyResolverConfigured = true;
    }

    /// <summary>
    /// The defaults printed here match the literals in ConnectorOptions.Parse, so change both
    /// together.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("MSFS SimConnect -> UDP JSON connector for ACARS v2");
        Console.WriteLine("Options:");
        Console.WriteLine("  --host <host>   UDP target host (default: 127.0.0.1, env: ACARS_V2_UDP_HOST)");
        Console.WriteLine("  --port <port>   UDP target port (default: 55001, env: ACARS_V2_UDP_PORT)");
        Console.WriteLine("  --control-port <port>  Loopback runway diagnostic command port (default: UDP port + 1)");
        Console.WriteLine("  --hz <rate>     Sampling frequency, e.g. 1 or 2 (default: 2, env: ACARS_V2_UDP_HZ)");
        Console.WriteLine("  --client-version <version>  Parent ACARS client version for diagnostics only");
        Console.WriteLine("  --managed-launch-id <id>  Non-secret parent launcher correlation identifier");
        Console.WriteLine("  --reconnect-diagnostics-path <path>  Bounded structured reconnect diagnostic artifact");
        Console.WriteLine("  --probe-simconnect-load  Validate managed/native SimConnect runtime loadability and exit");
        Console.WriteLine("  --probe-aircraft-identity-state  Validate aircraft reload identity state and exit");
        Console.WriteLine("  --probe-reconnect-diagnostics  Validate bounded reconnect evidence and exit");
        Console.WriteLine("  --probe-endpoint-singleton  Validate endpoint mutex ownership and dedicated exit code 23");
        Console.WriteLine("  --probe-acquisition-payload  Print two Telemetry payloads with request/response provenance and exit");
        Console.WriteLine("  --probe-runway-facility-diagnostics  Validate passive FacilityData canonicalization and exit");
        Console.WriteLine("  --help          Show this help");
    }

    /// <summary>
    /// Increments state.Sequence first, so events get ascending sequence numbers and an ObservedUtc
    /// 10 ms per step after StartedUtc. Example: the third event gets sequence 3 and StartedUtc +
    /// 30 ms. The state is passed by ref so the increment carries over between calls, and the
    /// result of TryRecord is returned as is.
    /// </summary>
    private static bool RecordProbeReconnectEvent(
        ref ReconnectProbeState state,
        string eventType,
        int cycle,
        int attempts,
        int successes,
        Exception? exception = null,
        string? source = null,
        int? simconnectValue = null,
        string? resetReason = null,
        int aircraftLoadedSeq = 0,
        string? rawState = null,
        string? rawFingerprint = null,
        bool? materialChange = null)
    {
        var diagnostics = state.Diagnostics;
        state.Sequence++;
        // Connect counts are the reconnect counts plus one, and cycle 0 is reported as connected
        // while any other cycle is reconnecting. IdentityGeneration is successes + 1 with a floor
        // of 1, so 0 successes gives 1 and 2 give 3. The fixed normalized type and hint appear
        // only when rawState is given.
        var input = new MsfsReconnectEventInput
        {
            EventType = eventType,
            ObservedUtc = state.StartedUtc.AddMilliseconds(state.Sequence * 10),
            EventSequence = state.Sequence,
            ReconnectCycleId = cycle,
            ReconnectState = cycle == 0 ? "connected" : "reconnecting",
            DisconnectSource = source,
            ConnectAttemptCount = attempts + 1,
            ConnectSuccessCount = successes + 1,
            ReconnectAttemptCount = attempts,
            ReconnectSuccessCount = successes,
            IdentityGeneration = Math.Max(1, successes + 1),
            AircraftLoadedEventSeq = aircraftLoadedSeq,
            IdentityResetReason = resetReason,
            Exception = exception,
            SimconnectExceptionValue = simconnectValue,
            RawIdentityAvailabilityState = rawState,
            RawIdentityFingerprint = rawFingerprint,
            NormalizedAtcType = rawState is null ? null : "B738",
            NormalizedAdapterHint = rawState is null ? null : "pmdg737",
            MaterialIdentityChange = materialChange,
        };
        return diagnostics.TryRecord(input);
    }

    /// <summary>
    /// A mutable struct passed by ref; a copy would carry its own sequence counter and would repeat
    /// sequence numbers.
    /// </summary>
    private struct ReconnectProbeState
    {
        public MsfsReconnectDiagnostics Diagnostics;
        public DateTime StartedUtc;
        public long Sequence;
    }
}

internal sealed record ConnectorOptions(
    string Host,
    int Port,
    int ControlPort,
    double Hz,
    string ClientVersion,
    string ManagedLaunchId,
    string ReconnectDiagnosticsPath,
    bool ShowHelp,
    bool ProbeSimConnectLoad,
    bool ProbeAircraftIdentityState,
    bool ProbeReconnectDiagnostics,
    bool ProbeEndpointSingleton,
    bool ProbeRunwayFacilityDiagnostics)
{
    /// <summary>
    /// Rounds 1000 / Hz to whole milliseconds with a 100 ms floor. Examples: Hz 2 gives 500, Hz 0.5
    /// gives 2000, and Hz 20 gives 50, raised to 100.
    /// </summary>
    public int SampleIntervalMs => Math.Max(100, (int)Math.Round(1000d / Hz));

    public static ConnectorOptions Parse(string[] args)
    {
        // Environment values only set defaults; arguments parsed below replace them. An unparsable
        // environment port silently falls back to 55001.
        var host = Environment.GetEnvironmentVariable("ACARS_V2_UDP_HOST") ?? "127.0.0.1";
        var port = ParseInt(Environment.GetEnvironmentVariable("ACARS_V2_UDP_PORT"), 55001);
        const int ControlOffset = 1;
        // The control port counts as explicit only when the variable is non-blank; an unparsable
        // value then becomes 55002 rather than being derived from the port.
        var explicitControlPort = Environment.GetEnvironmentVariable("ACARS_V2_RUNWAY_DIAGNOSTIC_CONTROL_PORT");
        var controlExplicit = !string.IsNullOrWhiteSpace(explicitControlPort);
        var controlPort = controlExplicit ? ParseInt(explicitControlPort, 55002) : 0;
        var hz = ParseDouble(Environment.GetEnvironmentVariable("ACARS_V2_UDP_HZ"), 2);
        var clientVersion = Environment.GetEnvironmentVariable("ACARS_V2_CLIENT_VERSION") ?? "unknown";
        // The launch id has no environment source and comes only from --managed-launch-id.
        var managedLaunchId = string.Empty;
        var reconnectDiagnosticsPath =
            Environment.GetEnvironmentVariable("ACARS_V2_MSFS_RECONNECT_DIAGNOSTICS_PATH") ??
            string.Empty;
        var showHelp = false;
        var probeSimConnectLoad = false;
        var probeAircraftIdentityState = false;
        var probeReconnectDiagnostics = false;
        var probeEndpointSingleton = false;
        var probeRunwayFacilityDiagnostics = false;

        // Flags are matched case-insensitively and take no value. Value options are then matched
        // case-sensitively by the switch, so --HOST passes the flag checks but ends in Unknown
        // argument.
        for (var i = 0; i < args.Length; i++)
        {
            var key = args[i];
            if (key.Equals("--help", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                showHelp = true;
                continue;
            }

            if (key.Equals("--probe-simconnect-load", StringComparison.OrdinalIgnoreCase))
            {
                probeSimConnectLoad = true;
                continue;
            }

            if (key.Equals("--probe-aircraft-identity-state", StringComparison.OrdinalIgnoreCase))
            {
                probeAircraftIdentityState = true;
                continue;
            }

            if (key.Equals("--probe-reconnect-diagnostics", StringComparison.OrdinalIgnoreCase))
            {
                probeReconnectDiagnostics = true;
                continue;
            }

            if (key.Equals("--probe-endpoint-singleton", StringComparison.OrdinalIgnoreCase))
            {
                probeEndpointSingleton = true;
                continue;
            }

            if (key.Equals("--probe-runway-facility-diagnostics", StringComparison.OrdinalIgnoreCase))
            {
                probeRunwayFacilityDiagnostics = true;
                continue;
            }

            // Tokens not starting with "--" are skipped, including single-dash options other than
            // -h and stray values.
            if (!key.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // Every remaining "--" key needs a following token, even an unknown key: a trailing
            // --foo reports a missing value, not an unknown argument. The next token is taken as
            // the value even if it starts with "--".
            var valueExists = i + 1 < args.Length;
            var value = valueExists ? args[i + 1] : null;
            if (value is null)
            {
                throw new ArgumentException($"Missing value for argument '{key}'.");
            }

            switch (key)
            {
                case "--host":
                    host = value;
                    i++;
                    break;
                case "--port":
                    // An unparsable value keeps the earlier port without an error; i++ consumes
                    // the value token.
                    port = ParseInt(value, port);
                    i++;
                    break;
                case "--control-port":
                    // Marks the control port explicit even when the value does not parse. Example:
                    // with no environment value, --control-port abc leaves 0 and the range check
                    // below throws.
                    controlPort = ParseInt(value, controlPort);
                    controlExplicit = true;
                    i++;
                    break;
                case "--hz":
                    hz = ParseDouble(value, hz);
                    i++;
                    break;
                case "--client-version":
                    clientVersion = value;
                    i++;
                    break;
                case "--managed-launch-id":
                    managedLaunchId = value;
                    i++;
                    break;
                case "--reconnect-diagnostics-path":
                    reconnectDiagnosticsPath = value;
                    i++;
                    break;
                default:
                    throw new ArgumentException($"Unknown argument: {key}");
            }
        }

        // Without an explicit value the control port is port + 1, or port - 1 at the top of the
        // range: 55001 gives 55002 and 65535 gives 65534. This runs before the port check, so a
        // bad port is still rejected below.
        if (!controlExplicit)
        {
            controlPort = port < 65535 ? port + ControlOffset : port - ControlOffset;
        }
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), "Port must be in range 1-65535.");
        }

        if (hz <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hz), "Hz must be > 0.");
        }
        // Rejects a control port outside 1-65535 or equal to the telemetry port, whether it was
        // derived or explicit.
        if (controlPort is < 1 or > 65535 || controlPort == port)
        {
            throw new ArgumentOutOfRangeException(
                nameof(controlPort),
                "Control port must be distinct and in range 1-65535.");
        }

        return new ConnectorOptions(
            host,
            port,
            controlPort,
            hz,
            clientVersion,
            managedLaunchId,
            reconnectDiagnosticsPath,
            showHelp,
            probeSimConnectLoad,
            probeAircraftIdentityState,
            probeReconnectDiagnostics,
            probeEndpointSingleton,
            probeRunwayFacilityDiagnostics);
    }

    /// <summary>
    /// Returns the fallback for null, blank or unparsable input, including values that overflow
    /// int. NumberStyles.Integer allows surrounding whitespace and a leading sign.
    /// </summary>
    private static int ParseInt(string? value, int fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Uses invariant culture, so "." is the decimal separator and "," is accepted as a thousands
    /// separator: "0.5" gives 0.5 and "1,000" gives 1000. Blank or unparsable input returns the
    /// fallback.
    /// </summary>
    private static double ParseDouble(string? value, double fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        return double.TryParse(value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : fallback;
    }
}
