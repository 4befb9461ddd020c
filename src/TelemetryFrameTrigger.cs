/// <summary>
/// Tracks one telemetry cycle at a time. Arm opens it for an id and connection, Observe records
/// when the matching frame arrives, and Dispatch stamps when it is sent. A cycle becomes ready once
/// a frame was seen, once the wait limit has passed, or when the clock reads earlier than the arm
/// time. After Dispatch it takes no further frames until it is armed again. Times are in the
/// caller's units; only their distance from the arm time is compared with _maximumWait.
/// </summary>
internal sealed class TelemetryFrameTrigger
{
    private readonly long _maximumWait;

    internal Cycle? Current { get; private set; }

    internal TelemetryFrameTrigger(long maximumWait)
    {
        _maximumWait = maximumWait;
    }

    /// <summary>
    /// Replaces any current cycle, sent or not, so a late frame for the earlier cycle no longer
    /// matches.
    /// </summary>
    internal void Arm(uint id, long connection, long now)
    {
        Current = new Cycle(id, connection, now);
    }

    internal void Reset()
    {
        Current = null;
    }

    internal bool Observe(uint id, long connection, long now)
    {
        Cycle? cycle = Current;
        // A frame counts once, only for the armed id and connection, and only within [Armed, Armed
        // + _maximumWait]. With a wait of 250 armed at 1000, frames at 999 or 1251 are ignored.
        if (cycle is null ||
            cycle.Sent.HasValue ||
            cycle.Frame.HasValue ||
            cycle.Id != id ||
            cycle.Connection != connection ||
            now < cycle.Armed ||
            now - cycle.Armed > _maximumWait)
            return false;

        Current = cycle with { Frame = now };
        return true;
    }

    internal bool Ready(long now)
    {
        Cycle? cycle = Current;
        return cycle is not null &&
            !cycle.Sent.HasValue &&
            (cycle.Frame.HasValue || now < cycle.Armed || now - cycle.Armed >= _maximumWait);
    }

    internal Cycle? Dispatch(long now)
    {
        if (!Ready(now) || Current is not { } cycle)
            return null;

        Current = cycle with
        {
            Sent = now,
            Frame = now >= cycle.Armed && now - cycle.Armed <= _maximumWait ? cycle.Frame : null,
        };
        return Current;
    }

    /// <summary>
    /// Refreshes the send time only for a cycle already dispatched; before dispatch it does
    /// nothing.
    /// </summary>
    internal void RecordDataCall(long now)
    {
        Cycle? cycle = Current;
        if (cycle?.Sent.HasValue == true)
            Current = cycle with { Sent = now };
    }

    /// <summary>
    /// Marks an undispatched cycle as sent with no frame, which closes it just as Dispatch would.
    /// </summary>
    internal void AbandonFrame(long now)
    {
        Cycle? cycle = Current;
        if (cycle is null || cycle.Sent.HasValue)
            return;

        Current = cycle with { Frame = null, Sent = now };
    }

    internal static bool SelfTest()
    {
        var trigger = new TelemetryFrameTrigger(250);
        trigger.Arm(1_000_000_000, connection: 1, now: 1_000);

        if (trigger.Observe(999_999_999, connection: 1, now: 1_010) ||
            trigger.Observe(1_000_000_000, connection: 2, now: 1_010) ||
            trigger.Observe(1_000_000_000, connection: 1, now: 999) ||
            trigger.Ready(now: 1_001))
            return false;
        if (!trigger.Observe(1_000_000_000, connection: 1, now: 1_010))
            return false;
        Cycle? cycle = trigger.Dispatch(1_011);
        if (cycle is null || cycle.Frame != 1_010 || cycle.Sent != 1_011)
            return false;
        if (trigger.Observe(1_000_000_000, connection: 1, now: 1_012) ||
            trigger.Dispatch(1_012) is not null)
            return false;

        trigger.Reset();
        trigger.Arm(1_000_000_001, connection: 2, now: 2_000);
        if (trigger.Observe(1_000_000_000, connection: 2, now: 2_010) ||
            trigger.Observe(1_000_000_001, connection: 1, now: 2_010))
            return false;
        if (trigger.Observe(1_000_000_001, connection: 2, now: 2_251))
            return false;
        cycle = trigger.Dispatch(2_251);
        if (cycle is null || cycle.Frame is not null || cycle.Sent != 2_251)
            return false;

        trigger.Arm(1_000_000_002, connection: 2, now: 3_000);
        if (!trigger.Observe(1_000_000_002, connection: 2, now: 3_010))
            return false;
        cycle = trigger.Dispatch(3_300);
        return cycle is { Frame: null, Sent: 3_300 };
    }

    internal sealed record Cycle(
        uint Id,
        long Connection,
        long Armed,
        long? Frame = null,
        long? Sent = null);
}
