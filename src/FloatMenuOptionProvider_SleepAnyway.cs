/*
 * Adds a sleep-anyway order to the menu for a clicked bed. The provider asks
 * SleepAnywayUtility.RejectionReason first, and any non-empty reason becomes a greyed-out option
 * showing that text. Otherwise choosing the option queues the ARR_SleepAnyway job with
 * forced-sleep flags. RejectionReason checks the pawn's state, its rest need, bed use, path and
 * reservation in that order, and returns the first failure or null.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace AnomalyResurrectionRitual;

public sealed class FloatMenuOptionProvider_SleepAnyway : FloatMenuOptionProvider
{
    protected override bool Drafted => true;
    protected override bool Undrafted => true;
    protected override bool Multiselect => false;

    protected override FloatMenuOption GetSingleOptionFor(Thing clickedThing, FloatMenuContext context)
    {
        var actor = context.FirstSelectedPawn;
        if (actor == null || clickedThing is not Building_Bed bed)
        {
            return null;
        }

        var label = "ARR_SleepAnyway".Translate();
        var reason = SleepAnywayUtility.RejectionReason(actor, bed);
        if (!reason.NullOrEmpty())
        {
            return new FloatMenuOption(label + ": " + reason, null);
        }

        return FloatMenuUtility.DecoratePrioritizedTask(new FloatMenuOption(label, delegate
        {
            var job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("ARR_SleepAnyway"), bed);
            job.forceSleep = true;
            job.startInvoluntarySleep = true;
            job.playerForced = true;
            actor.jobs.TryTakeOrderedJob(job, JobTag.Misc);
        }), actor, bed);
    }
}

public static class SleepAnywayUtility
{
    /// <summary>
    /// A null result means the bed can be used, and the debug action relies on the same check.
    /// </summary>
    public static string RejectionReason(Pawn actor, Building_Bed bed)
    {
        if (actor == null || bed == null || !actor.Spawned || actor.Dead)
        {
            return "ARR_CannotSleepAnywayBed".Translate();
        }

        if (actor.needs?.rest == null)
        {
            return "ARR_CannotSleepAnywayNoRest".Translate();
        }

        if (!RestUtility.CanUseBedNow(bed, actor, checkSocialProperness: true, true))
        {
            return "ARR_CannotSleepAnywayBed".Translate();
        }

        if (!actor.CanReach(bed, PathEndMode.OnCell, Danger.Deadly))
        {
            return "NoPath".Translate().CapitalizeFirst();
        }

        // Allows as many reservers as the bed has sleeping slots, so a bed with a free slot isn't
        // refused just because another sleeper has reserved it.
        if (!actor.CanReserve(bed, bed.SleepingSlotsCount, 0))
        {
            return "Reserved".Translate();
        }

        return null;
    }
}
