/*
 * Exercises the resurrection psychic ritual: picking a stored soul and a corpse in the start
 * dialog, running the ritual over ticks, reconciling relations, and the cancel and blocking paths.
 * Setup builds a map with a stockpile, killed hostile bodies to serve as corpses, an invoker, and
 * three chanters carrying bioferrite, plus a bioferrite thing as the target. DeadSoul leaves a
 * colonist's soul with no body. Begin skips the dialog, fills the role assignments directly and
 * requires no blocking issues before it starts the ritual.
 */
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Xunit;

namespace AnomalyResurrectionRitual.Tests
{
    public class RitualTests
    {
        /// <summary>
        /// Assumes the mod defines exactly one psychic ritual def. Single throws if there are none
        /// or several.
        /// </summary>
        private static PsychicRitualDef_Resurrection Def => (PsychicRitualDef_Resurrection)DefDatabase<PsychicRitualDef>.AllDefs.Single();

        /// <summary>A dead colonist's soul, fresh bodies in a stockpile, an invoker and three chanters each holding 60 bioferrite.</summary>
        private static (Pawn invoker, Pawn[] chanters, Thing target) Setup(params string[] corpseNicks)
        {
            TestWorld.NewGame();
            TestWorld.Stockpile(0, 0, 5, 5);
            foreach (string nick in corpseNicks)
            {
                // Bodies are laid in a row from x = 1, ordered by their place in the arguments.
                // With "BodyA" and "BodyB", they go to x = 1 and x = 2. A repeated nick would
                // reuse its first cell, because IndexOf returns the first match.
                Pawn body = TestWorld.Spawn("Colonist", TestWorld.Hostiles, 1 + corpseNicks.ToList().IndexOf(nick), 1, nick);
                // These are hostile pawns, so by the soul storage tests their deaths add hostile
                // ghosts, not souls. Only their corpses matter here.
                body.Kill(null);
            }
            Pawn invoker = TestWorld.Colonist(20, 20, "Ivy");
            // The three chanters stand at x = 21, 22 and 23, next to the invoker at x = 20.
            Pawn[] chanters = new[] { "Ann", "Bea", "Cid" }.Select((n, i) => TestWorld.Colonist(21 + i, 20, n)).ToArray();
            foreach (Pawn chanter in chanters)
                chanter.inventory.innerContainer.TryAdd(MakeBioferrite(60));
            Thing target = TestWorld.Make<Thing>("Bioferrite", 30, 30);
            return (invoker, chanters, target);
        }

        private static Thing MakeBioferrite(int count)
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("Bioferrite"));
            thing.stackCount = count;
            return thing;
        }

        private static Pawn DeadSoul(string nick)
        {
            Pawn pawn = TestWorld.Colonist(40, 40, nick);
            pawn.Kill(null);
            // Destroying the corpse leaves only the stored soul, so the ritual must place it in
            // another body.
            pawn.Corpse.Destroy();
            return pawn;
        }

        private static Dialog_BeginResurrectionRitual Open(Thing target)
        {
            PsychicRitualGizmo.InitializePsychicRitual(Def, target);
            // Expects the gizmo to push the mod's own dialog as the topmost window.
            return Assert.IsType<Dialog_BeginResurrectionRitual>(Find.WindowStack.Windows.Last());
        }

        private static void Choose(string button, string option)
        {
            // A dropdown is opened, and then its entry is picked, with a frame drawn after each
            // click.
            ScriptedInput.Click(button);
            ScriptedInput.DrawFrame();
            ScriptedInput.Click(option);
            ScriptedInput.DrawFrame();
        }

        private static void AssignRoles(Pawn invoker, Pawn[] chanters)
        {
            Choose("Invoker:", invoker.LabelShortCap);
            foreach (Pawn chanter in chanters) Choose("Chanter:", chanter.LabelShortCap);
        }

        [Fact]
        public void DialogChoosesSoulAndBodyAndRefusesStartWithoutBody()
        {
            var (invoker, chanters, target) = Setup("BodyA", "BodyB");
            DeadSoul("SoulA");
            DeadSoul("SoulB");
            Dialog_BeginResurrectionRitual dialog = Open(target);
            AssignRoles(invoker, chanters);
            // A soul is chosen but no body yet. Begin must then leave startedRitual null and post
            // the no-valid-corpse message.
            Choose("Soul:", "SoulB");
            ScriptedInput.Click("Begin");
            ScriptedInput.DrawFrame();
            Assert.Null(dialog.startedRitual);
            Assert.Equal("ARR_NoValidCorpse".Translate().Resolve(), Messages.Live.Last().text);

            Choose("Body:", "BodyB");
            ScriptedInput.Click("Begin");
            ScriptedInput.DrawFrame();
            // On failure, the posted messages are joined into the assertion text to show why the
            // ritual did not start.
            Assert.True(dialog.startedRitual != null, string.Join("; ", Messages.Live.Select(m => m.text)));
            var assignments = Assert.IsType<ResurrectionRitualRoleAssignments>(dialog.startedRitual.assignments);
            Assert.Equal("SoulB", assignments.SelectedSoul.Pawn.LabelShortCap.Resolve());
            Assert.Equal("BodyB", assignments.SelectedCorpse.InnerPawn.LabelShortCap.Resolve());
        }

        private static PsychicRitual Begin(Pawn soul, Corpse corpse, Pawn invoker, Pawn[] chanters, Thing target)
        {
            PsychicRitualGizmo.InitializePsychicRitual(Def, target);
            // Closes the dialog the gizmo opened, so the ritual starts only through the
            // assignments built below.
            Find.WindowStack.Windows.Clear();
            var assignments = (ResurrectionRitualRoleAssignments)Def.BuildRoleAssignments(new TargetInfo(target));
            assignments.TryAssign(invoker, Def.InvokerRole);
            foreach (Pawn chanter in chanters) assignments.TryAssign(chanter, Def.ChanterRole);
            assignments.SetSoul(GameComponent_ResurrectionSoulStorage.Current.Souls.Single(s => s.Pawn == soul));
            assignments.SetCorpse(corpse);
            // Any blocking issue would make PsychicRitual.Begin pointless, so the helper fails
            // early here.
            Assert.Empty(Def.BlockingIssues(assignments, TestWorld.Map));
            return PsychicRitual.Begin(Def, assignments, TestWorld.Map);
        }

        [Fact]
        public void RitualRunsFromDeliveryToLetter()
        {
            var (invoker, chanters, target) = Setup("Body");
            Pawn soul = DeadSoul("Soul");
            soul.gender = Gender.Male;
            Corpse corpse = TestWorld.Map.listerThings.AllThings.OfType<Corpse>().Single();
            corpse.InnerPawn.gender = Gender.Female;
            PsychicRitual ritual = Begin(soul, corpse, invoker, chanters, target);

            // Within five ticks, the corpse must be delivered to the target's cell, forbidden and
            // locked against hauling.
            TestWorld.Tick(5);
            Assert.Equal(target.Position, corpse.Position);
            Assert.True(corpse.forbidden);
            Assert.True(ResurrectionRitualUtility.IsRitualCorpseLocked(corpse));
            // Two in-game hours plus a margin of ticks let the ritual reach its end.
            TestWorld.Tick(GenDate.TicksPerHour * 2 + 200);

            Assert.True(ritual.succeeded, string.Join("; ", Messages.Live.Select(m => m.text)) + ritual.graph.CurrentToil);
            // Once the offering is consumed, no chanter holds anything the default filter counts.
            Assert.Equal(0, PsychicRitualDef_Resurrection.HeldOfferingCount(chanters, new IngredientCount { filter = { } }));
            Assert.DoesNotContain(TestWorld.Map.listerThings.AllThings, t => t.def.defName == "Bioferrite" && t != target);
            Assert.All(chanters, c => Assert.Empty(c.inventory.GetDirectlyHeldThings()));
            Assert.False(soul.Dead);
            Assert.True(soul.Spawned);
            Assert.Equal(Faction.OfPlayer, soul.Faction);
            // The soul takes the body's female gender, which adds the different-gender hediff. The
            // race did not change, so the different-race hediff is absent.
            Assert.Equal(Gender.Female, soul.gender);
            Assert.True(soul.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamed("ARR_ReturnedDifferentGender")));
            Assert.False(soul.health.hediffSet.HasHediff(DefDatabase<HediffDef>.GetNamed("ARR_ReturnedDifferentRace")));
            var shock = soul.health.hediffSet.GetFirstHediffOfDef(DefDatabase<HediffDef>.GetNamed("ARR_ResurrectionRitualShock"));
            // The shock must last at most the full duration for the ritual's power, and at least
            // 6000 ticks less, so it may have counted down since it was added.
            Assert.InRange(shock.TryGetComp<HediffComp_Disappears>().ticksToDisappear, ResurrectionRitualUtility.RitualShockDurationTicksFromQuality(ritual.PowerPercent) - 6000, ResurrectionRitualUtility.RitualShockDurationTicksFromQuality(ritual.PowerPercent));
            Assert.Equal("ARR_ResurrectedAdulthood", soul.story.Adulthood.defName);
            // A successful resurrection removes the soul from storage.
            Assert.Empty(GameComponent_ResurrectionSoulStorage.Current.Souls);
            Assert.Equal("ARR_ResurrectionCompleteLabel".Translate().Resolve(), Find.LetterStack.letters.Last().label);
        }

        [Fact]
        public void LoveTiesReconcileOnReturn()
        {
            var (invoker, chanters, target) = Setup("Body");
            Pawn wes = TestWorld.Colonist(10, 20, "Wes");
            Pawn liv = TestWorld.Colonist(11, 20, "Liv");
            Pawn lia = TestWorld.Colonist(12, 20, "Lia");
            Pawn soul = DeadSoul("Soul");
            // The soul's spouse has since taken a lover. A second partner is written straight into
            // the relation lists, as spouse on the soul's side and lover on the other side,
            // bypassing AddDirectRelation.
            soul.relations.AddDirectRelation(PawnRelationDefOf.Spouse, wes);
            wes.relations.AddDirectRelation(PawnRelationDefOf.Lover, liv);
            soul.relations.DirectRelations.Add(new DirectPawnRelation(PawnRelationDefOf.Spouse, lia));
            lia.relations.DirectRelations.Add(new DirectPawnRelation(PawnRelationDefOf.Lover, soul));
            PsychicRitual ritual = Begin(soul, TestWorld.Map.listerThings.AllThings.OfType<Corpse>().Single(), invoker, chanters, target);
            TestWorld.Tick(GenDate.TicksPerHour * 2 + 205);

            Assert.True(ritual.succeeded);
            // After the return, the old spouse becomes an ex-spouse in both directions. The
            // mismatched pair settles on lover both ways, and the old spouse keeps the new lover.
            Assert.Equal(new[] { PawnRelationDefOf.ExSpouse }, wes.relations.DirectRelations.Where(r => r.otherPawn == soul).Select(r => r.def));
            Assert.Equal(new[] { PawnRelationDefOf.ExSpouse }, soul.relations.DirectRelations.Where(r => r.otherPawn == wes).Select(r => r.def));
            Assert.Equal(new[] { PawnRelationDefOf.Lover }, lia.relations.DirectRelations.Where(r => r.otherPawn == soul).Select(r => r.def));
            Assert.Equal(new[] { PawnRelationDefOf.Lover }, soul.relations.DirectRelations.Where(r => r.otherPawn == lia).Select(r => r.def));
            Assert.True(wes.relations.DirectRelationExists(PawnRelationDefOf.Lover, liv));
        }

        [Fact]
        public void ShortOfferingCancelsAndKeepsSoul()
        {
            var (invoker, chanters, target) = Setup("Body");
            Pawn soul = DeadSoul("Soul");
            Corpse corpse = TestWorld.Map.listerThings.AllThings.OfType<Corpse>().Single();
            PsychicRitual ritual = Begin(soul, corpse, invoker, chanters, target);
            TestWorld.Tick(5);
            // Ten bioferrite leave one chanter after delivery has begun, so the held total drops
            // from 180 to 170.
            chanters[0].inventory.GetDirectlyHeldThings().Single().SplitOff(10).Destroy();
            TestWorld.Tick(GenDate.TicksPerHour * 2);

            Assert.True(ritual.canceled);
            // The cancel reason quotes the 170 actually held.
            Assert.Contains("170", ritual.cancelReason.Resolve());
            // Cancelling keeps the soul, unlocks the corpse and clears its forbidden flag.
            Assert.Single(GameComponent_ResurrectionSoulStorage.Current.Souls);
            Assert.False(ResurrectionRitualUtility.IsRitualCorpseLocked(corpse));
            Assert.False(corpse.forbidden);
            Assert.Equal(170, PsychicRitualDef_Resurrection.HeldOfferingCount(chanters, Bioferrite()));
        }

        private static IngredientCount Bioferrite()
        {
            IngredientCount offering = new IngredientCount();
            // Only bioferrite passes this filter, so HeldOfferingCount counts just that.
            offering.filter.SetAllow(DefDatabase<ThingDef>.GetNamed("Bioferrite"), true);
            return offering;
        }

        [Fact]
        public void BlockingIssuesListSoulAndCorpseTogether()
        {
            // With no nicks, there are no corpses and no stored souls. Only the invoker is
            // assigned.
            var (invoker, chanters, target) = Setup();
            var assignments = (ResurrectionRitualRoleAssignments)Def.BuildRoleAssignments(new TargetInfo(target));
            assignments.TryAssign(invoker, Def.InvokerRole);
            var issues = Def.BlockingIssues(assignments, TestWorld.Map).ToList();
            // The soul issue and the corpse issue are reported together, not one at a time.
            Assert.Contains("ARR_NoStoredSoul".Translate().Resolve(), issues);
            Assert.Contains("ARR_NoValidCorpse".Translate().Resolve(), issues);
            // One issue states how many items were found, which is zero here.
            Assert.Contains(issues, i => i.Contains("0 found"));
        }
    }
}
