/*
 * Tracks which simulator instance a connection is talking to and builds a size-capped report about
 * one facility capture. SimulatorConnectionIdentity holds one lock-guarded record stamped with a
 * generation. Begin starts a new generation in a pending state, Opened fills the record from the
 * open callback only while that generation is current and still pending, Invalidate marks it
 * unavailable, and Snapshot hands out copies. FacilityRuntimeIdentity turns the raw open message
 * into that record, then folds two snapshots and the lifecycle counters into one context
 * dictionary. SelfTest checks the ordering rules and the native layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed class SimulatorConnectionIdentity
{
    /// <summary>
    /// Every method reads and writes _value and _generation under this lock, so a callback thread
    /// never sees a half-replaced record.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Before any Begin the record is generation 0 and unavailable, so a snapshot is meaningful
    /// even if no connection was ever attempted.
    /// </summary>
    private Dictionary<string, object?> _value = new()
    {
        ["status"] = "unavailable", ["reason"] = "not_connected", ["generation"] = 0L,
    };
    private long _generation;

    /// <summary>
    /// Each call bumps the generation, so an open callback carrying an earlier number is ignored;
    /// callers must pass the returned value to Opened for the same connection.
    /// </summary>
    internal long Begin()
    {
        lock (_gate)
        {
            _generation++;
            _value = new()
            {
                ["generation"] = _generation,
                ["status"] = "unavailable",
                ["reason"] = "open_callback_pending",
            };
            return _generation;
        }
    }

    /// <summary>
    /// The identity applies only if no newer Begin has run and no Invalidate has replaced the
    /// pending reason, so a late or post-close callback cannot revive the record; the entries are
    /// copied and the generation key is overwritten with the caller's number.
    /// </summary>
    internal void Opened(long generation, Dictionary<string, object?> identity)
    {
        lock (_gate)
            if (generation == _generation
                && Equals(_value.GetValueOrDefault("reason"), "open_callback_pending"))
                _value = new(identity) { ["generation"] = generation };
    }

    /// <summary>
    /// Keeps the current generation instead of bumping it; because the reason no longer reads
    /// open_callback_pending, a later Opened for this generation is rejected.
    /// </summary>
    internal void Invalidate(string reason = "connection_closed")
    {
        lock (_gate)
            _value = new()
            {
                ["generation"] = _generation,
                ["status"] = "unavailable",
                ["reason"] = reason,
            };
    }

    /// <summary>
    /// Returns a new dictionary so callers can hold it while later updates replace _value; the
    /// values inside are shared references, not clones.
    /// </summary>
    internal Dictionary<string, object?> Snapshot()
    {
        lock (_gate) return new(_value);
    }
}

internal static class FacilityRuntimeIdentity
{
    internal const string Schema = "acars_v2.msfs_facility_runtime_context.v1";
    internal const int MaxContextBytes = 4096;
    internal const int MaxSourceBytes = 49152;

    /// <summary>
    /// Each disallowed character becomes one underscore, so the result keeps the length of name and
    /// the cut at 96 stays in range; for example "A/B" becomes "A_B".
    /// </summary>
    internal static string SafeName(string name) =>
        Regex.Replace(name, "[^A-Za-z0-9 ._()-]", "_")[..Math.Min(96, name.Length)];

    internal static Dictionary<string, object?> OpenIdentity(
        string name, uint appMajor, uint appMinor, uint buildMajor, uint buildMinor,
        uint sdkMajor, uint sdkMinor, uint sdkBuildMajor, uint sdkBuildMinor) => new()
        {
            ["status"] = "available",
            ["source"] = "simconnect_recv_open",
            ["application_name"] = SafeName(name),
            ["application_version_major"] = appMajor,
            ["application_version_minor"] = appMinor,
            ["application_build_major"] = buildMajor,
            ["application_build_minor"] = buildMinor,
            ["simconnect_version_major"] = sdkMajor,
            ["simconnect_version_minor"] = sdkMinor,
            ["simconnect_build_major"] = sdkBuildMajor,
            ["simconnect_build_minor"] = sdkBuildMinor,
            ["observed_at_utc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ["edition_status"] = "unavailable",
            ["edition_reason"] = "edition_not_in_open_contract",
        };

    /// <summary>
    /// Reads a 256-byte ASCII name at offset 12, then eight 32-bit version numbers starting at
    /// offset 268; any size below 308 bytes is refused before memory is read.
    /// </summary>
    internal static Dictionary<string, object?> ReadNativeOpen(IntPtr data, int size)
    {
        const int nameOffset = 8 + 4;
        const int nameLimit = 256;
        const int app = nameOffset + nameLimit;
        if (size < app + 40) throw new InvalidDataException("short_simconnect_open");
        byte[] raw = new byte[nameLimit];
        Marshal.Copy(IntPtr.Add(data, nameOffset), raw, 0, raw.Length);
        // The name field has a fixed width, so only the text before the first NUL byte is kept.
        string name = Encoding.ASCII.GetString(raw).Split('\0')[0];
        // The signed read is reinterpreted without an overflow check, so the bit pattern
        // 0xFFFFFFFF comes back as 4294967295 instead of -1.
        uint U(int offset) => unchecked((uint)Marshal.ReadInt32(data, offset));
        return OpenIdentity(name, U(app), U(app + 4), U(app + 8), U(app + 12),
            U(app + 16), U(app + 20), U(app + 24), U(app + 28));
    }

    internal static Dictionary<string, object?> Context(
        string requestUuid, string connectionId, string clientVersion,
        Dictionary<string, object?> before, Dictionary<string, object?> after,
        Dictionary<string, object?> facilityOpen,
        Dictionary<string, object?> lifecycle)
    {
        var context = new Dictionary<string, object?>
        {
            ["schema"] = Schema,
            ["request_uuid"] = requestUuid,
            ["facility_connection_id"] = connectionId,
            ["connection_scope"] = "one_bounded_facility_capture",
            ["native_request_id"] = 101,
            ["native_definition_id"] = 101,
            ["main_connection_at_request"] = before,
            ["main_connection_at_completion"] = after,
            ["main_connection_changed"] = !Equals(before.GetValueOrDefault("generation"),
                after.GetValueOrDefault("generation")) || !Equals(before.GetValueOrDefault("status"),
                after.GetValueOrDefault("status")),
            ["facility_connection_open"] = facilityOpen,
            ["client_version"] = clientVersion.Length <= 64 ? clientVersion : "unavailable",
            ["connector_informational_version"] = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "unavailable",
            ["connector_module_id"] = Assembly.GetExecutingAssembly().ManifestModule.ModuleVersionId.ToString(),
            ["time_reference"] = "utc_iso8601_and_capture_local_stopwatch_elapsed_ms",
            ["monotonic_frequency_hz"] = Stopwatch.Frequency,
            ["capture_started_at_utc"] = lifecycle.GetValueOrDefault("capture_started_at_utc"),
            ["capture_elapsed_ms"] = lifecycle.GetValueOrDefault("capture_elapsed_ms"),
            ["terminal_outcome"] = lifecycle.GetValueOrDefault("terminal_outcome"),
            ["completion_signal_seen"] = lifecycle.GetValueOrDefault("completion_signal_seen"),
            ["callback_invocation_count"] = lifecycle.GetValueOrDefault("callback_invocation_count"),
            ["facility_record_message_count"] = lifecycle.GetValueOrDefault("facility_record_message_count"),
            ["airport_records_seen"] = lifecycle.GetValueOrDefault("airport_records_seen"),
            ["runway_records_seen"] = lifecycle.GetValueOrDefault("runway_records_seen"),
            ["start_records_seen"] = lifecycle.GetValueOrDefault("start_records_seen"),
            ["pavement_records_seen"] = lifecycle.GetValueOrDefault("pavement_records_seen"),
            ["first_callback_elapsed_ms"] = lifecycle.GetValueOrDefault("first_callback_elapsed_ms"),
            ["first_record_elapsed_ms"] = lifecycle.GetValueOrDefault("first_record_elapsed_ms"),
            ["facility_request_status"] = lifecycle.GetValueOrDefault("facility_request_status"),
            ["simconnect_open_status"] = lifecycle.GetValueOrDefault("simconnect_open_status"),
            ["facility_definition_fields_registered_count"] = lifecycle.GetValueOrDefault("facility_definition_fields_registered_count"),
            ["terminal_exception_type"] = lifecycle.GetValueOrDefault("terminal_exception_type"),
            ["completeness_scope"] = "requested_runway_start_and_threshold_fields_not_entire_airport",
            ["raw_callback_bytes_status"] = "bounded_hex_prefix_per_callback",
            ["raw_callback_bytes_reason"] = "maximum_64_bytes_within_received_cbData",
            ["scenery_provenance_status"] = "unavailable",
            ["scenery_provenance_reason"] = "loaded_package_identity_not_in_requested_simconnect_contract",
            ["source_geometry_authority_added"] = false,
        };
        // The context is serialized only to measure it; above 4096 UTF-8 bytes a three-key
        // unavailable record replaces it, so callers never get a trimmed context.
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(context)) > MaxContextBytes)
            return new()
            {
                ["schema"] = Schema,
                ["status"] = "unavailable",
                ["reason"] = "identity_context_limit",
            };
        return context;
    }

    /// <summary>
    /// Throws InvalidDataException at the first broken rule; the last check returns from inside the
    /// try, so the finally still frees the buffer.
    /// </summary>
    internal static void SelfTest()
    {
        var identity = new SimulatorConnectionIdentity();
        long generation = identity.Begin();
        var open = OpenIdentity("FlightSimulator", 1, 2, 3, 4, 10, 0, 5, 6);
        identity.Opened(generation, open);
        if (!Equals(identity.Snapshot()["application_build_major"], 3u))
            throw new InvalidDataException("open_identity_missing");
        identity.Invalidate();
        identity.Opened(generation, open);
        if (!Equals(identity.Snapshot()["status"], "unavailable"))
            throw new InvalidDataException("closed_identity_revived");
        // A new Begin makes the earlier generation stale, so its open must not apply. The open for
        // the new generation, held in current, then does apply.
        long current = identity.Begin();
        identity.Opened(generation, open);
        if (!Equals(identity.Snapshot()["status"], "unavailable"))
            throw new InvalidDataException("late_identity_revived");
        identity.Opened(current, open);
        // before holds the first generation and the snapshot holds the newer one, so
        // main_connection_changed must be true; the empty lifecycle turns those keys into nulls.
        var context = Context(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), "2.4.117",
            new() { ["generation"] = generation }, identity.Snapshot(), open, new());
        if (!Equals(context["main_connection_changed"], true))
            throw new InvalidDataException("generation_change_missing");
        if (Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(context)) > MaxContextBytes)
            throw new InvalidDataException("identity_context_size");

        // 308 bytes is exactly the minimum ReadNativeOpen accepts: 12 + 256 + 40.
        IntPtr buffer = Marshal.AllocHGlobal(308);
        try
        {
            var data = new byte[308];
            Marshal.Copy(data, 0, buffer, data.Length);
            // Offset 276 is the third version field, which ReadNativeOpen maps to
            // application_build_major.
            Marshal.WriteInt32(buffer, 12 + 256 + 8, 12345);
            if (!Equals(ReadNativeOpen(buffer, 308)["application_build_major"], 12345u))
                throw new InvalidDataException("native_open_layout");
            try
            {
                // One byte short must throw InvalidDataException; any other exception type,
                // including the one thrown below, escapes the catch and fails the test.
                ReadNativeOpen(buffer, 307);
                throw new Exception("short_open_accepted");
            }
            catch (InvalidDataException)
            {
                return;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
