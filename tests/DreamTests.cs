using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class DreamTests
    {
        private static void Weights(float nightmare, float good, float fluffy)
        {
            var s = AnomalyResurrectionRitualMod.Settings;
            // Setting the start chance to 1 leaves the dream kind to the weights alone.
            s.dreamStartChance = 1f;
            s.nightmareDreamWeight = nightmare;
            s.goodDreamWeight = good;
            s.fluffyDreamWeight = fluffy;
        }

        /// <summary>A stored hostile ghost and a colonist asleep in a bed until the 250-tick dream roll.</summary>
        public static (Pawn sleeper, MapComponent_HostileGhostNightmares comp) SleepingWithGhost(float nightmare, float good, float fluffy)
        {
            TestWorld.NewGame();
            Weights(nightmare, good, fluffy);
            TestWorld.Spawn("Pirate", TestWorld.Hostiles, 40, 40, "Raider").Kill(null);
            Pawn sleeper = TestWorld.Colonist(10, 10, "Bea");
            TestWorld.Sleep(sleeper, TestWorld.Make<Building_Bed>("Bed", 10, 10));
            // Ticks to the next multiple of 250. At TicksGame 130 this runs 250 - 130 = 120 ticks;
            // at 500 it runs a full 250, since 500 % 250 is 0.
            TestWorld.Tick(250 - Find.TickManager.TicksGame % 250);
            return (sleeper, TestWorld.Map.GetComponent<MapComponent_HostileGhostNightmares>());
        }

        /// <summary>
        /// Builds the same scene with the roll made under nightmare-only weights, then restores
        /// 35/54/10 and 0.05 before returning. The caller therefore gets the sleeper without the
        /// test weights left in place.
        /// </summary>
        public static (Pawn, MapComponent_HostileGhostNightmares) SleepingWithGhostPublic()
        {
            var result = SleepingWithGhost(100f, 0f, 0f);
            Weights(35f, 54f, 10f);
            AnomalyResurrectionRitualMod.Settings.dreamStartChance = 0.05f;
            return result;
        }

        private static Hediff Hediff(Pawn pawn, string defName) => pawn.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed(defName));
        /// <summary>
        /// Reads the thought's current stage index for the pawn; the assertions below expect -1
        /// where the thought does not apply.
        /// </summary>
        private static int Stage(Pawn pawn, string thoughtDef) => DefDatabase<ThoughtDef>.GetNamed(thoughtDef).Worker.CurrentState(pawn).StageIndex;

        [Fact]
        public void SleeperGetsNightmareAndOnWakingItsHediffAndThought()
        {
            var (sleeper, comp) = SleepingWithGhost(100f, 0f, 0f);
            try
            {
                Assert.True(comp.HasActiveNightmareFor(sleeper));
                TestWorld.Map.MapUpdate();
                // A positive draw count shows that MapUpdate drew something while the nightmare
                // was active.
                Assert.True(Graphics.drawCalls > 0);
                // Ending the sleep job by force wakes the pawn; the 200 ticks let the wake-up be
                // handled before the hediff and thought are read.
                sleeper.jobs.EndCurrentJob(JobCondition.InterruptForced);
                TestWorld.Tick(200);
                Assert.False(comp.HasNightmareApparitionFor(sleeper));
                var dream = Assert.IsType<Hediff_Dream>(Hediff(sleeper, "ARR_Nightmare"));
                Assert.False(dream.gentlyWoken);
                Assert.Equal(0, Stage(sleeper, "ARR_Thought_Nightmare"));
                // Gaining the Kind trait moves the nightmare thought from stage 0 to stage 3, so
                // the stage depends on traits as well as on the dream.
                sleeper.story.traits.GainTrait(new Trait(TraitDefOf.Kind));
                Assert.Equal(3, Stage(sleeper, "ARR_Thought_Nightmare"));
                Assert.Equal(-1, Stage(sleeper, "ARR_Thought_GoodDream"));
            }
            finally { Weights(35f, 54f, 10f); AnomalyResurrectionRitualMod.Settings.dreamStartChance = 0.05f; }
        }

        [Fact]
        public void PulsingPuddleAndGlowReuseABoundedSetOfMaterials()
        {
            var (sleeper, comp) = SleepingWithGhost(100f, 0f, 0f);
            try
            {
                Assert.True(comp.HasActiveNightmareFor(sleeper));
                // Counts pool entries whose key is a texture of this name or this path string.
                // Keys also include colour, so every distinct colour adds one material.
                int Pooled(string key) => MaterialPool.pool.Keys.Count(k => (k.Item1 as Texture)?.name == key || k.Item1 as string == key);
                void DrawsFromBoundedPool(string key)
                {
                    int before = Pooled(key);
                    for (int i = 0; i < 2000; i++)
                    {
                        TestWorld.Tick(1);
                        TestWorld.Map.MapUpdate();
                    }
                    // Over 2000 frames the key may gain at most 99 entries, so colours must repeat
                    // rather than make a new material each frame; the lower bound of 1 shows the
                    // key was drawn at all.
                    Assert.InRange(Pooled(key), 1, before + 99);
                }
                DrawsFromBoundedPool("ARR_HostileNightmareBloodPuddle");
                // Repeats the bound for the golden cube dream's glow, which is keyed by a texture
                // path rather than a texture.
                comp.DebugStartGoldenCubeDream(sleeper);
                DrawsFromBoundedPool("Things/Mote/BrightFlash");
            }
            finally { Weights(35f, 54f, 10f); AnomalyResurrectionRitualMod.Settings.dreamStartChance = 0.05f; }
        }

        [Fact]
        public void ZeroWeightKindIsNeverPicked()
        {
            var (sleeper, comp) = SleepingWithGhost(0f, 0f, 100f);
            try
            {
                // With nightmare weight 0 and fluffy weight 100, no apparition may appear even
                // though a hostile ghost is stored.
                Assert.False(comp.HasNightmareApparitionFor(sleeper));
                sleeper.jobs.EndCurrentJob(JobCondition.InterruptForced);
                TestWorld.Tick(200);
                Assert.NotNull(Hediff(sleeper, "ARR_FluffyDream"));
                Assert.Null(Hediff(sleeper, "ARR_Nightmare"));
            }
            finally { Weights(35f, 54f, 10f); AnomalyResurrectionRitualMod.Settings.dreamStartChance = 0.05f; }
        }

        [Fact]
        public void SleepDisturbedDuringNightmareIsSwappedThroughBothOverloads()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(5, 5);
            ThoughtDef sleepDisturbed = DefDatabase<ThoughtDef>.GetNamed("SleepDisturbed");
            var memories = pawn.needs.mood.thoughts.memories;
            memories.TryGainMemory(sleepDisturbed);
            Assert.Equal("SleepDisturbed", memories.Memories.Last().def.defName);

            // Once the pawn has the nightmare hediff, both TryGainMemory overloads, by def and by
            // a made thought, must record the replacement thought.
            pawn.health.AddHediff(DefDatabase<HediffDef>.GetNamed("ARR_Nightmare"));
            memories.TryGainMemory(sleepDisturbed);
            Assert.Equal("ARR_SleepDisturbedDuringNightmare", memories.Memories.Last().def.defName);
            Thought_Memory direct = ThoughtMaker.MakeThought(sleepDisturbed);
            // The value 77 marks the override so the last assertion can show that the swap keeps
            // the original thought's duration.
            direct.durationTicksOverride = 77;
            memories.TryGainMemory(direct);
            Assert.Equal("ARR_SleepDisturbedDuringNightmare", memories.Memories.Last().def.defName);
            Assert.Equal(77, memories.Memories.Last().durationTicksOverride);
        }

        [Fact]
        public void HeadRotationTurnsOnlyInsideCrawlingPortraitContext()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(5, 5);
            var worker = new PawnRenderNodeWorker_Head();
            var parms = new PawnDrawParms { pawn = pawn, facing = Rot4.East };
            // Outside the portrait context the head rotation is the identity; only w is compared.
            Assert.Equal(Quaternion.identity.w, worker.RotationFor(null, parms).w);
            CrawlingNightmarePortraitRenderContext.Begin(Rot4.East);
            try
            {
                Quaternion turned = worker.RotationFor(null, parms);
                // Facing east inside the context turns the head 90 degrees about the up axis,
                // compared to 4 decimal places.
                Assert.Equal(Quaternion.AngleAxis(90f, Vector3.up).y, turned.y, 4);
            }
            finally { CrawlingNightmarePortraitRenderContext.End(); }
        }
    }
}
