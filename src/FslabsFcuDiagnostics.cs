/*
 * Reads a fixed set of cockpit variables for one aircraft profile and decides when requests for
 * them may be sent and their replies used. FslabsFcuDiagnostics pairs each variable name with a
 * sample field by position and keeps only finite readings. FslabsFcuRequestGate holds one
 * confirmation per connection and aircraft generation. Reset starts it, Confirm records a checked
 * profile verdict and renews a two-second lease, Allowed checks that lease, Issue hands out
 * tracked request ids, and Accept consumes an id when its reply arrives. Changing profile
 * generation, verdict, connection or aircraft drops pending requests, so their replies are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

internal static class FslabsFcuDiagnostics
{
    internal const string AdapterHint = "fslabs_a321";
    internal const string PayloadKey = "msfs_fslabs_fcu_diagnostics";
    internal const string SchemaVersion = "acars_v2.msfs_fslabs_fcu_raw.v1";

    /// <summary>
    /// Index i here must match index i in Values, since RawSources pairs the two arrays by
    /// position.
    /// </summary>
    internal static readonly string[] SourceNames =
    {
        "L:FSL_FCU_HDG_MANAGED", "L:FSL_FCU_HDG_DASHED", "L:FSL_FCU_ALT_MANAGED",
        "L:FSL_FCU_SPD_MANAGED", "L:FSL_FCU_SPD_DASHED", "L:FSL_FCU_VS_DASHED",
        "L:FSL_FCU_TRKFPA", "L:FSL_FCU_MACH_MODE",
        "L:VC_GSLD_FCU_LOC_Brt_Lt", "L:VC_GSLD_FCU_APPR_Brt_Lt",
        "L:VC_GSLD_FCU_AP1_Brt_Lt", "L:VC_GSLD_FCU_AP2_Brt_Lt",
        "L:VC_GSLD_FCU_ATHR_Brt_Lt", "L:VC_GSLD_FCU_EXPED_Brt_Lt",
    };

    internal static double[] Values(FslabsFcuDiagnosticsData sample) => new[]
    {
        sample.HdgManaged, sample.HdgDashed, sample.AltManaged,
        sample.SpdManaged, sample.SpdDashed, sample.VsDashed,
        sample.TrkFpa, sample.MachMode, sample.LocLamp, sample.ApprLamp,
        sample.Ap1Lamp, sample.Ap2Lamp, sample.AthrLamp, sample.ExpedLamp,
    };

    /// <summary>
    /// NaN and infinite readings are left out, so the result can have fewer keys than SourceNames.
    /// </summary>
    internal static Dictionary<string, double> RawSources(FslabsFcuDiagnosticsData sample)
    {
        double[] values = Values(sample);
        var raw = new Dictionary<string, double>(SourceNames.Length);
        for (int i = 0; i < SourceNames.Length; i++)
            if (double.IsFinite(values[i])) raw[SourceNames[i]] = values[i];
        return raw;
    }
}

internal sealed class FslabsFcuRequestGate
{
    internal const string CommandSchema = "acars_v2.msfs_fslabs_profile_confirmation.v1";
    internal const uint FirstRequestId = 1000;
    internal const int MaxPending = 8;
    /// <summary>
    /// A confirmation lease lasts two seconds of Stopwatch ticks, and a pending request times out
    /// after five.
    /// </summary>
    private static readonly long LeaseTicks = Stopwatch.Frequency * 2L;
    private static readonly long RequestTimeoutTicks = Stopwatch.Frequency * 5L;
    /// <summary>
    /// Each pending id stores the connection, aircraft and profile generation it was sent under
    /// plus its send timestamp, and Accept compares these with the gate's current state.
    /// </summary>
    private readonly Dictionary<uint, (long Connection, int Aircraft, long Generation, long SentAt)>
        _pending = new();

    /// <summary>
    /// A profile generation of -1 and a _confirmedAt of 0 mean nothing is confirmed yet, so Allowed
    /// fails until Confirm succeeds.
    /// </summary>
    private long _connection, _profileGeneration = -1, _confirmedAt;
    private int _aircraft;
    private uint _nextRequestId = FirstRequestId;
    private bool _confirmedFslabs;

    internal void Reset(long connection, int aircraft)
    { _connection = connection; _aircraft = aircraft; _profileGeneration = -1; _confirmedAt = 0; _confirmedFslabs = false; _pending.Clear(); }
    /// <summary>
    /// Checks only the nonce and the optional flag: the nonce must be a hyphen-free 32-digit GUID
    /// (format N) other than all zeros, and ack_requested, when present, must be a JSON boolean.
    /// </summary>
    internal static bool TryValidateCommand(JsonElement command, out Guid nonce, out bool ackRequested)
    {
        nonce = Guid.Empty; ackRequested = false;
        if (command.ValueKind != JsonValueKind.Object
            || !command.TryGetProperty("command_nonce", out JsonElement value)
            || value.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(value.GetString(), "N", out nonce) || nonce == Guid.Empty)
            return false;
        if (command.TryGetProperty("ack_requested", out JsonElement ack)
            && ack.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return false;
        // When ack_requested is missing, ack keeps its default kind Undefined, so ackRequested
        // stays false.
        if (ack.ValueKind != JsonValueKind.Undefined) ackRequested = ack.GetBoolean();
        return true;
    }
    /// <summary>
    /// Accepts a verdict only for the connection and aircraft set by Reset, and only when the
    /// command repeats the same connector instance and both generations.
    /// </summary>
    internal bool Confirm(
        JsonElement command, string connectorInstance, long connection, int aircraft)
    {
        try
        {
            if (command.ValueKind != JsonValueKind.Object || _connection != connection
                || _aircraft != aircraft
                || command.GetProperty("schema_version").GetString() != CommandSchema
                || command.GetProperty("connector_instance_id").GetString() != connectorInstance
                || command.GetProperty("simconnect_generation").GetInt64() != connection
                || command.GetProperty("aircraft_identity_generation").GetInt32() != aircraft)
                return false;
            long generation = command.GetProperty("profile_generation").GetInt64();
            // Profile generations may not go backwards; an equal generation passes only when it
            // repeats the same verdict, which just renews the lease.
            if (generation < 0 || generation < _profileGeneration) return false;
            string profile = command.GetProperty("resolved_profile").GetString();
            bool locked = command.GetProperty("session_profile_locked").GetBoolean();
            // Only a locked session resolved to the adapter hint counts as confirmed; an unlocked
            // session gives false even with the right profile.
            bool fslabs = locked && profile == FslabsFcuDiagnostics.AdapterHint;
            if (generation == _profileGeneration && fslabs != _confirmedFslabs) return false;
            // Requests issued under an older generation or the opposite verdict are dropped, so
            // their replies cannot be accepted.
            if (generation != _profileGeneration || fslabs != _confirmedFslabs) _pending.Clear();
            _profileGeneration = generation;
            _confirmedFslabs = fslabs;
            _confirmedAt = Stopwatch.GetTimestamp();
            return true;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        { return false; }
    }
    /// <summary>
    /// Each failed condition also clears pending requests, so disabling the feature, stale identity
    /// or a lapsed lease abandons in-flight replies.
    /// </summary>
    internal bool Allowed(bool featureEnabled, bool identityFresh, bool fslabsHint, long connection, int aircraft)
    {
        if (!featureEnabled || !identityFresh || !fslabsHint || !_confirmedFslabs || _connection != connection
            || _aircraft != aircraft || _profileGeneration < 0 || _confirmedAt == 0
            || Stopwatch.GetTimestamp() - _confirmedAt > LeaseTicks) { _pending.Clear(); return false; }
        return true;
    }
    /// <summary>
    /// Returns null when eight requests are still pending after eviction, or when the counter
    /// reaches TelemetryRequestGate.FirstId, which keeps these ids below that range.
    /// </summary>
    internal uint? Issue(long connection, int aircraft)
    {
        long now = Stopwatch.GetTimestamp();
        // Expired keys are copied to an array first because a dictionary cannot be changed while
        // it is being enumerated.
        foreach (uint expired in _pending
                 .Where(entry => now - entry.Value.SentAt > RequestTimeoutTicks)
                 .Select(entry => entry.Key).ToArray()) _pending.Remove(expired);
        if (_pending.Count >= MaxPending || _nextRequestId >= TelemetryRequestGate.FirstId) return null;
        uint id = _nextRequestId++;
        _pending.Add(id, (connection, aircraft, _profileGeneration, now));
        return id;
    }
    internal void Cancel(uint id) => _pending.Remove(id);
    /// <summary>
    /// The id is removed before the checks, so each id is accepted at most once and a rejected
    /// reply also uses it up.
    /// </summary>
    internal bool Accept(uint id, long connection, int aircraft)
    {
        if (!_pending.Remove(id, out var request)) return false;
        return _confirmedFslabs && request.Connection == connection && request.Aircraft == aircraft
            && request.Generation == _profileGeneration
            && Stopwatch.GetTimestamp() - request.SentAt <= RequestTimeoutTicks
            && _connection == connection && _aircraft == aircraft;
    }
    internal int PendingCount => _pending.Count;
    internal long ProfileGeneration => _profileGeneration;
    internal static bool SelfTest()
    {
        // With matching numbers the command agrees with Reset(connection, aircraft); nonce and ack
        // override the defaults to make malformed input.
        static JsonElement Command(string profile, long connection, int aircraft, long generation,
            bool locked = true, object? nonce = null, object? ack = null)
        {
            var values = new Dictionary<string, object?>
            {
                ["schema_version"] = CommandSchema, ["connector_instance_id"] = "instance",
                ["simconnect_generation"] = connection, ["aircraft_identity_generation"] = aircraft,
                ["profile_generation"] = generation, ["resolved_profile"] = profile,
                ["session_profile_locked"] = locked,
                ["command_nonce"] = nonce ?? Guid.NewGuid().ToString("N"),
            };
            if (ack != null) values["ack_requested"] = ack;
            return JsonSerializer.SerializeToElement(values);
        }
        var gate = new FslabsFcuRequestGate();
        gate.Reset(1, 1);
        foreach (var invalid in new[]
        {
            Command(FslabsFcuDiagnostics.AdapterHint, 1, 1, 0, nonce: "not-a-guid"),
            Command(FslabsFcuDiagnostics.AdapterHint, 1, 1, 0, nonce: Guid.Empty.ToString("N")),
            Command(FslabsFcuDiagnostics.AdapterHint, 1, 1, 0, nonce: 7),
            Command(FslabsFcuDiagnostics.AdapterHint, 1, 1, 0, ack: "yes"),
        })
        {
            if (FslabsFcuRequestGate.TryValidateCommand(invalid, out _, out _)) return false;
        }
        if (!FslabsFcuRequestGate.TryValidateCommand(
            Command("fenix", 1, 1, 0, ack: true), out _, out bool ackRequested)
            || !ackRequested) return false;
        // Before any Confirm the profile generation is -1, so nothing is allowed.
        if (gate.Allowed(true, true, true, 1, 1)) return false;
        if (!gate.Confirm(Command("fenix", 1, 1, 1), "instance", 1, 1)
            || gate.Allowed(true, true, true, 1, 1)) return false;
        if (!gate.Confirm(Command(FslabsFcuDiagnostics.AdapterHint, 1, 1, 2), "instance", 1, 1)
            || !gate.Allowed(true, true, true, 1, 1)
            || gate.Allowed(false, true, true, 1, 1)) return false;
        uint? first = gate.Issue(1, 1);
        if (first == null) return false;
        // A newer generation with a fenix verdict clears the pending id, so it cannot be accepted.
        gate.Confirm(Command("fenix", 1, 1, 3), "instance", 1, 1);
        if (gate.Accept(first.Value, 1, 1) || gate.PendingCount != 0) return false;
        gate.Confirm(Command(FslabsFcuDiagnostics.AdapterHint, 1, 1, 4), "instance", 1, 1);
        if (gate.Accept(first.Value, 1, 1)) return false;
        uint? stale = gate.Issue(1, 1);
        // Reset to connection 2 drops the stale id, and a command that still names connection 1 is
        // refused.
        gate.Reset(2, 1);
        if (stale == null || gate.Accept(stale.Value, 2, 1)
            || gate.Confirm(Command(
                FslabsFcuDiagnostics.AdapterHint, 1, 1, 5), "instance", 2, 1))
            return false;
        gate.Confirm(Command(FslabsFcuDiagnostics.AdapterHint, 2, 1, 5), "instance", 2, 1);
        uint? afterReconnect = gate.Issue(2, 1);
        gate.Reset(2, 2);
        if (afterReconnect == null || gate.Accept(afterReconnect.Value, 2, 2)) return false;
        gate.Confirm(Command(FslabsFcuDiagnostics.AdapterHint, 2, 2, 6), "instance", 2, 2);
        uint? afterAircraft = gate.Issue(2, 2);
        // The last id is accepted once and refused the second time, which leaves nothing pending.
        return afterAircraft != null && gate.Accept(afterAircraft.Value, 2, 2)
            && !gate.Accept(afterAircraft.Value, 2, 2) && gate.PendingCount == 0;
    }
}
