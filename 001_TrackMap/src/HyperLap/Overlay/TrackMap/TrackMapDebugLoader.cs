/*
 * Holds the serializable shape of a parsed AIW track map and a small component that parses one AIW
 * file from a fixed path for inspection. AiwTrackMapData carries header values plus all waypoints,
 * split into main-track and pit-lane lists of AiwTrackMapPoint. TrackMapDebugLoader calls
 * AiwTrackParser.ParseFile and writes a summary and the first few points to the Unity log.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HyperLap.Overlay.TrackMap
{
    /// <summary>
    /// AiwTrackMapData's lists start non-null, so counts can be read before parsing fills them.
    /// LmuTrackMapLoader only accepts data whose mainTrackPoints has at least two entries.
    /// </summary>
    [Serializable]
    public class AiwTrackMapData
    {
        public int declaredWaypointCount;
        public float lapLength;
        public int pitLaneCount;
        public string sourceFile = string.Empty;

        public System.Collections.Generic.List<AiwTrackMapPoint> waypoints =
            new System.Collections.Generic.List<AiwTrackMapPoint>();

        public System.Collections.Generic.List<AiwTrackMapPoint> mainTrackPoints =
            new System.Collections.Generic.List<AiwTrackMapPoint>();

        public System.Collections.Generic.List<AiwTrackMapPoint> pitLanePoints =
            new System.Collections.Generic.List<AiwTrackMapPoint>();
    }

    /// <summary>
    /// AiwTrackMapPoint's waypoint ids link points into paths, and lapDistance is what the debug
    /// log prints as distance along the lap.
    /// </summary>
    [Serializable]
    public class AiwTrackMapPoint
    {
        public int index;
        public float x;
        public float y;
        public float z;
        public int branchId;
        public int bitfields;
        public int pitLaneId;
        public int previousWaypointId;
        public int nextWaypointId;
        public int branchWaypointId;
        public int branchPathId;
        public float lapDistance;
        public bool isMainTrack;
        public bool isPitLane;
    }

    public class TrackMapDebugLoader : MonoBehaviour
    {
        [Header("AIW Test File")]
        [Tooltip("Volledig pad naar het uitgepakte MonzaWEC.AIW bestand.")]
        [SerializeField] private string aiwFilePath =
            @"C:\Users\player\Desktop\MonzaExtracted\MonzaWEC.AIW";

        [Header("Debug")]
        [SerializeField] private bool loadOnStart = true;
        [SerializeField] private bool logFirstPoints = true;
        [SerializeField] private int numberOfPointsToLog = 5;

        public AiwTrackMapData LoadedTrack { get; private set; }

        private void Start()
        {
            if (loadOnStart)
            {
                LoadTrack();
            }
        }

        /// <summary>
        /// LoadTrack returns early with an error log on a blank or missing path. A parse exception
        /// is logged rather than thrown, and LoadedTrack then keeps its previous value.
        /// </summary>
        public void LoadTrack()
        {
            if (string.IsNullOrWhiteSpace(aiwFilePath))
            {
                Debug.LogError("[TrackMap] AIW path is empty.");
                return;
            }

            if (!File.Exists(aiwFilePath))
            {
                Debug.LogError("[TrackMap] AIW file not found: " + aiwFilePath);
                return;
            }

            try
            {
                LoadedTrack = AiwTrackParser.ParseFile(aiwFilePath);

                LogTrackSummary();

                if (logFirstPoints)
                {
                    LogPoints();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[TrackMap] Failed to parse AIW: " + ex);
            }
        }

        private void LogTrackSummary()
        {
            if (LoadedTrack == null)
            {
                return;
            }

            Debug.Log("[TrackMap] =====================================");
            Debug.Log("[TrackMap] AIW loaded successfully.");
            Debug.Log("[TrackMap] File: " + LoadedTrack.sourceFile);
            Debug.Log("[TrackMap] Declared waypoints: " + LoadedTrack.declaredWaypointCount);
            Debug.Log("[TrackMap] Parsed waypoints: " + LoadedTrack.waypoints.Count);
            Debug.Log("[TrackMap] Main track points: " + LoadedTrack.mainTrackPoints.Count);
            Debug.Log("[TrackMap] Pit lane points: " + LoadedTrack.pitLanePoints.Count);
            Debug.Log("[TrackMap] Pit lanes: " + LoadedTrack.pitLaneCount);
            // "F1" formatting follows the current culture, so the decimal separator may be a
            // comma.
            Debug.Log("[TrackMap] Lap length: " + LoadedTrack.lapLength.ToString("F1") + " m");
            Debug.Log("[TrackMap] =====================================");
        }

        private void LogPoints()
        {
            if (LoadedTrack == null || LoadedTrack.mainTrackPoints == null)
            {
                return;
            }

            // The count is clamped to the available points. For example, asking for 5 with only 3
            // main points logs 3, and a negative setting logs none.
            var count = Mathf.Clamp(numberOfPointsToLog, 0, LoadedTrack.mainTrackPoints.Count);

            for (var i = 0; i < count; i++)
            {
                var point = LoadedTrack.mainTrackPoints[i];

                Debug.Log(
                    "[TrackMap Point] " +
                    "ID=" + point.index +
                    " | X=" + point.x.ToString("F2") +
                    " | Y=" + point.y.ToString("F2") +
                    " | Z=" + point.z.ToString("F2") +
                    " | LapDist=" + point.lapDistance.ToString("F1") +
                    " | Branch=" + point.branchId +
                    " | Next=" + point.nextWaypointId);
            }

            // The first pit point is logged only when the parser produced pit-lane points, and
            // only its X and Z are shown.
            if (LoadedTrack.pitLanePoints != null && LoadedTrack.pitLanePoints.Count > 0)
            {
                var pit = LoadedTrack.pitLanePoints[0];

                Debug.Log(
                    "[TrackMap Pit] First pit point: " +
                    "ID=" + pit.index +
                    " | X=" + pit.x.ToString("F2") +
                    " | Z=" + pit.z.ToString("F2") +
                    " | Branch=" + pit.branchId);
            }
        }
    }
}
