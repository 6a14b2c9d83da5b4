/*
 * Adds three pieces for the resurrection ritual. A lay-down job keeps a pawn awake in bed for a
 * fixed time, throwing small overhead motes that float along a curve, and then puts the pawn into
 * forced sleep. A hauling job carries a chosen corpse to a target cell and forbids it there. A
 * Harmony prefix replaces the normal psychic ritual start with a custom dialog when the ritual is
 * the resurrection kind, and the role assignments it builds save the chosen soul by id and the
 * corpse by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using Verse.Sound;

namespace AnomalyResurrectionRitual
{
    /// <summary>
    /// Over its lifespan the mote moves along a quadratic Bezier curve: from the left end it bends
    /// forward toward a peak point and lands at the right end, while its tilt turns from negative
    /// to positive.
    /// </summary>
    public sealed class Mote_CountingSheepArc : Mote
    {
        /// <summary>
        /// Every curve parameter is saved in ExposeData, so a mote reloaded from a save resumes the
        /// same path.
        /// </summary>
        private Vector3 origin;
        private Vector3 forward;
        private Vector3 side;
        private float span;
        private float forwardDistance;
        private float peakForwardDistance;
        private float altitude;
        private float rotationStart;
        private float rotationEnd;

        /// <summary>
        /// Call this before spawning. It places the mote at progress 0, the left end, so the first
        /// frame is drawn there. The start tilt is between -12 and -4 degrees and the end tilt
        /// between 4 and 12, so every mote tips the same way across its flight.
        /// </summary>
        public void SetupArc(Vector3 origin, Rot4 facing, float span, float forwardDistance, float peakForwardDistance)
        {
            this.origin = origin;
            this.forward = Vector3.forward;
            this.side = Vector3.right;
            this.span = span;
            this.forwardDistance = forwardDistance;
            this.peakForwardDistance = peakForwardDistance;
            // PositionAt uses the PawnState layer instead when altitude is not positive, for
            // example when it is left at its default 0.
            this.altitude = Altitudes.AltitudeFor(AltitudeLayer.MoteOverhead) + 0.08f;
            this.rotationStart = Rand.Range(-12f, -4f);
            this.rotationEnd = Rand.Range(4f, 12f);

            this.exactPosition = PositionAt(0f);
            this.exactRotation = rotationStart;
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref origin, "origin");
            Scribe_Values.Look(ref forward, "forward");
            Scribe_Values.Look(ref side, "side");
            Scribe_Values.Look(ref span, "span", 0.75f);
            Scribe_Values.Look(ref forwardDistance, "forwardDistance", 0.24f);
            Scribe_Values.Look(ref peakForwardDistance, "peakForwardDistance", 0.62f);
            Scribe_Values.Look(ref altitude, "altitude");
            Scribe_Values.Look(ref rotationStart, "rotationStart");
            Scribe_Values.Look(ref rotationEnd, "rotationEnd");
        }

        protected override void TimeInterval(float deltaTime)
        {
            base.TimeInterval(deltaTime);
            if (Destroyed)
            {
                return;
            }

            // Progress is age divided by lifespan, clamped to 0..1. The 0.01 floor avoids dividing
            // by zero. With a 2 s lifespan, a mote aged 0.5 s is at 0.25.
            float progress = Mathf.Clamp01(AgeSecs / Mathf.Max(0.01f, def.mote.Lifespan));
            exactPosition = PositionAt(progress);
            exactRotation = Mathf.Lerp(rotationStart, rotationEnd, progress);

            // The grid position only follows the curve while it stays inside the map, so a point
            // off the map keeps the last valid cell.
            IntVec3 gridPosition = exactPosition.ToIntVec3();
            if (gridPosition.IsValid && gridPosition.InBounds(Map))
            {
                base.Position = gridPosition;
            }
        }

        /// <summary>
        /// The three nested Lerps form a quadratic Bezier with the peak as control point, so the
        /// curve never reaches the peak itself. With the sleep driver's values (span 0.96, head
        /// distance 0.36, peak 0.92) at progress 0.5: x is 0 and z is 0.25*0.36 + 0.5*0.92 +
        /// 0.25*0.36 = 0.64.
        /// </summary>
        private Vector3 PositionAt(float progress)
        {
            Vector3 left = origin + forward * forwardDistance - side * (span * 0.5f);
            Vector3 peak = origin + forward * peakForwardDistance;
            Vector3 right = origin + forward * forwardDistance + side * (span * 0.5f);

            Vector3 rising = Vector3.Lerp(left, peak, progress);
            Vector3 settling = Vector3.Lerp(peak, right, progress);
            Vector3 pos = Vector3.Lerp(rising, settling, progress);
            // The interpolated y is overwritten so the mote is drawn at one fixed altitude along
            // the whole curve.
            pos.y = altitude > 0f ? altitude : Altitudes.AltitudeFor(AltitudeLayer.PawnState) + 0.08f;
            return pos;
        }
    }


    /// <summary>
    /// Toils run in order: claim the bed, walk to it, lie awake for a fixed time while throwing
    /// sheep motes, then sleep by force for a fixed time.
    /// </summary>
    public sealed class JobDriver_SleepAnyway : JobDriver_LayDown
    {
        /// <summary>
        /// The pawn lies awake for 720 ticks, then sleeps for 10000 ticks, which is four in-game
        /// hours at 2500 ticks per hour.
        /// </summary>
        private const int RestBeforeSleepTicks = 720;
        private const int ForcedSleepTicks = 4 * GenDate.TicksPerHour;
        /// <summary>
        /// With 120 to 150 ticks between motes and the first one due at once, the 720-tick rest
        /// throws about five or six motes.
        /// </summary>
        private const int MinSheepMoteIntervalTicks = 120;
        private const int MaxSheepMoteIntervalTicks = 150;
        private const float SheepArcSpan = 0.96f;
        private const float SheepArcHeadDistance = 0.36f;
        private const float SheepArcPeakDistance = 0.92f;
        private const string CountingSheepMoteDefName = "ARR_Mote_CountingSheep";
        /// <summary>
        /// The def is cached after the first successful lookup. While the def is missing, the
        /// lookup returns null, is retried on each access, and no mote is thrown.
        /// </summary>
        private static ThingDef countingSheepMoteDef;
        private int nextSheepMoteTick;

        private static ThingDef CountingSheepMoteDef =>
            countingSheepMoteDef ?? (countingSheepMoteDef = DefDatabase<ThingDef>.GetNamedSilentFail(CountingSheepMoteDefName));

        public override bool LookForOtherJobs => false;

        public override string GetReport()
        {
            if (asleep)
            {
                return "ReportSleeping".Translate();
            }

            return "ARR_ReportTryingToSleep".Translate();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref nextSheepMoteTick, "nextSheepMoteTick");
        }

        private void TryThrowCountingSheepMote()
        {
            if (pawn == null || !pawn.Spawned || pawn.Map == null || CountingSheepMoteDef == null)
            {
                return;
            }

            int now = Find.TickManager.TicksGame;
            if (now < nextSheepMoteTick)
            {
                return;
            }

            // The next throw is scheduled before the view and saturation checks, so a skipped
            // throw still waits a full interval.
            nextSheepMoteTick = now + Rand.RangeInclusive(MinSheepMoteIntervalTicks, MaxSheepMoteIntervalTicks);

            Rot4 facing = CountingSheepFacing();
            Vector3 origin = CountingSheepHeadOrigin(facing);
            IntVec3 gridPosition = origin.ToIntVec3();
            // If the head point falls off the map, the pawn's own cell is used for spawning.
            // SetupArc still places the exact position at the head point.
            if (!gridPosition.InBounds(pawn.Map))
            {
                gridPosition = pawn.Position;
            }

            if (!gridPosition.InBounds(pawn.Map) || !GenView.ShouldSpawnMotesAt(origin, pawn.Map) || pawn.Map.moteCounter.SaturatedLowPriority)
            {
                return;
            }

            // The def named above must use this mote class, or this cast throws.
            Mote_CountingSheepArc arc = (Mote_CountingSheepArc)ThingMaker.MakeThing(CountingSheepMoteDef);
            arc.Scale = Rand.Range(0.84f, 1.08f);
            arc.SetupArc(origin, facing, SheepArcSpan, SheepArcHeadDistance, SheepArcPeakDistance);
            GenSpawn.Spawn(arc, gridPosition, pawn.Map);
        }

        private Rot4 CountingSheepFacing()
        {
            PawnRenderer renderer = pawn?.Drawer?.renderer;
            // A standing pawn uses its own rotation. A lying pawn uses the renderer's laying
            // facing, then its rotation, then south. Any invalid result becomes south.
            Rot4 facing = pawn != null && pawn.GetPosture() == PawnPosture.Standing
                ? pawn.Rotation
                : renderer?.LayingFacing() ?? pawn?.Rotation ?? Rot4.South;
            return facing.IsValid ? facing : Rot4.South;
        }

        private Vector3 CountingSheepHeadOrigin(Rot4 facing)
        {
            Vector3 bodyPos = CountingSheepBodyDrawPos();
            PawnRenderer renderer = pawn?.Drawer?.renderer;
            // Humanlike pawns with a renderer get the head offset for their facing. Other pawns
            // get a fixed offset of 0.32 along z.
            if (renderer != null && pawn?.RaceProps?.Humanlike == true)
            {
                bodyPos += renderer.BaseHeadOffsetAt(facing);
            }
            else
            {
                bodyPos.z += 0.32f;
            }

            // The altitude is reset so the mote origin sits above pawns, whatever altitude the
            // body position had.
            bodyPos.y = Altitudes.AltitudeFor(AltitudeLayer.MoteOverhead) + 0.08f;
            return bodyPos;
        }

        /// <summary>
        /// Rebuilds where a humanlike pawn in bed is drawn. The point starts at the bed cell, at
        /// the higher of the bed layer and LayingPawn, and then shifts along the bed's facing by
        /// the draw offset. Pawns not in a bed, or not humanlike, use their draw position instead.
        /// </summary>
        private Vector3 CountingSheepBodyDrawPos()
        {
            Building_Bed bed = pawn?.CurrentBed();
            if (bed == null || pawn?.RaceProps?.Humanlike != true)
            {
                return pawn?.DrawPos ?? Vector3.zero;
            }

            AltitudeLayer layer = (AltitudeLayer)Mathf.Max((int)bed.def.altitudeLayer, (int)AltitudeLayer.LayingPawn);
            Vector3 pos = pawn.Position.ToVector3ShiftedWithAltitude(layer);
            Rot4 bodyRotation = bed.Rotation;
            // Adding 2 reverses the rotation, so subtracting its facing cell moves along the bed's
            // own facing. For a north-facing bed, the reversed rotation is south (0,0,-1), so the
            // point moves north by pawnDrawOffset.
            bodyRotation.AsInt += 2;
            PawnRenderer renderer = pawn.Drawer?.renderer;
            float pawnDrawOffset = bed.def.building.bed_pawnDrawOffset;
            if (renderer != null && pawn.story?.bodyType != null)
            {
                pawnDrawOffset += renderer.BaseHeadOffsetAt(Rot4.South).z + pawn.story.bodyType.bedOffset;
            }
            return pos - bodyRotation.FacingCell.ToVector3() * pawnDrawOffset;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Bed.ClaimBedIfNonMedical(TargetIndex.A, TargetIndex.None);
            // Walking fails only when the pawn is downed, cannot crawl and is not already within
            // the bed's footprint.
            yield return Toils_Bed.GotoBed(TargetIndex.A).FailOn(() =>
                pawn.Downed
                && !pawn.health.CanCrawl
                && !GenAdj.OccupiedRect(Bed).Contains(pawn.Position));

            Toil asleepForRest = Toils_LayDown.LayDown(TargetIndex.A, hasBed: true, lookForOtherJobs: false, canSleep: false);
            // The original tick action is wrapped so normal lying-down behavior continues, and a
            // mote is attempted every tick, throttled by nextSheepMoteTick.
            Action restTickAction = asleepForRest.tickAction;
            asleepForRest.tickAction = delegate
            {
                restTickAction?.Invoke();
                TryThrowCountingSheepMote();
            };
            asleepForRest.defaultCompleteMode = ToilCompleteMode.Delay;
            // With canSleep false and a Delay completion, the pawn stays awake for exactly this
            // many ticks before the sleep toil starts.
            asleepForRest.defaultDuration = RestBeforeSleepTicks;
            yield return asleepForRest;

            Toil asleepAnyway = Toils_LayDown.LayDown(TargetIndex.A, hasBed: true, lookForOtherJobs: false, canSleep: true);
            // Pre-init actions run before the lay-down toil's own init, so both flags are already
            // set when it starts.
            asleepAnyway.AddPreInitAction(delegate
            {
                job.forceSleep = true;
                job.startInvoluntarySleep = true;
            });
            // These flags are reset however the toil ends, so forced sleep does not carry over
            // after the job.
            asleepAnyway.AddFinishAction(delegate
            {
                asleep = false;
                job.forceSleep = false;
            });
            asleepAnyway.defaultCompleteMode = ToilCompleteMode.Delay;
            asleepAnyway.defaultDuration = ForcedSleepTicks;
            yield return asleepAnyway;
        }
    }
    public sealed class JobDriver_DeliverCorpseToRitual : JobDriver
    {
        private const TargetIndex CorpseInd = TargetIndex.A;
        private const TargetIndex CellInd = TargetIndex.B;

        private Corpse TargetCorpse => job.GetTarget(CorpseInd).Thing as Corpse;

        /// <summary>
        /// Only the corpse is reserved, for one pawn. The destination cell is not reserved.
        /// </summary>
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            Corpse corpse = TargetCorpse;
            return corpse != null && pawn.Reserve(corpse, job, 1, -1, null, errorOnFailed);
        }

        public override string GetReport()
        {
            return "ARR_ReportDeliveringCorpseToRitual".Translate();
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(CorpseInd);
            this.FailOnBurningImmobile(CellInd);

            Toil done = Toils_General.Label();
            // If the corpse already lies on the target cell, the job jumps to the end label and
            // finishes without hauling.
            yield return Toils_Jump.JumpIf(done, () => TargetCorpse?.Spawned == true && TargetCorpse.Position == job.GetTarget(CellInd).Cell);

            yield return Toils_Goto.GotoThing(CorpseInd, PathEndMode.ClosestTouch).FailOnSomeonePhysicallyInteracting(CorpseInd);
            yield return Toils_Haul.StartCarryThing(CorpseInd);
            yield return Toils_Haul.CarryHauledThingToCell(CellInd, PathEndMode.OnCell);

            Toil drop = ToilMaker.MakeToil("DropResurrectionCorpseAtRitualCell");
            drop.initAction = delegate
            {
                Pawn actor = drop.actor;
                IntVec3 dropCell = actor.CurJob.GetTarget(CellInd).Cell;
                // If nothing is carried or the drop fails, the job ends as incompletable.
                // Forbidding the dropped corpse keeps colonists' ordinary hauling from moving it
                // off the cell.
                if (actor.carryTracker.CarriedThing == null)
                {
                    actor.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return;
                }
                if (!actor.carryTracker.TryDropCarriedThing(dropCell, ThingPlaceMode.Direct, out Thing dropped))
                {
                    actor.jobs.EndCurrentJob(JobCondition.Incompletable);
                    return;
                }

                dropped.SetForbidden(true, warnOnFail: false);
            };
            drop.defaultCompleteMode = ToilCompleteMode.Instant;
            yield return drop;

            yield return done;
        }
    }
    [HarmonyPatch(typeof(PsychicRitualGizmo), "InitializePsychicRitual")]
    public static class PsychicRitualGizmoInitializePatch
    {
        /// <summary>
        /// Any other ritual def returns true, and the original method runs. For the resurrection
        /// def, this builds the assignments and candidate pool, initializes the cast on the
        /// target's map, opens the custom dialog, and returns false to skip the original.
        /// BuildRoleAssignments must return this assignments type, or the cast throws.
        /// </summary>
        public static bool Prefix(PsychicRitualDef_InvocationCircle psychicRitualDef, Thing target)
        {
            if (!(psychicRitualDef is PsychicRitualDef_Resurrection resurrectionRitual))
            {
                return true;
            }

            ResurrectionRitualRoleAssignments roleAssignments =
                (ResurrectionRitualRoleAssignments)resurrectionRitual.BuildRoleAssignments(new TargetInfo(target));
            PsychicRitualCandidatePool candidatePool = resurrectionRitual.FindCandidatePool();
            resurrectionRitual.InitializeCast(target.Map);
            Find.WindowStack.Add(new Dialog_BeginResurrectionRitual(resurrectionRitual, candidatePool, roleAssignments, target.Map));
            return false;
        }
    }

    public sealed class ResurrectionRitualRoleAssignments : PsychicRitualRoleAssignments, IExposable
    {
        private string selectedSoulId;
        private Corpse selectedCorpse;

        /// <summary>
        /// The soul is resolved on every read from the stored id. It is null when there is no
        /// current storage component.
        /// </summary>
        public SoulRecord SelectedSoul => GameComponent_ResurrectionSoulStorage.Current?.GetSoul(selectedSoulId);
        public Corpse SelectedCorpse => selectedCorpse;

        /// <summary>
        /// This parameterless constructor lets the save system create the object when loading.
        /// </summary>
        public ResurrectionRitualRoleAssignments()
        {
        }

        public ResurrectionRitualRoleAssignments(List<PsychicRitualRoleDef> roles, TargetInfo target)
            : base(roles, target, null)
        {
        }

        public void SetSoul(SoulRecord soul)
        {
            // Passing null clears the selection.
            selectedSoulId = soul?.Id;
        }

        public void SetCorpse(Corpse corpse)
        {
            selectedCorpse = corpse;
        }

        /// <summary>
        /// The public method and the explicit interface method both call the same routine, so
        /// saving behaves the same through either.
        /// </summary>
        public void ExposeData()
        {
            ExposeDataInternal();
        }

        void IExposable.ExposeData()
        {
            ExposeDataInternal();
        }

        private void ExposeDataInternal()
        {
            base.ExposeData();
            Scribe_Values.Look(ref selectedSoulId, "selectedSoulId");
            // The corpse is saved as a reference, so it resolves after loading only if the corpse
            // itself is saved elsewhere in the game.
            Scribe_References.Look(ref selectedCorpse, "selectedCorpse");
        }
    }

}
