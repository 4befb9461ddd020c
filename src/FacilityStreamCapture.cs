/*
 * Fetches one airport's facility records over its own SimConnect connection and keeps bounded,
 * redacted diagnostics about each native callback. Run opens the connection and pumps dispatch
 * until the simulator's open message selects a FacilityLayout. It then registers that layout's
 * fields, requests the airport, and pumps again until completion, a failure or one shared
 * deadline. OnDispatch checks each message header and stores airport, runway, start and pavement
 * records. On its first exception it stores the error and sets the completion event, which ends
 * both loops. DiagnosticsSnapshot and the self-tests read the same instance fields, so an instance
 * holds the state of one request.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;

internal sealed class FacilityStreamCapture : IDisposable
{
    /// <summary>
    /// Both ids are 101. RequestId is compared with the dword at offset 12 of incoming messages, so
    /// only messages carrying it count as records or completion.
    /// </summary>
    const uint DefinitionId = 101, RequestId = 101;
    /// <summary>
    /// Facility data messages put the size at 0, the message id at 8, the request id at 12, the
    /// unique and parent ids at 16 and 20, the record type at 24, the item index at 32 and the list
    /// size at 36. The record body starts after these 40 bytes, and every body size below excludes
    /// them.
    /// </summary>
    const int HeaderBytes = 40;
    /// <summary>
    /// Record type codes read from header offset 24; FacilityTypeName and the parse branch in
    /// OnDispatch use them, and any other code gets no type name.
    /// </summary>
    const int TypeAirport = 0, TypeRunway = 1, TypeStart = 2, TypePavement = 23;
    /// <summary>
    /// One delegate is kept in a field and passed to every CallDispatch pump, so the same reachable
    /// instance serves the whole capture instead of a new delegate per call.
    /// </summary>
    readonly FacilityNative.DispatchProc _callback;
    /// <summary>
    /// Set by OnDispatch on the completion message or on the first callback failure. Both Run loops
    /// stop on it, and once it is set every later callback is only summarized and ignored.
    /// </summary>
    readonly ManualResetEventSlim _done = new(false);
    readonly FacilityCaptureLifecycle _lifecycle;
    IntPtr _handle;
    /// <summary>
    /// First exception raised inside OnDispatch. Run rethrows it wrapped as
    /// facility_callback_failed, and ValidateComplete refuses to pass while it is set.
    /// </summary>
    Exception? _callbackError;
    AirportRaw? _airport;
    readonly List<RunwayRaw> _runways = [];
    readonly List<StartRaw> _starts = [];
    /// <summary>
    /// Counts pavement children per parent unique id, so the first and second pavement under one
    /// runway get ordinals 1 and 2.
    /// </summary>
    readonly Dictionary<uint, int> _pavementOrdinals = [];
    /// <summary>
    /// At most eight callback summaries are held; when full, the oldest is evicted first.
    /// </summary>
    const int CallbackDiagnosticCap = 8;
    /// <summary>
    /// Bounds the hex capture at 64 bytes, which is 128 hex characters, and is reused as the length
    /// cap for sanitized tokens in SafeStatusToken.
    /// </summary>
    const int CallbackHexPrefixMaxBytes = 64;
    readonly List<Dictionary<string, object>> _callbackDiagnostics = new(CallbackDiagnosticCap);
    /// <summary>
    /// Summary of the callback now running inside OnDispatch, or null between callbacks or when the
    /// summary could not be built. OnDispatch clears it in finally, so RecordFailure called from
    /// outside a callback leaves retained summaries untouched.
    /// </summary>
    Dictionary<string, object>? _currentCallbackDiagnostic;
    /// <summary>
    /// Copy of the first failing callback's summary, held apart from the ring so it survives after
    /// eight later callbacks evict the original. Any later failure only increments
    /// _callbackFailuresAfterFirst.
    /// </summary>
    Dictionary<string, object>? _firstFailureCallback;
    string? _firstFailureUnavailableReason;
    int _callbackFailuresAfterFirst;
    /// <summary>
    /// Stopwatch timestamp taken just before the facility request. Zero means no request was made,
    /// which DiagnosticsSnapshot reports as null and "not_requested".
    /// </summary>
    long _requestMonotonicTicks;
    /// <summary>
    /// _safeCallsiteId names the step now running and is overwritten as Run and OnDispatch
    /// progress; RecordFailure freezes its value into _failureCallsiteId at the first failure.
    /// </summary>
    string _connectionState = "not_open", _safeCallsiteId = "facility_connection_open";
    long? _failureMonotonicTicks, _teardownMonotonicTicks;
    string? _failureCallsiteId, _exceptionType, _innerExceptionType;
    /// <summary>
    /// Emitted counts every summary begun. Dropped counts ring evictions plus summaries that failed
    /// to build. High water is the most ever held at once, which can reach the cap of eight.
    /// </summary>
    int _diagnosticCallbacksEmitted, _diagnosticCallbacksDropped, _diagnosticCallbacksHighWater;
    bool _requestInFlight, _requestAttempted;
    int? _requestStatus;
    uint? _requestPacketId;
    int? _requestPacketIdStatus;
    string? _requestPacketIdObservationError;
    bool _quitSeen, _teardownStarted, _callbackAfterTeardown;
    /// <summary>
    /// A fresh GUID per instance, so diagnostics from separate captures stay apart;
    /// FirstFailureRetentionSelfTest checks that four instances yield four ids.
    /// </summary>
    internal string ConnectionId { get; } = Guid.NewGuid().ToString();
    /// <summary>
    /// Stays "unavailable" until OnDispatch parses the simulator's open message and replaces it.
    /// </summary>
    internal Dictionary<string, object> RuntimeOpenIdentity { get; private set; } = new() {
        ["status"] = "unavailable", ["reason"] = "facility_open_callback_not_observed" };
    FacilityLayout? _layout;
    /// <summary>
    /// Reason given by FacilityLayout.Select when it picks no layout; LayoutSnapshot reports it,
    /// and it stays facility_open_callback_not_observed until an open message arrives.
    /// </summary>
    string _layoutReason = "facility_open_callback_not_observed";
    bool _openObserved;
    bool _disposed;
    internal Dictionary<string, object> LayoutSnapshot() => _layout?.Snapshot() ??
        FacilityLayout.Unselected(_layoutReason);
    /// <summary>
    /// Unique ids of every admitted facility record. A repeated id, or more than 257 ids (one
    /// airport plus 128 plus 128), fails the callback.
    /// </summary>
    readonly HashSet<uint> _recordIds = [];
    /// <summary>
    /// Construction only stores the lifecycle counters and binds the callback; no connection exists
    /// until Run opens one.
    /// </summary>
    internal FacilityStreamCapture(FacilityCaptureLifecycle lifecycle)
    {
        _lifecycle = lifecycle;
        _callback = OnDispatch;
    }

    /// <summary>
    /// The definition's field list comes entirely from the layout chosen from the simulator's open
    /// message.
    /// </summary>
    internal static IReadOnlyList<string> DefinitionFields(FacilityLayout layout) => layout.Fields;

    /// <summary>
    /// Runs synchronously on the calling thread: native callbacks arrive inside each CallDispatch
    /// call on this thread, so no locking is used. The returned lists are the instance's own lists.
    /// On any failure the state stays in place for DiagnosticsSnapshot and RecordFailure.
    /// </summary>
    internal (AirportRaw Airport, List<RunwayRaw> Runways, List<StartRaw> Starts) Run(string icao, int timeoutSeconds)
    {
        _connectionState = "opening";
        _safeCallsiteId = "facility_connection_open";
        // Opened with no window, user event or event handle, so messages are picked up only by
        // polling CallDispatch below.
        var openRc = FacilityNative.SimConnect_Open(out _handle, "ACARS passive runway diagnostics", IntPtr.Zero, 0, IntPtr.Zero, 0);
        // The lifecycle sees the raw return code before Check throws, so a failed open is still
        // counted.
        _lifecycle.OpenAttempted(openRc);
        Check(openRc);
        _connectionState = "awaiting_simconnect_open";
        // One deadline covers both the open wait and the request wait, and a timeoutSeconds below
        // 1 is raised to 1. Example: 10 seconds with a Frequency of 10,000,000 puts the deadline
        // 100,000,000 ticks ahead.
        var deadline = Stopwatch.GetTimestamp() + Math.Max(1, timeoutSeconds) * Stopwatch.Frequency;
        _safeCallsiteId = "facility_simulator_identity";
        // Ends once the open message arrives, a callback has failed and set _done, or the deadline
        // passes; the 50 ms sleep happens only while still waiting.
        while (!_openObserved && !_done.IsSet && Stopwatch.GetTimestamp() < deadline) {
            var dispatchRc = FacilityNative.SimConnect_CallDispatch(_handle, _callback, IntPtr.Zero);
            _lifecycle.DispatchReturned(dispatchRc);
            Check(dispatchRc);
            if (!_openObserved && !_done.IsSet) Thread.Sleep(50);
        }
        // A quit or exception message during the open wait ends up here, because OnDispatch stored
        // it and set _done.
        if (_callbackError is not null) {
            _failureMonotonicTicks ??= Stopwatch.GetTimestamp();
            throw new InvalidOperationException("facility_callback_failed", _callbackError);
        }
        // The first exception means no open message came before the deadline. The second means one
        // came but Select chose no layout, with its reason left in _layoutReason.
        if (!_openObserved) throw new InvalidDataException("facility_simulator_identity_unavailable");
        if (_layout is null) throw new InvalidDataException("facility_simulator_version_unproven");
        _connectionState = "open";
        var fields = DefinitionFields(_layout);
        _safeCallsiteId = "facility_definition_register";
        _lifecycle.DefinitionStarted(fields.Count);
        // Every field is added to the definition before the request. A failing add throws through
        // Check, and the request is then never sent.
        foreach (var f in fields) {
            Check(FacilityNative.SimConnect_AddToFacilityDefinition(_handle, DefinitionId, f));
            _lifecycle.DefinitionFieldRegistered();
        }
        _safeCallsiteId = "facility_request_dispatch";
        // The timestamp and the attempted flag are set before the native call, so a rejected
        // request still shows as attempted with its start time.
        _requestMonotonicTicks = Stopwatch.GetTimestamp();
        _requestAttempted = true;
        // Requests the airport by icao with an empty region string, under the definition just
        // built.
        var requestRc = FacilityNative.SimConnect_RequestFacilityData(_handle, DefinitionId, RequestId, icao, string.Empty);
        _requestStatus = requestRc;
        _lifecycle.FacilityRequestReturned(requestRc);
        Check(requestRc);
        // Best effort: a failing or throwing packet-id query is recorded and never aborts the run.
        TryCaptureRequestPacketId();
        _requestInFlight = true;
        _connectionState = "request_in_flight";
        // Unlike the open loop, this one sleeps after every pump; completion or failure is seen
        // only through _done at the next check.
        while (!_done.IsSet && Stopwatch.GetTimestamp() < deadline) {
            _safeCallsiteId = "facility_callback_dispatch";
            var dispatchRc = FacilityNative.SimConnect_CallDispatch(_handle, _callback, IntPtr.Zero);
            _lifecycle.DispatchReturned(dispatchRc);
            Check(dispatchRc);
            Thread.Sleep(50);
        }
        // A stored callback failure takes precedence over a timeout, because a failure also sets
        // _done.
        if (_callbackError is not null) {
            _requestInFlight = false;
            _failureMonotonicTicks ??= Stopwatch.GetTimestamp();
            throw new InvalidOperationException("facility_callback_failed", _callbackError);
        }
        // Reached only if neither a completion message nor a failure arrived before the shared
        // deadline.
        if (!_done.IsSet) throw new TimeoutException("facility_timeout");
        _safeCallsiteId = "facility_completion";
        _requestInFlight = false;
        _connectionState = "request_completed";
        // Completion alone is not accepted; ValidateComplete also checks the airport identity and
        // list consistency.
        ValidateComplete(icao);
        return (_airport!, _runways, _starts);
    }

    /// <summary>
    /// Stamps the failure time and callsite only on the first call, while the exception type names
    /// are overwritten by each call. Inside a callback it also writes the exception into that
    /// callback's summary. Any error here is swallowed, so diagnostics never replace the exception
    /// the caller is handling.
    /// </summary>
    internal void RecordFailure(Exception exception)
    {
        try {
            _failureMonotonicTicks ??= Stopwatch.GetTimestamp();
            _exceptionType = SafeExceptionType(exception);
            _innerExceptionType = exception.InnerException is null ? null : SafeExceptionType(exception.InnerException);
            _failureCallsiteId ??= _safeCallsiteId;
            if (_currentCallbackDiagnostic is not null) {
                _currentCallbackDiagnostic["exception_type"] = _exceptionType;
                _currentCallbackDiagnostic["inner_exception_type"] = _innerExceptionType;
                _currentCallbackDiagnostic["exception_message"] = SafeExceptionMessage(exception);
                _currentCallbackDiagnostic["exception_hresult"] = exception.HResult;
                _currentCallbackDiagnostic["safe_callsite_id"] = _failureCallsiteId;
                _currentCallbackDiagnostic["validation_result"] = "failed";
                // Example: a callback at 1,000,000 ticks and a failure at 1,500,000 with a
                // Frequency of 10,000,000 give 50 ms.
                var callbackTicks = Convert.ToInt64(_currentCallbackDiagnostic["callback_monotonic_ticks"], CultureInfo.InvariantCulture);
                _currentCallbackDiagnostic["callback_to_failure_ms"] =
                    ElapsedBetweenMs(callbackTicks, _failureMonotonicTicks.Value);
            }
        }
        catch
        {
            // Diagnostic-only path: the original request and acquisition error remain controlling.
        }
    }

    /// <summary>
    /// Builds a new dictionary on each call, reading the live fields at that moment. Callback
    /// summaries and the first failure are copied into fresh dictionaries, so callbacks after the
    /// snapshot do not change it. Values not observed stay null rather than being left out, and raw
    /// payloads are never included.
    /// </summary>
    internal Dictionary<string, object> DiagnosticsSnapshot(string icao, string stage,
        Dictionary<string, object> mainConnectionAtRequest)
    {
        var failure = _failureMonotonicTicks;
        return new() {
            ["schema"] = "acars_v2.msfs_facilitydata_native_callback_diagnostics.v1",
            ["request_uuid_correlation"] = "source_result_request_uuid",
            ["facility_query_id"] = RequestId,
            ["facility_define_id"] = DefinitionId,
            ["facility_request_kind"] = "facility_data",
            ["facility_request_target_type"] = "airport",
            ["facility_request_target_icao"] = icao,
            ["capture_stage"] = stage,
            ["facility_query_start_monotonic_ticks"] = _requestMonotonicTicks == 0 ? null : _requestMonotonicTicks,
            ["facility_query_end_monotonic_ticks"] = Stopwatch.GetTimestamp(),
            ["request_monotonic_ticks"] = _requestMonotonicTicks == 0 ? null : _requestMonotonicTicks,
            ["request_monotonic_frequency_hz"] = Stopwatch.Frequency,
            ["facility_request_attempted"] = _requestAttempted,
            ["facility_request_status"] = _requestStatus,
            ["facility_request_packet_id"] = _requestPacketId,
            ["facility_request_packet_id_status"] = _requestPacketIdStatus,
            ["facility_request_packet_id_observation_error_type"] = _requestPacketIdObservationError,
            ["facility_connection_id"] = ConnectionId,
            ["request_in_flight"] = _requestInFlight,
            ["facility_connection_state_at_request"] = _requestMonotonicTicks == 0 ? "not_requested" : "open",
            ["connection_state_at_request"] = _requestMonotonicTicks == 0 ? "not_requested" : "open",
            ["main_simconnect_state_at_request"] = SafeStatus(mainConnectionAtRequest),
            ["simulator_session_state_at_request"] = "not_observed_by_facility_connector",
            ["facility_connection_state_at_result"] = _connectionState,
            ["quit_seen"] = _quitSeen,
            ["disconnect_seen"] = null,
            ["disconnect_observation"] = "no_disconnect_callback_in_facility_dispatch_contract",
            ["teardown_started"] = _teardownStarted,
            ["teardown_monotonic_ticks"] = _teardownMonotonicTicks,
            ["request_to_teardown_ms"] = _requestMonotonicTicks > 0 && _teardownMonotonicTicks is not null
                ? ElapsedBetweenMs(_requestMonotonicTicks, _teardownMonotonicTicks.Value) : null,
            ["callback_after_teardown"] = _callbackAfterTeardown,
            ["callback_cap"] = CallbackDiagnosticCap,
            ["callback_count_total"] = _lifecycle.CallbackInvocationCount,
            ["callback_summaries_emitted"] = _diagnosticCallbacksEmitted,
            ["callback_summaries_retained"] = _callbackDiagnostics.Count,
            ["callback_summaries_dropped"] = _diagnosticCallbacksDropped,
            ["callback_summaries_high_water"] = _diagnosticCallbacksHighWater,
            ["callback_overflow_policy"] = "retain_last_n_in_callback_order",
            ["callback_events"] = _callbackDiagnostics.Select(item => new Dictionary<string, object>(item)).ToArray(),
            ["first_failure_callback"] = _firstFailureCallback is null
                ? null : new Dictionary<string, object>(_firstFailureCallback),
            ["first_failure_unavailable_reason"] = _firstFailureUnavailableReason,
            ["callback_failures_after_first"] = _callbackFailuresAfterFirst,
            ["failure_monotonic_ticks"] = failure,
            ["request_to_failure_ms"] = _requestMonotonicTicks > 0 && failure is not null
                ? ElapsedBetweenMs(_requestMonotonicTicks, failure.Value) : null,
            ["failure_stage"] = _failureCallsiteId ?? _safeCallsiteId,
            ["exception_type"] = _exceptionType,
            ["inner_exception_type"] = _innerExceptionType,
            ["safe_callsite_id"] = _failureCallsiteId ?? _safeCallsiteId,
            ["raw_payload_retained"] = false
        };
    }

    /// <summary>
    /// Takes the caller's main-connection "status" only when it is a string and returns it
    /// sanitized; a missing or non-string status gives null.
    /// </summary>
    static string? SafeStatus(Dictionary<string, object> identity) =>
        identity.TryGetValue("status", out var value) && value is string status ? SafeStatusToken(status) : null;
    /// <summary>
    /// Each run of characters outside letters, digits and underscore becomes one underscore, then
    /// the result is cut to 64 characters. Example: "not ready (3)" becomes "not_ready_3_".
    /// </summary>
    internal static string? SafeStatusToken(string value) {
        var cleaned = Regex.Replace(value, "[^a-zA-Z0-9_]+", "_");
        return cleaned[..Math.Min(cleaned.Length, CallbackHexPrefixMaxBytes)];
    }
    /// <summary>
    /// Uses the short type name, sanitized, so a generic name such as "List`1" becomes "List_1".
    /// </summary>
    static string? SafeExceptionType(Exception exception) => SafeStatusToken(exception.GetType().Name);
    static string? SafeExceptionMessage(Exception exception) {
        // User-profile paths are redacted first, then key=value secrets. The 120-character cut
        // comes after redaction, so the markers count toward it. Example: "token=abc123, x"
        // becomes "[REDACTED], x", and "Authorization: Bearer abc123" becomes "[REDACTED]".
        var redacted = Regex.Replace(exception.Message ?? "",
            @"(?i)(?:[a-z]:\\(?:users|documents and settings)\\[^\s]+|/(?:home|users|root)/[^\s]+)", "[REDACTED_PATH]");
        // Case-insensitive and anchored at a word start: it consumes the key, the ":" or "="
        // separator, an optional "bearer" word and the value up to whitespace, a comma or a
        // semicolon.
        redacted = Regex.Replace(redacted,
            @"(?i)\b(?:authorization|bearer|password|token|cookie|api[_-]?key|secret)\s*[:=]\s*(?:bearer\s+)?[^\s,;]+", "[REDACTED]");
        return redacted[..Math.Min(120, redacted.Length)];
    }
    /// <summary>
    /// Converts a tick difference to milliseconds, clamped at zero so an end before the start gives
    /// 0. Example: 25,000,000 ticks at 10,000,000 Hz is 2500 ms.
    /// </summary>
    static double ElapsedBetweenMs(long start, long end) =>
        Math.Max(0, (end - start) * 1000.0 / Stopwatch.Frequency);
    /// <summary>
    /// A negative status is kept but leaves the packet id null, and an exception keeps only its
    /// type name, so this method never throws.
    /// </summary>
    void TryCaptureRequestPacketId()
    {
        try {
            var status = FacilityNative.SimConnect_GetLastSentPacketID(_handle, out var packetId);
            _requestPacketIdStatus = status;
            if (status >= 0) _requestPacketId = packetId;
        } catch (Exception exception) { _requestPacketIdObservationError = SafeExceptionType(exception); }
    }

    /// <summary>
    /// Appends one summary for the current callback to the ring of eight and makes it the current
    /// summary. It records a hex prefix and whatever header fields the buffer size allows. A failed
    /// read marks the item instead of discarding it.
    /// </summary>
    Dictionary<string, object> BeginCallbackDiagnostic(IntPtr data, uint cbData, long callbackTicks)
    {
        _diagnosticCallbacksEmitted++;
        // Eviction example: 32 callbacks leave the last eight summaries with 24 dropped, which the
        // self-test checks.
        if (_callbackDiagnostics.Count == CallbackDiagnosticCap) {
            _callbackDiagnostics.RemoveAt(0);
            _diagnosticCallbacksDropped++;
        }
        // Every key exists from the start, null where unknown, so later code can set or read any
        // key directly and each callback serializes with the same shape.
        var item = new Dictionary<string, object> {
            ["callback_received"] = true,
            ["callback_received_at_utc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["callback_sequence"] = _lifecycle.CallbackInvocationCount,
            ["callback_monotonic_ticks"] = callbackTicks,
            ["callback_monotonic"] = callbackTicks,
            ["request_to_callback_ms"] = _requestMonotonicTicks > 0
                ? ElapsedBetweenMs(_requestMonotonicTicks, callbackTicks) : null,
            ["callback_dispatcher_type"] = "FacilityNative.DispatchProc",
            ["facility_connection_state_at_callback"] = _connectionState,
            ["callback_data_size_bytes"] = cbData,
            ["request_in_flight_at_callback"] = _requestInFlight,
            ["declared_size_bytes"] = null,
            ["callback_message_id"] = null,
            ["message_id_raw"] = null,
            ["callback_message_id_enum_name"] = null,
            ["payload_present"] = cbData > 12,
            ["payload_runtime_type"] = "unclassified_simconnect_receive",
            ["payload_size_bytes"] = null,
            ["facility_payload_type_raw"] = null,
            ["facility_payload_type_name"] = null,
            ["facility_payload_body_size_bytes"] = null,
            ["record_count"] = null,
            ["callback_record_count"] = null,
            ["expected_payload_type"] = null,
            ["expected_record_size_bytes"] = null,
            ["unique_request_id"] = null,
            ["parent_unique_request_id"] = null,
            ["item_index"] = null,
            ["list_size"] = null,
            ["validation_stage"] = "callback_header",
            ["validation_result"] = "pending",
            ["exception_type"] = null,
            ["inner_exception_type"] = null,
            ["safe_callsite_id"] = null,
            ["callback_after_teardown"] = _teardownStarted,
            ["raw_payload_retained"] = false,
            ["hex_capture_status"] = "UNAVAILABLE",
            ["hex_capture_reason"] = "not_attempted",
            ["hex_prefix"] = null,
            ["exception_message"] = null,
            ["exception_hresult"] = null
        };
        _callbackDiagnostics.Add(item);
        _diagnosticCallbacksHighWater = Math.Max(_diagnosticCallbacksHighWater, _callbackDiagnostics.Count);
        _currentCallbackDiagnostic = item;
        try {
            // A null buffer or a zero size leaves the hex prefix null with a reason instead of
            // attempting a copy.
            if (data == IntPtr.Zero || cbData == 0) {
                item["hex_capture_status"] = "UNAVAILABLE";
                item["hex_capture_reason"] = data == IntPtr.Zero ? "null_callback_buffer" : "empty_received_buffer";
            } else {
                // Copies at most 64 bytes. Example: cbData 44 gives 88 hex characters, and cbData
                // 308 gives 64 bytes, which is 128 characters.
                var captureBytes = (int)Math.Min((uint)CallbackHexPrefixMaxBytes, cbData);
                var bounded = new byte[captureBytes];
                try {
                    Marshal.Copy(data, bounded, 0, captureBytes);
                    item["hex_prefix"] = Convert.ToHexString(bounded).ToLowerInvariant();
                    item["hex_capture_status"] = "CAPTURED";
                    item["hex_capture_reason"] = null;
                } catch (Exception exception) {
                    item["hex_capture_status"] = "UNAVAILABLE";
                    item["hex_capture_reason"] = SafeExceptionType(exception);
                }
            }
            // The declared size comes from offset 0. With a null buffer and a nonzero size this
            // read throws, and the outer catch sets metadata_read_failed.
            if (cbData >= 4) item["declared_size_bytes"] = Marshal.ReadInt32(data, 0);
            if (cbData >= 12) {
                var id = Marshal.ReadInt32(data, 8);
                item["callback_message_id"] = id;
                item["message_id_raw"] = id;
                item["callback_message_id_enum_name"] = MessageIdName(id);
                item["payload_runtime_type"] = PayloadRuntimeType(id);
                // Subtracts the three header dwords in long arithmetic. Example: cbData 44 gives
                // 32.
                item["payload_size_bytes"] = Math.Max(0, (long)cbData - sizeof(int) * 3);
                // Exception messages carry three dwords at offsets 12, 16 and 20; they are read
                // only when both the buffer and the declared size reach 24.
                if (id == FacilityNative.SimConnectRecvIdException && cbData >= 24 &&
                    (int)(item["declared_size_bytes"] ?? 0) >= 24) {
                    item["dwException"] = Marshal.ReadInt32(data, 12);
                    item["dwSendID"] = Marshal.ReadInt32(data, 16);
                    item["dwIndex"] = Marshal.ReadInt32(data, 20);
                }
                // Message id 28 is facility data. Its header fields are copied here, so the
                // summary has them even when OnDispatch rejects the message before reading them.
                // Example: a declared size of 116 gives a body of 76 bytes.
                if (id == 28 && cbData >= HeaderBytes + 4 &&
                    (int)(item["declared_size_bytes"] ?? 0) >= HeaderBytes + 4) {
                    var type = Marshal.ReadInt32(data, 24);
                    var count = (uint)Marshal.ReadInt32(data, 36);
                    item["facility_payload_type_raw"] = type;
                    item["facility_payload_type_name"] = FacilityTypeName(type);
                    item["facility_payload_body_size_bytes"] =
                        Math.Max(0, (int)item["declared_size_bytes"] - HeaderBytes);
                    item["record_count"] = count;
                    item["callback_record_count"] = count;
                    item["unique_request_id"] = (uint)Marshal.ReadInt32(data, 16);
                    item["parent_unique_request_id"] = (uint)Marshal.ReadInt32(data, 20);
                    item["item_index"] = (uint)Marshal.ReadInt32(data, 32);
                    item["list_size"] = count;
                }
            }
        } catch {
            // Fields already written stay in the item, and the flag marks that the rest are
            // missing.
            item["metadata_read_failed"] = true;
        }
        return item;
    }

    /// <summary>
    /// Maps known message ids to names, with 28 and 29 as literal codes; any other id gives null.
    /// </summary>
    static string? MessageIdName(int messageId) => messageId switch {
        FacilityNative.SimConnectRecvIdException => "SIMCONNECT_RECV_ID_EXCEPTION",
        FacilityNative.SimConnectRecvIdOpen => "SIMCONNECT_RECV_ID_OPEN",
        FacilityNative.SimConnectRecvIdQuit => "SIMCONNECT_RECV_ID_QUIT",
        28 => "SIMCONNECT_RECV_ID_FACILITY_DATA",
        29 => "SIMCONNECT_RECV_ID_FACILITY_DATA_END",
        _ => null
    };

    /// <summary>
    /// Same ids mapped to receive-structure names; the fallback equals the default set in
    /// BeginCallbackDiagnostic.
    /// </summary>
    static string PayloadRuntimeType(int messageId) => messageId switch {
        FacilityNative.SimConnectRecvIdException => "SIMCONNECT_RECV_EXCEPTION",
        FacilityNative.SimConnectRecvIdOpen => "SIMCONNECT_RECV_OPEN",
        FacilityNative.SimConnectRecvIdQuit => "SIMCONNECT_RECV_QUIT",
        28 => "SIMCONNECT_RECV_FACILITY_DATA",
        29 => "SIMCONNECT_RECV_FACILITY_DATA_END",
        _ => "unclassified_simconnect_receive"
    };
    /// <summary>
    /// Gives names only to the four record types this class parses; other codes give null.
    /// </summary>
    static string? FacilityTypeName(int type) => type switch {
        TypeAirport => "AIRPORT", TypeRunway => "RUNWAY", TypeStart => "START",
        TypePavement => "PAVEMENT", _ => null
    };

    /// <summary>
    /// Updates _safeCallsiteId even when no summary exists, and that value is what RecordFailure
    /// freezes as the failure callsite.
    /// </summary>
    void SetDiagnosticStage(string stage, string validationResult = "pending")
    {
        // Diagnostics are best-effort and cannot turn a successful acquisition
        // into a failure.
        try {
            _safeCallsiteId = stage;
            if (_currentCallbackDiagnostic is not null) {
                _currentCallbackDiagnostic["validation_stage"] = stage;
                _currentCallbackDiagnostic["validation_result"] = validationResult;
                _currentCallbackDiagnostic["safe_callsite_id"] = stage;
            }
        } catch {
            // Ignore observability failures.
        }
    }

    /// <summary>
    /// A summary that throws while being built counts as dropped, and the callback proceeds with no
    /// current summary.
    /// </summary>
    Dictionary<string, object>? TryBeginCallbackDiagnostic(IntPtr data, uint cbData, long callbackTicks)
    {
        try { return BeginCallbackDiagnostic(data, cbData, callbackTicks); }
        catch { _diagnosticCallbacksDropped++; return null; }
    }

    /// <summary>
    /// Keeps a field-limited copy of the first failing callback's summary for the life of the
    /// instance.
    /// </summary>
    void RetainFirstCallbackFailure(Exception exception)
    {
        try {
            // Once either a first failure or its unavailability reason is stored, every later call
            // only counts.
            if (_firstFailureCallback is not null || _firstFailureUnavailableReason is not null) {
                _callbackFailuresAfterFirst++;
                return;
            }
            // With no live summary there is nothing to copy. The reason is recorded, and that also
            // closes retention for later failures.
            if (_currentCallbackDiagnostic is not { } item) {
                _firstFailureUnavailableReason = "callback_summary_unavailable";
                return;
            }
            // Returns null for keys found only on some summaries, such as dwException, which
            // exists only on exception messages.
            object? Field(string name) => item.TryGetValue(name, out var value) ? value : null;
            // Copies named header and size fields but not hex_prefix or exception_message, so no
            // raw bytes or message text reach this record.
            _firstFailureCallback = new() {
                ["schema"] = "acars_v2.msfs_facilitydata_first_failure.v1",
                ["request_uuid_correlation"] = "source_result_request_uuid",
                ["facility_query_id"] = RequestId,
                ["facility_connection_id"] = ConnectionId,
                ["callback_sequence"] = Field("callback_sequence"),
                ["failure_stage"] = Field("validation_stage") ?? _safeCallsiteId,
                ["callback_message_id"] = Field("callback_message_id"),
                ["callback_message_id_enum_name"] = Field("callback_message_id_enum_name"),
                ["facility_payload_type_raw"] = Field("facility_payload_type_raw"),
                ["facility_payload_type_name"] = Field("facility_payload_type_name") ?? "UNKNOWN",
                ["callback_data_size_bytes"] = Field("callback_data_size_bytes"),
                ["declared_size_bytes"] = Field("declared_size_bytes"),
                ["facility_payload_body_size_bytes"] = Field("facility_payload_body_size_bytes"),
                ["expected_record_body_size_bytes"] = Field("expected_record_size_bytes"),
                ["size_domain"] = "facility_record_body_excludes_40_byte_header",
                ["exception_type"] = SafeExceptionType(exception),
                ["exception_hresult"] = exception.HResult,
                ["dwException"] = Field("dwException"),
                ["dwSendID"] = Field("dwSendID"),
                ["dwIndex"] = Field("dwIndex"),
                ["callback_monotonic_ticks"] = Field("callback_monotonic_ticks"),
                ["callback_received_at_utc"] = Field("callback_received_at_utc"),
                ["raw_payload_retained"] = false
            };
        } catch {
            // A failure while copying discards any partial result and leaves a reason in its
            // place.
            _firstFailureCallback = null;
            _firstFailureUnavailableReason = "first_failure_capture_failed";
        }
    }

    /// <summary>
    /// Builds a 308-byte SIMCONNECT_RECV_OPEN in unmanaged memory and feeds it through the real
    /// OnDispatch, so layout selection runs as it would for a live open message.
    /// </summary>
    internal static void DispatchSyntheticOpen(FacilityStreamCapture target, string name = "SunRise", uint major = 12)
    {
        var open = Marshal.AllocHGlobal(308);
        try {
            // Zeroing first leaves every unwritten identity field at 0 and the name
            // NUL-terminated.
            Marshal.Copy(new byte[308], 0, open, 308);
            Marshal.WriteInt32(open, 0, 308);
            Marshal.WriteInt32(open, 8, FacilityNative.SimConnectRecvIdOpen);
            // NULL-terminated 256-byte application name and identity fields at fixed SDK offsets.
            var nameBytes = Encoding.ASCII.GetBytes(name);
            // At most 255 name bytes are copied into the 256-byte field at offset 12, so its last
            // byte stays zero.
            Marshal.Copy(nameBytes, 0, IntPtr.Add(open, 12), Math.Min(255, nameBytes.Length));
            // In the SDK's open structure, offset 268 is the application version major and offset
            // 284 is the SimConnect version major; both get the same value.
            Marshal.WriteInt32(open, 268, unchecked((int)major));
            Marshal.WriteInt32(open, 284, unchecked((int)major));
            target.OnDispatch(open, 308, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(open); }
    }

    /// <summary>
    /// Exercises the diagnostics on fresh instances: ring overflow, exception fields, quit tracking
    /// and payload validation. Each failed check throws an InvalidDataException naming the
    /// contract, and a summary dictionary is returned on success.
    /// </summary>
    internal static Dictionary<string, object> CallbackDiagnosticsSelfTest()
    {
        using var capture = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        // Fakes an in-flight request, so request_to_callback_ms and request_to_failure_ms are
        // computed rather than null.
        capture._requestMonotonicTicks = Stopwatch.GetTimestamp();
        capture._requestInFlight = true;
        var data = Marshal.AllocHGlobal(12);
        var admissionStart = Stopwatch.GetTimestamp();
        try {
            // 32 twelve-byte messages with id 4, which OnDispatch ignores because they are too
            // short to be records. With a cap of 8 this must give 24 drops and a last sequence of
            // 32.
            for (var sequence = 0; sequence < 32; sequence++) {
                Marshal.WriteInt32(data, 0, 12);
                Marshal.WriteInt32(data, 8, 4);
                capture.OnDispatch(data, 12, IntPtr.Zero);
            }
        } finally { Marshal.FreeHGlobal(data); }
        var admissionElapsedMs = ElapsedBetweenMs(admissionStart, Stopwatch.GetTimestamp());
        var snapshot = capture.DiagnosticsSnapshot("TEST", "arrival_context", new());
        var events = (Dictionary<string, object>[])snapshot["callback_events"];
        // Each 12-byte callback must yield a 24-character hex prefix, and no failure may be
        // invented from ignored messages.
        if (Convert.ToInt32(snapshot["callback_summaries_emitted"], CultureInfo.InvariantCulture) != 32 ||
            events.Length != CallbackDiagnosticCap || Convert.ToInt32(snapshot["callback_summaries_dropped"], CultureInfo.InvariantCulture) != 24 ||
            Convert.ToInt32(snapshot["callback_summaries_high_water"], CultureInfo.InvariantCulture) != CallbackDiagnosticCap ||
            Convert.ToInt32(events[^1]["callback_sequence"], CultureInfo.InvariantCulture) != 32 ||
            Convert.ToInt32(snapshot["facility_query_id"], CultureInfo.InvariantCulture) != RequestId ||
            Convert.ToInt32(snapshot["facility_define_id"], CultureInfo.InvariantCulture) != DefinitionId ||
            Convert.ToInt64(snapshot["facility_query_start_monotonic_ticks"], CultureInfo.InvariantCulture) <= 0 ||
            !Equals(events[0]["hex_capture_status"], "CAPTURED") ||
            Convert.ToString(events[0]["hex_prefix"], CultureInfo.InvariantCulture)?.Length != 24 ||
            Convert.ToDouble(events[0]["request_to_callback_ms"], CultureInfo.InvariantCulture) < 0 ||
            Convert.ToBoolean(snapshot["raw_payload_retained"], CultureInfo.InvariantCulture))
            throw new InvalidDataException("callback_diagnostics_overflow_contract");
        if (snapshot["first_failure_callback"] is not null)
            throw new InvalidDataException("callback_diagnostics_invented_failure");
        using var exceptionCapture = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        exceptionCapture._requestMonotonicTicks = Stopwatch.GetTimestamp();
        exceptionCapture._requestInFlight = true;
        // A 24-byte exception message carrying 17, 202 and 3, which must appear unchanged as
        // dwException, dwSendID and dwIndex.
        var exception = Marshal.AllocHGlobal(24);
        try {
            Marshal.Copy(new byte[24], 0, exception, 24);
            Marshal.WriteInt32(exception, 0, 24);
            Marshal.WriteInt32(exception, 8, FacilityNative.SimConnectRecvIdException);
            Marshal.WriteInt32(exception, 12, 17);
            Marshal.WriteInt32(exception, 16, 202);
            Marshal.WriteInt32(exception, 20, 3);
            exceptionCapture.OnDispatch(exception, 24, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(exception); }
        var exceptionSnapshot = exceptionCapture.DiagnosticsSnapshot(
            "TEST", "arrival_context", new());
        var exceptionEvents = (Dictionary<string, object>[])exceptionSnapshot["callback_events"];
        if (!Equals(exceptionEvents[0]["message_id_raw"], FacilityNative.SimConnectRecvIdException) ||
            !Equals(exceptionEvents[0]["dwException"], 17) ||
            !Equals(exceptionEvents[0]["dwSendID"], 202) ||
            !Equals(exceptionEvents[0]["dwIndex"], 3) ||
            exceptionSnapshot["request_to_failure_ms"] is null ||
            exceptionEvents[0]["callback_to_failure_ms"] is null ||
            !Equals(exceptionEvents[0]["hex_capture_status"], "CAPTURED") ||
            Convert.ToString(exceptionEvents[0]["exception_message"], CultureInfo.InvariantCulture)?.Length > 120 ||
            !Equals(exceptionEvents[0]["safe_callsite_id"], "facility_callback_dispatch"))
            throw new InvalidDataException("callback_diagnostics_exception_fields");
        FirstFailureRetentionSelfTest();

        // Connector-level lifecycle facts are retained as status summaries.
        using var quitCapture = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        // A zeroed 12-byte quit message must set quit_seen even though it also fails the capture.
        var quitData = Marshal.AllocHGlobal(12);
        try { Marshal.Copy(new byte[12], 0, quitData, 12);
            Marshal.WriteInt32(quitData, 0, 12);
            Marshal.WriteInt32(quitData, 8, FacilityNative.SimConnectRecvIdQuit);
            quitCapture.OnDispatch(quitData, 12, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(quitData); }
        if (!Convert.ToBoolean(quitCapture.DiagnosticsSnapshot(
                "TEST", "arrival_context", new())["quit_seen"], CultureInfo.InvariantCulture))
            throw new InvalidDataException("callback_diagnostics_quit_state");
        // After a synthetic open, a 44-byte record of type 999 has a 4-byte body and no expected
        // size, so it must fail at facility_payload_validation with an 88-character hex prefix.
        using var payloadValidationCapture = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        DispatchSyntheticOpen(payloadValidationCapture);
        var malformedFacility = Marshal.AllocHGlobal(44);
        try {
            Marshal.Copy(new byte[44], 0, malformedFacility, 44);
            Marshal.WriteInt32(malformedFacility, 0, 44);
            Marshal.WriteInt32(malformedFacility, 8, 28);
            Marshal.WriteInt32(malformedFacility, 12, (int)RequestId);
            Marshal.WriteInt32(malformedFacility, 24, 999);
            Marshal.WriteInt32(malformedFacility, 36, 5);
            payloadValidationCapture.OnDispatch(malformedFacility, 44, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(malformedFacility); }
        var payloadValidationSnapshot = payloadValidationCapture.DiagnosticsSnapshot(
            "TEST", "arrival_context", new());
        var payloadEvents = (Dictionary<string, object>[])payloadValidationSnapshot["callback_events"];
        if (!Equals(payloadEvents[^1]["callback_message_id_enum_name"],
                "SIMCONNECT_RECV_ID_FACILITY_DATA") ||
            !Equals(payloadEvents[^1]["facility_payload_type_raw"], 999) ||
            !Equals(payloadEvents[^1]["facility_payload_body_size_bytes"], 4) ||
            !Equals(payloadEvents[^1]["validation_stage"], "facility_payload_validation") ||
            !Equals(payloadEvents[^1]["validation_result"], "failed") ||
            !Equals(payloadEvents[^1]["hex_capture_status"], "CAPTURED") ||
            Convert.ToString(payloadEvents[^1]["hex_prefix"], CultureInfo.InvariantCulture)?.Length != 88 ||
            !Equals(payloadEvents[^1]["exception_message"], "facility_payload_size_or_type") ||
            !Equals(payloadValidationCapture._callbackError?.Message, "facility_payload_size_or_type"))
            throw new InvalidDataException("callback_diagnostics_payload_fields");

        return new() {
            ["emitted"] = 32, ["retained"] = events.Length, ["dropped"] = 24,
            ["high_water"] = Convert.ToInt32(snapshot["callback_summaries_high_water"], CultureInfo.InvariantCulture),
            ["callback_admission_elapsed_ms"] = admissionElapsedMs,
            ["message_id_1_fields_captured"] = true,
            ["message_id_3_captured"] = true,
            ["payload_type_size_validation_captured"] = true,
            ["raw_payload_retained"] = false
        };
    }

    /// <summary>
    /// Checks that the first failure survives ring eviction, stays per instance, and records the
    /// stage at which it failed.
    /// </summary>
    static void FirstFailureRetentionSelfTest()
    {
        // Example for 9: callbacks 1 to 8 are ignored, 9 fails and sets _done, and 10 to 17 are
        // ignored after completion. The ring then holds 10 to 17, 9 are dropped and no failure
        // follows the first. The same counts hold for 1 and 17.
        foreach (var failingAt in new[] { 1, 9, 17 }) {
            using var capture = new FacilityStreamCapture(new FacilityCaptureLifecycle());
            for (var sequence = 1; sequence <= 17; sequence++) {
                DispatchSyntheticMessage(capture, sequence == failingAt
                    ? FacilityNative.SimConnectRecvIdException : 4, sequence == failingAt ? 24 : 12);
            }
            var snapshot = capture.DiagnosticsSnapshot("TEST", "arrival_context", new());
            var first = snapshot["first_failure_callback"] as Dictionary<string, object>
                ?? throw new InvalidDataException("first_failure_missing");
            var retained = (Dictionary<string, object>[])snapshot["callback_events"];
            if (!Equals(first["callback_sequence"], failingAt) ||
                !Equals(first["failure_stage"], "facility_callback_dispatch") ||
                !Equals(first["facility_payload_type_name"], "UNKNOWN") ||
                first["facility_payload_body_size_bytes"] is not null ||
                first["expected_record_body_size_bytes"] is not null ||
                !Equals(first["dwException"], 17) || !Equals(first["dwSendID"], 202) ||
                !Equals(first["dwIndex"], 3) ||
                retained.Length != CallbackDiagnosticCap ||
                !Equals(retained[0]["callback_sequence"], 10) ||
                !Equals(snapshot["callback_summaries_dropped"], 9) ||
                !Equals(snapshot["callback_failures_after_first"], 0) ||
                Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(snapshot)) > 16 * 1024 ||
                JsonSerializer.Serialize(first).Contains("hex_prefix", StringComparison.Ordinal))
                throw new InvalidDataException("first_failure_retention_contract");
        }

        // A failure on one instance must not appear on another, and every instance must get its
        // own connection id.
        using var alpha = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        using var cleanRepeat = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        DispatchSyntheticMessage(alpha, FacilityNative.SimConnectRecvIdException, 24);
        DispatchSyntheticMessage(cleanRepeat, 4);
        if (cleanRepeat.DiagnosticsSnapshot("TEST", "post_landing", new())["first_failure_callback"] is not null ||
            Equals(alpha.ConnectionId, cleanRepeat.ConnectionId))
            throw new InvalidDataException("first_failure_request_scope_leak");
        using var beta = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        using var gamma = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        DispatchSyntheticMessage(beta, FacilityNative.SimConnectRecvIdException, 24);
        DispatchSyntheticMessage(gamma, FacilityNative.SimConnectRecvIdException, 24);
        if (new[] { alpha.ConnectionId, cleanRepeat.ConnectionId, beta.ConnectionId, gamma.ConnectionId }.Distinct().Count() != 4 ||
            beta.DiagnosticsSnapshot("TEST", "post_landing", new())["first_failure_callback"] is null ||
            gamma.DiagnosticsSnapshot("TEST", "post_landing", new())["first_failure_callback"] is null)
            throw new InvalidDataException("first_failure_four_request_correlation");
        // A runway record with a 4-byte body must report the validation stage, a body of 4 and an
        // expected size of 76.
        using var payload = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        DispatchSyntheticOpen(payload);
        var malformedPayload = Marshal.AllocHGlobal(44);
        try {
            Marshal.Copy(new byte[44], 0, malformedPayload, 44);
            Marshal.WriteInt32(malformedPayload, 0, 44);
            Marshal.WriteInt32(malformedPayload, 8, 28);
            Marshal.WriteInt32(malformedPayload, 12, (int)RequestId);
            Marshal.WriteInt32(malformedPayload, 24, TypeRunway);
            payload.OnDispatch(malformedPayload, 44, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(malformedPayload); }
        var firstPayload = payload.DiagnosticsSnapshot("TEST", "arrival_context", new())
            ["first_failure_callback"] as Dictionary<string, object>;
        if (firstPayload is null ||
            !Equals(firstPayload["failure_stage"], "facility_payload_validation") ||
            !Equals(firstPayload["facility_payload_type_name"], "RUNWAY") ||
            !Equals(firstPayload["facility_payload_body_size_bytes"], 4) ||
            !Equals(firstPayload["expected_record_body_size_bytes"], 76))
            throw new InvalidDataException("first_failure_validation_size_contract");
        // A correctly sized runway with a NaN latitude passes the size checks and fails in
        // ParseRunway, so the stage must be facility_record_parse.
        using var parser = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        DispatchSyntheticOpen(parser);
        var malformedRunway = Marshal.AllocHGlobal(116);
        try {
            Marshal.Copy(new byte[116], 0, malformedRunway, 116);
            Marshal.WriteInt32(malformedRunway, 0, 116);
            Marshal.WriteInt32(malformedRunway, 8, 28);
            Marshal.WriteInt32(malformedRunway, 12, (int)RequestId);
            Marshal.WriteInt32(malformedRunway, 24, TypeRunway);
            Marshal.WriteInt64(malformedRunway, HeaderBytes, BitConverter.DoubleToInt64Bits(double.NaN));
            parser.OnDispatch(malformedRunway, 116, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(malformedRunway); }
        var firstParse = parser.DiagnosticsSnapshot("TEST", "arrival_context", new())
            ["first_failure_callback"] as Dictionary<string, object>;
        if (firstParse is null ||
            !Equals(firstParse["failure_stage"], "facility_record_parse") ||
            !Equals(firstParse["facility_payload_type_name"], "RUNWAY") ||
            !Equals(firstParse["facility_payload_body_size_bytes"], 76))
            throw new InvalidDataException("first_failure_parse_stage_contract");

        // Called with no live summary, retention must record callback_summary_unavailable instead
        // of a first-failure record.
        using var isolation = new FacilityStreamCapture(new FacilityCaptureLifecycle());
        isolation.RetainFirstCallbackFailure(new InvalidDataException("short_callback_header"));
        var isolationSnapshot = isolation.DiagnosticsSnapshot("TEST", "arrival_context", new());
        if (isolationSnapshot["first_failure_callback"] is not null ||
            !Equals(isolationSnapshot["first_failure_unavailable_reason"],
                "callback_summary_unavailable"))
            throw new InvalidDataException("first_failure_writer_failure_isolation");
    }

    /// <summary>
    /// Throws unless the capture completed without error and the stored records form one consistent
    /// airport. The icao comparison ignores case, and a null expectedIcao skips it.
    /// </summary>
    void ValidateComplete(string? expectedIcao = null)
    {
        if (_callbackError is not null) throw new InvalidDataException("facility_callback_failed", _callbackError);
        if (!_done.IsSet) throw new InvalidDataException("completion_missing");
        if (_airport is null) throw new InvalidDataException("airport_record_missing");
        if (expectedIcao is not null && !string.Equals(_airport.Icao, expectedIcao, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("airport_identity_mismatch");
        // Example: an airport reporting 2 runways passes only with two runways of ListSize 2,
        // ItemIndex 0 and 1, each with the airport's unique id as parent. Starts are checked the
        // same way but against their own count, and pavements are not checked here.
        if (_airport.RunwayCount != _runways.Count ||
            _runways.Any(r => r.ParentUniqueRequestId != _airport.UniqueRequestId) ||
            _starts.Any(r => r.ParentUniqueRequestId != _airport.UniqueRequestId) ||
            _runways.Select(r => r.ItemIndex).Distinct().Count() != _runways.Count ||
            _starts.Select(r => r.ItemIndex).Distinct().Count() != _starts.Count ||
            _runways.Any(r => r.ListSize != _runways.Count || r.ItemIndex >= _runways.Count) ||
            _starts.Any(r => r.ListSize != _starts.Count || r.ItemIndex >= _starts.Count))
            throw new InvalidDataException("incomplete_facility_list");
    }
    /// <summary>
    /// Runs synthetic record sequences through OnDispatch and ValidateComplete, throwing a named
    /// Exception when any expected outcome is not met.
    /// </summary>
    internal static void SelfTest()
    {
        // Airport 1 with one runway and one start position.
        static void Populate(FacilityStreamCapture c)
        {
            // An airport with unique id 1 reporting one runway, then a runway and a start
            // position, both with parent 1, index 0 and list size 1.
            DispatchSyntheticFacility(c, TypeAirport, 12, 1, 0, 0, 1);
            DispatchSyntheticFacility(c, TypeRunway, 76, 2, 1, 0, 1);
            DispatchSyntheticFacility(c, TypeStart, HeaderBytes, 3, 1, 0, 1);
        }
        using (var c = new FacilityStreamCapture(new FacilityCaptureLifecycle()))
        {
            Populate(c);
            // Four summaries are expected: the synthetic open plus the three records, each with a
            // hex prefix of at most twice min(64, size) characters.
            var events = (Dictionary<string, object>[])c.DiagnosticsSnapshot("TEST", "arrival_context", new())["callback_events"];
            if (events.Length != 4 || events.Any(item => !Equals(item["hex_capture_status"], "CAPTURED") ||
                    (item["hex_prefix"]?.ToString()?.Length ?? 0) > Math.Min(CallbackHexPrefixMaxBytes,
                        Convert.ToInt32(item["callback_data_size_bytes"], CultureInfo.InvariantCulture)) * 2))
                throw new Exception("success_callback_hex_prefix_bounds");
            // After completion, a start with a new unique id must be ignored and leave one stored
            // start.
            c._done.Set(); c.ValidateComplete(null);
            DispatchSyntheticFacility(c, TypeStart, HeaderBytes, 4, 1, 1, 2);
            if (c._starts.Count != 1) throw new Exception("late_callback_not_ignored");

            using var d = new FacilityStreamCapture(new FacilityCaptureLifecycle()); Populate(d);
            // Repeating unique id 3 must fail as a duplicate record.
            DispatchSyntheticFacility(d, TypeStart, HeaderBytes, 3, 1, 0, 1);
            if (d._callbackError is null) throw new Exception("duplicate_callback_accepted");

            using var e = new FacilityStreamCapture(new FacilityCaptureLifecycle());
            // A runway with a 4-byte body must fail the size check.
            DispatchSyntheticFacility(e, TypeRunway, 4, 2, 1, 0, 1);
            if (e._callbackError is null) throw new Exception("short_callback_accepted");

            using var foreign = new FacilityStreamCapture(new FacilityCaptureLifecycle());
            // Request id 999 must be ignored as unmatched, with no record stored and no error.
            DispatchSyntheticFacility(foreign, TypeRunway, 76, 2, 1, 0, 1, 999);
            if (foreign._runways.Count != 0 || foreign._callbackError is not null)
                throw new Exception("foreign_callback_not_ignored");

            using var f = new FacilityStreamCapture(new FacilityCaptureLifecycle());
            // An airport reporting one runway with none delivered must fail validation.
            DispatchSyntheticFacility(f, TypeAirport, 12, 1, 0, 0, 1); f._done.Set();
            try { f.ValidateComplete(null); throw new Exception("incomplete_accepted"); }
            catch (InvalidDataException) { }

            using var g = new FacilityStreamCapture(new FacilityCaptureLifecycle());
            DispatchSyntheticFacility(g, TypeAirport, 12, 1, 0, 0, 1);
            // A runway whose parent 999 is not the airport's id must fail validation.
            DispatchSyntheticFacility(g, TypeRunway, 76, 2, 999, 0, 1); g._done.Set();
            try { g.ValidateComplete(null); throw new Exception("foreign_parent_accepted"); }
            catch (InvalidDataException) { }
        }
    }

    /// <summary>
    /// Handles each native message. It either notes a stage and returns, stores one record, or
    /// throws into the catch below, which stores the error and sets _done so that no further
    /// message is processed.
    /// </summary>
    void OnDispatch(IntPtr data, uint cbData, IntPtr context)
    {
        _lifecycle.CallbackInvoked();
        // Any callback that runs once Dispose has begun is flagged for the snapshot.
        if (_teardownStarted) _callbackAfterTeardown = true;
        _currentCallbackDiagnostic = TryBeginCallbackDiagnostic(data, cbData, Stopwatch.GetTimestamp());
        try {
        // Messages after completion or failure are still summarized but otherwise ignored.
        if (_done.IsSet) {
            SetDiagnosticStage("facility_teardown", "ignored_after_completion");
            return;
        }
        if (data == IntPtr.Zero || cbData < 12) {
            SetDiagnosticStage("facility_payload_validation", "failed");
            throw new InvalidDataException("short_callback_header");
        }
        var size = Marshal.ReadInt32(data);
        // The declared size must fit within the delivered buffer and stay within 65536. Example:
        // 116 declared in a 116-byte buffer passes, while 70,000 fails even if the buffer is
        // larger.
        if (size < 12 || size > cbData || size > 65536) {
            SetDiagnosticStage("facility_payload_validation", "failed");
            throw new InvalidDataException("callback_size_invalid");
        }
        var recvId = Marshal.ReadInt32(data, 8);
        if (recvId == FacilityNative.SimConnectRecvIdOpen) {
            // A second open message fails the capture, so the layout chosen from the first is
            // never replaced.
            if (_openObserved) {
                SetDiagnosticStage("facility_callback_dispatch", "failed");
                throw new InvalidDataException("duplicate_simconnect_open");
            }
            SetDiagnosticStage("facility_callback_dispatch", "open_observed");
            RuntimeOpenIdentity = FacilityRuntimeIdentity.ReadNativeOpen(data, size);
            _layout = FacilityLayout.Select(RuntimeOpenIdentity, out _layoutReason);
            _openObserved = true;
            return;
        }
        // Exception and quit messages both end the capture; quit is also recorded in _quitSeen and
        // the connection state.
        if (recvId == FacilityNative.SimConnectRecvIdException ||
            recvId == FacilityNative.SimConnectRecvIdQuit) {
            _quitSeen |= recvId == FacilityNative.SimConnectRecvIdQuit;
            if (recvId == FacilityNative.SimConnectRecvIdQuit) _connectionState = "quit_received";
            SetDiagnosticStage("facility_callback_dispatch", "failed");
            _requestInFlight = false;
            throw new InvalidDataException("facility_connection_exception_or_quit");
        }
        // Any 16-byte message whose dword at offset 12 equals RequestId counts as completion,
        // whatever its message id.
        if (size == 16 && Marshal.ReadInt32(data, 12) == RequestId) {
            SetDiagnosticStage("facility_completion", "completion_observed");
            _lifecycle.CompletionSeen();
            _requestInFlight = false;
            _connectionState = "request_completed";
            _done.Set();
            return;
        }
        // Messages shorter than 44 bytes, or for another request id, are ignored without a
        // failure.
        if (size < HeaderBytes + 4 || Marshal.ReadInt32(data, 12) != RequestId) {
            SetDiagnosticStage("facility_callback_dispatch", "ignored_unmatched_or_short_record_header");
            return;
        }
        var unique = (uint)Marshal.ReadInt32(data, 16);
        var parent = (uint)Marshal.ReadInt32(data, 20);
        var type = Marshal.ReadInt32(data, 24);
        var itemIndex = (uint)Marshal.ReadInt32(data, 32);
        var listSize = (uint)Marshal.ReadInt32(data, 36);
        // Zero when no layout is selected or when the layout has no body size for this type.
        var expectedBodyBytes = _layout?.BodyBytes(type) ?? 0;
        // The summary gets the header fields before validation, so a rejected record still shows
        // what arrived; errors while writing are swallowed.
        if (_currentCallbackDiagnostic is not null) {
            try {
                _currentCallbackDiagnostic["facility_payload_type_raw"] = type;
                _currentCallbackDiagnostic["facility_payload_type_name"] = FacilityTypeName(type);
                _currentCallbackDiagnostic["facility_payload_body_size_bytes"] = Math.Max(0, size - HeaderBytes);
                _currentCallbackDiagnostic["record_count"] = listSize;
                _currentCallbackDiagnostic["callback_record_count"] = listSize;
                _currentCallbackDiagnostic["unique_request_id"] = unique;
                _currentCallbackDiagnostic["parent_unique_request_id"] = parent;
                _currentCallbackDiagnostic["item_index"] = itemIndex;
                _currentCallbackDiagnostic["list_size"] = listSize;
                _currentCallbackDiagnostic["expected_payload_type"] = expectedBodyBytes == 0 ? null : FacilityTypeName(type);
                _currentCallbackDiagnostic["expected_record_size_bytes"] = expectedBodyBytes;
            } catch { }
        }
        if (_layout is null) {
            SetDiagnosticStage("facility_payload_validation", "failed");
            throw new InvalidDataException("facility_layout_unselected");
        }
        // Example: with a runway body of 76, only size 116 with cbData also 116 passes.
        if (expectedBodyBytes == 0 ||
            size != HeaderBytes + expectedBodyBytes ||
            size != cbData) {
            SetDiagnosticStage("facility_payload_validation", "failed");
            throw new InvalidDataException("facility_payload_size_or_type");
        }
        // The id is added before the limit checks, and a repeated unique id fails on its own.
        if (!_recordIds.Add(unique) || _recordIds.Count > 1 + 128 + 128)
            throw new InvalidDataException("duplicate_or_excess_facility_record");
        // The 65th runway or the 65th start fails the capture.
        if ((type == TypeRunway && _runways.Count >= 64) || (type == TypeStart && _starts.Count >= 64))
            throw new InvalidDataException("facility_record_limit");
        _lifecycle.RecordSeen(type, TypeAirport, TypeRunway, TypeStart, TypePavement);
        // Record bodies start right after the 40-byte header.
        var record = IntPtr.Add(data, HeaderBytes);
        SetDiagnosticStage("facility_record_parse");
        // An airport body is an 8-byte ASCII identifier followed by its runway count as an int at
        // offset 8. A type with a body size but none of the four branches is counted and then not
        // stored.
        if (type == TypeAirport)
            _airport = new AirportRaw(ReadFixedAscii(record, 8), Marshal.ReadInt32(record, 8), unique);
        else if (type == TypeRunway) ParseRunway(record, unique, parent, itemIndex, listSize);
        else if (type == TypeStart) ParseStart(record, unique, parent, itemIndex, listSize);
        else if (type == TypePavement) ParsePavement(record, unique, parent, itemIndex, listSize);
        SetDiagnosticStage("facility_record_parse", "accepted");
        } catch (Exception exception) {
            // Both writers run before finally clears _currentCallbackDiagnostic, so each can still
            // reach this callback's summary; setting _done then stops Run's loop.
            RecordFailure(exception);
            RetainFirstCallbackFailure(exception);
            _lifecycle.CallbackFailed();
            _callbackError = exception; _requestInFlight = false; _done.Set();
        } finally { _currentCallbackDiagnostic = null; }
    }
    /// <summary>
    /// Body fields are read in sequence. Three doubles (24), three floats (36), the surface (40),
    /// the primary name (48), two ints (56), the secondary name (64) and two ints (72). The
    /// four optional status bytes bring it to 76. The read position must then equal the layout's
    /// RunwayBodyBytes.
    /// </summary>
    void ParseRunway(IntPtr p, uint unique, uint parent, uint itemIndex, uint listSize)
    {
        int o = 0;
        var lat = ReadDouble(p, ref o); var lon = ReadDouble(p, ref o); var alt = ReadDouble(p, ref o);
        var hdg = ReadFloat(p, ref o); var len = ReadFloat(p, ref o); var wid = ReadFloat(p, ref o);
        var surface = ReadInt(p, ref o); var primary = ReadFixedAscii(IntPtr.Add(p, o), 8); o += 8;
        var primaryNumber = ReadInt(p, ref o); var primaryDesignator = ReadInt(p, ref o);
        var secondary = ReadFixedAscii(IntPtr.Add(p, o), 8); o += 8;
        var secondaryNumber = ReadInt(p, ref o); var secondaryDesignator = ReadInt(p, ref o);
        // Status bytes are read only when the layout has them; otherwise each flag stays null and
        // the body ends four bytes earlier.
        bool? primaryClosed = _layout!.RunwayStatusFlags ? ReadByte(p, ref o) != 0 : null;
        bool? secondaryClosed = _layout.RunwayStatusFlags ? ReadByte(p, ref o) != 0 : null;
        bool? primaryLanding = _layout.RunwayStatusFlags ? ReadByte(p, ref o) != 0 : null;
        bool? secondaryLanding = _layout.RunwayStatusFlags ? ReadByte(p, ref o) != 0 : null;
        // A read position that differs from the layout's size fails even when every value is in
        // range.
        if (o != _layout.RunwayBodyBytes) throw new InvalidDataException("runway_layout_offset_mismatch");
        if (!double.IsFinite(lat) || !double.IsFinite(lon) || !double.IsFinite(alt) ||
            !float.IsFinite(hdg) || !float.IsFinite(len) || !float.IsFinite(wid))
            throw new InvalidDataException("nonfinite_facility_record");
        // Example: heading 90, length 1000 and width 45 pass, while a width of 1200, or a width
        // greater than the length, fails.
        if (lat is < -90 or > 90 || lon is < -180 or > 180 ||
            hdg is < 0 or > 360 || len is <= 1 or > 20000 || wid <= 0 || wid > 1000 ||
            wid > len)
            throw new InvalidDataException("invalid_runway_geometry");
        // Raw number and designator codes are kept as read, within 0 to 44 and 0 to 6.
        if (primaryNumber is < 0 or > 44 || secondaryNumber is < 0 or > 44 ||
            primaryDesignator is < 0 or > 6 || secondaryDesignator is < 0 or > 6)
            throw new InvalidDataException("invalid_runway_identity");
        // The pavement list starts empty and is filled by ParsePavement as children of this runway
        // arrive.
        _runways.Add(new RunwayRaw(unique, parent, itemIndex, listSize, lat, lon, alt, hdg, len, wid,
            surface, primary, primaryNumber, primaryDesignator, secondary, secondaryNumber, secondaryDesignator,
            primaryClosed, secondaryClosed, primaryLanding, secondaryLanding,
            new List<PavementRaw>()));
    }
    /// <summary>
    /// The pavement body is length, width and an int enable flag, 12 bytes in all. The ordinal
    /// counts pavements per parent runway in arrival order. The first is labelled primary and the
    /// second secondary purely by that order, and any third is marked unexpected.
    /// </summary>
    void ParsePavement(IntPtr p, uint unique, uint parent, uint itemIndex, uint listSize)
    {
        int o = 0;
        var length = ReadFloat(p, ref o); var width = ReadFloat(p, ref o);
        var enabled = ReadInt(p, ref o) != 0;
        // Example: the first pavement whose parent is 5 gets ordinal 1, and the next with parent 5
        // gets 2.
        var ordinal = _pavementOrdinals.TryGetValue(parent, out var previous) ? previous + 1 : 1;
        _pavementOrdinals[parent] = ordinal;
        var evidence = ordinal switch {
            1 => "primary_threshold_by_definition_order", 2 => "secondary_threshold_by_definition_order",
            _ => "unexpected_pavement_child" };
        // The parent runway must already be stored; a pavement that arrives first fails the
        // capture after its ordinal was counted.
        var owner = _runways.FirstOrDefault(r => r.UniqueRequestId == parent) ?? throw new InvalidDataException("orphan_pavement_child");
        owner.Pavements.Add(new PavementRaw(unique, parent, itemIndex, listSize, ordinal,
            evidence, length, width, enabled));
    }
    /// <summary>
    /// C# evaluates arguments left to right, so the shared offset walks three doubles, a float and
    /// three ints, 40 bytes in all. None of these values are range-checked.
    /// </summary>
    void ParseStart(IntPtr p, uint unique, uint parent, uint itemIndex, uint listSize)
    {
        int o = 0;
        _starts.Add(new StartRaw(unique, parent, itemIndex, listSize,
            ReadDouble(p, ref o), ReadDouble(p, ref o), ReadDouble(p, ref o),
            ReadFloat(p, ref o), ReadInt(p, ref o), ReadInt(p, ref o), ReadInt(p, ref o)));
    }
    /// <summary>
    /// Each helper reads at the current offset and advances it by the size read, so the call order
    /// defines the body layout.
    /// </summary>
    static double ReadDouble(IntPtr p, ref int o) { var v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, o)); o += 8; return v; }
    static float ReadFloat(IntPtr p, ref int o) { var v = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(p, o)); o += 4; return v; }
    static int ReadInt(IntPtr p, ref int o) { var v = Marshal.ReadInt32(p, o); o += 4; return v; }
    static byte ReadByte(IntPtr p, ref int o) { var v = Marshal.ReadByte(p, o); o += 1; return v; }
    /// <summary>
    /// Reads len bytes, keeps the text before the first NUL and trims it. Example: "ABCD" followed
    /// by four zero bytes gives "ABCD".
    /// </summary>
    static string ReadFixedAscii(IntPtr p, int len)
    {
        var b = new byte[len]; Marshal.Copy(p, b, 0, len);
        return Encoding.ASCII.GetString(b).Split('\0')[0].Trim();
    }
    /// <summary>
    /// Negative HRESULTs become exceptions through Marshal; zero and positive codes pass.
    /// </summary>
    static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }
    /// <summary>
    /// Idempotent. It marks teardown before closing, so any later callback is flagged, and keeps a
    /// failure callsite that was already frozen.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _teardownStarted = true;
        _teardownMonotonicTicks = Stopwatch.GetTimestamp();
        if (_failureCallsiteId is null) _safeCallsiteId = "facility_teardown";
        _connectionState = "teardown_started";
        try {
            if (_handle != IntPtr.Zero) FacilityNative.SimConnect_Close(_handle);
        }
        finally { _handle = IntPtr.Zero; _requestInFlight = false; _connectionState = "closed"; _done.Dispose(); }
    }
    /// <summary>
    /// Feeds a zeroed message of the given size and id through OnDispatch; exception messages of at
    /// least 24 bytes get 17, 202 and 3, which the retention self-test expects.
    /// </summary>
    internal static void DispatchSyntheticMessage(FacilityStreamCapture capture, int messageId, int bytes = 12)
    {
        var data = Marshal.AllocHGlobal(bytes);
        try {
            Marshal.Copy(new byte[bytes], 0, data, bytes);
            Marshal.WriteInt32(data, 0, bytes); Marshal.WriteInt32(data, 8, messageId);
            if (messageId == FacilityNative.SimConnectRecvIdException && bytes >= 24) {
                Marshal.WriteInt32(data, 12, 17); Marshal.WriteInt32(data, 16, 202);
                Marshal.WriteInt32(data, 20, 3);
            }
            capture.OnDispatch(data, (uint)bytes, IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Builds a zeroed facility message of 40 header bytes plus a body of the given size and feeds
    /// it to OnDispatch; request defaults to RequestId.
    /// </summary>
    internal static void DispatchSyntheticFacility(FacilityStreamCapture target, int type, int bytes, uint unique, uint parent, uint index, uint count, int request = (int)RequestId)
    {
        // Production open admission precedes any SIMCONNECT_RECV_FACILITY_DATA record.
        if (!target._openObserved) DispatchSyntheticOpen(target);
        var data = Marshal.AllocHGlobal(HeaderBytes + bytes);
        try {
            Marshal.Copy(new byte[HeaderBytes + bytes], 0, data, HeaderBytes + bytes);
            Marshal.WriteInt32(data, 0, HeaderBytes + bytes); Marshal.WriteInt32(data, 12, request);
            Marshal.WriteInt32(data, 16, (int)unique); Marshal.WriteInt32(data, 20, (int)parent);
            Marshal.WriteInt32(data, 24, type);
            // Offset 28 is set to 1, though OnDispatch never reads it.
            Marshal.WriteInt32(data, 28, 1);
            Marshal.WriteInt32(data, 32, (int)index); Marshal.WriteInt32(data, 36, (int)count);
            // Gives an airport body a runway count of 1 at body offset 8.
            if (type == TypeAirport && bytes >= 12) Marshal.WriteInt32(data, HeaderBytes + 8, 1);
            // Heading 90, length 1000 and width 45 go into the float slots after the three
            // doubles, so a zeroed runway passes the geometry checks.
            if (type == TypeRunway && bytes >= 76) {
                Marshal.WriteInt32(data, HeaderBytes + 24, BitConverter.SingleToInt32Bits(90));
                Marshal.WriteInt32(data, HeaderBytes + 28, BitConverter.SingleToInt32Bits(1000));
                Marshal.WriteInt32(data, HeaderBytes + 32, BitConverter.SingleToInt32Bits(45));
            }
            target.OnDispatch(data, (uint)(HeaderBytes + bytes), IntPtr.Zero);
        } finally { Marshal.FreeHGlobal(data); }
    }
}
