/*
 * Holds the stored souls of dead pawns, a capped list of hostile ghost records, and the forbidden
 * state of corpses locked for the ritual, all saved through ExposeData. Adding a soul clears stale
 * and duplicate entries, then forgets random souls with a message until there is room under
 * twenty, while hostile ghosts drop the oldest past ten. The random pickers prune invalid entries
 * before choosing. Corpse locking keeps ids and earlier forbidden flags in two index-aligned
 * lists, which UnlockRitualCorpse uses to restore the flag.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace AnomalyResurrectionRitual;

public sealed class GameComponent_ResurrectionSoulStorage : GameComponent
{
    private const int MaxSouls = 20;
    private const int MaxHostileGhosts = 10;

    private List<SoulRecord> souls = new();
    private List<HostileGhostRecord> hostileGhosts = new();
    /// <summary>
    /// Parallel to lockedRitualCorpseWasForbidden: the flag at index i is the forbidden state the
    /// corpse at index i had before its first lock.
    /// </summary>
    private List<string> lockedRitualCorpseIds = new();
    private List<bool> lockedRitualCorpseWasForbidden = new();

    /// <summary>
    /// Null when no game is loaded, so callers must check before use.
    /// </summary>
    public static GameComponent_ResurrectionSoulStorage Current => Verse.Current.Game?
        .GetComponent<GameComponent_ResurrectionSoulStorage>();

    public IReadOnlyList<SoulRecord> Souls => souls;
    public IReadOnlyList<HostileGhostRecord> HostileGhosts => hostileGhosts;

    public GameComponent_ResurrectionSoulStorage(Game game)
    {
    }

    public SoulRecord GetSoul(string id)
    {
        if (id.NullOrEmpty()) return null;
        return souls.FirstOrDefault(s => s.Id == id);
    }

    public void AddOrUpdateSoul(Pawn pawn)
    {
        if (pawn == null || !pawn.Dead || pawn.Discarded) return;

        var id = pawn.GetUniqueLoadID();
        // Removing this pawn's old entry makes a re-add replace rather than duplicate, and
        // dropping unresurrectable souls frees room before any eviction.
        souls.RemoveAll(s => s == null || s.Id == id || !s.Resurrectable);

        // With 20 souls stored, one random soul is forgotten and announced, leaving 19, so the
        // count after the add is 20 again.
        while (souls.Count >= MaxSouls)
        {
            var old = souls.RandomElement();
            souls.Remove(old);
            Messages.Message("ARR_SoulForgotten".Translate(old.Label), MessageTypeDefOf.NeutralEvent, historical: false);
        }

        souls.Add(new SoulRecord(pawn));
        Messages.Message("ARR_SoulStored".Translate(pawn.LabelShortCap), pawn, MessageTypeDefOf.NeutralEvent);
    }

    public void AddHostileGhost(HostileGhostRecord record)
    {
        if (record == null || !record.Valid) return;
        hostileGhosts.RemoveAll(g => g == null || !g.Valid);
        hostileGhosts.Add(record);

        // Entries are appended, so index 0 is the oldest, and an eleventh ghost pushes the first
        // one out.
        while (hostileGhosts.Count > MaxHostileGhosts)
            hostileGhosts.RemoveAt(0);
    }

    public bool TryGetRandomHostileGhost(out HostileGhostRecord record)
    {
        hostileGhosts.RemoveAll(g => g == null || !g.Valid);
        if (hostileGhosts.Count == 0)
        {
            record = null;
            return false;
        }
        record = hostileGhosts.RandomElement();
        return true;
    }

    public bool TryGetRandomFriendlySoul(out SoulRecord record)
    {
        // Pruning before choosing means a soul whose pawn was discarded is never handed back.
        souls.RemoveAll(s => s == null || s.Pawn == null || s.Pawn.Discarded || !s.Resurrectable);
        if (souls.Count == 0)
        {
            record = null;
            return false;
        }
        record = souls.RandomElement();
        return true;
    }

    public void RemoveSoul(SoulRecord record)
    {
        if (record == null) return;
        // Matching by id as well as by reference also removes a record that a later
        // AddOrUpdateSoul for the same pawn replaced.
        souls.RemoveAll(s => s == null || ReferenceEquals(s, record) || s.Id == record.Id);
    }

    public void LockRitualCorpse(Corpse corpse)
    {
        var id = RitualCorpseId(corpse);
        if (id.NullOrEmpty()) return;

        // The earlier state is captured only on the first lock, so locking twice does not record
        // the forced true as the state to restore.
        if (!lockedRitualCorpseIds.Contains(id))
        {
            lockedRitualCorpseIds.Add(id);
            lockedRitualCorpseWasForbidden.Add(corpse.IsForbidden(Faction.OfPlayer));
        }

        corpse.SetForbidden(true, false);
    }

    public void UnlockRitualCorpse(Corpse corpse)
    {
        var id = RitualCorpseId(corpse);
        if (id.NullOrEmpty()) return;

        var index = lockedRitualCorpseIds.IndexOf(id);
        if (index < 0) return;

        // A missing flag counts as not forbidden.
        var wasForbidden = index < lockedRitualCorpseWasForbidden.Count && lockedRitualCorpseWasForbidden[index];
        lockedRitualCorpseIds.RemoveAt(index);
        if (index < lockedRitualCorpseWasForbidden.Count)
            lockedRitualCorpseWasForbidden.RemoveAt(index);

        // The id entry is released even when the corpse is gone, and only the restore is skipped.
        if (corpse != null && !corpse.Destroyed)
            corpse.SetForbidden(wasForbidden, false);
    }

    public bool IsRitualCorpseLocked(Thing thing)
    {
        // Anything that is not a corpse yields a null id and so reads as unlocked.
        var id = RitualCorpseId(thing as Corpse);
        return !id.NullOrEmpty() && lockedRitualCorpseIds.Contains(id);
    }

    public override void ExposeData()
    {
        Scribe_Collections.Look(ref souls, "souls", LookMode.Deep);
        Scribe_Collections.Look(ref hostileGhosts, "hostileGhosts", LookMode.Deep);
        Scribe_Collections.Look(ref lockedRitualCorpseIds, "lockedRitualCorpseIds", LookMode.Value);
        Scribe_Collections.Look(ref lockedRitualCorpseWasForbidden, "lockedRitualCorpseWasForbidden", LookMode.Value);

        // Lists absent from the save load as null, so they are recreated before pruning.
        if (Scribe.mode == LoadSaveMode.PostLoadInit)
        {
            souls ??= new List<SoulRecord>();
            hostileGhosts ??= new List<HostileGhostRecord>();
            lockedRitualCorpseIds ??= new List<string>();
            lockedRitualCorpseWasForbidden ??= new List<bool>();
            souls.RemoveAll(s => s == null || s.Pawn == null || s.Pawn.Discarded);
            hostileGhosts.RemoveAll(g => g == null || !g.Valid);
            while (hostileGhosts.Count > MaxHostileGhosts) hostileGhosts.RemoveAt(0);
            lockedRitualCorpseIds.RemoveAll(id => id.NullOrEmpty());

            // Padding with false or trimming from the end keeps both lists the same length, so
            // UnlockRitualCorpse finds a flag at each id's index.
            while (lockedRitualCorpseWasForbidden.Count < lockedRitualCorpseIds.Count)
                lockedRitualCorpseWasForbidden.Add(false);
            while (lockedRitualCorpseWasForbidden.Count > lockedRitualCorpseIds.Count)
                lockedRitualCorpseWasForbidden.RemoveAt(lockedRitualCorpseWasForbidden.Count - 1);
        }
    }

    private static string RitualCorpseId(Corpse corpse) => corpse?.GetUniqueLoadID();
}
