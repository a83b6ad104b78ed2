/*
 * Tests the radio calls and opponent classification built from two-car recordings replayed into
 * the Dashboard scene. Dashboard sets the recording before loading the scene and hands the harness
 * to the test, which disposes it. Race fills one TwoCars row from each car's class, place, total
 * laps and lap distance plus a shared time gap. Tests then advance time with RunTo or Frames and
 * compare the radio lines, or the single opponent that RaceContextController reports.
 */
using System;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>Multiclass traffic and battle radio on the Dashboard, from recordings of two cars.</summary>
    public class TrafficAndBattleTests
    {
        /// <summary>
        /// This column order is how Race's row is read: session 10, game phase 5 and a 5000 m lap,
        /// then id 1, the player flag, the player's four fields and gap, then id 2, the other car's
        /// four fields and gap.
        /// </summary>
        private const string TwoCars = "time,s.session,s.gamePhase,s.trackLength,c0.id,c0.isPlayer,c0.vehicleClass,c0.place,c0.totalLaps,c0.lapDist,c0.timeBehindNext,c1.id,c1.vehicleClass,c1.place,c1.totalLaps,c1.lapDist,c1.timeBehindNext";

        private static AppHarness Dashboard(params string[] recording)
        {
            var app = new AppHarness();
            app.Replay(recording);
            app.Load("Dashboard");
            return app;
        }

        /// <summary>Player and the other car as "class,place,totalLaps,lapDist", in a race at green.</summary>
        private static AppHarness Race(string player, string other, string timeBehindNext = "30") =>
            Dashboard(TwoCars, $"0,10,5,5000,1,1,{player},{timeBehindNext},2,{other},{timeBehindNext}");

        [Fact]
        public void FasterClassClosingFromBehindIsCalledThenPassingThenClear()
        {
            // The Hypercar starts 40 m behind the player's 1000 m, at 70 m/s against 50 (40 m at
            // 70 m/s is about 0.57 s, called as 0.6); at t=2 it is 3 m ahead and at t=4 30 m
            // ahead, giving the gap call, then passing, then clear.
            using (AppHarness app = Dashboard(
                "time,c1.lapDist,s.session,s.gamePhase,s.trackLength,c0.id,c0.isPlayer,c0.vehicleClass,c0.lapDist,c0.vel,c1.id,c1.vehicleClass,c1.vel",
                "0,960,10,5,5000,1,1,LMGT3,1000,0 0 50,2,Hypercar,0 0 70",
                "2,1003",
                "4,1030"))
            {
                app.RunTo(7.5);
                Assert.Equal(new[] { "Hypercar, 0.6 back.", "Passing now." }, app.Radio);
                app.RunTo(9);
                Assert.Equal(new[] { "Hypercar, 0.6 back.", "Passing now.", "Clear." }, app.Radio);
            }
        }

        [Theory]
        [InlineData("Hypercar,1,3,1000", "Hypercar,2,3,950", "Car behind, for position.")]
        [InlineData("Hypercar,2,3,1000", "Hypercar,1,3,1050", "Car ahead, for position.")]
        public void SameClassRivalWithinTheBattleGapIsCalledForPositionOnceConfirmed(string player, string rival, string call)
        {
            using (AppHarness app = Race(player, rival, "1.2"))
            {
                // With a 1.2 s gap nothing is called by 1.4 s and the call has come by 3 s, so the
                // battle must hold for a while before it is announced.
                app.RunTo(1.4);
                Assert.Empty(app.Radio);
                app.RunTo(3);
                Assert.Equal(new[] { call }, app.Radio);
            }
        }

        [Fact]
        public void SameClassCarALapAheadCloseBehindIsCalledAsLapper()
        {
            // The other GT3 is a lap up on the counter (5 against 4) and 50 m behind on track, so
            // it is called as a lapper, not a rival for position.
            using (AppHarness app = Race("GT3,2,4,1000", "GT3,1,5,950"))
            {
                app.RunTo(1);
                Assert.Equal(new[] { "Lapping car behind, don't fight." }, app.Radio);
            }
        }

        [Fact]
        public void ClassPositionChangeIsCalledOnlyAfterItHolds()
        {
            // Places flip at t=1 and back at t=2, then to P1 at t=4 and to P2 at t=9; the
            // one-second flip is never called and P1 is still uncalled at 6.5 s, while both held
            // changes are called by 13 s.
            using (AppHarness app = Dashboard(
                "time,c0.place,c1.place,s.session,s.gamePhase,s.trackLength,c0.id,c0.isPlayer,c0.vehicleClass,c0.totalLaps,c0.timeBehindNext,c1.id,c1.vehicleClass,c1.totalLaps,c1.timeBehindNext",
                "0,2,1,10,5,5000,1,1,LMP2,2,30,2,LMP2,2,30",
                "1,1,2",
                "2,2,1",
                "4,1,2",
                "9,2,1"))
            {
                app.RunTo(6.5);
                Assert.Empty(app.Radio);
                app.RunTo(13);
                Assert.Equal(2, app.Radio.Count);
                // The gain is announced with one of several phrasings, so any of them is accepted.
                Assert.Contains(app.Radio[0], new[] { "Nice move. That's P1.", "Good pass. You're up to P1.", "Well done. That's P1." });
                Assert.Equal("We lost the position. You're P2. Stay with them.", app.Radio[1]);
            }
        }

        [Theory]
        [InlineData(1, HyperLapSessionMode.Auto, "GT3,0,1,1000", "Hypercar,0,1,900", "Faster Hypercar approaching.")]
        [InlineData(1, HyperLapSessionMode.Auto, "Hypercar,0,1,1000", "LMGT3,0,1,1100", "GT3 traffic ahead.")]
        [InlineData(10, HyperLapSessionMode.Auto, "GT3,0,1,1000", "Hypercar,0,1,900", null)]
        public void OtherClassTrafficIsCalledInPracticeMode(int session, HyperLapSessionMode mode, string player, string other, string call)
        {
            // Substring(5) drops "time," from TwoCars so s.inRealtime can sit right after time;
            // the row gives it 1.
            using (AppHarness app = Dashboard("time,s.inRealtime," + TwoCars.Substring(5), $"0,1,{session},5,5000,1,1,{player},30,2,{other},30"))
            {
                // The mode is set after the scene loads and before time runs; session 1 with Auto
                // gives the traffic calls, session 10 gives none.
                SessionModeController.Instance.SetSelectedMode(mode);
                app.RunTo(3);
                Assert.Equal(call == null ? Array.Empty<string>() : new[] { call }, app.Radio);
            }
        }

        /// <summary>
        /// In the first row the LMDh car is a lap up on the counter, but 4990 m on lap 3 against 10
        /// m on lap 4 of a 5000 m lap is only 20 m, so it is a rival for position, not a lap ahead;
        /// names such as LMDh, LMH, Hyper, GTE and "LMP 3" map to tiers, while Cup stays Unknown
        /// and a Cup player gets no relationship.
        /// </summary>
        [Theory]
        [InlineData("Hypercar,2,3,4990", "LMDh,1,4,10", RaceClassTier.Hypercar, OpponentRelationship.SameClassForPositionAhead)]
        [InlineData("LMH,1,3,1000", "HYPERCAR,2,3,950", RaceClassTier.Hypercar, OpponentRelationship.SameClassForPositionBehind)]
        [InlineData("LMP3,2,3,1000", "LMP 3,1,4,950", RaceClassTier.LMP3, OpponentRelationship.SameClassLapAhead)]
        [InlineData("GT3,1,4,1000", "GTE,2,3,1050", RaceClassTier.GT3, OpponentRelationship.SameClassLapBehind)]
        [InlineData("LMGT3,2,3,1000", "LMP2,1,3,1100", RaceClassTier.LMP2, OpponentRelationship.FasterClassAhead)]
        [InlineData("GT3,1,3,1000", "Hyper,2,3,900", RaceClassTier.Hypercar, OpponentRelationship.FasterClassBehind)]
        [InlineData("LMP 2,2,3,1000", "LM GT3,1,3,1100", RaceClassTier.GT3, OpponentRelationship.SlowerClassAhead)]
        [InlineData("Hypercar,1,3,1000", "LMP2,2,3,900", RaceClassTier.LMP2, OpponentRelationship.SlowerClassBehind)]
        [InlineData("Cup,2,3,1000", "cup,1,3,1050", RaceClassTier.Unknown, OpponentRelationship.SameClassForPositionAhead)]
        [InlineData("Cup,1,3,1000", "Hypercar,2,3,900", RaceClassTier.Hypercar, OpponentRelationship.Unknown)]
        public void OpponentIsClassifiedByClassTierAndRaceProgress(string player, string other, RaceClassTier tier, OpponentRelationship relationship)
        {
            using (AppHarness app = Race(player, other))
            {
                // Three frames let the controller build its opponent list before it is read.
                app.Frames(3);
                OpponentRaceContext opponent = Assert.Single(RaceContextController.Instance.Opponents);
                Assert.Equal((tier, relationship), (opponent.classTier, opponent.relationship));
            }
        }
    }
}
