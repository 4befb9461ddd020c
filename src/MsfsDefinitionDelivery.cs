/*
 * Turns one telemetry callback packet into a delivery record. Build keeps finite doubles for the
 * mapped variables and adds generations, sequence, simulator clock, pause and slew flags, and
 * monotonic callback and send times.
 */
using System.Collections.Generic;
using System.Diagnostics;

internal static class MsfsDefinitionDelivery
{
    internal static readonly Dictionary<string, string> Sources = new()
    {
        ["ias_kts"] = "AIRSPEED INDICATED", ["vs_fpm"] = "VERTICAL SPEED",
        ["bank_deg"] = "PLANE BANK DEGREES", ["radio_alt_ft"] = "RADIO HEIGHT",
        ["height_agl_ft"] = "PLANE ALT ABOVE GROUND",
        ["on_ground"] = "SIM ON GROUND",
        ["gear_handle"] = "GEAR HANDLE POSITION",
        ["gear_position_nose"] = "GEAR CENTER POSITION",
        ["gear_position_left"] = "GEAR LEFT POSITION",
        ["gear_position_right"] = "GEAR RIGHT POSITION",
        ["vertical_g"] = "G FORCE",
    };

    internal static Dictionary<string, object?> Build(
        Dictionary<string, object?> packet, string instance, long generation,
        int aircraftGeneration, long sequence, long callbackTicks, string callbackUtc)
    {
        var fields = new Dictionary<string, object?>();
        // A source that is absent, not a double, NaN or infinite is left out of fields, so each
        // field is optional to consumers.
        foreach (var source in Sources)
            if (packet.TryGetValue(source.Value, out var value) && value is double number and not double.NaN
                && !double.IsInfinity(number)) fields[source.Key] = number;
        return new()
        {
            ["contract"] = "msfs_definition_delivery_v1",
            ["definition"] = "Telemetry_ONCE_DEFAULT_v1",
            ["instance"] = instance,
            ["connection_generation"] = generation,
            ["aircraft_generation"] = aircraftGeneration,
            ["sequence"] = sequence,
            ["sim_time"] = packet["ABSOLUTE TIME"],
            ["clock"] = "msfs_absolute_seconds",
            ["simulation_rate"] = packet["SIMULATION RATE"],
            ["callback_monotonic_sec"] = (double)callbackTicks / Stopwatch.Frequency,
            ["callback_utc"] = callbackUtc,
            ["send_monotonic_sec"] = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency,
            ["paused"] = packet["source_paused"],
            ["slew"] = packet["source_slew_active"],
            ["fields"] = fields,
        };
    }

}
