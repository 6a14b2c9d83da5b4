/*
 * Adds a looping visual effect at the ritual target to the invoke toil and makes a successful end
 * depend on consuming the offering. Tick keeps the effecter running before handing over to the
 * base tick. End always clears the effecter first. On failure it unlocks the selected corpse. On
 * success it tries to consume the offering; if that fails, it unlocks the corpse, cancels the
 * ritual with the returned reason and ends the base toil as a failure.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual
{
    public sealed class PsychicRitualToil_MonolithInvoke : PsychicRitualToil_InvokeHorax
    {
        /// <summary>
        /// Created on the first Tick that finds the effect def and cleared in End.
        /// </summary>
        private Effecter monolithEffecter;

        public PsychicRitualToil_MonolithInvoke()
        {
        }

        public PsychicRitualToil_MonolithInvoke(
            PsychicRitualRoleDef invokerRole,
            IEnumerable<IntVec3> invokerPositions,
            PsychicRitualRoleDef targetRole,
            IEnumerable<IntVec3> targetPositions,
            PsychicRitualRoleDef chanterRole,
            IEnumerable<IntVec3> chanterPositions,
            PsychicRitualRoleDef defenderRole,
            IEnumerable<IntVec3> defenderPositions,
            IngredientCount requiredOffering)
            : base(
                invokerRole,
                invokerPositions,
                targetRole,
                targetPositions,
                chanterRole,
                chanterPositions,
                defenderRole,
                defenderPositions,
                requiredOffering)
        {
        }

        public override bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent)
        {
            MaintainMonolithEffect(psychicRitual);
            return base.Tick(psychicRitual, parent);
        }

        public override void End(PsychicRitual psychicRitual, PsychicRitualGraph parent, bool success)
        {
            // Cleared before any branch so the effect stops however the ritual ends.
            monolithEffecter?.Cleanup();
            monolithEffecter = null;

            if (!success)
            {
                ResurrectionRitualUtility.UnlockSelectedRitualCorpse(psychicRitual);
                base.End(psychicRitual, parent, success);
                return;
            }

            // A success still becomes a failure when the offering cannot be consumed; the corpse
            // is released so it can be chosen again.
            if (!PsychicRitualDef_Resurrection.TryConsumeBioferriteOffering(psychicRitual, out TaggedString reason))
            {
                ResurrectionRitualUtility.UnlockSelectedRitualCorpse(psychicRitual);
                psychicRitual.CancelPsychicRitual(reason);
                base.End(psychicRitual, parent, false);
                return;
            }

            base.End(psychicRitual, parent, success);
        }

        private void MaintainMonolithEffect(PsychicRitual psychicRitual)
        {
            // The effect def is looked up without error on every Tick. If it is missing, no effect
            // plays and the ritual carries on unchanged.
            EffecterDef effecterDef = DefDatabase<EffecterDef>.GetNamedSilentFail("MonolithStage2");
            if (effecterDef == null)
            {
                return;
            }

            TargetInfo target = new TargetInfo(psychicRitual.assignments.Target.Cell, psychicRitual.Map);
            if (monolithEffecter == null)
            {
                // Spawned once; each later Tick only advances it through EffectTick.
                monolithEffecter = effecterDef.Spawn(target, target);
            }

            monolithEffecter.EffectTick(target, target);
        }
    }
}
