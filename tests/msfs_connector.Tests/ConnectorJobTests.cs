/*
 * End-to-end tests that run the connector as a child process through ConnectorHarness and check
 * its exit codes, printed text and telemetry datagrams. The argument and probe tests use one-shot
 * runs. The others start a connector on the sample folder and read datagrams until one meets a
 * condition, changing or moving state.json to act as the simulator.
 */
using System.Text.Json.Nodes;

/// <summary>
/// The telemetry connector's jobs, run as a user runs them.
/// </summary>
public class ConnectorJobTests
{
    /// <summary>
    /// Added to the started connector's environment; the first streaming test then waits for a
    /// packet that carries msfs_fma_diagnostics.
    /// </summary>
    private static readonly Dictionary<string, string> FmaEnabled = new() { ["UFO_STUDIO_ENABLE_UNSUPPORTED_FBW_FMA"] = "1" };

    [Fact]
    public void HelpExitsZeroAndAnArgumentErrorPrintsHelpAndExitsOne()
    {
        var help = ConnectorHarness.Run("--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("--control-port <port>", help.Output);
        // --port 0 is an argument error: the run exits with code 1 and prints both the error line
        // and the help text.
        var error = ConnectorHarness.Run("--port", "0");
        Assert.Equal(1, error.ExitCode);
        Assert.Contains("Argument error: ", error.Output);
        Assert.Contains("--help          Show this help", error.Output);
    }

    /// <summary>
    /// Each probe runs as a separate process and must exit 0 and print its pass line; the exit
    /// assertion shows the whole output on failure.
    /// </summary>
    [Theory]
    [InlineData("--probe-acquisition-payload", "\"state\":\"MATCHED\"")]
    [InlineData("--probe-aircraft-identity-state", "Aircraft identity generation probe passed.")]
    [InlineData("--probe-reconnect-diagnostics", "MSFS reconnect diagnostics probe passed.")]
    [InlineData("--probe-endpoint-singleton", "Endpoint singleton probe passed")]
    [InlineData("--probe-simconnect-load", "SIMCONNECT_OBJECT_ID_USER=0")]
    [InlineData("--probe-runway-facility-diagnostics", "containment probe passed")]
    public void ProbePasses(string probe, string passLine)
    {
        var run = ConnectorHarness.Run(probe);
        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Contains(passLine, run.Output);
    }

    [Fact]
    public void StreamsTheStateFileAsDatagramsAndSettlesTheAircraftIdentity()
    {
        using var harness = new ConnectorHarness();
        harness.Start(FmaEnabled);
        // The very first datagram comes before the identity has settled, so it has no adapter hint
        // yet.
        var first = harness.Next(_ => true);
        Assert.Equal("refresh_pending", first["aircraft_identity_refresh_state"]!.GetValue<string>());
        Assert.Null(first["connector_adapter_hint"]);
        // Waiting for FMA diagnostics yields the settled packet; the expected values are those in
        // the copied sample state.
        var settled = harness.Next(packet => packet["msfs_fma_diagnostics"] is not null);
        Assert.Equal("fbw_a32nx", settled["connector_adapter_hint"]!.GetValue<string>());
        Assert.Equal(47.5512, settled["PLANE LATITUDE"]!.GetValue<double>());
        Assert.Equal(0, settled["SIM ON GROUND"]!.GetValue<double>());
        Assert.Equal("FlyByWire A320neo (LEAP)", settled["TITLE"]!.GetValue<string>());
        Assert.Equal("A20N", settled["ATC TYPE"]!.GetValue<string>());
        Assert.Equal("ISNQ", settled["msfs_nav_diagnostics"]!["raw_nav"]!["nav1_ident"]!.GetValue<string>());
        Assert.Equal("MATCHED", settled["msfs_acquisition_request"]!["state"]!.GetValue<string>());
        Assert.True(settled["msfs_acquisition_request"]!["frame_events_since_request"]!.GetValue<int>() >= 1);
        Assert.Equal(160, settled["msfs_definition_delivery"]!["fields"]!["ias_kts"]!.GetValue<double>());
        Assert.Equal(1, settled["msfs_universal_ap_diagnostics"]!["raw_ap"]!["AUTOPILOT APPROACH HOLD"]!.GetValue<int>());
        Assert.Equal(30, settled["msfs_fma_diagnostics"]!["raw_sources"]!["L:A32NX_FMA_LATERAL_MODE"]!.GetValue<double>());
    }

    [Fact]
    public void ANewAircraftPathRefreshesTheIdentityAndAPauseShows()
    {
        using var harness = new ConnectorHarness();
        harness.Start();
        var before = harness.Next(packet => packet["connector_adapter_hint"] is not null);
        Assert.False(before["source_paused"]!.GetValue<bool>());
        // Both changes land in one rewrite, so a single refresh must show the new path and the
        // pause together.
        harness.EditState(state =>
        {
            state["aircraft_path"] = @"SimObjects\AirPlanes\Other_A320\aircraft.cfg";
            state["paused"] = true;
        });
        int generation = before["aircraft_identity_generation"]!.GetValue<int>();
        // A rising generation alone is not enough; the packet also needs an adapter hint and the
        // pause.
        var refreshed = harness.Next(packet => packet["aircraft_identity_generation"]!.GetValue<int>() > generation
            && packet["connector_adapter_hint"] is not null && packet["source_paused"]!.GetValue<bool>());
        // One new aircraft-loaded event moves the sequence by exactly one.
        Assert.Equal(before["aircraft_loaded_event_seq"]!.GetValue<int>() + 1, refreshed["aircraft_loaded_event_seq"]!.GetValue<int>());
        Assert.Equal("aircraft_loaded_event", refreshed["aircraft_identity_refresh_reason"]!.GetValue<string>());
        Assert.Equal("Other_A320", refreshed["aircraft_identity_probe_evidence"]!["aircraft_loaded"]!["aircraft_loaded_parent_candidate"]!.GetValue<string>());
    }

    [Fact]
    public void AQuitReconnectsAfterThreeSecondsAndIsRecorded()
    {
        using var harness = new ConnectorHarness();
        var diagnostics = Path.Combine(harness.StandIn, "reconnect.json");
        harness.Start(null, "--reconnect-diagnostics-path", diagnostics);
        long generation = harness.Next(_ => true)["connector_simconnect_generation"]!.GetValue<long>();
        var state = Path.Combine(harness.StandIn, "state.json");
        // Moving state.json away for one second acts as the simulator quitting, and moving it back
        // lets the connector reconnect.
        File.Move(state, state + ".away");
        var removed = DateTime.UtcNow;
        Thread.Sleep(1000);
        File.Move(state + ".away", state);
        harness.Next(packet => packet["connector_simconnect_generation"]!.GetValue<long>() > generation);
        // The new SimConnect generation must appear at least 2.5 s after the removal, allowing for
        // the three-second reconnect named in the test, and within 10 s.
        Assert.InRange((DateTime.UtcNow - removed).TotalSeconds, 2.5, 10);
        Assert.Contains("MSFS closed SimConnect session.", harness.Output);
        var events = JsonNode.Parse(File.ReadAllText(diagnostics))!["events"]!.AsArray()
            .Select(item => item!["event_type"]!.GetValue<string>()).ToList();
        Assert.Contains("quit_received", events);
        Assert.Contains("disconnect", events);
        // One connect happens at start and one after the reconnect.
        Assert.Equal(2, events.Count(item => item == "connect_success"));
    }

    [Fact]
    public void ASecondConnectorOnTheSameEndpointExitsWith23()
    {
        using var harness = new ConnectorHarness();
        // The first connector is running once a datagram arrives; the second one gets the same
        // ports and folder.
        harness.Start();
        harness.Next(_ => true);
        var second = harness.Start();
        // The second connector has up to 30 s to give up with exit code 23.
        Assert.True(second.WaitForExit(30_000));
        Assert.Equal(23, second.ExitCode);
        Assert.Contains("endpoint already owned", harness.Output);
    }
}
