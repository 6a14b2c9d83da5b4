/*
 * Checks that startup patches exactly the expected game methods under the mod's Harmony id, and
 * that the mod starts with its default settings. TryGainMemory overloads are told apart by their
 * parameter types.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartupAppliesEveryPatchAndModLoadsDefaultSettings()
        {
            TestWorld.NewGame();
            MethodBase[] expected =
            {
                AccessTools.Method(typeof(Pawn), "Kill"),
                AccessTools.Method(typeof(MemoryThoughtHandler), "TryGainMemory", new[] { typeof(ThoughtDef), typeof(Pawn), typeof(Precept) }),
                AccessTools.Method(typeof(MemoryThoughtHandler), "TryGainMemory", new[] { typeof(Thought_Memory), typeof(Pawn) }),
                AccessTools.Method(typeof(HaulAIUtility), "HaulToStorageJob"),
                AccessTools.Method(typeof(HaulAIUtility), "CanHaulAside"),
                AccessTools.Method(typeof(GenAI), "CanUseItemForWork"),
                AccessTools.Method(typeof(PsychicRitual), "CancelPsychicRitual"),
                AccessTools.Method(typeof(PsychicRitualGizmo), "InitializePsychicRitual"),
                AccessTools.Method(typeof(PawnRenderNodeWorker_Head), "RotationFor"),
            };
            MethodBase[] patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("quarobex.anomaly.resurrectionritual")).ToArray();
            // Both lists are sorted by their string form, so order does not matter, but any extra
            // or missing patch fails the test.
            Assert.Equal(expected.OrderBy(m => m.ToString()), patched.OrderBy(m => m.ToString()));

            AnomalyResurrectionRitualSettings settings = AnomalyResurrectionRitualMod.Settings;
            // These are the defaults that a reset in the settings test also restores.
            Assert.Equal(0.05f, settings.dreamStartChance);
            Assert.Equal(1f, settings.goldenCubeDreamWeight);
            Assert.Equal(35f, settings.nightmareDreamWeight);
            Assert.Equal(54f, settings.goodDreamWeight);
            Assert.Equal(10f, settings.fluffyDreamWeight);
        }
    }
}
