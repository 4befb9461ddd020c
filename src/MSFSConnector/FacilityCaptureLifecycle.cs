/*
 * Records how one facility-data capture progresses through its stages and turns that record into a
 * flat dictionary for diagnostics. Callers report each step in order: the SimConnect open status,
 * registration of definition fields, the facility request status, dispatch calls, callbacks, each
 * facility record, the completion signal, and finally the terminal outcome through Complete.
 * Counters only grow, and each first-event time is measured from construction. SyntheticSnapshot
 * and SyntheticFailure drive the same methods with fixed inputs, so sample results share the real
 * snapshot shape.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace MSFSConnector;
internal sealed class FacilityCaptureLifecycle
{
    /// <summary>
    /// Both start markers are taken when the object is built, so every elapsed value counts from
    /// construction rather than from the open call.
    /// </summary>
    private readonly long _startedTimestamp = Stopwatch.GetTimestamp();
    private readonly string _startedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
    internal bool SimConnectOpenAttempted { get; private set; }
    internal bool SimConnectOpenSucceeded { get; private set; }
    internal int? SimConnectOpenStatus { get; private set; }
    internal int DefinitionFieldsExpected { get; private set; }
    internal int DefinitionFieldsRegistered { get; private set; }
    internal bool FacilityRequestAttempted { get; private set; }
    internal bool FacilityRequestSucceeded { get; private set; }
    internal int? FacilityRequestStatus { get; private set; }
    internal int DispatchCallCount { get; private set; }
    internal double? FirstDispatchElapsedMs { get; private set; }
    internal int CallbackInvocationCount { get; private set; }
    internal int FacilityRecordMessageCount { get; private set; }
    internal double? FirstCallbackElapsedMs { get; private set; }
    internal double? FirstRecordElapsedMs { get; private set; }
    internal int AirportRecordsSeen { get; private set; }
    internal int RunwayRecordsSeen { get; private set; }
    internal int StartRecordsSeen { get; private set; }
    internal int PavementRecordsSeen { get; private set; }
    internal int UnknownRecordTypesSeen { get; private set; }
    internal bool CompletionSignalSeen { get; private set; }
    internal bool CallbackErrorSeen { get; private set; }
    /// <summary>
    /// This stays "capture_started" until Complete is called, so a snapshot taken mid-capture
    /// reports the capture as still running.
    /// </summary>
    internal string TerminalOutcome { get; private set; } = "capture_started";
    internal string? TerminalExceptionType { get; private set; }

    internal void OpenAttempted(int status)
    {
        SimConnectOpenAttempted = true;
        SimConnectOpenStatus = status;
        // A non-negative status counts as success; for example, 0 gives true and -1 gives false.
        SimConnectOpenSucceeded = status >= 0;
    }

    /// <summary>
    /// Negative expected counts are clamped to 0.
    /// </summary>
    internal void DefinitionStarted(int expected) =>
        DefinitionFieldsExpected = Math.Max(0, expected);

    internal void DefinitionFieldRegistered() => DefinitionFieldsRegistered++;

    internal void FacilityRequestReturned(int status)
    {
        FacilityRequestAttempted = true;
        FacilityRequestStatus = status;
        FacilityRequestSucceeded = status >= 0;
    }

    internal void DispatchReturned(int status)
    {
        DispatchCallCount++;
        // The ??= keeps only the first dispatch time; later calls only raise the count.
        FirstDispatchElapsedMs ??= ElapsedMs();
    }

    internal void CallbackInvoked()
    {
        CallbackInvocationCount++;
        FirstCallbackElapsedMs ??= ElapsedMs();
    }

    internal void CompletionSeen() => CompletionSignalSeen = true;

    internal void RecordSeen(
        int type, int airportType, int runwayType, int startType, int pavementType)
    {
        FacilityRecordMessageCount++;
        FirstRecordElapsedMs ??= ElapsedMs();
        // The type is tested against airport, runway, start and pavement ids in that order, so if
        // two ids are equal the earlier one wins. For example, RecordSeen(1, 0, 1, 2, 23) adds one
        // to RunwayRecordsSeen.
        if (type == airportType) AirportRecordsSeen++;
        else if (type == runwayType) RunwayRecordsSeen++;
        else if (type == startType) StartRecordsSeen++;
        else if (type == pavementType) PavementRecordsSeen++;
        else UnknownRecordTypesSeen++;
    }

    internal void CallbackFailed() => CallbackErrorSeen = true;

    internal void Complete(string outcome, Exception? exception)
    {
        TerminalOutcome = RunwayFacilityDiagnosticService.SafeToken(outcome);
        TerminalExceptionType = exception is null
            ? null
            : RunwayFacilityDiagnosticService.SafeToken(exception.GetType().Name);
    }

    internal Dictionary<string, object?> Snapshot() => new()
    {
        ["schema"] = "acars_v2.msfs_facilitydata_request_lifecycle.v1",
        ["connector_command_accepted"] = true,
        ["connector_command_acceptance_limitation"] =
            "observable_only_when_connector_result_is_delivered",
        ["capture_started"] = true,
        ["capture_started_at_utc"] = _startedAtUtc,
        ["simconnect_open_attempted"] = SimConnectOpenAttempted,
        ["simconnect_open_succeeded"] = SimConnectOpenSucceeded,
        ["simconnect_open_status"] = SimConnectOpenStatus,
        ["facility_definition_field_count_expected"] = DefinitionFieldsExpected,
        ["facility_definition_fields_registered_count"] = DefinitionFieldsRegistered,
        ["facility_request_attempted"] = FacilityRequestAttempted,
        ["facility_request_status"] = FacilityRequestStatus,
        ["dispatch_call_count"] = DispatchCallCount,
        ["first_dispatch_elapsed_ms"] = FirstDispatchElapsedMs,
        ["callback_invocation_count"] = CallbackInvocationCount,
        ["facility_record_message_count"] = FacilityRecordMessageCount,
        ["first_callback_elapsed_ms"] = FirstCallbackElapsedMs,
        ["first_record_elapsed_ms"] = FirstRecordElapsedMs,
        ["airport_records_seen"] = AirportRecordsSeen,
        ["runway_records_seen"] = RunwayRecordsSeen,
        ["start_records_seen"] = StartRecordsSeen,
        ["pavement_records_seen"] = PavementRecordsSeen,
        ["unknown_record_types_seen"] = UnknownRecordTypesSeen,
        ["completion_signal_seen"] = CompletionSignalSeen,
        ["callback_error_seen"] = CallbackErrorSeen,
        ["capture_elapsed_ms"] = ElapsedMs(),
        ["terminal_outcome"] = TerminalOutcome,
        ["terminal_exception_type"] = TerminalExceptionType
    };

    /// <summary>
    /// Builds the snapshot of a successful capture. With runwayRecords = 3, it reports three
    /// records, all counted as runway records, and one dispatch and one callback.
    /// terminal_exception_type is null because no exception is passed.
    /// </summary>
    internal static Dictionary<string, object?> SyntheticSnapshot(
        string outcome, bool completionSeen, int runwayRecords)
    {
        var result = new FacilityCaptureLifecycle();
        result.OpenAttempted(0);
        // The expected count and the number of registrations both come from the same layout field
        // count, so the two reported values always match.
        result.DefinitionStarted(FacilityLayout.Msfs2024.Fields.Count);
        for (var index = 0; index < FacilityLayout.Msfs2024.Fields.Count; index++)
            result.DefinitionFieldRegistered();
        result.FacilityRequestReturned(0);
        result.DispatchReturned(0);
        result.CallbackInvoked();
        for (var index = 0; index < runwayRecords; index++)
            result.RecordSeen(1, 0, 1, 2, 23);
        if (completionSeen) result.CompletionSeen();
        result.Complete(outcome, null);
        return result.Snapshot();
    }

    /// <summary>
    /// Replays the steps up to the named stage and stops there. "open" fails the open with status
    /// -1. "definition" stops after one of two fields is registered. "request" fails the request
    /// with status -1. "callback" records one callback and an error. Any other string passes every
    /// step and returns a TimeoutException. Complete is not called, so the caller must set the
    /// outcome.
    /// </summary>
    internal static (FacilityCaptureLifecycle Lifecycle, Exception Exception) SyntheticFailure(
        string stage)
    {
        var result = new FacilityCaptureLifecycle();
        if (stage == "open")
        {
            result.OpenAttempted(-1);
            return (result, new InvalidOperationException("simconnect_open_failed"));
        }
        result.OpenAttempted(0);
        result.DefinitionStarted(2);
        result.DefinitionFieldRegistered();
        if (stage == "definition")
            return (result, new InvalidOperationException("facility_definition_failed"));
        result.DefinitionFieldRegistered();
        // Only the "request" stage gets a negative status; the other stages reach this line with
        // 0.
        result.FacilityRequestReturned(stage == "request" ? -1 : 0);
        if (stage == "request")
            return (result, new InvalidOperationException("facility_request_failed"));
        result.DispatchReturned(0);
        if (stage == "callback")
        {
            result.CallbackInvoked();
            result.CallbackFailed();
            return (result, new InvalidOperationException("facility_callback_failed"));
        }
        return (result, new TimeoutException("facility_timeout"));
    }

    /// <summary>
    /// The result is clamped so it is never negative, and it is computed afresh on each call, so
    /// capture_elapsed_ms differs between snapshots.
    /// </summary>
    private double ElapsedMs() =>
        Math.Max(0, Stopwatch.GetElapsedTime(_startedTimestamp).TotalMilliseconds);
}
