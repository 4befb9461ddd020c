/*
 * Holds the numeric identifiers and the fixed binary layout for one block of simulator telemetry,
 * in the shape the SimConnect interop library copies data into. The two enums give named numeric
 * ids for a data definition and a request. The struct lists flight, engine and light values, then
 * three fixed-size text fields. Readers depend on field order alone, so fields cannot be reordered
 * without changing that contract.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;

using Microsoft.FlightSimulator.SimConnect;

/// <summary>
/// Both enums use 1, but a definition id and a request id are separate id spaces, so the shared
/// value does not clash.
/// </summary>
internal enum DataDefinition { Telemetry = 1 }
internal enum DataRequest { Telemetry = 1 }

/// <summary>
/// Sequential layout with Pack = 1 places fields in declaration order with no padding. The 82
/// doubles take 82 × 8 = 656 bytes. The three strings use the default Ansi charset at 256 bytes
/// each, adding 768 bytes, for 1424 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct TelemetryData
{
    public double AbsoluteTime;
    public double PlaneLatitude;
    public double PlaneLongitude;
    public double PlaneAltitude;
    public double PlaneAltAboveGround;
    public double IndicatedAltitude;
    public double RadioHeight;
    public double AirspeedIndicated;
    public double GroundVelocity;
    public double VerticalSpeed;
    public double PlanePitchDegrees;
    public double PlaneBankDegrees;
    public double PlaneHeadingDegreesTrue;
    /// <summary>
    /// Flags, handle positions and switch states are also stored as doubles, so every numeric slot
    /// stays 8 bytes wide and offsets follow simply from position.
    /// </summary>
    public double SimOnGround;
    public double GearHandlePosition;
    public double TrailingEdgeFlapsLeftPercent;
    public double TrailingEdgeFlapsRightPercent;
    public double FlapsHandlePercent;
    public double FlapsHandleIndex;
    public double LightLanding;
    public double LightTaxi;
    public double LightBeacon;
    public double LightStrobe;
    public double CabinSeatbeltsAlertSwitch;
    public double BrakeParkingPosition;
    public double GeneralEngCombustion1;
    public double GeneralEngCombustion2;
    public double GeneralEngCombustion3;
    public double GeneralEngCombustion4;
    public double TurbEngN1_1;
    public double TurbEngN1_2;
    public double TurbEngN1_3;
    public double TurbEngN1_4;
    public double TurbEngN2_1;
    public double TurbEngN2_2;
    public double TurbEngN2_3;
    public double TurbEngN2_4;
    public double EngFuelFlowPph1;
    public double EngFuelFlowPph2;
    public double EngFuelFlowPph3;
    public double EngFuelFlowPph4;
    public double GeneralEngStarter1;
    public double GeneralEngStarter2;
    public double GeneralEngStarter3;
    public double GeneralEngStarter4;
    public double GeneralEngOilTemperature1;
    public double GeneralEngOilTemperature2;
    public double GeneralEngOilTemperature3;
    public double GeneralEngOilTemperature4;
    /// <summary>
    /// The aircraft-specific fields come next in the same sequence. Inserting or removing any field
    /// here shifts the offset of every later field, including the strings.
    /// </summary>
    public double FenixLandingLight;
    public double FenixTaxiLight;
    public double FenixBeaconLight;
    public double FenixStrobeLight;
    public double FenixSeatbeltsSign;
    public double FenixNoSmokingSign;
    public double FenixTransponderMode;
    public double FenixParkingBrakePos;
    public double Pmdg737SeatbeltsState73X;
    public double Pmdg737NoSmokingState73X;
    public double Pmdg737TaxiLightState73X;
    public double Pmdg737TransponderState73X;
    public double Pmdg777NoSmokingStateA;
    public double Pmdg777TransponderStateA;
    public double IniA359LightsStrobe;
    public double IniA359LightsBeacon;
    public double IniA359LightsLanding;
    public double IniA359LightsNose;
    public double IniA359SeatbeltsSwitch;
    public double IniA359NoSmokingSwitch;
    public double IniA359SignsNoMobile;
    public double FslabsA321LandLSwitch;
    public double FslabsA321LandRSwitch;
    public double FslabsA321NoseSwitch;
    public double FslabsA321StrobeSwitch;
    public double FslabsA321BeaconSwitch;
    public double FslabsA321SeatbeltsSwitch;
    public double FslabsA321NoSmokingSwitch;
    public double FslabsA321Xpdr12Switch;
    public double FslabsA321XpdrAltRptgSwitch;
    public double GForce;
    public double FuelTotalQuantityWeight;
    public double FuelTotalQuantity;

    /// <summary>
    /// ByValTStr keeps a fixed 256-slot inline buffer with room for a terminator, so longer text is
    /// cut to 255 characters when marshalled.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AtcModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AtcType;
}
