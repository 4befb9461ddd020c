/// <summary>
/// Immutable value-equal record holding an airport's Icao text, runway count and request id.
/// </summary>
internal sealed record AirportRaw(
    string Icao,
    int RunwayCount,
    uint UniqueRequestId);
