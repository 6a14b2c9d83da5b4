/*
 * Registers developer test actions that start dream visuals through the map's nightmare component,
 * add or refresh hediffs on a clicked pawn, start the sleep-anyway job, or change corpse records
 * in the resurrection soul storage game component. Every hediff action goes through ApplyHediff.
 * It looks the def up by name, reuses a hediff of that def the pawn already has instead of adding
 * a second one, and resets its disappear timer when given a positive duration. ApplyDreamHediff
 * then sets the gently-woken flag that the nightmare thought worker reads. Results and failures
 * are shown as on-screen messages prefixed with "[ARR]".
 */
using System.Linq;
using LudeonTK;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace AnomalyResurrectionRitual;

public static class ARR_DebugActions
{
    /// <summary>
    /// All actions share this category string so they sit together in the debug actions menu.
    /// </summary>
    private const string Category = "ARR Tests";
    /// <summary>
    /// Dream hediffs added here last 30000 ticks, half of a 60000-tick in-game day, but only if the
    /// def carries a HediffComp_Disappears to take the duration.
    /// </summary>
    private const int DreamHediffTicks = 30000;

    /// <summary>
    /// The pawn parameter is the pawn picked with the map tool.
    /// </summary>
    [DebugAction(Category, "Dream visual: nightmare watching", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void DreamVisualNightmareWatching(Pawn pawn)
    {
        // DreamComp returns null when the pawn has no map or the map lacks the component, so the
        // null-conditional call does nothing and shows no message.
        DreamComp(pawn)?.DebugStartNightmareWatching(pawn);
    }

    [DebugAction(Category, "Dream visual: nightmare devourer leap", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void DreamVisualNightmareDevourerLeap(Pawn pawn)
    {
        DreamComp(pawn)?.DebugStartNightmareDevourerLeap(pawn);
    }

    [DebugAction(Category, "Dream visual: good dream", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void DreamVisualGoodDream(Pawn pawn)
    {
        DreamComp(pawn)?.DebugStartGoodDream(pawn);
    }

    [DebugAction(Category, "Dream visual: fluffy dream", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void DreamVisualFluffyDream(Pawn pawn)
    {
        DreamComp(pawn)?.DebugStartFluffyDream(pawn);
    }

    /// <summary>
    /// requiresAnomaly keeps this action hidden unless the Anomaly expansion is active.
    /// </summary>
    [DebugAction(Category, "Dream visual: golden cube", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap, requiresAnomaly = true)]
    private static void DreamVisualGoldenCube(Pawn pawn)
    {
        DreamComp(pawn)?.DebugStartGoldenCubeDream(pawn);
    }

    [DebugAction(Category, "Apply hediff: nightmare", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyNightmare(Pawn pawn)
    {
        // Passing false resets the flag even on an existing nightmare hediff, so a non-Kind pawn
        // goes back to nightmare thought stage 0 instead of 4.
        ApplyDreamHediff(pawn, "ARR_Nightmare", false);
    }

    [DebugAction(Category, "Apply hediff: nightmare gently woken", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyNightmareGentlyWoken(Pawn pawn)
    {
        // With the flag set, ThoughtWorker_NightmareDream picks stage 4, or stage 5 for a Kind
        // pawn.
        ApplyDreamHediff(pawn, "ARR_Nightmare", true);
    }

    [DebugAction(Category, "Apply hediff: good dream + inspiration", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyGoodDream(Pawn pawn)
    {
        ApplyDreamHediff(pawn, "ARR_GoodDream", false);
        // The inspiration comes after the hediff, and the key is translated into the inspiration's
        // reason text.
        ForceInspiration(pawn, "ARR_LetterInspirationBeginThanksToGoodDreamPart");
    }

    [DebugAction(Category, "Apply hediff: fluffy dream", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyFluffyDream(Pawn pawn)
    {
        ApplyDreamHediff(pawn, "ARR_FluffyDream", false);
    }

    [DebugAction(Category, "Apply hediff: golden cube dream + inspiration", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap, requiresAnomaly = true)]
    private static void ApplyGoldenCubeDream(Pawn pawn)
    {
        ApplyDreamHediff(pawn, "ARR_GoldenCubeDream", false);
        ForceInspiration(pawn, "ARR_LetterInspirationBeginThanksToGoldenCubeDreamPart");
    }

    [DebugAction(Category, "Wake nightmare gently", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void WakeNightmareGently(Pawn pawn)
    {
        // Try the visual first. If there is no active visual, apply the saved hediff state directly.
        if (!DreamWakeUtility.TryGentlyWake(pawn))
        {
            // This fallback also runs when the pawn has no map, because TryGentlyWake returns
            // false in that case too.
            ApplyDreamHediff(pawn, "ARR_Nightmare", true);
            DebugMessage("No active nightmare visual found; applied gently-woken nightmare hediff instead.", pawn);
        }
    }

    [DebugAction(Category, "Apply resurrection shock", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyResurrectionShock(Pawn pawn)
    {
        // Passes a quality of 0.5 to the ritual's own duration formula instead of a fixed tick
        // count.
        ApplyHediff(pawn, "ARR_ResurrectionRitualShock", ResurrectionRitualUtility.RitualShockDurationTicksFromQuality(0.5f));
    }

    [DebugAction(Category, "Apply body mismatch: race", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyRaceMismatch(Pawn pawn)
    {
        // A duration of -1 skips SetDuration in ApplyHediff, so the hediff keeps whatever duration
        // its def gives it.
        ApplyHediff(pawn, "ARR_ReturnedDifferentRace", -1);
    }

    [DebugAction(Category, "Apply body mismatch: gender", actionType = DebugActionType.ToolMapForPawns, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void ApplyGenderMismatch(Pawn pawn)
    {
        ApplyHediff(pawn, "ARR_ReturnedDifferentGender", -1);
    }

    /// <summary>
    /// This action takes no parameter, so it reads the current selection and the clicked cell
    /// itself.
    /// </summary>
    [DebugAction(Category, "Start sleep anyway (selected pawn -> clicked bed)", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void StartSleepAnyway()
    {
        // Only the first selected pawn is used, even when several are selected.
        var pawn = Find.Selector.SelectedPawns.FirstOrDefault();
        // Only the first bed listed at the mouse cell is taken, and clicking a cell with no bed
        // leaves this null.
        var bed = Find.CurrentMap.thingGrid.ThingsAt(UI.MouseCell()).OfType<Building_Bed>().FirstOrDefault();
        if (pawn == null || bed == null)
        {
            DebugMessage("Select a pawn, then click a bed.");
            return;
        }

        // Runs the same checks as the float menu, so this path can't start a job the menu would
        // refuse.
        var reason = SleepAnywayUtility.RejectionReason(pawn, bed);
        if (!reason.NullOrEmpty())
        {
            DebugMessage("Cannot start sleep anyway: " + reason, pawn);
            return;
        }

        var job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("ARR_SleepAnyway"), bed);
        // The same three flags are set in the float menu's delegate, so both paths queue an
        // identical job.
        job.forceSleep = true;
        job.startInvoluntarySleep = true;
        job.playerForced = true;
        pawn.jobs.TryTakeOrderedJob(job, JobTag.Misc);
        DebugMessage("Started sleep anyway job.", pawn);
    }

    [DebugAction(Category, "Store soul from clicked corpse", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void StoreSoulFromClickedCorpse()
    {
        var corpse = CorpseAtMouse();
        // This one check covers both a click with no corpse and a corpse with no inner pawn.
        if (corpse?.InnerPawn == null)
        {
            DebugMessage("Click a corpse.");
            return;
        }

        GameComponent_ResurrectionSoulStorage.Current?.AddOrUpdateSoul(corpse.InnerPawn);
    }

    [DebugAction(Category, "Store hostile ghost from clicked corpse", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void StoreHostileGhostFromClickedCorpse()
    {
        var corpse = CorpseAtMouse();
        if (corpse?.InnerPawn == null)
        {
            DebugMessage("Click a corpse.");
            return;
        }

        // TryCapture returns null for corpses it can't capture, and the check below keeps a null
        // record out of storage.
        var record = HostileGhostRecord.TryCapture(corpse.InnerPawn);
        if (record == null)
        {
            DebugMessage("That corpse could not be stored as a hostile ghost.", corpse);
            return;
        }

        GameComponent_ResurrectionSoulStorage.Current?.AddHostileGhost(record);
        DebugMessage("Stored hostile ghost appearance.", corpse);
    }

    [DebugAction(Category, "Lock clicked corpse for ritual", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void LockClickedCorpse()
    {
        // Locking and unlocking only need the corpse itself, so no inner pawn check is done here.
        var corpse = CorpseAtMouse();
        if (corpse == null)
        {
            DebugMessage("Click a corpse.");
            return;
        }

        GameComponent_ResurrectionSoulStorage.Current?.LockRitualCorpse(corpse);
        DebugMessage("Locked corpse for ritual hauling tests.", corpse);
    }

    [DebugAction(Category, "Unlock clicked corpse", actionType = DebugActionType.ToolMap, allowedGameStates = AllowedGameStates.PlayingOnMap)]
    private static void UnlockClickedCorpse()
    {
        var corpse = CorpseAtMouse();
        if (corpse == null)
        {
            DebugMessage("Click a corpse.");
            return;
        }

        GameComponent_ResurrectionSoulStorage.Current?.UnlockRitualCorpse(corpse);
        DebugMessage("Unlocked corpse.", corpse);
    }

    private static MapComponent_HostileGhostNightmares DreamComp(Pawn pawn)
    {
        // Returns null when the pawn is null, isn't on a map, or its map has no such component.
        return pawn?.Map?.GetComponent<MapComponent_HostileGhostNightmares>();
    }

    private static Corpse CorpseAtMouse()
    {
        var map = Find.CurrentMap;
        // Returns null when there is no current map or no corpse at the mouse cell, and takes only
        // the first corpse listed there.
        return map?.thingGrid.ThingsAt(UI.MouseCell()).OfType<Corpse>().FirstOrDefault();
    }

    private static void ApplyDreamHediff(Pawn pawn, string defName, bool gentlyWoken)
    {
        // The as-cast gives null when ApplyHediff failed or the def's hediff class isn't
        // Hediff_Dream, and then the flag is left alone.
        var hediff = ApplyHediff(pawn, defName, DreamHediffTicks) as Hediff_Dream;
        if (hediff != null)
        {
            // The flag is set after ApplyHediff, so it also overwrites the flag on a hediff the
            // pawn already had.
            hediff.gentlyWoken = gentlyWoken;
        }
    }

    private static Hediff ApplyHediff(Pawn pawn, string defName, int durationTicks)
    {
        // Covers both a null pawn and a pawn without a health tracker, and returns silently with
        // no message.
        if (pawn?.health == null)
        {
            return null;
        }

        // The silent lookup returns null without logging an error, so a missing def is reported
        // through a message instead.
        var def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
        if (def == null)
        {
            DebugMessage("Missing hediff def: " + defName, pawn);
            return null;
        }

        // Reusing an existing hediff means repeated clicks refresh it instead of stacking copies.
        var hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
        if (hediff == null)
        {
            hediff = HediffMaker.MakeHediff(def, pawn);
            pawn.health.AddHediff(hediff);
        }

        // Durations of zero or less leave the timer untouched, and a hediff without
        // HediffComp_Disappears ignores the value.
        if (durationTicks > 0)
        {
            hediff.TryGetComp<HediffComp_Disappears>()?.SetDuration(durationTicks);
        }

        DebugMessage("Applied " + defName + ".", pawn);
        return hediff;
    }

    private static void ForceInspiration(Pawn pawn, string reasonKey)
    {
        var handler = pawn?.mindState?.inspirationHandler;
        if (handler == null)
        {
            return;
        }

        // An inspiration the pawn already has is never replaced.
        if (handler.Inspired)
        {
            DebugMessage(pawn.LabelShortCap + " already has an inspiration.", pawn);
            return;
        }

        // Picks at random among the inspirations this pawn can currently have, and gives null when
        // there are none.
        var inspirationDef = handler.GetRandomAvailableInspirationDef();
        if (inspirationDef == null)
        {
            DebugMessage("No available inspiration for " + pawn.LabelShortCap + ".", pawn);
            return;
        }

        handler.TryStartInspiration(inspirationDef, reasonKey.Translate(), true);
    }

    private static void DebugMessage(string text, Thing lookTarget = null)
    {
        // A Thing converts to LookTargets so the message can jump to it, and Invalid makes the
        // message unclickable. The final false keeps the message out of the message history.
        Messages.Message("[ARR] " + text, lookTarget != null ? lookTarget : LookTargets.Invalid, MessageTypeDefOf.NeutralEvent, false);
    }
}
