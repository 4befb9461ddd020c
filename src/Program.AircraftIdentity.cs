/*
 * Tracks which aircraft the simulator reports and decides when that identity can be adopted. Each
 * telemetry sample's title, ATC model and ATC type are cleaned, and the type is normalized. A
 * candidate must then repeat on two calls in a row that carry identity text before it replaces the
 * stable identity fields. While no refresh is pending, a confirmed candidate that differs
 * materially from the stable one starts an identity refresh instead of being adopted. Raw identity
 * transitions and refresh completions go to the reconnect diagnostics store, where a failed write
 * never stops the connector. The remaining methods are console probes that drive these paths with
 * fixed inputs and overwrite the shared static state as they run.
 */
using Microsoft.FlightSimulator.SimConnect;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

internal static partial class Program {
    /// <summary>
    /// Every sample passes through here. It returns without touching the stable fields in three
    /// cases: the sample has no identity text, the candidate is seen for the first time, or a
    /// confirmed candidate is a material change. Otherwise it commits the candidate and clears any
    /// pending refresh. Example: a refresh is pending and the same aircraft arrives twice. The
    /// first call sets the count to 1 and returns, and the second raises it to 2 and commits.
    /// </summary>
    private static void ObserveAircraftIdentity(TelemetryData sample) {
        var title = CleanIdentityText(sample.Title);
        var atcModel = CleanIdentityText(sample.AtcModel);
        // A rejected type becomes "" and is treated as missing in every later check. The reason
        // survives only in _identityRejectionReason.
        var atcType = NormalizeIcao(CleanIdentityText(sample.AtcType), out var rejection);
        // The title is part of this fingerprint, so a title-only change, such as a new livery
        // name, restarts confirmation even though the material-change checks ignore the title.
        var candidateFingerprint = Sha256Text($"{title}\n{atcModel}\n{atcType}");
        // An all-empty sample leaves the candidate fingerprint and count untouched, so a blank
        // sample between two matching ones does not break their confirmation.
        if (string.IsNullOrWhiteSpace(title)
            && string.IsNullOrWhiteSpace(atcModel)
            && string.IsNullOrWhiteSpace(atcType)) {
            _identityRejectionReason = rejection;
            RecordRawIdentityTransition("unavailable", "", "", "", false);
            return;
        }
        // A new fingerprint restarts the count at 1 and a repeat increments it. A value that
        // alternates between two readings therefore never reaches 2.
        if (!candidateFingerprint.Equals(_identityCandidateFingerprint, StringComparison.Ordinal)) {
            _identityCandidateFingerprint = candidateFingerprint;
            _identityCandidateCount = 1;
        } else {
            _identityCandidateCount++;
        }
        // Adoption needs at least two matching calls. Every call after the second keeps passing
        // this check while the fingerprint stays the same.
        if (_identityCandidateCount < 2) return;
        var adapterHint = DetectAdapterHint(title, atcModel, atcType);
        // "complete" requires all three fields to survive cleaning and normalization. For example,
        // a rejected ATC type alone makes the state "partial".
        var availabilityState = !string.IsNullOrWhiteSpace(title)
            && !string.IsNullOrWhiteSpace(atcModel)
            && !string.IsNullOrWhiteSpace(atcType) ? "complete" : "partial";
        // The title is left out of this fingerprint, so liveries with the same model, type and
        // hint give the same 20-character value and RecordRawIdentityTransition suppresses them.
        var rawFingerprint = Sha256Text($"{atcModel}\n{atcType}\n{adapterHint}")[..20];
        var materialChange = false;
        // Material-change detection runs only against an adopted identity. While a refresh is
        // pending, the first confirmed candidate is accepted whatever it is, and its transition is
        // logged with the change flag set to false.
        if (!_identityRefreshPending) {
            materialChange = IsMaterialIdentityChange(title, atcModel, atcType, adapterHint);
            RecordRawIdentityTransition(
                availabilityState, rawFingerprint, atcType, adapterHint, materialChange);
            if (materialChange) {
                // The changed candidate is not adopted on this call. The count restarts at 1, so
                // the next matching sample raises it to 2 and, with the refresh now pending, is
                // committed.
                BeginIdentityRefresh("stable_identity_package_changed", true);
                _identityCandidateFingerprint = candidateFingerprint;
                _identityCandidateCount = 1;
                _identityRejectionReason = rejection;
                return;
            }
        } else {
            RecordRawIdentityTransition(
                availabilityState, rawFingerprint, atcType, adapterHint, false);
        }
        // This commit runs on every confirmed sample, not only after a refresh. The stable title
        // therefore follows the latest title, and the timestamp and completion diagnostic repeat
        // even when nothing was pending.
        _stableTitle = title;
        _stableAtcModel = atcModel;
        _stableAtcType = atcType;
        _stableAdapterHint = adapterHint;
        _identityRejectionReason = rejection;
        _identityRefreshPending = false;
        // The "O" format under the invariant culture gives ISO 8601 round-trip text that does not
        // vary with the machine locale.
        _identityObservedAtUtc = DateTime.UtcNow
            .ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        RecordReconnectDiagnostic("identity_refresh_complete");
    }

    /// <summary>
    /// Compares a confirmed candidate with the stable fields, in the order hint, ATC type, then
    /// model. A field counts only when it is non-empty on both sides, and the comparison ignores
    /// case. A model change alone counts only when the new sample also yields a hint. Example: a
    /// stable type of B738 and a new type of A321 gives true, while an empty stable type and a new
    /// type of A321 falls through to the model check.
    /// </summary>
    private static bool IsMaterialIdentityChange(
        string title, string atcModel, string atcType, string adapterHint) {
        if (!string.IsNullOrWhiteSpace(_stableAdapterHint)
            && !string.IsNullOrWhiteSpace(adapterHint)
            && !_stableAdapterHint.Equals(adapterHint, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(_stableAtcType)
            && !string.IsNullOrWhiteSpace(atcType)
            && !_stableAtcType.Equals(atcType, StringComparison.OrdinalIgnoreCase)) {
            return true;
        }
        return !string.IsNullOrWhiteSpace(_stableAtcModel)
            && !string.IsNullOrWhiteSpace(atcModel)
            && !_stableAtcModel.Equals(atcModel, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(adapterHint);
    }

    /// <summary>
    /// Lowercases the joined fields and requires a vendor token and a model token from the same
    /// rule. Rules are tried in order and the first match wins, so the result is exactly one hint
    /// or "". Matching is by plain substring, so a token also matches inside a longer word.
    /// </summary>
    private static string DetectAdapterHint(
        string title, string atcModel, string atcType) {
        var combined = $"{title} {atcModel} {atcType}".ToLowerInvariant();
        if (combined.Contains("fenix") && ContainsAny(combined, "a319", "a320", "a321", "a20n", "a21n")) return "fenix";
        if (combined.Contains("pmdg") && ContainsAny(combined, "737", "b738", "b739", "b736")) return "pmdg737";
        if (combined.Contains("pmdg") && ContainsAny(combined, "777", "b77w", "b772", "b773")) return "pmdg777";
        if (ContainsAny(combined, "flybywire", "a32nx") && ContainsAny(combined, "a320", "a20n", "a32nx")) return "fbw_a32nx";
        if (ContainsAny(combined, "fslabs", "flight sim labs") && ContainsAny(combined, "a321", "a21n")) return "fslabs_a321";
        if (ContainsAny(combined, "inibuilds", "ini builds") && ContainsAny(combined, "a359", "a350-900")) return "inibuilds_a359";
        return "";
    }

    /// <summary>
    /// Returns false for an empty token list. It ignores case itself, so it does not depend on the
    /// caller lowercasing the value.
    /// </summary>
    private static bool ContainsAny(string value, params string[] tokens) =>
        tokens.Any(token => value.Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null or whitespace becomes "". Otherwise the value is trimmed and cut to 160 characters, so
    /// a 200-character title keeps only its first 160 characters, and two titles sharing those
    /// characters fingerprint the same.
    /// </summary>
    private static string CleanIdentityText(string? value) {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var text = value.Trim();
        return text.Length <= 160 ? text : text[..160];
    }

    /// <summary>
    /// Runs its checks in order, and the first one that fails sets the reason and returns "".
    /// Examples: " b738 " returns "B738", "B-738" is malformed, "BOEING" (six letters) is overlong,
    /// and "X" is malformed. Empty input returns "" with an empty reason, so a missing type differs
    /// from a rejected one only by the reason.
    /// </summary>
    private static string NormalizeIcao(string value, out string rejectionReason) {
        rejectionReason = "";
        if (string.IsNullOrWhiteSpace(value)) {
            return "";
        }
        var text = value.Trim().ToUpperInvariant();
        // Any dot rejects the value, which covers resource-key style tokens before the shape
        // checks run.
        if (text.Contains('.') || text.EndsWith(".TEXT", StringComparison.OrdinalIgnoreCase)
            || text.Contains("RESOURCE", StringComparison.OrdinalIgnoreCase)) {
            rejectionReason = "invalid_icao_resource_token";
            return "";
        }
        if (text.Contains('/') || text.Contains('\\')) {
            rejectionReason = "invalid_icao_path";
            return "";
        }
        if (text is "UNKNOWN" or "NONE" or "NULL" or "N/A") {
            rejectionReason = "invalid_icao_placeholder";
            return "";
        }
        // A valid code is 2 to 5 ASCII letters or digits. The overlong reason depends only on
        // length, so a seven-character value containing a hyphen is reported as overlong, not
        // malformed.
        if (text.Length is < 2 or > 5 || text.Any(ch => !char.IsAsciiLetterOrDigit(ch))) {
            rejectionReason = text.Length > 5
                ? "invalid_icao_overlong"
                : "invalid_icao_malformed";
            return "";
        }
        return text;
    }

    /// <summary>
    /// Runs two request/response rounds through the telemetry gate and frame trigger with synthetic
    /// timestamps and prints one payload per round. Any unmatched step returns 1. Before the first
    /// round it sets the shared gate, connection generation 7, identity generation 2 and a loopback
    /// target host.
    /// </summary>
    private static int RunAcquisitionPayloadProbe() {
        var stopwatchFrequency = Stopwatch.Frequency;
        if (!TelemetryRequestGate.SelfTest()
            || !TelemetryFrameTrigger.SelfTest()) return 1;
        _telemetryGate = new TelemetryRequestGate(stopwatchFrequency);
        _frameEventsAvailable = true;
        _approachPauseFlags = 0U;
        _approachPauseGeneration = 1;
        _runtimeConnectionGeneration = 7;
        _aircraftIdentityGeneration = 2;
        _identityRefreshPending = false;
        _targetHost = "127.0.0.1";
        // Starts 0.6 s in the past (60/100 of a second in ticks), so every timestamp in the first
        // round lies before the current time.
        var probeStart = Stopwatch.GetTimestamp()
            - stopwatchFrequency * 60L / 100L;
        for (var index = 0; index < 2; index++) {
            var requestId = _telemetryGate.Issue(
                probeStart,
                _runtimeConnectionGeneration);
            if (requestId is null) return 1;
            // Each round issues at start, observes the frame at +10 ms, dispatches at +15 ms and
            // accepts the response at +20 ms (Frequency/50). All offsets are derived from
            // Stopwatch.Frequency, so they stand for the same durations on any machine.
            TelemetryFrame.Arm(
                requestId.Value,
                _runtimeConnectionGeneration,
                probeStart);
            // Observe must succeed and Dispatch must return a value. If either fails, the probe
            // ends with 1.
            if (!TelemetryFrame.Observe(
                requestId.Value,
                _runtimeConnectionGeneration,
                probeStart + stopwatchFrequency / 100L)
                || TelemetryFrame.Dispatch(
                    probeStart + stopwatchFrequency * 15L / 1000L)
                    is null) {
                return 1;
            }
            _lastFrameSample = (
                30,
                1,
                probeStart + stopwatchFrequency / 100L
            );
            _frameEventsSinceRequest = 0;
            var probeReceipt = probeStart + stopwatchFrequency / 50L;
            var answered = _telemetryGate.Accept(
                requestId.Value,
                _runtimeConnectionGeneration,
                probeReceipt);
            if (!answered.Matched) return 1;
            // AbsoluteTime advances 0.5 per round, which matches the 500 ms spacing between round
            // starts.
            var sample = new TelemetryData {
                AbsoluteTime = 6.39297532985E+10 + (0.5 * index),
                SimulationRate = 1,
                PlaneLatitude = 50,
                PlaneLongitude = 7,
                PlaneAltitude = 1650,
                PlaneAltAboveGround = 800,
                IndicatedAltitude = 1650,
                RadioHeight = 800,
                AirspeedIndicated = 140,
                AirspeedTrue = 144,
                GroundVelocity = 138,
                VerticalSpeed = -700,
                PlaneBankDegrees = 1,
                PlanePitchDegrees = -2.5,
                GearHandlePosition = 1,
                GearCenterPosition = 100,
                GearLeftPosition = 100,
                GearRightPosition = 100,
                Title = "Generic Airliner",
                AtcModel = "B738",
                AtcType = "BOEING",
            };
            var raw = BuildPayload(
                sample,
                probeReceipt,
                System.DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
                (
                    requestId.Value,
                    answered.Status,
                    answered.Issued
                )
            );
            Console.WriteLine(raw);
            // 20 ms plus 480 ms places the next round 500 ms after this one, so the second round
            // starts about 0.1 s before the current time.
            probeStart = probeReceipt + stopwatchFrequency * 48L / 100L;
        }
        return 0;
    }

    /// <summary>
    /// Drives the shared identity state through a scripted sequence of samples, loaded-aircraft
    /// events and a reconnect. Each check throws on mismatch, and the catch prints the exception
    /// and returns 1.
    /// </summary>
    private static int RunAircraftIdentityStateProbe() {
        try {
            if (!FslabsFcuRequestGate.SelfTest()) {
                throw new InvalidOperationException(
                    "FSLabs generation-bound read gate probe failed.");
            }
            if (!TelemetryRequestGate.SelfTest()
                || !TelemetryFrameTrigger.SelfTest()) {
                throw new InvalidOperationException(
                    "Telemetry request/response correlation gate probe failed.");
            }
            // Runs the path sanitization checks first, and their exceptions land in the same
            // catch.
            RunAircraftLoadedSanitizationProbe();
            _aircraftIdentityGeneration = 1;
            _aircraftLoadedEventSeq = 0;
            _lastAircraftLoadedFingerprint = "";
            _lastAircraftLoadedEventUtc = DateTime.MinValue;
            BeginIdentityRefresh("probe_started", false);
            var fenix = new TelemetryData {
                Title = "FenixA321 CFM", AtcModel = "A321", AtcType = "A321",
            };
            // A single observation only sets the candidate count to 1, so the refresh must still
            // be pending with an empty stable title.
            ObserveAircraftIdentity(fenix);
            if (!_identityRefreshPending || !string.IsNullOrWhiteSpace(_stableTitle)) {
                throw new InvalidOperationException(
                    "Identity became fresh before bounded confirmation.");
            }
            ObserveAircraftIdentity(fenix);
            if (_identityRefreshPending || _stableAdapterHint != "fenix") {
                throw new InvalidOperationException(
                    "Initial Fenix identity did not become fresh.");
            }
            var aircraftLoadedAt = DateTime.UtcNow;
            // The same path reported twice, 100 ms apart, must raise the generation only once (to
            // 2), count one event, and clear the stable identity.
            HandleAircraftLoadedEvent(
                @"C:\Users\Alice\Community\flybywire-aircraft-a320-neo\aircraft.cfg",
                aircraftLoadedAt);
            HandleAircraftLoadedEvent(
                @"C:\Users\Alice\Community\flybywire-aircraft-a320-neo\aircraft.cfg",
                aircraftLoadedAt.AddMilliseconds(100));
            if (_aircraftIdentityGeneration != 2 || _aircraftLoadedEventSeq != 1) {
                throw new InvalidOperationException(
                    "AircraftLoaded event was not de-duplicated.");
            }
            if (!_identityRefreshPending || !string.IsNullOrWhiteSpace(_stableTitle)) {
                throw new InvalidOperationException(
                    "Stale Fenix identity survived the reload boundary.");
            }
            // The evidence for generation 1 must stay under 8192 UTF-8 bytes and contain no user
            // folder or drive prefix. The stable hint must also not come from the loaded path's
            // package name, because that path is only observed and never used as identity.
            var evidence = JsonSerializer.Serialize(
                BuildAircraftIdentityProbeEvidence(1)
            );
            if (System.Text.Encoding.UTF8.GetByteCount(evidence) >= 8192
                || evidence.Contains("Alice", StringComparison.OrdinalIgnoreCase)
                || evidence.Contains("C:", StringComparison.OrdinalIgnoreCase)
                || _stableAdapterHint == "fbw_a32nx") {
                throw new InvalidOperationException(
                    "Observation-only field evidence contract failed.");
            }
            var pmdg = new TelemetryData {
                Title = "PMDG 737-800", AtcModel = "B738", AtcType = "B738",
            };
            ObserveAircraftIdentity(pmdg);
            ObserveAircraftIdentity(pmdg);
            if (_identityRefreshPending || _stableAdapterHint != "pmdg737") {
                throw new InvalidOperationException(
                    "PMDG identity did not become fresh in generation 2.");
            }
            // The first of the three title-only samples restarts confirmation, and the next two
            // commit the new title without a material change, so the generation must not move.
            var generationBeforeLivery = _aircraftIdentityGeneration;
            var liveryVariant = new TelemetryData {
                Title = "PMDG 737-800 New Livery",
                AtcModel = "B738",
                AtcType = "B738",
            };
            ObserveAircraftIdentity(liveryVariant);
            ObserveAircraftIdentity(liveryVariant);
            ObserveAircraftIdentity(liveryVariant);
            if (_aircraftIdentityGeneration != generationBeforeLivery) {
                throw new InvalidOperationException(
                    "Same-aircraft livery observations changed identity generation.");
            }
            // A single sample of the previous title only restarts confirmation at count 1, so
            // nothing is committed and the generation stays the same.
            ObserveAircraftIdentity(pmdg);
            if (_aircraftIdentityGeneration != generationBeforeLivery) {
                throw new InvalidOperationException(
                    "Pause-neutral repeated telemetry changed identity generation.");
            }
            // A reconnect must raise the generation to 3, set the refresh pending and clear the
            // stable title. Two matching samples must then restore the identity.
            BeginIdentityRefresh("simconnect_reconnected", true);
            if (_aircraftIdentityGeneration != 3
                || !_identityRefreshPending
                || !string.IsNullOrWhiteSpace(_stableTitle)) {
                throw new InvalidOperationException(
                    "Connector reconnect did not invalidate identity generation.");
            }
            ObserveAircraftIdentity(pmdg);
            ObserveAircraftIdentity(pmdg);
            if (_identityRefreshPending || _stableAdapterHint != "pmdg737") {
                throw new InvalidOperationException(
                    "Identity did not recover after connector reconnect.");
            }
            Console.WriteLine("Aircraft identity generation probe passed.");
            return 0;
        }
        catch (Exception exception) {
            Console.Error.WriteLine("Aircraft identity generation probe failed.");
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    /// <summary>
    /// Checks path sanitization case by case and throws on the first failing case. The backslash
    /// and forward-slash forms of one path must give the same fingerprint, so separator style does
    /// not change it.
    /// </summary>
    private static void RunAircraftLoadedSanitizationProbe() {
        var windowsPath = @"C:\Users\Alice\AppData\Roaming\Microsoft Flight Simulator\Packages\Community\flybywire-aircraft-a320-neo\aircraft.cfg";
        var first = SanitizeAircraftLoadedPath(windowsPath);
        var second = SanitizeAircraftLoadedPath(windowsPath.Replace('\\', '/'));
        if (Convert.ToString(first["aircraft_loaded_file_basename"], System.Globalization.CultureInfo.InvariantCulture) != "aircraft.cfg"
            || Convert.ToString(
                first["aircraft_loaded_parent_candidate"],
                System.Globalization.CultureInfo.InvariantCulture) != "flybywire-aircraft-a320-neo"
            || !Equals(
                first["aircraft_loaded_path_fingerprint"],
                second["aircraft_loaded_path_fingerprint"])) {
            throw new InvalidOperationException(
                "AircraftLoaded Windows path sanitization failed.");
        }
        var serialized = JsonSerializer.Serialize(first);
        // The serialized result must drop the drive, the user folder and the Users and Community
        // segments.
        if (serialized.Contains("Alice", StringComparison.OrdinalIgnoreCase)
            || serialized.Contains("C:", StringComparison.OrdinalIgnoreCase)
            || serialized.Contains("Community", StringComparison.OrdinalIgnoreCase)
            || serialized.Contains("Users", StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException(
                "AircraftLoaded sanitization retained private path data.");
        }
        // Covers other drives, relative paths, a bare file name, a control character and non-Latin
        // text. Each must have a status starting with "sanitized", a basename of 1 to 128
        // characters with no control characters, and must serialize.
        foreach (var raw in new[] {
            @"D:\MicrosoftStore\Official\OneStore\asobo-aircraft-a320-neo\aircraft.cfg",
            @"E:\SteamLibrary\steamapps\common\MicrosoftFlightSimulator\Community\inibuilds-aircraft-a320neo\aircraft.cfg",
            "relative/package/aircraft.cfg",
            "aircraft.cfg",
            "folder/control\u0001name.cfg",
            "пакет/самолёт.cfg",
        }) {
            var sanitized = SanitizeAircraftLoadedPath(raw);
            var basename = Convert.ToString(
                sanitized["aircraft_loaded_file_basename"],
                System.Globalization.CultureInfo.InvariantCulture
            );
            if (!Convert.ToString(
                    sanitized["aircraft_loaded_path_status"],
                    System.Globalization.CultureInfo.InvariantCulture
                )!.StartsWith("sanitized", StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(basename)
                || basename.Length > 128
                || basename.Any(char.IsControl)) {
                throw new InvalidOperationException(
                    "AircraftLoaded safe path case failed.");
            }
            _ = JsonSerializer.Serialize(sanitized);
        }
        // Empty input and a path containing ".." must return "invalid" with the basename, parent
        // candidate and fingerprint all null.
        foreach (var raw in new[] { "", "relative/../private/aircraft.cfg" }) {
            var sanitized = SanitizeAircraftLoadedPath(raw);
            if (Convert.ToString(
                    sanitized["aircraft_loaded_path_status"],
                    System.Globalization.CultureInfo.InvariantCulture
                ) != "invalid"
                || sanitized["aircraft_loaded_file_basename"] is not null
                || sanitized["aircraft_loaded_parent_candidate"] is not null
                || sanitized["aircraft_loaded_path_fingerprint"] is not null) {
                throw new InvalidOperationException(
                    "AircraftLoaded invalid path did not fail closed.");
            }
        }
        // A 1024-character parent folder must be cut to exactly 128 characters.
        var oversized = new string('x', 1024);
        var clipped = SanitizeAircraftLoadedPath("root/" + oversized + "/aircraft.cfg");
        if ((Convert.ToString(
                clipped["aircraft_loaded_parent_candidate"],
                System.Globalization.CultureInfo.InvariantCulture
            ) ?? "").Length != 128) {
            throw new InvalidOperationException(
                "AircraftLoaded parent candidate was not bounded.");
        }
    }

    /// <summary>
    /// Calls made while a cycle is active keep the same id. A new id is issued only after
    /// _reconnectCycleActive is cleared.
    /// </summary>
    private static void BeginReconnectCycle() {
        if (_reconnectCycleActive) return;
        _reconnectCycleId++;
        _reconnectCycleActive = true;
    }

    /// <summary>
    /// Snapshots the connection counters, reconnect cycle and state, identity generation, and the
    /// stable type and hint into one event, and passes it to the diagnostics store.
    /// </summary>
    private static void RecordReconnectDiagnostic(
        string eventType,
        DateTime? observedUtc = null,
        string? disconnectSource = null,
        Exception? exception = null,
        int? simconnectExceptionValue = null,
        string? rawIdentityAvailabilityState = null,
        string? rawIdentityFingerprint = null,
        string? normalizedAtcType = null,
        string? normalizedAdapterHint = null,
        bool? materialIdentityChange = null,
        string? aircraftLoadedPathFingerprint = null
    ) {
        var diagnostics = _reconnectDiagnostics;
        // With no store, or a disabled one, it returns before the sequence increments, so sequence
        // numbers count only attempted writes.
        if (diagnostics is null || !diagnostics.Enabled) return;
        // The sequence is incremented before TryRecord, so a failed write still uses a number and
        // the stored sequence can have gaps.
        _reconnectDiagnosticEventSequence++;
        var recorded = diagnostics.TryRecord(
            new MsfsReconnectEventInput {
                EventType = eventType,
                ObservedUtc = observedUtc,
                EventSequence = _reconnectDiagnosticEventSequence,
                ReconnectCycleId = _reconnectCycleId,
                ReconnectState = _reconnectState,
                DisconnectSource = disconnectSource,
                ConnectAttemptCount = _connectAttemptCount,
                ConnectSuccessCount = _connectSuccessCount,
                ReconnectAttemptCount = _reconnectAttemptCount,
                ReconnectSuccessCount = _reconnectSuccessCount,
                IdentityGeneration = _aircraftIdentityGeneration,
                AircraftLoadedEventSeq = _aircraftLoadedEventSeq,
                IdentityResetReason = _identityRefreshReason,
                CanonicalAircraft = _stableAtcType,
                CanonicalProfile = _stableAdapterHint,
                Exception = exception,
                SimconnectExceptionValue = simconnectExceptionValue,
                RawIdentityAvailabilityState = rawIdentityAvailabilityState,
                RawIdentityFingerprint = rawIdentityFingerprint,
                NormalizedAtcType = normalizedAtcType,
                NormalizedAdapterHint = normalizedAdapterHint,
                MaterialIdentityChange = materialIdentityChange,
                AircraftLoadedPathFingerprint = aircraftLoadedPathFingerprint
            }
        );
        // The failure message is printed once per process and later failures stay silent. Nothing
        // is thrown, so the connector keeps running.
        if (!recorded && !_reconnectDiagnosticWriteFailureLogged) {
            _reconnectDiagnosticWriteFailureLogged = true;
            Console.Error.WriteLine(
                "MSFS reconnect diagnostics unavailable; connector operation continues.");
        }
    }

    /// <summary>
    /// Logs only when something changed or a material change is flagged. An empty fingerprint or
    /// hint counts as unchanged and does not overwrite the remembered value. Example: after
    /// "complete" with fingerprint F, an "unavailable" call with "" logs because availability
    /// changed but keeps F. A later "complete" with F then logs again because availability changed
    /// back.
    /// </summary>
    private static void RecordRawIdentityTransition(
        string availabilityState,
        string fingerprint,
        string normalizedAtcType,
        string adapterHint,
        bool materialIdentityChange
    ) {
        var sameAvailability = availabilityState.Equals(
            _lastRawIdentityAvailabilityState,
            StringComparison.Ordinal
        );
        var sameFingerprint = string.IsNullOrWhiteSpace(fingerprint)
            || fingerprint.Equals(
                _lastRawIdentityFingerprint,
                StringComparison.Ordinal
            );
        var sameHint = string.IsNullOrWhiteSpace(adapterHint)
            || adapterHint.Equals(
                _lastRawIdentityAdapterHint,
                StringComparison.Ordinal
            );
        if (sameAvailability && sameFingerprint && sameHint && !materialIdentityChange) {
            return;
        }
        _lastRawIdentityAvailabilityState = availabilityState;
        if (!string.IsNullOrWhiteSpace(fingerprint)) {
            _lastRawIdentityFingerprint = fingerprint;
        }
        if (!string.IsNullOrWhiteSpace(adapterHint)) {
            _lastRawIdentityAdapterHint = adapterHint;
        }
        RecordReconnectDiagnostic(
            "raw_identity_transition",
            rawIdentityAvailabilityState: availabilityState,
            rawIdentityFingerprint: fingerprint,
            normalizedAtcType: normalizedAtcType,
            normalizedAdapterHint: adapterHint,
            materialIdentityChange: materialIdentityChange
        );
    }

    /// <summary>
    /// Writes a scripted event sequence to a store file in a fresh temp folder, reads it back to
    /// check the schema, size caps and redaction, then checks that a failed write returns false.
    /// The folder is deleted in finally, and any error from the delete is ignored.
    /// </summary>
    private static int RunReconnectDiagnosticsProbe() {
        var directory = Path.Combine(
            Path.GetTempPath(),
            "acars_v2_reconnect_diagnostics_probe_" + Guid.NewGuid().ToString("N")
        );
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "reconnect.json");
        var startedUtc = DateTime.MinValue;
        MsfsReconnectDiagnostics? diagnostics = null;
        long sequence = 0;
        // Each call bumps the sequence and stamps the event at startedUtc plus that many
        // milliseconds, so observed times strictly increase in write order. It relies on
        // diagnostics being assigned inside the try before the first call.
        bool Record(
            string eventType,
            int connectAttemptCount,
            int reconnectAttemptCount,
            int reconnectSuccessCount,
            Exception? exception = null,
            string? disconnectSource = null,
            int? simconnectExceptionValue = null,
            string? identityResetReason = null,
            int identityGeneration = 0,
            string? rawIdentityAvailabilityState = null,
            string? rawIdentityFingerprint = null,
            bool? materialIdentityChange = null
        ) {
            sequence++;
            return diagnostics!.TryRecord(
                new MsfsReconnectEventInput {
                    EventType = eventType,
                    ObservedUtc = startedUtc.AddMilliseconds(sequence),
                    EventSequence = sequence,
                    DisconnectSource = disconnectSource,
                    ConnectAttemptCount = connectAttemptCount,
                    ReconnectAttemptCount = reconnectAttemptCount,
                    ReconnectSuccessCount = reconnectSuccessCount,
                    IdentityGeneration = identityGeneration,
                    IdentityResetReason = identityResetReason,
                    Exception = exception,
                    SimconnectExceptionValue = simconnectExceptionValue,
                    RawIdentityAvailabilityState = rawIdentityAvailabilityState,
                    RawIdentityFingerprint = rawIdentityFingerprint,
                    MaterialIdentityChange = materialIdentityChange
                }
            );
        }
        try {
            startedUtc = DateTime.UtcNow;
            diagnostics = new MsfsReconnectDiagnostics(
                path,
                "probe-instance",
                startedUtc
            );
            sequence = 0;
            // Only these three writes must succeed here. Later return values are ignored and
            // checked indirectly through the read-back.
            if (!Record("connector_startup", 0, 0, 0)
                || !Record("connect_attempt", 0, 0, 0)
                || !Record("connect_success", 0, 0, 0)) {
                throw new InvalidOperationException(
                    "Normal connection diagnostics could not be written.");
            }
            Record(
                "receive_failure", 1, 1, 0,
                exception: new IOException("message pump failed")
            );
            Record(
                "disconnect", 1, 1, 0,
                disconnectSource: "receive_failure"
            );
            Record("connect_attempt", 1, 1, 0);
            Record(
                "identity_refresh_begin", 1, 1, 1,
                identityResetReason: "simconnect_reconnected"
            );
            Record(
                "connect_success", 1, 1, 1,
                identityResetReason: "simconnect_reconnected"
            );
            Record(
                "connect_open_failure", 2, 2, 1,
                exception: new InvalidOperationException("open failed")
            );
            Record("quit_received", 3, 3, 1);
            Record(
                "simconnect_exception", 3, 3, 1,
                simconnectExceptionValue: 17
            );
            Record("aircraft_loaded", 3, 3, 1, identityGeneration: 7);
            Record(
                "identity_refresh_begin", 3, 3, 1,
                identityResetReason: "aircraft_loaded_event",
                identityGeneration: 7
            );
            Record(
                "identity_refresh_begin", 3, 3, 1,
                identityResetReason: "stable_identity_package_changed",
                identityGeneration: 7,
                materialIdentityChange: true
            );
            Record(
                "raw_identity_transition", 3, 3, 1,
                identityGeneration: 7,
                rawIdentityAvailabilityState: "unavailable",
                rawIdentityFingerprint: ""
            );
            Record(
                "raw_identity_transition", 3, 3, 1,
                identityGeneration: 7,
                rawIdentityAvailabilityState: "complete",
                rawIdentityFingerprint: "0123456789abcdef0123"
            );
            // The exception message carries a path, a key value, a bearer token and an email
            // address, and none of them may appear in the stored file.
            Record(
                "receive_failure", 4, 4, 1,
                exception: new IOException(
                    @"C:\Users\Alice\private\file.dll api_key=top-secret Bearer abc.def alice@example.com"
                )
            );
            // The last attempt count passed is 5 + 2499 = 2504. The summary must report 2504,
            // while the event list stays within MaxEvents and the file stays within
            // MaxStorageBytes.
            for (var index = 0; index < 2500; index++) {
                Record("connect_attempt", 5 + index, 5 + index, 1);
            }
            // The store is written with snake_case property names, so it is read back with the
            // same naming policy.
            var store = JsonSerializer.Deserialize<MsfsReconnectEventStore>(
                File.ReadAllText(path),
                new JsonSerializerOptions {
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
                }
            );
            var raw = File.ReadAllText(path);
            var summary = store?.Instances.Single(item => item.ConnectorInstanceId == "probe-instance");
            if (store is null || store.Schema != MsfsReconnectDiagnostics.StoreSchema
                || store.Events.Count > MsfsReconnectDiagnostics.MaxEvents
                || new FileInfo(path).Length > MsfsReconnectDiagnostics.MaxStorageBytes
                || summary is null
                || summary.ReconnectAttemptCount != 2504
                || summary.ReconnectSuccessCount != 1
                || !summary.EventTypeCounts.ContainsKey("receive_failure")
                || !summary.EventTypeCounts.ContainsKey("connect_open_failure")
                || !summary.EventTypeCounts.ContainsKey("quit_received")
                || !summary.SimconnectExceptionValueCounts.ContainsKey("17")
                || !summary.IdentityResetReasonCounts.ContainsKey("aircraft_loaded_event")
                || !summary.IdentityResetReasonCounts.ContainsKey("stable_identity_package_changed")
                || !summary.RawIdentityStateCounts.ContainsKey("unavailable")
                || raw.Contains("Alice", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("top-secret", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("abc.def", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("alice@example.com", StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidOperationException(
                    "Reconnect diagnostic schema/retention/redaction probe failed.");
            }
            // The folder is passed as the file path so the write cannot succeed. TryRecord must
            // return false rather than throw.
            var failOpen = new MsfsReconnectDiagnostics(
                directory,
                "write-failure",
                startedUtc
            );
            if (failOpen.TryRecord(
                new MsfsReconnectEventInput {
                    EventType = "receive_failure"
                })) {
                throw new InvalidOperationException(
                    "Diagnostic write failure did not fail open.");
            }
            Console.WriteLine("MSFS reconnect diagnostics probe passed.");
            return 0;
        }
        catch (Exception exception) {
            Console.Error.WriteLine("MSFS reconnect diagnostics probe failed.");
            Console.Error.WriteLine(exception);
            return 1;
        }
        finally {
            try { Directory.Delete(directory, true); } catch { }
        }
    }
}
