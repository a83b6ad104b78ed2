using System.IO;
using System.Linq;
using System.Text.Json;
using HyperLapsOverlay.Models;
using UnityEngine;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The app's side of the overlay: its process, its command pipe and its telemetry pipe.</summary>
    public class OverlayTests
    {
        [Fact]
        public void EnabledOverlayIsStartedWhereTheAppLooksAndStoppedOnQuit()
        {
            using (var app = new AppHarness())
            {
                OverlaySettings.Enabled = true;
                app.Load("Dashboard");
                app.Frames(1);
                Assert.Contains("[OverlayProcess] Overlay executable not found: " + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, @"Overlay\HyperLapsOverlay.exe"), app.Log);

                using (var overlay = new FakeOverlay())
                {
                    app.Until(() => overlay.Running);
                    Assert.Contains("[OverlayProcess] Resolved overlay executable: " + FakeOverlay.Exe, app.Log);
                    Assert.Contains("[OverlayProcess] Overlay started.", app.Log);

                    var manager = Object.FindFirstObjectByType<OverlayProcessManager>();
                    manager.SetOverlayEnabled(false);
                    app.Frames(60);
                    Assert.True(overlay.Running);

                    Application.Quit();
                    Assert.Contains("[OverlayProcess] Overlay stopped.", app.Log);
                    Assert.False(overlay.Running);
                }
            }
        }

        [Fact]
        public void EditModeAndResetAreSentOverTheCommandPipe()
        {
            using (var overlay = new FakeOverlay())
            using (var app = new AppHarness())
            using (var pipe = new PipeLines("HyperLapOverlayCommandPipe"))
            {
                OverlaySettings.Enabled = true;
                app.Load("Dashboard");
                app.Until(() => overlay.Running);
                var manager = Object.FindFirstObjectByType<OverlayProcessManager>();

                Assert.True(manager.ToggleEditMode());
                Assert.False(manager.ToggleEditMode());
                manager.ResetOverlayLayout();

                app.Until(() => pipe.Lines.Count == 3);
                Assert.Equal(new[] { "ENTER_EDIT_MODE", "EXIT_EDIT_MODE", "RESET_LAYOUT" }, pipe.Lines);
            }
        }

        [Fact]
        public void OverlayReceivesTheReplayTheTrackAndItsSettings()
        {
            using (var lmu = new LmuFolder())
            using (var app = new AppHarness())
            using (var pipe = new PipeLines("HyperLapTelemetryPipe"))
            {
                lmu.Track("Monza", "layout.mas", "MonzaWEC.AIW");
                OverlaySettings.Opacity = 0.5f;
                OverlaySettings.SpeedEnabled = false;
                app.Replay(
                    "time,c0.id,c0.isPlayer,c0.place,c0.vehicleClass,c0.pos,c1.id,c1.place,c1.vehicleClass,c1.pos,c1.vel,c1.inPits," +
                    "t.gear,t.rpm,t.maxRpm,t.vel,t.throttle,t.brake,t.clutch,t.steering,t.frontCompound,fl.pressure,fl.carcassTemp,rr.pressure,rr.carcassTemp",
                    "0,3,1,2,Hypercar,10 0 20,8,1,LMP2,-5 0 7,0 0 10,1,4,7200,8000,0 0 50,0.75,0.25,0,-0.5,Medium,200,363.15,180,353.15");
                app.Load("Dashboard");
                app.Until(() => pipe.Lines.Any(l => l.Contains("\"trackGeometryIncluded\":true")) && pipe.Lines.Last().Contains("\"sessionActive\":true"));

                var packet = JsonSerializer.Deserialize<OverlayTelemetryData>(pipe.Lines.Last());
                var geometry = JsonSerializer.Deserialize<OverlayTelemetryData>(pipe.Lines.First(l => l.Contains("\"trackGeometryIncluded\":true")));
                Assert.True(packet.TyresAvailable && packet.TrackMapAvailable);
                Assert.False(packet.OverlayEnabled || packet.SpeedEnabled);
                Assert.True(packet.PedalsEnabled && packet.SteeringEnabled && packet.GearRpmEnabled && packet.TyresEnabled);
                Assert.Equal((0.5f, 1f), (packet.OverlayOpacity, packet.OverlayScale));
                Assert.Equal((180f, 7200f, 8000, 4, "4"), (packet.SpeedKmh, packet.Rpm, packet.MaxRpm, packet.Gear, packet.GearText));
                Assert.Equal((0.75f, 0.25f, 0f, -0.5f), (packet.Throttle, packet.Brake, packet.Clutch, packet.Steering));
                Assert.Equal(90f, packet.TyreFlTempC, 3);
                Assert.Equal(80f, packet.TyreRrTempC, 3);
                Assert.Equal(29.008f, packet.TyreFlPressurePsi, 3);
                Assert.Equal(26.107f, packet.TyreRrPressurePsi, 3);
                Assert.Equal("Medium", packet.FrontTyreCompound);
                Assert.Equal(new[] { (0f, 0f), (100.5f, 50.25f), (200f, 0f) }, geometry.TrackMainPoints.Select(p => (p.X, p.Z)));
                Assert.Equal((50f, -10f), (geometry.TrackPitPoints.Single().X, geometry.TrackPitPoints.Single().Z));
                Assert.Equal(
                    new[] { "3 10 20 2 True Hypercar False 0", "8 -5 7 1 False LMP2 True 36" },
                    packet.TrackVehicles.Select(v => $"{v.Id} {v.X} {v.Z} {v.Position} {v.IsPlayer} {v.VehicleClass} {v.InPits} {v.SpeedKmh}"));
            }
        }

        [Theory]
        [InlineData(-1, "R")]
        [InlineData(0, "N")]
        public void PacketWritesIntegerFieldsAsIntegersAndNamesReverseAndNeutral(int gear, string text)
        {
            using (var app = new AppHarness())
            using (var pipe = new PipeLines("HyperLapTelemetryPipe"))
            {
                app.Replay("time,c0.id,c0.isPlayer,t.gear", $"0,12,1,{gear}");
                app.Load("Dashboard");
                app.Until(() => pipe.Lines.Count > 0 && pipe.Lines.Last().Contains("\"sessionActive\":true"));

                Assert.Contains($"\"gearText\":\"{text}\"", pipe.Lines.Last());
            }
        }
    }
}
