/*
 * Records connector reconnect events into one JSON file on disk, bounded by event count, age and
 * byte size. Each TryRecord call runs under a lock and follows a fixed path. It loads the store,
 * discarding unreadable, oversized or other-schema content, then prunes it. It builds a sanitized
 * event from the input and folds it into the summary for this connector instance. It prunes again,
 * then writes through a sibling temporary file that is moved over the target. Exception text is
 * redacted and truncated, identifiers are reduced to ASCII letters, digits, '-', '.' and '_' with
 * a length cap, and any failure is reported as false.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// Raw values from the caller. Counters may be negative and strings unbounded, because TryRecord
/// clamps counters at zero and trims strings. A null ObservedUtc means the time of recording.
/// </summary>
internal sealed class MsfsReconnectEventInput
{
    internal required string EventType { get; init; }
    internal DateTime? ObservedUtc { get; init; }
    internal long EventSequence { get; init; }
    internal int ReconnectCycleId { get; init; }
    internal string? ReconnectState { get; init; }
    internal string? DisconnectSource { get; init; }
    internal int ConnectAttemptCount { get; init; }
    internal int ConnectSuccessCount { get; init; }
    internal int ReconnectAttemptCount { get; init; }
    internal int ReconnectSuccessCount { get; init; }
    internal int IdentityGeneration { get; init; }
    internal int AircraftLoadedEventSeq { get; init; }
    internal string? IdentityResetReason { get; init; }
    internal string? CanonicalAircraft { get; init; }
    internal string? CanonicalProfile { get; init; }
    internal Exception? Exception { get; init; }
    internal int? SimconnectExceptionValue { get; init; }
    internal string? RawIdentityAvailabilityState { get; init; }
    internal string? RawIdentityFingerprint { get; init; }
    internal string? NormalizedAtcType { get; init; }
    internal string? NormalizedAdapterHint { get; init; }
    internal bool? MaterialIdentityChange { get; init; }
    internal string? AircraftLoadedPathFingerprint { get; init; }
}

/// <summary>
/// Root object of the file, serialized as snake_case JSON with null properties omitted. A Schema
/// that does not match StoreSchema exactly makes LoadStore start a fresh store. EventsDropped
/// accumulates across every write.
/// </summary>
internal sealed class MsfsReconnectEventStore
{
    public string Schema { get; set; } =
        MsfsReconnectDiagnostics.StoreSchema;
    public string UpdatedAtUtc { get; set; } = string.Empty;
    public long EventsDropped { get; set; }
    public MsfsReconnectRetentionPolicy Retention { get; set; } = new();
    public List<MsfsReconnectInstanceSummary> Instances { get; set; } = new();
    public List<MsfsReconnectDiagnosticEvent> Events { get; set; } = new();
}

/// <summary>
/// LoadStore replaces this with a fresh default on every load, so values read from the file are
/// never used and the written copy always reports the constants.
/// </summary>
internal sealed class MsfsReconnectRetentionPolicy
{
    public int MaxEvents { get; set; } =
        MsfsReconnectDiagnostics.MaxEvents;
    public int MaxBytes { get; set; } =
        MsfsReconnectDiagnostics.MaxStorageBytes;
    public int RetentionSeconds { get; set; } =
        MsfsReconnectDiagnostics.RetentionSeconds;
    /// <summary>
    /// Descriptive text only; nothing in this code reads it.
    /// </summary>
    public string CleanupTrigger { get; set; } =
        "connector_event_append_and_connector_start";
}

/// <summary>
/// Per connector instance totals. The attempt and success counts take the maximum seen across
/// events rather than summing them. The dictionaries count events per key, and new keys become
/// "other" once 32 keys exist.
/// </summary>
internal sealed class MsfsReconnectInstanceSummary
{
    public string ConnectorInstanceId { get; set; } = string.Empty;
    public string StartedAtUtc { get; set; } = string.Empty;
    public string FirstObservedAtUtc { get; set; } = string.Empty;
    public string LastObservedAtUtc { get; set; } = string.Empty;
    public long LastEventSequence { get; set; }
    public int MaxReconnectCycleId { get; set; }
    public int ConnectAttemptCount { get; set; }
    public int ConnectSuccessCount { get; set; }
    public int ReconnectAttemptCount { get; set; }
    public int ReconnectSuccessCount { get; set; }
    /// <summary>
    /// Null until the first event, which sets it even when that event's value is zero. After that
    /// it holds the minimum, so a first event with 0 keeps it at 0.
    /// </summary>
    public int? FirstAircraftLoadedEventSeq { get; set; }
    public int LastAircraftLoadedEventSeq { get; set; }
    public long MaterialIdentityChangeCount { get; set; }
    public Dictionary<string, long> EventTypeCounts { get; set; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, long> InitiatingEventCounts { get; set; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, long>
        ExceptionFingerprintCounts { get; set; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, long>
        SimconnectExceptionValueCounts { get; set; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, long>
        IdentityResetReasonCounts { get; set; }
        = new(StringComparer.Ordinal);
    public Dictionary<string, long>
        RawIdentityStateCounts { get; set; }
        = new(StringComparer.Ordinal);
}

/// <summary>
/// Persisted shape of one event. Every string in it has already been bounded or sanitized by
/// TryRecord.
/// </summary>
internal sealed class MsfsReconnectDiagnosticEvent
{
    public string Schema { get; set; } =
        MsfsReconnectDiagnostics.EventSchema;
    public string ObservedAtUtc { get; set; } = string.Empty;
    public string ConnectorInstanceId { get; set; } = string.Empty;
    public long EventSequence { get; set; }
    public string EventType { get; set; } = string.Empty;
    public int ReconnectCycleId { get; set; }
    public string? ReconnectState { get; set; }
    public string? DisconnectSource { get; set; }
    public int ConnectAttemptCount { get; set; }
    public int ConnectSuccessCount { get; set; }
    public int ReconnectAttemptCount { get; set; }
    public int ReconnectSuccessCount { get; set; }
    public int IdentityGeneration { get; set; }
    public int AircraftLoadedEventSeq { get; set; }
    public string? IdentityResetReason { get; set; }
    public string? CanonicalAircraft { get; set; }
    public string? CanonicalProfile { get; set; }
    public string? ExceptionType { get; set; }
    public string? ExceptionMessage { get; set; }
    /// <summary>
    /// First 20 hex characters of SHA-256 over the exception type, a newline and the sanitized
    /// message.
    /// </summary>
    public string? ExceptionMessageFingerprint { get; set; }
    public int? ExceptionCode { get; set; }
    public int? SimconnectExceptionValue { get; set; }
    public string? RawIdentityAvailabilityState { get; set; }
    public string? RawIdentityFingerprint { get; set; }
    public string? NormalizedAtcType { get; set; }
    public string? NormalizedAdapterHint { get; set; }
    public bool? MaterialIdentityChange { get; set; }
    public string? AircraftLoadedPathFingerprint { get; set; }
}

internal sealed class MsfsReconnectDiagnostics
{
    internal const string EventSchema =
        "acars_v2.msfs_connector_reconnect_event.v1";
    internal const string StoreSchema =
        "acars_v2.msfs_connector_reconnect_event_store.v1";
    /// <summary>
    /// 1_048_576 bytes is 1024 × 1024, and 604_800 seconds is seven days.
    /// </summary>
    internal const int MaxEvents = 2048;
    internal const int MaxStorageBytes = 1_048_576;
    internal const int RetentionSeconds = 604_800;
    internal const int MaxExceptionMessageChars = 240;
    private const int MaxInstances = 32;
    private const int MaxCounterKeys = 32;
    private readonly string _path;
    private readonly string _connectorInstanceId;
    private readonly DateTime _connectorStartedUtc;
    /// <summary>
    /// Lock held for a whole load, modify and write cycle, so concurrent calls on this object
    /// cannot interleave writes. It covers this object only.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Shared by reading and writing so property names round-trip identically.
    /// </summary>
    private readonly System.Text.Json.JsonSerializerOptions _jsonOptions =
        new()
        {
            DefaultIgnoreCondition =
                JsonIgnoreCondition
                    .WhenWritingNull,
            PropertyNamingPolicy =
                System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
            WriteIndented = true,
        };
    /// <summary>
    /// A drive letter or UNC prefix, then everything up to a line break or quote, so spaces inside
    /// the path are consumed too.
    /// </summary>
    private static readonly Regex WindowsPathPattern = new(
        @"(?i)(?:[A-Z]:\\|\\\\)[^\r\n""']+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only /home, /users, /root and /tmp roots, not preceded by a letter or digit, up to
    /// whitespace, a quote, a comma or a semicolon.
    /// </summary>
    private static readonly Regex UnixPersonalPathPattern = new(
        @"(?i)(?<![A-Za-z0-9])/(?:home|users|root|tmp)/[^\s""',;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A key name, ':' or '=', and the value up to whitespace, a comma or a semicolon. The key name
    /// is replaced along with the value.
    /// </summary>
    private static readonly Regex SecretPattern = new(
        @"(?i)\b(?:api[_-]?key|apikey|secret|token|password|authorization)\s*[:=]\s*[^\s,;]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BearerPattern = new(
        @"(?i)\bBearer\s+[A-Za-z0-9._~+/=-]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex EmailPattern = new(
        @"(?i)\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex WhitespacePattern = new(
        @"\s+",
        RegexOptions.Compiled);

    /// <summary>
    /// A null or blank path leaves the recorder disabled. The instance id is reduced to at most 64
    /// allowed characters, and an id with none of them becomes "unknown".
    /// </summary>
    internal MsfsReconnectDiagnostics(
        string? path,
        string connectorInstanceId,
        DateTime connectorStartedUtc)
    {
        _path = path ?? string.Empty;
        _connectorInstanceId = BoundIdentifier(connectorInstanceId, 64);
        // A DateTime of unspecified kind is treated as local time here.
        _connectorStartedUtc = connectorStartedUtc.ToUniversalTime();
    }

    internal bool Enabled =>
        !string.IsNullOrWhiteSpace(_path);

    /// <summary>
    /// Returns true only after the file has been written. Returns false when disabled or when any
    /// step throws, after removing a leftover temporary file.
    /// </summary>
    internal bool TryRecord(MsfsReconnectEventInput input)
    {
        if (!Enabled) return false;
        try
        {
            lock (_gate)
            {
                // Also used as the retention reference, so the age cutoff is relative to the
                // event's time rather than the clock.
                var observedUtc = (input.ObservedUtc ?? DateTime.UtcNow)
                    .ToUniversalTime();
                // LoadStore already applies retention once, before this event is added.
                var store = LoadStore(observedUtc);
                var instance = GetOrCreateInstanceSummary(
                    store, observedUtc);
                // The type name is filtered to allowed characters. A name with none of them
                // becomes "Exception".
                var exceptionType = input.Exception == null ? null :
                    BoundIdentifier(input.Exception.GetType().FullName,
                        160, "Exception");
                var message = input.Exception == null ? null :
                    SanitizeExceptionMessage(input.Exception.Message);
                // Includes the type so identical messages from different exception types count
                // separately.
                var fingerprint = input.Exception == null ? null :
                    Fingerprint(exceptionType + "\n" + message);
                // Negative counters become zero. Blank strings become null and are omitted from
                // the JSON. Non-blank strings keep only allowed characters up to the given length;
                // for example CanonicalAircraft keeps 8.
                var item = new MsfsReconnectDiagnosticEvent
                {
                    ObservedAtUtc = UtcText(observedUtc),
                    ConnectorInstanceId = _connectorInstanceId,
                    EventSequence =
                        Math.Max(0, input.EventSequence),
                    EventType = BoundIdentifier(
                        input.EventType, 64, "other"),
                    ReconnectCycleId =
                        Math.Max(0, input.ReconnectCycleId),
                    ReconnectState =
                        BoundNullable(input.ReconnectState, 48),
                    DisconnectSource =
                        BoundNullable(input.DisconnectSource, 64),
                    ConnectAttemptCount =
                        Math.Max(0, input.ConnectAttemptCount),
                    ConnectSuccessCount =
                        Math.Max(0, input.ConnectSuccessCount),
                    ReconnectAttemptCount =
                        Math.Max(0, input.ReconnectAttemptCount),
                    ReconnectSuccessCount =
                        Math.Max(0, input.ReconnectSuccessCount),
                    IdentityGeneration =
                        Math.Max(0, input.IdentityGeneration),
                    AircraftLoadedEventSeq =
                        Math.Max(0, input.AircraftLoadedEventSeq),
                    IdentityResetReason =
                        BoundNullable(input.IdentityResetReason, 64),
                    CanonicalAircraft =
                        BoundNullable(input.CanonicalAircraft, 8),
                    CanonicalProfile =
                        BoundNullable(input.CanonicalProfile, 48),
                    ExceptionType = exceptionType,
                    ExceptionMessage = message,
                    ExceptionMessageFingerprint = fingerprint,
                    ExceptionCode = input.Exception?.HResult,
                    SimconnectExceptionValue =
                        input.SimconnectExceptionValue,
                    RawIdentityAvailabilityState =
                        BoundNullable(
                            input.RawIdentityAvailabilityState, 32),
                    RawIdentityFingerprint =
                        BoundNullable(
                            input.RawIdentityFingerprint, 64),
                    NormalizedAtcType =
                        BoundNullable(input.NormalizedAtcType, 8),
                    NormalizedAdapterHint =
                        BoundNullable(
                            input.NormalizedAdapterHint, 48),
                    MaterialIdentityChange =
                        input.MaterialIdentityChange,
                    AircraftLoadedPathFingerprint =
                        BoundNullable(
                            input.AircraftLoadedPathFingerprint, 64),
                };
                // Order matters here. The summary reflects the event before retention runs, and
                // retention sorts events by timestamp text. A new event with an early ObservedUtc
                // can therefore land at the front and be the one trimmed by the count or byte
                // caps.
                store.Events.Add(item);
                UpdateSummary(instance, item);
                store.UpdatedAtUtc = item.ObservedAtUtc;
                ApplyRetention(store, observedUtc);
                WriteBounded(store);
                return true;
            }
        }
        catch
        {
            TryDeleteTemporaryArtifact();
            return false;
        }
    }

    /// <summary>
    /// After the patterns, control characters other than whitespace are removed, whitespace runs
    /// become single spaces, and the result is cut to 240 characters. Null yields an empty string.
    /// </summary>
    internal static string SanitizeExceptionMessage(string? raw)
    {
        var value = raw ?? string.Empty;
        // Order matters: patterns run before control-character stripping and whitespace
        // collapsing, and truncation runs last. Cutting first could split a secret so no pattern
        // matches it. A drive or UNC path is replaced up to the next line break or quote, so the
        // rest of that line goes too. The bearer pattern runs before the key pattern, so
        // "Authorization: Bearer x" is replaced whole.
        value = WindowsPathPattern.Replace(value, "[PATH]");
        value = UnixPersonalPathPattern.Replace(value, "[PATH]");
        value = BearerPattern.Replace(value, "[SECRET]");
        value = SecretPattern.Replace(value, "[SECRET]");
        value = EmailPattern.Replace(value, "[EMAIL]");
        // Tabs and line breaks survive this filter so that the next step turns them into single
        // spaces.
        value = new string(value
            .Where(ch => !char.IsControl(ch) || char.IsWhiteSpace(ch))
            .ToArray());
        value = WhitespacePattern.Replace(value, " ").Trim();
        return value.Length <= MaxExceptionMessageChars
            ? value
            : value[..MaxExceptionMessageChars];
    }

    /// <summary>
    /// Collapses whitespace, trims and lowercases before hashing, so "Foo  Bar" and "foo bar"
    /// produce the same 20 hex characters (80 bits of the hash).
    /// </summary>
    internal static string Fingerprint(string value)
    {
        var normalized = WhitespacePattern.Replace(
            value ?? string.Empty, " ")
            .Trim()
            .ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return Convert.ToHexString(hash).ToLowerInvariant()[..20];
    }

    private MsfsReconnectEventStore LoadStore(DateTime nowUtc)
    {
        MsfsReconnectEventStore? store = null;
        try
        {
            // A file larger than the byte cap is not read. It is treated as absent and overwritten
            // on the next write.
            if (File.Exists(_path) &&
                new FileInfo(_path).Length <= MaxStorageBytes)
            {
                store = System.Text.Json.JsonSerializer
                    .Deserialize<MsfsReconnectEventStore>(
                        File.ReadAllText(_path, Encoding.UTF8),
                        _jsonOptions);
            }
        }
        catch
        {
            store = null;
        }
        // A parse failure, JSON null or a different schema all yield an empty store, and the old
        // content is lost when the store is written.
        if (store == null ||
            !string.Equals(
                store.Schema, StoreSchema, StringComparison.Ordinal))
        {
            store = new MsfsReconnectEventStore();
        }
        // Explicit JSON nulls for the lists would otherwise leave them null.
        store.Events ??= new();
        store.Instances ??= new();
        store.Retention = new MsfsReconnectRetentionPolicy();
        ApplyRetention(store, nowUtc);
        return store;
    }

    /// <summary>
    /// Matches the instance id ordinally. A new summary starts with first and last observed both
    /// set to this event's time.
    /// </summary>
    private MsfsReconnectInstanceSummary GetOrCreateInstanceSummary(
        MsfsReconnectEventStore store,
        DateTime observedUtc)
    {
        var item = store.Instances.FirstOrDefault(item =>
            string.Equals(
                item.ConnectorInstanceId,
                _connectorInstanceId,
                StringComparison.Ordinal));
        if (item != null) return item;
        item = new MsfsReconnectInstanceSummary
        {
            ConnectorInstanceId = _connectorInstanceId,
            StartedAtUtc = UtcText(_connectorStartedUtc),
            FirstObservedAtUtc = UtcText(observedUtc),
            LastObservedAtUtc = UtcText(observedUtc),
        };
        store.Instances.Add(item);
        return item;
    }

    private static void UpdateSummary(
        MsfsReconnectInstanceSummary summary,
        MsfsReconnectDiagnosticEvent item)
    {
        summary.LastObservedAtUtc = item.ObservedAtUtc;
        // Taking the maximum means repeated or out-of-order events never lower the cumulative
        // counts.
        summary.LastEventSequence = Math.Max(
            summary.LastEventSequence, item.EventSequence);
        summary.MaxReconnectCycleId = Math.Max(
            summary.MaxReconnectCycleId, item.ReconnectCycleId);
        summary.ConnectAttemptCount = Math.Max(
            summary.ConnectAttemptCount, item.ConnectAttemptCount);
        summary.ConnectSuccessCount = Math.Max(
            summary.ConnectSuccessCount, item.ConnectSuccessCount);
        summary.ReconnectAttemptCount = Math.Max(
            summary.ReconnectAttemptCount, item.ReconnectAttemptCount);
        summary.ReconnectSuccessCount = Math.Max(
            summary.ReconnectSuccessCount, item.ReconnectSuccessCount);
        summary.FirstAircraftLoadedEventSeq =
            summary.FirstAircraftLoadedEventSeq == null
                ? item.AircraftLoadedEventSeq
                : Math.Min(summary.FirstAircraftLoadedEventSeq.Value,
                    item.AircraftLoadedEventSeq);
        summary.LastAircraftLoadedEventSeq = Math.Max(
            summary.LastAircraftLoadedEventSeq,
            item.AircraftLoadedEventSeq);
        IncrementBounded(summary.EventTypeCounts, item.EventType);
        // Only these three event types count as initiating events.
        if (item.EventType is "receive_failure" or
            "connect_open_failure" or "quit_received")
        {
            IncrementBounded(
                summary.InitiatingEventCounts, item.EventType);
        }
        if (!string.IsNullOrWhiteSpace(
            item.ExceptionMessageFingerprint))
        {
            IncrementBounded(
                summary.ExceptionFingerprintCounts,
                item.ExceptionMessageFingerprint);
        }
        if (item.SimconnectExceptionValue != null)
        {
            IncrementBounded(
                summary.SimconnectExceptionValueCounts,
                item.SimconnectExceptionValue.Value.ToString(
                    CultureInfo.InvariantCulture));
        }
        // Reset reasons are counted only on identity_refresh_begin events, even if other events
        // carry one.
        if (item.EventType == "identity_refresh_begin" &&
            !string.IsNullOrWhiteSpace(item.IdentityResetReason))
        {
            IncrementBounded(
                summary.IdentityResetReasonCounts,
                item.IdentityResetReason);
        }
        if (!string.IsNullOrWhiteSpace(
            item.RawIdentityAvailabilityState))
        {
            IncrementBounded(
                summary.RawIdentityStateCounts,
                item.RawIdentityAvailabilityState);
        }
        if (item.MaterialIdentityChange == true)
            summary.MaterialIdentityChangeCount++;
    }

    /// <summary>
    /// The key is reduced to 80 allowed characters, and a key with none becomes "other". When 32
    /// keys already exist, an unseen key is counted under "other", which is added even if it is not
    /// yet among them.
    /// </summary>
    private static void IncrementBounded(
        Dictionary<string, long> counts,
        string rawKey)
    {
        var key = BoundIdentifier(rawKey, 80, "other");
        if (!counts.ContainsKey(key) &&
            counts.Count >= MaxCounterKeys)
            key = "other";
        counts[key] = counts.TryGetValue(key, out var current)
            ? current + 1
            : 1;
    }

    /// <summary>
    /// Drops events whose timestamp is unparsable or older than the cutoff, then orders the rest by
    /// timestamp text. Instance summaries get the same age filter, and the 32 most recently
    /// observed are kept. Finally the oldest events beyond 2048 are removed, each counted as
    /// dropped.
    /// </summary>
    private void ApplyRetention(
        MsfsReconnectEventStore store,
        DateTime nowUtc)
    {
        // The cutoff is seven days before nowUtc.
        var cutoff = nowUtc.AddSeconds(-RetentionSeconds);
        var before = store.Events.Count;
        store.Events = store.Events
            .Where(item =>
                ParseUtc(item.ObservedAtUtc) is { } utc &&
                utc >= cutoff)
            .OrderBy(item => item.ObservedAtUtc,
                StringComparer.Ordinal)
            .ToList();
        store.EventsDropped +=
            Math.Max(0, before - store.Events.Count);
        store.Instances = store.Instances
            .Where(item =>
                ParseUtc(item.LastObservedAtUtc) is { } utc &&
                utc >= cutoff)
            .OrderBy(item => item.LastObservedAtUtc,
                StringComparer.Ordinal)
            .TakeLast(MaxInstances)
            .ToList();
        // Removing index 0 drops the oldest event, because the list was just sorted ascending.
        while (store.Events.Count > MaxEvents)
        {
            store.Events.RemoveAt(0);
            store.EventsDropped++;
        }
    }

    /// <summary>
    /// Shrinks the serialized size by repeatedly dropping the oldest event and re-serializing,
    /// keeping at least one event. It then drops other instances' summaries, taking the
    /// earliest-observed first and always keeping this instance. If the result is still over the
    /// cap it throws, which TryRecord turns into false.
    /// </summary>
    private void WriteBounded(MsfsReconnectEventStore store)
    {
        var bytes = System.Text.Json.JsonSerializer
            .SerializeToUtf8Bytes(store, _jsonOptions);
        while (bytes.Length > MaxStorageBytes && store.Events.Count > 1)
        {
            store.Events.RemoveAt(0);
            store.EventsDropped++;
            bytes = System.Text.Json.JsonSerializer
                .SerializeToUtf8Bytes(store, _jsonOptions);
        }
        while (bytes.Length > MaxStorageBytes &&
               store.Instances.Count > 1)
        {
            var oldest = store.Instances.FindIndex(item =>
                !string.Equals(
                    item.ConnectorInstanceId,
                    _connectorInstanceId,
                    StringComparison.Ordinal));
            // Only this instance's summary remains, so nothing more can be removed from the list.
            if (oldest < 0) break;
            store.Instances.RemoveAt(oldest);
            bytes = System.Text.Json.JsonSerializer
                .SerializeToUtf8Bytes(store, _jsonOptions);
        }
        if (bytes.Length > MaxStorageBytes)
        {
            throw new IOException(
                "Reconnect diagnostic artifact exceeds its hard byte limit.");
        }
        var target = Path.GetFullPath(_path);
        var parent = Path.GetDirectoryName(target);
        if (string.IsNullOrWhiteSpace(parent))
            throw new IOException(
                "Reconnect diagnostic artifact has no parent directory.");
        Directory.CreateDirectory(parent);
        // The full content is written to a sibling ".tmp" file before the target is replaced, so a
        // failure while writing leaves the previous file in place.
        var temporary = target + ".tmp";
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, target, overwrite: true);
    }

    /// <summary>
    /// Cleanup after a failed record. Errors here are ignored so the caller still gets false.
    /// </summary>
    private void TryDeleteTemporaryArtifact()
    {
        try
        {
            var target = Path.GetFullPath(_path);
            var temporary = target + ".tmp";
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A timestamp without an offset is read as UTC, and the result is returned in UTC. Unparsable
    /// text gives null, which ApplyRetention treats as expired.
    /// </summary>
    private static DateTime? ParseUtc(string value)
    {
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal |
            DateTimeStyles.AssumeUniversal,
            out var result)
            ? result
            : null;
    }

    /// <summary>
    /// The "O" format of a UTC value has a fixed width and ends in "Z", so ordinal string order
    /// matches time order in ApplyRetention.
    /// </summary>
    private static string UtcText(DateTime value)
    {
        return value.ToUniversalTime()
            .ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '-', '.' and '_', then takes the first maxChars. For
    /// example "Sim Connect/Error!" becomes "SimConnectError". An empty result returns the
    /// fallback.
    /// </summary>
    private static string BoundIdentifier(
        string? value,
        int maxChars,
        string fallback = "unknown")
    {
        var result = new string((value ?? string.Empty)
            .Trim()
            .Where(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')
            .Take(maxChars)
            .ToArray());
        return string.IsNullOrWhiteSpace(result)
            ? fallback
            : result;
    }

    /// <summary>
    /// Blank input gives null, but input whose characters are all filtered out gives "other". For
    /// example "!!!" becomes "other".
    /// </summary>
    private static string? BoundNullable(string? value, int maxChars)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : BoundIdentifier(value, maxChars, "other");
    }
}
