/// <summary>
/// Start entry linked to a parent request id, with coordinates, altitude in meters, raw heading and
/// integer codes.
/// </summary>
internal sealed record StartRaw(
    uint UniqueRequestId,
    uint ParentUniqueRequestId,
    uint ItemIndex,
    uint ListSize,
    double Latitude,
    double Longitude,
    double AltitudeM,
    float HeadingRawDeg,
    int Number,
    int Designator,
    int Type);
