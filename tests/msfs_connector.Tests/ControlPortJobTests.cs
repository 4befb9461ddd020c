/*
 * Sends JSON commands through ConnectorHarness to a running connector and checks what comes back:
 * runway results found in packets by request_uuid, and confirmation acks read from the control
 * socket. The runway tests change facilities.txt to produce a successful read, an unknown airport,
 * a failed open and an older simulator layout. The FSLabs test edits state.json before start so
 * the aircraft resolves to fslabs_a321.
 */
using System.Text.Json.Nodes;

/// <summary>
/// Runway-facility captures and FSLabs profile confirmations sent to a running connector's
/// control port, served through both simulator stand-ins.
/// </summary>
public class ControlPortJobTests
{
    [Fact]
    public void ARunwayRequestDeliversTheFileGeometryAndFailuresCarryTheirReasons()
    {
        using var harness = new ConnectorHarness();
        harness.Start();
        // Waiting for the first datagram makes sure the connector is running before the request
        // goes out.
        harness.Next(_ => true);
        var result = harness.RunwayResult("KSEA");
        Assert.Equal("available", result["status"]!.GetValue<string>());
        Assert.Equal("msfs2024", result["facility_layout"]!["layout"]!.GetValue<string>());
        var runways = result["source"]!["runways"]!.AsArray();
        // The order follows the facility data as read.
        Assert.Equal(["16L", "16C", "16R"], runways.Select(item => item!["primary_identifier"]!.GetValue<string>()));
        Assert.Equal(["34R", "34C", "34L"], runways.Select(item => item!["secondary_identifier"]!.GetValue<string>()));
        // The expected points are recomputed with the same Geodesic.Direct: the primary end is
        // half the 2591 m length north of the centre, and the threshold is 290 m back south from
        // it, which is what Runway yields for a stored heading of 180.
        var displaced = runways[2]!;
        var primaryEnd = Geodesic.Direct(47.463246, -122.317594, 360, 2591 / 2.0);
        var threshold = Geodesic.Direct(primaryEnd.LatDeg, primaryEnd.LonDeg, 180, 290);
        // The comparison uses six decimal places of a degree, about 0.1 m of latitude.
        Assert.Equal(primaryEnd.LatDeg, displaced["primary_end"]!["latitude"]!.GetValue<double>(), 6);
        Assert.Equal(threshold.LatDeg, displaced["primary_threshold"]!["latitude"]!.GetValue<double>(), 6);
        Assert.True(displaced["secondary_end"]!["latitude"]!.GetValue<double>() < 47.463246);
        Assert.Equal(3, result["source"]!["starts"]!.AsArray().Count);

        // An ICAO absent from the facility data fails with facility_callback_failed and has no
        // source.
        var unknown = harness.RunwayResult("ZZZZ");
        Assert.Equal("failed", unknown["status"]!.GetValue<string>());
        Assert.Equal("facility_callback_failed", unknown["reason"]!.GetValue<string>());
        Assert.Null(unknown["source"]);

        // With facilities.txt gone, the capture's connection does not open; the failure stage and
        // a negative open status show where it stopped.
        File.Delete(Path.Combine(harness.StandIn, "facilities.txt"));
        var closed = harness.RunwayResult("KSEA");
        Assert.Equal("failed", closed["status"]!.GetValue<string>());
        Assert.Equal("facility_connection_open", closed["native_callback_diagnostics"]!["failure_stage"]!.GetValue<string>());
        Assert.True(closed["runtime_context"]!["simconnect_open_status"]!.GetValue<int>() < 0);
    }

    [Fact]
    public void AnOlderSimulatorGetsThe2020LayoutWithoutRunwayStatusFlags()
    {
        using var harness = new ConnectorHarness();
        var facilities = Path.Combine(harness.StandIn, "facilities.txt");
        // Only the simulator line changes, and it changes before start, so this connector gets the
        // 2020 layout.
        File.WriteAllText(facilities, File.ReadAllText(facilities).Replace("simulator SunRise 12 12", "simulator KittyHawk 11 11"));
        harness.Start();
        harness.Next(_ => true);
        var result = harness.RunwayResult("KSEA");
        Assert.Equal("msfs2020", result["facility_layout"]!["layout"]!.GetValue<string>());
        // JsonNode indexing gives null both for a JSON null and for a missing key, so either one
        // passes.
        Assert.All(result["source"]!["runways"]!.AsArray(), runway => Assert.Null(runway!["primary_closed"]));
    }

    [Fact]
    public void ConfirmedFslabsProfileGetsItsAckAndFcuReadings()
    {
        using var harness = new ConnectorHarness();
        // Edited before Start so that the first packets already carry the FSLabs identity.
        harness.EditState(state =>
        {
            var simvars = state["simvars"]!.AsObject();
            simvars["TITLE"] = "FSLabs A321-SL CFM";
            simvars["ATC MODEL"] = "A321";
            simvars["ATC TYPE"] = "A321";
            simvars["L:FSL_FCU_ALT_MANAGED"] = 1;
            simvars["L:VC_GSLD_FCU_AP1_Brt_Lt"] = 0.8;
        });
        harness.Start(new() { ["UFO_STUDIO_ENABLE_UNSUPPORTED_FBW_FMA"] = "1" });
        var packet = harness.Next(item => item["connector_adapter_hint"]?.GetValue<string>() == "fslabs_a321");
        // Copies the identity fields from a current packet, so only the nonce differs between
        // calls.
        Dictionary<string, object> Command(string nonce) => new()
        {
            ["schema_version"] = "acars_v2.msfs_fslabs_profile_confirmation.v1",
            ["connector_instance_id"] = packet["connector_identity"]!["connector_instance_id"]!.GetValue<string>(),
            ["simconnect_generation"] = packet["connector_simconnect_generation"]!.GetValue<long>(),
            ["aircraft_identity_generation"] = packet["aircraft_identity_generation"]!.GetValue<int>(),
            ["profile_generation"] = 1, ["resolved_profile"] = "fslabs_a321", ["session_profile_locked"] = true,
            ["command_nonce"] = nonce, ["ack_requested"] = true,
        };
        // A nonce that is not a GUID gets no ack within a second, and the next packet still has no
        // FCU diagnostics.
        harness.Send(Command("not-a-nonce"));
        Assert.Null(harness.Reply(1));
        Assert.Null(harness.Next(item => true)["msfs_fslabs_fcu_diagnostics"]);

        // The N form matches how the ack writes the nonce back, so the string comparison below
        // holds.
        var nonce = Guid.NewGuid().ToString("N");
        harness.Send(Command(nonce));
        var ack = harness.Reply(5)!;
        Assert.Equal(nonce, ack["command_nonce"]!.GetValue<string>());
        Assert.True(ack["accepted"]!.GetValue<bool>());
        var renewed = DateTime.UtcNow;
        // The condition runs once per datagram; each time more than half a second has passed, it
        // sends a new confirmation with a fresh nonce, and those acks are never read.
        var fcu = harness.Next(item =>
        {
            if ((DateTime.UtcNow - renewed).TotalSeconds > 0.5)
            {
                harness.Send(Command(Guid.NewGuid().ToString("N")));
                renewed = DateTime.UtcNow;
            }
            return item["msfs_fslabs_fcu_diagnostics"] is not null;
        })["msfs_fslabs_fcu_diagnostics"]!["raw_sources"]!;
        Assert.Equal(1, fcu["L:FSL_FCU_ALT_MANAGED"]!.GetValue<double>());
        Assert.Equal(0.8, fcu["L:VC_GSLD_FCU_AP1_Brt_Lt"]!.GetValue<double>());
    }
}
