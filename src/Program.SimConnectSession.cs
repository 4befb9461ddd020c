/*
 * Runs one SimConnect session for the partial Program class. It holds the connection, the
 * bookkeeping for each telemetry request, and the latest snapshot of each optional diagnostic data
 * block. RequestOnce opens a frame-triggered telemetry cycle by arming TelemetryFrame and
 * subscribing to the "Frame" event under the cycle's request id. Once the telemetry gate is
 * exhausted, it sends a plain one-shot request instead, then queues whichever diagnostic requests
 * are currently allowed. OnRecvEventFrame matches frame events to the armed cycle and sends the
 * actual data request, and OnRecvSimobjectData routes each reply by request id into a UDP payload
 * or a stored diagnostic snapshot. Most handlers compare the sender with _simConnect so that
 * callbacks from a replaced session change nothing.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;

internal static partial class Program
{
    /// <summary>
    /// The current session, or null when there is none; handlers compare their sender with it by
    /// reference to drop callbacks from an earlier instance.
    /// </summary>
    static SimConnect? _simConnect;
    private static readonly SimulatorConnectionIdentity RuntimeConnectionIdentity = new();
    /// <summary>
    /// Passed with every gate and frame-trigger call so that request ids and frame cycles are tied
    /// to the session they were issued under.
    /// </summary>
    private static long _runtimeConnectionGeneration;
    static bool _isConnected;
    /// <summary>
    /// A frame is waited for at most a quarter second after the cycle is armed.
    /// </summary>
    private static readonly TelemetryFrameTrigger TelemetryFrame = new(Stopwatch.Frequency / 4);
    /// <summary>
    /// Request id and Stopwatch ticks of the most recent frame-triggered data call, set just before
    /// the request is sent; TelemetryFrame records the same tick value.
    /// </summary>
    private static (uint RequestId, long IssuedTicks)? _lastTelemetryCall;
    /// <summary>
    /// Frame rate, sim speed and timestamp from the frame that released the current cycle; a
    /// non-finite rate or speed is stored as -1.0, and the sample is cleared when a new cycle is
    /// armed or an approach pause begins.
    /// </summary>
    private static (double Rate, double Speed, long Timestamp)? _lastFrameSample;
    /// <summary>
    /// Counts every frame event from the current session since the last arm, including frames that
    /// TelemetryFrame.Observe rejects.
    /// </summary>
    static int _frameEventsSinceRequest;
    /// <summary>
    /// False when subscribing to the Frame event threw for the latest cycle.
    /// </summary>
    static bool _frameEventsAvailable;
    /// <summary>
    /// Null until the first approach-pause event; _approachPauseGeneration advances each time this
    /// value changes.
    /// </summary>
    static uint? _approachPauseFlags;
    static long _approachPauseGeneration;
    static int _aircraftIdentityGeneration;
    /// <summary>
    /// While set, FMA and FSLabs capture are held back so that data from a previous aircraft is not
    /// stored under a new identity.
    /// </summary>
    static bool _identityRefreshPending;
    /// <summary>
    /// Compared with "fbw_a32nx" for FMA capture and with FslabsFcuDiagnostics.AdapterHint for
    /// FSLabs capture.
    /// </summary>
    static string _stableAdapterHint = string.Empty;
    static NavigationDiagnosticsData _latestNavigationDiagnostics;
    static bool _hasNavigationDiagnostics;
    static bool _navigationDiagnosticsDefinitionRegistered;
    static long _navigationDiagnosticsSequence;
    static string _navigationDiagnosticsObservedAtUtc = string.Empty;
    static UniversalApDiagnosticsData _latestUniversalApDiagnostics;
    static bool _universalApDefinitionRegistered;
    static bool _hasUniversalApDiagnostics;
    static long _universalApSequence;
    static string _universalApObservedAtUtc = string.Empty;
    /// <summary>
    /// True only when the variable is exactly "1"; it is read once at type initialisation, and in
    /// this code it feeds only the FSLabs capture check.
    /// </summary>
    private static readonly bool AutomaticFmaEnabled =
        Environment.GetEnvironmentVariable(
            "UFO_STUDIO_ENABLE_UNSUPPORTED_FBW_FMA")
            == "1";
    static bool _automaticFmaDefinitionRegistered;
    static AutomaticFmaData _latestAutomaticFma;
    static bool _hasAutomaticFma;
    /// <summary>
    /// Stays -1 until an FMA reply is stored, after which it holds the aircraft identity generation
    /// that the snapshot belongs to.
    /// </summary>
    static int _automaticFmaIdentityGeneration = -1;
    static long _automaticFmaSequence;
    static string _automaticFmaObservedAtUtc = string.Empty;
    static DateTime _automaticFmaObservedUtc = DateTime.MinValue;
    static long _automaticFmaObservedTimestamp;
    static bool _fslabsFcuDefinitionRegistered;
    /// <summary>
    /// Set whenever defining or requesting the FSLabs block throws, and never cleared here, so
    /// EnsureFslabsFcuDefinition stops retrying for the rest of the process.
    /// </summary>
    static bool _fslabsFcuDefinitionFailed;
    private static readonly FslabsFcuRequestGate FslabsFcuGate = new();
    static FslabsFcuDiagnosticsData _latestFslabsFcu;
    static bool _hasFslabsFcu;
    static int _fslabsFcuIdentityGeneration = -1;
    static long _fslabsFcuProfileGeneration = -1;
    static long _fslabsFcuSequence;
    static string _fslabsFcuObservedAtUtc = string.Empty;
    static DateTime _fslabsFcuObservedUtc = DateTime.MinValue;
    static long _fslabsFcuObservedTimestamp;
    static bool _simPaused;
    static string _reconnectState = "idle";

    /// <summary>
    /// Queues one round of requests: telemetry first, then navigation, universal autopilot, FMA and
    /// FSLabs diagnostics, each only when its own conditions hold.
    /// </summary>
    private static void RequestOnce()
    {
        if (_simConnect == null)
        {
            return;
        }
        // Issue yields an id only when a new frame-triggered cycle may start; that id doubles as
        // the Frame event id, so OnRecvEventFrame can match data.uEventID to the cycle.
        if (_telemetryGate.Issue(Stopwatch.GetTimestamp(), _runtimeConnectionGeneration) is { } requestId)
        {
            _frameEventsSinceRequest = 0;
            _lastFrameSample = null;
            TelemetryFrame.Arm(
                requestId,
                _runtimeConnectionGeneration,
                Stopwatch.GetTimestamp()
            );
            // If the subscription throws, the cycle stays armed, but _frameEventsAvailable records
            // that no frame events are expected.
            try
            {
                _simConnect.SubscribeToSystemEvent(
                    (DataRequest)requestId,
                    "Frame"
                );
                _frameEventsAvailable = true;
            }
            catch (Exception exception)
            {
                _frameEventsAvailable = false;
                ReportOptionalDiagnosticFailure(exception);
            }
        }
        else if (_telemetryGate.Exhausted)
        {
            // Once the gate is exhausted, this falls back to the fixed DataRequest.Telemetry id,
            // whose reply is handled at the end of OnRecvSimobjectData without provenance. When
            // Issue returns null and the gate is not exhausted, no telemetry request goes out in
            // this round.
            _simConnect.RequestDataOnSimObject(
                DataRequest.Telemetry,
                DataDefinition.Telemetry,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0
            );
        }
        // This request has no try block, so an exception here propagates and skips every request
        // after it.
        if (_navigationDiagnosticsDefinitionRegistered)
        {
            _simConnect.RequestDataOnSimObject(
                DataRequest.NavigationDiagnostics,
                DataDefinition.NavigationDiagnostics,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0
            );
        }
        if (_universalApDefinitionRegistered)
        {
            try
            {
                _simConnect.RequestDataOnSimObject(
                    DataRequest.UniversalApDiagnostics,
                    DataDefinition.UniversalApDiagnostics,
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.ONCE,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0,
                    0,
                    0
                );
            }
            catch (Exception exception)
            {
                // Clearing the flag stops this request for the rest of the session instead of
                // repeating the failure every round.
                _universalApDefinitionRegistered = false;
                ReportOptionalDiagnosticFailure(exception);
            }
        }
        // FMA data is requested only once the aircraft identity has settled on the fbw_a32nx
        // adapter; OnRecvSimobjectData checks the same two conditions again on arrival.
        if (_automaticFmaDefinitionRegistered
            && !_identityRefreshPending
            && _stableAdapterHint == "fbw_a32nx")
        {
            try
            {
                _simConnect.RequestDataOnSimObject(
                    DataRequest.AutomaticFma,
                    DataDefinition.AutomaticFma,
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_PERIOD.ONCE,
                    SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                    0,
                    0,
                    0
                );
            }
            catch (Exception exception)
            {
                _automaticFmaDefinitionRegistered = false;
                ReportOptionalDiagnosticFailure(exception);
            }
        }
        if (FslabsFcuCaptureAllowed())
        {
            // Registers the definition lazily the first time capture is allowed; it does nothing
            // after success or after a recorded failure.
            EnsureFslabsFcuDefinition(_simConnect);
            if (_fslabsFcuDefinitionRegistered)
            {
                // A null id means the gate will not issue a request for the current connection and
                // identity generations, so this round ends.
                if (FslabsFcuGate.Issue(
                        _runtimeConnectionGeneration,
                        _aircraftIdentityGeneration
                    ) is not { } fslabsRequestId)
                {
                    return;
                }
                try
                {
                    _simConnect.RequestDataOnSimObject(
                        (DataRequest)fslabsRequestId,
                        DataDefinition.FslabsFcuDiagnostics,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_PERIOD.ONCE,
                        SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                        0,
                        0,
                        0
                    );
                }
                catch (Exception exception)
                {
                    // The issued id is released before both flags are set, so that no reply is
                    // awaited and the definition is never retried.
                    FslabsFcuGate.Cancel(fslabsRequestId);
                    _fslabsFcuDefinitionRegistered = false;
                    _fslabsFcuDefinitionFailed = true;
                    ReportOptionalDiagnosticFailure(exception);
                }
            }
        }
    }

    private static bool FslabsFcuCaptureAllowed()
    {
        return FslabsFcuGate.Allowed(
            AutomaticFmaEnabled,
            !_identityRefreshPending,
            _stableAdapterHint == FslabsFcuDiagnostics.AdapterHint,
            _runtimeConnectionGeneration,
            _aircraftIdentityGeneration
        );
    }

    /// <summary>
    /// Adds each name in SourceNames as a FLOAT64 "number" field, in list order, then binds the
    /// FslabsFcuDiagnosticsData struct. SimConnect maps fields by position, so the struct layout
    /// must follow the same order. Any failure leaves the failed flag set, which blocks every later
    /// attempt.
    /// </summary>
    private static void EnsureFslabsFcuDefinition(SimConnect? sim)
    {
        if (_fslabsFcuDefinitionRegistered || _fslabsFcuDefinitionFailed)
        {
            return;
        }
        try
        {
            foreach (var name in FslabsFcuDiagnostics.SourceNames)
            {
                sim!.AddToDataDefinition(
                    DataDefinition.FslabsFcuDiagnostics,
                    name,
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED
                );
            }
            sim!.RegisterDataDefineStruct<FslabsFcuDiagnosticsData>(
                DataDefinition.FslabsFcuDiagnostics
            );
            _fslabsFcuDefinitionRegistered = true;
        }
        catch (Exception exception)
        {
            _fslabsFcuDefinitionRegistered = false;
            _fslabsFcuDefinitionFailed = true;
            ReportOptionalDiagnosticFailure(exception);
        }
    }

    /// <summary>
    /// Records the simulator and SimConnect version identity under the current generation. If
    /// building that identity throws, the identity is invalidated instead, and _isConnected is set
    /// either way. Opens from a stale session are ignored.
    /// </summary>
    static void OnRecvOpen(SimConnect sender, SIMCONNECT_RECV_OPEN data)
    {
        if (!ReferenceEquals(sender, _simConnect))
        {
            return;
        }
        try
        {
            RuntimeConnectionIdentity.Opened(
                _runtimeConnectionGeneration,
                FacilityRuntimeIdentity.OpenIdentity(
                    data.szApplicationName,
                    data.dwApplicationVersionMajor,
                    data.dwApplicationVersionMinor,
                    data.dwApplicationBuildMajor,
                    data.dwApplicationBuildMinor,
                    data.dwSimConnectVersionMajor,
                    data.dwSimConnectVersionMinor,
                    data.dwSimConnectBuildMajor,
                    data.dwSimConnectBuildMinor
                )
            );
        }
        catch
        {
            RuntimeConnectionIdentity.Invalidate(
                "identity_observation_failed"
            );
        }
        _isConnected = true;
    }

    /// <summary>
    /// Has no sender check; it starts the reconnect cycle and records the state before
    /// DisconnectSimConnect tears the session down.
    /// </summary>
    static void OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
    {
        Console.WriteLine("MSFS closed SimConnect session.");
        BeginReconnectCycle();
        _reconnectState = "quit_received";
        RecordReconnectDiagnostic("quit_received");
        DisconnectSimConnect("quit_received");
    }

    static void OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
    {
        // dwException is converted to int for the diagnostic record; this handler changes no
        // session state.
        RecordReconnectDiagnostic(
            "simconnect_exception",
            simconnectExceptionValue: Convert.ToInt32(
                data.dwException,
                CultureInfo.InvariantCulture
            )
        );
        Console.WriteLine($"SimConnect exception: {data.dwException}");
    }

    /// <summary>
    /// Clears every diagnostic snapshot and its timestamps. Sequence counters and registration
    /// flags are left as they are, and the FSLabs gate is reset to the current connection and
    /// identity generations.
    /// </summary>
    private static void ResetNavigationDiagnostics()
    {
        _latestNavigationDiagnostics = default;
        _hasNavigationDiagnostics = false;
        _navigationDiagnosticsObservedAtUtc = string.Empty;
        _latestUniversalApDiagnostics = default;
        _hasUniversalApDiagnostics = false;
        _universalApObservedAtUtc = string.Empty;
        _latestAutomaticFma = default;
        _hasAutomaticFma = false;
        _automaticFmaObservedAtUtc = string.Empty;
        _automaticFmaObservedUtc = DateTime.MinValue;
        _automaticFmaObservedTimestamp = 0;
        _latestFslabsFcu = default;
        _hasFslabsFcu = false;
        _fslabsFcuObservedAtUtc = string.Empty;
        _fslabsFcuObservedUtc = DateTime.MinValue;
        _fslabsFcuObservedTimestamp = 0;
        FslabsFcuGate.Reset(_runtimeConnectionGeneration, _aircraftIdentityGeneration);
    }

    static void OnRecvEventFilename(SimConnect sender, SIMCONNECT_RECV_EVENT_FILENAME data)
    {
        HandleAircraftLoadedEvent(data.szFileName, DateTime.UtcNow);
    }

    static void OnRecvEventFrame(SimConnect sender, SIMCONNECT_RECV_EVENT_FRAME data)
    {
        // A single timestamp is used both for Observe and for the stored frame sample.
        long timestamp = Stopwatch.GetTimestamp();
        if (ReferenceEquals(sender, _simConnect)) _frameEventsSinceRequest++;
        // Observe accepts a frame only when its event id and generation match the armed cycle; any
        // other frame returns here after being counted.
        if (!ReferenceEquals(sender, _simConnect)
            || !TelemetryFrame.Observe(
                data.uEventID,
                _runtimeConnectionGeneration,
                timestamp)
        ) return;
        _lastFrameSample = (
            double.IsFinite(data.fFrameRate) ? data.fFrameRate : -1.0,
            double.IsFinite(data.fSimSpeed) ? data.fSimSpeed : -1.0,
            timestamp
        );
        DispatchFrameTriggeredTelemetry();
    }

    /// <summary>
    /// Sends the telemetry data request for the cycle that Dispatch releases. With abandonFrame,
    /// the cycle is marked abandoned and sent as it stands, without a matching frame. The Frame
    /// subscription is removed first, and a failure there is only reported. If the data request
    /// throws, the gate id is cancelled, the trigger is reset and the exception is rethrown.
    /// </summary>
    private static void DispatchFrameTriggeredTelemetry(bool abandonFrame = false)
    {
        if (_simConnect is null)
        {
            return;
        }
        if (abandonFrame)
        {
            TelemetryFrame.AbandonFrame(Stopwatch.GetTimestamp());
        }
        var cycle = abandonFrame ? TelemetryFrame.Current : TelemetryFrame.Dispatch(Stopwatch.GetTimestamp());
        if (cycle is null)
        {
            return;
        }
        try
        {
            _simConnect.UnsubscribeFromSystemEvent((DataRequest)cycle.Id);
        }
        catch (Exception exception)
        {
            ReportOptionalDiagnosticFailure(exception);
        }
        try
        {
            _lastTelemetryCall = (cycle.Id, Stopwatch.GetTimestamp());
            // The trigger records the same tick value as _lastTelemetryCall, so both refer to one
            // issue time.
            TelemetryFrame.RecordDataCall(_lastTelemetryCall.Value.IssuedTicks);
            _simConnect.RequestDataOnSimObject(
                (DataRequest)cycle.Id,
                DataDefinition.Telemetry,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0
            );
        }
        catch
        {
            _telemetryGate.Cancel(cycle.Id);
            TelemetryFrame.Reset();
            throw;
        }
    }

    static void OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT data)
    {
        if (data.uEventID == (uint)SystemEvent.ApproachPause)
        {
            if (!ReferenceEquals(sender, _simConnect))
            {
                return;
            }
            // The generation advances on every change, including the first event. For example,
            // flags going null→0 raise it to 1, 0→0 leave it there, and 0→4 raise it to 2.
            if (_approachPauseFlags != data.dwData)
            {
                _approachPauseGeneration++;
            }
            _approachPauseFlags = data.dwData;
            // A nonzero flag sends a cycle that is armed but not yet sent without waiting for a
            // frame, then clears the trigger and the frame counters.
            if (data.dwData != 0)
            {
                var cycle = TelemetryFrame.Current;
                if (cycle is not null && !cycle.Sent.HasValue)
                {
                    DispatchFrameTriggeredTelemetry(abandonFrame: true);
                }
                TelemetryFrame.Reset();
                _lastFrameSample = null;
                _frameEventsSinceRequest = 0;
            }
        }
        else if (data.uEventID == (uint)SystemEvent.Pause)
        {
            // Pause events are applied without a sender check.
            _simPaused = data.dwData != 0;
        }
    }

    /// <summary>
    /// Routes replies by request id, and the order of checks matters. AutomaticFma comes first,
    /// then the telemetry gate range, then the FSLabs range (which ends where telemetry ids begin),
    /// then navigation and universal diagnostics, and finally the fixed telemetry id.
    /// </summary>
    static void OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
    {
        if (data.dwRequestID == (uint)DataRequest.AutomaticFma)
        {
            // The conditions are checked again at arrival, so a reply that lands after the
            // aircraft identity or adapter changed is dropped; there is no sender check here.
            if (!_identityRefreshPending
                && _stableAdapterHint == "fbw_a32nx")
            {
                try
                {
                    _latestAutomaticFma =
                        (AutomaticFmaData)data.dwData[0];
                    _automaticFmaIdentityGeneration =
                        _aircraftIdentityGeneration;
                    _automaticFmaObservedUtc = DateTime.UtcNow;
                    _automaticFmaObservedTimestamp =
                        Stopwatch.GetTimestamp();
                    _automaticFmaObservedAtUtc =
                        _automaticFmaObservedUtc.ToString(
                            "O",
                            CultureInfo.InvariantCulture
                        );
                    _automaticFmaSequence++;
                    _hasAutomaticFma = true;
                }
                catch (Exception exception)
                {
                    // A failed cast marks the FMA snapshot as absent, but the previous data and
                    // sequence number stay in place.
                    _hasAutomaticFma = false;
                    ReportOptionalDiagnosticFailure(exception);
                }
            }
            return;
        }

        if (TelemetryRequestGate.InRange(data.dwRequestID))
        {
            // Only replies from the current session, for the telemetry definition and with no
            // flags set, are forwarded.
            if (!ReferenceEquals(sender, _simConnect)
                || data.dwDefineID != (uint)DataDefinition.Telemetry
                || data.dwFlags != 0)
            {
                return;
            }
            long receivedAt = Stopwatch.GetTimestamp();
            // Accept yields the status and issue time that travel in the payload alongside the
            // request id.
            var provenance = _telemetryGate.Accept(
                data.dwRequestID,
                _runtimeConnectionGeneration,
                receivedAt
            );
            var bytes = BuildPayload(
                (TelemetryData)data.dwData[0],
                receivedAt,
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                (data.dwRequestID, provenance.Status, provenance.Issued)
            );
            SendUdp(bytes);
            return;
        }
        if (data.dwRequestID >= FslabsFcuRequestGate.FirstRequestId
            && data.dwRequestID < TelemetryRequestGate.FirstId)
        {
            // Stored only if the gate still accepts the id for the current connection and identity
            // generations and capture is still allowed. The profile generation is stamped
            // alongside the data.
            if (FslabsFcuGate.Accept(
                    data.dwRequestID,
                    _runtimeConnectionGeneration,
                    _aircraftIdentityGeneration
                ) && FslabsFcuCaptureAllowed())
            {
                try
                {
                    _latestFslabsFcu =
                        (FslabsFcuDiagnosticsData)data.dwData[0];
                    _fslabsFcuIdentityGeneration =
                        _aircraftIdentityGeneration;
                    _fslabsFcuProfileGeneration =
                        FslabsFcuGate.ProfileGeneration;
                    _fslabsFcuObservedUtc = DateTime.UtcNow;
                    _fslabsFcuObservedTimestamp =
                        Stopwatch.GetTimestamp();
                    _fslabsFcuObservedAtUtc =
                        _fslabsFcuObservedUtc.ToString(
                            "O",
                            CultureInfo.InvariantCulture
                        );
                    _fslabsFcuSequence++;
                    _hasFslabsFcu = true;
                }
                catch (Exception exception)
                {
                    _hasFslabsFcu = false;
                    ReportOptionalDiagnosticFailure(exception);
                }
            }
            return;
        }
        if (data.dwRequestID == (uint)DataRequest.NavigationDiagnostics)
        {
            // Navigation and universal replies are stored without a sender check or try block, so
            // a cast failure propagates to the caller.
            _latestNavigationDiagnostics = (NavigationDiagnosticsData)data.dwData[0];
            _navigationDiagnosticsSequence++;
            _navigationDiagnosticsObservedAtUtc = DateTime.UtcNow.ToString(
                "O",
                CultureInfo.InvariantCulture
            );
            _hasNavigationDiagnostics = true;
            return;
        }
        if (data.dwRequestID == (uint)DataRequest.UniversalApDiagnostics)
        {
            _latestUniversalApDiagnostics =
                (UniversalApDiagnosticsData)data.dwData[0];
            _universalApSequence++;
            _universalApObservedAtUtc =
                DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            _hasUniversalApDiagnostics = true;
            return;
        }
        // What remains is the fallback one-shot telemetry reply; it is forwarded through the same
        // filters as frame-triggered replies but without the request provenance tuple.
        if (data.dwRequestID != (uint)DataRequest.Telemetry)
        {
            return;
        }
        if (!ReferenceEquals(sender, _simConnect)
            || data.dwDefineID != (uint)DataDefinition.Telemetry
            || data.dwFlags != 0)
        {
            return;
        }
        var payload = (TelemetryData)data.dwData[0];
        SendUdp(BuildPayload(payload, Stopwatch.GetTimestamp(), DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)));
    }
}
