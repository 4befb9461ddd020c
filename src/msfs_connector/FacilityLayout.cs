/*
 * Defines a closed set of exactly two facility-definition layouts and picks one from an
 * open-snapshot dictionary. Select first matches the application name, then requires both the
 * application and SimConnect major versions to equal that candidate's VersionMajor. A returned
 * layout supplies its ordered field list, per-type body sizes and a diagnostic Snapshot. When
 * Select returns null, Unselected builds the matching record carrying the reason token.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace msfs_connector;

// Closed admission table of exactly the two supported SimConnect facility
// layouts. Selection consumes only the application identity inside the
// SIMCONNECT_RECV_OPEN snapshot; no wall clock, path, window title, network
// probing, file write, or time-dependent branch.
internal sealed class FacilityLayout
{
    internal const string Schema = "acars_v2.msfs_facility_layout.v1";
    /// <summary>
    /// Runway body size for the layout without status flags; Msfs2024 uses 76, four bytes more,
    /// alongside its four extra flag fields.
    /// </summary>
    internal const int RunwayCommonBodyBytes = 72;
    private static readonly string[] Head = {
        "OPEN AIRPORT", "ICAO", "N_RUNWAYS", "OPEN RUNWAY", "LATITUDE", "LONGITUDE",
        "ALTITUDE", "HEADING", "LENGTH", "WIDTH", "SURFACE", "PRIMARY_ILS_ICAO",
        "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_ILS_ICAO", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR" };
    /// <summary>
    /// Only Msfs2024 splices these between Head and Tail, so they follow SECONDARY_DESIGNATOR and
    /// shift every later field.
    /// </summary>
    private static readonly string[] RunwayStatusFlagFields = { "PRIMARY_CLOSED", "SECONDARY_CLOSED", "PRIMARY_LANDING", "SECONDARY_LANDING" };
    private static readonly string[] Tail = {
        "OPEN PRIMARY_THRESHOLD", "LENGTH", "WIDTH", "ENABLE", "CLOSE PRIMARY_THRESHOLD",
        "OPEN SECONDARY_THRESHOLD", "LENGTH", "WIDTH", "ENABLE", "CLOSE SECONDARY_THRESHOLD",
        "CLOSE RUNWAY", "OPEN START", "LATITUDE", "LONGITUDE", "ALTITUDE",
        "HEADING", "NUMBER", "DESIGNATOR", "TYPE", "CLOSE START", "CLOSE AIRPORT" };
    /// <summary>
    /// Field count is 17 Head plus 21 Tail, giving 38.
    /// </summary>
    internal static readonly FacilityLayout Msfs2020 = new(
        "msfs2020", "KittyHawk", 11, Head.Concat(Tail).ToArray(), RunwayCommonBodyBytes, false,
        "https://docs.flightsimulator.com/html/Programming_Tools/SimConnect/API_Reference/Facilities/SimConnect_AddToFacilityDefinition.htm");
    /// <summary>
    /// Field count is 17 Head plus 4 flags plus 21 Tail, giving 42.
    /// </summary>
    internal static readonly FacilityLayout Msfs2024 = new(
        "msfs2024", "SunRise", 12, Head.Concat(RunwayStatusFlagFields).Concat(Tail).ToArray(), 76, true,
        "https://docs.flightsimulator.com/msfs2024/flighting/programming-apis/simconnect/api-reference/facilities/simconnect_addtofacilitydefinition/");
    internal string Name { get; } internal string ApplicationName { get; } internal uint VersionMajor { get; }
    internal IReadOnlyList<string> Fields { get; } internal int RunwayBodyBytes { get; } internal bool RunwayStatusFlags { get; }
    private readonly string _sdkContract;
    private FacilityLayout(string name, string applicationName, uint versionMajor, string[] fields, int runwayBodyBytes, bool runwayStatusFlags, string sdkContract)
    {
        Name = name; ApplicationName = applicationName; VersionMajor = versionMajor;
        Fields = Array.AsReadOnly(fields); RunwayBodyBytes = runwayBodyBytes; RunwayStatusFlags = runwayStatusFlags; _sdkContract = sdkContract;
    }
    /// <summary>
    /// Unknown type codes give 0, and type 1 is the only size that differs between layouts.
    /// </summary>
    internal int BodyBytes(int type) => type switch { 0 => 12, 1 => RunwayBodyBytes, 2 => 40, 23 => 12, _ => 0 };
    internal static FacilityLayout? Select(Dictionary<string, object?> open, out string reason)
    {
        // This default survives when no candidate name matches, including a missing or non-string
        // application_name.
        reason = "simulator_open_identity_unrecognized";
        // A missing key yields null, which fails both comparisons.
        if (!Equals(open.GetValueOrDefault("status"), "available") || !Equals(open.GetValueOrDefault("source"), "simconnect_recv_open")) { reason = "simulator_open_identity_unavailable"; return null; }
        var application = open.GetValueOrDefault("application_name") as string;
        foreach (var candidate in new[] { Msfs2020, Msfs2024 })
            if (string.Equals(application, candidate.ApplicationName, StringComparison.Ordinal))
            {
                // Object Equals also compares runtime types, so a boxed int 11 does not match uint
                // 11; producers must store uint values.
                if (Equals(open.GetValueOrDefault("application_version_major"), candidate.VersionMajor) &&
                    Equals(open.GetValueOrDefault("simconnect_version_major"), candidate.VersionMajor)) { reason = "simulator_open_identity_matched"; return candidate; }
                // Names are distinct, so a name match with mismatched versions rejects at once
                // instead of trying the other candidate.
                reason = "simulator_open_identity_inconsistent"; return null;
            }
        return null;
    }
    /// <summary>
    /// The flags reason is null when flags are available and set only for the layout that lacks
    /// them.
    /// </summary>
    internal Dictionary<string, object?> Snapshot() => new()
    {
        ["schema"] = Schema, ["status"] = "selected", ["layout"] = Name,
        ["selection_source"] = "facility_connection_simconnect_recv_open",
        ["selection_rule"] = "application_name_and_application_and_simconnect_version_major",
        ["definition_field_count"] = Fields.Count, ["runway_body_bytes"] = RunwayBodyBytes,
        ["runway_status_flags_status"] = RunwayStatusFlags ? "available" : "unavailable",
        ["runway_status_flags_reason"] = RunwayStatusFlags ? null : "member_absent_from_msfs2020_runway_contract",
        ["sdk_contract"] = _sdkContract
    };
    /// <summary>
    /// The reason passes through SafeToken before it is recorded, and definition_registered is
    /// always false here.
    /// </summary>
    internal static Dictionary<string, object?> Unselected(string reason) => new()
    { ["schema"] = Schema, ["status"] = "unavailable", ["reason"] = RunwayFacilityDiagnosticService.SafeToken(reason),
      ["selection_source"] = "facility_connection_simconnect_recv_open", ["definition_registered"] = false };
}
