/*
 * Turns a pawn's dream hediff into a mood thought. ThoughtWorker_DreamBase finds the hediff named
 * by the thought def and asks a subclass for a stage, based on the pawn's traits and the hediff's
 * gently-woken flag. It then clamps that stage into the def's stage range. For the good-dream and
 * nightmare defs, Thought_Dream replaces the description with text naming the hediff's stored
 * subject when one is set.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace AnomalyResurrectionRitual;

public sealed class Thought_Dream : Thought_Situational
{
    public override string Description
    {
        get
        {
            var hediff = DreamHediff;
            if (hediff != null && !hediff.subjectName.NullOrEmpty())
            {
                // Matching is by def name, so any other thought def using this class falls back to
                // the base description.
                if (def?.defName == "ARR_Thought_GoodDream")
                {
                    return "ARR_RelationshipGoodDreamDescription".Translate(hediff.subjectName).Resolve();
                }

                if (def?.defName == "ARR_Thought_Nightmare")
                {
                    return "ARR_RelationshipNightmareDescription".Translate(hediff.subjectName).Resolve();
                }
            }

            return base.Description;
        }
    }

    private Hediff_Dream DreamHediff
    {
        // Finds the hediff through the thought def's hediff field, and the as-cast gives null for
        // other hediff classes, which sends Description to the base text.
        get { return (pawn?.health?.hediffSet == null || def?.hediff == null) ? null : pawn.health.hediffSet.GetFirstHediffOfDef(def.hediff) as Hediff_Dream; }
    }
}

public abstract class ThoughtWorker_DreamBase : ThoughtWorker
{
    protected override ThoughtState CurrentStateInternal(Pawn p)
    {
        if (p?.health?.hediffSet == null || def?.hediff == null || def.stages.NullOrEmpty())
        {
            return ThoughtState.Inactive;
        }

        var hediff = p.health.hediffSet.GetFirstHediffOfDef(def.hediff);
        // The thought is inactive when the pawn lacks the hediff or the hediff def has no stages.
        if (hediff?.def.stages == null)
        {
            return ThoughtState.Inactive;
        }

        // For example, if the def has 3 stages and StageFor returns 5, stage 2 is used. The cast
        // can pass null, and subclasses then treat the pawn as not gently woken.
        return ThoughtState.ActiveAtStage(Mathf.Clamp(StageFor(p, hediff as Hediff_Dream), 0, def.stages.Count - 1));
    }

    protected abstract int StageFor(Pawn pawn, Hediff_Dream hediff);

    protected static bool HasTrait(Pawn pawn, TraitDef trait)
    {
        return trait != null && pawn?.story?.traits?.HasTrait(trait) == true;
    }
}

public sealed class ThoughtWorker_NightmareDream : ThoughtWorker_DreamBase
{
    protected override int StageFor(Pawn pawn, Hediff_Dream hediff)
    {
        // Traits are checked in order and the first match wins, so a pawn who is both Psychopath
        // and Kind gets stage 1.
        if (HasTrait(pawn, TraitDefOf.Psychopath))
        {
            return 1;
        }

        if (HasTrait(pawn, TraitDefOf.Bloodlust))
        {
            return 2;
        }

        if (HasTrait(pawn, TraitDefOf.Kind))
        {
            // A Kind pawn gets 5 when gently woken and 3 otherwise, while pawns without these
            // traits get 4 or 0.
            return hediff?.gentlyWoken == true ? 5 : 3;
        }

        return hediff?.gentlyWoken == true ? 4 : 0;
    }
}

public sealed class ThoughtWorker_GoodDream : ThoughtWorker_DreamBase
{
    protected override int StageFor(Pawn pawn, Hediff_Dream hediff)
    {
        if (HasTrait(pawn, TraitDefOf.Psychopath))
        {
            return 1;
        }

        // A pawn who is both Psychopath and Kind already returned 1 above, so only non-psychopaths
        // reach this stage.
        if (HasTrait(pawn, TraitDefOf.Kind))
        {
            return 2;
        }

        return 0;
    }
}

public sealed class ThoughtWorker_FluffyDream : ThoughtWorker_DreamBase
{
    protected override int StageFor(Pawn pawn, Hediff_Dream hediff)
    {
        if (HasTrait(pawn, TraitDefOf.Psychopath))
        {
            return 1;
        }

        if (HasTrait(pawn, TraitDefOf.Kind))
        {
            return 2;
        }

        return 0;
    }
}
