/*
 * Reads the player's car data from two named shared-memory maps, one for telemetry and one for
 * scoring, and republishes it every frame as the LatestTelemetry and LatestScoring snapshots for
 * other components. Start finds the HyperLapManager and calls TryConnect, which opens both maps;
 * while they are not open, Update retries every 120 frames. Once connected, Update reads scoring
 * first, picks the vehicle flagged as player, looks up the telemetry slot carrying the same
 * vehicle ID, decodes it, and adds lap distance and track length from scoring. Every field is read
 * at a fixed byte offset declared as a constant. Any exception during a frame closes both maps and
 * drops back to the retry loop.
 */
using System;
using System.IO.MemoryMappedFiles;
using UnityEngine;

/// <summary>
/// LMU shared memory reader.
///
/// This script is intentionally feature-expandable:
/// - Telemetry & Scoring are both enabled
/// - Energy and temperature telemetry fields are read so the AI Renderer can use them later
/// </summary>
public class LMUDataReader : MonoBehaviour
{
    /// <summary>
    /// Switches LogWheelDynamicsForCalibration on or off; when on, a line is written only while the
    /// brake is at least 0.2 and speed is at least 20 km/h.
    /// </summary>
    [Header("Lockup diagnostics only. Disable after the calibration test.")]
    public bool enableWheelDynamicsDebugLogs = true;
    /// <summary>
    /// Minimum seconds between wheel-dynamics log lines. The Range attribute only limits the
    /// inspector, so LogWheelDynamicsForCalibration also clamps the value to at least 0.05.
    /// </summary>
    [Range(0.05f, 1f)] public float wheelDynamicsDebugInterval = 0.1f;

    /// <summary>
    /// Switches LogLapValidityForCalibration on or off; when on, a line is logged only when the
    /// player's lap, sector, count-lap flag, penalties or last lap time change.
    /// </summary>
    [Header("Invalid lap diagnostics only. Disable after the calibration test.")]
    public bool enableLapValidityDebugLogs = true;

    /// <summary>
    /// True only after a version change has been stamped within the last 2 seconds of unscaled
    /// time. Right after TryConnect this stays false until the scoring counters move past the
    /// baseline recorded there.
    /// </summary>
    public bool HasRecentScoringUpdate => scoringBufferVersionInitialized && Time.unscaledTime - lastFreshScoringUpdateTime <= 2f;
    /// <summary>
    /// Negative infinity makes the subtraction in HasRecentScoringUpdate give positive infinity, so
    /// the property reads false until ReadScoring stamps a real time. CloseMaps and TryConnect
    /// reset it to this value.
    /// </summary>
    private float lastFreshScoringUpdateTime = float.NegativeInfinity;
    /// <summary>
    /// Compared against Time.realtimeSinceStartup, so the throttle keeps working when time scale is
    /// zero.
    /// </summary>
    private float nextWheelDynamicsDebugTime = 0f;

    /// <summary>
    /// Values from the last logged lap-validity line. LogLapValidityForCalibration compares against
    /// them to log only changes. CloseMaps does not reset them, so the comparison carries across
    /// reconnects.
    /// </summary>
    private bool hasLapValidityDebugState = false;
    private short previousDebugTotalLaps;
    private int previousDebugSector;
    private byte previousDebugCountLapFlag;
    private short previousDebugPenaltyCount;
    private double previousDebugLastLapTime;

    #region Memory Map Names

    /// <summary>
    /// Both maps are opened with OpenExisting, so the game must already have created them; this
    /// reader never creates them.
    /// </summary>
    private const string TELEMETRY_MAP = "$rFactor2SMMP_Telemetry$";
    private const string SCORING_MAP = "$rFactor2SMMP_Scoring$";

    #endregion

    #region Memory Layout

    /// <summary>
    /// Telemetry map layout: a 16-byte header whose vehicle count sits at byte 12, followed by
    /// fixed 1888-byte vehicle slots. Slot i starts at 16 + i * 1888; for example, slot 3 starts at
    /// 5680.
    /// </summary>
    private const int TELEMETRY_HEADER_SIZE = 16;
    private const int TELEMETRY_NUM_VEHICLES_OFFSET = 12;
    private const int TELEMETRY_VEHICLE_SIZE = 1888;
    /// <summary>
    /// Upper bound used when the count in the header is negative or too large;
    /// FindTelemetrySlotByVehicleId then scans this many slots.
    /// </summary>
    private const int MAX_TELEMETRY_VEHICLES = 64;

    /// <summary>
    /// Offsets of the T_ constants are relative to the start of one telemetry vehicle slot, not to
    /// the start of the map.
    /// </summary>
    private const int T_ID = 0;
    private const int T_LAP_NUMBER = 20;
    private const int T_VEHICLE_NAME = 32;
    private const int T_TRACK_NAME = 96;
    private const int T_LOCAL_VEL = 184;
    private const int T_LOCAL_ACCEL = 208;
    private const int T_ORI = 232;
    private const int T_GEAR = 352;
    private const int T_ENGINE_RPM = 356;
    private const int T_ENGINE_WATER_TEMP = 364;
    private const int T_ENGINE_OIL_TEMP = 372;
    private const int T_FUEL = 524;
    private const int T_ENGINE_MAX_RPM = 532;
    private const int T_CURRENT_SECTOR = 600;
    private const int T_FUEL_CAPACITY = 608;
    private const int T_UNFILTERED_THROTTLE = 388;
    private const int T_UNFILTERED_BRAKE = 396;
    private const int T_UNFILTERED_STEERING = 404;
    private const int T_UNFILTERED_CLUTCH = 412;
    private const int T_SCHEDULED_STOPS = 540;
    private const int T_OVERHEATING = 541;
    private const int T_DETACHED = 542;
    private const int T_HEADLIGHTS = 543;
    private const int T_DENT_SEVERITY = 544;
    private const int T_LAST_IMPACT_MAGNITUDE = 560;
    private const int T_FRONT_TYRE_COMPOUND_NAME = 620;
    private const int T_REAR_TYRE_COMPOUND_NAME = 638;
    private const int T_REAR_BRAKE_BIAS = 664;
    private const int T_TURBO_BOOST_PRESSURE = 672;
    private const int T_BATTERY_CHARGE_FRACTION = 704;
    private const int T_ELECTRIC_BOOST_MOTOR_TORQUE = 712;
    private const int T_ELECTRIC_BOOST_MOTOR_RPM = 720;
    private const int T_ELECTRIC_BOOST_MOTOR_TEMPERATURE = 728;
    private const int T_ELECTRIC_BOOST_WATER_TEMPERATURE = 736;
    private const int T_ELECTRIC_BOOST_MOTOR_STATE = 744;
    private const int T_REGEN = 768;
    private const int T_SOC = 772;
    private const int T_VIRTUAL_ENERGY = 776;
    private const int T_TIME_GAP_CAR_AHEAD = 780;
    private const int T_TIME_GAP_CAR_BEHIND = 784;
    private const int T_TIME_GAP_PLACE_AHEAD = 788;
    private const int T_TIME_GAP_PLACE_BEHIND = 792;
    /// <summary>
    /// The four wheel blocks start at 848 with a 260-byte stride and end at 848 + 4 * 260 = 1888,
    /// exactly the slot size. The single range check in ReadTelemetryVehicle therefore also covers
    /// every wheel read.
    /// </summary>
    private const int T_WHEELS = 848;
    private const int T_WHEEL_SIZE = 260;

    /// <summary>
    /// Offsets of the W_ constants are relative to the start of one wheel block. Temperature
    /// triples are three consecutive doubles, 8 bytes apart.
    /// </summary>
    private const int W_SUSPENSION_DEFLECTION = 0;
    private const int W_RIDE_HEIGHT = 8;
    private const int W_SUSP_FORCE = 16;
    private const int W_BRAKE_TEMP = 24;
    private const int W_BRAKE_PRESSURE = 32;
    private const int W_ROTATION = 40;
    private const int W_LONGITUDINAL_PATCH_VELOCITY = 56;
    private const int W_LONGITUDINAL_GROUND_VELOCITY = 72;
    private const int W_CAMBER = 80;
    private const int W_TYRE_LOAD = 104;
    private const int W_PRESSURE = 120;
    private const int W_SURFACE_TEMP = 128;
    private const int W_WEAR = 152;
    private const int W_SURFACE_TYPE = 176;
    private const int W_FLAT = 177;
    private const int W_DETACHED = 178;
    private const int W_CARCASS_TEMP = 204;
    private const int W_INNER_LAYER_TEMP = 212;

    /// <summary>
    /// Scoring map layout: a 12-byte header, a 548-byte info block, then 584-byte vehicle entries.
    /// Vehicle i starts at 12 + 548 + i * 584; for example, vehicle 2 starts at 1728.
    /// </summary>
    private const int SCORING_HEADER_SIZE = 12;
    private const int SCORING_INFO_SIZE = 548;
    private const int SCORING_VEHICLE_SIZE = 584;
    private const int MAX_SCORING_VEHICLES = 128;

    /// <summary>
    /// Offsets of the S_ constants are relative to the start of the info block, byte 12 of the map,
    /// not to the start of the map.
    /// </summary>
    private const int S_SESSION = 64;
    private const int S_CURRENT_ET = 68;
    private const int S_END_ET = 76;
    private const int S_MAX_LAPS = 84;
    private const int S_TRACK_LENGTH = 88;
    private const int S_NUM_VEHICLES = 104;
    private const int S_GAME_PHASE = 108;
    private const int S_YELLOW_FLAG_STATE = 109;
    private const int S_SECTOR_FLAGS = 110;
    private const int S_START_LIGHT = 113;
    private const int S_NUM_RED_LIGHTS = 114;
    private const int S_IN_REALTIME = 115;
    private const int S_DARK_CLOUD = 212;
    private const int S_RAINING = 220;
    private const int S_AMBIENT_TEMP = 228;
    private const int S_TRACK_TEMP = 236;
    private const int S_WIND = 244;
    private const int S_MIN_PATH_WETNESS = 268;
    private const int S_MAX_PATH_WETNESS = 276;
    private const int S_AVG_PATH_WETNESS = 332;
    /// <summary>
    /// These four offsets are the same bytes as S_YELLOW_FLAG_STATE and the three S_SECTOR_FLAGS
    /// bytes. ReadScoring reads them again as unsigned bytes for the D109 to D112 log output.
    /// </summary>
    private const int S_START_DEBUG_109 = 109;
    private const int S_START_DEBUG_110 = 110;
    private const int S_START_DEBUG_111 = 111;
    private const int S_START_DEBUG_112 = 112;

    /// <summary>
    /// Offsets of the V_ constants are relative to the start of one scoring vehicle entry.
    /// </summary>
    private const int V_ID = 0;
    private const int V_TOTAL_LAPS = 100;
    private const int V_FINISH_STATUS = 103;
    private const int V_SECTOR = 102;
    private const int V_LAP_DIST = 104;
    private const int V_PATH_LATERAL = 112;
    private const int V_BEST_LAP_TIME = 144;
    private const int V_LAST_SECTOR1 = 152;
    private const int V_LAST_SECTOR2 = 160;
    private const int V_LAST_LAP_TIME = 168;
    private const int V_CUR_SECTOR1 = 176;
    private const int V_CUR_SECTOR2 = 184;
    private const int V_IS_PLAYER = 196;
    private const int V_NUM_PENALTIES = 194;
    private const int V_IN_PITS = 198;
    private const int V_PLACE = 199;
    private const int V_VEHICLE_CLASS = 200;
    private const int V_TIME_BEHIND_NEXT = 232;
    private const int V_LAPS_BEHIND_NEXT = 240;
    private const int V_TIME_BEHIND_LEADER = 244;
    private const int V_LAPS_BEHIND_LEADER = 252;
    private const int V_POS = 264;
    private const int V_LOCAL_VEL = 288;
    private const int V_ORI = 336;
    private const int V_PIT_STATE = 457;
    private const int V_COUNT_LAP_FLAG = 506;

    #endregion

    #region Shared Memory Handles

    /// <summary>
    /// Each map keeps its file handle and its view accessor. CloseMaps disposes and nulls all four,
    /// and Update treats a null accessor as disconnected.
    /// </summary>
    private MemoryMappedFile mmfTelemetry;
    private MemoryMappedViewAccessor accessorTelemetry;

    private MemoryMappedFile mmfScoring;
    private MemoryMappedViewAccessor accessorScoring;

    #endregion

    #region References

    /// <summary>
    /// Taken from the same GameObject in Start. It may be null, so every call on it is guarded.
    /// </summary>
    private HyperLapManager manager;

    #endregion

    #region State

    /// <summary>
    /// Set only by TryConnect on success; cleared whenever a connection attempt or a frame's read
    /// throws.
    /// </summary>
    private bool isConnected = false;

    /// <summary>
    /// Used to detect new scoring updates from LMU.
    /// </summary>
    private int lastScoringBufferVersion;
    /// <summary>
    /// Set once a baseline version has been recorded by TryConnect or ReadScoring; cleared by
    /// CloseMaps.
    /// </summary>
    private bool scoringBufferVersionInitialized = false;

    #endregion

    #region Public Runtime Data

    /// <summary>
    /// Player vehicle telemetry.
    /// Existing field.
    /// </summary>
    public TelemetryDataFlat LatestTelemetry { get; private set; }

    /// <summary>
    /// Full scoring information.
    /// Existing field.
    /// </summary>
    public ScoringInfoPublic LatestScoring { get; private set; }

    /// <summary>
    /// Public copy of LMU ScoringInfoV01.
    /// Existing type.
    /// </summary>
    [Serializable]
    public struct ScoringInfoPublic
    {
        /// <summary>
        /// Holds the validated count: any value outside 0 to 128 in the map becomes 0. It equals
        /// the length of mVehicles.
        /// </summary>
        public int mNumVehicles;
        /// <summary>
        /// Read as a double and narrowed to float. Update copies it into
        /// LatestTelemetry.mTrackLength.
        /// </summary>
        public float mTrackLength;
        public double mCurrentET;
        public double mEndET;
        public int mMaxLaps;
        public sbyte mYellowFlagState;
        public sbyte mSectorFlag1;
        public sbyte mSectorFlag2;
        public sbyte mSectorFlag3;
        public float mDarkCloud;
        public float mRaining;
        public float mAmbientTemp;
        public float mTrackTemp;
        public float mWindX;
        public float mWindY;
        public float mWindZ;
        public float mMinPathWetness;
        public float mMaxPathWetness;
        public float mAvgPathWetness;

        public int mSession;
        public byte mGamePhase;
        public byte mStartLight;
        public byte mNumRedLights;
        /// <summary>
        /// Same bytes as the yellow-flag and sector-flag fields above, read as unsigned for
        /// logging.
        /// </summary>
        public byte mStartDebug109;
        public byte mStartDebug110;
        public byte mStartDebug111;
        public byte mStartDebug112;
        public bool mInRealtime;

        /// <summary>
        /// A new array is built on every ReadScoring call and never changed afterwards. Entries
        /// that fall past the map's capacity stay default, with mIsPlayer 0, so they are never
        /// picked as the player.
        /// </summary>
        public VehicleVibeDataFlat[] mVehicles;
    }

    /// <summary>
    /// Flattened Telemetry data for Unity.
    ///
    /// IMPORTANT:
    /// Existing fields are preserved.
    /// New fields are added at the bottom only.
    /// </summary>
    [Serializable]
    public struct TelemetryDataFlat
    {
        public int mID;

        /// <summary>
        /// Magnitude of the local velocity vector converted from m/s to km/h, computed in
        /// ReadTelemetryVehicle rather than read from the map.
        /// </summary>
        public float mSpeed;

        public int mUnfilteredLap;
        /// <summary>
        /// Converted from the map's 0-based value to 1 to 3; 0 means the raw value was out of
        /// range.
        /// </summary>
        public int mSector;

        public float mFuel;
        public float mFuelCapacity;
        public float mEngineRPM;
        public int mEngineMaxRPM;
        public int mGear;
        public float mEngineWaterTemp;
        public float mEngineOilTemp;

        public float mThrottle;
        public float mBrake;
        public float mSteering;
        public float mClutch;

        public byte mScheduledStops;

        public bool mOverheating;
        public bool mDetached;
        public bool mHeadlights;
        /// <summary>
        /// A fresh 8-byte array is allocated on each read, so earlier snapshots keep their own
        /// copies.
        /// </summary>
        public byte[] mDentSeverity;
        public float mLastImpactMagnitude;

        public float mBatteryChargeFraction;
        public float mElectricBoostMotorTorque;
        public float mElectricBoostMotorRPM;
        public float mElectricBoostMotorTemperature;
        public float mElectricBoostWaterTemperature;
        public byte mElectricBoostMotorState;

        // ------------------------------------------------------------
        // Fields for the AI renderer, energy and temperature systems.
        // ------------------------------------------------------------

        /// <summary>
        /// Hybrid / regen related battery value.
        /// Useful for MGU-K / regen logic.
        /// </summary>
        public float mRegen;

        /// <summary>
        /// Hybrid state of charge.
        /// Useful for MGU-K / battery logic.
        /// </summary>
        public float mSoC;

        /// <summary>
        /// LMU Virtual Energy value.
        /// Existing fuel remains unchanged; this is additional data.
        /// </summary>
        public float mVirtualEnergy;

        /// <summary>
        /// Time gap to car ahead.
        /// Useful for DRS / leading / defending logic.
        /// </summary>
        public float mTimeGapCarAhead;

        /// <summary>
        /// Time gap to car behind.
        /// Useful for defending / DRS logic.
        /// </summary>
        public float mTimeGapCarBehind;

        /// <summary>
        /// Time gap to place ahead.
        /// Useful for battle pressure.
        /// </summary>
        public float mTimeGapPlaceAhead;

        /// <summary>
        /// Time gap to place behind.
        /// Useful for battle pressure.
        /// </summary>
        public float mTimeGapPlaceBehind;

        public float mRearBrakeBias;
        public float mTurboBoostPressure;
        public string mFrontTyreCompoundName;
        public string mRearTyreCompoundName;
        public WheelTelemetryFlat frontLeft;
        public WheelTelemetryFlat frontRight;
        public WheelTelemetryFlat rearLeft;
        public WheelTelemetryFlat rearRight;
        /// <summary>
        /// These two fields are not read from the telemetry map. Update fills them from the
        /// player's scoring entry and the scoring info block after the slot is decoded.
        /// </summary>
        public float mCurrentLapDistance;
        public float mTrackLength;
        public float mVelX;
        public float mVelY;
        public float mVelZ;
        public float mAccX;
        public float mAccY;
        public float mAccZ;
        /// <summary>
        /// Three doubles starting 48 bytes into the orientation block, narrowed to float; the
        /// scoring reader takes the same triple from its own block.
        /// </summary>
        public float mOriX;
        public float mOriY;
        public float mOriZ;
        /// <summary>
        /// Decoded by ReadCString from up to 64 ASCII bytes, stopping at the first NUL byte.
        /// </summary>
        public string mVehicleName;
        public string mTrackName;
    }

    /// <summary>
    /// Values of LatestScoring.mGamePhase.
    /// </summary>
    public enum GamePhase : byte
    {
        /// <summary>
        /// LatestScoring.mGamePhase is stored as a byte, so a cast is needed to compare it with
        /// these values.
        /// </summary>
        BeforeSession = 0,
        Reconnaissance = 1,
        GridWalk = 2,
        FormationLap = 3,
        StartingLights = 4,
        GreenFlag = 5,
        FullCourseYellow = 6,
        SessionStopped = 7,
        SessionOver = 8,
        Paused = 9,
        /// <summary>
        /// Alias with the same value as SessionOver (8). Either name matches the same byte.
        /// </summary>
        SessionCompleted = SessionOver
    }

    /// <summary>
    /// Flattened VehicleScoringInfoV01 data used by the Hyper Lap AI.
    /// </summary>
    [Serializable]
    public struct VehicleVibeDataFlat
    {
        public int mID;

        /// <summary>
        /// FindPlayerScoringSlot treats only the value 1 as the player.
        /// </summary>
        public byte mIsPlayer;
        public byte mInPits;
        public byte mPitState;
        public byte mPlace;
        /// <summary>
        /// Raw 32-byte class name; ReadVehicleClass turns it into a trimmed string.
        /// </summary>
        public byte[] mVehicleClass;

        public short mTotalLaps;
        /// <summary>
        /// Read as a byte and reinterpreted as signed, so stored values of 128 to 255 become
        /// negative.
        /// </summary>
        public sbyte mFinishStatus;
        public short mNumPenalties;
        /// <summary>
        /// LogLapValidityForCalibration labels 0, 1 and 2 and reports any other value as UNKNOWN.
        /// </summary>
        public byte mCountLapFlag;
        /// <summary>
        /// Remapped from the raw byte by ReadScoringVehicle: raw 1 becomes 1, raw 2 becomes 2, raw
        /// 0 becomes 3, and anything else becomes 0. This matches the 1 to 3 numbering of
        /// TelemetryDataFlat.mSector.
        /// </summary>
        public int mScoringSector;

        public double mLapDist;
        public double mPathLateral;
        public double mTimeBehindNext;
        public int mLapsBehindNext;
        public double mTimeBehindLeader;
        public int mLapsBehindLeader;

        public double mBestLapTime;
        public double mLastSector1;
        public double mLastSector2;
        public double mLastLapTime;

        public double mCurSector1;
        public double mCurSector2;

        public double mPosX;
        public double mPosY;
        public double mPosZ;

        public double mVelX;
        public double mVelY;
        public double mVelZ;

        public double mOriX;
        public double mOriY;
        public double mOriZ;

        /// <summary>
        /// First triple of the orientation block, while mOri is the triple at +48.
        /// </summary>
        public double mRightX;
        public double mRightY;
        public double mRightZ;
    }
    [Serializable]
    public struct WheelTelemetryFlat
    {
        // TelemetryV01TireV01 — wheel[0] = FL, wheel[1] = FR, wheel[2] = RL, wheel[3] = RR
        public float suspensionDeflection;
        /// <summary>
        /// Each double from the map is narrowed to float.
        /// </summary>
        public float rideHeight;
        public float suspensionForce;
        public float brakeTemperatureC;
        public float brakePressure;
        public float rotationRadPerSecond;
        public float longitudinalPatchVelocity;
        public float longitudinalGroundVelocity;

        /// <summary>
        /// Pressure is read in kPa and converted: psi = kPa * 0.145037738. For example, 200 kPa
        /// gives about 29.0 psi.
        /// </summary>
        public float tyrePressureKPa;
        public float tyrePressurePsi;
        /// <summary>
        /// All temperature fields are converted from Kelvin by KelvinToCelsius, which yields 0 for
        /// non-finite or non-positive input.
        /// </summary>
        public float tyreSurfaceTempLeftC;
        public float tyreSurfaceTempCenterC;
        public float tyreSurfaceTempRightC;
        public float tyreCarcassTempC;
        public float tyreInnerLayerTempLeftC;
        public float tyreInnerLayerTempCenterC;
        public float tyreInnerLayerTempRightC;
        public float tyreWearRaw;
        public float tyreLoad;
        public float camber;

        /// <summary>
        /// Raw byte copied without interpretation.
        /// </summary>
        public byte surfaceType;

        public bool isFlat;
        public bool isDetached;
    }
    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// Connects straight away. A missing HyperLapManager is only logged, and the reader still runs
    /// without status updates.
    /// </summary>
    private void Start()
    {
        manager = GetComponent<HyperLapManager>();

        if (manager == null)
        {
            Debug.LogError("[LMUDataReader] HyperLapManager niet gevonden op hetzelfde GameObject.");
        }

        TryConnect();
    }

    private void TryConnect()
    {
        // Disposes any earlier handles and resets the scoring freshness state before opening new
        // ones, so repeated attempts do not leak handles or keep stale versions.
        CloseMaps();

        try
        {
            // Telemetry is opened before scoring. If the scoring map is missing, the catch block's
            // CloseMaps also releases the telemetry handles that were already opened.
            mmfTelemetry = MemoryMappedFile.OpenExisting(TELEMETRY_MAP);
            accessorTelemetry = mmfTelemetry.CreateViewAccessor();

            mmfScoring = MemoryMappedFile.OpenExisting(SCORING_MAP);
            accessorScoring = mmfScoring.CreateViewAccessor();

            // offset 4 = localVersionAge / buffer version
            lastScoringBufferVersion = accessorScoring.ReadInt32(4);
            // The current version becomes the baseline, so data that was already present at
            // connect time is not counted as a fresh update.
            scoringBufferVersionInitialized = true;
            // Reset again because the version baseline above has just been reset;
            // HasRecentScoringUpdate stays false until ReadScoring sees the version move.
            lastFreshScoringUpdateTime = float.NegativeInfinity;
            isConnected = true;

            Debug.Log("[LMUDataReader] Succesvol verbonden met LMU Telemetry & Scoring Memory Maps!");
            Debug.Log($"[LMUDataReader] Telemetry map: {accessorTelemetry.Capacity} bytes");
            Debug.Log($"[LMUDataReader] Scoring map: {accessorScoring.Capacity} bytes");

            if (manager != null)
            {
                manager.UpdateStatus("HyperLap AI: Connected to LMU!");
            }
        }
        catch (Exception ex)
        {
            // Leaves the reader in the disconnected state, so Update retries on its next 120-frame
            // tick.
            isConnected = false;
            CloseMaps();

            Debug.LogWarning($"[LMUDataReader] Waiting for LMU: {ex.Message}");

            if (manager != null)
            {
                manager.UpdateStatus("HyperLap AI: Waiting for LMU Telemetry...");
            }
        }
    }
    /// <summary>
    /// Runs every frame. While disconnected, it only tries to reconnect on every 120th frame, which
    /// at 60 frames per second is about every two seconds.
    /// </summary>
    private void Update()
    {
        // Checking the accessors as well covers the case where CloseMaps has nulled them while
        // isConnected was still true.
        if (!isConnected || accessorTelemetry == null || accessorScoring == null)
        {
            if (Time.frameCount % 120 == 0)
            {
                TryConnect();
            }

            return;
        }

        try
        {
            if (Time.frameCount % 120 == 0)
            {
                // Logged before this frame's read, so it shows the snapshot left by the previous
                // frame, or all zeros before the first match.
                TelemetryDataFlat energyLog = LatestTelemetry;

                Debug.Log(
                    $"[LMU Energy] " +
                    $"Fuel={energyLog.mFuel:F2} L | " +
                    $"VE={energyLog.mVirtualEnergy:F4} | " +
                    $"SoC={energyLog.mSoC:F2} | " +
                    $"Regen={energyLog.mRegen:F1} kW | " +
                    $"CarAhead={energyLog.mTimeGapCarAhead:F2}s | " +
                    $"CarBehind={energyLog.mTimeGapCarBehind:F2}s | " +
                    $"PlaceAhead={energyLog.mTimeGapPlaceAhead:F2}s | " +
                    $"PlaceBehind={energyLog.mTimeGapPlaceBehind:F2}s"
                );
            }

            // 1. Eerst scoring uitlezen.
            // Scoring is leidend voor het echte player ID.
            ReadScoring();

            // 2. Player scoring slot bepalen.
            int playerScoringSlot = FindPlayerScoringSlot();

            // Stays -1 when there is no player entry or no matching telemetry slot; the live-data
            // log prints that value.
            int matchedTelemetrySlot = -1;

            // The bounds check keeps the array access valid. mVehicles can be empty when the
            // vehicle count was rejected.
            if (
                playerScoringSlot >= 0 &&
                LatestScoring.mVehicles != null &&
                playerScoringSlot < LatestScoring.mVehicles.Length
                )
            {
                VehicleVibeDataFlat player = LatestScoring.mVehicles[playerScoringSlot];

                // Runs before telemetry matching, so lap validity is still logged when no
                // telemetry slot is found.
                LogLapValidityForCalibration(player);

                // 3. Vind telemetry slot op basis van hetzelfde vehicle ID.
                matchedTelemetrySlot = FindTelemetrySlotByVehicleId(player.mID);

                if (matchedTelemetrySlot >= 0)
                {
                    // Throws when the slot lies outside the map. The catch block below then
                    // disconnects.
                    TelemetryDataFlat telemetry = ReadTelemetryVehicle(matchedTelemetrySlot);

                    // Scoring lap distance is a double and is narrowed here. The combined value is
                    // published only after both parts are filled.
                    telemetry.mCurrentLapDistance = (float)player.mLapDist;
                    telemetry.mTrackLength = LatestScoring.mTrackLength;

                    // LatestTelemetry is replaced only when a matching slot is found; otherwise
                    // the previous frame's snapshot stays in place.
                    LatestTelemetry = telemetry;
                    LogWheelDynamicsForCalibration(telemetry);
                }
                else
                {
                    // Rate-limited to the same 120-frame cadence as the other logs to avoid a
                    // warning every frame.
                    if (Time.frameCount % 120 == 0)
                    {
                        Debug.LogWarning(
                            "[LMUDataReader] Geen telemetry slot gevonden " +
                            $"voor Player ID {player.mID}."
                        );
                    }
                }
            }

            if (Time.frameCount % 120 == 0)
            {
                TelemetryDataFlat t = LatestTelemetry;

                Debug.Log(
                    $"[LMU Live Data] " +
                    $"Speed: {t.mSpeed:F1} km/h | " +
                    $"Lap: {t.mUnfilteredLap} | " +
                    $"TelemetrySector: {t.mSector} | " +
                    $"RPM: {t.mEngineRPM:F0} | " +
                    $"Gear: {t.mGear} | " +
                    $"Fuel: {t.mFuel:F2} L | " +
                    $"Throttle: {t.mThrottle:F2} | " +
                    $"Brake: {t.mBrake:F2}"
                );

                Debug.Log(
                    $"[LMU Live Data] " +
                    $"Vehicles: {LatestScoring.mNumVehicles} | " +
                    $"Player Scoring Slot: {playerScoringSlot} | " +
                    $"Player Telemetry Slot: {matchedTelemetrySlot} | " +
                    $"Track Length: {LatestScoring.mTrackLength:F0} m | " +
                    $"Session: {LatestScoring.mSession} | " +
                    $"GamePhase: {LatestScoring.mGamePhase} | " +
                    $"D109: {LatestScoring.mStartDebug109} | " +
                    $"D110: {LatestScoring.mStartDebug110} | " +
                    $"D111: {LatestScoring.mStartDebug111} | " +
                    $"D112: {LatestScoring.mStartDebug112} | " +
                    $"StartLight: {LatestScoring.mStartLight} | " +
                    $"NumRedLights: {LatestScoring.mNumRedLights}"
                );

                if (
                    playerScoringSlot >= 0 &&
                    LatestScoring.mVehicles != null &&
                    playerScoringSlot < LatestScoring.mVehicles.Length
                    )
                {
                    VehicleVibeDataFlat v = LatestScoring.mVehicles[playerScoringSlot];

                    Debug.Log(
                        $"[LMU Player] " +
                        $"ID: {v.mID} | " +
                        $"Place: P{v.mPlace} | " +
                        $"Class: {ReadVehicleClass(v)} | " +
                        $"InPits: {v.mInPits} | " +
                        $"PitState: {v.mPitState} | " +
                        $"TelemetrySector: {LatestTelemetry.mSector} | " +
                        $"ScoringSector: {v.mScoringSector} | " +
                        $"LapDist: {v.mLapDist:F1} | " +
                        $"BehindNext: {v.mTimeBehindNext:F3}s | " +
                        $"BehindLeader: {v.mTimeBehindLeader:F3}s | " +
                        $"LastS1: {v.mLastSector1:F3} | " +
                        $"LastS2Cum: {v.mLastSector2:F3} | " +
                        $"LastLap: {v.mLastLapTime:F3}"
                    );
                }
            }

            // Tyre temperatures here are carcass temperatures in Celsius, and wear is the raw
            // value from the map.
            if (Time.frameCount % 120 == 0)
            {
                TelemetryDataFlat tyreLog = LatestTelemetry;

                Debug.Log(
                    $"[LMU Tyres] " +
                    $"FL {tyreLog.frontLeft.tyreCarcassTempC:F1}C {tyreLog.frontLeft.tyrePressurePsi:F1}psi WearRaw={tyreLog.frontLeft.tyreWearRaw:F3} Brake={tyreLog.frontLeft.brakeTemperatureC:F0}C | " +
                    $"FR {tyreLog.frontRight.tyreCarcassTempC:F1}C {tyreLog.frontRight.tyrePressurePsi:F1}psi WearRaw={tyreLog.frontRight.tyreWearRaw:F3} Brake={tyreLog.frontRight.brakeTemperatureC:F0}C | " +
                    $"RL {tyreLog.rearLeft.tyreCarcassTempC:F1}C {tyreLog.rearLeft.tyrePressurePsi:F1}psi WearRaw={tyreLog.rearLeft.tyreWearRaw:F3} Brake={tyreLog.rearLeft.brakeTemperatureC:F0}C | " +
                    $"RR {tyreLog.rearRight.tyreCarcassTempC:F1}C {tyreLog.rearRight.tyrePressurePsi:F1}psi WearRaw={tyreLog.rearRight.tyreWearRaw:F3} Brake={tyreLog.rearRight.brakeTemperatureC:F0}C"
                );

                Debug.Log(
                    $"[LMU Weather] " +
                    $"Rain={LatestScoring.mRaining:F2} | " +
                    $"Cloud={LatestScoring.mDarkCloud:F2} | " +
                    $"Ambient={LatestScoring.mAmbientTemp:F1}C | " +
                    $"Track={LatestScoring.mTrackTemp:F1}C | " +
                    $"Wetness={LatestScoring.mAvgPathWetness:F3}"
                );
            }

            // Called on every connected frame that did not throw, even when no player entry or
            // telemetry slot was found this frame.
            if (manager != null)
            {
                manager.NotifyTelemetryReceived();
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading drops the connection and releases the maps; Update then
            // goes back to the retry path on the next frame.
            Debug.LogError($"[LMUDataReader Fout]: {ex.Message}");

            isConnected = false;
            CloseMaps();
        }
    }
    #endregion
    /// <summary>
    /// Writes per-wheel rotation, patch and ground velocity, and load for all four wheels while
    /// braking at speed. It is throttled by wall-clock time rather than frame count.
    /// </summary>
    private void LogWheelDynamicsForCalibration(TelemetryDataFlat telemetry)
    {
        // Skips the line unless all of these hold: logging is enabled, the interval has passed,
        // brake is at least 0.2 and speed is at least 20 km/h.
        if (!enableWheelDynamicsDebugLogs || Time.realtimeSinceStartup < nextWheelDynamicsDebugTime || telemetry.mBrake < 0.2f || telemetry.mSpeed < 20.0f)
        {
            return;
        }

        // The timer advances only when a line is actually written, so the interval counts from the
        // last logged line.
        nextWheelDynamicsDebugTime = Time.realtimeSinceStartup + Mathf.Max(0.05f, wheelDynamicsDebugInterval);
        Debug.Log(
            $"[LMU Wheel Dynamics] " +
            $"SpeedKmh={telemetry.mSpeed:F1} | " +
            $"Brake={telemetry.mBrake:F3} | " +
            $"FL Rot={telemetry.frontLeft.rotationRadPerSecond:F2} Patch={telemetry.frontLeft.longitudinalPatchVelocity:F2} Ground={telemetry.frontLeft.longitudinalGroundVelocity:F2} Load={telemetry.frontLeft.tyreLoad:F0} | " +
            $"FR Rot={telemetry.frontRight.rotationRadPerSecond:F2} Patch={telemetry.frontRight.longitudinalPatchVelocity:F2} Ground={telemetry.frontRight.longitudinalGroundVelocity:F2} Load={telemetry.frontRight.tyreLoad:F0} | " +
            $"RL Rot={telemetry.rearLeft.rotationRadPerSecond:F2} Patch={telemetry.rearLeft.longitudinalPatchVelocity:F2} Ground={telemetry.rearLeft.longitudinalGroundVelocity:F2} Load={telemetry.rearLeft.tyreLoad:F0} | " +
            $"RR Rot={telemetry.rearRight.rotationRadPerSecond:F2} Patch={telemetry.rearRight.longitudinalPatchVelocity:F2} Ground={telemetry.rearRight.longitudinalGroundVelocity:F2} Load={telemetry.rearRight.tyreLoad:F0}"
        );
    }

    /// <summary>
    /// Logs one line on the first call and afterwards only when a watched field of the player's
    /// scoring entry changes, then stores those values as the new baseline.
    /// </summary>
    private void LogLapValidityForCalibration(VehicleVibeDataFlat player)
    {
        if (!enableLapValidityDebugLogs)
        {
            return;
        }

        // Last lap time uses a 1 ms tolerance so that small floating-point jitter does not count
        // as a change. The other fields must match exactly.
        bool changed =
            !hasLapValidityDebugState ||
            player.mTotalLaps != previousDebugTotalLaps ||
            player.mScoringSector != previousDebugSector ||
            player.mCountLapFlag != previousDebugCountLapFlag ||
            player.mNumPenalties != previousDebugPenaltyCount ||
            Math.Abs(player.mLastLapTime - previousDebugLastLapTime) > 0.001;

        if (!changed)
        {
            return;
        }

        string countLapLabel = player.mCountLapFlag switch
        {
            0 => "DO_NOT_COUNT_LAP",
            1 => "COUNT_LAP_NOT_TIME",
            2 => "COUNT_LAP_AND_TIME",
            _ => "UNKNOWN"
        };

        Debug.Log(
            $"[LMU Lap Validity] " +
            $"Lap={player.mTotalLaps} | " +
            $"Sector={player.mScoringSector} | " +
            $"CountLapFlag={player.mCountLapFlag} ({countLapLabel}) | " +
            $"Penalties={player.mNumPenalties} | " +
            $"LastLap={player.mLastLapTime:F3} | " +
            $"FinishStatus={player.mFinishStatus} | " +
            $"LapDist={player.mLapDist:F1}"
        );

        // The baseline is updated only after logging, so an unchanged frame leaves it as it was.
        hasLapValidityDebugState = true;
        previousDebugTotalLaps = player.mTotalLaps;
        previousDebugSector = player.mScoringSector;
        previousDebugCountLapFlag = player.mCountLapFlag;
        previousDebugPenaltyCount = player.mNumPenalties;
        previousDebugLastLapTime = player.mLastLapTime;
    }

    #region Matching by Vehicle ID

    /// <summary>
    /// Finds the matching Telemetry vehicle slot by mID.
    ///
    /// Scoring is the primary source for which vehicle is the player.
    /// Telemetry contains the detailed physics/input data.
    /// </summary>
    private int FindTelemetrySlotByVehicleId(int vehicleId)
    {
        if (accessorTelemetry == null)
        {
            return -1;
        }

        // A map smaller than the header cannot hold the vehicle count, so no slot can match.
        if (accessorTelemetry.Capacity < TELEMETRY_HEADER_SIZE)
        {
            return -1;
        }

        int numVehicles = accessorTelemetry.ReadInt32(TELEMETRY_NUM_VEHICLES_OFFSET);

        // An out-of-range count is replaced by the maximum rather than by zero, so every possible
        // slot is still scanned. The capacity check inside the loop stops the scan early.
        if (numVehicles < 0 || numVehicles > MAX_TELEMETRY_VEHICLES)
        {
            numVehicles = MAX_TELEMETRY_VEHICLES;
        }

        for (int i = 0; i < numVehicles; i++)
        {
            long vehicleBase = TELEMETRY_HEADER_SIZE + i * TELEMETRY_VEHICLE_SIZE;

            // Only the 4-byte ID has to fit for the comparison. ReadTelemetryVehicle checks the
            // full slot size separately.
            if (vehicleBase + 4 > accessorTelemetry.Capacity)
            {
                break;
            }

            int currentVehicleId = accessorTelemetry.ReadInt32(vehicleBase);

            if (currentVehicleId == vehicleId)
            {
                return i;
            }
        }

        return -1;
    }

    #endregion

    #region Telemetry Reader

    /// <summary>
    /// Reads one TelemetryV01Instance vehicle slot at the specified index.
    /// </summary>
    private TelemetryDataFlat ReadTelemetryVehicle(int vehicleIndex)
    {
        long b = TELEMETRY_HEADER_SIZE
            + vehicleIndex * TELEMETRY_VEHICLE_SIZE;

        // One range check covers the whole slot, including the wheel blocks, which end exactly at
        // the slot size.
        if (b < 0 || b + TELEMETRY_VEHICLE_SIZE > accessorTelemetry.Capacity)
        {
            throw new Exception($"Telemetry vehicle {vehicleIndex} valt buiten de memory map.");
        }

        TelemetryDataFlat t = new TelemetryDataFlat();

        // ID / laps / velocities / orientation / RPM / temperatures / gear / fuel / throttle / brake
        t.mID = accessorTelemetry.ReadInt32(b + T_ID);
        t.mUnfilteredLap = accessorTelemetry.ReadInt32(b + T_LAP_NUMBER);

        double vx = accessorTelemetry.ReadDouble(b + T_LOCAL_VEL);
        double vy = accessorTelemetry.ReadDouble(b + T_LOCAL_VEL + 8);
        double vz = accessorTelemetry.ReadDouble(b + T_LOCAL_VEL + 16);

        t.mVelX = (float)vx;
        t.mVelY = (float)vy;
        t.mVelZ = (float)vz;

        // Speed is the length of the local velocity vector. For example, vx = 30, vy = 0 and vz =
        // 40 give 50 m/s, which becomes 180 km/h.
        double speedMs = Math.Sqrt((vx * vx) + (vy * vy) + (vz * vz));
        t.mSpeed = (float)(speedMs * 3.6);
        t.mAccX = (float)accessorTelemetry.ReadDouble(b + T_LOCAL_ACCEL);
        t.mAccY = (float)accessorTelemetry.ReadDouble(b + T_LOCAL_ACCEL + 8);
        t.mAccZ = (float)accessorTelemetry.ReadDouble(b + T_LOCAL_ACCEL + 16);
        t.mOriX = (float)accessorTelemetry.ReadDouble(b + T_ORI + 48);
        t.mOriY = (float)accessorTelemetry.ReadDouble(b + T_ORI + 56);
        t.mOriZ = (float)accessorTelemetry.ReadDouble(b + T_ORI + 64);

        t.mEngineRPM = (float)accessorTelemetry.ReadDouble(b + T_ENGINE_RPM);
        // Read as a double and truncated toward zero into an int.
        t.mEngineMaxRPM = (int)accessorTelemetry.ReadDouble(b + T_ENGINE_MAX_RPM);
        t.mEngineWaterTemp = (float)accessorTelemetry.ReadDouble(b + T_ENGINE_WATER_TEMP);
        t.mEngineOilTemp = (float)accessorTelemetry.ReadDouble(b + T_ENGINE_OIL_TEMP);

        t.mGear = accessorTelemetry.ReadInt32(b + T_GEAR);

        t.mFuel = (float)accessorTelemetry.ReadDouble(b + T_FUEL);
        t.mFuelCapacity = (float)accessorTelemetry.ReadDouble(b + T_FUEL_CAPACITY);

        t.mThrottle = (float)accessorTelemetry.ReadDouble(b + T_UNFILTERED_THROTTLE);
        t.mBrake = (float)accessorTelemetry.ReadDouble(b + T_UNFILTERED_BRAKE);
        t.mSteering = (float)accessorTelemetry.ReadDouble(b + T_UNFILTERED_STEERING);
        t.mClutch = (float)accessorTelemetry.ReadDouble(b + T_UNFILTERED_CLUTCH);

        t.mScheduledStops = accessorTelemetry.ReadByte(b + T_SCHEDULED_STOPS);
        t.mOverheating = accessorTelemetry.ReadByte(b + T_OVERHEATING) != 0;
        t.mDetached = accessorTelemetry.ReadByte(b + T_DETACHED) != 0;
        t.mHeadlights = accessorTelemetry.ReadByte(b + T_HEADLIGHTS) != 0;

        t.mDentSeverity = new byte[8];
        // Copies exactly 8 bytes starting at the dent-severity offset.
        accessorTelemetry.ReadArray(b + T_DENT_SEVERITY, t.mDentSeverity, 0, t.mDentSeverity.Length);

        t.mLastImpactMagnitude = (float)accessorTelemetry.ReadDouble(b + T_LAST_IMPACT_MAGNITUDE);

        t.mFrontTyreCompoundName = ReadCString(b + T_FRONT_TYRE_COMPOUND_NAME, 18, accessorTelemetry);
        t.mRearTyreCompoundName = ReadCString(b + T_REAR_TYRE_COMPOUND_NAME, 18, accessorTelemetry);
        t.mRearBrakeBias = (float)accessorTelemetry.ReadDouble(b + T_REAR_BRAKE_BIAS);
        t.mTurboBoostPressure = (float)accessorTelemetry.ReadDouble(b + T_TURBO_BOOST_PRESSURE);
        t.mBatteryChargeFraction = (float)accessorTelemetry.ReadDouble(b + T_BATTERY_CHARGE_FRACTION);
        t.mElectricBoostMotorTorque = (float)accessorTelemetry.ReadDouble(b + T_ELECTRIC_BOOST_MOTOR_TORQUE);
        t.mElectricBoostMotorRPM = (float)accessorTelemetry.ReadDouble(b + T_ELECTRIC_BOOST_MOTOR_RPM);
        t.mElectricBoostMotorTemperature = (float)accessorTelemetry.ReadDouble(b + T_ELECTRIC_BOOST_MOTOR_TEMPERATURE);
        t.mElectricBoostWaterTemperature = (float)accessorTelemetry.ReadDouble(b + T_ELECTRIC_BOOST_WATER_TEMPERATURE);
        t.mElectricBoostMotorState = accessorTelemetry.ReadByte(b + T_ELECTRIC_BOOST_MOTOR_STATE);

        // These seven fields are 4-byte floats at consecutive 4-byte offsets, unlike the doubles
        // read above.
        t.mRegen = accessorTelemetry.ReadSingle(b + T_REGEN);
        t.mSoC = accessorTelemetry.ReadSingle(b + T_SOC);
        t.mVirtualEnergy = accessorTelemetry.ReadSingle(b + T_VIRTUAL_ENERGY);
        t.mTimeGapCarAhead = accessorTelemetry.ReadSingle(b + T_TIME_GAP_CAR_AHEAD);
        t.mTimeGapCarBehind = accessorTelemetry.ReadSingle(b + T_TIME_GAP_CAR_BEHIND);
        t.mTimeGapPlaceAhead = accessorTelemetry.ReadSingle(b + T_TIME_GAP_PLACE_AHEAD);
        t.mTimeGapPlaceBehind = accessorTelemetry.ReadSingle(b + T_TIME_GAP_PLACE_BEHIND);

        // Four WheelInstances: FL, FR, RL, RR
        t.frontLeft  = ReadWheelTelemetry(b, 0);
        t.frontRight = ReadWheelTelemetry(b, 1);
        t.rearLeft   = ReadWheelTelemetry(b, 2);
        t.rearRight  = ReadWheelTelemetry(b, 3);

        // The mask clears the top bit before mapping, so for example raw 0x80000001 becomes 1 and
        // then sector 2. After masking the value is never negative, so only the upper bound can
        // fail.
        int lmuSector = accessorTelemetry.ReadInt32(b + T_CURRENT_SECTOR) & 0x7fffffff; // 0=SF->S1, 1=S1->S2, 2=S2->SF

        if (lmuSector >= 0 && lmuSector <= 2)
        {
            t.mSector = lmuSector + 1; // 1=S1, 2=S2, 3=S3
        }
        else
        {
            // Any masked value above 2 is reported as sector 0.
            t.mSector = 0;
        }

        // Both names are read from fixed 64-byte fields and cut at the first NUL byte.
        t.mVehicleName = ReadCString(b + T_VEHICLE_NAME, 64, accessorTelemetry);
        t.mTrackName = ReadCString(b + T_TRACK_NAME, 64, accessorTelemetry);

        return t;
    }

    /// <summary>
    /// Decodes one wheel block at T_WHEELS + wheelIndex * 260 within the given slot. An index
    /// outside 0 to 3 returns an all-zero wheel without reading anything. There is no range check
    /// of its own; it relies on the slot check done by ReadTelemetryVehicle.
    /// </summary>
    private WheelTelemetryFlat ReadWheelTelemetry(long vehicleBaseOffset, int wheelIndex)
    {
        WheelTelemetryFlat wheel = new WheelTelemetryFlat();

        if (wheelIndex < 0 || wheelIndex > 3)
        {
            return wheel;
        }

        long baseOffset = vehicleBaseOffset + T_WHEELS + wheelIndex * T_WHEEL_SIZE;

        wheel.suspensionDeflection = (float)accessorTelemetry.ReadDouble(baseOffset + W_SUSPENSION_DEFLECTION);
        wheel.rideHeight = (float)accessorTelemetry.ReadDouble(baseOffset + W_RIDE_HEIGHT);
        wheel.suspensionForce = (float)accessorTelemetry.ReadDouble(baseOffset + W_SUSP_FORCE);
        wheel.brakeTemperatureC = (float)accessorTelemetry.ReadDouble(baseOffset + W_BRAKE_TEMP);
        wheel.brakePressure = (float)accessorTelemetry.ReadDouble(baseOffset + W_BRAKE_PRESSURE);
        wheel.rotationRadPerSecond = (float)accessorTelemetry.ReadDouble(baseOffset + W_ROTATION);
        wheel.longitudinalPatchVelocity = (float)accessorTelemetry.ReadDouble(baseOffset + W_LONGITUDINAL_PATCH_VELOCITY);
        wheel.longitudinalGroundVelocity = (float)accessorTelemetry.ReadDouble(baseOffset + W_LONGITUDINAL_GROUND_VELOCITY);
        wheel.camber = (float)accessorTelemetry.ReadDouble(baseOffset + W_CAMBER);
        wheel.tyreLoad = (float)accessorTelemetry.ReadDouble(baseOffset + W_TYRE_LOAD);

        wheel.tyrePressureKPa = (float)accessorTelemetry.ReadDouble(baseOffset + W_PRESSURE);
        // Derived rather than read, so it always matches the kPa value.
        wheel.tyrePressurePsi = wheel.tyrePressureKPa * 0.145037738f;
        wheel.tyreSurfaceTempLeftC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_SURFACE_TEMP));
        wheel.tyreSurfaceTempCenterC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_SURFACE_TEMP + 8));
        wheel.tyreSurfaceTempRightC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_SURFACE_TEMP + 16));
        wheel.tyreWearRaw = (float)accessorTelemetry.ReadDouble(baseOffset + W_WEAR);

        wheel.surfaceType = accessorTelemetry.ReadByte(baseOffset + W_SURFACE_TYPE);
        wheel.isFlat = accessorTelemetry.ReadByte(baseOffset + W_FLAT) != 0;
        wheel.isDetached = accessorTelemetry.ReadByte(baseOffset + W_DETACHED) != 0;

        wheel.tyreCarcassTempC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_CARCASS_TEMP));
        wheel.tyreInnerLayerTempLeftC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_INNER_LAYER_TEMP));
        wheel.tyreInnerLayerTempCenterC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_INNER_LAYER_TEMP + 8));
        wheel.tyreInnerLayerTempRightC = KelvinToCelsius(accessorTelemetry.ReadDouble(baseOffset + W_INNER_LAYER_TEMP + 16));

        return wheel;
    }

    /// <summary>
    /// Converts by subtracting 273.15; for example, 300 K gives 26.85 °C. Non-finite or
    /// non-positive input returns 0, which callers cannot tell apart from a real 0 °C.
    /// </summary>
    private float KelvinToCelsius(double kelvin)
    {
        if (double.IsNaN(kelvin) || double.IsInfinity(kelvin) || kelvin <= 0.0)
        {
            return 0.0f;
        }

        return (float)(kelvin - 273.15);
    }

    #endregion

    #region Scoring Reader

    /// <summary>
    /// Rebuilds LatestScoring from the map on every call, whether or not the data changed. The two
    /// header ints decide only whether the time of a fresh update is stamped.
    /// </summary>
    private void ReadScoring()
    {
        int updateCountBefore = accessorScoring.ReadInt32(0);
        int updateCountAfter = accessorScoring.ReadInt32(4);

        // The time is stamped only when the ints at offsets 0 and 4 are equal and differ from the
        // stored version. For example, 41 and 42 read together are skipped, while 42 and 42 after
        // a stored 41 count as fresh.
        if (updateCountBefore == updateCountAfter)
        {
            if (!scoringBufferVersionInitialized || updateCountAfter != lastScoringBufferVersion)
            {
                lastScoringBufferVersion = updateCountAfter;
                scoringBufferVersionInitialized = true;
                lastFreshScoringUpdateTime = Time.unscaledTime;
            }
        }

        // rF2ScoringInfo starts at rF2SharedMemoryMapHeader offset 12.
        // Header: int bytesUpdatedHint at 0, localVersionAge at 4, size 12.
        long scoringOffset = SCORING_HEADER_SIZE;

        // Throws instead of reading past the map, and Update's catch block then disconnects.
        if (scoringOffset + SCORING_INFO_SIZE > accessorScoring.Capacity)
        {
            throw new Exception("ScoringInfo valt buiten de scoring memory map.");
        }

        int session = accessorScoring.ReadInt32(scoringOffset + S_SESSION);
        double currentET = accessorScoring.ReadDouble(scoringOffset + S_CURRENT_ET);
        double endET = accessorScoring.ReadDouble(scoringOffset + S_END_ET);
        int maxLaps = accessorScoring.ReadInt32(scoringOffset + S_MAX_LAPS);
        double trackLength = accessorScoring.ReadDouble(scoringOffset + S_TRACK_LENGTH);
        int numVehicles = accessorScoring.ReadInt32(scoringOffset + S_NUM_VEHICLES);
        byte gamePhase = accessorScoring.ReadByte(scoringOffset + S_GAME_PHASE);
        sbyte yellowFlagState = (sbyte)accessorScoring.ReadByte(scoringOffset + S_YELLOW_FLAG_STATE);
        sbyte sectorFlag1 = (sbyte)accessorScoring.ReadByte(scoringOffset + S_SECTOR_FLAGS);
        sbyte sectorFlag2 = (sbyte)accessorScoring.ReadByte(scoringOffset + S_SECTOR_FLAGS + 1);
        sbyte sectorFlag3 = (sbyte)accessorScoring.ReadByte(scoringOffset + S_SECTOR_FLAGS + 2);
        byte startDebug109 = accessorScoring.ReadByte(scoringOffset + S_START_DEBUG_109);
        byte startDebug110 = accessorScoring.ReadByte(scoringOffset + S_START_DEBUG_110);
        byte startDebug111 = accessorScoring.ReadByte(scoringOffset + S_START_DEBUG_111);
        byte startDebug112 = accessorScoring.ReadByte(scoringOffset + S_START_DEBUG_112);
        byte startLight = accessorScoring.ReadByte(scoringOffset + S_START_LIGHT);
        byte numRedLights = accessorScoring.ReadByte(scoringOffset + S_NUM_RED_LIGHTS);
        bool inRealtime = accessorScoring.ReadByte(scoringOffset + S_IN_REALTIME) != 0;

        double darkCloud = accessorScoring.ReadDouble(scoringOffset + S_DARK_CLOUD);
        double raining = accessorScoring.ReadDouble(scoringOffset + S_RAINING);
        double ambientTemp = accessorScoring.ReadDouble(scoringOffset + S_AMBIENT_TEMP);
        double trackTemp = accessorScoring.ReadDouble(scoringOffset + S_TRACK_TEMP);

        double windX = accessorScoring.ReadDouble(scoringOffset + S_WIND);
        double windY = accessorScoring.ReadDouble(scoringOffset + S_WIND + 8);
        double windZ = accessorScoring.ReadDouble(scoringOffset + S_WIND + 16);

        double minPathWetness = accessorScoring.ReadDouble(scoringOffset + S_MIN_PATH_WETNESS);
        double maxPathWetness = accessorScoring.ReadDouble(scoringOffset + S_MAX_PATH_WETNESS);
        double avgPathWetness = accessorScoring.ReadDouble(scoringOffset + S_AVG_PATH_WETNESS);

        // An out-of-range count becomes 0, which yields an empty array, so FindPlayerScoringSlot
        // returns -1 for this frame.
        if (numVehicles < 0 || numVehicles > MAX_SCORING_VEHICLES)
        {
            numVehicles = 0;
        }

        VehicleVibeDataFlat[] vehicles = new VehicleVibeDataFlat[numVehicles];

        // Vehicle entries begin right after the info block, at byte 12 + 548 = 560 of the map.
        long vehiclesOffset = scoringOffset + SCORING_INFO_SIZE;

        for (int i = 0; i < numVehicles; i++)
        {
            long vehicleBase = vehiclesOffset + i * SCORING_VEHICLE_SIZE;

            // Stops at the first entry that would not fit. The remaining array entries stay
            // default while mNumVehicles still reports the full count.
            if (vehicleBase + SCORING_VEHICLE_SIZE > accessorScoring.Capacity)
            {
                break;
            }

            vehicles[i] = ReadScoringVehicle(vehicleBase);
        }

        // A whole new struct is assigned, so readers never see a mix of fields from two different
        // frames.
        LatestScoring = new ScoringInfoPublic
        {
            mNumVehicles = numVehicles,
            mTrackLength = (float)trackLength,

            mCurrentET = currentET,
            mEndET = endET,
            mMaxLaps = maxLaps,

            mYellowFlagState = yellowFlagState,
            mSectorFlag1 = sectorFlag1,
            mSectorFlag2 = sectorFlag2,
            mSectorFlag3 = sectorFlag3,

            mDarkCloud = (float)darkCloud,
            mRaining = (float)raining,
            mAmbientTemp = (float)ambientTemp,
            mTrackTemp = (float)trackTemp,

            mWindX = (float)windX,
            mWindY = (float)windY,
            mWindZ = (float)windZ,

            mMinPathWetness = (float)minPathWetness,
            mMaxPathWetness = (float)maxPathWetness,
            mAvgPathWetness = (float)avgPathWetness,

            mSession = session,
            mGamePhase = gamePhase,
            mStartDebug109 = startDebug109,
            mStartDebug110 = startDebug110,
            mStartDebug111 = startDebug111,
            mStartDebug112 = startDebug112,
            mStartLight = startLight,
            mNumRedLights = numRedLights,
            mInRealtime = inRealtime,

            mVehicles = vehicles
        };
    }

    /// <summary>
    /// Reads one VehicleScoringInfoV01 entry at the specified base offset.
    /// </summary>
    private VehicleVibeDataFlat ReadScoringVehicle(long baseOffset)
    {
        VehicleVibeDataFlat v = new VehicleVibeDataFlat();

        v.mID = accessorScoring.ReadInt32(baseOffset + V_ID);

        v.mTotalLaps = accessorScoring.ReadInt16(baseOffset + V_TOTAL_LAPS);
        v.mFinishStatus = (sbyte)accessorScoring.ReadByte(baseOffset + V_FINISH_STATUS);
        v.mNumPenalties = accessorScoring.ReadInt16(baseOffset + V_NUM_PENALTIES);
        v.mCountLapFlag = accessorScoring.ReadByte(baseOffset + V_COUNT_LAP_FLAG);

        // The raw sector byte is read as signed and remapped into the 1 to 3 numbering used by the
        // telemetry sector.
        sbyte rawVehicleSector = (sbyte)accessorScoring.ReadByte(baseOffset + V_SECTOR);

        // Raw 0 maps to sector 3, so that the two sources use the same numbering.
        if (rawVehicleSector == 0)
        {
            v.mScoringSector = 3;
        }
        else if (rawVehicleSector == 1)
        {
            v.mScoringSector = 1;
        }
        else if (rawVehicleSector == 2)
        {
            v.mScoringSector = 2;
        }
        else
        {
            v.mScoringSector = 0;
        }

        v.mLapDist = accessorScoring.ReadDouble(baseOffset + V_LAP_DIST);
        v.mPathLateral = accessorScoring.ReadDouble(baseOffset + V_PATH_LATERAL);

        v.mTimeBehindNext = accessorScoring.ReadDouble(baseOffset + V_TIME_BEHIND_NEXT);
        v.mLapsBehindNext = accessorScoring.ReadInt32(baseOffset + V_LAPS_BEHIND_NEXT);
        v.mTimeBehindLeader = accessorScoring.ReadDouble(baseOffset + V_TIME_BEHIND_LEADER);
        v.mLapsBehindLeader = accessorScoring.ReadInt32(baseOffset + V_LAPS_BEHIND_LEADER);

        v.mBestLapTime = accessorScoring.ReadDouble(baseOffset + V_BEST_LAP_TIME);

        v.mLastSector1 = accessorScoring.ReadDouble(baseOffset + V_LAST_SECTOR1);
        v.mLastSector2 = accessorScoring.ReadDouble(baseOffset + V_LAST_SECTOR2);
        v.mLastLapTime = accessorScoring.ReadDouble(baseOffset + V_LAST_LAP_TIME);

        v.mCurSector1 = accessorScoring.ReadDouble(baseOffset + V_CUR_SECTOR1);
        v.mCurSector2 = accessorScoring.ReadDouble(baseOffset + V_CUR_SECTOR2);

        v.mIsPlayer = accessorScoring.ReadByte(baseOffset + V_IS_PLAYER);
        v.mInPits = accessorScoring.ReadByte(baseOffset + V_IN_PITS);
        v.mPlace = accessorScoring.ReadByte(baseOffset + V_PLACE);
        v.mPitState = accessorScoring.ReadByte(baseOffset + V_PIT_STATE);

        // A new 32-byte buffer is filled on each read; ReadVehicleClass decodes it when needed.
        v.mVehicleClass = new byte[32];
        accessorScoring.ReadArray(baseOffset + V_VEHICLE_CLASS, v.mVehicleClass, 0, v.mVehicleClass.Length);

        v.mPosX = accessorScoring.ReadDouble(baseOffset + V_POS);
        v.mPosY = accessorScoring.ReadDouble(baseOffset + V_POS + 8);
        v.mPosZ = accessorScoring.ReadDouble(baseOffset + V_POS + 16);

        v.mVelX = accessorScoring.ReadDouble(baseOffset + V_LOCAL_VEL);
        v.mVelY = accessorScoring.ReadDouble(baseOffset + V_LOCAL_VEL + 8);
        v.mVelZ = accessorScoring.ReadDouble(baseOffset + V_LOCAL_VEL + 16);

        // The first and third triples of the orientation block fill mRight and mOri respectively.
        v.mRightX = accessorScoring.ReadDouble(baseOffset + V_ORI);
        v.mRightY = accessorScoring.ReadDouble(baseOffset + V_ORI + 8);
        v.mRightZ = accessorScoring.ReadDouble(baseOffset + V_ORI + 16);

        v.mOriX = accessorScoring.ReadDouble(baseOffset + V_ORI + 48);
        v.mOriY = accessorScoring.ReadDouble(baseOffset + V_ORI + 56);
        v.mOriZ = accessorScoring.ReadDouble(baseOffset + V_ORI + 64);

        return v;
    }

    /// <summary>
    /// Finds the scoring vehicle marked as player.
    /// This is the primary source for player ID.
    /// </summary>
    private int FindPlayerScoringSlot()
    {
        if (LatestScoring.mVehicles == null || LatestScoring.mVehicles.Length == 0)
        {
            return -1;
        }

        for (int i = 0; i < LatestScoring.mVehicles.Length; i++)
        {
            if (LatestScoring.mVehicles[i].mIsPlayer == 1)
            {
                return i;
            }
        }

        return -1;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Decodes all 32 class bytes as ASCII, then removes trailing NUL and space characters and any
    /// remaining surrounding whitespace. Returns an empty string when the buffer is null or empty.
    /// </summary>
    private string ReadVehicleClass(VehicleVibeDataFlat vehicle)
    {
        if (vehicle.mVehicleClass == null || vehicle.mVehicleClass.Length == 0)
        {
            return "";
        }

        return System.Text.Encoding.ASCII
            .GetString(vehicle.mVehicleClass)
            .TrimEnd('\0', ' ')
            .Trim();
    }

    /// <summary>
    /// Reads an ASCII C-string from a MemoryMappedViewAccessor.
    /// </summary>
    private string ReadCString(long offset, int maxLength, MemoryMappedViewAccessor accessor)
    {
        byte[] bytes = new byte[maxLength];
        accessor.ReadArray(offset, bytes, 0, maxLength);

        int terminator = 0;

        while (terminator < bytes.Length && bytes[terminator] != 0)
        {
            terminator++;
        }

        // A NUL in the first byte means an empty field, so decoding is skipped.
        if (terminator == 0)
        {
            return "";
        }

        return System.Text.Encoding.ASCII.GetString(bytes, 0, terminator).Trim();
    }

    /// <summary>
    /// Disposes each accessor and map in its own try block so that one failure does not stop the
    /// others being released. It then nulls all four handles and resets scoring freshness.
    /// isConnected is left to the caller.
    /// </summary>
    private void CloseMaps()
    {
        try
        {
            accessorTelemetry?.Dispose();
        }
        catch
        {
            // Intentionally suppressed.
        }

        try
        {
            mmfTelemetry?.Dispose();
        }
        catch
        {
            // Intentionally suppressed.
        }

        try
        {
            accessorScoring?.Dispose();
        }
        catch
        {
            // Intentionally suppressed.
        }

        try
        {
            mmfScoring?.Dispose();
        }
        catch
        {
            // Intentionally suppressed.
        }

        // Nulling the fields makes Update see the reader as disconnected and makes repeated calls
        // harmless.
        accessorTelemetry = null;
        mmfTelemetry = null;

        accessorScoring = null;
        mmfScoring = null;

        // Resetting this prevents a new connection from comparing against a version number taken
        // from the old maps.
        scoringBufferVersionInitialized = false;
        lastFreshScoringUpdateTime = float.NegativeInfinity;
    }

    /// <summary>
    /// Releases the shared-memory handles when the component or its GameObject is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        CloseMaps();
    }

    #endregion
}
