/*
 * Checks that the mod's source and data agree. Every quoted ARR_ name in the src folder must
 * resolve to a def or a translation key. The defs the code depends on must also point at the mod's
 * own classes.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class DataTests
    {
        [Fact]
        public void EveryDefNameAndKeyUsedBySrcResolvesToSrcTypes()
        {
            TestWorld.NewGame();
            string[] textureNames = { "ARR_CrawlingNightmarePortrait", "ARR_DailyDreamSnapshot", "ARR_FluffyDreamPortrait", "ARR_HostileNightmareBloodPuddle", "ARR_RelationshipDreamHeart" };
            // The pattern matches only a whole quoted literal of ARR_ followed by letters and
            // underscores. A name containing digits, or one built by concatenation, is therefore
            // never checked.
            var names = Directory.GetFiles(Path.Combine(TestWorld.ModRoot, "src"), "*.cs")
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\"(ARR_[A-Za-z_]+)\"").Select(m => m.Groups[1].Value))
                .Distinct().Except(textureNames).ToList();
            foreach (string name in names)
            {
                bool isDef = DefDatabase<HediffDef>.GetNamedSilentFail(name) != null || DefDatabase<ThoughtDef>.GetNamedSilentFail(name) != null
                    || DefDatabase<JobDef>.GetNamedSilentFail(name) != null || DefDatabase<ThingDef>.GetNamedSilentFail(name) != null
                    || DefDatabase<BackstoryDef>.GetNamedSilentFail(name) != null;
                Assert.True(isDef || LanguageDatabase.HasKey(name), name + " resolves to nothing");
            }

            // Single fails on zero defs as well as on several, so exactly one psychic ritual def
            // may be loaded.
            Assert.IsType<PsychicRitualDef_Resurrection>(DefDatabase<PsychicRitualDef>.AllDefs.Single());
            Assert.Equal(typeof(Hediff_Dream), DefDatabase<HediffDef>.GetNamed("ARR_Nightmare").hediffClass);
            ThoughtDef nightmare = DefDatabase<ThoughtDef>.GetNamed("ARR_Thought_Nightmare");
            Assert.Equal(typeof(ThoughtWorker_NightmareDream), nightmare.workerClass);
            Assert.Equal(6, nightmare.stages.Count);
            Assert.Equal(typeof(JobDriver_SleepAnyway), DefDatabase<JobDef>.GetNamed("ARR_SleepAnyway").driverClass);
            Assert.Equal(typeof(Mote_CountingSheepArc), DefDatabase<ThingDef>.GetNamed("ARR_Mote_CountingSheep").thingClass);
            // A brace left in the resolved text would mean the key's placeholder was not filled by
            // the argument.
            Assert.DoesNotContain("{", "ARR_SoulStored".Translate("Ann").Resolve());
        }
    }
}
