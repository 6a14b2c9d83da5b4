/*
 * Drives pawn orders through the right-click float menu and checks the jobs, moods and visuals
 * that follow. Each test starts a new game through TestWorld. Order then opens the menu for one
 * pawn at a cell, clicks an option by its label and draws a frame. The wake test reuses a sleeper
 * that has a nightmare, taken from DreamTests.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class OrderTests
    {
        private static void Order(Pawn actor, IntVec3 cell, string option)
        {
            FloatMenuMakerMap.OpenMenu(new List<Pawn> { actor }, cell);
            ScriptedInput.Click(option);
            ScriptedInput.DrawFrame();
        }

        [Fact]
        public void SleepAnywayLiesAwakeCountingSheepThenSleeps()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(3, 3);
            var bed = TestWorld.Make<Building_Bed>("Bed", 10, 10);
            Order(pawn, bed.Position, "Sleep anyway");
            Assert.IsType<JobDriver_SleepAnyway>(pawn.jobs.curDriver);
            // Ten ticks is far short of the 720 below. At this point the pawn lies in bed awake,
            // reports that it is trying to sleep, and has a counting-sheep mote on the map.
            TestWorld.Tick(10);
            Assert.False(pawn.jobs.curDriver.asleep);
            Assert.Equal(PawnPosture.LayingInBed, pawn.GetPosture());
            Assert.Equal("ARR_ReportTryingToSleep".Translate().Resolve(), pawn.jobs.curDriver.GetReport());
            Assert.NotEmpty(TestWorld.Map.listerThings.AllThings.OfType<Mote_CountingSheepArc>());
            TestWorld.Tick(720);
            Assert.True(pawn.jobs.curDriver.asleep);
            Assert.True(pawn.CurJob.forceSleep);
        }

        [Fact]
        public void SleepAnywayRefusesABedItCannotUse()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(3, 3);
            var bed = TestWorld.Make<Building_Bed>("Bed", 10, 10);
            bed.SetForbidden(true);
            FloatMenuOption option = FloatMenuMakerMap.GetOptions(new List<Pawn> { pawn }, bed.Position).Single();
            // A forbidden bed still gives exactly one menu option. That option has no action, and
            // its label gives the reason, so it cannot be chosen.
            Assert.Null(option.action);
            Assert.Equal("Sleep anyway: cannot use this bed", option.Label);
        }

        [Fact]
        public void GentlyWakingANightmareGivesTheGentleStage()
        {
            var (sleeper, comp) = DreamTests.SleepingWithGhostPublic();
            Pawn waker = TestWorld.Colonist(20, 20, "Cid");
            Order(waker, sleeper.Position, "Gently wake");
            Assert.False(comp.HasActiveNightmareFor(sleeper));
            // The 200 ticks give the waker time to reach the sleeper and finish the wake job.
            TestWorld.Tick(200);
            Assert.True(((Hediff_Dream)sleeper.health.hediffSet.hediffs.Single()).gentlyWoken);
            Assert.Equal(4, DefDatabase<ThoughtDef>.GetNamed("ARR_Thought_Nightmare").Worker.CurrentState(sleeper).StageIndex);
        }
    }
}
