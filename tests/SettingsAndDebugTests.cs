/*
 * Checks the mod's settings window and the debug actions registered under one category. The
 * settings test sets sliders, then draws the window to apply them and writes them out. It builds a
 * new mod instance to read them back, and its finally block restores and rewrites the defaults for
 * later tests. The debug tests count actions by scanning the source text, then run named actions
 * at a map cell and check their effects and messages.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LudeonTK;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class SettingsAndDebugTests
    {
        private const string Category = "ARR Tests";

        [Fact]
        public void SlidersChangeSettingsSurviveSaveAndLoadAndResetRestoresDefaults()
        {
            TestWorld.NewGame();
            var mod = LoadedModManager.GetMod<AnomalyResurrectionRitualMod>();
            var settings = AnomalyResurrectionRitualMod.Settings;
            try
            {
                // Slider values take effect when the window is drawn. The asserts expect 0.237 to
                // become 0.24 and 60.4 to become 60.
                ScriptedInput.SetSlider("Chance that a colonist", 0.237f);
                ScriptedInput.SetSlider("Nightmare weight", 60.4f);
                mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 600f));
                Assert.Equal(0.24f, settings.dreamStartChance, 4);
                Assert.Equal(60f, settings.nightmareDreamWeight);
                Assert.Equal(0.6f, settings.nightmareDreamChance, 4);
                mod.WriteSettings();

                // Building a new mod instance replaces the static Settings with values read from
                // the written file. That is why the old reference is no longer the same object.
                var reloaded = new AnomalyResurrectionRitualMod(mod.Content);
                Assert.NotSame(settings, AnomalyResurrectionRitualMod.Settings);
                Assert.Equal(0.24f, AnomalyResurrectionRitualMod.Settings.dreamStartChance, 4);
                Assert.Equal(60f, AnomalyResurrectionRitualMod.Settings.nightmareDreamWeight);
                // The good-dream weight was never touched, so it keeps its default of 54.
                Assert.Equal(54f, AnomalyResurrectionRitualMod.Settings.goodDreamWeight);

                // The reset click is acted on during the next draw of the reloaded mod's window.
                ScriptedInput.Click("Reset to defaults");
                reloaded.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 600f));
                Assert.Equal(0.05f, AnomalyResurrectionRitualMod.Settings.dreamStartChance);
                Assert.Equal(35f, AnomalyResurrectionRitualMod.Settings.nightmareDreamWeight);
            }
            finally
            {
                // Puts the original settings object back, resets it and writes it, so the settings
                // folder holds defaults again.
                AnomalyResurrectionRitualMod.Settings = settings;
                ScriptedInput.Click("Reset to defaults");
                mod.DoSettingsWindowContents(new Rect(0f, 0f, 600f, 600f));
                mod.WriteSettings();
            }
        }

        [Fact]
        public void MenuListsEveryActionOfTheCategory()
        {
            TestWorld.NewGame();
            string source = File.ReadAllText(Path.Combine(TestWorld.ModRoot, "src", "ARR_DebugActions.cs"));
            // Counts DebugAction attributes in the source text. The second count only matches
            // actions written with exactly "requiresAnomaly = true".
            int all = Regex.Matches(source, @"\[DebugAction\(Category").Count;
            int anomalyOnly = Regex.Matches(source, "requiresAnomaly = true").Count;
            // With the expansion inactive, anomaly-only actions are hidden. Turning it on must
            // show all of them.
            Assert.Equal(all - anomalyOnly, DebugActionsMenu.AllActions(Category).Count);
            TestWorld.SetAnomaly(true);
            Assert.Equal(all, DebugActionsMenu.AllActions(Category).Count);
            TestWorld.SetAnomaly(false);
        }

        [Fact]
        public void DreamPreviewStartsAnApparition()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(5, 5, "Ann");
            TestWorld.Colonist(8, 8, "Bea");
            DebugActionsMenu.Run(Category, "Dream visual: nightmare watching", pawn.Position);
            Assert.True(TestWorld.Map.GetComponent<MapComponent_HostileGhostNightmares>().HasActiveNightmareFor(pawn));
            Assert.Equal("[ARR] Started test Nightmare for Ann.", Messages.Live.Last().text);
        }

        [Fact]
        public void HediffActionAppliesGentlyWokenNightmare()
        {
            TestWorld.NewGame();
            Pawn pawn = TestWorld.Colonist(5, 5, "Ann");
            DebugActionsMenu.Run(Category, "Apply hediff: nightmare gently woken", pawn.Position);
            var dream = (Hediff_Dream)pawn.health.hediffSet.hediffs.Single();
            Assert.True(dream.gentlyWoken);
            // The gently woken nightmare is expected to last 30000 ticks.
            Assert.Equal(30000, dream.TryGetComp<HediffComp_Disappears>().ticksToDisappear);
            Assert.Equal("[ARR] Applied ARR_Nightmare.", Messages.Live.Last().text);
        }

        [Fact]
        public void StoreSoulActionStoresTheClickedCorpse()
        {
            TestWorld.NewGame();
            // A pawn with no faction dies without a soul being stored, as the empty check below
            // confirms.
            Pawn stranger = TestWorld.Spawn("Colonist", null, 6, 6, "Dan");
            stranger.Kill(null);
            Assert.Empty(GameComponent_ResurrectionSoulStorage.Current.Souls);
            // The action is pointed at the corpse's cell, and it stores that corpse's pawn as the
            // soul.
            DebugActionsMenu.Run(Category, "Store soul from clicked corpse", new IntVec3(6, 0, 6));
            Assert.Same(stranger, GameComponent_ResurrectionSoulStorage.Current.Souls.Single().Pawn);
        }
    }
}
