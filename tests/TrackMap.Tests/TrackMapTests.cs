/*
 * Tests the track map path: finding track folders in a temporary simulator install, reading MAS
 * archives with stored and compressed entries, and parsing AIW waypoint files into main track and
 * pit lane points. LmuTrackMapLoader first shows a demo track and switches to the live one once
 * replayed telemetry names a track, caching the extracted AIW text under the app's data path.
 * TrackMapDebugLoader logs a summary of one AIW file. Theories cover telemetry names that differ
 * from folder names and the branch and bitfield rules that sort waypoints.
 */
using System.IO;
using System.Reflection;
using System.Text;
using HyperLap.Overlay.TrackMap;
using UnityEngine;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The simulator's install folder and the track map read from its archives.</summary>
    public class TrackMapTests
    {
        [Fact]
        public void LoaderShowsTheDemoTrackThenTheLiveTrackOfTheReplay()
        {
            using (var lmu = new LmuFolder())
            using (var app = new AppHarness())
            {
                // Track returns the archive path it wrote; the loader's sourceFile is that path, a
                // bar and the AIW entry name.
                string monza = lmu.Track("Monza", "1.02/layout_monza.mas", "MonzaWEC.AIW");
                // This archive stores its AIW entry compressed, so the live load also goes through
                // decompression.
                string sebring = lmu.Track("Sebring", "1.0/Sebring.mas", "SebringWEC.AIW", compress: true);
                app.Load("Dashboard");
                app.Frames(1);
                var loader = UnityEngine.Object.FindFirstObjectByType<LmuTrackMapLoader>();
                Assert.True(app.Logged("[LmuTrackMapLoader] Edit Mode demo geladen: Monza | AIW=MonzaWEC.AIW"));
                // Before any telemetry the display track is the demo instance itself, not a copy.
                Assert.Same(loader.DemoTrack, loader.DisplayTrack);
                Assert.Equal(monza + "|MonzaWEC.AIW", loader.DisplayTrack.sourceFile);

                app.Replay("time,c0.id,c0.isPlayer,t.trackName", "0,3,1,Sebring International Raceway");
                // The live load completes over frames, so the test pumps frames until HasLiveTrack
                // turns true instead of asserting right after the replay.
                app.Until(() => loader.HasLiveTrack);
                Assert.True(app.Logged("[LmuTrackMapLoader] Track geladen: Sebring International Raceway | AIW=SebringWEC.AIW | Main=3 | Pit=1 | MAS=" + sebring));
                Assert.Equal(3, loader.DisplayTrack.mainTrackPoints.Count);
                Assert.Equal(sebring + "|SebringWEC.AIW", loader.DisplayTrack.sourceFile);
                // The cache file is named after the track and the AIW entry, joined by an
                // underscore, and holds the decompressed AIW text unchanged.
                Assert.Equal(LmuFolder.Aiw, File.ReadAllText(Path.Combine(app.DataPath, "TrackMapCache", "Sebring International Raceway_SebringWEC.AIW")));
            }
        }

        [Fact]
        public void DebugLoaderLogsTheSummaryOfAnAiwFile()
        {
            using (var app = new AppHarness())
            {
                string aiw = Path.Combine(app.DataPath, "MonzaWEC.AIW");
                File.WriteAllText(aiw, LmuFolder.Aiw);
                var debug = new GameObject("Debug").AddComponent<TrackMapDebugLoader>();
                // aiwFilePath is a private instance field, so reflection sets it before the frame
                // that produces the summary.
                typeof(TrackMapDebugLoader).GetField("aiwFilePath", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(debug, aiw);
                app.Frames(1);

                // LmuFolder.Aiw declares four waypoints, three on the main track and one in the
                // pit lane, the same Main=3 and Pit=1 the live load logs.
                foreach (string line in new[]
                {
                    "[TrackMap] File: " + aiw, "[TrackMap] Declared waypoints: 4", "[TrackMap] Parsed waypoints: 4",
                    "[TrackMap] Main track points: 3", "[TrackMap] Pit lane points: 1", "[TrackMap] Lap length: 5793.5 m",
                    "[TrackMap Point] ID=1 | X=100.50 | Y=1.00 | Z=50.25 | LapDist=112.3 | Branch=0 | Next=0",
                    "[TrackMap Pit] First pit point: ID=3 | X=50.00 | Z=-10.00 | Branch=1",
                })
                {
                    Assert.Contains(line, app.Log);
                }
            }
        }

        [Theory]
        [InlineData("Autodromo Internazionale Enzo e Dino Ferrari", "Imola")]
        [InlineData("Autódromo José Carlos Pace", "Interlagos")]
        [InlineData("Circuit de la Sarthe", "LeMans24")]
        [InlineData("Lusail International Circuit", "Qatar")]
        [InlineData("Circuit de Spa-Francorchamps", "Spa1")]
        [InlineData("Portimao Circuit", "PortimaoLayout")]
        [InlineData("Nordschleife", null)]
        public void TrackNamesFindTheirLocationFolder(string telemetryName, string folder)
        {
            using (var lmu = new LmuFolder())
            using (var app = new AppHarness())
            {
                // Monza is created too but is the expected folder of no row, and no folder exists
                // for the last name, so that row expects TryLoadTrack to fail.
                foreach (string location in new[] { "Imola", "Interlagos", "LeMans24", "Qatar", "Spa1", "PortimaoLayout", "Monza" })
                {
                    lmu.Track(location, location + ".mas", location + ".AIW");
                }
                app.Load("Dashboard");
                app.Frames(1);
                var loader = UnityEngine.Object.FindFirstObjectByType<LmuTrackMapLoader>();

                Assert.Equal(folder != null, loader.TryLoadTrack(telemetryName));
                // LoadedMasFile lies inside its location folder, so its parent directory's name is
                // the folder that matched; after a failed load it is empty and compared as an
                // empty string.
                Assert.Equal(folder ?? "", loader.LoadedMasFile == "" ? "" : Path.GetFileName(Path.GetDirectoryName(loader.LoadedMasFile)));
            }
        }

        [Fact]
        public void MasReaderExtractsStoredAndCompressedEntries()
        {
            string path = Path.GetTempFileName();
            byte[] stored = Encoding.ASCII.GetBytes("stored entry");
            byte[] packed = Encoding.ASCII.GetBytes(LmuFolder.Aiw);
            // Each tuple is an entry name, its bytes and whether it is stored compressed.
            LmuFolder.WriteMas(path, ("notes.txt", stored, false), ("Track.AIW", packed, true));

            using (var mas = new LmuMasReader(path))
            {
                Assert.Equal(new[] { "notes.txt", "Track.AIW" }, new[] { mas.Files[0].Filename, mas.Files[1].Filename });
                Assert.False(mas.Files[0].IsCompressed);
                Assert.True(mas.Files[1].IsCompressed);
                // FindFile matches names regardless of case, and FindFilesByExtension takes the
                // extension without a dot, also regardless of case.
                Assert.Equal(stored, mas.ExtractBytes(mas.FindFile("NOTES.TXT")));
                Assert.Equal(packed, mas.ExtractBytes(Assert.Single(mas.FindFilesByExtension("aiw"))));
            }
            File.Delete(path);
        }

        [Theory]
        [InlineData("pitlanes=1", 0, 0, true, false)]
        [InlineData("pitlanes=1", 1, 0, false, true)]
        [InlineData("pitlanes=1", 2, 0, false, false)]
        [InlineData("pitlanes=2", 2, 0, false, true)]
        [InlineData("pitlanes=1", 0, 1, false, false)]
        public void AiwWaypointsAreMainTrackOrPitLaneByBranchAndBitfields(string pitlanes, int branch, int bitfields, bool main, bool pit)
        {
            string path = Path.GetTempFileName();
            // Each file holds one waypoint: pitlanes gives the pit lane count, wp_pos its
            // coordinates and wp_branchID its branch first. By the rows, branch 0 with zero
            // bitfields is main track, branch 1 or 2 is pit lane only when pitlanes reaches it,
            // and bitfields 1 puts a branch 0 point on neither.
            File.WriteAllText(path, pitlanes + "\nwp_pos=(1.5,2,3)\nwp_bitfields=(" + bitfields + ")\nwp_branchID=(" + branch + ", 0)\n");

            var point = Assert.Single(AiwTrackParser.ParseFile(path).waypoints);
            Assert.Equal((main, pit), (point.isMainTrack, point.isPitLane));
            // The middle value of wp_pos is y; the map keeps x and z, so (1.5,2,3) gives x 1.5 and
            // z 3.
            Assert.Equal((1.5f, 3f), (point.x, point.z));
            File.Delete(path);
        }
    }
}
