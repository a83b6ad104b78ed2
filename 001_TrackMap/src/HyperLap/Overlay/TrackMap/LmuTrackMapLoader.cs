/*
 * Finds the live track's map by polling the telemetry reader, and loads a demo map for edit mode
 * once at start. When a live session reports a new track name, the loader finds the game's
 * Installed\Locations folder and picks the best-matching location folders by name score. It then
 * opens every MAS archive under them and scores each AIW entry inside. The highest-scoring AIW is
 * extracted to a cache file and parsed, and the result is published as LoadedTrack. DisplayTrack
 * prefers the live track and falls back to the demo track, so overlays read one property in both
 * modes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HyperLap.Overlay.TrackMap
{
    public sealed partial class LmuTrackMapLoader : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private LMUDataReader lmuDataReader;

        /// <summary>
        /// lmuInstallPath is also overwritten at runtime with whichever candidate folder
        /// ResolveLocationsRoot accepts first.
        /// </summary>
        [Header("LMU Installation")]
        [Tooltip("Laat leeg voor auto-detect. Als dat niet werkt, vul de hoofdmap van Le Mans Ultimate in.")]
        [SerializeField] private string lmuInstallPath = string.Empty;
        [Tooltip("Legacy fallback. Laat leeg; HyperLap gebruikt de centrale LMU-installatiekeuze.")]
        [SerializeField] private string fallbackLmuInstallPath = string.Empty;

        /// <summary>
        /// checkIntervalSeconds sets how often Update polls telemetry; Update never uses less than
        /// 0.25 seconds.
        /// </summary>
        [Header("Detection")]
        [SerializeField] private float checkIntervalSeconds = 1.0f;
        [SerializeField] private bool enableDebugLogs = true;

        /// <summary>
        /// The demo name goes through the same normalisation and scoring as a telemetry track name,
        /// so aliases and partial names work here too.
        /// </summary>
        [Header("Edit Mode Demo Map")]
        [Tooltip("Echt circuit dat als voorbeeldkaart in Overlay Edit Mode wordt gebruikt.")]
        [SerializeField] private string demoTrackName = "Monza";

        public AiwTrackMapData LoadedTrack { get; private set; }
        public AiwTrackMapData DemoTrack { get; private set; }
        public string LoadedTrackName { get; private set; } = string.Empty;
        public string LoadedMasFile { get; private set; } = string.Empty;
        public string LoadedAiwName { get; private set; } = string.Empty;
        public string DemoTrackMasFile { get; private set; } = string.Empty;
        public string DemoTrackAiwName { get; private set; } = string.Empty;
        public bool LiveSessionActive { get; private set; }
        /// <summary>
        /// Two points is the minimum usable track, matching the check in LoadCandidate.
        /// </summary>
        public bool HasTrack =>
            LoadedTrack != null &&
            LoadedTrack.mainTrackPoints != null &&
            LoadedTrack.mainTrackPoints.Count > 1;
        /// <summary>
        /// HasLiveTrack goes false as soon as the session ends, even though LoadedTrack is kept,
        /// which makes DisplayTrack fall back to the demo map.
        /// </summary>
        public bool HasLiveTrack => LiveSessionActive && HasTrack;
        public bool HasDemoTrack =>
            DemoTrack != null &&
            DemoTrack.mainTrackPoints != null &&
            DemoTrack.mainTrackPoints.Count > 1;
        /// <summary>
        /// DisplayTrack is null when there is no live track and the demo map failed to load.
        /// </summary>
        public AiwTrackMapData DisplayTrack => HasLiveTrack ? LoadedTrack : DemoTrack;

        /// <summary>
        /// lastTelemetryTrackName holds the trimmed name of the last track a load was attempted
        /// for; it is set before the attempt, so a failed name is not remembered separately.
        /// </summary>
        private string lastTelemetryTrackName = string.Empty;
        /// <summary>
        /// An empty locationsRoot means the install folder has not been resolved, and TryLoadTrack
        /// retries resolving it.
        /// </summary>
        private string locationsRoot = string.Empty;
        private float nextCheckTime;

        private void Start()
        {
            // The locations root is resolved here only so the demo map can load; if that fails,
            // TryLoadTrack tries again on the first live load.
            ResolveReferences();

            if (ResolveLocationsRoot())
            {
                TryLoadDemoTrack();
            }

            // A zero nextCheckTime makes the first Update poll at once instead of waiting a full
            // interval.
            nextCheckTime = 0.0f;
        }

        private void Update()
        {
            // unscaledTime is used so polling continues while Time.timeScale is zero, for example
            // when the game is paused.
            if (Time.unscaledTime < nextCheckTime)
            {
                return;
            }

            // For example, a checkIntervalSeconds of 0 gives a 0.25 second interval.
            nextCheckTime = Time.unscaledTime + Mathf.Max(0.25f, checkIntervalSeconds);
            ResolveReferences();

            if (lmuDataReader == null)
            {
                return;
            }

            var telemetryTrackName = (lmuDataReader.LatestTelemetry.mTrackName ?? string.Empty).Trim();
            var vehicleCount = lmuDataReader.LatestScoring.mNumVehicles;
            // A session counts as live only with a non-blank track name and at least one scored
            // vehicle.
            LiveSessionActive = !string.IsNullOrWhiteSpace(telemetryTrackName) && vehicleCount > 0;
            if (!LiveSessionActive)
            {
                return;
            }

            // A reload is skipped only when the name matches case-insensitively and a usable track
            // is held. After a failed load HasTrack is false, so the same name is retried on every
            // interval.
            if (string.Equals(telemetryTrackName, lastTelemetryTrackName, StringComparison.OrdinalIgnoreCase) &&
                HasTrack)
            {
                return;
            }

            lastTelemetryTrackName = telemetryTrackName;
            TryLoadTrack(telemetryTrackName);
        }

        /// <summary>
        /// The reader is looked up lazily and only while unset, so a reader created after this
        /// component still gets found.
        /// </summary>
        private void ResolveReferences()
        {
            if (lmuDataReader != null)
            {
                return;
            }

            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        /// <summary>
        /// ResolveLocationsRoot tries candidates in priority order: the central installation
        /// manager, the inspector path, the fallback path, two fixed default library paths, then a
        /// SteamLibrary folder on each drive letter C to Z. The first candidate that contains
        /// Installed\Locations wins. It returns false and clears locationsRoot when none match.
        /// </summary>
        private bool ResolveLocationsRoot()
        {
            var candidates = new List<string>();

            if (LmuInstallationManager.TryGetInstallPath(out var managerInstallPath))
            {
                candidates.Add(managerInstallPath);
            }

            if (!string.IsNullOrWhiteSpace(lmuInstallPath))
            {
                candidates.Add(lmuInstallPath);
            }

            if (!string.IsNullOrWhiteSpace(fallbackLmuInstallPath))
            {
                candidates.Add(fallbackLmuInstallPath);
            }

            candidates.Add(@"C:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate");
            candidates.Add(@"C:\Program Files\Steam\steamapps\common\Le Mans Ultimate");

            // This loop adds 24 candidates, one per drive letter from C to Z.
            for (var drive = 'C'; drive <= 'Z'; drive++)
            {
                candidates.Add($@"{drive}:\SteamLibrary\steamapps\common\Le Mans Ultimate");
            }

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var locations = Path.Combine(candidate, "Installed", "Locations");
                if (!Directory.Exists(locations))
                {
                    continue;
                }

                lmuInstallPath = candidate;
                locationsRoot = locations;

                if (enableDebugLogs)
                {
                    Debug.Log("[LmuTrackMapLoader] LMU Locations gevonden: " + locationsRoot);
                }

                return true;
            }

            locationsRoot = string.Empty;
            Debug.LogWarning("[LmuTrackMapLoader] LMU Installed\\Locations niet gevonden. Vul Lmu Install Path in de Inspector in.");
            return false;
        }

        /// <summary>
        /// When no candidate is found, DemoTrack keeps its previous value; a failed load sets it to
        /// null.
        /// </summary>
        private bool TryLoadDemoTrack()
        {
            if (string.IsNullOrWhiteSpace(demoTrackName))
            {
                return false;
            }

            var candidate = FindBestTrackCandidate(demoTrackName);
            if (candidate is null)
            {
                Debug.LogWarning("[LmuTrackMapLoader] Demo circuit niet gevonden: " + demoTrackName);
                return false;
            }

            try
            {
                DemoTrack = LoadCandidate(demoTrackName, candidate);
                DemoTrackMasFile = candidate.MasPath;
                DemoTrackAiwName = candidate.AiwFilename;

                if (enableDebugLogs)
                {
                    Debug.Log(
                        "[LmuTrackMapLoader] Edit Mode demo geladen: " + demoTrackName +
                        " | AIW=" + DemoTrackAiwName);
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[LmuTrackMapLoader] Demo map laden mislukt: " + ex.Message);
                DemoTrack = null;
                return false;
            }
        }

        /// <summary>
        /// TryLoadTrack is public and can be called directly. It reuses the resolved root and
        /// re-resolves only when the root is empty or has vanished from disk.
        /// </summary>
        public bool TryLoadTrack(string telemetryTrackName)
        {
            if (string.IsNullOrWhiteSpace(telemetryTrackName))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(locationsRoot) || !Directory.Exists(locationsRoot))
            {
                if (!ResolveLocationsRoot())
                {
                    return false;
                }
            }

            if (enableDebugLogs)
            {
                Debug.Log("[LmuTrackMapLoader] Track detectie gestart voor: " + telemetryTrackName);
            }

            var candidate = FindBestTrackCandidate(telemetryTrackName);

            // With no matching AIW, every Loaded* property is cleared so nothing from the previous
            // track is shown.
            if (candidate is null)
            {
                Debug.LogWarning("[LmuTrackMapLoader] Geen AIW gevonden voor track: " + telemetryTrackName);
                LoadedTrack = null;
                LoadedTrackName = string.Empty;
                LoadedMasFile = string.Empty;
                LoadedAiwName = string.Empty;
                return false;
            }

            try
            {
                LoadedTrack = LoadCandidate(telemetryTrackName, candidate);
                LoadedTrackName = telemetryTrackName;
                LoadedMasFile = candidate.MasPath;
                LoadedAiwName = candidate.AiwFilename;

                if (enableDebugLogs)
                {
                    Debug.Log(
                        "[LmuTrackMapLoader] Track geladen: " + telemetryTrackName +
                        " | AIW=" + LoadedAiwName +
                        " | Main=" + LoadedTrack.mainTrackPoints.Count +
                        " | Pit=" + LoadedTrack.pitLanePoints.Count +
                        " | MAS=" + LoadedMasFile);
                }

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[LmuTrackMapLoader] Laden mislukt voor " + telemetryTrackName + ": " + ex);
                // On a failed parse only LoadedTrack is cleared; LoadedTrackName, LoadedMasFile
                // and LoadedAiwName keep whatever they held before.
                LoadedTrack = null;
                return false;
            }
        }

        /// <summary>
        /// LoadCandidate throws InvalidDataException when the entry is missing or the parse is
        /// unusable, and both callers catch it. The AIW bytes are written to disk first because the
        /// parser takes a file path.
        /// </summary>
        private AiwTrackMapData LoadCandidate(string trackName, TrackCandidate candidate)
        {
            using var mas = new LmuMasReader(candidate.MasPath);
            var entry = mas.FindFile(candidate.AiwFilename);

            if (entry is null)
            {
                throw new InvalidDataException("AIW entry not found in selected MAS.");
            }

            var aiwBytes = mas.ExtractBytes(entry);
            var cachePath = WriteAiwCacheFile(trackName, candidate.AiwFilename, aiwBytes);
            var trackData = AiwTrackParser.ParseFile(cachePath);

            if (trackData is null ||
                trackData.mainTrackPoints is null ||
                trackData.mainTrackPoints.Count < 2)
            {
                throw new InvalidDataException("AIW parsed but contains no usable main track.");
            }

            // sourceFile records where the map came from as "masPath|aiwFilename".
            trackData.sourceFile = candidate.MasPath + "|" + candidate.AiwFilename;
            return trackData;
        }

        /// <summary>
        /// FindBestTrackCandidate returns the top entry of the score-sorted list, or null when
        /// nothing matched.
        /// </summary>
        private TrackCandidate FindBestTrackCandidate(string telemetryTrackName)
        {
            var candidates = FindTrackCandidates(telemetryTrackName);
            return candidates == null || candidates.Count == 0 ? null : candidates[0];
        }

        /// <summary>
        /// Each AIW entry's score is the sum of several parts. These are its location folder score,
        /// 5000 if the MAS file name starts with "layout", and the version score of the MAS's
        /// folder. The AIW name score is added, along with 2000 if the name contains "WEC" and
        /// minus 20000 if it contains "backup". For example, an exact location folder (10000) plus
        /// a layout MAS in folder "1.20" (120) plus an AIW whose name contains the track name
        /// (7000) plus WEC (2000) gives 24120.
        /// </summary>
        private List<TrackCandidate> FindTrackCandidates(string telemetryTrackName)
        {
            var normalizedTrackName = NormalizeTrackNameForMatching(telemetryTrackName);
            if (enableDebugLogs)
            {
                Debug.Log("[LmuTrackMapLoader] Canonieke tracknaam: " + normalizedTrackName);
            }

            if (string.IsNullOrWhiteSpace(normalizedTrackName))
            {
                return new List<TrackCandidate>();
            }

            // The raw telemetry name is passed here, and FindMatchingLocationDirectories
            // normalises it itself.
            var locationMatches = FindMatchingLocationDirectories(telemetryTrackName);
            if (locationMatches.Count == 0)
            {
                if (enableDebugLogs)
                {
                    Debug.LogWarning("[LmuTrackMapLoader] Geen passende Installed\\Locations-map gevonden voor: " + telemetryTrackName);
                }
                return new List<TrackCandidate>();
            }

            if (enableDebugLogs)
            {
                var debugNames = string.Join(
                    ", ",
                    locationMatches.Select(item => Path.GetFileName(item.DirectoryPath) + " (" + item.Score + ")"));
                Debug.Log("[LmuTrackMapLoader] Locatie-match voor " + telemetryTrackName + ": " + debugNames);
            }

            var results = new List<TrackCandidate>();

            foreach (var locationMatch in locationMatches)
            {
                string[] masFiles;
                try
                {
                    // The scan is recursive, so MAS files in version subfolders are included; a
                    // folder that cannot be read is skipped.
                    masFiles = Directory.GetFiles(locationMatch.DirectoryPath, "*.mas", SearchOption.AllDirectories);
                }
                catch (Exception ex)
                {
                    if (enableDebugLogs)
                    {
                        Debug.LogWarning("[LmuTrackMapLoader] Kon locatie niet scannen: " + locationMatch.DirectoryPath + " | " + ex.Message);
                    }
                    continue;
                }

                // This ordering only affects insertion order. The final stable sort uses it to
                // break ties when score and AIW name are both equal.
                foreach (var masPath in masFiles
                                          .OrderByDescending(path => IsLayoutMas(path))
                                          .ThenByDescending(GetVersionScore))
                {
                    var baseBonus = locationMatch.Score;
                    if (IsLayoutMas(masPath))
                    {
                        baseBonus += 5000;
                    }
                    baseBonus += GetVersionScore(masPath);

                    try
                    {
                        using var mas = new LmuMasReader(masPath);
                        var aiwEntries = mas.FindFilesByExtension(".AIW");

                        for (var i = 0; i < aiwEntries.Count; i++)
                        {
                            var filename = aiwEntries[i].Filename ?? string.Empty;
                            var score = baseBonus + ScoreAiwName(normalizedTrackName, filename);

                            if (filename.IndexOf("backup", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                score -= 20000;
                            }

                            if (filename.IndexOf("WEC", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                score += 2000;
                            }

                            results.Add(new TrackCandidate
                            {
                                MasPath = masPath,
                                AiwFilename = filename,
                                Score = score
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A MAS that cannot be opened or read is skipped, so one damaged archive
                        // does not stop the search.
                        if (enableDebugLogs)
                        {
                            Debug.LogWarning("[LmuTrackMapLoader] MAS overgeslagen: " + masPath + " | " + ex.Message);
                        }
                    }
                }
            }

            // The highest score comes first, with equal scores ordered by AIW name ignoring case,
            // so the pick does not depend on folder enumeration order.
            return results
                .OrderByDescending(candidate => candidate.Score)
                .ThenBy(candidate => candidate.AiwFilename, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// FindMatchingLocationDirectories keeps at most three folders, each scoring at least
        /// max(1500, best − 500). For example, a best score of 10000 keeps only folders at 9500 or
        /// more, so a 9000 match is dropped. It returns an empty list when the root cannot be
        /// enumerated.
        /// </summary>
        private List<LocationCandidate> FindMatchingLocationDirectories(string telemetryTrackName)
        {
            var results = new List<LocationCandidate>();

            string[] directories;

            try
            {
                directories = Directory.GetDirectories(locationsRoot, "*", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return results;
            }

            var normalizedTrackName = NormalizeTrackNameForMatching(telemetryTrackName);

            foreach (var directory in directories)
            {
                var name = Path.GetFileName(directory);
                var score = ScoreLocationDirectory(normalizedTrackName, name);

                if (score > 0)
                {
                    results.Add(new LocationCandidate
                    {
                        DirectoryPath = directory,
                        Score = score
                    });
                }
            }

            if (results.Count == 0)
            {
                return results;
            }

            results = results
                .OrderByDescending(item => item.Score)
                .ToList();

            var bestScore = results[0].Score;
            return results
                .Where(item => item.Score >= Math.Max(1500, bestScore - 500))
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// Scores are tiered. An exact match of the normalised name gives 10000. Containment either
        /// way with the digits removed gives 9000, provided at least 4 characters remain.
        /// Containment with digits kept gives 8500. Otherwise a shared prefix of 4 or more
        /// characters gives 300 per character. A 4-character prefix gives only 1200, below the 1500
        /// floor applied by the caller, so prefix matches need at least 5 characters to survive.
        /// </summary>
        private static int ScoreLocationDirectory(string normalizedTrackName, string directoryName)
        {
            if (string.IsNullOrWhiteSpace(normalizedTrackName) || string.IsNullOrWhiteSpace(directoryName))
            {
                return 0;
            }

            var cleaned = NormalizeName(directoryName);
            var stripped = new string(cleaned.Where(c => !char.IsDigit(c)).ToArray());

            if (string.Equals(normalizedTrackName, cleaned, StringComparison.Ordinal))
            {
                return 10000;
            }

            if (!string.IsNullOrWhiteSpace(stripped) && stripped.Length >= 4)
            {
                if (normalizedTrackName.Contains(stripped) || stripped.Contains(normalizedTrackName))
                {
                    return 9000;
                }
            }

            if (normalizedTrackName.Contains(cleaned) || cleaned.Contains(normalizedTrackName))
            {
                return 8500;
            }

            var common = CommonPrefixLength(normalizedTrackName, stripped);
            if (common >= 4)
            {
                return common * 300;
            }

            return 0;
        }

        /// <summary>
        /// The test is on the file name alone, ignoring case, so "Layout_x.mas" and "LAYOUT.mas"
        /// both count.
        /// </summary>
        private static bool IsLayoutMas(string masPath)
        {
            var filename = Path.GetFileName(masPath);
            return !string.IsNullOrWhiteSpace(filename) &&
                   filename.StartsWith("layout", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The score comes from the name of the folder that directly contains the MAS, capped at
        /// 999 and 0 when the name is not numeric. For example, "1.20" parses as a Version and
        /// gives 1*100+20 = 120, while "1.2" gives 102. A single number such as "3" fails Version
        /// parsing but parses as a double, giving 300.
        /// </summary>
        private static int GetVersionScore(string masPath)
        {
            var directory = Path.GetDirectoryName(masPath);
            if (string.IsNullOrWhiteSpace(directory))
            {
                return 0;
            }

            var versionFolder = Path.GetFileName(directory);

            if (Version.TryParse(versionFolder, out var version))
            {
                return Math.Min(999, version.Major * 100 + version.Minor);
            }

            if (double.TryParse(
                    versionFolder,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var dotted))
            {
                return Math.Min(999, (int)Math.Round(dotted * 100.0));
            }

            return 0;
        }

        /// <summary>
        /// Scores are 10000 for an exact normalised match and 7000 for containment either way.
        /// Otherwise the score is 150 per shared leading character, so unrelated names can still
        /// score above zero.
        /// </summary>
        private static int ScoreAiwName(string normalizedTrackName, string aiwFilename)
        {
            var aiw = NormalizeName(Path.GetFileNameWithoutExtension(aiwFilename));

            if (string.IsNullOrWhiteSpace(aiw))
            {
                return 0;
            }

            if (string.Equals(normalizedTrackName, aiw, StringComparison.Ordinal))
            {
                return 10000;
            }

            if (aiw.Contains(normalizedTrackName) || normalizedTrackName.Contains(aiw))
            {
                return 7000;
            }

            return CommonPrefixLength(normalizedTrackName, aiw) * 150;
        }

        private static int ScoreContainer(string normalizedTrackName, string masPath)
        {
            var container = NormalizeName(masPath);
            if (container.Contains(normalizedTrackName))
            {
                return 4000;
            }

            var directory = Path.GetDirectoryName(masPath);
            var parent = string.IsNullOrWhiteSpace(directory) ? string.Empty : Path.GetDirectoryName(directory);
            var parentName = NormalizeName(string.IsNullOrWhiteSpace(parent) ? string.Empty : Path.GetFileName(parent));

            return CommonPrefixLength(normalizedTrackName, parentName) * 100;
        }

        /// <summary>
        /// The raw value is checked first, ignoring case, for "Pace" or "Interlagos". After that,
        /// alias fragments are tested against the normalised name in order, and the first hit
        /// returns its canonical token. A name matching no alias is returned normalised and
        /// unchanged.
        /// </summary>
        private static string NormalizeTrackNameForMatching(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                if (value.IndexOf("Pace", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    value.IndexOf("Interlagos", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "INTERLAGOS";
                }
            }

            var normalized = NormalizeName(value);
            if (normalized.Contains("ENZOEDINOFERRARI") || normalized.Contains("AUTODROMOIMOLA"))
            {
                return "IMOLA";
            }
            if (normalized.Contains("JOSECARLOSPACE") || normalized.Contains("CARLOSPACE") || normalized.Contains("AUTODROMOINTERLAGOS"))
            {
                return "INTERLAGOS";
            }
            if (normalized.Contains("DELASARTHE") || normalized.Contains("24HEURESDUMANS") || normalized.Contains("24HOURSOFLEMANS"))
            {
                return "LEMANS";
            }
            if (normalized.Contains("ALGARVE"))
            {
                return "PORTIMAO";
            }
            if (normalized.Contains("LUSAIL") || normalized.Contains("LOSAIL"))
            {
                return "QATAR";
            }
            if (normalized.Contains("CIRCUITOFTHEAMERICAS") || normalized.Contains("CIRCUITOFAMERICAS"))
            {
                return "COTA";
            }
            if (normalized.Contains("BAHRAIN"))
            {
                return "BAHRAIN";
            }
            if (normalized.Contains("BARCELONA"))
            {
                return "BARCELONA";
            }
            if (normalized.Contains("DAYTONA"))
            {
                return "DAYTONA";
            }
            if (normalized.Contains("FUJI"))
            {
                return "FUJI";
            }
            if (normalized.Contains("LAGUNASECA"))
            {
                return "LAGUNASECA";
            }
            if (normalized.Contains("MONZA"))
            {
                return "MONZA";
            }
            if (normalized.Contains("PAULRICARD"))
            {
                return "PAULRICARD";
            }
            if (normalized.Contains("SEBRING"))
            {
                return "SEBRING";
            }
            if (normalized.Contains("SILVERSTONE"))
            {
                return "SILVERSTONE";
            }
            if (normalized.Contains("SPAFRANCORCHAMPS"))
            {
                return "SPA";
            }
            return normalized;
        }

        /// <summary>
        /// The comparison is ordinal and stops at the first mismatch. For example, "MONZA" and
        /// "MONACO" share "MON", giving 3.
        /// </summary>
        private static int CommonPrefixLength(string a, string b)
        {
            var length = Math.Min(a.Length, b.Length);
            var count = 0;

            for (var i = 0; i < length; i++)
            {
                if (a[i] != b[i])
                {
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// The file goes to persistentDataPath/TrackMapCache as "&lt;track&gt;_&lt;aiw&gt;.AIW".
        /// For example, track "Monza" with "MonzaWEC.AIW" gives Monza_MonzaWEC.AIW, and the file is
        /// overwritten on each load of the same pair.
        /// </summary>
        private static string WriteAiwCacheFile(string trackName, string aiwFilename, byte[] data)
        {
            var directory = Path.Combine(Application.persistentDataPath, "TrackMapCache");
            Directory.CreateDirectory(directory);

            var safeTrack = MakeSafeFileName(trackName);
            var safeAiw = MakeSafeFileName(Path.GetFileNameWithoutExtension(aiwFilename));
            var path = Path.Combine(directory, safeTrack + "_" + safeAiw + ".AIW");

            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Characters invalid in file names on the current platform become '_', and a blank value
        /// becomes "Track", so the cache file name is never empty.
        /// </summary>
        private static string MakeSafeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Track";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var chars = value.ToCharArray();

            for (var i = 0; i < chars.Length; i++)
            {
                if (invalid.Contains(chars[i]))
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// LocationCandidate pairs a top-level location folder with its ScoreLocationDirectory
        /// score, which is always positive for kept entries.
        /// </summary>
        private sealed class LocationCandidate
        {
            public string DirectoryPath;
            public int Score;
        }

        /// <summary>
        /// TrackCandidate identifies one AIW entry inside one MAS archive, together with its
        /// combined ranking score.
        /// </summary>
        private sealed class TrackCandidate
        {
            public string MasPath;
            public string AiwFilename;
            public int Score;
        }
    }
}
