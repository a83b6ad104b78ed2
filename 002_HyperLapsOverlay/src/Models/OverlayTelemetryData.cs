/*
 * Defines the shape of one JSON telemetry message as read by TelemetryPipeClient, which
 * deserializes with default System.Text.Json options, so each key must match the name in its
 * JsonPropertyName attribute exactly, including case. The top-level object carries feature
 * toggles, session state, tyre readings, pedal, steering, gear and speed values, and track map
 * data held in two nested types for outline points and vehicles. Any key missing from a message
 * leaves its property at its default: false, zero, or the initializer shown for strings and
 * arrays.
 */
using System.Text.Json.Serialization;

namespace HyperLapsOverlay.Models;

public class OverlayTelemetryData
{
    [JsonPropertyName("overlayEnabled")]
    public bool OverlayEnabled { get; set; }

    [JsonPropertyName("sessionActive")]
    public bool SessionActive { get; set; }

    [JsonPropertyName("pedalsEnabled")]
    public bool PedalsEnabled { get; set; }

    [JsonPropertyName("steeringEnabled")]
    public bool SteeringEnabled { get; set; }

    [JsonPropertyName("gearRpmEnabled")]
    public bool GearRpmEnabled { get; set; }

    [JsonPropertyName("speedEnabled")]
    public bool SpeedEnabled { get; set; }

    [JsonPropertyName("tyresAvailable")]
    public bool TyresAvailable { get; set; }

    [JsonPropertyName("tyresEnabled")]
    public bool TyresEnabled { get; set; }

    [JsonPropertyName("tyreFlTempC")]
    public float TyreFlTempC { get; set; }

    [JsonPropertyName("tyreFrTempC")]
    public float TyreFrTempC { get; set; }

    [JsonPropertyName("tyreRlTempC")]
    public float TyreRlTempC { get; set; }

    [JsonPropertyName("tyreRrTempC")]
    public float TyreRrTempC { get; set; }

    [JsonPropertyName("tyreFlPressurePsi")]
    public float TyreFlPressurePsi { get; set; }

    [JsonPropertyName("tyreFrPressurePsi")]
    public float TyreFrPressurePsi { get; set; }

    [JsonPropertyName("tyreRlPressurePsi")]
    public float TyreRlPressurePsi { get; set; }

    [JsonPropertyName("tyreRrPressurePsi")]
    public float TyreRrPressurePsi { get; set; }

    [JsonPropertyName("overlayOpacity")]
    public float OverlayOpacity { get; set; }

    [JsonPropertyName("overlayScale")]
    public float OverlayScale { get; set; }

    [JsonPropertyName("speedKmh")]
    public float SpeedKmh { get; set; }

    [JsonPropertyName("rpm")]
    public float Rpm { get; set; }

    [JsonPropertyName("maxRpm")]
    public int MaxRpm { get; set; }

    [JsonPropertyName("gear")]
    public int Gear { get; set; }

    /// <summary>
    /// Stays "N" when a message omits gearText.
    /// </summary>
    [JsonPropertyName("gearText")]
    public string GearText { get; set; } = "N";

    [JsonPropertyName("throttle")]
    public float Throttle { get; set; }

    [JsonPropertyName("brake")]
    public float Brake { get; set; }

    [JsonPropertyName("clutch")]
    public float Clutch { get; set; }

    [JsonPropertyName("steering")]
    public float Steering { get; set; }

    [JsonPropertyName("trackMapAvailable")]
    public bool TrackMapAvailable { get; set; }

    [JsonPropertyName("trackGeometryIncluded")]
    public bool TrackGeometryIncluded { get; set; }

    [JsonPropertyName("trackMapId")]
    public string TrackMapId { get; set; } = string.Empty;

    /// <summary>
    /// These arrays start empty rather than null, so a message without track data still yields
    /// zero-length arrays that can be iterated directly.
    /// </summary>
    [JsonPropertyName("trackMainPoints")]
    public OverlayTrackPointData[] TrackMainPoints { get; set; } = [];

    [JsonPropertyName("trackPitPoints")]
    public OverlayTrackPointData[] TrackPitPoints { get; set; } = [];

    [JsonPropertyName("trackVehicles")]
    public OverlayTrackVehicleData[] TrackVehicles { get; set; } = [];

    [JsonPropertyName("frontTyreCompound")]
    public string FrontTyreCompound { get; set; } = string.Empty;

    [JsonPropertyName("rearTyreCompound")]
    public string RearTyreCompound { get; set; } = string.Empty;
}

/// <summary>
/// One point of a track outline, located by its X and Z coordinates.
/// </summary>
public class OverlayTrackPointData
{
    [JsonPropertyName("x")]
    public float X { get; set; }

    [JsonPropertyName("z")]
    public float Z { get; set; }
}

/// <summary>
/// One vehicle placed on the track map by X and Z, along with its race position, player flag,
/// class, pit information and speed as the message supplies them.
/// </summary>
public class OverlayTrackVehicleData
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("x")]
    public float X { get; set; }

    [JsonPropertyName("z")]
    public float Z { get; set; }

    [JsonPropertyName("position")]
    public int Position { get; set; }

    [JsonPropertyName("isPlayer")]
    public bool IsPlayer { get; set; }

    [JsonPropertyName("vehicleClass")]
    public string VehicleClass { get; set; } = string.Empty;

    [JsonPropertyName("inPits")]
    public bool InPits { get; set; }

    [JsonPropertyName("pitState")]
    public int PitState { get; set; }

    [JsonPropertyName("speedKmh")]
    public float SpeedKmh { get; set; }
}
