/*
 * Runs a console connector that keeps a SimConnect session to MSFS alive and drives telemetry
 * requests toward a resolved UDP endpoint. Main either runs a one-shot probe and returns its code,
 * or fills shared static state and takes a named mutex for the target host and port so that only
 * one instance serves it. It then runs RunLoop until Ctrl+C. RunLoop reconnects, pumps messages,
 * dispatches telemetry and logs status on one thread. TryConnect and DisconnectSimConnect reset
 * the same static session state and schedule the next attempt through _nextReconnectUtc, and the
 * finally block in Main always records shutdown and releases resources.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

internal static partial class Program
{
    /// <summary>
    /// Returned when another process already holds the mutex for the same resolved host and port,
    /// so a launcher can tell it apart from 1 for errors and 0 for a normal stop.
    /// </summary>
    internal const int EndpointAlreadyOwnedExitCode = 23;
    /// <summary>
    /// The Local\ prefix places the named mutex in the current session's namespace, and
    /// EndpointMutexName appends the endpoint-specific part.
    /// </summary>
    private const string EndpointMutexPrefix = @"Local\BrineZa_ACARS_MSFS_CONNECTOR_";

    /// <summary>
    /// Applies both after a failed open and after any disconnect, and TryConnect returns early
    /// until this much time has passed.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StatusLogInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OptionalDiagnosticFailureLogInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Handed to SimConnect as its notification handle, and RunLoop waits on it for up to 50 ms so
    /// that incoming messages can wake the loop early.
    /// </summary>
    private static EventWaitHandle _simEvent;
    private static UdpClient _udpClient;
    private static IPEndPoint _udpEndpoint;
    private static RunwayFacilityDiagnosticService _runwayFacilityDiagnostics;

    /// <summary>
    /// The MinValue starting values make the first reconnect, status and request checks fire at
    /// once, and _lastSentUtc at MinValue is printed as "never".
    /// </summary>
    private static DateTime _nextReconnectUtc = DateTime.MinValue;
    private static DateTime _nextStatusUtc = DateTime.MinValue;
    private static DateTime _nextRequestUtc = DateTime.MinValue;
    private static DateTime _lastSentUtc = DateTime.MinValue;
    private static int _sampleIntervalMs;
    private static TelemetryRequestGate _telemetryGate;
    private static bool _simConnectAssemblyResolverConfigured;

    private static string _clientVersion;
    private static string _managedLaunchId;
    private static string _targetHost;
    private static int _targetPort;
    /// <summary>
    /// Written in round-trip "O" format so that Main can parse it back with RoundtripKind and the
    /// value stays UTC.
    /// </summary>
    private static readonly string ConnectorStartedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    private static MsfsReconnectDiagnostics _reconnectDiagnostics;
    private static long _reconnectDiagnosticEventSequence;
    private static int _reconnectCycleId;
    private static bool _reconnectCycleActive;
    private static int _connectAttemptCount;
    private static int _connectSuccessCount;
    private static int _reconnectAttemptCount;
    private static int _reconnectSuccessCount;
    private static bool _reconnectDiagnosticWriteFailureLogged;
    private static string _lastRawIdentityAvailabilityState;
    private static string _lastRawIdentityFingerprint;
    private static string _lastRawIdentityAdapterHint;

    /// <summary>
    /// The instance id is a new GUID per process in "N" format (32 hex digits, no hyphens), and it
    /// is read for reconnect diagnostics and FCU confirmation.
    /// </summary>
    private static readonly Dictionary<string, object> ConnectorIdentity = new()
    {
        ["connector_schema_version"] = 1,
        ["connector_instance_id"] = Guid.NewGuid().ToString("N"),
        ["connector_started_at_utc"] = ConnectorStartedUtc,
        ["connector_kind"] = "msfs",
        ["simulator_family"] = "MSFS",
        ["simconnect_build_string"] = "unknown",
        ["simconnect_build_version"] = "0.0.0.0",
        ["simconnect_acceptance_surface"] = "native_b791_b891_or_msfs2024_union",
        ["openconnection_schema_version"] = 1,
        ["sim_build_guid"] = "",
        ["sim_kind"] = "unknown",
        ["sim_title"] = "MSFS",
        ["product_id"] = "",
        ["platform_id"] = "",
        ["simulator_version"] = null,
    };

    /// <summary>
    /// Set after the first successful open, so every later open also starts an identity refresh.
    /// </summary>
    private static bool _hasConnectedBefore;
    private static int _aircraftLoadedEventSeq = 0;
    private static string _identityRefreshReason;
    private static string _identityObservedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    private static string _stableTitle;
    private static string _stableAtcModel;
    private static string _stableAtcType;
    private static string _identityCandidateFingerprint;
    private static int _identityCandidateCount;
    private static string _identityRejectionReason;
    private static string _lastAircraftLoadedFingerprint;
    private static DateTime _lastAircraftLoadedEventUtc = DateTime.MinValue;
    private static Dictionary<string, object> _aircraftLoadedEvidence = EmptyAircraftLoadedEvidence(null);
    private static string _aircraftLoadedObservedAtUtc;

    private static long _connectorPacketSequence = 0;

    private static long _optionalDiagnosticFailureCount;
    private static DateTime _nextOptionalDiagnosticFailureLogUtc = DateTime.MinValue;

    private static int Main(string[] args)
    {
        // Only an exact single argument is matched, case-insensitively, and it is handled before
        // ConnectorOptions.Parse so this probe never goes through option parsing.
        if (args.Length == 1 && args[0].Equals("--probe-acquisition-payload", StringComparison.OrdinalIgnoreCase))
        {
            return RunAcquisitionPayloadProbe();
        }

        ConnectorOptions options;
        try
        {
            options = ConnectorOptions.Parse(args);
        }
        catch (Exception ex)
        {
            // Any parse failure prints the help text and exits with code 1.
            Console.Error.WriteLine("Argument error: " + ex.Message);
            PrintHelp();
            return 1;
        }

        if (options.ShowHelp)
        {
            PrintHelp();
            return 0;
        }

        if (options.ProbeEndpointSingleton)
        {
            return RunEndpointSingletonProbe();
        }

        if (options.ProbeRunwayFacilityDiagnostics)
        {
            int selfTestResult = RunwayFacilityDiagnosticService.RunSelfTest();
            // The containment probe runs only when the self-test returned 0, and otherwise the
            // self-test's nonzero code is returned.
            return selfTestResult == 0 ? RunTelemetryDiagnosticContainmentProbe() : selfTestResult;
        }

        // Resolution is configured before the SimConnect load probe and all later SimConnect use,
        // while the probes above run without it.
        ConfigureSimConnectAssemblyResolution();
        if (options.ProbeSimConnectLoad)
        {
            return RunSimConnectLoadProbe();
        }

        if (options.ProbeAircraftIdentityState)
        {
            return RunAircraftIdentityStateProbe();
        }

        if (options.ProbeReconnectDiagnostics)
        {
            return RunReconnectDiagnosticsProbe();
        }

        _sampleIntervalMs = options.SampleIntervalMs;
        // Timeout in Stopwatch ticks is twice the sample interval but at least one second: at 200
        // ms, 2*200/1000 gives 0.4 s so Max picks 1 s, and at 1000 ms it gives 2 s.
        _telemetryGate = new TelemetryRequestGate(Math.Max(Stopwatch.Frequency, Stopwatch.Frequency * 2L * _sampleIntervalMs / 1000L));
        _clientVersion = string.IsNullOrWhiteSpace(options.ClientVersion) ? "unknown" : options.ClientVersion.Trim();
        _managedLaunchId = string.IsNullOrWhiteSpace(options.ManagedLaunchId) ? string.Empty : options.ManagedLaunchId.Trim();
        _reconnectDiagnostics = new MsfsReconnectDiagnostics(
            options.ReconnectDiagnosticsPath,
            Convert.ToString(ConnectorIdentity["connector_instance_id"], CultureInfo.InvariantCulture) ?? "unknown",
            DateTime.Parse(ConnectorStartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        // Recorded before the endpoint and mutex setup, so a startup entry exists even when this
        // instance exits on a mutex conflict.
        RecordReconnectDiagnostic("connector_startup");

        using var shutdown = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination keeps the process alive, so the loop sees the
            // token, exits, and the finally block runs its cleanup.
            e.Cancel = true;
            shutdown.Cancel();
        };

        Mutex endpointMutex = null;
        bool endpointMutexOwned = false;
        try
        {
            _udpClient = new UdpClient();
            // The endpoint is resolved before the mutex is named, so the name uses the resolved
            // address and port rather than the raw host text.
            _udpEndpoint = ResolveEndpoint(options.Host, options.Port);
            _targetHost = _udpEndpoint.Address.ToString();
            _targetPort = _udpEndpoint.Port;
            _runwayFacilityDiagnostics = new RunwayFacilityDiagnosticService(
                options.ControlPort,
                20,
                RuntimeConnectionIdentity.Snapshot,
                _clientVersion,
                command => FslabsFcuGate.Confirm(
                    command,
                    Convert.ToString(ConnectorIdentity["connector_instance_id"], CultureInfo.InvariantCulture) ?? string.Empty,
                    _runtimeConnectionGeneration,
                    _aircraftIdentityGeneration));

            // Created unowned, and ownership is taken only through TryAcquireEndpointMutex.
            endpointMutex = new Mutex(false, EndpointMutexName(_targetHost, _targetPort));
            endpointMutexOwned = TryAcquireEndpointMutex(endpointMutex);
            if (!endpointMutexOwned)
            {
                Console.Error.WriteLine(
                    $"MSFS connector endpoint already owned: {_targetHost}:{_targetPort}. " +
                    $"Exiting with code {EndpointAlreadyOwnedExitCode}.");
                // Returning here still runs finally, which records shutdown and disposes
                // everything but skips ReleaseMutex because this process never owned it.
                return EndpointAlreadyOwnedExitCode;
            }

            _simEvent = new AutoResetEvent(false);
            Console.WriteLine($"UDP target: {_udpEndpoint.Address}:{_udpEndpoint.Port}");
            Console.WriteLine($"Sample rate: {options.Hz.ToString(CultureInfo.InvariantCulture)} Hz ({_sampleIntervalMs} ms)");
            RunLoop(shutdown.Token);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Fatal error: " + ex.Message);
            return 1;
        }
        finally
        {
            // Runs for a normal stop, a fatal error and a mutex conflict alike.
            _reconnectState = "connector_shutdown";
            RecordReconnectDiagnostic("connector_shutdown", null, "connector_shutdown");
            DisconnectSimConnect("connector_shutdown");
            _runwayFacilityDiagnostics?.Dispose();
            _runwayFacilityDiagnostics = null;
            _udpClient?.Dispose();
            _simEvent?.Dispose();
            if (endpointMutexOwned && endpointMutex != null)
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, and that case is ignored.
                try { endpointMutex.ReleaseMutex(); } catch (ApplicationException) { }
            }
            endpointMutex?.Dispose();
            Console.WriteLine("Connector stopped.");
        }
    }

    /// <summary>
    /// Each pass keeps a fixed order: poll diagnostics, connect if needed, pump messages, send any
    /// ready frame telemetry, issue the timed request, log status, then wait up to 50 ms.
    /// </summary>
    private static void RunLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Polled on every pass, even while no SimConnect session exists.
            _runwayFacilityDiagnostics?.Poll();
            if (_simConnect == null)
            {
                TryConnect();
            }

            try
            {
                // ReceiveMessage dispatches to the handlers attached in TryConnect, and a failure
                // disconnects, so the next open waits ReconnectDelay.
                _simConnect?.ReceiveMessage();
            }
            catch (Exception ex)
            {
                Console.WriteLine("SimConnect receive failed: " + ex.Message);
                BeginReconnectCycle();
                _reconnectState = "receive_failed";
                RecordReconnectDiagnostic("receive_failure", exception: ex);
                DisconnectSimConnect("receive_failure");
            }

            long now = Stopwatch.GetTimestamp();
            // _simConnect is checked again because the receive step above may have just
            // disconnected.
            if (_simConnect != null && TelemetryFrame.Ready(now))
            {
                DispatchFrameTriggeredTelemetry(abandonFrame: false);
            }

            if (_simConnect != null && DateTime.UtcNow >= _nextRequestUtc)
            {
                RequestOnce();
                // Measured from after RequestOnce, and TryConnect sets _nextRequestUtc to the
                // current time so the first request of a session goes out at once.
                _nextRequestUtc = DateTime.UtcNow.AddMilliseconds(_sampleIntervalMs);
            }

            if (DateTime.UtcNow >= _nextStatusUtc)
            {
                string state = _isConnected ? "Connected" : "Disconnected";
                string lastSent = _lastSentUtc == DateTime.MinValue
                    ? "never"
                    : _lastSentUtc.ToString("O", CultureInfo.InvariantCulture);
                Console.WriteLine("Status: " + state + ", last sent: " + lastSent);
                Console.WriteLine(
                    $"Telemetry requests: issued={_telemetryGate.IssuedCount} matched={_telemetryGate.MatchedCount} timeout={_telemetryGate.TimeoutCount} unmatched={_telemetryGate.UnmatchedCount} skipped_pending={_telemetryGate.SkippedPendingCount} approach_pause_flags={(_approachPauseFlags.HasValue ? _approachPauseFlags.Value : -1L)} approach_pause_generation={_approachPauseGeneration}");
                _nextStatusUtc = DateTime.UtcNow + StatusLogInterval;
            }

            if (_simEvent != null)
            {
                _simEvent.WaitOne(50);
            }
            else
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// Counts every attempt that gets past the backoff check, and also counts it as a reconnect
    /// while a reconnect cycle is active.
    /// </summary>
    private static void TryConnect()
    {
        DateTime now = DateTime.UtcNow;
        if (now < _nextReconnectUtc)
        {
            return;
        }
        _connectAttemptCount++;
        if (_reconnectCycleActive)
        {
            _reconnectAttemptCount++;
            _reconnectState = "reconnecting";
        }
        else
        {
            _reconnectState = "initial_connecting";
        }
        RecordReconnectDiagnostic("connect_attempt");

        try
        {
            // A new runtime generation is begun before the session is created, and the FCU gate is
            // reset against it so that confirmations from an older session do not match.
            _runtimeConnectionGeneration = RuntimeConnectionIdentity.Begin();
            FslabsFcuGate.Reset(_runtimeConnectionGeneration, _aircraftIdentityGeneration);
            _simConnect = new SimConnect(
                "ACARS v2 MSFS Connector",
                IntPtr.Zero,
                0,
                _simEvent,
                0);

            // Handlers are attached before data definitions and subscriptions are registered, and
            // DisconnectSimConnect detaches the same set.
            _simConnect.OnRecvOpen += OnRecvOpen;
            _simConnect.OnRecvQuit += OnRecvQuit;
            _simConnect.OnRecvException += OnRecvException;
            _simConnect.OnRecvSimobjectData += OnRecvSimobjectData;
            _simConnect.OnRecvEventFilename += OnRecvEventFilename;
            _simConnect.OnRecvEvent += OnRecvEvent;
            _simConnect.OnRecvEventFrame += OnRecvEventFrame;

            RegisterDataDefinition(_simConnect);

            _simConnect.SubscribeToSystemEvent(SystemEvent.AircraftLoaded, "AircraftLoaded");
            _simConnect.SubscribeToSystemEvent(SystemEvent.Pause, "Pause");
            // Frame and pause state from any earlier session is cleared, so a new session starts
            // without stale samples.
            _lastFrameSample = null;
            TelemetryFrame.Reset();
            _frameEventsAvailable = false;
            _approachPauseFlags = null;
            _approachPauseGeneration = 0;
            try
            {
                // This subscription is optional: a failure is only reported, and the connection
                // still counts as successful.
                _simConnect.SubscribeToSystemEvent(SystemEvent.ApproachPause, "Pause_EX1");
            }
            catch (Exception ex)
            {
                ReportOptionalDiagnosticFailure(ex);
            }

            _connectSuccessCount++;
            if (_reconnectCycleActive)
            {
                _reconnectSuccessCount++;
            }
            if (_hasConnectedBefore)
            {
                BeginIdentityRefresh("simconnect_reconnected", true);
            }

            _hasConnectedBefore = true;
            _isConnected = true;
            _nextRequestUtc = DateTime.UtcNow;
            _reconnectState = "connected";
            RecordReconnectDiagnostic("connect_success");
            // The cycle flag is cleared only after connect_success is recorded, so that entry
            // still reflects a reconnect.
            _reconnectCycleActive = false;

            Console.WriteLine("Connected to MSFS SimConnect.");
        }
        catch (Exception ex)
        {
            BeginReconnectCycle();
            // A session that opened but failed while registering is torn down, so the loop opens
            // a new one after the delay.
            if (_simConnect != null)
            {
                DisconnectSimConnect("connect_open_failure");
            }
            RuntimeConnectionIdentity.Invalidate("connection_closed");
            _isConnected = false;
            _reconnectState = "connect_open_failed";
            // The delay is counted from the attempt's start time, which overrides the value
            // DisconnectSimConnect set just above.
            _nextReconnectUtc = now + ReconnectDelay;
            RecordReconnectDiagnostic("connect_open_failure", exception: ex);
            Console.WriteLine($"SimConnect not available ({ex.Message}). Retrying in {ReconnectDelay.TotalSeconds:0}s...");
        }
    }

    /// <summary>
    /// Per-session state is reset even when no session exists, so shutdown can call this after a
    /// failed open or a receive failure without harm.
    /// </summary>
    private static void DisconnectSimConnect(string disconnectSource)
    {
        _telemetryGate.Reset();
        TelemetryFrame.Reset();
        _lastTelemetryCall = null;
        _approachPauseFlags = null;
        _approachPauseGeneration = 0;
        _lastFrameSample = null;
        FslabsFcuGate.Reset(_runtimeConnectionGeneration, _aircraftIdentityGeneration);
        RuntimeConnectionIdentity.Invalidate("connection_closed");

        if (_simConnect == null)
        {
            return;
        }

        try
        {
            // Handlers are detached before Dispose, and any cleanup error is swallowed so the
            // finally block still resets state.
            _simConnect.OnRecvOpen -= OnRecvOpen;
            _simConnect.OnRecvQuit -= OnRecvQuit;
            _simConnect.OnRecvException -= OnRecvException;
            _simConnect.OnRecvSimobjectData -= OnRecvSimobjectData;
            _simConnect.OnRecvEventFilename -= OnRecvEventFilename;
            _simConnect.OnRecvEvent -= OnRecvEvent;
            _simConnect.OnRecvEventFrame -= OnRecvEventFrame;
            _simConnect.Dispose();
        }
        catch
        {
            // Ignore disconnect cleanup errors
        }
        finally
        {
            ResetNavigationDiagnostics();
            // Clearing these registration flags makes the next session register its definitions
            // again.
            _navigationDiagnosticsDefinitionRegistered = false;
            _automaticFmaDefinitionRegistered = false;
            _universalApDefinitionRegistered = false;
            _fslabsFcuDefinitionRegistered = false;
            _fslabsFcuDefinitionFailed = false;
            _simConnect = null;
            _isConnected = false;
            _nextReconnectUtc = DateTime.UtcNow + ReconnectDelay;
            // Only a shutdown call keeps the connector_shutdown state, and every other source
            // reports disconnected.
            _reconnectState = disconnectSource == "connector_shutdown" ? "connector_shutdown" : "disconnected";
            RecordReconnectDiagnostic("disconnect", disconnectSource: disconnectSource);
            Console.WriteLine("Disconnected from SimConnect.");
        }
    }
}
