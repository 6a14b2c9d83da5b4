/*
 * Covers the game component that keeps souls of dead colonists and ghosts of dead hostiles, and
 * the lock it puts on ritual corpses. Deaths go through Kill, which fills storage. The tests check
 * the caps on both lists and that each hauling and work entry point refuses a locked corpse. They
 * also check that storage, locks and a dream hediff survive a save to a temporary file and a load
 * into a new Game.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class SoulStorageTests
    {
        private static GameComponent_ResurrectionSoulStorage Storage => GameComponent_ResurrectionSoulStorage.Current;

        [Fact]
        public void ColonistDeathStoresSoulWithItsTrackers()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(5, 5, "Ann");
            // Kept so the test can show the stored pawn still has the same needs tracker and a
            // mind state after death.
            var needs = pawn.needs;
            pawn.Kill(null);
            Assert.Same(pawn, Storage.Souls.Single().Pawn);
            Assert.Same(needs, pawn.needs);
            Assert.NotNull(pawn.mindState);
            Assert.Equal("ARR_SoulStored".Translate("Ann").Resolve(), Messages.Live.Last().text);
        }

        [Fact]
        public void HostileDeathStoresGhostAndCapsHold()
        {
            TestWorld.NewGame();
            Pawn first = null;
            // Eleven hostile deaths against a cap of ten mean the first ghost is the one dropped.
            for (int i = 0; i < 11; i++)
            {
                Pawn hostile = TestWorld.Spawn("Pirate", TestWorld.Hostiles, 5, 5);
                first ??= hostile;
                hostile.Kill(null);
            }
            Assert.Equal(10, Storage.HostileGhosts.Count);
            // The first ghost is recognised by its label together with an Id that starts with the
            // pawn's load id and an underscore.
            Assert.DoesNotContain(Storage.HostileGhosts, g => g.Label == first.LabelShortCap.Resolve() && g.Id.StartsWith(first.GetUniqueLoadID() + "_"));
            Assert.Empty(Storage.Souls);

            // Twenty-one colonist deaths against a cap of twenty must drop one soul and post
            // exactly one "forgotten" message.
            for (int i = 0; i < 21; i++) TestWorld.Colonist(6, 6, "C" + i).Kill(null);
            Assert.Equal(20, Storage.Souls.Count);
            Assert.Single(Messages.Live, m => m.text.StartsWith("The soul of") && m.text.EndsWith("forgotten."));
        }

        [Fact]
        public void LockedCorpseIsRefusedByEachEntryPointAndUnlockRestoresFlag()
        {
            TestWorld.NewGame();
            TestWorld.Stockpile(10, 10, 3, 3);
            Pawn hauler = TestWorld.Colonist(1, 1);
            Pawn dead = TestWorld.Colonist(2, 2);
            dead.Kill(null);
            Corpse corpse = dead.Corpse;
            // Before locking, all three entry points accept the corpse, so the refusals below come
            // from the lock.
            Assert.NotNull(HaulAIUtility.HaulToStorageJob(hauler, corpse));
            Assert.True(HaulAIUtility.CanHaulAside(hauler, corpse, out _));
            Assert.True(GenAI.CanUseItemForWork(hauler, corpse));

            Storage.LockRitualCorpse(corpse);
            Assert.True(corpse.forbidden);
            Assert.Null(HaulAIUtility.HaulToStorageJob(hauler, corpse));
            // A refused haul-aside also leaves the out cell invalid.
            Assert.False(HaulAIUtility.CanHaulAside(hauler, corpse, out IntVec3 cell));
            Assert.False(cell.IsValid);
            Assert.False(GenAI.CanUseItemForWork(hauler, corpse));

            // Unlocking clears the forbidden flag that the lock set, and hauling to storage works
            // again.
            Storage.UnlockRitualCorpse(corpse);
            Assert.False(corpse.forbidden);
            Assert.NotNull(HaulAIUtility.HaulToStorageJob(hauler, corpse));
        }

        [Fact]
        public void SaveAndLoadKeepStorageAndDreamHediff()
        {
            Map map = TestWorld.NewGame();
            Pawn ghostSource = TestWorld.Spawn("Pirate", TestWorld.Hostiles, 3, 3, "Raider");
            ghostSource.Kill(null);
            Pawn dead = TestWorld.Colonist(4, 4, "Ann");
            dead.Kill(null);
            Storage.LockRitualCorpse(dead.Corpse);
            Pawn sleeper = TestWorld.Colonist(5, 5, "Bea");
            var dream = (Hediff_Dream)HediffMaker.MakeHediff(DefDatabase<HediffDef>.GetNamed("ARR_Nightmare"), sleeper);
            dream.gentlyWoken = true;
            dream.subjectName = "Raider";
            sleeper.health.AddHediff(dream);

            // A unique file name in the temp folder keeps test runs from sharing save files.
            string path = Path.Combine(Path.GetTempPath(), "arr_save_" + System.Guid.NewGuid().ToString("N") + ".xml");
            Scribe.SaveToFile(Current.Game, path);
            Game loaded = new Game();
            Current.Game = loaded;
            Scribe.LoadFromFile(loaded, path);

            Assert.Equal("Ann", Storage.Souls.Single().Label);
            // The soul stays resurrectable after loading.
            Assert.True(Storage.Souls.Single().Resurrectable);
            Assert.Equal("Raider", Storage.HostileGhosts.Single().Label);
            // The loaded corpse is a new object, so it is found by its pawn's label.
            Corpse corpse = Find.CurrentMap.listerThings.AllThings.OfType<Corpse>().Single(c => c.InnerPawn.LabelShortCap == "Ann");
            Assert.True(Storage.IsRitualCorpseLocked(corpse));
            Pawn loadedSleeper = Find.CurrentMap.mapPawns.AllPawnsSpawned.Single(p => p.LabelShortCap == "Bea");
            var loadedDream = (Hediff_Dream)loadedSleeper.health.hediffSet.hediffs.Single();
            Assert.True(loadedDream.gentlyWoken);
            Assert.Equal("Raider", loadedDream.subjectName);
        }
    }
}
