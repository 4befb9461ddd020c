/*
 * Builds the connector's identity record, the raw navigation and autopilot diagnostic payloads,
 * and sanitized evidence from aircraft-loaded paths, and tracks aircraft identity refresh through
 * shared static fields such as the generation counter and the stable title, ATC model and ATC
 * type. HandleAircraftLoadedEvent debounces repeated paths, calls BeginIdentityRefresh to reset
 * frame, navigation and identity state, and only then stores the sanitized evidence, because the
 * reset overwrites that field. Endpoint ownership is a named mutex whose name is derived from a
 * SHA-256 of the normalized host and port. Two self-check probes return process exit codes: one
 * for containment of optional telemetry diagnostics, one for endpoint mutex behaviour and the
 * managed-launch identity fields.
 */
using System.Diagnostics;
using System.Globalization;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.FlightSimulator.SimConnect;

internal static partial class Program
{
    /// <summary>
    /// Each check throws InvalidDataException with a short tag, and the catch below turns any
    /// exception into exit code 1; the method returns 0 only when every check passes.
    /// </summary>
    private static int RunTelemetryDiagnosticContainmentProbe()
    {
        try
        {
            // The instance id is captured before the loop so that the checks can prove an identity
            // refresh in the middle of the run never replaces it.
            var expectedInstanceId = Convert.ToString(
                ConnectorIdentityWithClientVersion()["connector_instance_id"],
                CultureInfo.InvariantCulture) ?? throw new InvalidDataException(
                    "connector_instance_id_missing");
            // The reconnect counters are snapshotted here; the final check requires them
            // unchanged, which shows that the forced refresh at iteration 1,000 did not count as a
            // reconnect.
            var cycleId = _reconnectCycleId;
            var attempts = _reconnectAttemptCount;
            var successes = _reconnectSuccessCount;
            var payloads = 0;
            for (var index = 0; index < 2_000; index++)
            {
                // Halfway through the 2,000 iterations this simulates a reconnect by resetting
                // identity state and bumping the aircraft identity generation, so the last 1,000
                // payloads are built after a refresh.
                if (index == 1_000)
                {
                    BeginIdentityRefresh(
                        reason: "simconnect_reconnected",
                        incrementGeneration: true);
                }

                var normalFragment = new Dictionary<string, object?>
                {
                    ["SIM ON GROUND"] = 0.0,
                    ["connector_identity"] = ConnectorIdentityWithClientVersion(),
                };
                // With a factory that succeeds and reportFailure off, attachment must return true;
                // a false result fails the probe at once.
                if (!TryAttachRunwayGeometryDiagnostics(
                    normalFragment,
                    () => new Dictionary<string, object?>
                    {
                        ["schema_version"] = RunwayFacilityDiagnosticService.Schema,
                        ["request_uuid"] = Guid.NewGuid().ToString(),
                    },
                    reportFailure: false))
                {
                    throw new InvalidDataException("runway_diagnostic_attachment_missing");
                }
                // The attached value must be a Dictionary<string, object?>, otherwise the cast
                // yields null and a type error is thrown; its connector_instance_id must match the
                // captured id ordinally.
                if (!string.Equals(
                    Convert.ToString(
                        (normalFragment["msfs_runway_geometry_diagnostics"] as
                            Dictionary<string, object?> ??
                            throw new InvalidDataException("runway_diagnostic_fragment_type")
                        )["connector_instance_id"],
                        CultureInfo.InvariantCulture),
                    expectedInstanceId,
                    StringComparison.Ordinal))
                {
                    throw new InvalidDataException("connector_instance_id_changed");
                }
                // Serialization runs only so that any exception surfaces inside the try; the
                // resulting string is discarded.
                JsonSerializer.Serialize(normalFragment);
                payloads += 1;
            }

            var injectedFailureFragment = new Dictionary<string, object?>
            {
                ["SIM ON GROUND"] = 1.0,
                ["connector_identity"] = ConnectorIdentityWithClientVersion(),
            };
            // The factory throws, so the probe expects attachment to return false and leave the
            // fragment without the diagnostics key; the final check verifies both.
            var injectedFailureAttached = TryAttachRunwayGeometryDiagnostics(
                injectedFailureFragment,
                () => throw new InvalidOperationException(
                    "injected_optional_diagnostic_failure"),
                reportFailure: false);
            var injectedFailurePayload = JsonSerializer.Serialize(injectedFailureFragment);
            // The same fragment is reused with a factory whose value is a delegate, and attachment
            // is again expected to return false while the fragment still serializes with its core
            // field.
            var unsupportedAttached = TryAttachRunwayGeometryDiagnostics(
                injectedFailureFragment,
                () => new Dictionary<string, object?>
                {
                    ["unsupported"] = new Action(() => { }),
                },
                reportFailure: false);
            var unsupportedPayload = JsonSerializer.Serialize(injectedFailureFragment);

            // A copy of the fragment gets a 65,536-character string (64 * 1024) in the diagnostics
            // slot, so that only the size limit of the serializer is tested.
            var cappedFragment = new Dictionary<string, object?>(injectedFailureFragment);
            cappedFragment["msfs_runway_geometry_diagnostics"] =
                new string('x', 64 * 1024);
            // The checks require SerializeTelemetryWithOptionalDiagnostics to remove the oversized
            // key from the dictionary passed in, keep SIM ON GROUND, and produce at most 61,440
            // UTF-8 bytes.
            var cappedPayload = SerializeTelemetryWithOptionalDiagnostics(cappedFragment);
            if (cappedFragment.ContainsKey("msfs_runway_geometry_diagnostics") ||
                !cappedPayload.Contains("SIM ON GROUND", StringComparison.Ordinal) ||
                Encoding.UTF8.GetByteCount(cappedPayload) > 61_440)
            {
                throw new InvalidDataException("oversize_diagnostic_lost_core_telemetry");
            }

            // One combined contract: both faulty attachments returned false, core telemetry
            // survived, no diagnostics key remained, all 2,000 payloads were built, the reconnect
            // counters did not move and the shared ConnectorIdentity still carries the original
            // instance id.
            if (injectedFailureAttached || unsupportedAttached ||
                !injectedFailurePayload.Contains("SIM ON GROUND", StringComparison.Ordinal) ||
                !unsupportedPayload.Contains("SIM ON GROUND", StringComparison.Ordinal) ||
                injectedFailureFragment.ContainsKey(
                    "msfs_runway_geometry_diagnostics") ||
                payloads != 2_000 ||
                _reconnectCycleId != cycleId ||
                _reconnectAttemptCount != attempts ||
                _reconnectSuccessCount != successes ||
                !string.Equals(
                    Convert.ToString(
                        ConnectorIdentity["connector_instance_id"],
                        CultureInfo.InvariantCulture),
                    expectedInstanceId,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("optional_diagnostic_fault_containment_contract");
            }

            Console.WriteLine(
                "MSFS telemetry diagnostic containment probe passed: payloads=" +
                payloads.ToString(CultureInfo.InvariantCulture) +
                " injected_failure=contained reconnect_delta=0 " +
                "connector_instance_stable=true.");
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("MSFS telemetry diagnostic containment probe failed.");
            Console.Error.WriteLine(exception);
            return 1;
        }
    }

    /// <summary>
    /// Nonzero raw flag fields become booleans, ident strings are trimmed and cut to 64 characters,
    /// and numeric fields pass through unchanged except that non-finite doubles are removed below.
    /// The wrapper takes its timestamp, sequence and generation from shared static fields, not from
    /// the sample.
    /// </summary>
    private static Dictionary<string, object?> BuildNavigationDiagnosticsPayload(
        NavigationDiagnosticsData sample)
    {
        var rawNav = new Dictionary<string, object?>
        {
            ["hsi_cdi_raw"] = sample.HsiCdiNeedle,
            ["hsi_cdi_valid"] = sample.HsiCdiNeedleValid != 0,
            ["hsi_gsi_raw"] = sample.HsiGsiNeedle,
            ["hsi_gsi_valid"] = sample.HsiGsiNeedleValid != 0,
            ["hsi_has_localizer"] = sample.HsiHasLocalizer != 0,
            ["hsi_station_ident"] = BoundedNavText(sample.HsiStationIdent),
            ["gps_drives_nav1"] = sample.GpsDrivesNav1 != 0,
            ["autopilot_nav_selected"] = sample.AutopilotNavSelected,
            ["nav1_cdi_raw"] = sample.NavCdi1,
            ["nav1_gsi_raw"] = sample.NavGsi1,
            ["nav1_has_nav"] = sample.NavHasNav1 != 0,
            ["nav1_has_localizer"] = sample.NavHasLocalizer1 != 0,
            ["nav1_has_glideslope"] = sample.NavHasGlideSlope1 != 0,
            ["nav1_codes"] = sample.NavCodes1,
            ["nav1_frequency_mhz"] = sample.NavActiveFrequency1,
            ["nav1_ident"] = BoundedNavText(sample.NavIdent1),
            ["nav1_backcourse_flags"] = sample.NavBackCourseFlags1,
            ["nav2_cdi_raw"] = sample.NavCdi2,
            ["nav2_gsi_raw"] = sample.NavGsi2,
            ["nav2_has_nav"] = sample.NavHasNav2 != 0,
            ["nav2_has_localizer"] = sample.NavHasLocalizer2 != 0,
            ["nav2_has_glideslope"] = sample.NavHasGlideSlope2 != 0,
            ["nav2_codes"] = sample.NavCodes2,
            ["nav2_frequency_mhz"] = sample.NavActiveFrequency2,
            ["nav2_ident"] = BoundedNavText(sample.NavIdent2),
            ["nav2_backcourse_flags"] = sample.NavBackCourseFlags2,
            ["gps_approach_type"] = sample.GpsApproachType,
            ["gps_is_approach_active"] = sample.GpsIsApproachActive != 0,
            ["nav1_glideslope_error_degrees"] = sample.NavGlideSlopeError1,
            ["nav2_glideslope_error_degrees"] = sample.NavGlideSlopeError2,
            ["autopilot_backcourse_hold"] = sample.AutopilotBackcourseHold != 0,
        };

        // The keys are copied into an array first, since removing entries from a dictionary while
        // enumerating it throws. Only values boxed as double are checked, so NaN or infinity in
        // another numeric type is kept.
        foreach (var key in rawNav
            .Where(item => item.Value is double value && !double.IsFinite(value))
            .Select(item => item.Key)
            .ToArray())
        {
            rawNav.Remove(key);
        }

        return new Dictionary<string, object?>
        {
            ["schema_version"] = "acars_v2.msfs_nav_connector_raw.v1",
            ["observed_at_utc"] = _navigationDiagnosticsObservedAtUtc,
            ["sequence"] = _navigationDiagnosticsSequence,
            ["aircraft_identity_generation"] = _aircraftIdentityGeneration,
            ["raw_nav"] = rawNav,
        };
    }

    /// <summary>
    /// The autopilot sample is copied into raw_ap as it is, under simulator variable names, with no
    /// filtering of non-finite values; the envelope shares the generation field with the navigation
    /// payload.
    /// </summary>
    private static Dictionary<string, object?> BuildUniversalApDiagnosticsPayload(
        UniversalApDiagnosticsData sample)
    {
        return new Dictionary<string, object?>
        {
            ["schema_version"] = "acars_v2.msfs_universal_ap_raw.v1",
            ["observed_at_utc"] = _universalApObservedAtUtc,
            ["sequence"] = _universalApSequence,
            ["aircraft_identity_generation"] = _aircraftIdentityGeneration,
            ["raw_ap"] = new Dictionary<string, object?>
            {
                ["AUTOPILOT HEADING LOCK"] = sample.HeadingLock,
                ["AUTOPILOT NAV1 LOCK"] = sample.Nav1Lock,
                ["AUTOPILOT APPROACH HOLD"] = sample.ApproachHold,
                ["AUTOPILOT APPROACH ARM"] = sample.ApproachArm,
                ["AUTOPILOT APPROACH CAPTURED"] = sample.ApproachCaptured,
                ["AUTOPILOT APPROACH IS LOCALIZER"] = sample.ApproachIsLocalizer,
                ["AUTOPILOT GLIDESLOPE ARM"] = sample.GlideslopeArm,
                ["AUTOPILOT GLIDESLOPE ACTIVE"] = sample.GlideslopeActive,
                ["AUTOPILOT GLIDESLOPE HOLD"] = sample.GlideslopeHold,
                ["AUTOPILOT ALTITUDE LOCK"] = sample.AltitudeLock,
                ["AUTOPILOT VERTICAL HOLD"] = sample.VerticalHold,
                ["AUTOPILOT FLIGHT LEVEL CHANGE"] = sample.FlightLevelChange,
                ["AUTOPILOT AVIONICS MANAGED"] = sample.AvionicsManaged,
            },
        };
    }

    /// <summary>
    /// Null becomes empty, surrounding whitespace is trimmed, and text longer than 64 characters
    /// keeps its first 64; for example a 70-character ident returns characters 0–63. Trimming
    /// happens before the cut, so a cut can leave trailing spaces.
    /// </summary>
    private static string BoundedNavText(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length <= 64 ? text : text[..64];
    }

    /// <summary>
    /// Only the keys listed below are inspected. A key is removed only when it is present and its
    /// value is a NaN or infinite double; absent keys and values of other types are left alone.
    /// </summary>
    private static void RemoveNonFiniteSelectedTelemetry(
        Dictionary<string, object?> payload)
    {
        foreach (var key in new[]
        {
            "AIRSPEED TRUE",
            "GENERAL ENG THROTTLE LEVER POSITION:1",
            "GENERAL ENG THROTTLE LEVER POSITION:2",
            "GENERAL ENG THROTTLE LEVER POSITION:3",
            "GENERAL ENG THROTTLE LEVER POSITION:4",
            "SPOILERS HANDLE POSITION",
            "SPOILERS LEFT POSITION",
            "SPOILERS RIGHT POSITION",
            "LEADING EDGE FLAPS LEFT PERCENT",
            "LEADING EDGE FLAPS RIGHT PERCENT",
            "LEADING EDGE FLAPS LEFT INDEX",
            "LEADING EDGE FLAPS RIGHT INDEX",
            "GENERAL ENG EXHAUST GAS TEMPERATURE:1",
            "GENERAL ENG EXHAUST GAS TEMPERATURE:2",
            "GENERAL ENG EXHAUST GAS TEMPERATURE:3",
            "GENERAL ENG EXHAUST GAS TEMPERATURE:4",
            "TOTAL WEIGHT",
            "EMPTY WEIGHT",
            "CG PERCENT",
            "PAYLOAD STATION COUNT",
            "PAYLOAD STATION WEIGHT:1",
            "PAYLOAD STATION WEIGHT:2",
            "PAYLOAD STATION WEIGHT:3",
            "PAYLOAD STATION WEIGHT:4",
            "PAYLOAD STATION WEIGHT:5",
            "PAYLOAD STATION WEIGHT:6",
            "PAYLOAD STATION WEIGHT:7",
            "PAYLOAD STATION WEIGHT:8",
            "PAYLOAD STATION WEIGHT:9",
            "PAYLOAD STATION WEIGHT:10",
            "PAYLOAD STATION WEIGHT:11",
            "PAYLOAD STATION WEIGHT:12",
            "PAYLOAD STATION WEIGHT:13",
            "PAYLOAD STATION WEIGHT:14",
            "PAYLOAD STATION WEIGHT:15",
        })
        {
            if (payload.TryGetValue(key, out var value) &&
                value is double number &&
                !double.IsFinite(number))
            {
                payload.Remove(key);
            }
        }
    }

    /// <summary>
    /// A new dictionary is returned on every call, copied from ConnectorIdentity, so the added
    /// launch and endpoint fields never change the shared record. managed_by_launcher is true
    /// exactly when the managed launch id is non-blank, and managed_launch_id is added only in that
    /// case.
    /// </summary>
    private static Dictionary<string, object?> ConnectorIdentityWithClientVersion()
    {
        var identity = new Dictionary<string, object?>(ConnectorIdentity)
        {
            ["client_version"] = _clientVersion,
            ["target_host"] = _targetHost,
            ["target_port"] = _targetPort,
            ["connector_started_utc"] = ConnectorStartedUtc,
            ["managed_by_launcher"] = !string.IsNullOrWhiteSpace(_managedLaunchId),
        };
        if (!string.IsNullOrWhiteSpace(_managedLaunchId))
        {
            identity["managed_launch_id"] = _managedLaunchId;
        }

        return identity;
    }

    /// <summary>
    /// Each call makes a new 32-hex-digit instance id ("N" format, no hyphens), so calling it again
    /// gives a different connector_instance_id. The version falls back from the informational
    /// version to the assembly version to "unknown". The executable path is sent only as a SHA-256
    /// hash.
    /// </summary>
    private static Dictionary<string, object?> BuildConnectorIdentity()
    {
        var process = Process.GetCurrentProcess();
        var processPath = Environment.ProcessPath ?? string.Empty;
        var executableName = string.IsNullOrWhiteSpace(processPath)
            ? "msfs_connector.exe"
            : Path.GetFileName(processPath);
        var assembly = Assembly.GetExecutingAssembly();
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        var connectorVersion = string.IsNullOrWhiteSpace(informationalVersion)
            ? assembly.GetName().Version?.ToString() ?? "unknown"
            : informationalVersion;

        var buildFingerprint = "unavailable";
        // The build fingerprint is the last-write ticks and the byte length of the executable. Any
        // exception, including the one FileInfo throws for an empty path, leaves it as
        // "unavailable".
        try
        {
            var file = new FileInfo(processPath);
            buildFingerprint = $"{file.LastWriteTimeUtc.Ticks}:{file.Length}";
        }
        catch
        {
        }

        return new Dictionary<string, object?>
        {
            ["schema"] = "acars_v2.msfs_connector_identity.v1",
            ["connector_instance_id"] = Guid.NewGuid().ToString("N"),
            ["pid"] = Environment.ProcessId,
            ["connector_version"] = connectorVersion,
            ["process_start_utc"] = process.StartTime.ToUniversalTime().ToString(
                "O",
                CultureInfo.InvariantCulture),
            ["executable_basename"] = executableName,
            ["executable_path_fingerprint"] = Sha256Text(processPath),
            ["connector_build_fingerprint"] = buildFingerprint,
        };
    }

    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters; null is hashed as the empty
    /// string.
    /// </summary>
    private static string Sha256Text(string value)
    {
        return Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();
    }

    private static string EndpointMutexName(string host, int port)
    {
        var normalized = (host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant() +
            ":" + port.ToString(CultureInfo.InvariantCulture);
        return EndpointMutexPrefix + Sha256Text(normalized);
    }

    /// <summary>
    /// WaitOne(0) polls without blocking. An AbandonedMutexException still grants ownership to this
    /// thread, so it is reported as acquired.
    /// </summary>
    private static bool TryAcquireEndpointMutex(Mutex mutex)
    {
        try
        {
            return mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The recovered caller is the exclusive owner and must release it.
            return true;
        }
    }

    /// <summary>
    /// Mutex ownership is per thread and re-entrant for the thread that owns it, so a test for a
    /// competing owner has to run on another thread. The thread releases what it gets before it
    /// exits, so the probe itself never leaves a mutex abandoned. Join makes the captured flag safe
    /// to read.
    /// </summary>
    private static bool TryAcquireOnThread(string name)
    {
        var acquired = false;
        var probeThread = new Thread(() =>
        {
            using var mutex = new Mutex(false, name);
            if (!TryAcquireEndpointMutex(mutex))
            {
                return;
            }

            acquired = true;
            mutex.ReleaseMutex();
        });
        probeThread.Start();
        probeThread.Join();
        return acquired;
    }

    /// <summary>
    /// Returns 2 on the first failed step and 0 after all pass. The port is spread by process id so
    /// that parallel runs are unlikely to share names: pid 12345 gives 55,001 + 345 = 55,346.
    /// </summary>
    private static int RunEndpointSingletonProbe()
    {
        var port = 55_001 + (Environment.ProcessId % 1_000);
        var name = EndpointMutexName("127.0.0.1", port);
        using (var owner = new Mutex(false, name))
        {
            if (!TryAcquireEndpointMutex(owner))
            {
                Console.Error.WriteLine(
                    "Endpoint singleton probe failed: first owner was not acquired.");
                return 2;
            }

            // While this thread owns the mutex, a second thread must fail to acquire the same
            // endpoint name.
            if (TryAcquireOnThread(name))
            {
                owner.ReleaseMutex();
                Console.Error.WriteLine(
                    "Endpoint singleton probe failed: duplicate same-endpoint owner was acquired.");
                return 2;
            }

            // A name for port + 1 must be free, which shows that the lock covers one endpoint and
            // not all endpoints.
            if (!TryAcquireOnThread(EndpointMutexName("127.0.0.1", port + 1)))
            {
                owner.ReleaseMutex();
                Console.Error.WriteLine(
                    "Endpoint singleton probe failed: different port was blocked.");
                return 2;
            }
            // Once released, another thread must be able to take the same name; otherwise
            // ownership would leak past the owner.
            owner.ReleaseMutex();
            if (!TryAcquireOnThread(name))
            {
                Console.Error.WriteLine(
                    "Endpoint singleton probe failed: mutex was not released.");
                return 2;
            }
        }

        // The thread acquires without releasing or disposing and then exits, which abandons the
        // mutex; the next acquirer receives AbandonedMutexException, and TryAcquireEndpointMutex
        // must report that as owned.
        var abandonedName = EndpointMutexName("127.0.0.1", port + 2);
        var abandonThread = new Thread(() =>
        {
            var mutex = new Mutex(false, abandonedName);
            TryAcquireEndpointMutex(mutex);
        });
        abandonThread.Start();
        abandonThread.Join();
        using var recovered = new Mutex(false, abandonedName);
        if (!TryAcquireEndpointMutex(recovered))
        {
            Console.Error.WriteLine(
                "Endpoint singleton probe failed: abandoned mutex was not recovered.");
            return 2;
        }
        recovered.ReleaseMutex();

        // Parsing without --managed-launch-id must leave ManagedLaunchId blank, so that an
        // unmanaged launch never reports launcher ownership.
        if (!string.IsNullOrWhiteSpace(ConnectorOptions.Parse([
            "--host",
            "127.0.0.1",
            "--port",
            port.ToString(CultureInfo.InvariantCulture),
        ]).ManagedLaunchId))
        {
            Console.Error.WriteLine(
                "Endpoint singleton probe failed: unmanaged launch gained a managed ID.");
            return 2;
        }

        const string managedLaunchId = "probe-managed-launch-id";
        var options = ConnectorOptions.Parse([
            "--host",
            "127.0.0.1",
            "--port",
            port.ToString(CultureInfo.InvariantCulture),
            "--managed-launch-id",
            managedLaunchId,
        ]);
        // These assignments change the shared static fields that BuildPayload reads, and they stay
        // set after the probe returns.
        _managedLaunchId = options.ManagedLaunchId!;
        _targetHost = options.Host;
        _targetPort = options.Port;
        // The built payload must show the managed launch id, a true managed flag and the probe
        // port under their connector_ keys.
        using var document = JsonDocument.Parse(BuildPayload(
            new TelemetryData(),
            callbackTicks: null,
            callbackUtc: null,
            acquisition: null));
        var payloadRoot = document.RootElement;
        if (payloadRoot.GetProperty("connector_managed_launch_id").GetString() !=
                managedLaunchId ||
            !payloadRoot.GetProperty("connector_managed_by_launcher").GetBoolean() ||
            payloadRoot.GetProperty("connector_target_port").GetInt32() != port)
        {
            Console.Error.WriteLine(
                "Endpoint singleton probe failed: managed connector identity contract mismatch.");
            return 2;
        }

        Console.WriteLine(
            $"Endpoint singleton probe passed (endpoint-owned exit code={EndpointAlreadyOwnedExitCode}).");
        return 0;
    }

    /// <summary>
    /// Each non-blank value is written under several alias keys; blank values add nothing and do
    /// not remove aliases already in the payload. The short name prefers the ATC model and falls
    /// back to the title, so with the model blank, model, aircraft_model and sim_model all carry
    /// the title.
    /// </summary>
    private static void AddIdentityAliases(Dictionary<string, object?> payload)
    {
        var title = _stableTitle;
        var atcModel = _stableAtcModel;
        var atcType = _stableAtcType;
        var shortNameSource = !string.IsNullOrWhiteSpace(atcModel) ? atcModel : title;
        if (!string.IsNullOrWhiteSpace(title))
        {
            payload["TITLE"] = title;
            payload["title"] = title;
            payload["aircraft_title"] = title;
            payload["aircraft_name"] = title;
            payload["sim_title"] = title;
        }

        if (!string.IsNullOrWhiteSpace(atcModel))
        {
            payload["ATC MODEL"] = atcModel;
            payload["atc model"] = atcModel;
            payload["atc_model"] = atcModel;
        }

        if (!string.IsNullOrWhiteSpace(atcType))
        {
            payload["ATC TYPE"] = atcType;
            payload["atc type"] = atcType;
            payload["atc_type"] = atcType;
            payload["icao"] = atcType;
            payload["aircraft_icao"] = atcType;
            payload["icao_type"] = atcType;
        }

        if (!string.IsNullOrWhiteSpace(shortNameSource))
        {
            payload["model"] = shortNameSource;
            payload["aircraft_model"] = shortNameSource;
            payload["sim_model"] = shortNameSource;
        }
    }

    /// <summary>
    /// A repeat event with the same non-empty fingerprint less than 2 seconds after the last
    /// accepted one is dropped: events at t and t+1.5 s record one refresh, and one at t+2.0 s
    /// records two. Invalid paths yield a null fingerprint, which converts to empty, so they are
    /// never debounced.
    /// </summary>
    private static void HandleAircraftLoadedEvent(string filename, DateTime observedUtc)
    {
        var evidence = SanitizeAircraftLoadedPath(filename);
        var fingerprint = Convert.ToString(
            evidence["aircraft_loaded_path_fingerprint"],
            CultureInfo.InvariantCulture) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(fingerprint) &&
            fingerprint.Equals(_lastAircraftLoadedFingerprint, StringComparison.Ordinal) &&
            observedUtc - _lastAircraftLoadedEventUtc < TimeSpan.FromSeconds(2))
        {
            return;
        }
        // The timestamp moves only for accepted events, so the 2-second window is measured from
        // the last event that triggered a refresh.
        _lastAircraftLoadedFingerprint = fingerprint;
        _lastAircraftLoadedEventUtc = observedUtc;
        _aircraftLoadedEventSeq++;
        RecordReconnectDiagnostic(
            "aircraft_loaded",
            observedUtc: observedUtc,
            aircraftLoadedPathFingerprint: fingerprint);
        BeginIdentityRefresh("aircraft_loaded_event", incrementGeneration: true);
        // Assign after reset because the reset path owns the sanitized evidence field.
        _aircraftLoadedEvidence = evidence;
        _aircraftLoadedObservedAtUtc = observedUtc.ToString("O", CultureInfo.InvariantCulture);
        Console.WriteLine(
            $"Aircraft identity refresh pending: generation={_aircraftIdentityGeneration}, " +
            $"aircraft_loaded_event_seq={_aircraftLoadedEventSeq}.");
    }

    /// <summary>
    /// An unsent current frame is dispatched as abandoned before the reset, so its data is not
    /// merged into the next aircraft's frames. Frame sampling and navigation diagnostics are
    /// cleared, and the generation bump also resets the FCU gate with both the connection and
    /// identity generations.
    /// </summary>
    private static void BeginIdentityRefresh(string reason, bool incrementGeneration)
    {
        var current = TelemetryFrame.Current;
        if (current is not null && !current.Sent.HasValue)
        {
            DispatchFrameTriggeredTelemetry(abandonFrame: true);
        }
        TelemetryFrame.Reset();
        _lastFrameSample = null;
        _frameEventsSinceRequest = 0;
        ResetNavigationDiagnostics();
        if (incrementGeneration)
        {
            _aircraftIdentityGeneration++;
            FslabsFcuGate.Reset(_runtimeConnectionGeneration, _aircraftIdentityGeneration);
        }
        _identityRefreshPending = true;
        // A blank reason is replaced with a default, which means the evidence reset below always
        // records "identity_reset" and never "not_observed".
        _identityRefreshReason = string.IsNullOrWhiteSpace(reason)
            ? "aircraft_identity_refresh"
            : reason;
        // The diagnostic is recorded after the reason is set but before the identity fields are
        // cleared.
        RecordReconnectDiagnostic("identity_refresh_begin");
        _identityObservedAtUtc = string.Empty;
        _stableTitle = string.Empty;
        _stableAtcModel = string.Empty;
        _stableAtcType = string.Empty;
        _stableAdapterHint = string.Empty;
        _identityCandidateFingerprint = string.Empty;
        _identityCandidateCount = 0;
        _identityRejectionReason = string.Empty;
        _aircraftLoadedEvidence = EmptyAircraftLoadedEvidence(_identityRefreshReason);
        _aircraftLoadedObservedAtUtc = string.Empty;
    }

    /// <summary>
    /// The evidence dictionary is copied, so later reassignment or mutation of the shared evidence
    /// does not change a payload already built. observed_at_utc is null until an aircraft-loaded
    /// event sets it.
    /// </summary>
    private static Dictionary<string, object?> BuildAircraftIdentityProbeEvidence(long packetSequence)
    {
        return new Dictionary<string, object?>
        {
            ["schema"] = "acars_v2.aircraft_identity_probe_evidence.v1",
            ["mode"] = "observation_only",
            ["automatic_profile_selection_enabled"] = false,
            ["generation"] = _aircraftIdentityGeneration,
            ["aircraft_loaded_event_seq"] = _aircraftLoadedEventSeq,
            ["connector_packet_sequence"] = packetSequence,
            ["observed_at_utc"] = string.IsNullOrWhiteSpace(_aircraftLoadedObservedAtUtc)
                ? null
                : _aircraftLoadedObservedAtUtc,
            ["reset_reason"] = _identityRefreshReason,
            ["aircraft_loaded"] = new Dictionary<string, object?>(_aircraftLoadedEvidence),
            // SimConnect data-definition requests cannot distinguish an empty
            // required LVAR from an unpublished one.
            ["fbw_probe_transport"] = new Dictionary<string, object?>
            {
                ["supported"] = false,
                ["reason"] = "simconnect_lvar_presence_indeterminate",
                ["transport"] = "simconnect_data_definition",
            },
            ["probe_summary"] = Array.Empty<object>(),
        };
    }

    /// <summary>
    /// All path fields are null with status "unavailable"; the reason separates a blank reset
    /// reason ("not_observed") from an identity reset.
    /// </summary>
    private static Dictionary<string, object?> EmptyAircraftLoadedEvidence(string reason)
    {
        return new Dictionary<string, object?>
        {
            ["aircraft_loaded_file_basename"] = null,
            ["aircraft_loaded_parent_candidate"] = null,
            ["aircraft_loaded_path_depth"] = null,
            ["aircraft_loaded_path_fingerprint"] = null,
            ["aircraft_loaded_path_status"] = "unavailable",
            ["aircraft_loaded_path_reason"] = string.IsNullOrWhiteSpace(reason)
                ? "not_observed"
                : "identity_reset",
        };
    }

    /// <summary>
    /// For "C:\\Sim\\Planes\\Demo\\aircraft.cfg" the components are C:, Sim, Planes, Demo and
    /// aircraft.cfg: basename "aircraft.cfg", parent "Demo", depth 5, and a fingerprint made of the
    /// first 20 hex characters of the SHA-256 of "C:/Sim/Planes/Demo/aircraft.cfg". Every rejection
    /// returns the same shape with null fields and status "invalid".
    /// </summary>
    private static Dictionary<string, object?> SanitizeAircraftLoadedPath(string? rawValue)
    {
        var value = rawValue ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return InvalidAircraftLoadedEvidence("empty_input");
        }

        // Backslashes become slashes, and empty and "." components are dropped, so "a\\\\b" and
        // "a/./b/" produce the same components.
        var components = value.Trim()
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(component => component != ".")
            .ToArray();
        // Any ".." component rejects the whole input; there is no attempt to resolve it.
        if (components.Any(component => component == ".."))
        {
            return InvalidAircraftLoadedEvidence("traversal_component");
        }

        if (components.Length == 0)
        {
            return InvalidAircraftLoadedEvidence("missing_path_component");
        }

        // Control characters are stripped before trimming; a path that ends in a bare drive such
        // as "C:\\" is rejected.
        var basename = RemoveControlCharacters(components[^1]).Trim();
        if (IsDriveComponent(basename))
        {
            return InvalidAircraftLoadedEvidence("drive_component_only");
        }

        // The basename is truncated to 128 characters after cleaning, and the check after it
        // rejects one that is left blank.
        if (basename.Length > 128)
        {
            basename = basename[..128];
        }

        if (string.IsNullOrWhiteSpace(basename))
        {
            return InvalidAircraftLoadedEvidence("invalid_basename");
        }

        string? parent = null;
        // The parent is omitted when there is only one component or the parent is a drive, so
        // "C:/file.cfg" gives a null parent; it is also null when sanitizing leaves nothing.
        if (components.Length >= 2 && !IsDriveComponent(components[^2]))
        {
            var sanitizedParent = SanitizePathCandidate(components[^2]);
            parent = string.IsNullOrWhiteSpace(sanitizedParent) ? null : sanitizedParent;
        }

        // The fingerprint uses the raw joined components, not the cleaned basename. Paths deeper
        // than 255 components report a depth of 255 and a bounded status instead of being
        // rejected.
        var normalizedPath = string.Join('/', components);
        var depthExceeded = components.Length > 255;
        return new Dictionary<string, object?>
        {
            ["aircraft_loaded_file_basename"] = basename,
            ["aircraft_loaded_parent_candidate"] = parent,
            ["aircraft_loaded_path_depth"] = Math.Min(components.Length, 255),
            ["aircraft_loaded_path_fingerprint"] = Sha256Text(normalizedPath)[..20],
            ["aircraft_loaded_path_status"] = depthExceeded ? "sanitized_depth_bounded" : "sanitized",
            ["aircraft_loaded_path_reason"] = depthExceeded
                ? "path_depth_bounded"
                : "ok",
        };
    }

    private static Dictionary<string, object?> InvalidAircraftLoadedEvidence(string reason)
    {
        return new Dictionary<string, object?>
        {
            ["aircraft_loaded_file_basename"] = null,
            ["aircraft_loaded_parent_candidate"] = null,
            ["aircraft_loaded_path_depth"] = null,
            ["aircraft_loaded_path_fingerprint"] = null,
            ["aircraft_loaded_path_status"] = "invalid",
            ["aircraft_loaded_path_reason"] = reason,
        };
    }

    private static string RemoveControlCharacters(string value)
    {
        return new string(value.Where(ch => !char.IsControl(ch)).ToArray());
    }

    /// <summary>
    /// True only for exactly a letter followed by a colon: "C:" matches, "C:x" and "1:" do not.
    /// </summary>
    private static bool IsDriveComponent(string value)
    {
        return value.Length == 2 && char.IsAsciiLetter(value[0]) && value[1] == ':';
    }

    /// <summary>
    /// Letters, digits, '-', '.' and '_' are kept; each run of other characters becomes one
    /// underscore; output stops at 128 characters, and leading and trailing underscores are
    /// trimmed. "My Plane (v2)" becomes "My_Plane_v2_" and then "My_Plane_v2". The result can be
    /// empty.
    /// </summary>
    private static string SanitizePathCandidate(string value)
    {
        var builder = new StringBuilder(Math.Min(value.Length, 128));
        var previousReplacement = false;
        foreach (var ch in RemoveControlCharacters(value))
        {
            if (builder.Length >= 128)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')
            {
                builder.Append(ch);
                previousReplacement = false;
            }
            else if (!previousReplacement)
            {
                builder.Append('_');
                previousReplacement = true;
            }
        }

        return builder.ToString().Trim('_');
    }
}
