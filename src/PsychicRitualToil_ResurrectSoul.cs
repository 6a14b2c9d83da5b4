/*
 * Runs the resurrection when the toil starts, using the soul and corpse chosen in the assignments
 * and the ritual's power as its quality. On failure the corpse lock is released and a negative
 * message shows the reason. On success the lock is released, the soul is removed from storage and
 * a positive letter pointing at the revived pawn is sent.
 */
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual
{
    public sealed class PsychicRitualToil_ResurrectSoul : PsychicRitualToil
    {
        public override void Start(PsychicRitual psychicRitual, PsychicRitualGraph graph)
        {
            // Only these assignments carry a chosen soul and corpse, so any other kind is reported
            // as having no stored soul.
            if (!(psychicRitual.assignments is ResurrectionRitualRoleAssignments assignments))
            {
                Messages.Message("ARR_ResurrectionFailed".Translate("ARR_NoStoredSoul".Translate()), psychicRitual.assignments.Target, MessageTypeDefOf.NegativeEvent);
                return;
            }

            SoulRecord soul = assignments.SelectedSoul;
            Corpse selectedCorpse = assignments.SelectedCorpse;
            if (!ResurrectionRitualUtility.TryResurrect(
                    soul,
                    selectedCorpse,
                    psychicRitual.assignments.Target.Cell,
                    psychicRitual.Map,
                    psychicRitual.PowerPercent,
                    out Pawn resurrected,
                    out string bodyLabel,
                    out string reason))
            {
                GameComponent_ResurrectionSoulStorage.Current?.UnlockRitualCorpse(selectedCorpse);
                Messages.Message("ARR_ResurrectionFailed".Translate(reason), psychicRitual.assignments.Target, MessageTypeDefOf.NegativeEvent);
                return;
            }

            // The soul is removed only after a successful resurrection, so after a failure it
            // stays stored for another try.
            GameComponent_ResurrectionSoulStorage.Current?.UnlockRitualCorpse(selectedCorpse);
            GameComponent_ResurrectionSoulStorage.Current?.RemoveSoul(soul);
            Find.LetterStack.ReceiveLetter(
                "ARR_ResurrectionCompleteLabel".Translate(),
                "ARR_ResurrectionCompleteText".Translate(resurrected.LabelShortCap, bodyLabel),
                LetterDefOf.PositiveEvent,
                resurrected);
        }
    }
}
