// Stand-in for the game (Verse.AI): jobs, toils run in order each tick, reservations and hauling entry points.
// Walking is a plain move to the destination; carrying and inventory are plain lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using Verse.AI.Group;

namespace Verse
{
    public enum TargetIndex { None, A, B, C }

    public struct LocalTargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        public LocalTargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; }
        public LocalTargetInfo(IntVec3 cell) { thingInt = null; cellInt = cell; }
        public static LocalTargetInfo Invalid => new LocalTargetInfo(IntVec3.Invalid);
        public Thing Thing => thingInt;
        public Pawn Pawn => thingInt as Pawn;
        public bool HasThing => thingInt != null;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;
        public static implicit operator LocalTargetInfo(Thing t) => new LocalTargetInfo(t);
        public static implicit operator LocalTargetInfo(IntVec3 c) => new LocalTargetInfo(c);
        public static explicit operator LocalTargetInfo(TargetInfo t) => t.HasThing ? new LocalTargetInfo(t.Thing) : new LocalTargetInfo(t.Cell);
    }

    public struct TargetInfo
    {
        private Thing thingInt;
        private IntVec3 cellInt;
        private Map mapInt;
        public TargetInfo(Thing thing) { thingInt = thing; cellInt = IntVec3.Invalid; mapInt = null; }
        public TargetInfo(IntVec3 cell, Map map) { thingInt = null; cellInt = cell; mapInt = map; }
        public static TargetInfo Invalid => new TargetInfo(IntVec3.Invalid, null);
        public Thing Thing => thingInt;
        public bool HasThing => thingInt != null;
        public bool IsValid => thingInt != null || cellInt.IsValid;
        public IntVec3 Cell => thingInt != null ? thingInt.PositionHeld : cellInt;
        public Map Map => thingInt != null ? thingInt.MapHeld : mapInt;
        public static implicit operator TargetInfo(Thing t) => new TargetInfo(t);
        public void ExposeData(string label)
        {
            Scribe_References.Look(ref thingInt, label + "Thing");
            Scribe_Values.Look(ref cellInt, label + "Cell", IntVec3.Invalid);
            Scribe_References.Look(ref mapInt, label + "Map");
        }
    }
}

namespace Verse.AI
{
    public enum PathEndMode { None, OnCell, Touch, ClosestTouch, InteractionCell }
    public enum Danger { None, Some, Deadly }
    public enum JobCondition { None, Ongoing, Succeeded, Incompletable, InterruptForced, InterruptOptional, Errored }
    public enum JobTag { NoTag, Misc }
    public enum ToilCompleteMode { Undefined, Instant, PatherArrival, Delay, Never }

    public struct TraverseParms
    {
        public Pawn pawn;
        /// <summary>
        /// maxDanger is dropped here; the game keeps it on the parms for its path checks.
        /// </summary>
        public static TraverseParms For(Pawn pawn, Danger maxDanger = Danger.Deadly) => new TraverseParms { pawn = pawn };
    }

    public class JobDef : Def
    {
        public Type driverClass;
        public string reportString;
    }

    public class Job : IExposable, ILoadReferenceable
    {
        public JobDef def;
        public LocalTargetInfo targetA, targetB, targetC;
        public int count = -1;
        public bool ignoreForbidden, playerForced, forceSleep, startInvoluntarySleep;
        public Lord lord;
        public int loadID;
        public LocalTargetInfo GetTarget(TargetIndex ind) => ind switch { TargetIndex.A => targetA, TargetIndex.B => targetB, TargetIndex.C => targetC, _ => LocalTargetInfo.Invalid };
        public string GetUniqueLoadID() => "Job_" + loadID;
        /// <summary>
        /// Saves only def; the game's job also saves its targets, count and flags, so a loaded job
        /// here has no targets.
        /// </summary>
        public void ExposeData() => Scribe_Defs.Look(ref def, "def");
    }

    public static class JobMaker
    {
        private static int nextId;
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA, loadID = ++nextId };
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA, LocalTargetInfo targetB) => new Job { def = def, targetA = targetA, targetB = targetB, loadID = ++nextId };
    }

    public class Toil
    {
        public string debugName;
        public Pawn actor;
        public Action initAction;
        public Action tickAction;
        public ToilCompleteMode defaultCompleteMode = ToilCompleteMode.Instant;
        public int defaultDuration;
        public List<Action> preInitActions = new List<Action>();
        public List<Action> finishActions = new List<Action>();
        public List<Func<JobCondition>> endConditions = new List<Func<JobCondition>>();
        public void AddPreInitAction(Action a) => preInitActions.Add(a);
        public void AddFinishAction(Action a) => finishActions.Add(a);
        public void AddEndCondition(Func<JobCondition> c) => endConditions.Add(c);
    }

    public static class ToilMaker
    {
        public static Toil MakeToil(string debugName = "") => new Toil { debugName = debugName };
    }

    public abstract class JobDriver : IExposable
    {
        public Pawn pawn;
        public Job job;
        public bool asleep;
        public bool ended;
        private List<Toil> toils = new List<Toil>();
        private int curToilIndex = -1;
        private int ticksLeftThisToil;
        public readonly List<Func<JobCondition>> globalFailConditions = new List<Func<JobCondition>>();

        public Toil CurToil => curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null;
        public virtual bool LookForOtherJobs => true;
        public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;
        protected abstract IEnumerable<Toil> MakeNewToils();
        public virtual string GetReport() => job?.def?.reportString ?? job?.def?.label;
        public virtual void ExposeData() => Scribe_Values.Look(ref asleep, "asleep");

        public void AddFailCondition(Func<bool> condition) => globalFailConditions.Add(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);

        public void SetupToils()
        {
            foreach (Toil toil in MakeNewToils())
            {
                toil.actor = pawn;
                toils.Add(toil);
            }
        }

        public void ReadyForNextToil()
        {
            if (ended) return;
            if (CurToil != null) foreach (Action a in CurToil.finishActions) a();
            curToilIndex++;
            StartCurToil();
        }

        public void JumpToToil(Toil toil)
        {
            if (CurToil != null) foreach (Action a in CurToil.finishActions) a();
            curToilIndex = toils.IndexOf(toil);
            StartCurToil();
        }

        private void StartCurToil()
        {
            Toil toil = CurToil;
            if (toil == null)
            {
                EndJobWith(JobCondition.Succeeded);
                return;
            }
            foreach (Action a in toil.preInitActions) a();
            if (ended || CurToil != toil) return;
            toil.initAction?.Invoke();
            if (ended || CurToil != toil) return;
            if (CheckFail()) return;
            ticksLeftThisToil = toil.defaultDuration;
            if (toil.defaultCompleteMode == ToilCompleteMode.Instant || toil.defaultCompleteMode == ToilCompleteMode.PatherArrival)
                ReadyForNextToil();
        }

        private bool CheckFail()
        {
            foreach (Func<JobCondition> c in globalFailConditions.Concat(CurToil?.endConditions ?? new List<Func<JobCondition>>()))
            {
                JobCondition result = c();
                if (result != JobCondition.Ongoing)
                {
                    EndJobWith(result);
                    return true;
                }
            }
            return false;
        }

        public void DriverTick()
        {
            Toil toil = CurToil;
            if (ended || toil == null || CheckFail()) return;
            toil.tickAction?.Invoke();
            if (ended || CurToil != toil) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay && --ticksLeftThisToil <= 0) ReadyForNextToil();
        }

        public void EndJobWith(JobCondition condition)
        {
            if (!ended) pawn.jobs.EndCurrentJob(condition);
        }

        public void Cleanup(JobCondition condition)
        {
            ended = true;
            if (CurToil != null) foreach (Action a in CurToil.finishActions) a();
        }
    }

    public class JobDriver_LayDown : JobDriver
    {
        public Building_Bed Bed => job.GetTarget(TargetIndex.A).Thing as Building_Bed;
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Bed.ClaimBedIfNonMedical(TargetIndex.A);
            yield return Toils_Bed.GotoBed(TargetIndex.A);
            yield return Toils_LayDown.LayDown(TargetIndex.A, Bed != null, LookForOtherJobs);
        }
        public override string GetReport() => asleep ? "ReportSleeping".Translate() : "ReportLayingDown".Translate();
    }

    /// <summary>The host's take-to-inventory job: walk to the thing and put up to job.count of it into the inventory.</summary>
    public class JobDriver_TakeToInventory : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed) => pawn.Reserve(job.targetA, job, 10, job.count, null, errorOnFailed);
        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDestroyedOrNull(TargetIndex.A);
            yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch);
            Toil take = ToilMaker.MakeToil("TakeToInventory");
            take.initAction = () =>
            {
                Thing thing = job.targetA.Thing;
                pawn.inventory.innerContainer.TryAdd(thing.SplitOff(Math.Min(job.count < 0 ? thing.stackCount : job.count, thing.stackCount)));
            };
            yield return take;
        }
    }

    public class JobDriver_Goto : JobDriver
    {
        protected override IEnumerable<Toil> MakeNewToils()
        {
            yield return Toils_Goto.GotoCell(TargetIndex.A, PathEndMode.OnCell);
        }
    }

    public class Pawn_JobTracker : IExposable
    {
        public Pawn pawn;
        public Job curJob;
        public JobDriver curDriver;
        public Pawn_JobTracker() { }
        public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

        /// <summary>
        /// tag and requestQueueing are ignored: the current job is always ended and the new one
        /// started at once, whereas the game can queue the order.
        /// </summary>
        public bool TryTakeOrderedJob(Job job, JobTag tag = JobTag.Misc, bool requestQueueing = false)
        {
            EndCurrentJob(JobCondition.InterruptForced);
            return StartJob(job);
        }

        public bool StartJob(Job newJob)
        {
            if (pawn.Dead || newJob?.def?.driverClass == null) return false;
            JobDriver driver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
            driver.pawn = pawn;
            driver.job = newJob;
            if (!driver.TryMakePreToilReservations(false))
            {
                pawn.MapHeld?.reservationManager.ReleaseAllForJob(newJob);
                return false;
            }
            curJob = newJob;
            curDriver = driver;
            driver.SetupToils();
            driver.ReadyForNextToil();
            return true;
        }

        /// <summary>
        /// startNewJob and canReturnToPool are ignored; nothing new is started after the end, while
        /// the game looks for a next job unless told not to.
        /// </summary>
        public void EndCurrentJob(JobCondition condition, bool startNewJob = true, bool canReturnToPool = true)
        {
            Job job = curJob;
            JobDriver driver = curDriver;
            if (job == null) return;
            driver?.Cleanup(condition);
            curJob = null;
            curDriver = null;
            pawn.posture = PawnPosture.Standing;
            pawn.MapHeld?.reservationManager.ReleaseAllForJob(job);
            job.lord?.Notify_PawnJobDone(pawn, job, condition);
        }

        public void StopAll() => EndCurrentJob(JobCondition.InterruptForced, false);

        public void JobTrackerTick() => curDriver?.DriverTick();

        public void ExposeData() { }
    }

    public class ReservationManager
    {
        private class Reservation { public Pawn claimant; public LocalTargetInfo target; public Job job; public int maxPawns; }
        private readonly List<Reservation> reservations = new List<Reservation>();
        public bool CanReserve(Pawn claimant, LocalTargetInfo target, int maxPawns = 1) =>
            target.IsValid && reservations.Count(r => r.claimant != claimant && SameTarget(r.target, target)) < Math.Max(1, maxPawns);
        public bool Reserve(Pawn claimant, Job job, LocalTargetInfo target, int maxPawns = 1)
        {
            if (!CanReserve(claimant, target, maxPawns)) return false;
            reservations.Add(new Reservation { claimant = claimant, target = target, job = job, maxPawns = maxPawns });
            return true;
        }
        public void ReleaseAllForJob(Job job) => reservations.RemoveAll(r => r.job == job);
        public bool IsReservedByAnyoneOf(LocalTargetInfo target) => reservations.Any(r => SameTarget(r.target, target));
        private static bool SameTarget(LocalTargetInfo a, LocalTargetInfo b) => a.HasThing ? a.Thing == b.Thing : !b.HasThing && a.Cell == b.Cell;
    }

    public static class ReservationUtility
    {
        /// <summary>
        /// stackCount, layer and errorOnFailed are ignored, and a failed reservation logs nothing;
        /// the game weighs stack counts and layers and can report the failure.
        /// </summary>
        public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, object layer = null, bool errorOnFailed = true) =>
            p.MapHeld != null && p.MapHeld.reservationManager.Reserve(p, job, target, maxPawns);
        public static bool CanReserve(this Pawn p, LocalTargetInfo target, int maxPawns = 1, int stackCount = -1, object layer = null, bool ignoreOtherReservations = false) =>
            p.MapHeld != null && (ignoreOtherReservations || p.MapHeld.reservationManager.CanReserve(p, target, maxPawns));
        public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger, int maxPawns = 1) =>
            p.CanReach(target, peMode, maxDanger) && p.CanReserve(target, maxPawns);
    }

    public static class ReachabilityUtility
    {
        /// <summary>
        /// No path search: only spawned, not downed, same map and in bounds are checked, and peMode
        /// and maxDanger are ignored, unlike the game's pathing check.
        /// </summary>
        public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger) =>
            pawn.Spawned && !pawn.Downed && dest.IsValid && (!dest.HasThing || dest.Thing.MapHeld == pawn.Map) && dest.Cell.InBounds(pawn.Map);
    }

    public static class GenClosest
    {
        public static Thing ClosestThingReachable(IntVec3 root, Map map, ThingRequest thingReq, PathEndMode peMode, TraverseParms traverseParams, float maxDistance = 9999f, Predicate<Thing> validator = null) =>
            map?.listerThings.AllThings.Where(t => t.Spawned && thingReq.Accepts(t) && t.Position.DistanceTo(root) <= maxDistance && (traverseParams.pawn == null || traverseParams.pawn.CanReach(t, peMode, Danger.Deadly)) && (validator == null || validator(t)))
                .OrderBy(t => t.Position.DistanceToSquared(root)).FirstOrDefault();
    }

    /// <summary>The game's hauling entry points, in plain form: haul to the nearest free storage cell.</summary>
    public static class HaulAIUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Job HaulToStorageJob(Pawn p, Thing t, bool forced = false)
        {
            IntVec3 cell = StoreUtility.FirstStorageCellFor(t);
            return cell.IsValid ? JobMaker.MakeJob(JobDefOf.HaulToCell, t, cell) : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanHaulAside(Pawn p, Thing t, out IntVec3 storeCell)
        {
            storeCell = t.Spawned ? CellFinder.StandableCellNear(t.Position + new IntVec3(1, 0, 0), t.Map, 3f) : IntVec3.Invalid;
            return storeCell.IsValid && t.def.EverHaulable;
        }
    }

    public static class GenAI
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanUseItemForWork(Pawn p, Thing item) => !item.IsForbidden(p) && p.CanReserve(item);
    }

    public static class Toils_General
    {
        public static Toil Label() => ToilMaker.MakeToil("Label");
    }

    public static class Toils_Jump
    {
        public static Toil JumpIf(Toil jumpTarget, Func<bool> condition)
        {
            Toil toil = ToilMaker.MakeToil("JumpIf");
            toil.initAction = () => { if (condition()) toil.actor.jobs.curDriver.JumpToToil(jumpTarget); };
            return toil;
        }
    }

    public static class Toils_Goto
    {
        public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = ToilMaker.MakeToil("GotoThing");
            toil.initAction = () => MoveTo(toil.actor, toil.actor.CurJob.GetTarget(ind).Cell);
            toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            return toil;
        }

        public static Toil GotoCell(TargetIndex ind, PathEndMode peMode)
        {
            Toil toil = ToilMaker.MakeToil("GotoCell");
            toil.initAction = () => MoveTo(toil.actor, toil.actor.CurJob.GetTarget(ind).Cell);
            toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            return toil;
        }

        /// <summary>Walking is a plain move.</summary>
        public static void MoveTo(Pawn pawn, IntVec3 cell)
        {
            if (pawn.Spawned && cell.InBounds(pawn.Map)) pawn.Position = cell;
            else pawn.jobs.curDriver?.EndJobWith(JobCondition.Incompletable);
        }
    }

    public static class Toils_Haul
    {
        public static Toil StartCarryThing(TargetIndex ind)
        {
            Toil toil = ToilMaker.MakeToil("StartCarryThing");
            toil.initAction = () =>
            {
                Job job = toil.actor.CurJob;
                Thing thing = job.GetTarget(ind).Thing;
                Thing piece = thing.SplitOff(job.count > 0 ? Math.Min(job.count, thing.stackCount) : thing.stackCount);
                if (!toil.actor.carryTracker.TryStartCarry(piece)) toil.actor.jobs.curDriver.EndJobWith(JobCondition.Incompletable);
            };
            return toil;
        }

        public static Toil CarryHauledThingToCell(TargetIndex ind, PathEndMode peMode) => Toils_Goto.GotoCell(ind, peMode);
    }

    public static class Toils_Bed
    {
        /// <summary>
        /// claimantIndex is ignored and any bed is claimed, medical or not; the game leaves medical
        /// beds unclaimed.
        /// </summary>
        public static Toil ClaimBedIfNonMedical(TargetIndex ind, TargetIndex claimantIndex = TargetIndex.None)
        {
            Toil toil = ToilMaker.MakeToil("ClaimBed");
            toil.initAction = () => (toil.actor.CurJob.GetTarget(ind).Thing as Building_Bed)?.Claim(toil.actor);
            return toil;
        }

        public static Toil GotoBed(TargetIndex ind)
        {
            Toil toil = ToilMaker.MakeToil("GotoBed");
            toil.initAction = () => Toils_Goto.MoveTo(toil.actor, toil.actor.CurJob.GetTarget(ind).Thing.Position);
            toil.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            return toil;
        }
    }

    public static class Toils_LayDown
    {
        /// <summary>Lies down; a pawn that may sleep falls asleep at once when the job forces sleep or its rest is below 0.75, and rests while asleep.</summary>
        public static Toil LayDown(TargetIndex bedOrRestSpotIndex, bool hasBed, bool lookForOtherJobs, bool canSleep = true, bool gainRestAndHealth = true)
        {
            Toil toil = ToilMaker.MakeToil("LayDown");
            toil.initAction = () =>
            {
                toil.actor.posture = hasBed ? PawnPosture.LayingInBed : PawnPosture.LayingOnGroundNormal;
                toil.actor.jobs.curDriver.asleep = false;
            };
            toil.tickAction = () =>
            {
                Pawn actor = toil.actor;
                JobDriver driver = actor.jobs.curDriver;
                Need_Rest rest = actor.needs?.rest;
                if (!driver.asleep && canSleep && (actor.CurJob.forceSleep || actor.CurJob.startInvoluntarySleep || rest == null || rest.CurLevel < 0.75f))
                    driver.asleep = true;
                // Rest rises by a fixed amount per tick; in the game the gain depends on the bed's
                // rest effectiveness.
                if (driver.asleep && rest != null) rest.CurLevel += 1f / 10000f;
                if (driver.asleep && !actor.CurJob.forceSleep && rest != null && rest.CurLevel >= 1f)
                    driver.EndJobWith(JobCondition.Succeeded);
            };
            toil.AddFinishAction(() => toil.actor.posture = PawnPosture.Standing);
            toil.defaultCompleteMode = ToilCompleteMode.Never;
            return toil;
        }
    }

    public static class ToilFailConditions
    {
        public static Toil FailOn(this Toil toil, Func<bool> condition)
        {
            toil.AddEndCondition(() => condition() ? JobCondition.Incompletable : JobCondition.Ongoing);
            return toil;
        }

        public static Toil FailOnDespawnedOrNull(this Toil toil, TargetIndex ind) =>
            toil.FailOn(() => toil.actor.CurJob.GetTarget(ind).Thing is Thing t ? !t.Spawned : true);

        /// <summary>
        /// Adds no condition and returns the toil as is; the game fails the toil when another pawn
        /// is physically interacting with the target.
        /// </summary>
        public static Toil FailOnSomeonePhysicallyInteracting(this Toil toil, TargetIndex ind) => toil;

        public static T FailOnDestroyedOrNull<T>(this T driver, TargetIndex ind) where T : JobDriver
        {
            driver.AddFailCondition(() => driver.job.GetTarget(ind).Thing is Thing t ? t.Destroyed : true);
            return driver;
        }

        /// <summary>
        /// Adds no condition; the game fails the job when the target is burning.
        /// </summary>
        public static T FailOnBurningImmobile<T>(this T driver, TargetIndex ind) where T : JobDriver => driver;
    }

    public class DutyDef : Def { }

    public class PawnDuty
    {
        public DutyDef def;
        public LocalTargetInfo focus;
        public PawnDuty(DutyDef def, LocalTargetInfo focus) { this.def = def; this.focus = focus; }
    }
}
