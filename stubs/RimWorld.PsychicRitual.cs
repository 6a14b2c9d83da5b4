// Stand-in for the game (RimWorld, Verse.AI.Group): psychic rituals. A lord runs the def's CreateToils in order,
// calling Start, UpdateAllDuties, Tick each game tick, Notify_PawnJobDone and End. Plain work only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;

namespace RimWorld
{
    public class ThingFilter : IExposable
    {
        public bool allowAll;
        private List<ThingDef> allowed = new List<ThingDef>();
        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow && !allowed.Contains(def)) allowed.Add(def);
            if (!allow) allowed.Remove(def);
        }
        public bool Allows(ThingDef def) => allowAll || allowed.Contains(def);
        public bool Allows(Thing t) => t != null && Allows(t.def);
        public string Summary => allowAll ? "anything" : string.Join(", ", allowed.Select(d => d.label ?? d.defName));
        public void ExposeData() => Scribe_Collections.Look(ref allowed, "allowed", LookMode.Def);
    }

    public class IngredientCount : IExposable
    {
        public ThingFilter filter = new ThingFilter();
        private float count = 1f;
        public void SetBaseCount(float value) => count = value;
        public float GetBaseCount() => count;
        public string SummaryFilterFirst => filter.Summary + " x" + Mathf.CeilToInt(count);
        public void ExposeData()
        {
            Scribe_Deep.Look(ref filter, "filter");
            Scribe_Values.Look(ref count, "count", 1f);
        }
    }

    public class PsychicRitualRoleDef : Def
    {
        public int minCount = 1;
        public int maxCount = 1;
    }

    public class PsychicRitualDef : Def
    {
        public virtual List<PsychicRitualToil> CreateToils(PsychicRitual psychicRitual, PsychicRitualGraph parent) => new List<PsychicRitualToil>();
    }

    public class PsychicRitualDef_InvocationCircle : PsychicRitualDef
    {
        public FloatRange hoursUntilOutcome = new FloatRange(1f, 1f);
        public FloatRange hoursUntilHoraxEffect = new FloatRange(0.5f, 0.5f);
        public float invocationCircleRadius = 3f;
        public string outcomeDescription;
        public IngredientCount requiredOffering;
        public PsychicRitualRoleDef invokerRole, chanterRole, targetRole, defenderRole;
        public Map castMap;

        public PsychicRitualRoleDef InvokerRole => invokerRole;
        public PsychicRitualRoleDef ChanterRole => chanterRole;
        public PsychicRitualRoleDef TargetRole => targetRole;
        public PsychicRitualRoleDef DefenderRole => defenderRole;
        public IngredientCount RequiredOffering => requiredOffering;
        public List<PsychicRitualRoleDef> Roles => new[] { invokerRole, chanterRole, targetRole, defenderRole }.Where(r => r != null).ToList();

        public virtual PsychicRitualCandidatePool FindCandidatePool() =>
            new PsychicRitualCandidatePool(Find.CurrentMap.mapPawns.FreeColonistsSpawned, new List<Pawn>());

        public virtual PsychicRitualRoleAssignments BuildRoleAssignments(TargetInfo target) => new PsychicRitualRoleAssignments(Roles, target, null);

        public void InitializeCast(Map map) => castMap = map;

        public override List<PsychicRitualToil> CreateToils(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            Dictionary<PsychicRitualRoleDef, List<IntVec3>> positions = Roles.ToDictionary(r => r, r => psychicRitual.assignments.AssignedPawns(r).Select(_ => psychicRitual.assignments.Target.Cell).ToList());
            // In this stub every participant of a role gets the target's own cell as its position,
            // whereas the game spreads the roles over spots around the invocation circle;
            // invocationCircleRadius plays no part here.
            return new List<PsychicRitualToil>
            {
                new PsychicRitualToil_GatherForInvocation(psychicRitual, this, positions),
                new PsychicRitualToil_InvokeHorax(invokerRole, PositionsOf(positions, invokerRole), targetRole, null, chanterRole, PositionsOf(positions, chanterRole), defenderRole, null, requiredOffering)
                {
                    hoursUntilOutcome = hoursUntilOutcome.RandomInRange,
                    hoursUntilHoraxEffect = hoursUntilHoraxEffect.RandomInRange
                }
            };
        }

        private static List<IntVec3> PositionsOf(Dictionary<PsychicRitualRoleDef, List<IntVec3>> positions, PsychicRitualRoleDef role) =>
            role != null && positions.TryGetValue(role, out List<IntVec3> cells) ? cells : new List<IntVec3>();

        /// <summary>A role short of its minimum is a blocking issue.</summary>
        public virtual IEnumerable<string> BlockingIssues(PsychicRitualRoleAssignments assignments, Map map)
        {
            foreach (PsychicRitualRoleDef role in Roles)
                if (assignments.RoleAssignedCount(role) < role.minCount)
                    yield return "PsychicRitualNeedsMoreParticipants".Translate(role.LabelCap, role.minCount);
        }

        public virtual TaggedString TimeAndOfferingLabel()
        {
            TaggedString result = "PsychicRitualExpectedDuration".Translate(hoursUntilOutcome.Average.ToString("0.#"));
            if (requiredOffering != null)
                result += "\n" + "PsychicRitualRequiredOffering".Translate().CapitalizeFirst() + ": " + requiredOffering.SummaryFilterFirst;
            return result;
        }

        public virtual TaggedString OutcomeDescription(FloatRange qualityRange, string qualityNumber, PsychicRitualRoleAssignments assignments) => outcomeDescription.Formatted();

        /// <summary>Sums the spawned stacks matching the offering that any of the pawns can reach.</summary>
        public bool OfferingReachable(Map map, List<Pawn> pawns, IngredientCount offering, out int reachableCount)
        {
            reachableCount = map.listerThings.ThingsMatchingFilter(offering.filter)
                .Where(t => t.Spawned && pawns.Any(p => p.CanReach(t, PathEndMode.Touch, Danger.Deadly) && !t.IsForbidden(p)))
                .Sum(t => t.stackCount);
            reachableCount += pawns.Sum(p => p.inventory?.GetDirectlyHeldThings().Where(offering.filter.Allows).Sum(t => t.stackCount) ?? 0);
            return reachableCount >= offering.GetBaseCount();
        }

        public IntVec3 GetBestStandableRolePosition(bool playerRitual, IntVec3 origin, IntVec3 ritualPosition, Map map, float radius)
        {
            IntVec3 cell = CellFinder.StandableCellNear(origin, map, radius);
            return cell.IsValid ? cell : ritualPosition;
        }
    }

    public class PsychicRitualCandidatePool
    {
        public List<Pawn> AllCandidatePawns;
        public List<Pawn> NonAssignablePawns;
        public PsychicRitualCandidatePool(List<Pawn> allCandidatePawns, List<Pawn> nonAssignablePawns)
        {
            AllCandidatePawns = allCandidatePawns;
            NonAssignablePawns = nonAssignablePawns;
        }
    }

    public static class PsychicRitualGizmo
    {
        /// <summary>Opens the begin-ritual dialog for the def on the target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializePsychicRitual(PsychicRitualDef_InvocationCircle psychicRitualDef, Thing target)
        {
            PsychicRitualRoleAssignments assignments = psychicRitualDef.BuildRoleAssignments(new TargetInfo(target));
            PsychicRitualCandidatePool pool = psychicRitualDef.FindCandidatePool();
            psychicRitualDef.InitializeCast(target.Map);
            Find.WindowStack.Add(new Dialog_BeginPsychicRitual(psychicRitualDef, pool, assignments, target.Map));
        }
    }
}

namespace Verse.AI.Group
{
    public class PsychicRitualRoleAssignments : IExposable
    {
        private List<PsychicRitualRoleDef> roles = new List<PsychicRitualRoleDef>();
        private List<Pawn> assignedPawns = new List<Pawn>();
        private List<PsychicRitualRoleDef> assignedRoles = new List<PsychicRitualRoleDef>();
        private TargetInfo target;

        public PsychicRitualRoleAssignments() { }
        public PsychicRitualRoleAssignments(List<PsychicRitualRoleDef> roles, TargetInfo target, Func<Pawn, bool> canAssign)
        {
            this.roles = roles;
            this.target = target;
        }

        public TargetInfo Target => target;
        public List<PsychicRitualRoleDef> Roles => roles;
        public IEnumerable<Pawn> AllAssignedPawns => assignedPawns;
        public IEnumerable<Pawn> AssignedPawns(PsychicRitualRoleDef role) => assignedPawns.Where((p, i) => assignedRoles[i] == role).ToList();
        public int RoleAssignedCount(PsychicRitualRoleDef role) => assignedRoles.Count(r => r == role);
        public PsychicRitualRoleDef RoleForPawn(Pawn pawn) { int i = assignedPawns.IndexOf(pawn); return i < 0 ? null : assignedRoles[i]; }

        /// <summary>Assigns the pawn to the role when the role has room, moving it out of any other role.</summary>
        public bool TryAssign(Pawn pawn, PsychicRitualRoleDef role)
        {
            if (RoleAssignedCount(role) >= role.maxCount) return false;
            RemoveParticipant(pawn);
            assignedPawns.Add(pawn);
            assignedRoles.Add(role);
            return true;
        }

        public void RemoveParticipant(Pawn pawn)
        {
            int i = assignedPawns.IndexOf(pawn);
            if (i < 0) return;
            assignedPawns.RemoveAt(i);
            assignedRoles.RemoveAt(i);
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref roles, "roles", LookMode.Def);
            Scribe_Collections.Look(ref assignedPawns, "assignedPawns", LookMode.Reference);
            Scribe_Collections.Look(ref assignedRoles, "assignedRoles", LookMode.Def);
            target.ExposeData("target");
        }
    }

    public abstract class LordJob : IExposable
    {
        public Lord lord;
        public virtual void LordJobTick() { }
        public virtual void Notify_PawnJobDone(Pawn pawn, Job job, JobCondition condition) { }
        public virtual void ExposeData() { }
    }

    public class Lord : ILoadReferenceable
    {
        public int loadID;
        public LordJob LordJob;
        public Map Map;
        public List<Pawn> ownedPawns = new List<Pawn>();
        public void LordTick() => LordJob?.LordJobTick();
        public void Notify_PawnJobDone(Pawn pawn, Job job, JobCondition condition) => LordJob?.Notify_PawnJobDone(pawn, job, condition);
        public string GetUniqueLoadID() => "Lord_" + loadID;
    }

    public class LordManager
    {
        public Map map;
        public List<Lord> lords = new List<Lord>();
        public LordManager(Map map) { this.map = map; }
        public void AddLord(Lord lord) { lord.Map = map; lord.loadID = lords.Count + 1; lords.Add(lord); }
        public void RemoveLord(Lord lord) => lords.Remove(lord);
        public void LordManagerTick() { foreach (Lord lord in lords.ToList()) lord.LordTick(); }
    }

    /// <summary>Runs one psychic ritual: its toils in order, one per game tick until each reports it is done.</summary>
    public class PsychicRitual : LordJob, ILoadReferenceable
    {
        public PsychicRitualDef def;
        public PsychicRitualRoleAssignments assignments;
        public PsychicRitualGraph graph;
        public Map map;
        public bool canceled, succeeded;
        public TaggedString cancelReason;

        public Map Map => map;
        /// <summary>Power grows with the chanters assigned, from 0.5 with none to 1 with the role full.</summary>
        public float PowerPercent
        {
            get
            {
                PsychicRitualRoleDef chanter = (def as PsychicRitualDef_InvocationCircle)?.ChanterRole;
                return chanter == null ? 1f : Mathf.Clamp01(0.5f + 0.5f * assignments.RoleAssignedCount(chanter) / Mathf.Max(1, chanter.maxCount));
            }
        }

        public static PsychicRitual Begin(PsychicRitualDef def, PsychicRitualRoleAssignments assignments, Map map)
        {
            PsychicRitual ritual = new PsychicRitual { def = def, assignments = assignments, map = map };
            Lord lord = new Lord { LordJob = ritual, ownedPawns = assignments.AllAssignedPawns.ToList() };
            ritual.lord = lord;
            map.lordManager.AddLord(lord);
            ritual.graph = new PsychicRitualGraph(def.CreateToils(ritual, null));
            return ritual;
        }

        public override void LordJobTick()
        {
            if (graph.Tick(this)) Finish(true);
        }

        public override void Notify_PawnJobDone(Pawn pawn, Job job, JobCondition condition) => graph.CurrentToil?.Notify_PawnJobDone(this, graph, pawn, job, condition);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelPsychicRitual(TaggedString reason)
        {
            if (canceled || succeeded) return;
            canceled = true;
            cancelReason = reason;
            Messages.Message("PsychicRitualCanceled".Translate(def.label) + ": " + reason, assignments.Target, MessageTypeDefOf.NegativeEvent);
            graph.EndCurrent(this, false);
            Finish(false);
        }

        private void Finish(bool success)
        {
            succeeded = success && !canceled;
            foreach (Pawn pawn in assignments.AllAssignedPawns) if (pawn.mindState != null) pawn.mindState.duty = null;
            map.lordManager.RemoveLord(lord);
        }

        public string GetUniqueLoadID() => "PsychicRitual_" + lord?.loadID;

        public override void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Deep.Look(ref assignments, "assignments");
            Scribe_Deep.Look(ref graph, "graph");
        }
    }

    public class PsychicRitualGraph : IExposable
    {
        private List<PsychicRitualToil> toils = new List<PsychicRitualToil>();
        private int index;
        private bool started;

        public PsychicRitualGraph() { }
        public PsychicRitualGraph(List<PsychicRitualToil> toils) { this.toils = toils; }
        public PsychicRitualToil CurrentToil => index < toils.Count ? toils[index] : null;
        public List<PsychicRitualToil> Toils => toils;

        /// <summary>Returns true once every toil has ended.</summary>
        public bool Tick(PsychicRitual ritual)
        {
            PsychicRitualToil toil = CurrentToil;
            if (toil == null) return true;
            if (!started)
            {
                started = true;
                toil.Start(ritual, this);
                if (ritual.canceled) return false;
                toil.UpdateAllDuties(ritual, this);
            }
            if (toil.Tick(ritual, this) && !ritual.canceled)
            {
                toil.End(ritual, this, true);
                if (ritual.canceled) return false;
                index++;
                started = false;
            }
            return CurrentToil == null;
        }

        public void EndCurrent(PsychicRitual ritual, bool success)
        {
            PsychicRitualToil toil = CurrentToil;
            if (toil == null || !started) return;
            started = false;
            index = toils.Count;
            toil.End(ritual, this, success);
        }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref toils, "toils", LookMode.Deep);
            Scribe_Values.Look(ref index, "index");
            Scribe_Values.Look(ref started, "started");
        }
    }

    public abstract class PsychicRitualToil : IExposable
    {
        public virtual void Start(PsychicRitual psychicRitual, PsychicRitualGraph parent) { }
        public virtual void UpdateAllDuties(PsychicRitual psychicRitual, PsychicRitualGraph parent) { }
        public virtual bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent) => true;
        public virtual void End(PsychicRitual psychicRitual, PsychicRitualGraph parent, bool success) { }
        public virtual void Notify_PawnJobDone(PsychicRitual psychicRitual, PsychicRitualGraph parent, Pawn pawn, Job job, JobCondition condition) { }
        public virtual string GetReport(PsychicRitual psychicRitual, PsychicRitualGraph parent) => null;
        public virtual string GetJobReport(PsychicRitual psychicRitual, PsychicRitualGraph parent, Pawn pawn) => GetReport(psychicRitual, parent);
        public virtual void ExposeData() { }

        protected void SetPawnDuty(Pawn pawn, PsychicRitual psychicRitual, PsychicRitualGraph parent, DutyDef dutyDef, LocalTargetInfo? focus = null, LocalTargetInfo? focusSecond = null, LocalTargetInfo? focusThird = null)
        {
            // Only dutyDef and the first focus reach the duty in this stub; focusSecond and
            // focusThird are ignored, while the game passes all three foci to the new PawnDuty.
            if (pawn?.mindState != null) pawn.mindState.duty = new PawnDuty(dutyDef, focus ?? LocalTargetInfo.Invalid);
        }
    }

    /// <summary>Sends each participant to its position; done once all stand there.</summary>
    public class PsychicRitualToil_GatherForInvocation : PsychicRitualToil
    {
        private readonly Dictionary<Pawn, IntVec3> positions = new Dictionary<Pawn, IntVec3>();
        public PsychicRitualToil_GatherForInvocation() { }
        public PsychicRitualToil_GatherForInvocation(PsychicRitual psychicRitual, PsychicRitualDef_InvocationCircle def, IReadOnlyDictionary<PsychicRitualRoleDef, List<IntVec3>> rolePositions)
        {
            foreach (var pair in rolePositions)
            {
                List<Pawn> pawns = psychicRitual.assignments.AssignedPawns(pair.Key).ToList();
                for (int i = 0; i < pawns.Count && i < pair.Value.Count; i++) positions[pawns[i]] = pair.Value[i];
            }
        }

        public override void Start(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            foreach (var pair in positions)
                pair.Key.jobs?.TryTakeOrderedJob(JobMaker.MakeJob(JobDefOf.Goto, pair.Value));
        }

        public override bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent) => positions.All(p => p.Key.Position == p.Value);
    }

    /// <summary>Chants for hoursUntilOutcome game hours, then ends successfully.</summary>
    public class PsychicRitualToil_InvokeHorax : PsychicRitualToil
    {
        public float hoursUntilHoraxEffect;
        public float hoursUntilOutcome;
        protected int ticksElapsed;
        protected IngredientCount requiredOffering;

        public PsychicRitualToil_InvokeHorax() { }
        public PsychicRitualToil_InvokeHorax(PsychicRitualRoleDef invokerRole, IEnumerable<IntVec3> invokerPositions, PsychicRitualRoleDef targetRole, IEnumerable<IntVec3> targetPositions, PsychicRitualRoleDef chanterRole, IEnumerable<IntVec3> chanterPositions, PsychicRitualRoleDef defenderRole, IEnumerable<IntVec3> defenderPositions, IngredientCount requiredOffering)
        {
            // Only the offering is kept in this stub; the role and position arguments are dropped,
            // whereas the game's toil uses them to place and direct the invoker, chanters and
            // defenders.
            this.requiredOffering = requiredOffering;
        }

        public override bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent) => ++ticksElapsed >= Mathf.RoundToInt(hoursUntilOutcome * GenDate.TicksPerHour);

        public override void ExposeData()
        {
            Scribe_Values.Look(ref hoursUntilHoraxEffect, "hoursUntilHoraxEffect");
            Scribe_Values.Look(ref hoursUntilOutcome, "hoursUntilOutcome");
            Scribe_Values.Look(ref ticksElapsed, "ticksElapsed");
        }
    }

    public class PsychicRitualToil_Wait : PsychicRitualToil
    {
        private int ticks, ticksElapsed;
        public PsychicRitualToil_Wait() { }
        public PsychicRitualToil_Wait(int ticks) { this.ticks = ticks; }
        public override bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent) => ++ticksElapsed >= ticks;
        public override void ExposeData()
        {
            Scribe_Values.Look(ref ticks, "ticks");
            Scribe_Values.Look(ref ticksElapsed, "ticksElapsed");
        }
    }
}
