/*
 * Awake opens an OverlayPipeServer, and Update gives it one serialized TelemetryPacket per frame
 * while an overlay is connected. BuildPacket first copies the overlay switches from
 * OverlaySettings. FillCar then copies the player's telemetry and every scored car from
 * LMUDataReader, and FillTrack adds the map from LmuTrackMapLoader. lastGeometryId and
 * nextGeometryTime are shared by Update and FillTrack and decide which packets carry the track's
 * points; clearing lastGeometryId on disconnect makes the next map count as new. OnDestroy
 * disposes the pipe and nulls it, and from then on Update does nothing.
 */
using System;
using System.Text;
using HyperLap.Overlay.TrackMap;
using UnityEngine;

/// <summary>
/// Feeds the overlay: starts its telemetry pipe and sends one JSON line per frame with the overlay
/// settings, the player's car and every car's position, in the field names of the overlay's
/// OverlayTelemetryData. The pipe keeps only the newest line, so the track's points go along when
/// the map changes and again at an interval.
/// </summary>
public class OverlayTelemetrySender : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private LMUDataReader lmuDataReader;
    [SerializeField] private LmuTrackMapLoader trackMapLoader;

    [Header("Track Geometry")]
    [Tooltip("Seconds between packets that repeat the track's points.")]
    [SerializeField] private float geometryRepeatSeconds = 2f;

    /// <summary>
    /// Created in Awake and set to null in OnDestroy; Update checks it for null before anything
    /// else.
    /// </summary>
    private OverlayPipeServer pipeServer;
    /// <summary>
    /// sourceFile of the map whose points went out last; FillTrack compares it with the current map
    /// to decide whether points must go again.
    /// </summary>
    private string lastGeometryId = string.Empty;
    /// <summary>
    /// Unscaled time after which the points of the same map are sent again.
    /// </summary>
    private float nextGeometryTime;

    private void Awake()
    {
        pipeServer = new OverlayPipeServer();
        pipeServer.Start();
    }

    private void Update()
    {
        if (pipeServer == null)
        {
            return;
        }

        // Nothing is built while no overlay listens. The pipe keeps only the newest line, so the
        // line sent as an overlay connects is usually replaced before it is written: a newly
        // connected overlay gets the points with the next repeat.
        if (!pipeServer.IsConnected)
        {
            lastGeometryId = string.Empty;
            return;
        }

        // Serialized references may be left empty; the scene is searched on every connected frame
        // until the object is found.
        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        if (trackMapLoader == null)
        {
            trackMapLoader = FindFirstObjectByType<LmuTrackMapLoader>();
        }

        // JsonUtility writes the public fields of the [Serializable] packet, so the field names
        // below become the JSON names.
        pipeServer.SendLatest(JsonUtility.ToJson(BuildPacket()));
    }

    private void OnDestroy()
    {
        pipeServer?.Dispose();
        pipeServer = null;
    }

    private TelemetryPacket BuildPacket()
    {
        var packet = new TelemetryPacket
        {
            overlayEnabled = OverlaySettings.Enabled,
            pedalsEnabled = OverlaySettings.PedalsEnabled,
            steeringEnabled = OverlaySettings.SteeringEnabled,
            gearRpmEnabled = OverlaySettings.GearRpmEnabled,
            speedEnabled = OverlaySettings.SpeedEnabled,
            tyresEnabled = OverlaySettings.TyresEnabled,
            overlayOpacity = OverlaySettings.Opacity,
            overlayScale = OverlaySettings.Scale
        };

        // Without a reader the packet carries only the settings and the track; the car fields keep
        // their defaults, such as gearText "N" and an empty vehicle array.
        if (lmuDataReader != null)
        {
            FillCar(packet, lmuDataReader.LatestTelemetry, lmuDataReader.LatestScoring);
        }

        FillTrack(packet);
        return packet;
    }

    private void FillCar(TelemetryPacket packet, LMUDataReader.TelemetryDataFlat t, LMUDataReader.ScoringInfoPublic scoring)
    {
        // A session counts as active only with a recent scoring update and at least one car
        // scored.
        packet.sessionActive = lmuDataReader.HasRecentScoringUpdate && scoring.mNumVehicles > 0;
        packet.speedKmh = t.mSpeed;
        packet.rpm = t.mEngineRPM;
        packet.maxRpm = t.mEngineMaxRPM;
        packet.gear = t.mGear;
        // A negative gear gives "R" and zero gives "N"; any other gear is written as its number,
        // so -1 becomes "R" and 3 becomes "3".
        packet.gearText = t.mGear < 0 ? "R" : t.mGear == 0 ? "N" : t.mGear.ToString();
        packet.throttle = t.mThrottle;
        packet.brake = t.mBrake;
        packet.clutch = t.mClutch;
        packet.steering = t.mSteering;

        // Tyres count as available once any wheel reports a positive kPa pressure in an active
        // session; the temperatures and psi values are copied either way.
        packet.tyresAvailable = packet.sessionActive &&
            (t.frontLeft.tyrePressureKPa > 0f || t.frontRight.tyrePressureKPa > 0f ||
             t.rearLeft.tyrePressureKPa > 0f || t.rearRight.tyrePressureKPa > 0f);
        packet.tyreFlTempC = t.frontLeft.tyreCarcassTempC;
        packet.tyreFrTempC = t.frontRight.tyreCarcassTempC;
        packet.tyreRlTempC = t.rearLeft.tyreCarcassTempC;
        packet.tyreRrTempC = t.rearRight.tyreCarcassTempC;
        packet.tyreFlPressurePsi = t.frontLeft.tyrePressurePsi;
        packet.tyreFrPressurePsi = t.frontRight.tyrePressurePsi;
        packet.tyreRlPressurePsi = t.rearLeft.tyrePressurePsi;
        packet.tyreRrPressurePsi = t.rearRight.tyrePressurePsi;
        packet.frontTyreCompound = t.mFrontTyreCompoundName ?? string.Empty;
        packet.rearTyreCompound = t.mRearTyreCompoundName ?? string.Empty;

        // A null vehicle array becomes an empty one, so the count below comes out as 0.
        var vehicles = scoring.mVehicles ?? new LMUDataReader.VehicleVibeDataFlat[0];
        // Clamping keeps the loop inside the array: a mNumVehicles of 30 with 20 entries sends 20
        // cars, and a negative count sends none.
        var count = Mathf.Clamp(scoring.mNumVehicles, 0, vehicles.Length);
        packet.trackVehicles = new TrackVehicle[count];

        for (var i = 0; i < count; i++)
        {
            var v = vehicles[i];
            // Only X and Z are sent, the map's plane. isPlayer is true only for the value 1. Speed
            // is the length of the velocity vector times 3.6, which turns m/s into km/h: (30, 0,
            // 40) gives 50, and 50 × 3.6 = 180.
            packet.trackVehicles[i] = new TrackVehicle
            {
                id = v.mID,
                x = (float)v.mPosX,
                z = (float)v.mPosZ,
                position = v.mPlace,
                isPlayer = v.mIsPlayer == 1,
                vehicleClass = ReadText(v.mVehicleClass),
                inPits = v.mInPits != 0,
                pitState = v.mPitState,
                speedKmh = (float)(Math.Sqrt(v.mVelX * v.mVelX + v.mVelY * v.mVelY + v.mVelZ * v.mVelZ) * 3.6)
            };
        }
    }

    private void FillTrack(TelemetryPacket packet)
    {
        var track = trackMapLoader != null ? trackMapLoader.DisplayTrack : null;
        // With no loader, no map or fewer than two main points, trackMapAvailable stays false and
        // no points are sent.
        if (track == null || track.mainTrackPoints == null || track.mainTrackPoints.Count < 2)
        {
            return;
        }

        packet.trackMapAvailable = true;
        packet.trackMapId = track.sourceFile ?? string.Empty;

        // For the same map before the repeat time, the packet names the map but carries no points.
        if (packet.trackMapId == lastGeometryId && Time.unscaledTime < nextGeometryTime)
        {
            return;
        }

        lastGeometryId = packet.trackMapId;
        // The 0.1 s floor means a zero or negative setting cannot send the points every frame; at
        // the default of 2 s they go every two seconds.
        nextGeometryTime = Time.unscaledTime + Mathf.Max(0.1f, geometryRepeatSeconds);
        packet.trackGeometryIncluded = true;
        packet.trackMainPoints = track.mainTrackPoints.ConvertAll(p => new TrackPoint { x = p.x, z = p.z }).ToArray();
        // A map without a pit lane sends an empty pit array.
        packet.trackPitPoints = (track.pitLanePoints ?? new System.Collections.Generic.List<AiwTrackMapPoint>())
            .ConvertAll(p => new TrackPoint { x = p.x, z = p.z }).ToArray();
    }

    private static string ReadText(byte[] bytes)
    {
        if (bytes == null)
        {
            return string.Empty;
        }

        // The text ends at the first zero byte, or at the array's end if there is none, and is
        // read as ASCII and trimmed.
        var end = Array.IndexOf(bytes, (byte)0);
        return Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end).Trim();
    }

    /// <summary>
    /// One line on the pipe; the field names are the overlay's JSON names.
    /// </summary>
    [Serializable]
    private class TelemetryPacket
    {
        public bool overlayEnabled;
        public bool sessionActive;
        public bool pedalsEnabled;
        public bool steeringEnabled;
        public bool gearRpmEnabled;
        public bool speedEnabled;
        public bool tyresAvailable;
        public bool tyresEnabled;
        public float tyreFlTempC;
        public float tyreFrTempC;
        public float tyreRlTempC;
        public float tyreRrTempC;
        public float tyreFlPressurePsi;
        public float tyreFrPressurePsi;
        public float tyreRlPressurePsi;
        public float tyreRrPressurePsi;
        public float overlayOpacity;
        public float overlayScale;
        public float speedKmh;
        public float rpm;
        public int maxRpm;
        public int gear;
        /// <summary>
        /// "N" matches what FillCar writes for gear 0, so a packet without a reader reads as
        /// neutral.
        /// </summary>
        public string gearText = "N";
        public float throttle;
        public float brake;
        public float clutch;
        public float steering;
        public bool trackMapAvailable;
        /// <summary>
        /// True only in packets where FillTrack filled trackMainPoints and trackPitPoints.
        /// </summary>
        public bool trackGeometryIncluded;
        public string trackMapId = string.Empty;
        /// <summary>
        /// The arrays start empty rather than null, so a packet without car or track data still
        /// holds arrays.
        /// </summary>
        public TrackPoint[] trackMainPoints = new TrackPoint[0];
        public TrackPoint[] trackPitPoints = new TrackPoint[0];
        public TrackVehicle[] trackVehicles = new TrackVehicle[0];
        public string frontTyreCompound = string.Empty;
        public string rearTyreCompound = string.Empty;
    }

    [Serializable]
    private class TrackPoint
    {
        /// <summary>
        /// Only the x and z of each AiwTrackMapPoint are carried.
        /// </summary>
        public float x;
        public float z;
    }

    [Serializable]
    private class TrackVehicle
    {
        public int id;
        public float x;
        public float z;
        public int position;
        public bool isPlayer;
        public string vehicleClass = string.Empty;
        public bool inPits;
        /// <summary>
        /// Copied unchanged from the scoring data.
        /// </summary>
        public int pitState;
        public float speedKmh;
    }
}
