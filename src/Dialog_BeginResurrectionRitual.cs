/*
 * The begin dialog of the resurrection ritual. On top of the game's begin-ritual dialog (roles,
 * offering, outcome and the start button, which refuses while BlockingIssues yields anything) it
 * lets the player choose which stored soul returns and which corpse receives it. Only souls that
 * are Resurrectable and corpses from ResurrectionRitualUtility.ValidBodyCorpses are offered; the
 * choices go into the ResurrectionRitualRoleAssignments through SetSoul and SetCorpse.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual;

public sealed class Dialog_BeginResurrectionRitual : Dialog_BeginPsychicRitual
{
    private readonly ResurrectionRitualRoleAssignments resurrectionAssignments;

    public Dialog_BeginResurrectionRitual(PsychicRitualDef_Resurrection def, PsychicRitualCandidatePool candidatePool, ResurrectionRitualRoleAssignments assignments, Map map)
        : base(def, candidatePool, assignments, map)
    {
        resurrectionAssignments = assignments;
    }

    protected override void DoExtraContents(Listing_Standard listing)
    {
        string none = "ARR_NoneChosen".Translate();
        if (listing.ButtonText("ARR_ChooseSoul".Translate(resurrectionAssignments.SelectedSoul?.Label ?? none)))
        {
            List<FloatMenuOption> options = GameComponent_ResurrectionSoulStorage.Current?.Souls
                .Where(soul => soul != null && soul.Resurrectable)
                .Select(soul => new FloatMenuOption(soul.Label, () => resurrectionAssignments.SetSoul(soul)))
                .ToList() ?? new List<FloatMenuOption>();
            Find.WindowStack.Add(new FloatMenu(options));
        }

        Corpse corpse = resurrectionAssignments.SelectedCorpse;
        if (listing.ButtonText("ARR_ChooseCorpse".Translate(corpse?.InnerPawn?.LabelShortCap ?? none)))
        {
            List<FloatMenuOption> options = ResurrectionRitualUtility.ValidBodyCorpses(map)
                .Select(c => new FloatMenuOption(c.InnerPawn.LabelShortCap, () => resurrectionAssignments.SetCorpse(c)))
                .ToList();
            Find.WindowStack.Add(new FloatMenu(options));
        }
    }
}
