/*
 * Makes the pawns in the gatherer role each carry a set count of the offering in their inventory
 * before the ritual moves on. Start checks whether the gatherers already hold enough and, if not,
 * orders fetch jobs. Tick repeats the check: it finishes once every gatherer holds enough,
 * re-orders a fetch for any gatherer who is short and not already fetching, and cancels the ritual
 * when gatherers are too few, dead or downed, or when no reachable stack can be found.
 * Notify_PawnJobDone sends a gatherer back to the idle duty once the whole requirement is met. The
 * role, the counts and the gathered flag are saved with the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual
{
    public sealed class PsychicRitualToil_GatherResurrectionOffering : PsychicRitualToil
    {
        private PsychicRitualRoleDef gathererRole;
        private IngredientCount requiredOffering;
        /// <summary>
        /// Minimum number of gatherer-role pawns the ritual needs. Gatherers also takes no more
        /// than this many, so any extra assigned pawns are never asked to fetch.
        /// </summary>
        private int gathererCount;
        /// <summary>
        /// How many matching items each gatherer must hold in inventory for the requirement to
        /// count as met.
        /// </summary>
        private int countPerGatherer;
        /// <summary>
        /// Result of the last offering check, saved with the game.
        /// </summary>
        private bool offeringsGathered;

        /// <summary>
        /// Parameterless constructor for rebuilding the toil from a save; ExposeData then restores
        /// the fields.
        /// </summary>
        public PsychicRitualToil_GatherResurrectionOffering()
        {
        }

        public PsychicRitualToil_GatherResurrectionOffering(PsychicRitualRoleDef gathererRole, IngredientCount requiredOffering, int gathererCount, int countPerGatherer)
        {
            this.gathererRole = gathererRole;
            this.requiredOffering = requiredOffering;
            this.gathererCount = gathererCount;
            this.countPerGatherer = countPerGatherer;
        }

        /// <summary>
        /// If the gatherers already hold enough, no jobs are issued. Any gatherer left without a
        /// job is dealt with on the next Tick.
        /// </summary>
        public override void Start(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            offeringsGathered = HasRequiredOffering(psychicRitual);
            if (!offeringsGathered)
            {
                TryIssueGatherJobs(psychicRitual);
            }
        }

        /// <summary>
        /// Every assigned pawn, gatherer or not, gets the idle duty at the ritual target. The
        /// fetching itself comes from the ordered jobs issued by TryIssueGatherJob, not from a
        /// duty.
        /// </summary>
        public override void UpdateAllDuties(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            foreach (Pawn pawn in psychicRitual.assignments.AllAssignedPawns)
            {
                SetPawnDuty(pawn, psychicRitual, parent, DutyDefOf.Idle, (LocalTargetInfo)psychicRitual.assignments.Target);
            }
        }

        /// <summary>
        /// Returning true ends this toil, whether because the offering is in hand or because the
        /// ritual was just cancelled; returning false keeps it running.
        /// </summary>
        public override bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            if (requiredOffering == null)
            {
                return true;
            }

            offeringsGathered = HasRequiredOffering(psychicRitual);
            if (offeringsGathered)
            {
                return true;
            }

            List<Pawn> gatherers = Gatherers(psychicRitual);
            // Too few gatherers to ever meet the requirement, so the ritual is cancelled with the
            // general message rather than one naming a pawn.
            if (gatherers.Count < gathererCount)
            {
                psychicRitual.CancelPsychicRitual(OfferingUnavailableReason(null));
                return true;
            }

            foreach (Pawn gatherer in gatherers)
            {
                if (gatherer == null || gatherer.Dead || gatherer.Downed)
                {
                    psychicRitual.CancelPsychicRitual(OfferingUnavailableReason(gatherer));
                    return true;
                }

                // Example: with countPerGatherer 5 and 2 already held, needed is 3. The ritual is
                // cancelled only when the gatherer is short, is not already on a matching take
                // job, and no new job could be issued.
                int needed = countPerGatherer - PsychicRitualDef_Resurrection.HeldOfferingCount(gatherer, requiredOffering);
                if (needed > 0 && !IsGatheringOffering(gatherer) && !TryIssueGatherJob(psychicRitual, gatherer, needed))
                {
                    psychicRitual.CancelPsychicRitual(OfferingUnavailableReason(gatherer));
                    return true;
                }
            }

            return false;
        }

        public override void Notify_PawnJobDone(PsychicRitual psychicRitual, PsychicRitualGraph parent, Pawn pawn, Job job, JobCondition condition)
        {
            base.Notify_PawnJobDone(psychicRitual, parent, pawn, job, condition);

            // The pawn is released only when every gatherer holds enough, not merely when this
            // pawn's own job is done.
            if (Gatherers(psychicRitual).Contains(pawn) && HasRequiredOffering(psychicRitual))
            {
                offeringsGathered = true;
                SetPawnDuty(pawn, psychicRitual, parent, DutyDefOf.Idle, (LocalTargetInfo)psychicRitual.assignments.Target);
            }
        }

        public override string GetReport(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            return "PsychicRitualToil_GatherOfferings_JobReport".Translate();
        }

        public override string GetJobReport(PsychicRitual psychicRitual, PsychicRitualGraph parent, Pawn pawn)
        {
            if (!Gatherers(psychicRitual).Contains(pawn))
            {
                return base.GetJobReport(psychicRitual, parent, pawn);
            }

            return "PsychicRitualToil_GatherOfferings_JobReport".Translate();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref gathererRole, "gathererRole");
            Scribe_Deep.Look(ref requiredOffering, "requiredOffering");
            Scribe_Values.Look(ref gathererCount, "gathererCount");
            Scribe_Values.Look(ref countPerGatherer, "countPerGatherer");
            Scribe_Values.Look(ref offeringsGathered, "offeringsGathered");
        }

        /// <summary>
        /// A null offering counts as met. Otherwise the count test comes first because All is true
        /// on an empty list. Example: with gathererCount 0, Gatherers returns an empty list, 0
        /// &gt;= 0 holds and the requirement is met at once.
        /// </summary>
        private bool HasRequiredOffering(PsychicRitual psychicRitual)
        {
            if (requiredOffering == null)
            {
                return true;
            }

            List<Pawn> gatherers = Gatherers(psychicRitual);
            return gatherers.Count >= gathererCount &&
                   gatherers.All(gatherer => PsychicRitualDef_Resurrection.HeldOfferingCount(gatherer, requiredOffering) >= countPerGatherer);
        }

        /// <summary>
        /// Null pawns are skipped and the list is cut to gathererCount in assignment order. A null
        /// ritual or null assignments short-circuit the whole chain, so the result is an empty
        /// list.
        /// </summary>
        private List<Pawn> Gatherers(PsychicRitual psychicRitual)
        {
            return psychicRitual?.assignments?.AssignedPawns(gathererRole)
                       .Where(pawn => pawn != null)
                       .Take(gathererCount)
                       .ToList() ??
                   new List<Pawn>();
        }

        /// <summary>
        /// With a pawn, the message names that pawn and the offering filter. Without one, it
        /// reports the offering as insufficient with a count of 0.
        /// </summary>
        private TaggedString OfferingUnavailableReason(Pawn gatherer)
        {
            if (gatherer != null)
            {
                return "PsychicRitualToil_GatherOfferings_OfferingUnavailable"
                    .Translate(gatherer.Named("PAWN"), requiredOffering.filter.Summary);
            }

            return "PsychicRitualOfferingsInsufficient".Translate(requiredOffering.SummaryFilterFirst, 0);
        }

        /// <summary>
        /// Gives up at once when gatherers are too few. Gatherers who already hold enough or are
        /// already fetching are skipped. Returns true if any job was issued or if the requirement
        /// turns out to be met anyway.
        /// </summary>
        private bool TryIssueGatherJobs(PsychicRitual psychicRitual)
        {
            bool anyJobIssued = false;
            List<Pawn> gatherers = Gatherers(psychicRitual);
            if (gatherers.Count < gathererCount)
            {
                return false;
            }

            foreach (Pawn gatherer in gatherers)
            {
                int needed = countPerGatherer - PsychicRitualDef_Resurrection.HeldOfferingCount(gatherer, requiredOffering);
                if (needed <= 0 || IsGatheringOffering(gatherer))
                {
                    continue;
                }

                anyJobIssued |= TryIssueGatherJob(psychicRitual, gatherer, needed);
            }

            return anyJobIssued || HasRequiredOffering(psychicRitual);
        }

        /// <summary>
        /// Finds the nearest reachable always-haulable thing that passes the offering filter, is
        /// not forbidden to the gatherer and can be reserved for the count it would supply. It then
        /// orders the gatherer to take up to needed from it. Example: needed 3 with a stack of 10
        /// gives a job for 3. With a stack of 2 the job takes 2, and a later Tick sees 1 still
        /// needed and issues another job.
        /// </summary>
        private bool TryIssueGatherJob(PsychicRitual psychicRitual, Pawn gatherer, int needed)
        {
            if (gatherer == null || gatherer.Dead || gatherer.Downed || requiredOffering == null || needed <= 0)
            {
                return false;
            }

            Thing thing = GenClosest.ClosestThingReachable(
                gatherer.PositionHeld,
                gatherer.MapHeld,
                ThingRequest.ForGroup(ThingRequestGroup.HaulableAlways),
                PathEndMode.Touch,
                TraverseParms.For(gatherer),
                9999f,
                candidate =>
                {
                    if (candidate == null || candidate.Destroyed || candidate.stackCount <= 0 ||
                        !requiredOffering.filter.Allows(candidate) || candidate.IsForbidden(gatherer))
                    {
                        return false;
                    }

                    int reserveCount = Mathf.Min(needed, candidate.stackCount);
                    return gatherer.CanReserve(candidate, 10, reserveCount);
                });

            if (thing == null)
            {
                return false;
            }

            // The job is tied to the ritual's lord and marked player-forced. It is given as an
            // ordered job with queueing off, so it is not placed behind the gatherer's current
            // work.
            Job job = JobMaker.MakeJob(JobDefOf.TakeCountToInventory, thing);
            job.count = Mathf.Min(needed, thing.stackCount);
            job.lord = psychicRitual.lord;
            job.playerForced = true;
            return gatherer.jobs.TryTakeOrderedJob(job, JobTag.Misc, requestQueueing: false);
        }

        /// <summary>
        /// Counts as fetching only when the current job is a take-to-inventory job whose target
        /// passes the offering filter. A take job for any other item does not count.
        /// </summary>
        private bool IsGatheringOffering(Pawn gatherer)
        {
            Thing target = gatherer?.CurJob?.GetTarget(TargetIndex.A).Thing;
            return gatherer?.CurJob?.def == JobDefOf.TakeCountToInventory &&
                   target != null &&
                   requiredOffering?.filter.Allows(target) == true;
        }
    }
}
