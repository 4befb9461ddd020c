/// <summary>
/// Allows at most one outstanding telemetry request. Issue hands out a fresh id from a fixed range
/// unless an earlier request is still within its timeout. Accept pairs a reply with that pending
/// request, checking the id, the issuing connection and the age. Ids only increase and are never
/// reused, not even after Reset, so a late reply to a dropped request cannot match a newer one.
/// Times are Stopwatch ticks.
/// </summary>
internal sealed class TelemetryRequestGate
{
    internal const uint FirstId = 1_000_000_000;
    internal const uint LastId = 2_000_000_000;

    internal const string Schema = "acars_v2.msfs_acquisition_request.v1";

    private (uint Id, long Connection, long Issued)? _pending;
    private readonly long _timeoutTicks;
    private uint _next = FirstId;

    internal TelemetryRequestGate(long timeoutTicks)
    {
        _timeoutTicks = timeoutTicks;
    }

    /// <summary>
    /// A timeout of Stopwatch.Frequency ticks gives 1.0.
    /// </summary>
    internal double TimeoutSec => (double)_timeoutTicks / System.Diagnostics.Stopwatch.Frequency;
    internal long IssuedCount { get; private set; }
    internal long MatchedCount { get; private set; }
    internal long TimeoutCount { get; private set; }
    internal long UnmatchedCount { get; private set; }
    internal long SkippedPendingCount { get; private set; }
    /// <summary>
    /// True once LastId has been handed out; _next then reads 2,000,000,001, well below uint's
    /// limit, so it does not wrap.
    /// </summary>
    internal bool Exhausted => _next > LastId;

    internal static bool InRange(uint id)
    {
        return id >= FirstId && id <= LastId;
    }

    internal uint? Issue(long now, long connection)
    {
        // A pending request still inside [Issued, Issued + timeout] blocks a new one; the caller
        // gets null and SkippedPendingCount rises.
        if (_pending is { Issued: var pendingIssued } && now >= pendingIssued && now - pendingIssued <= _timeoutTicks)
        {
            SkippedPendingCount++;
            return null;
        }

        // Reaching here with a pending request means it expired or the clock reads earlier than
        // its issue time; either way it is dropped and counted as a timeout.
        if (_pending is not null)
        {
            _pending = null;
            TimeoutCount++;
        }

        // Once the range is used up every call returns null, though an expired request was still
        // cleared above.
        if (Exhausted)
            return null;

        uint id = _next++;
        _pending = (id, connection, now);
        IssuedCount++;
        return id;
    }

    internal void Cancel(uint id)
    {
        if (_pending is { Id: var pendingId } && pendingId == id)
            _pending = null;
    }

    internal void Reset()
    {
        _pending = null;
    }

    internal (bool Matched, long Issued, string Status) Accept(uint id, long connection, long now)
    {
        // A wrong id leaves the pending request in place; a matching id consumes it, whatever the
        // outcome below.
        if (_pending is not { Id: var pendingId } || pendingId != id)
        {
            UnmatchedCount++;
            return (false, 0, "UNMATCHED_LATE_OR_DUPLICATE");
        }

        (uint _, long issuingConnection, long issued) = _pending.Value;
        _pending = null;
        if (issuingConnection != connection)
        {
            UnmatchedCount++;
            return (false, issued, "UNMATCHED_CONNECTION_CHANGED");
        }

        // The age limit is inclusive: with a one-second timeout a reply exactly one second after
        // issue still matches, and one tick later it does not.
        if (now < issued || now - issued > _timeoutTicks)
        {
            TimeoutCount++;
            return (false, issued, "UNMATCHED_TIMEOUT");
        }

        MatchedCount++;
        return (true, issued, "MATCHED");
    }

    internal static bool SelfTest()
    {
        long frequency = System.Diagnostics.Stopwatch.Frequency;
        var gate = new TelemetryRequestGate(frequency);
        uint? first = gate.Issue(0, 1);
        if (first != FirstId)
            return false;

        uint? skipped = gate.Issue(frequency / 2, 1);
        if (skipped is not null || gate.SkippedPendingCount != 1)
            return false;

        (bool matched, long issued, string status) = gate.Accept(first.Value, 1, frequency / 10);
        if (!matched || status != "MATCHED" || issued != 0)
            return false;

        if (gate.Accept(first.Value, 1, frequency / 5).Matched)
            return false;

        // Issued at 1 s and superseded at 3 s: 2 s exceeds the 1 s timeout, so the second Issue
        // records one timeout and returns a new id.
        uint? timedOut = gate.Issue(frequency, 1);
        uint? replacement = gate.Issue(3L * frequency, 1);
        if (timedOut is null || replacement is null || replacement == timedOut || gate.TimeoutCount != 1)
            return false;
        if (gate.Accept(timedOut.Value, 1, 3L * frequency + 1).Matched)
            return false;
        if (gate.Accept(replacement.Value, 2, 3L * frequency + 2).Matched)
            return false;

        uint? oldConnection = gate.Issue(4L * frequency, 2);
        gate.Reset();
        uint? newConnection = gate.Issue(4L * frequency + 1, 3);
        if (oldConnection is null || newConnection is null || oldConnection >= newConnection)
            return false;
        if (gate.Accept(oldConnection.Value, 3, 4L * frequency + 2).Matched)
            return false;
        if (!gate.Accept(newConnection.Value, 3, 4L * frequency + 2).Matched)
            return false;

        // A reply stamped before its issue time counts as a timeout, not a match.
        uint? boundaryId = gate.Issue(10L * frequency, 3);
        if (boundaryId is null || gate.Accept(boundaryId.Value, 3, 10L * frequency - 1).Matched)
            return false;
        uint? afterBoundaryId = gate.Issue(20L * frequency, 3);
        if (afterBoundaryId is null || gate.Accept(afterBoundaryId.Value, 3, 22L * frequency).Matched)
            return false;

        return !InRange(1000)
            && !InRange(100)
            && InRange(FirstId)
            && InRange(LastId);
    }
}
