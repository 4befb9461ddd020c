/*
 * Builds the telemetry packet as a JSON string from one simulator sample. BuildPayload copies the
 * sample into a dictionary keyed by simulation variable names. It then adds connector and
 * aircraft-identity metadata read from shared static state, and attaches optional diagnostic
 * sections only when their flags, generation counters and freshness checks agree.
 * SerializeTelemetryWithOptionalDiagnostics then drops optional sections in a fixed order while
 * the UTF-8 encoding exceeds 61,440 bytes. TryAttachRunwayGeometryDiagnostics and
 * ReportOptionalDiagnosticFailure let failures in optional sections be counted and logged at a
 * limited rate without stopping the core telemetry.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;
internal static partial class Program
{
    /// <summary>
    /// Returns the serialized packet for one sample. A non-null callbackTicks enables the
    /// definition-delivery and acquisition-request sections. acquisition, when given, carries the
    /// request id, its state and the ticks when it was issued. With all optional arguments left
    /// null, the result holds the sample, the metadata and whichever flag-gated diagnostics
    /// currently apply.
    /// </summary>
    private static string BuildPayload(
	    TelemetryData sample, long? callbackTicks = null, string? callbackUtc = null,
	    (uint RequestId, string State, long IssuedTicks)? acquisition = null)
    {
	        // Runs before any identity field is read below, so whatever it updates in the shared
	        // identity state is what this packet reports.
	        ObserveAircraftIdentity(sample);
	        // Interlocked.Increment gives each call its own increasing number even if packets are
	        // built on several threads. The same value goes into connector_packet_sequence, the
	        // probe evidence and the definition-delivery block, so all three can be matched to one
	        // packet.
	        var sequence = Interlocked.Increment(ref _connectorPacketSequence);
	        // The initializer uses indexer assignments, so a repeated key overwrites the earlier
	        // value instead of throwing. Some values are written under two keys: the simulation
	        // rate appears as both "SIMULATION RATE" and "sim_rate", and each FslabsA321 sign and
	        // transponder switch appears under an FSLABS_ name and a VC_ name. source_slew_active
	        // becomes a bool, true for any non-zero value. The send time uses the round-trip "O"
	        // format with the invariant culture, so it does not depend on the machine's locale.
	        var payload = new Dictionary<string, object?>
		        {
		            ["ABSOLUTE TIME"] = sample.AbsoluteTime,
		            ["SIMULATION RATE"] = sample.SimulationRate,
		            ["sim_rate"] = sample.SimulationRate,
		            ["source_sim_time"] = sample.AbsoluteTime,
		            ["source_sim_time_kind"] = "msfs_absolute_time",
		            ["source_paused"] = _simPaused,
		            ["source_slew_active"] = sample.IsSlewActive != 0.0,
		            ["connector_sent_at_utc"] = DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            ["PLANE LATITUDE"] = sample.PlaneLatitude,
            ["PLANE LONGITUDE"] = sample.PlaneLongitude,
            ["PLANE ALTITUDE"] = sample.PlaneAltitude,
            ["PLANE ALT ABOVE GROUND"] = sample.PlaneAltAboveGround,
            ["INDICATED ALTITUDE"] = sample.IndicatedAltitude,
            ["RADIO HEIGHT"] = sample.RadioHeight,
            ["AIRSPEED INDICATED"] = sample.AirspeedIndicated,
            ["AIRSPEED TRUE"] = sample.AirspeedTrue,
            ["GROUND VELOCITY"] = sample.GroundVelocity,
            ["VERTICAL SPEED"] = sample.VerticalSpeed,
            ["PLANE PITCH DEGREES"] = sample.PlanePitchDegrees,
            ["PLANE BANK DEGREES"] = sample.PlaneBankDegrees,
            ["PLANE HEADING DEGREES TRUE"] = sample.PlaneHeadingDegreesTrue,
            ["PLANE HEADING DEGREES MAGNETIC"] = sample.PlaneHeadingDegreesMagnetic,
            ["GPS GROUND TRUE TRACK"] = sample.GpsGroundTrueTrack,
            ["SIM ON GROUND"] = sample.SimOnGround,
            ["GEAR HANDLE POSITION"] = sample.GearHandlePosition,
            ["GEAR CENTER POSITION"] = sample.GearCenterPosition,
            ["GEAR LEFT POSITION"] = sample.GearLeftPosition,
            ["GEAR RIGHT POSITION"] = sample.GearRightPosition,
            ["GEAR IS ON GROUND:0"] = sample.GearIsOnGround0,
            ["GEAR IS ON GROUND:1"] = sample.GearIsOnGround1,
            ["GEAR IS ON GROUND:2"] = sample.GearIsOnGround2,
            ["LEADING EDGE FLAPS LEFT PERCENT"] = sample.LeadingEdgeFlapsLeftPercent,
            ["LEADING EDGE FLAPS RIGHT PERCENT"] = sample.LeadingEdgeFlapsRightPercent,
            ["LEADING EDGE FLAPS LEFT INDEX"] = sample.LeadingEdgeFlapsLeftIndex,
            ["LEADING EDGE FLAPS RIGHT INDEX"] = sample.LeadingEdgeFlapsRightIndex,
            ["TRAILING EDGE FLAPS LEFT PERCENT"] = sample.TrailingEdgeFlapsLeftPercent,
            ["TRAILING EDGE FLAPS RIGHT PERCENT"] = sample.TrailingEdgeFlapsRightPercent,
            ["FLAPS HANDLE PERCENT"] = sample.FlapsHandlePercent,
            ["FLAPS HANDLE INDEX"] = sample.FlapsHandleIndex,
            ["SPOILERS HANDLE POSITION"] = sample.SpoilersHandlePosition,
            ["SPOILERS ARMED"] = sample.SpoilersArmed,
            ["SPOILERS LEFT POSITION"] = sample.SpoilersLeftPosition,
            ["SPOILERS RIGHT POSITION"] = sample.SpoilersRightPosition,
            ["LIGHT LANDING"] = sample.LightLanding,
            ["LIGHT TAXI"] = sample.LightTaxi,
            ["LIGHT BEACON"] = sample.LightBeacon,
            ["LIGHT STROBE"] = sample.LightStrobe,
            ["CABIN SEATBELTS ALERT SWITCH"] = sample.CabinSeatbeltsAlertSwitch,
            ["BRAKE PARKING POSITION"] = sample.BrakeParkingPosition,
            ["BRAKE LEFT POSITION"] = sample.BrakeLeftPosition,
            ["BRAKE RIGHT POSITION"] = sample.BrakeRightPosition,
            ["AUTO BRAKE SWITCH CB"] = sample.AutoBrakeSwitchCb,
            ["AUTOPILOT MASTER"] = sample.AutopilotMaster,
            ["AUTOPILOT FLIGHT DIRECTOR ACTIVE:1"] = sample.AutopilotFlightDirectorActive1,
            ["AUTOPILOT FLIGHT DIRECTOR ACTIVE:2"] = sample.AutopilotFlightDirectorActive2,
            ["AUTOTHROTTLE ACTIVE"] = sample.AutothrottleActive,
            ["NUMBER OF ENGINES"] = sample.NumberOfEngines,
            ["GENERAL ENG THROTTLE LEVER POSITION:1"] = sample.GeneralEngThrottleLeverPosition1,
            ["GENERAL ENG THROTTLE LEVER POSITION:2"] = sample.GeneralEngThrottleLeverPosition2,
            ["GENERAL ENG THROTTLE LEVER POSITION:3"] = sample.GeneralEngThrottleLeverPosition3,
            ["GENERAL ENG THROTTLE LEVER POSITION:4"] = sample.GeneralEngThrottleLeverPosition4,
            ["GENERAL ENG COMBUSTION:1"] = sample.GeneralEngCombustion1,
            ["GENERAL ENG COMBUSTION:2"] = sample.GeneralEngCombustion2,
            ["GENERAL ENG COMBUSTION:3"] = sample.GeneralEngCombustion3,
            ["GENERAL ENG COMBUSTION:4"] = sample.GeneralEngCombustion4,
            ["TURB ENG N1:1"] = sample.TurbEngN1_1,
            ["TURB ENG N1:2"] = sample.TurbEngN1_2,
            ["TURB ENG N1:3"] = sample.TurbEngN1_3,
            ["TURB ENG N1:4"] = sample.TurbEngN1_4,
            ["TURB ENG N2:1"] = sample.TurbEngN2_1,
            ["TURB ENG N2:2"] = sample.TurbEngN2_2,
            ["TURB ENG N2:3"] = sample.TurbEngN2_3,
            ["TURB ENG N2:4"] = sample.TurbEngN2_4,
            ["ENG FUEL FLOW PPH:1"] = sample.EngFuelFlowPph1,
            ["ENG FUEL FLOW PPH:2"] = sample.EngFuelFlowPph2,
            ["ENG FUEL FLOW PPH:3"] = sample.EngFuelFlowPph3,
            ["ENG FUEL FLOW PPH:4"] = sample.EngFuelFlowPph4,
            ["GENERAL ENG STARTER:1"] = sample.GeneralEngStarter1,
            ["GENERAL ENG STARTER:2"] = sample.GeneralEngStarter2,
            ["GENERAL ENG STARTER:3"] = sample.GeneralEngStarter3,
            ["GENERAL ENG STARTER:4"] = sample.GeneralEngStarter4,
            ["GENERAL ENG OIL TEMPERATURE:1"] = sample.GeneralEngOilTemperature1,
            ["GENERAL ENG OIL TEMPERATURE:2"] = sample.GeneralEngOilTemperature2,
            ["GENERAL ENG OIL TEMPERATURE:3"] = sample.GeneralEngOilTemperature3,
            ["GENERAL ENG OIL TEMPERATURE:4"] = sample.GeneralEngOilTemperature4,
            ["GENERAL ENG EXHAUST GAS TEMPERATURE:1"] = sample.GeneralEngExhaustGasTemperature1,
            ["GENERAL ENG EXHAUST GAS TEMPERATURE:2"] = sample.GeneralEngExhaustGasTemperature2,
            ["GENERAL ENG EXHAUST GAS TEMPERATURE:3"] = sample.GeneralEngExhaustGasTemperature3,
            ["GENERAL ENG EXHAUST GAS TEMPERATURE:4"] = sample.GeneralEngExhaustGasTemperature4,
            ["GENERAL ENG REVERSE THRUST ENGAGED:1"] = sample.GeneralEngReverseThrustEngaged1,
            ["GENERAL ENG REVERSE THRUST ENGAGED:2"] = sample.GeneralEngReverseThrustEngaged2,
            ["GENERAL ENG REVERSE THRUST ENGAGED:3"] = sample.GeneralEngReverseThrustEngaged3,
            ["GENERAL ENG REVERSE THRUST ENGAGED:4"] = sample.GeneralEngReverseThrustEngaged4,
            ["TURB ENG REVERSE NOZZLE PERCENT:1"] = sample.TurbEngReverseNozzlePercent1,
            ["TURB ENG REVERSE NOZZLE PERCENT:2"] = sample.TurbEngReverseNozzlePercent2,
            ["TURB ENG REVERSE NOZZLE PERCENT:3"] = sample.TurbEngReverseNozzlePercent3,
            ["TURB ENG REVERSE NOZZLE PERCENT:4"] = sample.TurbEngReverseNozzlePercent4,
            ["ENG ANTI ICE:1"] = sample.EngAntiIce1,
            ["ENG ANTI ICE:2"] = sample.EngAntiIce2,
            ["ENG ANTI ICE:3"] = sample.EngAntiIce3,
            ["ENG ANTI ICE:4"] = sample.EngAntiIce4,
            ["STRUCTURAL DEICE SWITCH"] = sample.StructuralDeiceSwitch,
            ["PITOT HEAT"] = sample.PitotHeat,
            ["L:FENIX_OVHD_EXTLT_LANDING"] = sample.FenixLandingLight,
            ["L:FENIX_OVHD_EXTLT_TAXI"] = sample.FenixTaxiLight,
            ["L:FENIX_OVHD_EXTLT_BEACON"] = sample.FenixBeaconLight,
            ["L:FENIX_OVHD_EXTLT_STROBE"] = sample.FenixStrobeLight,
            ["L:FENIX_OVHD_SIGNS_SEATBELTS"] = sample.FenixSeatbeltsSign,
            ["S_OH_SIGNS_SMOKING"] = sample.FenixNoSmokingSign,
            ["S_XPDR_MODE"] = sample.FenixTransponderMode,
            ["L:FENIX_PARK_BRAKE_POS"] = sample.FenixParkingBrakePos,
            ["SWITCH_104_73X"] = sample.Pmdg737SeatbeltsState73X,
            ["SWITCH_103_73X"] = sample.Pmdg737NoSmokingState73X,
            ["SWITCH_117_73X"] = sample.Pmdg737TaxiLightState73X,
            ["SWITCH_8001_73X"] = sample.Pmdg737TransponderState73X,
            ["SWITCH_29_A"] = sample.Pmdg777NoSmokingStateA,
            ["SWITCH_749_A"] = sample.Pmdg777TransponderStateA,
            ["INI_LIGHTS_STROBE"] = sample.IniA359LightsStrobe,
            ["INI_LIGHTS_BEACON"] = sample.IniA359LightsBeacon,
            ["INI_LIGHTS_LANDING"] = sample.IniA359LightsLanding,
            ["INI_LIGHTS_NOSE"] = sample.IniA359LightsNose,
            ["INI_SEATBELTS_SWITCH"] = sample.IniA359SeatbeltsSwitch,
            ["INI_NO_SMOKING_SWITCH"] = sample.IniA359NoSmokingSwitch,
            ["INI_SIGNS_NO_MOBILE"] = sample.IniA359SignsNoMobile,
            ["VC_OVHD_EXTLT_LAND_L_SWITCH"] = sample.FslabsA321LandLSwitch,
            ["VC_OVHD_EXTLT_LAND_R_SWITCH"] = sample.FslabsA321LandRSwitch,
            ["VC_OVHD_EXTLT_NOSE_SWITCH"] = sample.FslabsA321NoseSwitch,
            ["VC_OVHD_EXTLT_STROBE_SWITCH"] = sample.FslabsA321StrobeSwitch,
            ["VC_OVHD_EXTLT_BEACON_SWITCH"] = sample.FslabsA321BeaconSwitch,
            ["FSLABS_A321_SIGNS_SEATBELTS_SWITCH"] = sample.FslabsA321SeatbeltsSwitch,
            ["FSLABS_A321_SIGNS_NO_SMOKING_SWITCH"] = sample.FslabsA321NoSmokingSwitch,
            ["FSLABS_A321_XPDR_1_2_SWITCH"] = sample.FslabsA321Xpdr12Switch,
            ["FSLABS_A321_XPDR_ALT_RPTG_SWITCH"] = sample.FslabsA321XpdrAltRptgSwitch,
            ["VC_OVHD_SIGNS_SEATBELTS_SWITCH"] = sample.FslabsA321SeatbeltsSwitch,
            ["VC_OVHD_SIGNS_NOSMOKING_SWITCH"] = sample.FslabsA321NoSmokingSwitch,
            ["VC_PED_ATCXPDR_1_2_SWITCH"] = sample.FslabsA321Xpdr12Switch,
            ["VC_PED_ATCXPDR_ALT_RPTG_SWITCH"] = sample.FslabsA321XpdrAltRptgSwitch,
            ["G FORCE"] = sample.GForce,
            ["FUEL TOTAL QUANTITY WEIGHT"] = sample.FuelTotalQuantityWeight,
            ["FUEL TOTAL QUANTITY"] = sample.FuelTotalQuantity,
            ["TOTAL WEIGHT"] = sample.TotalWeight,
            ["EMPTY WEIGHT"] = sample.EmptyWeight,
            ["CG PERCENT"] = sample.CgPercent,
            ["PAYLOAD STATION COUNT"] = sample.PayloadStationCount,
            ["PAYLOAD STATION WEIGHT:1"] = sample.PayloadStationWeight1,
            ["PAYLOAD STATION WEIGHT:2"] = sample.PayloadStationWeight2,
            ["PAYLOAD STATION WEIGHT:3"] = sample.PayloadStationWeight3,
            ["PAYLOAD STATION WEIGHT:4"] = sample.PayloadStationWeight4,
            ["PAYLOAD STATION WEIGHT:5"] = sample.PayloadStationWeight5,
            ["PAYLOAD STATION WEIGHT:6"] = sample.PayloadStationWeight6,
            ["PAYLOAD STATION WEIGHT:7"] = sample.PayloadStationWeight7,
            ["PAYLOAD STATION WEIGHT:8"] = sample.PayloadStationWeight8,
            ["PAYLOAD STATION WEIGHT:9"] = sample.PayloadStationWeight9,
            ["PAYLOAD STATION WEIGHT:10"] = sample.PayloadStationWeight10,
            ["PAYLOAD STATION WEIGHT:11"] = sample.PayloadStationWeight11,
            ["PAYLOAD STATION WEIGHT:12"] = sample.PayloadStationWeight12,
            ["PAYLOAD STATION WEIGHT:13"] = sample.PayloadStationWeight13,
            ["PAYLOAD STATION WEIGHT:14"] = sample.PayloadStationWeight14,
            ["PAYLOAD STATION WEIGHT:15"] = sample.PayloadStationWeight15,
	            ["connector_identity"] = ConnectorIdentityWithClientVersion(),
	            ["connector_packet_sequence"] = sequence,
	            ["connector_target_host"] = _targetHost,
	            ["connector_target_port"] = _targetPort,
	            ["connector_started_utc"] = ConnectorStartedUtc
	        };
	        // These metadata entries are added after the sample fields, and some are later made
	        // conditional on refresh state, so they are kept out of the initializer.
	        payload["aircraft_identity_generation"] = _aircraftIdentityGeneration;
	        payload["connector_simconnect_generation"] = _runtimeConnectionGeneration;
	        payload["aircraft_loaded_event_seq"] = _aircraftLoadedEventSeq;
	        // Only two states are reported. Later blocks in this method check the same flag to
	        // decide whether identity-dependent sections may be added.
	        payload["aircraft_identity_refresh_state"] = _identityRefreshPending
	            ? "refresh_pending" : "fresh";
	        payload["aircraft_identity_refresh_reason"] = _identityRefreshReason;
	        // Receives the packet sequence, so the evidence can be tied to this exact packet.
	        payload["aircraft_identity_probe_evidence"] =
	            BuildAircraftIdentityProbeEvidence(sequence);
	        // Runs once every sample field is in place and before the conditional sections below
	        // are added. Only entries present at this point are exposed to it.
	        RemoveNonFiniteSelectedTelemetry(payload);
	        // A null, empty or whitespace launch id omits both keys, so
	        // connector_managed_by_launcher is never sent as false.
	        if (!string.IsNullOrWhiteSpace(_managedLaunchId)) {
	            payload["connector_managed_launch_id"] = _managedLaunchId;
	            payload["connector_managed_by_launcher"] = true;
	        }
	        // While a refresh is pending, the observation timestamps and source generation are
	        // left out entirely rather than sent with stale values. Both timestamp keys carry the
	        // same _identityObservedAtUtc value.
	        if (!_identityRefreshPending) {
	            payload["aircraft_identity_observed_at_utc"] = _identityObservedAtUtc;
	            payload["aircraft_identity_last_refreshed_at_utc"] =
	                _identityObservedAtUtc;
	            payload["aircraft_identity_source_generation"] =
	                _aircraftIdentityGeneration;
	        }
	        // Added only when a non-blank rejection reason exists, so consumers see the key only
	        // on rejection.
	        if (!string.IsNullOrWhiteSpace(_identityRejectionReason)) {
	            payload["aircraft_identity_rejection_reason"] = _identityRejectionReason;
	        }
	        // The adapter hint needs both a non-blank value and a settled identity. Its generation
	        // and observation time are sent with it, so a receiver can check that the hint belongs
	        // to the current aircraft.
	        if (!string.IsNullOrWhiteSpace(_stableAdapterHint) &&
	            !_identityRefreshPending) {
	            payload["connector_adapter_hint"] = _stableAdapterHint;
	            payload["connector_adapter_hint_generation"] =
	                _aircraftIdentityGeneration;
	            payload["connector_adapter_hint_observed_at_utc"] =
	                _identityObservedAtUtc;
	        }
	        // Called after every identity key above has been set, so it works on the final
	        // identity values.
	        AddIdentityAliases(payload);
	        // Navigation diagnostics depend only on the flag. Unlike the sections below, they are
	        // not held back while an identity refresh is pending.
	        if (_hasNavigationDiagnostics) {
            payload["msfs_nav_diagnostics"] = BuildNavigationDiagnosticsPayload(
                _latestNavigationDiagnostics
            );
        }
        // Universal autopilot diagnostics need the feature switch, a captured sample and a settled
        // identity.
        if (AutomaticFmaEnabled && _hasUniversalApDiagnostics && !_identityRefreshPending) {
            payload["msfs_universal_ap_diagnostics"] =
                BuildUniversalApDiagnosticsPayload(_latestUniversalApDiagnostics);
        }
	        // All five conditions must hold. The feature must be on and data captured. The
	        // identity must be settled and the adapter hint must be exactly "fbw_a32nx". The FMA
	        // sample must come from the current identity generation and be at most 2.5 seconds
	        // old. For example, a sample observed 3 seconds ago fails the age check and the whole
	        // section is omitted.
	        if (AutomaticFmaEnabled && _hasAutomaticFma &&
	            !_identityRefreshPending &&
	            _stableAdapterHint == "fbw_a32nx" &&
	            _automaticFmaIdentityGeneration == _aircraftIdentityGeneration &&
	            DateTime.UtcNow - _automaticFmaObservedUtc <= TimeSpan.FromSeconds(2.5))
	        {
	            // Reads the latest sample into a local so every check and value below uses the
	            // same copy.
	            var fma = _latestAutomaticFma;
	            // Any non-finite value among the four mode fields drops the whole section instead
	            // of sending a partial one.
	            if (double.IsFinite(fma.LateralMode) &&
	                double.IsFinite(fma.LateralArmed) &&
	                double.IsFinite(fma.VerticalMode) &&
	                double.IsFinite(fma.VerticalArmed)) {
	                // The four mode values are always present in raw_sources once this point is
	                // reached.
	                var rawSources = new Dictionary<string, double> {
	                    ["L:A32NX_FMA_LATERAL_MODE"] = fma.LateralMode,
	                    ["L:A32NX_FMA_LATERAL_ARMED"] = fma.LateralArmed,
	                    ["L:A32NX_FMA_VERTICAL_MODE"] = fma.VerticalMode,
	                    ["L:A32NX_FMA_VERTICAL_ARMED"] = fma.VerticalArmed,
	                };
	                // The two FMGC discrete words are optional. Each is added only when finite, so
	                // raw_sources holds four to six entries.
	                if (double.IsFinite(fma.Fmgc1DiscreteWord4)) {
	                    rawSources["L:A32NX_FMGC_1_DISCRETE_WORD_4"] = fma.Fmgc1DiscreteWord4;
	                }
	                if (double.IsFinite(fma.Fmgc2DiscreteWord4)) {
	                    rawSources["L:A32NX_FMGC_2_DISCRETE_WORD_4"] = fma.Fmgc2DiscreteWord4;
	                }
	                // source_age_ms_at_send uses Stopwatch.GetElapsedTime to measure the time
	                // since the stored timestamp. A timestamp of 0 or less means none was
	                // recorded, and -1.0 is sent.
	                payload["msfs_fma_diagnostics"] = new Dictionary<string, object?> {
	                    ["schema_version"] = "acars_v2.msfs_fma_raw.v1",
	                    ["source_status"] = "RAW_WITH_PRESENCE_CANARY",
	                    ["identity_generation"] = _automaticFmaIdentityGeneration,
	                    ["connector_instance_id"] =
	                        ConnectorIdentity["connector_instance_id"],
	                    ["sample_sequence"] = _automaticFmaSequence,
	                    ["observed_at_utc"] = _automaticFmaObservedAtUtc,
	                    ["source_age_ms_at_send"] = _automaticFmaObservedTimestamp > 0
	                        ? Stopwatch.GetElapsedTime(
	                            _automaticFmaObservedTimestamp).TotalMilliseconds
	                        : -1.0,
	                    ["raw_sources"] = rawSources,
	                };
	            }
	        }
	        // The FCU section needs capture to be allowed, a match with the current identity
	        // generation and with the gate's current profile generation, and an observation no
	        // older than 2.5 seconds. Unlike the FMA block, this condition does not check
	        // _identityRefreshPending. A profile change alone is enough to hold back data captured
	        // under the earlier profile.
	        if (_hasFslabsFcu && FslabsFcuCaptureAllowed() &&
	            _fslabsFcuIdentityGeneration == _aircraftIdentityGeneration &&
	            _fslabsFcuProfileGeneration == FslabsFcuGate.ProfileGeneration &&
	            DateTime.UtcNow - _fslabsFcuObservedUtc <= TimeSpan.FromSeconds(2.5)) {
	            // Uses the same age rule as the FMA block: -1.0 when no timestamp was stored.
	            // raw_sources comes from FslabsFcuDiagnostics.RawSources rather than being built
	            // here.
	            payload[FslabsFcuDiagnostics.PayloadKey] =
	                new Dictionary<string, object?> {
	                    ["schema_version"] = FslabsFcuDiagnostics.SchemaVersion,
	                    ["source_status"] = "RAW_ONLY_PRESENCE_UNKNOWN",
	                    ["identity_generation"] = _fslabsFcuIdentityGeneration,
	                    ["profile_generation"] = _fslabsFcuProfileGeneration,
	                    ["connector_instance_id"] =
	                        ConnectorIdentity["connector_instance_id"],
	                    ["sample_sequence"] = _fslabsFcuSequence,
	                    ["observed_at_utc"] = _fslabsFcuObservedAtUtc,
	                    ["source_age_ms_at_send"] = _fslabsFcuObservedTimestamp > 0
	                        ? Stopwatch.GetElapsedTime(
	                            _fslabsFcuObservedTimestamp).TotalMilliseconds
	                        : -1.0,
	                    ["raw_sources"] = FslabsFcuDiagnostics.RawSources(_latestFslabsFcu),
	                };
	        }
	        // The null-conditional call makes the provider return null when no runway facility
	        // diagnostics object exists, and nothing is attached then. The boolean result is not
	        // used here. Failures are reported, not thrown.
	        TryAttachRunwayGeometryDiagnostics(payload,
	            () => _runwayFacilityDiagnostics?.LatestSnapshot(), true);
	        // Definition delivery is built only for callback-driven packets with a settled
	        // identity. It receives the payload itself, so it sees every entry added up to this
	        // point but none added after.
	        if (callbackTicks.HasValue && !_identityRefreshPending)
	        {
		            payload["msfs_definition_delivery"] = MsfsDefinitionDelivery.Build(
		                payload,
		                Convert.ToString(ConnectorIdentity["connector_instance_id"],
		                    System.Globalization.CultureInfo.InvariantCulture)!,
		                _runtimeConnectionGeneration,
		                _aircraftIdentityGeneration,
		                sequence,
		                callbackTicks.Value,
		                callbackUtc);
		        }
		        // The acquisition-request block is added for every callback-driven packet, whether
		        // or not an identity refresh is pending.
		        if (callbackTicks.HasValue) {
			        // currentFrame is non-null only when the acquisition state is exactly
			        // "MATCHED" and a current telemetry frame exists with the same request id and
			        // the current connection generation. Otherwise every frame-derived field falls
			        // back: -1.0 for times, 0 for the trigger request id and the trigger event
			        // count, and -1 for the trigger connection generation.
			        var currentFrame = acquisition is { State: "MATCHED" } pending &&
			                           TelemetryFrame.Current is { } frame &&
			                           frame.Id == pending.RequestId &&
			                           frame.Connection == _runtimeConnectionGeneration
			            ? frame : null;
			        // Monotonic fields are Stopwatch ticks divided by Stopwatch.Frequency, giving
			        // seconds; with a frequency of 10,000,000, 25,000,000 ticks give 2.5. The
			        // issue time prefers the matched frame's Sent ticks. Failing that, it uses the
			        // last telemetry call, but only when that call's request id equals this request
			        // id. It is -1.0 when neither applies. A null acquisition yields only the
			        // UNTRACKED state and the connection generation.
			        payload["msfs_acquisition_request"] = acquisition is { } actual
			            ? new Dictionary<string, object?>
			            {
			                ["schema"] = TelemetryRequestGate.Schema,
			                ["request_id"] = actual.RequestId,
			                ["state"] = actual.State,
			                ["connection_generation"] = _runtimeConnectionGeneration,
			                ["request_issued_monotonic_sec"] =
			                    currentFrame?.Sent is { } direct
			                        ? (double)direct / Stopwatch.Frequency
			                        : _lastTelemetryCall is { } lastCall && lastCall.RequestId == actual.RequestId
			                            ? (double)lastCall.IssuedTicks /
			                              Stopwatch.Frequency : -1.0,
			                ["callback_monotonic_sec"] =
			                    (double)callbackTicks.Value / Stopwatch.Frequency,
			                ["timeout_sec"] = _telemetryGate.TimeoutSec,
			                ["issued_count"] = _telemetryGate.IssuedCount,
			                ["matched_count"] = _telemetryGate.MatchedCount,
			                ["timeout_count"] = _telemetryGate.TimeoutCount,
			                ["unmatched_count"] = _telemetryGate.UnmatchedCount,
			                ["skipped_pending_count"] =
			                    _telemetryGate.SkippedPendingCount,
			                ["frame_events_available"] = _frameEventsAvailable,
			                ["frame_events_since_request"] = _frameEventsSinceRequest,
			                ["frame_trigger_event_count"] =
			                    currentFrame?.Frame is null ? 0 : 1,
			                ["frame_rate"] = _lastFrameSample?.Rate ?? -1.0,
			                ["frame_sim_speed"] = _lastFrameSample?.Speed ?? -1.0,
			                ["frame_rate_monotonic_sec"] =
			                    _lastFrameSample is { } frameSample
			                        ? (double)frameSample.Timestamp /
			                          Stopwatch.Frequency
			                        : -1.0,
			                ["frame_period_source"] = "request_trigger_frame_v1",
			                ["frame_acquisition_started_monotonic_sec"] =
			                    currentFrame is null ? -1.0 :
			                        currentFrame.Armed / (double)Stopwatch.Frequency,
			                ["frame_trigger_request_id"] = currentFrame?.Id ?? 0u,
			                ["frame_trigger_connection_generation"] =
			                    currentFrame?.Connection ?? -1L,
			                ["frame_pause_flags"] =
			                    _approachPauseFlags ?? -1L,
			                ["frame_pause_generation"] =
			                    _approachPauseGeneration,
			            }
			            : new Dictionary<string, object?>
			            {
			                ["schema"] = TelemetryRequestGate.Schema,
			                ["state"] = "UNTRACKED",
			                ["connection_generation"] = _runtimeConnectionGeneration
			            };
		        }
		        // The finished dictionary goes through size trimming, so optional sections can
		        // still be dropped after all of them have been built.
		        return SerializeTelemetryWithOptionalDiagnostics(payload);
    }

    /// <summary>
    /// Serializes the payload and, while the UTF-8 size exceeds 61,440 bytes, removes optional
    /// sections in this order: runway geometry, then FMA diagnostics, then FS Labs FCU diagnostics.
    /// Each removal is reported and followed by a new serialization. Core telemetry is never
    /// removed, so the returned string can still exceed the limit if the core alone is larger.
    /// </summary>
    private static string SerializeTelemetryWithOptionalDiagnostics(
        Dictionary<string, object?> payload)
    {
        // The first attempt serializes everything, so the common case that fits needs only one
        // serialization.
        var encoded = JsonSerializer.Serialize(payload);
        // GetByteCount counts encoded bytes, not characters, which is what the limit compares.
        // Because && short-circuits, Remove runs only when the packet is over the limit, and a
        // report follows only when the key was actually present. For example, at 70,000 bytes
        // runway geometry is dropped. If the result is then 58,000 bytes, the FMA and FCU checks
        // find it under the limit and keep both sections.
        if (Encoding.UTF8.GetByteCount(encoded) > 61_440 &&
            payload.Remove("msfs_runway_geometry_diagnostics")) {
            ReportOptionalDiagnosticFailure(new InvalidDataException(
                "diagnostic_udp_payload_limit"));
            encoded = JsonSerializer.Serialize(payload);
        }
        // Re-measures the possibly shorter encoding before deciding whether FMA diagnostics must
        // also go.
        if (Encoding.UTF8.GetByteCount(encoded) > 61_440 &&
            payload.Remove("msfs_fma_diagnostics")) {
            ReportOptionalDiagnosticFailure(new InvalidDataException(
	                "automatic_fma_diagnostic_udp_payload_limit"));
            encoded = JsonSerializer.Serialize(payload);
        }
    	    // Last step. The FCU section is removed only if dropping both earlier sections still
    	    // left the packet over the limit, or if they were never present.
    	    if (Encoding.UTF8.GetByteCount(encoded) > 61_440 &&
    	        payload.Remove(FslabsFcuDiagnostics.PayloadKey)) {
    	        ReportOptionalDiagnosticFailure(new InvalidDataException(
    	            "fslabs_fcu_diagnostic_udp_payload_limit"));
    	        encoded = JsonSerializer.Serialize(payload);
    	    }
        return encoded;
    }

    /// <summary>
    /// Returns true only when a snapshot was obtained, stamped and shown to serialize. Both a null
    /// snapshot and any exception return false and leave the payload without the runway key.
    /// </summary>
    private static bool TryAttachRunwayGeometryDiagnostics(
        Dictionary<string, object?> payload,
        Func<Dictionary<string, object?>?> snapshotProvider,
        bool reportFailure = true)
    {
        try {
            // The provider is called inside the try block, so an exception it throws is caught
            // here instead of reaching BuildPayload.
            var diagnostics = snapshotProvider.Invoke();
            if (diagnostics == null) return false;
            // Stamps the connector instance id and identity generation onto the returned
            // dictionary, so the runway section can be matched to this connector and aircraft.
            diagnostics["connector_instance_id"] =
                ConnectorIdentity["connector_instance_id"];
            diagnostics["aircraft_identity_generation"] =
                _aircraftIdentityGeneration;
            // A trial serialization whose result is discarded. A snapshot that cannot be
            // serialized throws here, inside the try, instead of failing the whole packet later in
            // SerializeTelemetryWithOptionalDiagnostics.
            _ = JsonSerializer.Serialize(diagnostics);
            // The key is added only after the trial serialization succeeds, so a failed attempt
            // never leaves a partial section in the payload.
            payload["msfs_runway_geometry_diagnostics"] = diagnostics;
            return true;
        } catch (Exception ex) {
            // When reportFailure is false, the failure is swallowed without being counted.
            if (reportFailure) ReportOptionalDiagnosticFailure(ex);
            return false;
        }
    }

    /// <summary>
    /// Counts every failure but writes to standard error at most once per
    /// OptionalDiagnosticFailureLogInterval. The logged failure_count includes the suppressed
    /// failures. For example, with a 10-second interval and failures at 0, 3 and 12 seconds, two
    /// lines are written and the second shows failure_count=3. The fixed text mentions runway
    /// attachment for every caller, so exception_type and message are what tell the size-limit
    /// cases apart.
    /// </summary>
    private static void ReportOptionalDiagnosticFailure(Exception ex)
    {
        _optionalDiagnosticFailureCount++;
        var now = DateTime.UtcNow;
        // Returns before the next log time. The deadline moves forward only when a line is
        // actually written.
        if (now < _nextOptionalDiagnosticFailureLogUtc) return;
        _nextOptionalDiagnosticFailureLogUtc =
            now + OptionalDiagnosticFailureLogInterval;
        // The exception message is sanitized before it is written. The message is not written raw.
        var message = MsfsReconnectDiagnostics.SanitizeExceptionMessage(ex.Message);
        Console.Error.WriteLine(
            "Optional runway diagnostic attachment failed; core telemetry continues. "
            + "failure_count=" +
            _optionalDiagnosticFailureCount.ToString(
                System.Globalization.CultureInfo.InvariantCulture)
            + " exception_type=" + ex.GetType().FullName
            + " message=" + message);
    }
}
