// Stand-in for the racing simulator: replays a recording into the two shared-memory maps the app
// reads ($rFactor2SMMP_Telemetry$, $rFactor2SMMP_Scoring$), at the simulator's offsets, inside the
// player's process (Mono serves named maps only within one process).
//
// A recording is plain text. Blank lines and lines starting with # are skipped. The first line
// names the columns, comma-separated; each further line is one moment. `time` (seconds from the
// start of the replay) comes first. An empty cell keeps the value from the rows before it; every
// value holds until a later row changes it. Column names are `s.FIELD` (session), `cN.FIELD` (car
// N of the scoring list, N from 0), `t.FIELD` (the player's telemetry) and `fl.`/`fr.`/`rl.`/`rr.`
// FIELD (the player's wheels); the fields are listed in the tables below, in the simulator's own
// units (m, m/s, kPa, Kelvin, seconds).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;

namespace Simulator
{
    public sealed class Replay : IDisposable
    {
        private enum Kind { Int32, Int16, Byte, Double, Single, Text, Double3, Bytes }

        private const int ScoringInfo = 12;
        private const int ScoringVehicles = 560;
        private const int ScoringVehicleSize = 584;
        private const int MaxScoringVehicles = 128;
        private const int TelemetryVehicle = 16;
        private const int TelemetryVehicleSize = 1888;
        private const int MaxTelemetryVehicles = 64;
        private const int Wheels = 848;
        private const int WheelSize = 260;

        private static readonly Dictionary<string, (int offset, Kind kind, int length)> SessionFields = new Dictionary<string, (int, Kind, int)>
        {
            ["session"] = (64, Kind.Int32, 0), ["currentET"] = (68, Kind.Double, 0), ["endET"] = (76, Kind.Double, 0),
            ["maxLaps"] = (84, Kind.Int32, 0), ["trackLength"] = (88, Kind.Double, 0), ["numVehicles"] = (104, Kind.Int32, 0),
            ["gamePhase"] = (108, Kind.Byte, 0), ["yellowFlagState"] = (109, Kind.Byte, 0), ["sectorFlag1"] = (110, Kind.Byte, 0),
            ["sectorFlag2"] = (111, Kind.Byte, 0), ["sectorFlag3"] = (112, Kind.Byte, 0), ["startLight"] = (113, Kind.Byte, 0),
            ["numRedLights"] = (114, Kind.Byte, 0), ["inRealtime"] = (115, Kind.Byte, 0), ["darkCloud"] = (212, Kind.Double, 0),
            ["raining"] = (220, Kind.Double, 0), ["ambientTemp"] = (228, Kind.Double, 0), ["trackTemp"] = (236, Kind.Double, 0),
            ["minPathWetness"] = (268, Kind.Double, 0), ["maxPathWetness"] = (276, Kind.Double, 0), ["avgPathWetness"] = (332, Kind.Double, 0),
        };

        private static readonly Dictionary<string, (int offset, Kind kind, int length)> CarFields = new Dictionary<string, (int, Kind, int)>
        {
            ["id"] = (0, Kind.Int32, 0), ["totalLaps"] = (100, Kind.Int16, 0), ["sector"] = (102, Kind.Byte, 0),
            ["finishStatus"] = (103, Kind.Byte, 0), ["lapDist"] = (104, Kind.Double, 0), ["pathLateral"] = (112, Kind.Double, 0),
            ["bestLapTime"] = (144, Kind.Double, 0), ["lastSector1"] = (152, Kind.Double, 0), ["lastSector2"] = (160, Kind.Double, 0),
            ["lastLapTime"] = (168, Kind.Double, 0), ["curSector1"] = (176, Kind.Double, 0), ["curSector2"] = (184, Kind.Double, 0),
            ["numPenalties"] = (194, Kind.Int16, 0), ["isPlayer"] = (196, Kind.Byte, 0), ["inPits"] = (198, Kind.Byte, 0),
            ["place"] = (199, Kind.Byte, 0), ["vehicleClass"] = (200, Kind.Text, 32), ["timeBehindNext"] = (232, Kind.Double, 0),
            ["lapsBehindNext"] = (240, Kind.Int32, 0), ["timeBehindLeader"] = (244, Kind.Double, 0), ["lapsBehindLeader"] = (252, Kind.Int32, 0),
            ["pos"] = (264, Kind.Double3, 0), ["vel"] = (288, Kind.Double3, 0), ["right"] = (336, Kind.Double3, 0),
            ["ori"] = (384, Kind.Double3, 0), ["pitState"] = (457, Kind.Byte, 0), ["countLapFlag"] = (506, Kind.Byte, 0),
        };

        private static readonly Dictionary<string, (int offset, Kind kind, int length)> TelemetryFields = new Dictionary<string, (int, Kind, int)>
        {
            ["id"] = (0, Kind.Int32, 0), ["lapNumber"] = (20, Kind.Int32, 0), ["vehicleName"] = (32, Kind.Text, 64),
            ["trackName"] = (96, Kind.Text, 64), ["vel"] = (184, Kind.Double3, 0), ["accel"] = (208, Kind.Double3, 0),
            ["ori"] = (280, Kind.Double3, 0), ["gear"] = (352, Kind.Int32, 0), ["rpm"] = (356, Kind.Double, 0),
            ["waterTemp"] = (364, Kind.Double, 0), ["oilTemp"] = (372, Kind.Double, 0), ["throttle"] = (388, Kind.Double, 0),
            ["brake"] = (396, Kind.Double, 0), ["steering"] = (404, Kind.Double, 0), ["clutch"] = (412, Kind.Double, 0),
            ["fuel"] = (524, Kind.Double, 0), ["maxRpm"] = (532, Kind.Double, 0), ["scheduledStops"] = (540, Kind.Byte, 0),
            ["overheating"] = (541, Kind.Byte, 0), ["detached"] = (542, Kind.Byte, 0), ["headlights"] = (543, Kind.Byte, 0),
            ["dentSeverity"] = (544, Kind.Bytes, 8), ["lastImpactMagnitude"] = (560, Kind.Double, 0), ["currentSector"] = (600, Kind.Int32, 0),
            ["fuelCapacity"] = (608, Kind.Double, 0), ["frontCompound"] = (620, Kind.Text, 18), ["rearCompound"] = (638, Kind.Text, 18),
            ["rearBrakeBias"] = (664, Kind.Double, 0), ["turboBoostPressure"] = (672, Kind.Double, 0), ["batteryChargeFraction"] = (704, Kind.Double, 0),
            ["regen"] = (768, Kind.Single, 0), ["soc"] = (772, Kind.Single, 0), ["virtualEnergy"] = (776, Kind.Single, 0),
            ["timeGapCarAhead"] = (780, Kind.Single, 0), ["timeGapCarBehind"] = (784, Kind.Single, 0),
            ["timeGapPlaceAhead"] = (788, Kind.Single, 0), ["timeGapPlaceBehind"] = (792, Kind.Single, 0),
        };

        private static readonly Dictionary<string, (int offset, Kind kind, int length)> WheelFields = new Dictionary<string, (int, Kind, int)>
        {
            ["suspensionDeflection"] = (0, Kind.Double, 0), ["rideHeight"] = (8, Kind.Double, 0), ["suspensionForce"] = (16, Kind.Double, 0),
            ["brakeTemp"] = (24, Kind.Double, 0), ["brakePressure"] = (32, Kind.Double, 0), ["rotation"] = (40, Kind.Double, 0),
            ["patchVelocity"] = (56, Kind.Double, 0), ["groundVelocity"] = (72, Kind.Double, 0), ["camber"] = (80, Kind.Double, 0),
            ["load"] = (104, Kind.Double, 0), ["pressure"] = (120, Kind.Double, 0), ["surfaceTemp"] = (128, Kind.Double3, 0),
            ["wear"] = (152, Kind.Double, 0), ["surfaceType"] = (176, Kind.Byte, 0), ["flat"] = (177, Kind.Byte, 0),
            ["detached"] = (178, Kind.Byte, 0), ["carcassTemp"] = (204, Kind.Double, 0), ["innerLayerTemp"] = (212, Kind.Double3, 0),
        };

        private static readonly string[] WheelNames = { "fl", "fr", "rl", "rr" };

        private readonly string[] columns;
        private readonly List<(double time, string[] cells)> rows = new List<(double, string[])>();
        private readonly Dictionary<string, string> state = new Dictionary<string, string>();
        private readonly MemoryMappedFile telemetryMap;
        private readonly MemoryMappedFile scoringMap;
        private readonly MemoryMappedViewAccessor telemetry;
        private readonly MemoryMappedViewAccessor scoring;
        private int nextRow;
        private int version;

        /// <summary>Reads the recording and creates the two maps.</summary>
        public Replay(string path) : this(File.ReadAllLines(path)) { }

        public Replay(IEnumerable<string> lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] cells = line.Split(',').Select(c => c.Trim()).ToArray();
                if (columns == null)
                {
                    columns = cells;
                    foreach (string column in columns.Skip(1)) Field(column);
                    continue;
                }
                rows.Add((double.Parse(cells[0], CultureInfo.InvariantCulture), cells));
            }
            if (columns == null || columns[0] != "time") throw new FormatException("A recording starts with a header row whose first column is time.");

            telemetryMap = MemoryMappedFile.CreateNew("$rFactor2SMMP_Telemetry$", TelemetryVehicle + MaxTelemetryVehicles * TelemetryVehicleSize);
            scoringMap = MemoryMappedFile.CreateNew("$rFactor2SMMP_Scoring$", ScoringVehicles + MaxScoringVehicles * ScoringVehicleSize);
            telemetry = telemetryMap.CreateViewAccessor();
            scoring = scoringMap.CreateViewAccessor();
        }

        /// <summary>Writes the state at this moment of the replay and bumps the scoring version.</summary>
        public void Update(double seconds)
        {
            while (nextRow < rows.Count && rows[nextRow].time <= seconds)
            {
                string[] cells = rows[nextRow++].cells;
                for (int i = 1; i < cells.Length && i < columns.Length; i++)
                {
                    if (cells[i].Length > 0) state[columns[i]] = cells[i];
                }
            }

            int cars = state.Keys.Where(k => k.StartsWith("c")).Select(k => int.Parse(k.Substring(1, k.IndexOf('.') - 1)) + 1).DefaultIfEmpty(0).Max();
            Write(scoring, ScoringInfo + SessionFields["numVehicles"].offset, Kind.Int32, 0, cars.ToString(CultureInfo.InvariantCulture));
            Write(scoring, ScoringInfo + SessionFields["currentET"].offset, Kind.Double, 0, seconds.ToString("R", CultureInfo.InvariantCulture));
            string playerId = Enumerable.Range(0, cars).Where(i => Value("c" + i + ".isPlayer") == "1").Select(i => Value("c" + i + ".id")).FirstOrDefault() ?? "0";
            telemetry.Write(12, 1);
            Write(telemetry, TelemetryVehicle, Kind.Int32, 0, playerId);

            foreach (var pair in state)
            {
                var (offset, kind, length) = Field(pair.Key);
                bool inScoring = pair.Key.StartsWith("s.") || pair.Key.StartsWith("c");
                Write(inScoring ? scoring : telemetry, offset, kind, length, pair.Value);
            }

            // Both counters get the same new value after every field is written, and the telemetry
            // map's counters are never set; the simulator's shared-memory plugin raises the begin
            // counter before copying a buffer and the end counter after, on the telemetry map as
            // well.
            version++;
            scoring.Write(0, version);
            scoring.Write(4, version);
        }

        public void Dispose()
        {
            telemetry.Dispose();
            scoring.Dispose();
            telemetryMap.Dispose();
            scoringMap.Dispose();
        }

        private string Value(string column) => state.TryGetValue(column, out string value) ? value : null;

        /// <summary>Where a column's value lies in its map (absolute offset), and how it is written.</summary>
        private static (int offset, Kind kind, int length) Field(string column)
        {
            int dot = column.IndexOf('.');
            string group = dot > 0 ? column.Substring(0, dot) : "";
            string name = column.Substring(dot + 1);
            (int offset, Kind kind, int length) field;
            if (group == "s" && SessionFields.TryGetValue(name, out field)) return (ScoringInfo + field.offset, field.kind, field.length);
            if (group == "t" && TelemetryFields.TryGetValue(name, out field)) return (TelemetryVehicle + field.offset, field.kind, field.length);
            int wheel = Array.IndexOf(WheelNames, group);
            if (wheel >= 0 && WheelFields.TryGetValue(name, out field)) return (TelemetryVehicle + Wheels + wheel * WheelSize + field.offset, field.kind, field.length);
            if (group.Length > 1 && group[0] == 'c' && int.TryParse(group.Substring(1), out int car) && car < MaxScoringVehicles && CarFields.TryGetValue(name, out field))
            {
                return (ScoringVehicles + car * ScoringVehicleSize + field.offset, field.kind, field.length);
            }
            throw new FormatException("Unknown recording column: " + column);
        }

        /// <summary>Text is written NUL-padded; a vector or a dent list is written from space-separated values.</summary>
        private static void Write(MemoryMappedViewAccessor map, long offset, Kind kind, int length, string value)
        {
            double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);
            switch (kind)
            {
                case Kind.Int32: map.Write(offset, (int)Number(value)); break;
                case Kind.Int16: map.Write(offset, (short)Number(value)); break;
                case Kind.Byte: map.Write(offset, unchecked((byte)(sbyte)Number(value))); break;
                case Kind.Double: map.Write(offset, Number(value)); break;
                case Kind.Single: map.Write(offset, (float)Number(value)); break;
                case Kind.Text:
                    byte[] text = new byte[length];
                    byte[] ascii = Encoding.ASCII.GetBytes(value);
                    Array.Copy(ascii, text, Math.Min(ascii.Length, length - 1));
                    map.WriteArray(offset, text, 0, length);
                    break;
                case Kind.Double3:
                case Kind.Bytes:
                    string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (kind == Kind.Double3) map.Write(offset + i * 8, Number(parts[i]));
                        else map.Write(offset + i, (byte)Number(parts[i]));
                    }
                    break;
            }
        }
    }
}
