/*
 * Holds one decoded runway record: request and list-position identifiers, geometry, surface, both
 * ends' numbering, optional status flags and pavements.
 */
using System.Collections.Generic;

namespace msfs_connector;

/// <summary>
/// The four bool? flags correspond to the status fields that only Msfs2024 defines.
/// </summary>
internal sealed record RunwayRaw(
        uint UniqueRequestId, uint ParentUniqueRequestId, uint ItemIndex, uint ListSize,
        double CenterLat, double CenterLon, double CenterElevationM,
        float HeadingRawDeg, float LengthM, float WidthM, int Surface,
        string PrimaryIlsIcao, int PrimaryNumber, int PrimaryDesignator,
        string SecondaryIlsIcao, int SecondaryNumber, int SecondaryDesignator,
        bool? PrimaryClosed, bool? SecondaryClosed, bool? PrimaryLanding, bool? SecondaryLanding,
        List<PavementRaw> Pavements);
