/*
 * Lets one colonist wake another from a nightmare by hand. DreamWakeUtility passes the nightmare
 * check and the wake call on to the target's map component. The menu provider offers the wake
 * order on a clicked colonist with an active nightmare, and the queued job walks to the sleeper
 * and calls TryGentlyWake when it arrives. DreamSleepDisturbedUtility answers a wider question:
 * whether the pawn has a nightmare apparition or the nightmare hediff.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace AnomalyResurrectionRitual;

public static class DreamWakeUtility
{
    public static bool HasActiveNightmare(Pawn target)
    {
        // Comparing with true turns a missing map or component into false.
        return target?.Map?.GetComponent<MapComponent_HostileGhostNightmares>()?.HasActiveNightmareFor(target) == true;
    }

    public static bool TryGentlyWake(Pawn target)
    {
        return target?.Map?.GetComponent<MapComponent_HostileGhostNightmares>()?.TryGentlyWakeNightmare(target) == true;
    }
}

public static class DreamSleepDisturbedUtility
{
    private const string NightmareHediffDefName = "ARR_Nightmare";

    public static bool HasNightmareContext(Pawn pawn)
    {
        if (pawn == null)
        {
            return false;
        }

        // Uses MapHeld rather than Map, so a pawn inside a container or being carried still finds
        // its map's component.
        if (pawn.MapHeld?.GetComponent<MapComponent_HostileGhostNightmares>()?.HasNightmareApparitionFor(pawn) == true)
        {
            return true;
        }

        var nightmareHediff = DefDatabase<HediffDef>.GetNamedSilentFail(NightmareHediffDefName);
        // When the hediff def can't be found, this gives false rather than an error.
        return nightmareHediff != null && pawn.health?.hediffSet?.HasHediff(nightmareHediff) == true;
    }
}

public sealed class FloatMenuOptionProvider_GentlyWakeNightmare : FloatMenuOptionProvider
{
    protected override bool Drafted => true;
    protected override bool Undrafted => true;
    protected override bool Multiselect => false;
    /// <summary>
    /// The option only appears when exactly one pawn is selected, drafted or not, and that pawn
    /// must be able to manipulate.
    /// </summary>
    protected override bool RequiresManipulation => true;

    public override IEnumerable<FloatMenuOption> GetOptionsFor(Pawn clickedPawn, FloatMenuContext context)
    {
        var actor = context.FirstSelectedPawn;
        // A pawn can't wake itself, and pawns without an active nightmare get no option.
        if (actor == null || clickedPawn == null || actor == clickedPawn || !DreamWakeUtility.HasActiveNightmare(clickedPawn))
        {
            yield break;
        }

        // Only living, spawned player-faction pawns can be woken this way.
        if (clickedPawn.Faction != Faction.OfPlayer || clickedPawn.Dead || !clickedPawn.Spawned)
        {
            yield break;
        }

        var label = "ARR_GentlyWakeNightmare".Translate(clickedPawn.LabelShortCap);
        if (!actor.CanReach(clickedPawn, PathEndMode.Touch, Danger.Deadly))
        {
            // An option with a null action shows greyed out, so the player sees why the wake order
            // can't be given.
            yield return new FloatMenuOption(label + ": " + "NoPath".Translate().CapitalizeFirst(), null);
            yield break;
        }

        if (!actor.CanReserve(clickedPawn))
        {
            yield return new FloatMenuOption(label + ": " + "Reserved".Translate(), null);
            yield break;
        }

        // The delegate runs only when the option is chosen, using the actor and target captured
        // here.
        yield return FloatMenuUtility.DecoratePrioritizedTask(new FloatMenuOption(label, delegate
        {
            var job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("ARR_GentlyWakeNightmare"), clickedPawn);
            actor.jobs.TryTakeOrderedJob(job, JobTag.Misc);
        }), actor, clickedPawn);
    }
}

public sealed class JobDriver_GentlyWakeNightmare : JobDriver
{
    private Pawn TargetPawn => job.GetTarget(TargetIndex.A).Thing as Pawn;

    public override bool TryMakePreToilReservations(bool errorOnFailed)
    {
        var target = TargetPawn;
        // Reserves the target for a single pawn, so two colonists can't be sent to wake the same
        // sleeper.
        return target != null && pawn.Reserve(target, job, 1, -1, null, errorOnFailed);
    }

    protected override IEnumerable<Toil> MakeNewToils()
    {
        // The job ends if the sleeper despawns or is gone while the waker walks over.
        yield return Toils_Goto.GotoThing(TargetIndex.A, PathEndMode.Touch)
            .FailOnDespawnedOrNull(TargetIndex.A);

        var wake = ToilMaker.MakeToil("GentlyWakeNightmare");
        wake.initAction = delegate
        {
            var target = TargetPawn;
            // If the nightmare has already ended by the time the waker arrives, TryGentlyWake
            // returns false and the job ends as incompletable.
            if (target == null || !DreamWakeUtility.TryGentlyWake(target))
            {
                EndJobWith(JobCondition.Incompletable);
            }
        };
        // The toil ends right after initAction, so the job finishes once the wake attempt is made.
        wake.defaultCompleteMode = ToilCompleteMode.Instant;
        yield return wake;
    }
}
