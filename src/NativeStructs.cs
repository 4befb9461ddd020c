/*
 * Declares the interop surface for SimConnect. It has P/Invoke signatures for opening and closing
 * a connection, defining and requesting facility data, reading the last packet id and dispatching
 * received messages, plus the numeric ids for data definitions, requests and system events. It
 * also has fixed-layout structs for data blocks. Every struct uses sequential layout with one-byte
 * packing, so each field sits directly after the previous one. Field order and field types
 * therefore fix every byte offset.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Six doubles back to back, 48 bytes; adding, removing or reordering a field shifts every later
/// offset.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct AutomaticFmaData
{
    public double LateralMode;
    public double LateralArmed;
    public double VerticalMode;
    public double VerticalArmed;
    public double Fmgc1DiscreteWord4;
    public double Fmgc2DiscreteWord4;
}

/// <summary>
/// Ids are explicit, so reordering members leaves their numbers unchanged; each value equals the
/// same-named DataRequest member.
/// </summary>
internal enum DataDefinition
{
    Telemetry = 1,
    NavigationDiagnostics = 2,
    AutomaticFma = 3,
    UniversalApDiagnostics = 4,
    FslabsFcuDiagnostics = 5,
}

internal enum DataRequest
{
    Telemetry = 1,
    NavigationDiagnostics = 2,
    AutomaticFma = 3,
    UniversalApDiagnostics = 4,
    FslabsFcuDiagnostics = 5,
}

/// <summary>
/// Entry points are bound by name in SimConnect.dll with stdcall; each returns an HRESULT, where 0
/// means success and negative values signal failure.
/// </summary>
internal static class FacilityNative
{
    /// <summary>
    /// Message ids at offset 8 of a received message.
    /// </summary>
    internal const int SimConnectRecvIdException = 1, SimConnectRecvIdOpen = 2, SimConnectRecvIdQuit = 3;

    /// <summary>
    /// The name is marshalled as an ANSI string; on success the handle comes back through the out
    /// parameter and is what every other call here takes, until SimConnect_Close releases it.
    /// </summary>
    [DllImport("SimConnect.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_Open(out IntPtr handle, string name, IntPtr window, uint eventId, IntPtr eventHandle, uint configIndex);

    [DllImport("SimConnect.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_Close(IntPtr handle);

    /// <summary>
    /// Appends one field name, marshalled as ANSI, to the facility definition identified by
    /// defineId.
    /// </summary>
    [DllImport("SimConnect.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_AddToFacilityDefinition(IntPtr handle, uint defineId, string fieldName);

    /// <summary>
    /// Asks for facility data shaped by a definition built with SimConnect_AddToFacilityDefinition;
    /// the requestId lets the answer be told apart from other requests.
    /// </summary>
    [DllImport("SimConnect.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_RequestFacilityData(IntPtr handle, uint defineId, uint requestId, string icao, string region);

    /// <summary>
    /// Reads the id SimConnect gave the most recent packet sent on this handle, which is what an
    /// exception message refers back to.
    /// </summary>
    [DllImport("SimConnect.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_GetLastSentPacketID(IntPtr handle, out uint packetId);

    /// <summary>
    /// Passes received messages to the callback synchronously, within this call; context is handed
    /// through unchanged.
    /// </summary>
    [DllImport("SimConnect.dll", CallingConvention = CallingConvention.StdCall)]
    internal static extern int SimConnect_CallDispatch(IntPtr handle, DispatchProc callback, IntPtr context);

    /// <summary>
    /// Callback shape for SimConnect_CallDispatch: data points to a message whose id sits at offset
    /// 8 and cbData is its size in bytes. The native side holds only a raw function pointer, so the
    /// managed delegate must stay referenced for as long as it may be called.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void DispatchProc(IntPtr data, uint cbData, IntPtr context);
}

/// <summary>
/// Fourteen doubles with no padding: 112 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FslabsFcuDiagnosticsData
{
    public double HdgManaged;
    public double HdgDashed;
    public double AltManaged;
    public double SpdManaged;
    public double SpdDashed;
    public double VsDashed;
    public double TrkFpa;
    public double MachMode;
    public double LocLamp;
    public double ApprLamp;
    public double Ap1Lamp;
    public double Ap2Lamp;
    public double AthrLamp;
    public double ExpedLamp;
}

/// <summary>
/// Mixes 8-byte doubles and 4-byte ints with no alignment padding, so offsets are not multiples of
/// 8. HsiCdiNeedle is bytes 0-7, HsiCdiNeedleValid 8-11, HsiGsiNeedle 12-19, HsiGsiNeedleValid
/// 20-23 and HsiHasLocalizer 24-27, so HsiStationIdent starts at 28. With 11 doubles, 17 ints and
/// three 256-byte strings, the struct spans 924 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct NavigationDiagnosticsData
{
    public double HsiCdiNeedle;
    public int HsiCdiNeedleValid;
    public double HsiGsiNeedle;
    public int HsiGsiNeedleValid;
    public int HsiHasLocalizer;
    /// <summary>
    /// Inline 256-character buffer, not a pointer; with the struct's default ANSI character set it
    /// takes 256 bytes of the layout.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string HsiStationIdent;
    public int GpsDrivesNav1;
    public double AutopilotNavSelected;
    public double NavCdi1;
    public double NavGsi1;
    public int NavHasNav1;
    public int NavHasLocalizer1;
    public int NavHasGlideSlope1;
    public int NavCodes1;
    public double NavActiveFrequency1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string NavIdent1;
    public int NavBackCourseFlags1;
    public double NavCdi2;
    public double NavGsi2;
    public int NavHasNav2;
    public int NavHasLocalizer2;
    public int NavHasGlideSlope2;
    public int NavCodes2;
    public double NavActiveFrequency2;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string NavIdent2;
    public int NavBackCourseFlags2;
    public int GpsApproachType;
    public int GpsIsApproachActive;
    public double NavGlideSlopeError1;
    public double NavGlideSlopeError2;
    public int AutopilotBackcourseHold;
}

/// <summary>
/// Only AircraftLoaded is numbered explicitly; Pause, Frame and ApproachPause take 2, 3 and 4 by
/// position, so inserting a member before them renumbers them.
/// </summary>
internal enum SystemEvent
{
    AircraftLoaded = 1,
    Pause,
    Frame,
    ApproachPause,
}

/// <summary>
/// All 150 numeric fields are doubles and fill bytes 0-1199. Title then starts at byte 1200,
/// AtcModel at 1456 and AtcType at 1712, for 1968 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct TelemetryData
{
    public double AbsoluteTime;
    public double SimulationRate;
    public double IsSlewActive;
    public double PlaneLatitude;
    public double PlaneLongitude;
    public double PlaneAltitude;
    public double PlaneAltAboveGround;
    public double IndicatedAltitude;
    public double RadioHeight;
    public double AirspeedIndicated;
    public double AirspeedTrue;
    public double GroundVelocity;
    public double VerticalSpeed;
    public double PlanePitchDegrees;
    public double PlaneBankDegrees;
    public double PlaneHeadingDegreesTrue;
    public double PlaneHeadingDegreesMagnetic;
    public double GpsGroundTrueTrack;
    public double SimOnGround;
    public double GearHandlePosition;
    public double GearCenterPosition;
    public double GearLeftPosition;
    public double GearRightPosition;
    public double GearIsOnGround0;
    public double GearIsOnGround1;
    public double GearIsOnGround2;
    public double LeadingEdgeFlapsLeftPercent;
    public double LeadingEdgeFlapsRightPercent;
    public double LeadingEdgeFlapsLeftIndex;
    public double LeadingEdgeFlapsRightIndex;
    public double TrailingEdgeFlapsLeftPercent;
    public double TrailingEdgeFlapsRightPercent;
    public double FlapsHandlePercent;
    public double FlapsHandleIndex;
    public double SpoilersHandlePosition;
    public double SpoilersArmed;
    public double SpoilersLeftPosition;
    public double SpoilersRightPosition;
    public double LightLanding;
    public double LightTaxi;
    public double LightBeacon;
    public double LightStrobe;
    public double CabinSeatbeltsAlertSwitch;
    public double BrakeParkingPosition;
    public double BrakeLeftPosition;
    public double BrakeRightPosition;
    public double AutoBrakeSwitchCb;
    public double AutopilotMaster;
    public double AutopilotFlightDirectorActive1;
    public double AutopilotFlightDirectorActive2;
    public double AutothrottleActive;
    public double NumberOfEngines;
    public double GeneralEngThrottleLeverPosition1;
    public double GeneralEngThrottleLeverPosition2;
    public double GeneralEngThrottleLeverPosition3;
    public double GeneralEngThrottleLeverPosition4;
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
    public double GeneralEngExhaustGasTemperature1;
    public double GeneralEngExhaustGasTemperature2;
    public double GeneralEngExhaustGasTemperature3;
    public double GeneralEngExhaustGasTemperature4;
    public double GeneralEngReverseThrustEngaged1;
    public double GeneralEngReverseThrustEngaged2;
    public double GeneralEngReverseThrustEngaged3;
    public double GeneralEngReverseThrustEngaged4;
    public double TurbEngReverseNozzlePercent1;
    public double TurbEngReverseNozzlePercent2;
    public double TurbEngReverseNozzlePercent3;
    public double TurbEngReverseNozzlePercent4;
    public double EngAntiIce1;
    public double EngAntiIce2;
    public double EngAntiIce3;
    public double EngAntiIce4;
    public double StructuralDeiceSwitch;
    public double PitotHeat;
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
    public double TotalWeight;
    public double EmptyWeight;
    public double CgPercent;
    public double PayloadStationCount;
    public double PayloadStationWeight1;
    public double PayloadStationWeight2;
    public double PayloadStationWeight3;
    public double PayloadStationWeight4;
    public double PayloadStationWeight5;
    public double PayloadStationWeight6;
    public double PayloadStationWeight7;
    public double PayloadStationWeight8;
    public double PayloadStationWeight9;
    public double PayloadStationWeight10;
    public double PayloadStationWeight11;
    public double PayloadStationWeight12;
    public double PayloadStationWeight13;
    public double PayloadStationWeight14;
    public double PayloadStationWeight15;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Title;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string AtcModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string AtcType;
}

/// <summary>
/// Thirteen 4-byte ints and nothing else: 52 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct UniversalApDiagnosticsData
{
    public int HeadingLock;
    public int Nav1Lock;
    public int ApproachHold;
    public int ApproachArm;
    public int ApproachCaptured;
    public int ApproachIsLocalizer;
    public int GlideslopeArm;
    public int GlideslopeActive;
    public int GlideslopeHold;
    public int AltitudeLock;
    public int VerticalHold;
    public int FlightLevelChange;
    public int AvionicsManaged;
}
