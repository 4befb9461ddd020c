/*
 * Declares to SimConnect the simulation variables the program reads, grouped into four data
 * definitions: core telemetry, NAV diagnostics, autopilot mode diagnostics and a set of
 * autopilot-mode local variables. Each definition is built from a run of AddToDataDefinition calls
 * and then bound to a managed struct with RegisterDataDefineStruct. SimConnect returns a
 * definition's fields in the order they were added, so that call order fixes the field order each
 * struct must follow. The telemetry definition is registered without a guard, so an exception from
 * it reaches the caller. The other three are each wrapped in try/catch, record success in a static
 * flag and log a failure rather than stopping. The last two are attempted only when
 * AutomaticFmaEnabled is true.
 */
using System;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;

internal static partial class Program
{
    /// <summary>
    /// Needs a live SimConnect handle and returns nothing. Core telemetry either registers fully or
    /// throws out of the method. The three optional definitions report their outcome only through
    /// the _navigationDiagnosticsDefinitionRegistered, _universalApDefinitionRegistered and
    /// _automaticFmaDefinitionRegistered flags and console output. Everything runs in one pass, top
    /// to bottom, so a thrown telemetry error skips all the optional blocks below it.
    /// </summary>
    private static void RegisterDataDefinition(SimConnect sim)
    {
        // Every Telemetry entry passes epsilon 0.0f and SIMCONNECT_UNUSED as its datum id, so no
        // change threshold and no per-field tag is set. The data arrives as one packed block in
        // call order, so TelemetryData needs a field of the matching type at the same position for
        // each call. Inserting, removing or reordering any call here without the same change in
        // the struct shifts every later field. ABSOLUTE TIME is read in seconds as a double.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ABSOLUTE TIME",
            "seconds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The "number" unit gives the rate as a plain multiplier: 1.0 is real time and 4.0 is four
        // times faster. It is read as FLOAT64, like every entry in this definition.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "SIMULATION RATE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // This entry uses the Bool unit but is still requested as FLOAT64, as every Telemetry
        // entry is, so it arrives as 1.0 or 0.0 in a double field. The same holds for each later
        // Bool item in this definition. The NAV and autopilot definitions further down read their
        // Bools as INT32 instead.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "IS SLEW ACTIVE",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Latitude and longitude are requested in degrees rather than radians, so the values fall
        // in the usual geographic ranges: -90 to 90 for latitude and -180 to 180 for longitude.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE LATITUDE",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE LONGITUDE",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // This is the first of four consecutive altitude readings, all in feet: PLANE ALTITUDE,
        // PLANE ALT ABOVE GROUND, INDICATED ALTITUDE and RADIO HEIGHT. They occupy four adjacent
        // double slots, so their order must match the struct exactly.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE ALTITUDE",
            "feet",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Height above the terrain below, as opposed to the altitude in the previous entry. For
        // example, 5,300 ft altitude over terrain at 1,300 ft gives about 4,000 ft here.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE ALT ABOVE GROUND",
            "feet",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Indicated altitude is what the altimeter shows, so it follows the barometric setting. It
        // can therefore differ from PLANE ALTITUDE at the same instant.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "INDICATED ALTITUDE",
            "feet",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "RADIO HEIGHT",
            "feet",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // This and the next two entries are speeds, all in knots: indicated, true and ground
        // speed. The second entry spells its unit with a capital letter, which the unit lookup
        // accepts the same way.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AIRSPEED INDICATED",
            "knots",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AIRSPEED TRUE",
            "Knots",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GROUND VELOCITY",
            "knots",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Requested in feet per minute, with descent as a negative value. For example, a 3-degree
        // approach at 140 knots ground speed descends at roughly -740 ft/min.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "VERTICAL SPEED",
            "feet per minute",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Pitch and bank are read in degrees rather than the radians the simulator also offers, so
        // they can be used as angles without conversion.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE PITCH DEGREES",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE BANK DEGREES",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // True and magnetic heading are read side by side. Their difference is the local magnetic
        // variation: a true heading of 100 with a magnetic heading of 95 means 5 degrees of
        // variation.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE HEADING DEGREES TRUE",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PLANE HEADING DEGREES MAGNETIC",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Ground track differs from heading by the wind drift angle. For example, heading 090 with
        // track 095 means the aircraft is drifting 5 degrees right of its nose.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GPS GROUND TRUE TRACK",
            "degrees",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Aircraft-level on-ground state, read as a 1.0/0.0 double. Per-gear contact is read
        // separately further down.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "SIM ON GROUND",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The gear handle is read as a Bool, while the three gear positions that follow are
        // percentages from 0 to 100. During extension the handle can already read 1.0 while a gear
        // position still reads, say, 40.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR HANDLE POSITION",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Center, left and right gear extension are read in percent, so fully retracted is 0 and
        // fully down is 100.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR CENTER POSITION",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR LEFT POSITION",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR RIGHT POSITION",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Per-gear ground contact uses indices 0 to 2, whereas the engine variables below use
        // indices 1 to 4. Each index is a separate slot, so these three entries fill three
        // consecutive double fields.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR IS ON GROUND:0",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR IS ON GROUND:1",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GEAR IS ON GROUND:2",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Leading-edge flaps are read twice per side, as a deflection percentage and as a "Number"
        // index. That gives four slots: left percent, right percent, left index, right index, in
        // that order.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LEADING EDGE FLAPS LEFT PERCENT",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LEADING EDGE FLAPS RIGHT PERCENT",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LEADING EDGE FLAPS LEFT INDEX",
            "Number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LEADING EDGE FLAPS RIGHT INDEX",
            "Number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Trailing-edge flap deflection per side, in percent. Only percent is read here, with no
        // index pair like the one used for the leading edges.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TRAILING EDGE FLAPS LEFT PERCENT",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TRAILING EDGE FLAPS RIGHT PERCENT",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Flap handle position is read both as a percentage of travel and as a detent index. For
        // example, a handle with five detents at its third one reads index 2 with the percentage
        // at that detent's share of travel.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "FLAPS HANDLE PERCENT",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "FLAPS HANDLE INDEX",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // This entry and the three after it describe spoilers: the handle position in percent, the
        // armed state as a Bool, and the left and right surface positions in percent.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "SPOILERS HANDLE POSITION",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "SPOILERS ARMED",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "SPOILERS LEFT POSITION",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "SPOILERS RIGHT POSITION",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The generic light, seatbelt-sign and brake states read here in Bool or percent units sit
        // alongside aircraft local variables read further down. Those later entries cover similar
        // switches and keep their raw "number" values.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LIGHT LANDING",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LIGHT TAXI",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LIGHT BEACON",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "LIGHT STROBE",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "CABIN SEATBELTS ALERT SWITCH",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The parking brake is read as a Bool, while the left and right brake positions that
        // follow are read in percent.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "BRAKE PARKING POSITION",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "BRAKE LEFT POSITION",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "BRAKE RIGHT POSITION",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Read with the "number" unit, so the raw switch value arrives unchanged as a double.
        // Nothing here maps it to a setting.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AUTO BRAKE SWITCH CB",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Autopilot master, two flight director states (indices 1 and 2) and autothrottle, each
        // read as a 1.0/0.0 double.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AUTOPILOT MASTER",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AUTOPILOT FLIGHT DIRECTOR ACTIVE:1",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AUTOPILOT FLIGHT DIRECTOR ACTIVE:2",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "AUTOTHROTTLE ACTIVE",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The engine count is read once. Every per-engine variable below always occupies four
        // slots, indices 1 to 4, whatever this count is. A twin-engine aircraft still fills slots
        // 3 and 4, so this value is the only guide to how many slots are meaningful.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "NUMBER OF ENGINES",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Throttle lever position for engines 1 to 4, in percent. It is the first of several
        // four-slot per-engine groups laid out one after another, each engine in index order.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG THROTTLE LEVER POSITION:1",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG THROTTLE LEVER POSITION:2",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG THROTTLE LEVER POSITION:3",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG THROTTLE LEVER POSITION:4",
            "Percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Combustion state for engines 1 to 4, one 1.0/0.0 double per engine.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG COMBUSTION:1",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG COMBUSTION:2",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG COMBUSTION:3",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG COMBUSTION:4",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // N1 for engines 1 to 4 in percent, followed by the same four-slot layout for N2.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N1:1",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N1:2",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N1:3",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N1:4",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // N2 for engines 1 to 4 in percent, read immediately after the N1 group.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N2:1",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N2:2",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N2:3",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG N2:4",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Fuel flow per engine in pounds per hour. For example, 2,400 pph is 40 lb per minute, so
        // two engines at that rate burn 4,800 lb in an hour.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG FUEL FLOW PPH:1",
            "Pounds per hour",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG FUEL FLOW PPH:2",
            "Pounds per hour",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG FUEL FLOW PPH:3",
            "Pounds per hour",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG FUEL FLOW PPH:4",
            "Pounds per hour",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Starter engagement for engines 1 to 4, each a 1.0/0.0 double.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG STARTER:1",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG STARTER:2",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG STARTER:3",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG STARTER:4",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Oil temperature is requested in Rankine, so any display in Celsius must convert: C = R ×
        // 5/9 − 273.15. For example, 671.67 °R is 100 °C. Exhaust gas temperature below uses the
        // same unit.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG OIL TEMPERATURE:1",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG OIL TEMPERATURE:2",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG OIL TEMPERATURE:3",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG OIL TEMPERATURE:4",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Exhaust gas temperature for engines 1 to 4, also in Rankine. With the same conversion,
        // 1,491.67 °R is 555.56 °C.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG EXHAUST GAS TEMPERATURE:1",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG EXHAUST GAS TEMPERATURE:2",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG EXHAUST GAS TEMPERATURE:3",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG EXHAUST GAS TEMPERATURE:4",
            "Rankine",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Reverse thrust is read twice per engine. This group holds the engaged state as a Bool;
        // the next group holds the reverser nozzle opening in percent. A reverser in transit can
        // read engaged with the nozzle still below 100.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG REVERSE THRUST ENGAGED:1",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG REVERSE THRUST ENGAGED:2",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG REVERSE THRUST ENGAGED:3",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "GENERAL ENG REVERSE THRUST ENGAGED:4",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Reverser nozzle opening for engines 1 to 4, in percent.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG REVERSE NOZZLE PERCENT:1",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG REVERSE NOZZLE PERCENT:2",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG REVERSE NOZZLE PERCENT:3",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TURB ENG REVERSE NOZZLE PERCENT:4",
            "percent",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Engine anti-ice for engines 1 to 4, then structural deice and pitot heat, all as 1.0/0.0
        // doubles.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG ANTI ICE:1",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG ANTI ICE:2",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG ANTI ICE:3",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ENG ANTI ICE:4",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "STRUCTURAL DEICE SWITCH",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PITOT HEAT",
            "Bool",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Names with the L: prefix are local variables that belong to the loaded aircraft, not
        // standard simulation variables. They are read with the "number" unit, so their raw values
        // arrive as doubles. Because they sit inside the Telemetry definition, each keeps a fixed
        // slot in TelemetryData whichever aircraft is loaded.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:FENIX_OVHD_EXTLT_LANDING",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:FENIX_OVHD_EXTLT_TAXI",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:FENIX_OVHD_EXTLT_BEACON",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:FENIX_OVHD_EXTLT_STROBE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:FENIX_OVHD_SIGNS_SEATBELTS",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Local variables from different naming schemes sit next to each other here. Each one is
        // simply a further raw double slot, with no interpretation of its value in this method.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:S_OH_SIGNS_SMOKING",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:S_XPDR_MODE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:FENIX_PARK_BRAKE_POS",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // These local variables are identified only by the names shown. They are read as raw
        // numbers like the other L: entries, and their slot order must stay in step with the
        // struct.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:switch_104_73X",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:switch_103_73X",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:switch_117_73X",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:switch_8001_73X",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:switch_29_a",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:switch_749_a",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // A further group of local variables for lights and cabin signs, read as raw numbers. They
        // add one double slot each, in the order listed.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_LIGHTS_STROBE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_LIGHTS_BEACON",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_LIGHTS_LANDING",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_LIGHTS_NOSE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_SEATBELTS_SWITCH",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_NO_SMOKING_SWITCH",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:INI_SIGNS_NO_MOBILE",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The last group of local variables covers light, sign and transponder switches. Each is
        // again a raw "number" read, in a fixed slot.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_EXTLT_Land_L_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_EXTLT_Land_R_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_EXTLT_Nose_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_EXTLT_Strobe_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_EXTLT_Beacon_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_SIGNS_SeatBelts_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_OVHD_SIGNS_NoSmoking_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_PED_ATCXPDR_1_2_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "L:VC_PED_ATCXPDR_ALT_RPTG_Switch",
            "number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // G FORCE is read in the GForce unit, so level unaccelerated flight reads about 1.0.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "G FORCE",
            "GForce",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Fuel is read both as weight in pounds and as volume in gallons. The ratio of the two
        // gives the fuel density: 6,700 lb over 1,000 gal is 6.7 lb/gal.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "FUEL TOTAL QUANTITY WEIGHT",
            "pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "FUEL TOTAL QUANTITY",
            "gallons",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Total and empty weight, both in pounds. Their difference is what the aircraft carries:
        // 150,000 minus 90,000 is 60,000 lb of fuel and payload.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TOTAL WEIGHT",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "EMPTY WEIGHT",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The "Percent Over 100" unit returns a fraction rather than a percentage, so a center of
        // gravity at 25 percent arrives as 0.25.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "CG PERCENT",
            "Percent Over 100",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The station count is read once, followed by weights for stations 1 to 15 in pounds. Only
        // fifteen stations are requested, so stations beyond the fifteenth are not read. When the
        // count is below fifteen, the count is the only guide to which slots apply.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION COUNT",
            "Number",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:1",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:2",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:3",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:4",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:5",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:6",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:7",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:8",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:9",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:10",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:11",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:12",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:13",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:14",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "PAYLOAD STATION WEIGHT:15",
            "Pounds",
            SIMCONNECT_DATATYPE.FLOAT64,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // The three text fields are STRING256 with null units, so each occupies a fixed 256-byte
        // string slot. The matching TelemetryData fields must use that same fixed string size, or
        // every later offset shifts. These are the final fields of the definition.
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "TITLE",
            null,
            SIMCONNECT_DATATYPE.STRING256,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ATC MODEL",
            null,
            SIMCONNECT_DATATYPE.STRING256,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        sim.AddToDataDefinition(
            DataDefinition.Telemetry,
            "ATC TYPE",
            null,
            SIMCONNECT_DATATYPE.STRING256,
            0.0f,
            SimConnect.SIMCONNECT_UNUSED
        );
        // Binds TelemetryData to the Telemetry definition so the received data can be unmarshalled
        // into it. There is no try around this or any telemetry call above, so an exception here
        // leaves the method before any optional block runs.
        sim.RegisterDataDefineStruct<TelemetryData>(DataDefinition.Telemetry);

        // The NAV diagnostics definition is optional. A thrown error anywhere in this block is
        // caught below and leaves core telemetry in place.
        try
        {
            // Unlike Telemetry, this definition mixes FLOAT64, INT32 and STRING256 entries.
            // NavigationDiagnosticsData must therefore match each entry's type and position: a
            // double here, an int for each Bool read as INT32, and a 256-byte string for the ident
            // fields.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "HSI CDI NEEDLE",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // Validity flags in this definition are read as INT32, so they arrive as integer 0 or
            // 1 instead of a double.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "HSI CDI NEEDLE VALID",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "HSI GSI NEEDLE",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "HSI GSI NEEDLE VALID",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "HSI HAS LOCALIZER",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // A 256-byte string sits in the middle of this definition, so every field after it
            // depends on that fixed size for its offset.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "HSI STATION IDENT",
                null,
                SIMCONNECT_DATATYPE.STRING256,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // An INT32 Bool showing whether GPS drives NAV1, followed by the selected autopilot
            // NAV source as a raw double.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "GPS DRIVES NAV1",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "AUTOPILOT NAV SELECTED",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // Radio 1 is described by eight entries in this order: CDI, GSI, has-nav,
            // has-localizer, has-glide-slope, codes, active frequency, ident and back-course
            // flags. Radio 2 repeats the same sequence below, so both halves of the struct must
            // keep an identical layout.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV CDI:1",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV GSI:1",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV HAS NAV:1",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV HAS LOCALIZER:1",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV HAS GLIDE SLOPE:1",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // NAV CODES is read as INT32 with the "number" unit, so the raw integer value is kept
            // exactly. The struct field must be an int.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV CODES:1",
                "number",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // Active frequency in MHz as a double, for example 110.30 for a tuned localizer
            // frequency.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV ACTIVE FREQUENCY:1",
                "MHz",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV IDENT:1",
                null,
                SIMCONNECT_DATATYPE.STRING256,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // Back-course flags for radio 1 as a raw INT32, the last of radio 1's entries before
            // the radio 2 sequence starts.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV BACK COURSE FLAGS:1",
                "number",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // The radio 2 sequence mirrors radio 1 field for field, using index 2.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV CDI:2",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV GSI:2",
                "number",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV HAS NAV:2",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV HAS LOCALIZER:2",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV HAS GLIDE SLOPE:2",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV CODES:2",
                "number",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV ACTIVE FREQUENCY:2",
                "MHz",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV IDENT:2",
                null,
                SIMCONNECT_DATATYPE.STRING256,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV BACK COURSE FLAGS:2",
                "number",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // GPS approach type as a raw INT32, followed by whether a GPS approach is active as an
            // INT32 Bool.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "GPS APPROACH APPROACH TYPE",
                "number",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "GPS IS APPROACH ACTIVE",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // Glide slope error for both radios, in degrees as doubles.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV GLIDE SLOPE ERROR:1",
                "degrees",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "NAV GLIDE SLOPE ERROR:2",
                "degrees",
                SIMCONNECT_DATATYPE.FLOAT64,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // Backcourse hold is the final entry, so it must be the last field of
            // NavigationDiagnosticsData.
            sim.AddToDataDefinition(
                DataDefinition.NavigationDiagnostics,
                "AUTOPILOT BACKCOURSE HOLD",
                "Bool",
                SIMCONNECT_DATATYPE.INT32,
                0.0f,
                SimConnect.SIMCONNECT_UNUSED);
            // The NAV struct is bound only after every entry has been added. If any add above
            // throws, this line is skipped and the catch runs instead.
            sim.RegisterDataDefineStruct<NavigationDiagnosticsData>(
                DataDefinition.NavigationDiagnostics);
            // The flag becomes true only when all adds and the struct binding completed without
            // throwing.
            _navigationDiagnosticsDefinitionRegistered = true;
        }
        catch (Exception exception)
        {
            // Catches any exception thrown while building this definition. Entries already added
            // before the failure are not removed, and the flag is set to false. Only exceptions
            // raised synchronously by these calls reach this handler.
            _navigationDiagnosticsDefinitionRegistered = false;
            // The failure is logged directly to the console with the exception message, unlike the
            // two blocks below, which report through ReportOptionalDiagnosticFailure.
            Console.WriteLine(
                $"Optional MSFS NAV diagnostics unavailable ({exception.Message}); " +
                "core telemetry remains active.");
        }

        // When AutomaticFmaEnabled is false, this block is skipped entirely and
        // _universalApDefinitionRegistered is not assigned, so it keeps whatever value it already
        // held.
        if (AutomaticFmaEnabled)
        {
            // Each optional definition has its own try, so a failure here does not prevent the
            // next block from being attempted.
            try
            {
                // Every entry in this definition is an autopilot mode Bool read as INT32.
                // UniversalApDiagnosticsData therefore needs thirteen consecutive int fields in
                // this exact order, from heading lock to avionics managed.
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT HEADING LOCK",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT NAV1 LOCK",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                // The approach group reads hold, arm, captured and is-localizer as separate flags,
                // so an armed-but-not-captured approach shows arm as 1 and captured as 0.
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT APPROACH HOLD",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT APPROACH ARM",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT APPROACH CAPTURED",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT APPROACH IS LOCALIZER",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                // Glideslope arm, active and hold are read as three separate flags, in that order.
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT GLIDESLOPE ARM",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT GLIDESLOPE ACTIVE",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT GLIDESLOPE HOLD",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                // Altitude lock, vertical hold and flight level change are the vertical-mode
                // flags. They are followed by the managed-avionics flag, which closes the
                // definition.
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT ALTITUDE LOCK",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT VERTICAL HOLD",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT FLIGHT LEVEL CHANGE",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.UniversalApDiagnostics,
                    "AUTOPILOT AVIONICS MANAGED",
                    "Bool",
                    SIMCONNECT_DATATYPE.INT32,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                // Binds the struct only after all thirteen adds succeed.
                sim.RegisterDataDefineStruct<UniversalApDiagnosticsData>(
                    DataDefinition.UniversalApDiagnostics);
                // True only when this whole block completed without an exception.
                _universalApDefinitionRegistered = true;
            }
            catch (Exception exception)
            {
                // The flag is false after any thrown error, even if some entries were already
                // added.
                _universalApDefinitionRegistered = false;
                // The failure is handed to ReportOptionalDiagnosticFailure instead of being
                // written to the console here.
                ReportOptionalDiagnosticFailure(exception);
            }
        }

        // The same AutomaticFmaEnabled guard is checked again for a separate definition. When it
        // is false, _automaticFmaDefinitionRegistered is left unassigned.
        if (AutomaticFmaEnabled)
        {
            try
            {
                // These local variables are read as raw "number" doubles, in this order: lateral
                // mode, lateral armed, vertical mode, vertical armed, then two discrete words.
                // AutomaticFmaData must have six double fields in that sequence.
                sim.AddToDataDefinition(
                    DataDefinition.AutomaticFma,
                    "L:A32NX_FMA_LATERAL_MODE",
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.AutomaticFma,
                    "L:A32NX_FMA_LATERAL_ARMED",
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.AutomaticFma,
                    "L:A32NX_FMA_VERTICAL_MODE",
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.AutomaticFma,
                    "L:A32NX_FMA_VERTICAL_ARMED",
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                // The two discrete words arrive as doubles holding raw values. Nothing here splits
                // them into parts.
                sim.AddToDataDefinition(
                    DataDefinition.AutomaticFma,
                    "L:A32NX_FMGC_1_DISCRETE_WORD_4",
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                sim.AddToDataDefinition(
                    DataDefinition.AutomaticFma,
                    "L:A32NX_FMGC_2_DISCRETE_WORD_4",
                    "number",
                    SIMCONNECT_DATATYPE.FLOAT64,
                    0.0f,
                    SimConnect.SIMCONNECT_UNUSED);
                // Binds AutomaticFmaData once all six local variables have been added.
                sim.RegisterDataDefineStruct<AutomaticFmaData>(
                    DataDefinition.AutomaticFma);
                // Set only when this definition completed without an exception.
                _automaticFmaDefinitionRegistered = true;
            }
            catch (Exception exception)
            {
                // Any thrown error clears this flag independently of the universal autopilot flag
                // above.
                _automaticFmaDefinitionRegistered = false;
                // Reported through the same helper as the universal autopilot block, so both
                // automatic-mode failures are handled in one place.
                ReportOptionalDiagnosticFailure(exception);
            }
        }
    }
}
