/*
 * Listens for JSON commands on a loopback UDP port and handles two kinds. A profile confirmation,
 * recognised by its schema_version, is validated and passed to the confirmation callback on the
 * thread that calls Poll; if asked, it is acknowledged to the sender with its nonce and the
 * callback's answer. A runway request is checked and then run as a capture on a thread-pool task,
 * one at a time. The finished result, built by Result and Runway, is stored under a lock and
 * copied out by LatestSnapshot. RunSelfTest rebuilds results from fixed inputs and checks the
 * computed points, identifiers, size bound and failure outcomes.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

/// <summary>
/// Serves the loopback control port. An FSLabs profile confirmation is checked and handed to the
/// confirmation callback on the loop thread. A runway geometry request starts one bounded facility
/// capture on its own SimConnect connection, off the loop thread, and its result is then attached
/// to every telemetry packet until the next one replaces it.
/// </summary>
internal sealed class RunwayFacilityDiagnosticService : IDisposable
{
    /// <summary>
    /// Written as schema_version into every result that Result builds.
    /// </summary>
    internal const string Schema = "acars_v2.msfs_facility_runway_geometry_raw.v1";
    /// <summary>
    /// Runway numbers 37 to 44 name a compass direction instead of a heading.
    /// </summary>
    private static readonly string[] CompassNumbers = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
    /// <summary>
    /// Indexed by the designator number, so 0 adds nothing, 1 adds L and 6 adds B; Identifier drops
    /// any value outside 0 to 6.
    /// </summary>
    private static readonly string[] Designators = { "", "L", "R", "C", "W", "A", "B" };
    /// <summary>
    /// These are the only capture_stage values Handle accepts; a request with any other string, or
    /// with none, is ignored.
    /// </summary>
    private static readonly string[] Stages = { "arrival_context", "post_landing" };
    /// <summary>
    /// Null when the port could not be bound; Poll then reads nothing, and no command is ever
    /// handled.
    /// </summary>
    private readonly UdpClient? _socket;
    private readonly int _timeoutSeconds;
    /// <summary>
    /// Called before and after each capture, and both returned dictionaries go into the result's
    /// runtime_context.
    /// </summary>
    private readonly Func<Dictionary<string, object?>> _mainConnection;
    private readonly string _clientVersion;
    private readonly Func<JsonElement, bool> _confirmFslabsProfile;
    /// <summary>
    /// Guards _latest, which a capture task writes and LatestSnapshot reads from another thread.
    /// </summary>
    private readonly object _gate = new();
    private Dictionary<string, object?>? _latest;
    /// <summary>
    /// Only Handle reads and replaces this field, and Handle runs from Poll, so it needs no lock; a
    /// completed task lets the next request start.
    /// </summary>
    private Task? _capture;

    /// <summary>
    /// A control port held by another process only disables the commands, so a second connector
    /// on the same endpoint still reaches its endpoint check.
    /// </summary>
    internal RunwayFacilityDiagnosticService(int controlPort, int timeoutSeconds,
        Func<Dictionary<string, object?>> mainConnection, string clientVersion,
        Func<JsonElement, bool> confirmFslabsProfile)
    {
        _timeoutSeconds = timeoutSeconds;
        _mainConnection = mainConnection;
        _clientVersion = clientVersion;
        _confirmFslabsProfile = confirmFslabsProfile;
        try
        {
            _socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, controlPort));
            Console.WriteLine($"Runway diagnostic control port: 127.0.0.1:{controlPort}");
        }
        catch (SocketException ex)
        {
            // _socket stays null here and construction still succeeds, so the rest of the
            // connector runs without commands.
            Console.Error.WriteLine($"Runway diagnostic control port {controlPort} unavailable ({ex.SocketErrorCode}); local diagnostic commands are off.");
        }
    }

    /// <summary>
    /// Reads every waiting command without blocking. Runs on the loop thread, so the confirmation
    /// callback may change loop state.
    /// </summary>
    internal void Poll()
    {
        try
        {
            // The pattern is false when _socket is null, and Available counts bytes already
            // queued, so the loop ends once the queue is empty instead of blocking in Receive.
            while (_socket is { Available: > 0 })
            {
                IPEndPoint? sender = null;
                var datagram = _socket.Receive(ref sender);
                // JsonException is caught per datagram, so one malformed datagram is logged and
                // the loop goes on draining the rest.
                try { Handle(datagram, sender); }
                catch (JsonException) { Console.WriteLine("Runway diagnostic command ignored: not JSON."); }
            }
        }
        catch (SocketException ex)
        {
            // A socket error ends this drain; any datagrams still queued are read on the next
            // Poll.
            Console.WriteLine($"Runway diagnostic control port receive failed ({ex.SocketErrorCode}).");
        }
    }

    /// <summary>
    /// A new dictionary on every call, or null while no capture has finished.
    /// </summary>
    internal Dictionary<string, object?>? LatestSnapshot()
    {
        // The copy is shallow: the top-level dictionary is new, but nested values such as source
        // are the same objects as in the stored result.
        lock (_gate) return _latest is null ? null : new(_latest);
    }

    public void Dispose() => _socket?.Dispose();

    /// <summary>
    /// Bounded like the capture's own status tokens.
    /// </summary>
    internal static string SafeToken(string value) => FacilityStreamCapture.SafeStatusToken(value ?? string.Empty)!;

    private void Handle(byte[] datagram, IPEndPoint sender)
    {
        // Parse throws JsonException on bytes that are not JSON, and Poll catches it; command is
        // only usable while this document is undisposed, so every read of it stays inside this
        // method.
        using var document = JsonDocument.Parse(datagram);
        var command = document.RootElement;
        // Arrays, strings and other non-object roots are dropped silently.
        if (command.ValueKind != JsonValueKind.Object) return;
        if (command.TryGetProperty("schema_version", out var schema) && schema.ValueKind == JsonValueKind.String
            && schema.GetString() == FslabsFcuRequestGate.CommandSchema)
        {
            // A malformed confirmation changes nothing and gets no ack.
            if (!FslabsFcuRequestGate.TryValidateCommand(command, out var nonce, out var ackRequested)) return;
            // The callback runs whether or not an ack is wanted, and its answer is reported only
            // through the ack.
            bool accepted = _confirmFslabsProfile(command);
            if (!ackRequested) return;
            // The nonce goes back in the N form (32 hex digits, no hyphens), which is the form a
            // sender must compare against.
            var ack = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
            {
                ["command_nonce"] = nonce.ToString("N"), ["accepted"] = accepted,
            });
            // Sent back to the endpoint the confirmation came from; _socket is non-null here
            // because Poll only receives when it exists.
            _socket!.Send(ack, ack.Length, sender);
            return;
        }
        // Text returns null for a missing or non-string property, so each check below also rejects
        // absent fields; the ICAO is upper-cased first, so kSea becomes KSEA.
        string? uuid = Text(command, "request_uuid"), icao = Text(command, "icao")?.ToUpperInvariant(),
            stage = Text(command, "capture_stage");
        // An ICAO passes with 2 to 8 ASCII letters or digits; a null icao fails the length pattern
        // before All runs.
        if (!Guid.TryParse(uuid, out _) || icao is not { Length: >= 2 and <= 8 } || !icao.All(char.IsAsciiLetterOrDigit)
            || !Stages.Contains(stage))
        {
            Console.WriteLine("Runway diagnostic request ignored: request_uuid, icao or capture_stage invalid.");
            return;
        }
        // One capture at a time; acceptance is only observable when the result is delivered.
        if (_capture is { IsCompleted: false })
        {
            Console.WriteLine($"Runway diagnostic request {uuid} ignored: a capture is running.");
            return;
        }
        // Running on the thread pool lets Poll return at once; Capture catches its own exceptions,
        // so this task does not fault. uuid and stage are non-null here after the checks above.
        _capture = Task.Run(() => Capture(uuid!, icao, stage!));
    }

    /// <summary>
    /// Null unless the property exists and is a JSON string.
    /// </summary>
    private static string? Text(JsonElement command, string name) =>
        command.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private void Capture(string requestUuid, string icao, string stage)
    {
        try
        {
            // Taken before the capture opens its own connection and again after it, so the result
            // shows the main connection's state on both sides.
            var before = _mainConnection();
            var lifecycle = new FacilityCaptureLifecycle();
            using var capture = new FacilityStreamCapture(lifecycle);
            Exception? failure = null;
            (AirportRaw, List<RunwayRaw>, List<StartRaw>)? source = null;
            // A failed Run is caught rather than ending Capture, so a failure still produces a
            // result with a status and a reason.
            try { source = capture.Run(icao, _timeoutSeconds); }
            catch (Exception ex) { failure = ex; }
            // The lifecycle is completed before its snapshot is taken for runtime_context, so that
            // snapshot carries the terminal outcome.
            lifecycle.Complete(failure is null ? "completed" : "failed", failure);
            if (failure is not null) capture.RecordFailure(failure);
            var result = Result(requestUuid, stage, icao, failure, source);
            result["runtime_context"] = FacilityRuntimeIdentity.Context(requestUuid, capture.ConnectionId, _clientVersion,
                before, _mainConnection(), capture.RuntimeOpenIdentity!, lifecycle.Snapshot());
            result["facility_layout"] = capture.LayoutSnapshot();
            // Callback diagnostics are added only on failure; a successful result has no such key.
            if (failure is not null) result["native_callback_diagnostics"] = capture.DiagnosticsSnapshot(icao, stage, before!);
            // Swapping the reference under the lock means readers see either the old result or the
            // new one, never one still being built.
            lock (_gate) _latest = result;
            Console.WriteLine($"Runway diagnostic capture {requestUuid} {icao}: {result["status"]} {result["reason"]}");
        }
        catch (Exception ex)
        {
            // A failure while building the result leaves _latest at the previous capture's result,
            // or at null if there was none.
            Console.Error.WriteLine($"Runway diagnostic capture {requestUuid} failed to build its result: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// The request, its status and, after a successful capture, the geometry as read.
    /// </summary>
    internal static Dictionary<string, object?> Result(string requestUuid, string stage, string icao,
        Exception? failure, (AirportRaw Airport, List<RunwayRaw> Runways, List<StartRaw> Starts)? source)
    {
        // On success, reason and exception_type are null; on failure, both pass through SafeToken.
        var result = new Dictionary<string, object?>
        {
            ["schema_version"] = Schema,
            ["request_uuid"] = requestUuid,
            ["capture_stage"] = stage,
            ["icao"] = icao,
            ["status"] = failure is null ? "available" : "failed",
            ["reason"] = failure is null ? null : SafeToken(failure.Message),
            ["exception_type"] = failure is null ? null : SafeToken(failure.GetType().Name),
        };
        // With no source, as after any failure, the result has no source key at all.
        if (source is not { } read) return result;
        // The geometry is serialized once to measure its UTF-8 size. At most MaxSourceBytes keeps
        // it, while anything larger replaces source with an unavailable marker; the self-test's 64
        // copies of one runway exceed the bound.
        var geometry = new Dictionary<string, object?>
        {
            ["status"] = "available",
            ["airport"] = new Dictionary<string, object?> { ["icao"] = read.Airport.Icao, ["runway_count"] = read.Airport.RunwayCount },
            ["runways"] = read.Runways.Select(Runway).ToArray(),
            ["starts"] = read.Starts.Select(start => new Dictionary<string, object?>
            {
                ["latitude"] = start.Latitude, ["longitude"] = start.Longitude, ["altitude_m"] = start.AltitudeM,
                ["heading_deg"] = start.HeadingRawDeg, ["number"] = start.Number, ["designator"] = start.Designator,
                ["type"] = start.Type,
            }).ToArray(),
        };
        // Over the limit the whole source is replaced rather than trimmed, as Context does.
        result["source"] = Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(geometry)) <= FacilityRuntimeIdentity.MaxSourceBytes
            ? geometry
            : new Dictionary<string, object?> { ["status"] = "unavailable", ["reason"] = "source_geometry_limit" };
        return result;
    }

    /// <summary>
    /// Each end lies half the length from the centre: the primary end along the reciprocal of the
    /// heading, the secondary end along it. A threshold lies its own length in from its end.
    /// </summary>
    private static Dictionary<string, object?> Runway(RunwayRaw runway)
    {
        // This can exceed 360 (a heading of 270 gives 450), and it goes to Geodesic.Direct as is.
        var reciprocal = runway.HeadingRawDeg + 180.0;
        // Traced through the self-test: a centre at 0°, 0°, heading 90 and length 2000 put the
        // primary end 1000 m west, at longitude -1000 / 111,319.49 ≈ -0.008983, and the secondary
        // end 1000 m east.
        var primaryEnd = Geodesic.Direct(runway.CenterLat, runway.CenterLon, reciprocal, runway.LengthM / 2.0);
        var secondaryEnd = Geodesic.Direct(runway.CenterLat, runway.CenterLon, runway.HeadingRawDeg, runway.LengthM / 2.0);
        var result = new Dictionary<string, object?>
        {
            ["primary_identifier"] = Identifier(runway.PrimaryNumber, runway.PrimaryDesignator),
            ["secondary_identifier"] = Identifier(runway.SecondaryNumber, runway.SecondaryDesignator),
            ["center_latitude"] = runway.CenterLat, ["center_longitude"] = runway.CenterLon,
            ["center_elevation_m"] = runway.CenterElevationM, ["heading_deg"] = runway.HeadingRawDeg,
            ["length_m"] = runway.LengthM, ["width_m"] = runway.WidthM, ["surface"] = runway.Surface,
            ["primary_number"] = runway.PrimaryNumber, ["primary_designator"] = runway.PrimaryDesignator,
            ["secondary_number"] = runway.SecondaryNumber, ["secondary_designator"] = runway.SecondaryDesignator,
            ["primary_ils_icao"] = runway.PrimaryIlsIcao, ["secondary_ils_icao"] = runway.SecondaryIlsIcao,
            ["primary_closed"] = runway.PrimaryClosed, ["secondary_closed"] = runway.SecondaryClosed,
            ["primary_landing"] = runway.PrimaryLanding, ["secondary_landing"] = runway.SecondaryLanding,
            ["primary_end"] = Point(primaryEnd), ["secondary_end"] = Point(secondaryEnd),
        };
        // A pavement with ordinal 1 becomes the primary threshold, and any other that passes the
        // filter becomes the secondary; if two map to one side, the later point replaces the
        // earlier.
        foreach (var threshold in runway.Pavements.Where(item => item.OrdinalForParent <= 2))
        {
            var primary = threshold.OrdinalForParent == 1;
            // Each threshold is measured inward from its own end, towards the other end; the cast
            // gives both branches the double type of reciprocal.
            var (end, bearing) = primary ? (primaryEnd, (double)runway.HeadingRawDeg) : (secondaryEnd, reciprocal);
            // A 300 m primary threshold from the end at -1000 m lies at -700 m, and a length of 0
            // leaves the point on the end itself.
            var point = Point(Geodesic.Direct(end.LatDeg, end.LonDeg, bearing, threshold.LengthM));
            point["length_m"] = threshold.LengthM;
            point["width_m"] = threshold.WidthM;
            point["enabled"] = threshold.Enabled;
            result[primary ? "primary_threshold" : "secondary_threshold"] = point;
        }
        return result;
    }

    private static Dictionary<string, object?> Point((double LatDeg, double LonDeg) point) =>
        new() { ["latitude"] = point.LatDeg, ["longitude"] = point.LonDeg };

    /// <summary>
    /// Numbers 1 to 36 as two digits, 37 to 44 as compass points, then the designator letter.
    /// </summary>
    internal static string Identifier(int number, int designator) =>
        (number is >= 1 and <= 36 ? number.ToString("00", CultureInfo.InvariantCulture)
            : number is >= 37 and <= 44 ? CompassNumbers[number - 37] : string.Empty)
        + (designator is >= 0 and <= 6 ? Designators[designator] : string.Empty);

    /// <summary>
    /// Returns 0 when the capture self-tests and the result building pass, 1 otherwise.
    /// </summary>
    internal static int RunSelfTest()
    {
        try
        {
            // The capture and identity self-tests run first; any exception from them or from the
            // checks below is printed and turns into exit code 1.
            FacilityRuntimeIdentity.SelfTest();
            FacilityStreamCapture.SelfTest();
            FacilityStreamCapture.CallbackDiagnosticsSelfTest();
            // Runway 09L/27R of 2000 m centred on the equator at 0° E, where one degree of
            // longitude is 111,319.49 m; the primary threshold is displaced 300 m.
            const double metresPerDegree = 111_319.490793;
            // The two pavements give the primary threshold a 300 m length and the secondary one 0
            // m, so the secondary threshold lands on its end.
            var runway = new RunwayRaw(2, 1, 0, 1, 0, 0, 10, 90, 2000, 45, 4, "IAAA", 9, 1, "", 27, 2,
                false, false, true, true, new()
                {
                    new(3, 2, 0, 1, 1, "primary_threshold_by_definition_order", 300, 45, true),
                    new(4, 2, 0, 1, 2, "secondary_threshold_by_definition_order", 0, 45, true),
                });
            var airport = new AirportRaw("TEST", 1, 1);
            var built = Result(Guid.NewGuid().ToString(), "arrival_context", "TEST", null, (airport, [runway], []));
            // These casts follow the concrete types Result builds: source is a dictionary, and
            // runways is an array of dictionaries.
            var geometry = ((Dictionary<string, object?>[])((Dictionary<string, object?>)built["source"]!)["runways"]!)[0];
            // Latitude must stay within 1e-7 degrees of 0, and longitude within 1e-7 of the
            // expected value; that is about a centimetre at the equator.
            static void Near(object? point, double longitude)
            {
                var values = (Dictionary<string, object?>)point!;
                if (Math.Abs((double)values["latitude"]!) > 1e-7 || Math.Abs((double)values["longitude"]! - longitude) > 1e-7)
                    throw new InvalidDataException("runway_point");
            }
            Near(geometry["primary_end"], -1000 / metresPerDegree);
            Near(geometry["secondary_end"], 1000 / metresPerDegree);
            Near(geometry["primary_threshold"], -700 / metresPerDegree);
            Near(geometry["secondary_threshold"], 1000 / metresPerDegree);
            // This also covers the compass case (37 is N), a letter after a compass point (44 with
            // 6 is NWB), and a number outside both ranges, which leaves only the letter (0 with 3
            // is C).
            if (!Equals(geometry["primary_identifier"], "09L") || !Equals(geometry["secondary_identifier"], "27R")
                || Identifier(37, 0) != "N" || Identifier(44, 6) != "NWB" || Identifier(0, 3) != "C")
                throw new InvalidDataException("runway_identifier");
            // Sixty-four otherwise identical runways must push the serialized source past
            // MaxSourceBytes.
            var many = Enumerable.Range(0, 64).Select(index => runway with { ItemIndex = (uint)index }).ToList();
            var bounded = Result(Guid.NewGuid().ToString(), "post_landing", "TEST", null, (airport, many, []));
            if (!Equals(((Dictionary<string, object?>)bounded["source"]!)["status"], "unavailable"))
                throw new InvalidDataException("source_byte_bound");
            // Each synthetic failure stage must give a failed result with no source key, whose
            // reason equals the exception message unchanged by SafeToken, and a context whose
            // terminal outcome and exception type match.
            foreach (var stage in new[] { "open", "definition", "request", "callback", "timeout" })
            {
                var (lifecycle, exception) = FacilityCaptureLifecycle.SyntheticFailure(stage);
                lifecycle.Complete("failed", exception);
                var failed = Result(Guid.NewGuid().ToString(), "arrival_context", "TEST", exception, null);
                var context = FacilityRuntimeIdentity.Context(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
                    "self-test", new(), new(), new(), lifecycle.Snapshot());
                if (!Equals(failed["status"], "failed") || !Equals(failed["reason"], exception.Message)
                    || failed.ContainsKey("source") || !Equals(context["terminal_outcome"], "failed")
                    || !Equals(context["terminal_exception_type"], exception.GetType().Name))
                    throw new InvalidDataException("failure_outcome_" + stage);
            }
            // A completed synthetic lifecycle must report its outcome, two runway records and a
            // seen completion signal.
            var completed = FacilityRuntimeIdentity.Context(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(),
                "self-test", new(), new(), new(), FacilityCaptureLifecycle.SyntheticSnapshot("completed", true, 2));
            if (!Equals(completed["terminal_outcome"], "completed") || !Equals(completed["runway_records_seen"], 2)
                || !Equals(completed["completion_signal_seen"], true))
                throw new InvalidDataException("completed_outcome");
            Console.WriteLine("Runway facility diagnostics self-test passed.");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Runway facility diagnostics self-test failed.");
            Console.Error.WriteLine(ex);
            return 1;
        }
    }
}
