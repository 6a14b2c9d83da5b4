/*
 * Helpers that choose valid host corpses and carry out the resurrection. TryResurrect checks the
 * soul and the corpse and records the body's race, kind, gender and ages. It then destroys the
 * soul's old corpse and the host corpse, rebuilds the stored pawn with the body's values, adds
 * mismatch hediffs and replacement backstories, moves it into the player faction and spawns it
 * near the ritual cell. After spawning it reconciles romantic ties pair by pair and adds a shock
 * hediff whose length falls as ritual quality rises. The corpse lock itself is kept by the soul
 * storage game component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual
{
    public static class ResurrectionRitualUtility
    {
        /// <summary>
        /// Bounds of the shock length in days: quality 1 gives the minimum and quality 0 the
        /// maximum.
        /// </summary>
        private const float MinRitualShockDurationDays = 5f;
        private const float MaxRitualShockDurationDays = 15f;

        /// <summary>
        /// Quality is clamped to 0..1 and interpolated from 15 down to 5 days. Example: 0.5 gives
        /// 10 days, or 600000 ticks at 60000 ticks per day; a quality of 2 clamps to 1 and gives 5
        /// days.
        /// </summary>
        public static int RitualShockDurationTicksFromQuality(float ritualQuality)
        {
            float durationDays = UnityEngine.Mathf.Lerp(MaxRitualShockDurationDays, MinRitualShockDurationDays, UnityEngine.Mathf.Clamp01(ritualQuality));
            return UnityEngine.Mathf.RoundToInt(durationDays * GenDate.TicksPerDay);
        }

        /// <summary>
        /// Returns corpses on the map that pass the full storage check, sorted by the inner pawn's
        /// short label. A null map gives an empty list.
        /// </summary>
        public static List<Corpse> ValidBodyCorpses(Map map)
        {
            if (map == null)
            {
                return new List<Corpse>();
            }

            return map.listerThings.ThingsInGroup(ThingRequestGroup.Corpse)
                .OfType<Corpse>()
                .Where(c => IsValidBodyCorpse(c, map))
                .OrderBy(c => c.InnerPawn.LabelShortCap)
                .ToList();
        }

        public static bool IsRitualCorpseLocked(Thing thing)
        {
            // With no storage component present, no corpse counts as locked.
            return GameComponent_ResurrectionSoulStorage.Current?.IsRitualCorpseLocked(thing) == true;
        }

        public static void UnlockSelectedRitualCorpse(PsychicRitual ritual)
        {
            if (ritual?.assignments is ResurrectionRitualRoleAssignments assignments)
            {
                GameComponent_ResurrectionSoulStorage.Current?.UnlockRitualCorpse(assignments.SelectedCorpse);
            }
        }

        /// <summary>
        /// Checks run in order: existence and spawn state, then map, then humanlike and fresh. With
        /// requireStorage false it stops there. This lets TryResurrect accept the selected corpse
        /// even though the corpse is still locked while the ritual runs, since the caller unlocks
        /// it only after TryResurrect returns.
        /// </summary>
        public static bool IsValidBodyCorpse(Corpse corpse, Map map = null, bool requireStorage = true)
        {
            if (corpse == null || corpse.Destroyed || corpse.Bugged || corpse.InnerPawn == null || !corpse.Spawned)
            {
                return false;
            }

            if (map != null && corpse.MapHeld != map)
            {
                return false;
            }

            if (!corpse.InnerPawn.RaceProps.Humanlike || corpse.GetRotStage() != RotStage.Fresh)
            {
                return false;
            }

            if (!requireStorage)
            {
                return true;
            }

            if (IsRitualCorpseLocked(corpse))
            {
                return false;
            }

            if (!corpse.IsInValidStorage())
            {
                return false;
            }

            // A corpse whose haul destination is a building of another faction is rejected.
            // Destinations that are not buildings pass.
            if (corpse.CurrentHaulDestinationOf() is Building destination && destination.Faction != Faction.OfPlayer)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fails with a translated reason when the soul cannot be resurrected, the corpse is not a
        /// fresh humanlike on this map, or the corpse is not exactly on the ritual cell. Only after
        /// these checks does it destroy anything, so a failure leaves everything as it was.
        /// </summary>
        public static bool TryResurrect(SoulRecord soul, Corpse bodyCorpse, IntVec3 ritualCell, Map map, float ritualQuality, out Pawn resurrected, out string bodyLabel, out string reason)
        {
            resurrected = null;
            bodyLabel = null;
            reason = null;

            if (soul == null || !soul.Resurrectable)
            {
                reason = "ARR_SoulInvalid".Translate();
                return false;
            }

            if (!IsValidBodyCorpse(bodyCorpse, map, requireStorage: false))
            {
                reason = "ARR_CorpseInvalid".Translate();
                return false;
            }

            if (bodyCorpse.PositionHeld != ritualCell)
            {
                reason = "ARR_CorpseNotAtRitualSite".Translate();
                return false;
            }

            // The body's values are captured now because the host corpse is destroyed below.
            Pawn pawn = soul.Pawn;
            Pawn body = bodyCorpse.InnerPawn;
            ThingDef oldRace = pawn.def;
            Gender oldGender = pawn.gender;
            ThingDef oldBodyRace = body.def;
            PawnKindDef oldBodyKind = body.kindDef;
            Gender newGender = body.gender;
            long biologicalTicks = body.ageTracker.AgeBiologicalTicks;
            // Chronological age is kept at least as large as biological age. Example: a body aged
            // 30 biologically and 25 chronologically returns at 30 for both.
            long chronologicalTicks = Math.Max(body.ageTracker.AgeChronologicalTicks, biologicalTicks);
            bodyLabel = body.LabelShortCap;

            // Looks for a standable cell within 5 cells of the corpse and falls back to the ritual
            // cell.
            IntVec3 spawnCell = CellFinder.StandableCellNear(bodyCorpse.PositionHeld, map, 5f);
            if (!spawnCell.IsValid)
            {
                spawnCell = ritualCell;
            }

            Corpse oldCorpse = pawn.Corpse;
            bool usedOwnCorpse = oldCorpse == bodyCorpse;
            bool raceChanged = oldRace != oldBodyRace;
            bool genderChanged = oldGender != newGender;
            // Checked before pawn.def is replaced. It holds only when the soul's pawn already has
            // the body's race and body def, and it decides below whether health is kept through
            // Notify_Resurrected or wiped with Reset.
            bool raceRestored = pawn.def == oldBodyRace && pawn.RaceProps.body == oldBodyRace.race.body;

            // The pawn is detached from its own corpse first. That corpse is destroyed here only
            // if it is not also the host; the host is destroyed below.
            if (oldCorpse != null)
            {
                oldCorpse.InnerPawn = null;
                if (oldCorpse != bodyCorpse && !oldCorpse.Destroyed)
                {
                    oldCorpse.Destroy(DestroyMode.Vanish);
                }
            }

            if (!bodyCorpse.Destroyed)
            {
                bodyCorpse.Destroy(DestroyMode.Vanish);
            }

            // Taken out of the world pawn list before it is reset and spawned as a colonist.
            if (pawn.IsWorldPawn())
            {
                Find.WorldPawns.RemovePawn(pawn);
            }

            // The pawn is set unspawned with fresh components, then given the body's race, kind,
            // gender and ages before its health is handled.
            pawn.ForceSetStateToUnspawned();
            pawn.CreateInitialComponents();
            pawn.def = oldBodyRace;
            pawn.kindDef = oldBodyKind;
            pawn.gender = newGender;
            pawn.ageTracker.AgeBiologicalTicks = biologicalTicks;
            pawn.ageTracker.AgeChronologicalTicks = chronologicalTicks;
            if (raceRestored)
            {
                pawn.health.Notify_Resurrected();
            }
            else
            {
                pawn.health.Reset();
            }

            ApplyBodyMismatchHediffs(pawn, raceChanged, genderChanged, usedOwnCorpse);
            ApplyResurrectedBackstories(pawn);

            if (pawn.Faction != Faction.OfPlayer)
            {
                pawn.SetFaction(Faction.OfPlayer);
            }

            pawn.workSettings?.EnableAndInitialize();
            pawn.relations.hidePawnRelations = false;
            // Spawned before the relation fix and the shock hediff, so both act on the pawn once
            // it is on the map.
            GenSpawn.Spawn(pawn, spawnCell, map);
            ReconcileResurrectedLoveRelations(pawn);
            ApplyRitualShockHediff(pawn, ritualQuality);
            pawn.needs?.AddOrRemoveNeedsAsAppropriate();
            pawn.Drawer.renderer.SetAllGraphicsDirty();
            PortraitsCache.SetDirty(pawn);
            Find.StoryWatcher.watcherPopAdaptation.Notify_PawnEvent(pawn, PopAdaptationEvent.GainedColonist);
            resurrected = pawn;
            return true;
        }

        /// <summary>
        /// Candidates are the pawns related to the resurrected pawn plus every living pawn that
        /// holds a love or ex-love relation toward it. The set removes duplicates, so each pair is
        /// reconciled once.
        /// </summary>
        private static void ReconcileResurrectedLoveRelations(Pawn resurrected)
        {
            if (resurrected?.relations == null)
            {
                return;
            }

            HashSet<Pawn> survivors = new HashSet<Pawn>();
            foreach (Pawn pawn in resurrected.relations.PotentiallyRelatedPawns)
            {
                if (pawn != null)
                {
                    survivors.Add(pawn);
                }
            }

            foreach (Pawn pawn in PawnsFinder.AllMapsWorldAndTemporary_Alive)
            {
                if (HasLoveOrFormerLoveRelation(pawn, resurrected))
                {
                    survivors.Add(pawn);
                }
            }

            foreach (Pawn survivor in survivors)
            {
                ReconcileResurrectedLoveRelationPair(resurrected, survivor);
            }
        }

        /// <summary>
        /// The survivor's view wins unless the survivor has another living active partner, in which
        /// case an active tie is turned into its former form. Example: the resurrected pawn holds
        /// Spouse, the survivor holds nothing and has no other partner, so the desired relation
        /// becomes ExSpouse. If the survivor holds Lover, the result is Lover.
        /// </summary>
        private static void ReconcileResurrectedLoveRelationPair(Pawn resurrected, Pawn survivor)
        {
            if (survivor == null ||
                survivor == resurrected ||
                survivor.Dead ||
                survivor.Destroyed ||
                resurrected.relations == null ||
                survivor.relations == null)
            {
                return;
            }

            PawnRelationDef resurrectedRelation = LoveOrFormerLoveRelationBetween(resurrected, survivor);
            PawnRelationDef survivorRelation = LoveOrFormerLoveRelationBetween(survivor, resurrected);
            PawnRelationDef desiredRelation = survivorRelation;
            PawnRelationDef activeRelation = IsActiveLoveRelation(resurrectedRelation) ? resurrectedRelation : survivorRelation;

            if (IsActiveLoveRelation(activeRelation) && HasLivingActiveLovePartnerOtherThan(survivor, resurrected))
            {
                desiredRelation = FormerLoveRelationFor(activeRelation);
            }
            else if (desiredRelation == null && IsActiveLoveRelation(resurrectedRelation))
            {
                desiredRelation = FormerLoveRelationFor(resurrectedRelation);
            }
            else if (desiredRelation == null && IsFormerLoveRelation(resurrectedRelation))
            {
                desiredRelation = resurrectedRelation;
            }

            if (desiredRelation == null)
            {
                return;
            }

            // Nothing is rewritten when both sides already hold the desired relation.
            if (resurrectedRelation == desiredRelation && survivorRelation == desiredRelation)
            {
                return;
            }

            ForceLoveRelationBetween(resurrected, survivor, desiredRelation);
        }

        private static PawnRelationDef LoveOrFormerLoveRelationBetween(Pawn pawn, Pawn other)
        {
            if (pawn?.relations == null || other == null)
            {
                return null;
            }

            // Checked in priority order and the first match is returned, so an existing Spouse
            // hides an ExLover between the same pair.
            foreach (PawnRelationDef relationDef in new[] { PawnRelationDefOf.Spouse, PawnRelationDefOf.Fiance, PawnRelationDefOf.Lover, PawnRelationDefOf.ExSpouse, PawnRelationDefOf.ExLover })
            {
                if (relationDef != null && pawn.relations.DirectRelationExists(relationDef, other))
                {
                    return relationDef;
                }
            }

            return null;
        }

        private static bool HasLoveOrFormerLoveRelation(Pawn pawn, Pawn other)
        {
            return LoveOrFormerLoveRelationBetween(pawn, other) != null;
        }

        /// <summary>
        /// Looks at the survivor's direct relations for a Spouse, Fiance or Lover with someone
        /// other than the resurrected pawn who is alive and not destroyed.
        /// </summary>
        private static bool HasLivingActiveLovePartnerOtherThan(Pawn pawn, Pawn other)
        {
            if (pawn?.relations == null)
            {
                return false;
            }

            foreach (DirectPawnRelation relation in pawn.relations.DirectRelations)
            {
                Pawn partner = relation.otherPawn;
                if (partner != null &&
                    partner != other &&
                    !partner.Dead &&
                    !partner.Destroyed &&
                    IsActiveLoveRelation(relation.def))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsActiveLoveRelation(PawnRelationDef relationDef)
        {
            return relationDef == PawnRelationDefOf.Spouse ||
                   relationDef == PawnRelationDefOf.Fiance ||
                   relationDef == PawnRelationDefOf.Lover;
        }

        private static bool IsFormerLoveRelation(PawnRelationDef relationDef)
        {
            return relationDef == PawnRelationDefOf.ExSpouse ||
                   relationDef == PawnRelationDefOf.ExLover;
        }

        private static PawnRelationDef FormerLoveRelationFor(PawnRelationDef relationDef)
        {
            // Every active kind except Spouse maps to ExLover, so a Fiance becomes an ExLover.
            return relationDef == PawnRelationDefOf.Spouse
                ? PawnRelationDefOf.ExSpouse
                : PawnRelationDefOf.ExLover;
        }

        /// <summary>
        /// Clears all five love kinds in both directions, then adds the one desired relation from
        /// the first pawn to the second.
        /// </summary>
        private static void ForceLoveRelationBetween(Pawn first, Pawn second, PawnRelationDef desiredRelation)
        {
            foreach (PawnRelationDef relationDef in new[] { PawnRelationDefOf.Spouse, PawnRelationDefOf.Fiance, PawnRelationDefOf.Lover, PawnRelationDefOf.ExSpouse, PawnRelationDefOf.ExLover })
            {
                RemoveDirectRelationEntries(first, second, relationDef);
                RemoveDirectRelationEntries(second, first, relationDef);
            }

            first.relations.AddDirectRelation(desiredRelation, second);
        }

        private static void RemoveDirectRelationEntries(Pawn pawn, Pawn other, PawnRelationDef relationDef)
        {
            if (pawn?.relations?.DirectRelations == null || other == null || relationDef == null)
            {
                return;
            }

            pawn.relations.DirectRelations.RemoveAll(relation =>
                relation.def == relationDef &&
                relation.otherPawn == other);
        }

        /// <summary>
        /// The hediff is added first and its disappear time is then set from quality. A missing def
        /// or missing health tracker means no shock.
        /// </summary>
        private static void ApplyRitualShockHediff(Pawn pawn, float ritualQuality)
        {
            HediffDef def = DefDatabase<HediffDef>.GetNamedSilentFail("ARR_ResurrectionRitualShock");
            if (def == null || pawn?.health == null)
            {
                return;
            }

            Hediff hediff = HediffMaker.MakeHediff(def, pawn);
            pawn.health.AddHediff(hediff);
            hediff.TryGetComp<HediffComp_Disappears>()?.SetDuration(RitualShockDurationTicksFromQuality(ritualQuality));
        }

        private static void ApplyBodyMismatchHediffs(Pawn pawn, bool raceChanged, bool genderChanged, bool usedOwnCorpse)
        {
            // Using the pawn's own corpse adds no mismatch hediffs.
            if (usedOwnCorpse || pawn?.health == null)
            {
                return;
            }

            if (raceChanged)
            {
                AddHediffIfMissing(pawn, "ARR_ReturnedDifferentRace");
            }

            if (genderChanged)
            {
                AddHediffIfMissing(pawn, "ARR_ReturnedDifferentGender");
            }
        }

        private static void AddHediffIfMissing(Pawn pawn, string defName)
        {
            HediffDef hediffDef = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
            // Adds the hediff only when its def exists and the pawn does not already have it.
            if (hediffDef != null && !pawn.health.hediffSet.HasHediff(hediffDef))
            {
                pawn.health.AddHediff(hediffDef);
            }
        }

        private static void ApplyResurrectedBackstories(Pawn pawn)
        {
            if (pawn.story == null)
            {
                return;
            }

            // Each backstory slot is replaced only when its def is found; otherwise the pawn keeps
            // its old backstory there.
            BackstoryDef childhood = DefDatabase<BackstoryDef>.GetNamedSilentFail("ARR_ResurrectedChildhood");
            BackstoryDef adulthood = DefDatabase<BackstoryDef>.GetNamedSilentFail("ARR_ResurrectedAdulthood");
            if (childhood != null)
            {
                pawn.story.Childhood = childhood;
            }

            if (adulthood != null)
            {
                pawn.story.Adulthood = adulthood;
            }
        }
    }
}
