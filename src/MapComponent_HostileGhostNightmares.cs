/*
 * Shows dream visions over sleeping colonists and occasional ghost sightings at night on one map,
 * and turns each finished dream into hediffs, inspirations, blood filth and memories.
 * MapComponentTick advances and prunes the active apparitions and wandering souls and rolls an
 * hourly ambient soul. Every 250 ticks it also captures daytime colonist snapshots and rolls
 * dreams for colonists who have just fallen asleep. A dream picks its kind by weighted draw,
 * builds a DreamAppearance and wraps it in an ActiveGhostApparition that preloads its portrait
 * textures; MapComponentDraw renders it each frame until the sleeper wakes, a 180-tick fade runs
 * and ApplyDreamEffect fires. Portraits come from a static per-pawn daily snapshot cache, from the
 * game's PortraitsCache, or from textures an apparition creates and must destroy when it is
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace AnomalyResurrectionRitual
{
    /// <summary>
    /// The class does not override ExposeData, so active visions, wandering souls and checked
    /// sleepers live only in memory and start empty after a load.
    /// </summary>
    public sealed class MapComponent_HostileGhostNightmares : MapComponent
    {
        /// <summary>
        /// Dream rolls and snapshot captures run only on ticks divisible by 250, which is ten times
        /// per 2500-tick in-game hour.
        /// </summary>
        private const int SleepCheckIntervalTicks = 250;
        /// <summary>
        /// Shared fade length: alpha falls from GhostMaxAlpha to zero over 180 ticks, and only
        /// after that does Update apply the dream effect.
        /// </summary>
        private const int ApparitionFadeTicks = 180;
        /// <summary>
        /// Each of the four dream hediffs lasts 30000 ticks, half of a 60000-tick day;
        /// ApplyTimedHediff resets the timer to this value whenever the dream is applied again.
        /// </summary>
        private const int NightmareDurationTicks = 30000;
        private const int GoodDreamDurationTicks = 30000;
        private const int FluffyDreamDurationTicks = 30000;
        private const int GoldenCubeDreamDurationTicks = 30000;
        /// <summary>
        /// Debug previews stay visible for at least 1800 ticks through forceActiveUntilTick, even
        /// while the pawn is awake.
        /// </summary>
        private const int DebugDreamPreviewTicks = 1800;
        /// <summary>
        /// Ambient souls live a random 180 to 240 ticks, both ends included.
        /// </summary>
        private const int AmbientWanderingSoulMinTicks = 180;
        private const int AmbientWanderingSoulMaxTicks = 240;
        private const int AmbientWanderingSoulSightRadius = 5;
        /// <summary>
        /// A sight radius of 5 gives a required home bounding box of 5*2+5 = 15 cells per side and
        /// a count of 15*15 = 225 home cells. Both are checked before any path is built.
        /// </summary>
        private const int AmbientWanderingSoulRequiredHomeSize = AmbientWanderingSoulSightRadius * 2 + 5;
        private const int AmbientWanderingSoulRequiredHomeCells = AmbientWanderingSoulRequiredHomeSize * AmbientWanderingSoulRequiredHomeSize;
        /// <summary>
        /// Snapshots are taken from the start of hour 10 through the end of hour 16 of the map's
        /// local day.
        /// </summary>
        private const int DailyDreamSnapshotStartHour = 10;
        private const int DailyDreamSnapshotEndHour = 16;
        /// <summary>
        /// Rolled once per qualifying night hour, so there are at most six rolls a night at 3
        /// percent each.
        /// </summary>
        private const float AmbientWanderingSoulChance = 0.03f;
        private const float GoodDreamInspirationChance = 0.05f;
        /// <summary>
        /// Peak alpha of a dream apparition before it fades; puddle, cube and devourer colors scale
        /// further from this value.
        /// </summary>
        private const float GhostMaxAlpha = 0.48f;
        private const float AmbientGhostMaxAlpha = 0.34f;
        /// <summary>
        /// Side length of every portrait render texture, cast to 192 when the textures are created.
        /// </summary>
        private const float GhostPortraitPixels = 192f;
        /// <summary>
        /// Lifts dream overlays above the MetaOverlays altitude through DreamOverlayAltitude; the
        /// wandering soul adds it to its own altitude.
        /// </summary>
        private const float DreamOverlayBaseAltitudeOffset = 0.035f;
        /// <summary>
        /// Chance that a finished hostile-ghost nightmare leaves real blood filth under the
        /// sleeper.
        /// </summary>
        private const float HostileNightmareBloodManifestChance = 0.2f;
        private const float HostileNightmareBloodPuddleAlpha = 0.56f;
        private const float HostileNightmareBloodPuddleAltitudeOffset = 0.006f;
        private const float HumanGhostPortraitCameraZoom = 1.05f;
        private const float AmbientGhostPortraitCameraZoom = 1.08f;
        /// <summary>
        /// Fluffy zoom is divided by the animal's body scale and clamped to [0.46, 0.86]. Draw size
        /// is multiplied by the same scale, capped at 1.55. DrawFluffyDream traces worked values.
        /// </summary>
        private const float FluffyGhostPortraitCameraZoom = 0.86f;
        private const float FluffyGhostMinPortraitCameraZoom = 0.46f;
        private const float HumanGhostDrawSize = 1.58f;
        private const float AmbientGhostDrawSize = 1.52f;
        private const float FluffyGhostDrawSize = 0.9f;
        private const float FluffyGhostMaxDrawScale = 1.55f;
        private const float HumanGhostHeadOffset = 0.72f;
        /// <summary>
        /// Base orbit radius in cells before the per-index and per-size additions. At 0.006 rad per
        /// tick one lap takes about 1047 ticks.
        /// </summary>
        private const float FluffyOrbitRadius = 1.15f;
        private const float FluffyOrbitAngularSpeed = 0.006f;
        /// <summary>
        /// The rock tilt swings up to ±15 degrees along a sine at 0.055 rad per tick, about 114
        /// ticks per full swing.
        /// </summary>
        private const float FluffyRockAngle = 15f;
        private const float FluffyRockAngularSpeed = 0.055f;
        private const float CrawlingGhostPortraitCameraZoom = 0.62f;
        private const float GoodDreamGlowAlpha = 0.22f;
        private const float GoodDreamGlowPulseSpeed = 0.045f;
        private const float GoodDreamSparkOrbitSpeed = 0.032f;
        private const int GoodDreamSparkCount = 4;
        private const string GoodDreamGlowTexPath = "Things/Mote/BrightFlash";
        private const string GoodDreamSparkTexPath = "Things/Mote/YellowSparkFlash";
        /// <summary>
        /// Loaded through ContentFinder without a failure report; if the texture is missing,
        /// DrawGoldenCubeDream draws nothing.
        /// </summary>
        private const string GoldenCubeTexPath = "Things/Item/Special/GoldenCube";
        private const float GoldenCubeDrawSize = 0.72f;
        private const float GoldenCubeHeadOffset = 0.58f;
        private const float GoldenCubeHoverSway = 0.05f;
        private const float GoldenCubeGlowAlpha = 0.34f;
        private const int GoldenCubeSparkCount = 8;
        private const float RelationshipDreamGlowAlpha = 0.18f;
        /// <summary>
        /// Five hearts each rise through a 300-tick cycle, offset 60 ticks from one another, so a
        /// new heart starts every 60 ticks.
        /// </summary>
        private const int RelationshipDreamHeartCount = 5;
        private const float RelationshipDreamHeartCycleTicks = 300f;
        private const float RelationshipDreamHeartDrift = 0.18f;
        private const float RelationshipDreamHeartSwaySpeed = 0.00225f;
        private const int CrawlingNightmareApproachTicks = 900;
        private const int CrawlingNightmareFadeTicks = 150;
        private const int CrawlingNightmareMoveSegments = 5;
        private const int CrawlingNightmarePauseTicks = 15;
        private const float CrawlingNightmareStartRadius = 3.2f;
        private const float CrawlingNightmareEndRadius = 0.78f;
        private const float CrawlingNightmareDrawSize = 1.76f;
        /// <summary>
        /// One devourer cycle is 360 watch + 300 leap + 55 hold + 45 fade = 760 ticks, and then it
        /// repeats from a new direction.
        /// </summary>
        private const int DevourerNightmareWatchTicks = 360;
        private const int DevourerNightmareLeapTicks = 300;
        private const int DevourerNightmareHoldTicks = 55;
        private const int DevourerNightmareFadeTicks = 45;
        /// <summary>
        /// The devourer waits 3.6 cells from the sleeper and lands at -0.12 along the same
        /// direction, just past the sleeper's center.
        /// </summary>
        private const float DevourerNightmareStartRadius = 3.6f;
        private const float DevourerNightmareEndRadius = -0.12f;
        private const float DevourerNightmareDrawSize = 3.2f;
        private const float DevourerNightmareHeightFactor = 0.5f;
        private const string DevourerTexPath = "Things/Pawn/Devourer/Devourer";
        private const string DevourerClosedTexPath = "Things/Pawn/Devourer/Devourer_Closed";
        private const string PawnFlyerShadowTexPath = "Things/Skyfaller/SkyfallerShadowCircle";
        /// <summary>
        /// Looked up without a failure report; if the def is missing, the blood still appears but
        /// no memory is added.
        /// </summary>
        private const string HostileNightmareBloodThoughtDefName = "ARR_Thought_NightmareBloodWasReal";
        /// <summary>
        /// Filled once from FluffyAnimalKindDefNames by FluffyAnimalKinds. Names without a loaded
        /// def are dropped, so the list can be shorter than the name array, or empty.
        /// </summary>
        private static List<PawnKindDef> cachedFluffyAnimalKinds;
        private static readonly string[] FluffyAnimalKindDefNames =
        {
            "Chinchilla",
            "Hare",
            "Snowhare",
            "Cat",
            "LabradorRetriever",
            "Husky",
            "Muffalo"
        };
        /// <summary>
        /// Static textures and graphics shared by every apparition and created on first use;
        /// DestroyCachedPortraits never touches them.
        /// </summary>
        private static Texture2D cachedHeartTexture;
        private static Texture2D cachedGoldenCubeTexture;
        private static Texture2D cachedBloodPuddleTexture;
        private static Graphic cachedDevourerGraphic;
        private static Graphic cachedClosedDevourerGraphic;

        /// <summary>
        /// Every dream overlay draws at MetaOverlays plus 0.035 plus a small per-element offset.
        /// Offsets such as 0.006 or 0.012 set the order of shadow, glow and sprite among
        /// themselves.
        /// </summary>
        private static float DreamOverlayAltitude(float offset = 0f)
        {
            return AltitudeLayer.MetaOverlays.AltitudeFor() + DreamOverlayBaseAltitudeOffset + offset;
        }

        /// <summary>
        /// Live dream visions, normally one per target: TryStartDreams skips pawns that already
        /// have one, and DebugAddApparition replaces the existing one.
        /// </summary>
        private readonly List<ActiveGhostApparition> apparitions = new List<ActiveGhostApparition>();
        private readonly List<AmbientWanderingSoul> ambientWanderingSouls = new List<AmbientWanderingSoul>();
        /// <summary>
        /// Load IDs of sleepers already rolled during their current sleep. An ID leaves the list
        /// once the pawn is not seen asleep, so each sleep gets exactly one roll.
        /// </summary>
        private readonly List<string> checkedSleepers = new List<string>();
        /// <summary>
        /// Tick of the last hourly soul check, so the same hour-start tick is never rolled twice.
        /// </summary>
        private int lastAmbientWanderingSoulHourCheckTick = -1;

        public MapComponent_HostileGhostNightmares(Map map)
            : base(map)
        {
        }

        public override void MapComponentTick()
        {
            var tick = Find.TickManager.TicksGame;

            // Both loops run backward so RemoveAt never skips the element after a removed one.
            for (var i = apparitions.Count - 1; i >= 0; i--)
            {
                if (apparitions[i].Update(tick, map))
                {
                    // Owned portrait textures must be destroyed before the apparition is dropped,
                    // because nothing else holds references to them.
                    apparitions[i].DestroyCachedPortraits();
                    apparitions.RemoveAt(i);
                }
            }

            for (var i = ambientWanderingSouls.Count - 1; i >= 0; i--)
            {
                if (ambientWanderingSouls[i].Update(tick, map))
                {
                    // Souls draw only PortraitsCache textures and own none, so a plain removal is
                    // enough.
                    ambientWanderingSouls.RemoveAt(i);
                }
            }

            TryStartAmbientWanderingSoul(tick);

            // The ambient soul check runs on every tick because it looks for the exact first tick
            // of a local hour; the snapshot and dream work below needs only the 250-tick cadence.
            if (tick % SleepCheckIntervalTicks != 0)
                return;

            TryCaptureDailyDreamSnapshots();
            TryStartDreams();
        }

        /// <summary>
        /// Runs every frame. All animation uses TicksGame as its clock, so the visions freeze while
        /// the game is paused.
        /// </summary>
        public override void MapComponentDraw()
        {
            var tick = Find.TickManager.TicksGame;
            for (var i = 0; i < apparitions.Count; i++)
            {
                apparitions[i].Draw(tick);
            }

            for (var i = 0; i < ambientWanderingSouls.Count; i++)
            {
                ambientWanderingSouls[i].Draw(tick);
            }
        }

        /// <summary>
        /// A static cache, kept for the life of the process, of one day's four-facing portraits per
        /// colonist keyed by unique load ID. Apparitions prefer these images over live renders for
        /// ordinary human portraits.
        /// </summary>
        private static class DailyDreamSnapshotCache
        {
            /// <summary>
            /// The four facings rendered for each pawn.
            /// </summary>
            private static readonly Rot4[] SnapshotFacings =
            {
                Rot4.North,
                Rot4.East,
                Rot4.South,
                Rot4.West
            };

            private sealed class DailyDreamSnapshot
            {
                /// <summary>
                /// One texture per facing. TryGet falls back to South, so a partial set still
                /// serves every facing.
                /// </summary>
                private readonly Dictionary<Rot4, RenderTexture> portraits = new Dictionary<Rot4, RenderTexture>();

                private DailyDreamSnapshot(int dayKey)
                {
                    DayKey = dayKey;
                }

                public int DayKey { get; }

                /// <summary>
                /// Marks the pawn's graphics dirty first so the capture reflects current apparel.
                /// Clothes render only for humanlike pawns. Returns null when the pawn has no
                /// renderer or when no facing produced a texture, so no empty snapshot is ever
                /// stored.
                /// </summary>
                public static DailyDreamSnapshot Create(Pawn pawn, int dayKey)
                {
                    if (pawn?.Drawer?.renderer == null)
                        return null;

                    var snapshot = new DailyDreamSnapshot(dayKey);
                    var renderClothes = pawn.RaceProps?.Humanlike ?? false;
                    pawn.Drawer.renderer.SetAllGraphicsDirty();
                    foreach (var facing in SnapshotFacings)
                    {
                        var texture = CreatePortrait(pawn, facing, renderClothes);
                        if (texture != null)
                            snapshot.portraits[facing] = texture;
                    }

                    return snapshot.portraits.Count == 0 ? null : snapshot;
                }

                /// <summary>
                /// Tries the requested facing, then South; it fails only when neither exists.
                /// </summary>
                public bool TryGet(Rot4 facing, out RenderTexture texture)
                {
                    if (portraits.TryGetValue(facing, out texture) && texture != null)
                        return true;

                    return portraits.TryGetValue(Rot4.South, out texture) && texture != null;
                }

                /// <summary>
                /// DiscardContents and Object.Destroy free the GPU memory. TryCapture calls this
                /// only after a newer day's snapshot has been built for the same pawn.
                /// </summary>
                public void Destroy()
                {
                    foreach (var texture in portraits.Values)
                    {
                        if (texture == null)
                            continue;

                        texture.DiscardContents();
                        UnityEngine.Object.Destroy(texture);
                    }

                    portraits.Clear();
                }

                /// <summary>
                /// Makes a 192x192 texture with a 24-bit depth buffer. The offset (0, 0, 0.1) and
                /// zoom 1.05 match what GetCachedPortrait passes to PortraitsCache for human
                /// ghosts, so snapshots and live portraits frame the pawn alike.
                /// </summary>
                private static RenderTexture CreatePortrait(Pawn pawn, Rot4 facing, bool renderClothes)
                {
                    var texture = new RenderTexture((int)GhostPortraitPixels, (int)GhostPortraitPixels, 24)
                    {
                        name = "ARR_DailyDreamSnapshot",
                        useMipMap = false,
                        filterMode = FilterMode.Bilinear
                    };

                    Find.PawnCacheRenderer.RenderPawn(
                        pawn,
                        texture,
                        new Vector3(0f, 0f, 0.1f),
                        HumanGhostPortraitCameraZoom,
                        0f,
                        facing,
                        true,
                        true,
                        renderClothes,
                        false);
                    return texture;
                }
            }

            /// <summary>
            /// GetUniqueLoadID keys map the same pawn to one entry whichever map or component asks
            /// for it.
            /// </summary>
            private static readonly Dictionary<string, DailyDreamSnapshot> snapshots = new Dictionary<string, DailyDreamSnapshot>();

            /// <summary>
            /// Captures at most once per pawn per dayKey. The new snapshot is built before the old
            /// one is destroyed, so a failed render keeps the previous day's images. Example: if
            /// key 5501012 is stored, another call with 5501012 returns at once, while 5501013
            /// renders four new textures and then destroys the four old ones.
            /// </summary>
            public static void TryCapture(Pawn pawn, int dayKey)
            {
                var key = SnapshotKey(pawn);
                if (key.NullOrEmpty())
                    return;

                if (snapshots.TryGetValue(key, out var existing) && existing.DayKey == dayKey)
                    return;

                var snapshot = DailyDreamSnapshot.Create(pawn, dayKey);
                if (snapshot == null)
                    return;

                existing?.Destroy();
                snapshots[key] = snapshot;
            }

            public static bool TryGet(Pawn pawn, Rot4 facing, out RenderTexture texture)
            {
                texture = null;
                var key = SnapshotKey(pawn);
                if (key.NullOrEmpty() || !snapshots.TryGetValue(key, out var snapshot))
                    return false;

                return snapshot.TryGet(facing, out texture);
            }

            private static string SnapshotKey(Pawn pawn)
            {
                return pawn?.GetUniqueLoadID();
            }
        }

        /// <summary>
        /// Debug hooks for previewing each dream kind on a chosen pawn. They bypass the sleep check
        /// and the chance roll through DebugAddApparition.
        /// </summary>
        public void DebugStartNightmareWatching(Pawn pawn)
        {
            DebugStartHumanDream(pawn, DreamKind.Nightmare, NightmareStyle.Watching);
        }

        /// <summary>
        /// Passes NightmareStyle.DevourerLeap, which makes Draw show the leaping devourer instead
        /// of a portrait.
        /// </summary>
        public void DebugStartNightmareDevourerLeap(Pawn pawn)
        {
            DebugStartHumanDream(pawn, DreamKind.Nightmare, NightmareStyle.DevourerLeap);
        }

        public void DebugStartGoodDream(Pawn pawn)
        {
            DebugStartHumanDream(pawn, DreamKind.GoodDream, NightmareStyle.Watching);
        }

        /// <summary>
        /// Builds three or four unspawned animals through TryPickFluffyDream. It shows a reject
        /// message if the pawn is missing or on another map, or if fewer than three animals could
        /// be generated.
        /// </summary>
        public void DebugStartFluffyDream(Pawn pawn)
        {
            if (pawn == null ||
                pawn.Map != map ||
                !TryPickFluffyDream(out var dreamAppearance))
            {
                Messages.Message(
                    "[ARR] Could not create fluffy dream test.",
                    MessageTypeDefOf.RejectInput,
                    false);
                return;
            }

            DebugAddApparition(pawn, dreamAppearance, "fluffy dream");
        }

        /// <summary>
        /// Unlike DreamRollOptions, this does not check ModsConfig.AnomalyActive. It returns
        /// silently for a null pawn or a pawn on another map.
        /// </summary>
        public void DebugStartGoldenCubeDream(Pawn pawn)
        {
            if (pawn == null || pawn.Map != map)
                return;

            DebugAddApparition(
                pawn,
                new DreamAppearance(new List<Pawn>(), DreamKind.GoldenCubeDream),
                "golden cube dream");
        }

        /// <summary>
        /// The vision is the first other spawned humanlike free colonist, or the pawn itself when
        /// there is none. In that case SubjectName stays null instead of naming the dreamer.
        /// </summary>
        private void DebugStartHumanDream(Pawn pawn, DreamKind dreamKind, NightmareStyle nightmareStyle)
        {
            if (pawn == null || pawn.Map != map || pawn.RaceProps?.Humanlike != true)
            {
                Messages.Message(
                    "[ARR] Pick a humanlike pawn on this map.",
                    MessageTypeDefOf.RejectInput,
                    false);
                return;
            }

            var ghostPawn = map.mapPawns.FreeColonistsSpawned
                .FirstOrDefault(p => p != pawn && (p.RaceProps?.Humanlike ?? false)) ?? pawn;

            DebugAddApparition(
                pawn,
                new DreamAppearance(
                    new List<Pawn> { ghostPawn },
                    dreamKind,
                    ghostPawn == pawn ? null : ghostPawn.LabelShortCap,
                    nightmareStyle),
                dreamKind.ToString());
        }

        /// <summary>
        /// Replaces any vision already on the pawn, destroying its owned portraits first. The new
        /// vision stays for 1800 ticks even if the pawn is awake; after that it fades once the pawn
        /// is not asleep and applies its dream effect like a real dream.
        /// </summary>
        private void DebugAddApparition(Pawn pawn, DreamAppearance dreamAppearance, string label)
        {
            var tick = Find.TickManager.TicksGame;
            for (var i = apparitions.Count - 1; i >= 0; i--)
            {
                if (apparitions[i].Target == pawn)
                {
                    apparitions[i].DestroyCachedPortraits();
                    apparitions.RemoveAt(i);
                }
            }

            apparitions.Add(new ActiveGhostApparition(
                dreamAppearance,
                pawn,
                tick,
                tick + DebugDreamPreviewTicks));

            Messages.Message(
                "[ARR] Started test " + label + " for " + pawn.LabelShortCap + ".",
                pawn,
                MessageTypeDefOf.NeutralEvent,
                false);
        }

        /// <summary>
        /// Called every 250 ticks. It rolls each newly sleeping colonist once and records who is
        /// asleep, so checkedSleepers can be trimmed afterwards.
        /// </summary>
        private void TryStartDreams()
        {
            var storage = GameComponent_ResurrectionSoulStorage.Current;
            var sleepingNow = new HashSet<string>();
            // Copied once and passed to TryPickDream as the pool of relationship dream subjects.
            var spawnedColonists = map.mapPawns.FreeColonistsSpawned.ToList();

            foreach (var pawn in spawnedColonists)
            {
                if (!IsSleepingColonist(pawn, map))
                    continue;

                var id = pawn.GetUniqueLoadID();
                sleepingNow.Add(id);
                // Skips pawns already rolled this sleep, pawns already showing a vision, and pawns
                // still carrying any of the four dream hediffs. A 30000-tick dream hediff
                // therefore blocks new dreams until it ends.
                if (checkedSleepers.Contains(id) || HasActiveApparitionFor(pawn) || HasDreamHediff(pawn))
                    continue;

                // Marked before the chance roll, so a failed roll or a failed pick still uses up
                // this sleep's chance.
                checkedSleepers.Add(id);

                // The start chance comes from the mod settings; a value of 0 means no natural
                // dreams.
                if (!Rand.Chance(AnomalyResurrectionRitualSettings.DreamStartChance))
                    continue;

                if (!TryPickDream(storage, pawn, map, spawnedColonists, out var dreamAppearance))
                    continue;

                apparitions.Add(new ActiveGhostApparition(
                    dreamAppearance,
                    pawn,
                    Find.TickManager.TicksGame));
            }

            // Drops pawns that are no longer asleep, whether woken, despawned or gone, so their
            // next sleep rolls again.
            checkedSleepers.RemoveAll(id => !sleepingNow.Contains(id));
        }

        /// <summary>
        /// Runs every 250 ticks during the snapshot window and asks TryCapture for each eligible
        /// colonist. TryCapture allows one capture per pawn per day, so after the first the calls
        /// return early.
        /// </summary>
        private void TryCaptureDailyDreamSnapshots()
        {
            if (map == null)
                return;

            var hour = GenLocalDate.HourOfDay(map);
            if (hour < DailyDreamSnapshotStartHour || hour > DailyDreamSnapshotEndHour)
                return;

            // Day key from year and day of year, e.g. year 5501 day 12 gives 5501*1000 + 12 =
            // 5501012. Keys stay unique while the day of year is below 1000.
            var dayKey = GenLocalDate.Year(map) * 1000 + GenLocalDate.DayOfYear(map);
            var spawnedColonists = map.mapPawns.FreeColonistsSpawned;
            foreach (var pawn in spawnedColonists)
            {
                if (!IsDailyDreamSnapshotCandidate(pawn, map))
                    continue;

                DailyDreamSnapshotCache.TryCapture(pawn, dayKey);
            }
        }

        /// <summary>
        /// Only spawned, living, awake, not downed humanlike player pawns qualify, so a snapshot
        /// never shows a sleeping or downed pose.
        /// </summary>
        private static bool IsDailyDreamSnapshotCandidate(Pawn pawn, Map map)
        {
            return pawn != null &&
                   pawn.Spawned &&
                   pawn.Map == map &&
                   !pawn.Dead &&
                   !pawn.Downed &&
                   (pawn.RaceProps?.Humanlike ?? false) &&
                   pawn.Faction == Faction.OfPlayer &&
                   RestUtility.Awake(pawn) &&
                   !(pawn.jobs?.curDriver?.asleep ?? false);
        }

        private void TryStartAmbientWanderingSoul(int tick)
        {
            // Passes only on the first tick of a local hour, when DayTick % 2500 == 0, and only
            // once for that tick.
            if (map == null ||
                GenLocalDate.DayTick(map) % GenDate.TicksPerHour != 0 ||
                lastAmbientWanderingSoulHourCheckTick == tick)
            {
                return;
            }

            lastAmbientWanderingSoulHourCheckTick = tick;
            // Only hours 22, 23, 0, 1, 2 and 3 qualify; the hour check is recorded even when the
            // hour does not qualify.
            if (!IsAmbientWanderingSoulHour(GenLocalDate.HourOfDay(map)))
                return;

            if (!Rand.Chance(AmbientWanderingSoulChance))
                return;

            var storage = GameComponent_ResurrectionSoulStorage.Current;
            // Needs the soul storage to supply a hostile ghost whose record has a pawn; with none
            // stored, no soul ever appears.
            if (storage == null || !storage.TryGetRandomHostileGhost(out var ghostRecord) || ghostRecord?.Pawn == null)
                return;

            if (!TryMakeAmbientWanderingSoulPath(out var path))
                return;

            var durationTicks = Rand.RangeInclusive(
                AmbientWanderingSoulMinTicks,
                AmbientWanderingSoulMaxTicks);
            ambientWanderingSouls.Add(new AmbientWanderingSoul(
                ghostRecord.Pawn,
                path,
                tick,
                durationTicks));
        }

        /// <summary>
        /// Builds a random walk of three to five cells over home cells that are standable and not
        /// fogged. Fails on a small or narrow home area or when no cell has a valid neighbour.
        /// </summary>
        private bool TryMakeAmbientWanderingSoulPath(out List<IntVec3> path)
        {
            path = null;
            // The pattern binds the home area only when map, areaManager and Home are all
            // non-null.
            if (map?.areaManager?.Home is not { } home ||
                home.TrueCount < AmbientWanderingSoulRequiredHomeCells ||
                !HomeAreaBoundsLargeEnough(home))
            {
                return false;
            }

            var validCells = home.ActiveCells
                .Where(cell => IsAmbientWanderingSoulCell(cell, home))
                .ToList();
            if (validCells.Count == 0)
                return false;

            // Anchors are valid cells with at least one valid cardinal neighbour. This guarantees
            // that the first step has an option, so a path starting at an anchor always reaches
            // two cells.
            var anchors = validCells
                .Where(cell => GenAdj.CardinalDirections
                    .Any(direction => IsAmbientWanderingSoulCell(cell + direction, home)))
                .ToList();
            if (anchors.Count == 0)
                return false;

            var current = anchors.RandomElement();
            path = new List<IntVec3> { current };
            // Two to four steps. A step may go back to the cell just left, so a path such as A, B,
            // A is possible.
            var segments = Rand.RangeInclusive(2, 4);
            for (var i = 0; i < segments; i++)
            {
                var options = GenAdj.CardinalDirections
                    .Select(direction => current + direction)
                    .Where(cell => IsAmbientWanderingSoulCell(cell, home))
                    .ToList();
                if (options.Count == 0)
                    break;

                current = options.RandomElement();
                path.Add(current);
            }

            return path.Count >= 2;
        }

        /// <summary>
        /// Computes the inclusive bounding box of all home cells: cells spanning x 10 to 24 give
        /// 24-10+1 = 15 columns, just enough. A narrow home can have 225 cells and still fail here,
        /// which is why both checks are required.
        /// </summary>
        private bool HomeAreaBoundsLargeEnough(Area_Home home)
        {
            var found = false;
            var minX = int.MaxValue;
            var maxX = int.MinValue;
            var minZ = int.MaxValue;
            var maxZ = int.MinValue;

            foreach (var cell in home.ActiveCells)
            {
                found = true;
                minX = Mathf.Min(minX, cell.x);
                maxX = Mathf.Max(maxX, cell.x);
                minZ = Mathf.Min(minZ, cell.z);
                maxZ = Mathf.Max(maxZ, cell.z);
            }

            return found &&
                   maxX - minX + 1 >= AmbientWanderingSoulRequiredHomeSize &&
                   maxZ - minZ + 1 >= AmbientWanderingSoulRequiredHomeSize;
        }

        /// <summary>
        /// InBounds comes first because the home indexer and the Standable and Fogged checks need a
        /// cell inside the map, and the neighbours of edge cells may lie outside it.
        /// </summary>
        private bool IsAmbientWanderingSoulCell(IntVec3 cell, Area_Home home)
        {
            return cell.InBounds(map) &&
                   home[cell] &&
                   cell.Standable(map) &&
                   !cell.Fogged(map);
        }

        private static bool IsAmbientWanderingSoulHour(int hour)
        {
            return hour >= 22 || hour <= 3;
        }

        /// <summary>
        /// Draws dream kinds by weight without replacement and returns the first kind that yields
        /// an appearance. If Nightmare is drawn but there is no hostile ghost and the sleeper
        /// dislikes nobody, the draw continues among the remaining kinds. It returns false only
        /// when every enabled kind fails.
        /// </summary>
        private static bool TryPickDream(GameComponent_ResurrectionSoulStorage storage, Pawn sleeper, Map map, List<Pawn> spawnedColonists, out DreamAppearance dreamAppearance)
        {
            dreamAppearance = null;
            var options = DreamRollOptions();
            while (options.Count > 0)
            {
                var dreamKind = PickAndRemoveDreamRollOption(options);
                if (TryPickSpecificDream(dreamKind, storage, sleeper, spawnedColonists, out dreamAppearance))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Kinds with weight 0 or less are left out. The golden cube also needs Anomaly, so with
        /// every weight at zero the list is empty and no dream starts.
        /// </summary>
        private static List<DreamRollOption> DreamRollOptions()
        {
            var options = new List<DreamRollOption>();
            if (ModsConfig.AnomalyActive)
                AddDreamRollOption(options, DreamRollKind.GoldenCubeDream, AnomalyResurrectionRitualSettings.GoldenCubeDreamWeight);
            AddDreamRollOption(options, DreamRollKind.Nightmare, AnomalyResurrectionRitualSettings.NightmareDreamWeight);
            AddDreamRollOption(options, DreamRollKind.GoodDream, AnomalyResurrectionRitualSettings.GoodDreamWeight);
            AddDreamRollOption(options, DreamRollKind.FluffyDream, AnomalyResurrectionRitualSettings.FluffyDreamWeight);
            return options;
        }

        private static void AddDreamRollOption(List<DreamRollOption> options, DreamRollKind dreamKind, float weight)
        {
            if (weight > 0f)
                options.Add(new DreamRollOption(dreamKind, weight));
        }

        /// <summary>
        /// Roulette pick. Example: weights cube 1, nightmare 3, good 3, fluffy 3 give a total of
        /// 10. A roll of 5.2 becomes 4.2, then 1.2, then -1.8, so GoodDream is chosen and removed
        /// from the list.
        /// </summary>
        private static DreamRollKind PickAndRemoveDreamRollOption(List<DreamRollOption> options)
        {
            var totalWeight = options.Sum(option => option.Weight);
            var roll = Rand.Value * totalWeight;
            for (var i = 0; i < options.Count; i++)
            {
                roll -= options[i].Weight;
                if (roll <= 0f)
                {
                    var selected = options[i].DreamKind;
                    options.RemoveAt(i);
                    return selected;
                }
            }

            // Reached only when float rounding leaves the roll slightly above zero after the last
            // subtraction; the last option is taken and removed.
            var fallback = options[options.Count - 1].DreamKind;
            options.RemoveAt(options.Count - 1);
            return fallback;
        }

        /// <summary>
        /// Maps a roll kind to its picker. The golden cube needs no subject and always succeeds,
        /// while the others can fail for lack of candidates.
        /// </summary>
        private static bool TryPickSpecificDream(DreamRollKind dreamKind, GameComponent_ResurrectionSoulStorage storage, Pawn sleeper, List<Pawn> spawnedColonists, out DreamAppearance dreamAppearance)
        {
            switch (dreamKind)
            {
                case DreamRollKind.GoldenCubeDream:
                    dreamAppearance = new DreamAppearance(new List<Pawn>(), DreamKind.GoldenCubeDream);
                    return true;
                case DreamRollKind.Nightmare:
                    return TryPickNightmare(storage, sleeper, spawnedColonists, out dreamAppearance);
                case DreamRollKind.GoodDream:
                    return TryPickGoodDream(storage, sleeper, spawnedColonists, out dreamAppearance);
                case DreamRollKind.FluffyDream:
                    return TryPickFluffyDream(out dreamAppearance);
                default:
                    dreamAppearance = null;
                    return false;
            }
        }

        /// <summary>
        /// One candidate comes from storage: a random resurrectable soul whose pawn is a friendly
        /// human the sleeper likes. Each liked colonist adds one more. The final pick is uniform,
        /// so one stored soul and three liked colonists show the soul one time in four. Storage
        /// souls carry no SubjectName.
        /// </summary>
        private static bool TryPickGoodDream(GameComponent_ResurrectionSoulStorage storage, Pawn sleeper, List<Pawn> spawnedColonists, out DreamAppearance dreamAppearance)
        {
            var candidates = new List<DreamAppearance>();
            var friendlySouls = storage?.Souls
                ?.Where(soul => soul?.Resurrectable == true &&
                                IsFriendlyHumanDreamPawn(soul.Pawn) &&
                                HasPositiveDreamRelationship(sleeper, soul.Pawn))
                .ToList();
            if (!friendlySouls.NullOrEmpty())
            {
                var ghostPawn = friendlySouls.RandomElement().Pawn;
                candidates.Add(new DreamAppearance(
                    new List<Pawn> { ghostPawn },
                    DreamKind.GoodDream));
            }

            AddRelationshipDreamCandidates(candidates, sleeper, spawnedColonists, DreamKind.GoodDream);
            dreamAppearance = candidates.NullOrEmpty() ? null : candidates.RandomElement();
            return dreamAppearance != null;
        }

        /// <summary>
        /// A hostile ghost from storage enters as one candidate with a random style and the blood
        /// puddle flag. Each disliked colonist enters with Watching and no puddle, so only the
        /// hostile ghost can leave real blood.
        /// </summary>
        private static bool TryPickNightmare(GameComponent_ResurrectionSoulStorage storage, Pawn sleeper, List<Pawn> spawnedColonists, out DreamAppearance dreamAppearance)
        {
            var candidates = new List<DreamAppearance>();

            if (storage != null &&
                storage.TryGetRandomHostileGhost(out var ghostRecord))
            {
                var ghostPawn = ghostRecord.Pawn;
                if (ghostPawn != null)
                {
                    candidates.Add(new DreamAppearance(
                        new List<Pawn> { ghostPawn },
                        DreamKind.Nightmare,
                        null,
                        RandomNightmareStyle(),
                        true));
                }
            }

            AddRelationshipDreamCandidates(candidates, sleeper, spawnedColonists, DreamKind.Nightmare);

            dreamAppearance = candidates.NullOrEmpty() ? null : candidates.RandomElement();
            return dreamAppearance != null;
        }

        /// <summary>
        /// Uses the sleeper's opinion of the other pawn, not the reverse. An opinion of exactly 0
        /// adds a candidate for neither kind.
        /// </summary>
        private static void AddRelationshipDreamCandidates(List<DreamAppearance> candidates, Pawn sleeper, List<Pawn> spawnedColonists, DreamKind dreamKind)
        {
            if (sleeper?.relations == null || spawnedColonists == null)
                return;

            foreach (var otherPawn in spawnedColonists)
            {
                if (otherPawn == sleeper || otherPawn.Dead || !IsFriendlyHumanDreamPawn(otherPawn))
                    continue;

                var opinion = sleeper.relations.OpinionOf(otherPawn);
                if (dreamKind == DreamKind.GoodDream && opinion > 0)
                {
                    candidates.Add(new DreamAppearance(
                        new List<Pawn> { otherPawn },
                        DreamKind.GoodDream,
                        otherPawn.LabelShortCap));
                }
                else if (dreamKind == DreamKind.Nightmare && opinion < 0)
                {
                    candidates.Add(new DreamAppearance(
                        new List<Pawn> { otherPawn },
                        DreamKind.Nightmare,
                        otherPawn.LabelShortCap));
                }
            }
        }

        private static bool HasPositiveDreamRelationship(Pawn sleeper, Pawn otherPawn)
        {
            return sleeper?.relations != null &&
                   otherPawn != null &&
                   sleeper != otherPawn &&
                   sleeper.relations.OpinionOf(otherPawn) > 0;
        }

        /// <summary>
        /// Accepts living-object, humanlike player pawns. When Anomaly is active, subhuman pawns
        /// are excluded as well.
        /// </summary>
        private static bool IsFriendlyHumanDreamPawn(Pawn pawn)
        {
            return pawn != null &&
                   !pawn.Destroyed &&
                   !pawn.Discarded &&
                   (pawn.RaceProps?.Humanlike ?? false) &&
                   pawn.Faction == Faction.OfPlayer &&
                   (!ModsConfig.AnomalyActive || !pawn.IsSubhuman);
        }

        /// <summary>
        /// Even odds between Watching and DevourerLeap.
        /// </summary>
        private static NightmareStyle RandomNightmareStyle()
        {
            return Rand.Bool ? NightmareStyle.Watching : NightmareStyle.DevourerLeap;
        }

        /// <summary>
        /// Generates three or four animals from the fluffy kinds. It needs at least three, so a
        /// missing or empty kind list, or repeated generation failures, means no fluffy dream.
        /// </summary>
        private static bool TryPickFluffyDream(out DreamAppearance dreamAppearance)
        {
            dreamAppearance = null;
            var kinds = FluffyAnimalKinds;
            if (kinds.NullOrEmpty())
                return false;

            var animalCount = Rand.RangeInclusive(3, 4);
            var ghostPawns = new List<Pawn>();
            // Allows up to three tries per wanted animal, so four animals get 12 attempts. A
            // failed generation is logged, and the next attempt picks a random kind again.
            for (var attempt = 0; attempt < animalCount * 3 && ghostPawns.Count < animalCount; attempt++)
            {
                var kind = kinds.RandomElement();
                try
                {
                    // The generated animals are never spawned; here they serve only as sources for
                    // the portrait renders.
                    var animal = PawnGenerator.GeneratePawn(kind);
                    if (animal != null)
                        ghostPawns.Add(animal);
                }
                catch (Exception ex)
                {
                    Log.Warning("[AnomalyResurrectionRitual] Failed to generate fluffy dream animal " + kind.defName + ": " + ex);
                }
            }

            if (ghostPawns.Count < 3)
                return false;

            dreamAppearance = new DreamAppearance(ghostPawns, DreamKind.FluffyDream);
            return true;
        }

        /// <summary>
        /// Built on first access and then reused for the rest of the session.
        /// </summary>
        private static List<PawnKindDef> FluffyAnimalKinds
        {
            get
            {
                if (cachedFluffyAnimalKinds == null)
                {
                    cachedFluffyAnimalKinds = FluffyAnimalKindDefNames
                        .Select(defName => DefDatabase<PawnKindDef>.GetNamedSilentFail(defName))
                        .Where(def => def != null)
                        .ToList();
                }

                return cachedFluffyAnimalKinds;
            }
        }

        private bool HasActiveApparitionFor(Pawn pawn)
        {
            return apparitions.Any(a => a.Target == pawn);
        }

        /// <summary>
        /// Ignores visions that have started fading, which is also the condition
        /// TryGentlyWakeNightmare uses.
        /// </summary>
        public bool HasActiveNightmareFor(Pawn pawn)
        {
            return apparitions.Any(a => a.IsActiveNightmareFor(pawn));
        }

        /// <summary>
        /// Also counts a fading nightmare, until its 180-tick fade ends and Update removes it.
        /// </summary>
        public bool HasNightmareApparitionFor(Pawn pawn)
        {
            return apparitions.Any(a => a.IsNightmareFor(pawn));
        }

        /// <summary>
        /// Starts the fade with gentlyWoken set and then ends the current job by force; the
        /// nightmare hediff is applied 180 ticks later with that flag. Returns false when the pawn
        /// has no unfaded nightmare, including one that is already fading.
        /// </summary>
        public bool TryGentlyWakeNightmare(Pawn pawn)
        {
            var apparition = apparitions.FirstOrDefault(a => a.IsActiveNightmareFor(pawn));
            if (apparition == null)
                return false;

            apparition.GentlyWake(Find.TickManager.TicksGame);

            pawn.jobs?.EndCurrentJob(JobCondition.InterruptForced, true);

            return true;
        }

        /// <summary>
        /// Asleep means the current job driver reports asleep. The same test decides when an
        /// apparition begins to fade.
        /// </summary>
        private static bool IsSleepingColonist(Pawn pawn, Map map)
        {
            return pawn != null &&
                   pawn.Spawned &&
                   pawn.Map == map &&
                   !pawn.Dead &&
                   (pawn.RaceProps?.Humanlike ?? false) &&
                   pawn.Faction == Faction.OfPlayer &&
                   (pawn.jobs?.curDriver?.asleep ?? false);
        }

        /// <summary>
        /// Any of the four dream hediffs blocks a new dream roll in TryStartDreams.
        /// </summary>
        private static bool HasDreamHediff(Pawn pawn)
        {
            return HasHediff(pawn, "ARR_Nightmare") ||
                   HasHediff(pawn, "ARR_GoodDream") ||
                   HasHediff(pawn, "ARR_FluffyDream") ||
                   HasHediff(pawn, "ARR_GoldenCubeDream");
        }

        /// <summary>
        /// A missing hediff def counts as absent instead of throwing.
        /// </summary>
        private static bool HasHediff(Pawn pawn, string defName)
        {
            var def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
            return def != null && (pawn.health?.hediffSet?.HasHediff(def) ?? false);
        }

        /// <summary>
        /// Atan2(x, z) measures the angle from north toward east, which is the angle FromAngleFlat
        /// expects. Example: a direction of (1, 0, 0) gives 90 degrees and East. Points closer than
        /// 0.1 cells fall back to South.
        /// </summary>
        private static Rot4 FacingToward(Vector3 from, Vector3 to)
        {
            var direction = to - from;
            if (direction.sqrMagnitude < 0.01f)
                return Rot4.South;

            return Rot4.FromAngleFlat(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Dispatches on the dream kind. Good dreams add a 5% inspiration chance and the golden
        /// cube a certain one; fluffy dreams add only the hediff. Nightmare falls through to the
        /// final branch, which alone can leave blood.
        /// </summary>
        private static void ApplyDreamEffect(
            Pawn pawn,
            DreamKind dreamKind,
            bool gentlyWoken,
            string subjectName,
            bool canManifestHostileNightmareBlood = false,
            IEnumerable<IntVec3> bloodPuddleCells = null)
        {
            if (dreamKind == DreamKind.GoodDream)
            {
                ApplyTimedHediff(pawn, "ARR_GoodDream", GoodDreamDurationTicks, false, subjectName);
                TryStartDreamInspiration(pawn, GoodDreamInspirationChance, "ARR_LetterInspirationBeginThanksToGoodDreamPart");
                return;
            }

            if (dreamKind == DreamKind.FluffyDream)
            {
                ApplyTimedHediff(pawn, "ARR_FluffyDream", FluffyDreamDurationTicks, false);
                return;
            }

            if (dreamKind == DreamKind.GoldenCubeDream)
            {
                ApplyTimedHediff(pawn, "ARR_GoldenCubeDream", GoldenCubeDreamDurationTicks, false);
                TryStartDreamInspiration(pawn, 1f, "ARR_LetterInspirationBeginThanksToGoldenCubeDreamPart");
                return;
            }

            ApplyTimedHediff(pawn, "ARR_Nightmare", NightmareDurationTicks, gentlyWoken, subjectName);
            if (canManifestHostileNightmareBlood)
                TryManifestHostileNightmareBlood(pawn, bloodPuddleCells);
        }

        /// <summary>
        /// Rolls 20%, puts blood filth on each distinct in-bounds cell, and adds the memory only if
        /// at least one filth was actually made.
        /// </summary>
        private static void TryManifestHostileNightmareBlood(Pawn pawn, IEnumerable<IntVec3> bloodPuddleCells)
        {
            if (pawn?.Map == null || pawn.Dead || !Rand.Chance(HostileNightmareBloodManifestChance))
                return;

            var map = pawn.Map;
            // Tries ThingDefOf first and then a lookup by name. With neither available, nothing
            // happens.
            var filthDef = ThingDefOf.Filth_Blood ?? DefDatabase<ThingDef>.GetNamedSilentFail("Filth_Blood");
            if (filthDef == null)
                return;

            // Without bed cells, only the sleeper's own cell is used. Distinct prevents a cell
            // listed twice from getting two filth calls.
            var cells = bloodPuddleCells ?? new[] { pawn.Position };
            var createdAnyFilth = false;
            foreach (var cell in cells.Distinct())
            {
                if (!cell.InBounds(map))
                    continue;

                if (FilthMaker.TryMakeFilth(
                    cell,
                    map,
                    filthDef,
                    pawn.LabelShortCap,
                    1,
                    FilthSourceFlags.Pawn))
                {
                    createdAnyFilth = true;
                }
            }

            if (createdAnyFilth)
                TryGainHostileNightmareBloodThought(pawn);
        }

        /// <summary>
        /// Silently skips pawns without mood memories and a missing thought def.
        /// </summary>
        private static void TryGainHostileNightmareBloodThought(Pawn pawn)
        {
            if (pawn?.needs?.mood?.thoughts?.memories == null)
                return;

            var thoughtDef = DefDatabase<ThoughtDef>.GetNamedSilentFail(HostileNightmareBloodThoughtDefName);
            if (thoughtDef != null)
                pawn.needs.mood.thoughts.memories.TryGainMemory(thoughtDef);
        }

        /// <summary>
        /// A chance of 1 or more skips the roll, which the golden cube dream relies on. A pawn
        /// already inspired, or one with no available inspiration, gets nothing.
        /// </summary>
        private static void TryStartDreamInspiration(Pawn pawn, float chance, string reasonKey)
        {
            var handler = pawn?.mindState?.inspirationHandler;
            if (handler == null || handler.Inspired || chance < 1f && !Rand.Chance(chance))
                return;

            var inspirationDef = handler.GetRandomAvailableInspirationDef();
            if (inspirationDef == null)
                return;

            // The reason key is translated here, so the letter text depends on the active
            // language's keyed strings.
            handler.TryStartInspiration(inspirationDef, reasonKey.Translate(), true);
        }

        /// <summary>
        /// Reuses an existing hediff of the def instead of adding a second one. It overwrites
        /// gentlyWoken and subjectName when the hediff is a Hediff_Dream and resets the disappear
        /// timer. Example: a nightmare with 10000 ticks left goes back to 30000, carrying the new
        /// subject.
        /// </summary>
        private static void ApplyTimedHediff(Pawn pawn, string defName, int durationTicks, bool gentlyWoken, string subjectName = null)
        {
            var def = DefDatabase<HediffDef>.GetNamedSilentFail(defName);
            if (def == null || pawn?.health == null || pawn.Dead)
                return;

            var hediff = pawn.health.hediffSet.GetFirstHediffOfDef(def);
            if (hediff == null)
            {
                hediff = HediffMaker.MakeHediff(def, pawn);
                pawn.health.AddHediff(hediff);
            }

            if (hediff is Hediff_Dream dreamHediff)
            {
                dreamHediff.gentlyWoken = gentlyWoken;
                dreamHediff.subjectName = subjectName;
            }

            hediff.TryGetComp<HediffComp_Disappears>()?.SetDuration(durationTicks);
        }

        /// <summary>
        /// A weight paired with a kind, used only inside one TryPickDream call.
        /// </summary>
        private readonly struct DreamRollOption
        {
            public readonly DreamRollKind DreamKind;
            public readonly float Weight;

            public DreamRollOption(DreamRollKind dreamKind, float weight)
            {
                DreamKind = dreamKind;
                Weight = weight;
            }
        }

        private enum DreamKind
        {
            Nightmare,
            GoodDream,
            FluffyDream,
            GoldenCubeDream
        }

        /// <summary>
        /// Names only the weighted choices. TryPickSpecificDream maps each one to a DreamKind,
        /// which is what an apparition shows and applies.
        /// </summary>
        private enum DreamRollKind
        {
            GoldenCubeDream,
            Nightmare,
            GoodDream,
            FluffyDream
        }

        private enum NightmareStyle
        {
            Watching,
            Crawling,
            DevourerLeap
        }

        /// <summary>
        /// An immutable description of one chosen dream: who to show, what kind, the name stored on
        /// the hediff, the nightmare style and whether a blood puddle shows. Golden cube and
        /// devourer dreams work with an empty pawn list.
        /// </summary>
        private sealed class DreamAppearance
        {
            public DreamAppearance(
                List<Pawn> ghostPawns,
                DreamKind dreamKind,
                string subjectName = null,
                NightmareStyle nightmareStyle = NightmareStyle.Watching,
                bool showBloodPuddle = false)
            {
                // A null list becomes empty, so the drawing code can read Count without null
                // checks.
                GhostPawns = ghostPawns ?? new List<Pawn>();
                DreamKind = dreamKind;
                SubjectName = subjectName;
                // Crawling is replaced by DevourerLeap here; every other style passes through
                // unchanged.
                NightmareStyle = nightmareStyle == NightmareStyle.Crawling
                    ? NightmareStyle.DevourerLeap
                    : nightmareStyle;
                ShowBloodPuddle = showBloodPuddle;
            }

            public readonly List<Pawn> GhostPawns;
            public readonly DreamKind DreamKind;
            public readonly string SubjectName;
            public readonly NightmareStyle NightmareStyle;
            public readonly bool ShowBloodPuddle;
        }

        /// <summary>
        /// One sleeper's dream from start to effect. Update decides when it fades and ends, Draw
        /// renders it by kind, and it owns the render textures in ownedPortraitTextures until
        /// DestroyCachedPortraits runs.
        /// </summary>
        private sealed class ActiveGhostApparition
        {
            private readonly List<Pawn> ghostPawns;
            private readonly DreamKind dreamKind;
            private readonly string subjectName;
            private readonly NightmareStyle nightmareStyle;
            private readonly bool showBloodPuddle;
            public Pawn Target => target;
            private readonly Pawn target;
            private readonly int startTick;
            private readonly List<float> orbitOffsets = new List<float>();
            /// <summary>
            /// Holds textures from three sources: daily snapshots, PortraitsCache, and textures
            /// created here. Only the last kind is destroyed by this apparition.
            /// </summary>
            private readonly Dictionary<PortraitCacheKey, RenderTexture> portraitCache = new Dictionary<PortraitCacheKey, RenderTexture>();
            /// <summary>
            /// The textures this apparition created and must destroy; it is filled in
            /// CreateOwnedPortrait and CreateCrawlingPortrait.
            /// </summary>
            private readonly HashSet<RenderTexture> ownedPortraitTextures = new HashSet<RenderTexture>();
            /// <summary>
            /// Pawns already marked dirty in PortraitsCache, so each pawn is marked only once per
            /// apparition.
            /// </summary>
            private readonly HashSet<Pawn> preparedPortraitPawns = new HashSet<Pawn>();
            /// <summary>
            /// Chosen once, so a human ghost stays on the same side of the sleeper for the whole
            /// dream.
            /// </summary>
            private readonly IntVec3 humanGhostDirection;
            /// <summary>
            /// A random 0 to 3 start for the devourer's direction sequence.
            /// </summary>
            private readonly int crawlingDirectionSeed;
            /// <summary>
            /// -1 for natural dreams, so tick &gt; forceActiveUntilTick holds from the start; debug
            /// previews set a later tick.
            /// </summary>
            private readonly int forceActiveUntilTick;
            /// <summary>
            /// Puddle placement and filth cells are fixed at construction from the bed in use then,
            /// so later movement does not shift them.
            /// </summary>
            private readonly Vector3 bloodPuddleBaseDrawLoc;
            private readonly Vector2 bloodPuddleDrawSize;
            private readonly Quaternion bloodPuddleDrawRotation;
            private readonly List<IntVec3> bloodPuddleFilthCells;
            private bool fading;
            private int fadeStartTick;
            private bool gentlyWoken;

            public ActiveGhostApparition(
                DreamAppearance dreamAppearance,
                Pawn target,
                int startTick,
                int forceActiveUntilTick = -1)
            {
                ghostPawns = dreamAppearance?.GhostPawns ?? new List<Pawn>();
                dreamKind = dreamAppearance?.DreamKind ?? DreamKind.Nightmare;
                subjectName = dreamAppearance?.SubjectName;
                nightmareStyle = dreamAppearance?.NightmareStyle ?? NightmareStyle.Watching;
                showBloodPuddle = dreamAppearance?.ShowBloodPuddle ?? false;
                this.target = target;
                this.startTick = startTick;
                this.forceActiveUntilTick = forceActiveUntilTick;
                // The bed is looked up only when a puddle shows. With no bed, the puddle falls
                // back to the sleeper's position, a 1.7 x 1.9 size, no rotation and the sleeper's
                // cell.
                var sleepingBed = showBloodPuddle ? SleepingBed() : null;
                bloodPuddleBaseDrawLoc = BloodPuddleDrawLoc(sleepingBed);
                bloodPuddleDrawSize = BloodPuddleSize(sleepingBed);
                bloodPuddleDrawRotation = BloodPuddleRotation(sleepingBed);
                bloodPuddleFilthCells = BloodPuddleCells(sleepingBed);
                // Must run after dreamKind is set, since good dreams leave out the front side, and
                // before PreloadPortraits, which uses the resulting draw location.
                humanGhostDirection = PickHumanGhostDirection();
                crawlingDirectionSeed = Rand.Range(0, 4);
                for (var i = 0; i < ghostPawns.Count; i++)
                {
                    // Spreads animals evenly around the circle with ±0.25 rad of jitter; four
                    // animals start near 0, π/2, π and 3π/2.
                    var angle = (Mathf.PI * 2f * i / Math.Max(1, ghostPawns.Count)) + Rand.Range(-0.25f, 0.25f);
                    orbitOffsets.Add(angle);
                }
                // Renders the needed portraits now, so the first Draw call does not have to.
                PreloadPortraits();
            }

            public bool IsActiveNightmareFor(Pawn pawn)
            {
                return dreamKind == DreamKind.Nightmare && target == pawn && !fading;
            }

            public bool IsNightmareFor(Pawn pawn)
            {
                return dreamKind == DreamKind.Nightmare && target == pawn;
            }

            /// <summary>
            /// Frees only the textures this apparition created. Snapshot and PortraitsCache
            /// textures are merely forgotten when portraitCache is cleared.
            /// </summary>
            public void DestroyCachedPortraits()
            {
                foreach (var texture in ownedPortraitTextures)
                {
                    if (texture == null)
                        continue;

                    texture.DiscardContents();
                    UnityEngine.Object.Destroy(texture);
                }

                ownedPortraitTextures.Clear();
                portraitCache.Clear();
                preparedPortraitPawns.Clear();
            }

            public void GentlyWake(int tick)
            {
                gentlyWoken = true;
                BeginFade(tick);
            }

            /// <summary>
            /// Returns true when the owner should remove this vision. A target that died, was
            /// destroyed or left the map ends it at once with no dream effect. Otherwise waking
            /// starts the fade, and the effect fires once, on the tick the fade completes.
            /// </summary>
            public bool Update(int tick, Map map)
            {
                if (target == null || target.Destroyed || target.Dead || target.Map != map)
                    return true;

                // The fade starts on the first update where the pawn is not asleep, after any
                // forced debug window has passed.
                if (!fading && tick > forceActiveUntilTick && !IsSleepingColonist(target, map))
                    BeginFade(tick);

                if (fading && tick - fadeStartTick >= ApparitionFadeTicks)
                {
                    ApplyDreamEffect(target, dreamKind, gentlyWoken, subjectName, showBloodPuddle, bloodPuddleFilthCells);
                    return true;
                }

                return false;
            }

            public void Draw(int tick)
            {
                // With no ghost pawns nothing is drawn, except golden cube and devourer-leap
                // dreams, which need no portrait. A despawned target draws nothing, though Update
                // still runs.
                if (target == null ||
                    !target.Spawned ||
                    (dreamKind != DreamKind.GoldenCubeDream &&
                     !(dreamKind == DreamKind.Nightmare && nightmareStyle == NightmareStyle.DevourerLeap) &&
                     ghostPawns.Count == 0))
                    return;

                // Reaches zero only at the end of the fade.
                var alpha = Alpha(tick);
                if (alpha <= 0f)
                    return;

                if (dreamKind == DreamKind.GoldenCubeDream)
                {
                    DrawGoldenCubeDream(tick, alpha);
                }
                else if (dreamKind == DreamKind.FluffyDream)
                {
                    DrawFluffyDream(tick, alpha);
                }
                else
                {
                    DrawHumanlikeDream(tick, alpha);
                }
            }

            /// <summary>
            /// Draw order: the puddle at the filth layer, then the devourer or the ghost portrait.
            /// Good dreams add a glow under the portrait and hearts over it; nightmares add a
            /// shadow on the sleeper's face.
            /// </summary>
            private void DrawHumanlikeDream(int tick, float alpha)
            {
                if (showBloodPuddle)
                    DrawHostileNightmareBloodPuddle(alpha, tick);

                if (dreamKind == DreamKind.Nightmare && nightmareStyle == NightmareStyle.DevourerLeap)
                {
                    DrawDevourerLeapNightmare(tick, alpha);
                    return;
                }

                // Indexing is safe because Draw already returned for an empty list on every path
                // that reaches this line.
                var visualPawn = ghostPawns[0];
                if (visualPawn == null)
                    return;

                if (dreamKind == DreamKind.Nightmare && nightmareStyle == NightmareStyle.Crawling)
                {
                    DrawCrawlingNightmare(tick, alpha);
                    return;
                }

                var drawLoc = HumanGhostDrawLoc();
                var facing = FacingToward(drawLoc, target.DrawPos);
                if (dreamKind == DreamKind.GoodDream)
                    DrawRelationshipDreamGlow(drawLoc, HumanGhostDrawSize, alpha, tick);
                DrawPawnPortrait(visualPawn, drawLoc, facing, GhostColor(alpha), HumanGhostDrawSize);
                if (dreamKind == DreamKind.GoodDream)
                    DrawRelationshipDreamHearts(drawLoc, HumanGhostDrawSize, alpha, tick);
                if (dreamKind == DreamKind.Nightmare)
                    DrawFaceShadow(alpha);
            }

            /// <summary>
            /// Draws a procedurally generated stain tinted dark red at the filth altitude, sized
            /// and rotated to the bed chosen at construction.
            /// </summary>
            private void DrawHostileNightmareBloodPuddle(float alpha, int tick)
            {
                if (dreamKind != DreamKind.Nightmare)
                    return;

                var texture = BloodPuddleTexture;
                if (texture == null)
                    return;

                var drawLoc = bloodPuddleBaseDrawLoc;
                drawLoc.y = AltitudeLayer.Filth.AltitudeFor() +
                            HostileNightmareBloodPuddleAltitudeOffset;
                // The pulse period is about 2π/0.019 ≈ 331 ticks. Alpha stays between 86% and 100%
                // of alpha × 0.56, so at the full 0.48 the puddle peaks near 0.27.
                var pulse = 0.5f + 0.5f * Mathf.Sin((tick - startTick) * 0.019f);
                var color = new Color(
                    0.34f,
                    0.018f,
                    0.012f,
                    PooledAlpha(alpha * HostileNightmareBloodPuddleAlpha * Mathf.Lerp(0.86f, 1f, pulse)));
                var material = MaterialPool.MatFrom(new MaterialRequest(
                    texture,
                    ShaderDatabase.Transparent,
                    color));
                Graphics.DrawMesh(
                    MeshPool.GridPlane(bloodPuddleDrawSize),
                    drawLoc,
                    bloodPuddleDrawRotation,
                    material,
                    0);
            }

            /// <summary>
            /// Prefers the bed that is the current job's target A, then any bed on the sleeper's
            /// cell, and returns null if there is neither.
            /// </summary>
            private Building_Bed SleepingBed()
            {
                if (target?.CurJob?.GetTarget(TargetIndex.A).Thing is Building_Bed targetBed)
                    return targetBed;

                return target?.Map?.thingGrid?
                    .ThingsAt(target.Position)
                    .OfType<Building_Bed>()
                    .FirstOrDefault();
            }

            private Vector3 BloodPuddleDrawLoc(Building_Bed bed)
            {
                return bed == null ? target?.DrawPos ?? Vector3.zero : bed.DrawPos;
            }

            /// <summary>
            /// A spawned bed yields every cell it covers, so blood can cover the whole bed.
            /// Otherwise only the sleeper's cell is used, or no cell if there is no target.
            /// </summary>
            private List<IntVec3> BloodPuddleCells(Building_Bed bed)
            {
                if (bed?.Spawned == true)
                    return bed.OccupiedRect().Cells.ToList();

                return target == null ? new List<IntVec3>() : new List<IntVec3> { target.Position };
            }

            /// <summary>
            /// Bed footprint plus 0.55 per side, never below 1.7 x 1.9. Example: a 1x2 bed gives
            /// (1.7, 2.55) and a 2x2 bed gives (2.55, 2.55).
            /// </summary>
            private static Vector2 BloodPuddleSize(Building_Bed bed)
            {
                if (bed?.def == null)
                    return new Vector2(1.7f, 1.9f);

                var size = bed.def.size;
                return new Vector2(
                    Mathf.Max(1.7f, size.x + 0.55f),
                    Mathf.Max(1.9f, size.z + 0.55f));
            }

            /// <summary>
            /// Turns the puddle about the vertical axis to match the bed's rotation.
            /// </summary>
            private static Quaternion BloodPuddleRotation(Building_Bed bed)
            {
                return bed == null
                    ? Quaternion.identity
                    : Quaternion.AngleAxis(bed.Rotation.AsAngle, Vector3.up);
            }

            /// <summary>
            /// A ghost portrait that approaches in a crawling pose, on a 1050-tick cycle of 900
            /// approach ticks and 150 fade ticks, moving from 3.2 cells in to 0.78 along a new
            /// direction each cycle.
            /// </summary>
            private void DrawCrawlingNightmare(int tick, float alpha)
            {
                var visualPawn = ghostPawns[0];
                if (visualPawn == null)
                    return;

                var elapsedTicks = Math.Max(0, tick - startTick);
                var cycleTicks = CrawlingNightmareApproachTicks + CrawlingNightmareFadeTicks;
                var cycleIndex = elapsedTicks / cycleTicks;
                var cycleTick = elapsedTicks % cycleTicks;
                var distanceAlpha = alpha;
                if (cycleTick >= CrawlingNightmareApproachTicks)
                {
                    var fadeProgress = Mathf.Clamp01((cycleTick - CrawlingNightmareApproachTicks) / (float)CrawlingNightmareFadeTicks);
                    distanceAlpha *= 1f - fadeProgress;
                }

                if (distanceAlpha <= 0.01f)
                    return;

                // See CrawlingApproachProgress for the stepped movement; the face shadow starts
                // once progress passes 0.58.
                var approachProgress = CrawlingApproachProgress(cycleTick);
                var direction = CrawlingDirection(cycleIndex);
                var radius = Mathf.Lerp(
                    CrawlingNightmareStartRadius,
                    CrawlingNightmareEndRadius,
                    approachProgress);
                var drawLoc = target.DrawPos + direction * radius;
                drawLoc.y = DreamOverlayAltitude();
                var facing = FacingToward(drawLoc, target.DrawPos);
                var color = new Color(
                    GhostMaxAlpha,
                    GhostMaxAlpha,
                    GhostMaxAlpha,
                    Mathf.Clamp01(distanceAlpha));
                DrawPawnPortrait(
                    visualPawn,
                    drawLoc,
                    facing,
                    color,
                    CrawlingNightmareDrawSize,
                    Quaternion.identity,
                    CrawlingGhostPortraitCameraZoom,
                    true);
                if (approachProgress > 0.58f)
                    DrawFaceShadow(distanceAlpha * Mathf.InverseLerp(0.58f, 1f, approachProgress));
            }

            /// <summary>
            /// Each 760-tick cycle the devourer watches from 3.6 cells away, leaps along an arc to
            /// just past the sleeper, holds with the closed graphic and then fades, and the next
            /// cycle repeats from a new direction.
            /// </summary>
            private void DrawDevourerLeapNightmare(int tick, float alpha)
            {
                // Example: 1900 elapsed ticks give cycle 2 and cycleTick 380, which is 20 ticks
                // into the leap.
                var elapsedTicks = Math.Max(0, tick - startTick);
                var cycleTicks = DevourerNightmareWatchTicks +
                                 DevourerNightmareLeapTicks +
                                 DevourerNightmareHoldTicks +
                                 DevourerNightmareFadeTicks;
                var cycleIndex = elapsedTicks / cycleTicks;
                var cycleTick = elapsedTicks % cycleTicks;
                var cycleAlpha = alpha * DevourerCycleAlpha(cycleTick);
                if (cycleAlpha <= 0.01f)
                    return;

                // The direction changes every cycle; CrawlingDirection gives the order.
                var direction = CrawlingDirection(cycleIndex);
                var targetPos = target.DrawPos;
                var watchPos = targetPos + direction * DevourerNightmareStartRadius;
                var landPos = targetPos + direction * DevourerNightmareEndRadius;
                var leapTick = cycleTick - DevourerNightmareWatchTicks;
                var watching = leapTick < 0;
                var leaping = !watching && leapTick < DevourerNightmareLeapTicks;
                // Zero while watching, eased progress while leaping, and 1 once landed.
                var leapProgress = leaping
                    ? DevourerLeapProgress(leapTick / (float)DevourerNightmareLeapTicks)
                    : (watching ? 0f : 1f);
                // Height exists only during the leap and is zero while watching and after landing.
                var height = leaping ? GenMath.InverseParabola(leapProgress) : 0f;
                var groundPos = Vector3.Lerp(watchPos, landPos, leapProgress);
                var drawLoc = groundPos;
                // Half the height moves the sprite up the screen along +z, and the altitude rises
                // with height, so the sprite always draws above its shadow at offset 0.006.
                drawLoc.z += DevourerNightmareHeightFactor * height;
                drawLoc.y = DreamOverlayAltitude(0.026f + height * 0.018f);

                var facing = FacingToward(groundPos, targetPos);
                var landedClosed = !watching && !leaping;
                // Scale and brightness grow over the last 28% of the leap and stay full once
                // landed. Example: progress 0.86 gives strength 0.5, size 3.2 × 1.02 = 3.264 and
                // an alpha factor of about 1.085.
                var scaleStrength = landedClosed
                    ? 1f
                    : Mathf.InverseLerp(0.72f, 1f, leapProgress);
                var drawSize = DevourerNightmareDrawSize * Mathf.Lerp(0.92f, 1.12f, scaleStrength);
                var color = new Color(
                    0.58f,
                    0.58f,
                    0.58f,
                    Mathf.Clamp01(cycleAlpha * Mathf.Lerp(0.95f, 1.22f, scaleStrength)));
                var material = DevourerMaterial(facing, landedClosed, color);
                // If the graphic yields no material, neither the shadow nor the sprite is drawn.
                if (material != null)
                {
                    DrawDevourerLeapShadow(groundPos, height, cycleAlpha);
                    Graphics.DrawMesh(
                        DevourerMesh(facing, landedClosed, drawSize),
                        drawLoc,
                        Quaternion.identity,
                        material,
                        0);
                }

                // The face shadow starts at progress 0.68 and stays at no less than 0.75 strength
                // while the closed devourer holds.
                if (leapProgress > 0.68f || landedClosed)
                {
                    DrawFaceShadow(cycleAlpha * Mathf.Max(
                        Mathf.InverseLerp(0.68f, 1f, leapProgress),
                        landedClosed ? 0.75f : 0f));
                }
            }

            /// <summary>
            /// The ground shadow shrinks from 2.55 to 1.55 and fades from 0.36 to 0.18 of alpha as
            /// the height rises toward 1.
            /// </summary>
            private void DrawDevourerLeapShadow(Vector3 groundPos, float height, float alpha)
            {
                var shadowPos = groundPos;
                shadowPos.y = DreamOverlayAltitude(0.006f);
                var shadowSize = Mathf.Lerp(
                    2.55f,
                    1.55f,
                    Mathf.Clamp01(height));
                var shadowColor = new Color(
                    0f,
                    0f,
                    0f,
                    Mathf.Clamp01(alpha * Mathf.Lerp(0.36f, 0.18f, Mathf.Clamp01(height))));
                var material = MaterialPool.MatFrom(
                    PawnFlyerShadowTexPath,
                    ShaderDatabase.Transparent,
                    shadowColor);
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(shadowSize, shadowSize)),
                    shadowPos,
                    Quaternion.identity,
                    material,
                    0);
            }

            /// <summary>
            /// Fades in over the first 18 ticks with SmoothStep, holds 1, then fades out over ticks
            /// 715 to 759. Example: cycleTick 9 gives 0.5, and 737 gives 1 - 22/45 ≈ 0.51.
            /// </summary>
            private static float DevourerCycleAlpha(int cycleTick)
            {
                if (cycleTick < 18)
                    return Mathf.SmoothStep(0f, 1f, cycleTick / 18f);

                var fadeStart = DevourerNightmareWatchTicks +
                                DevourerNightmareLeapTicks +
                                DevourerNightmareHoldTicks;
                if (cycleTick >= fadeStart)
                    return 1f - Mathf.Clamp01((cycleTick - fadeStart) / (float)DevourerNightmareFadeTicks);

                return 1f;
            }

            /// <summary>
            /// The first 10% of the leap time covers 15% of the distance and the rest covers the
            /// remaining 85%. Example: raw 0.05 gives 0.075, and raw 0.55 gives 0.15 + 0.85 × 0.5 =
            /// 0.575.
            /// </summary>
            private static float DevourerLeapProgress(float progress)
            {
                progress = Mathf.Clamp01(progress);
                const float impactProgress = 0.1f;
                if (progress <= impactProgress)
                    return Mathf.Lerp(0f, 0.15f, progress / impactProgress);

                return Mathf.Lerp(0.15f, 1f, (progress - impactProgress) / (1f - impactProgress));
            }

            /// <summary>
            /// Takes the facing's texture from the devourer graphic and re-wraps it in a
            /// transparent material with the given tint. If there is no texture, it returns the
            /// base material untinted, or null.
            /// </summary>
            private static Material DevourerMaterial(Rot4 facing, bool closed, Color color)
            {
                var baseMaterial = DevourerGraphic(closed)?.MatAt(facing);
                var mainTexture = baseMaterial?.mainTexture;
                return mainTexture == null
                    ? baseMaterial
                    : MaterialPool.MatFrom(new MaterialRequest(mainTexture, ShaderDatabase.Transparent, color));
            }

            /// <summary>
            /// Mirrors the mesh for West or East when the graphic says that side is drawn flipped.
            /// </summary>
            private static Mesh DevourerMesh(Rot4 facing, bool closed, float drawSize)
            {
                var graphic = DevourerGraphic(closed);
                var flip = graphic != null &&
                           ((facing == Rot4.West && graphic.WestFlipped) ||
                            (facing == Rot4.East && graphic.EastFlipped));
                return MeshPool.GridPlane(new Vector2(drawSize, drawSize), flip);
            }

            /// <summary>
            /// Each variant, open or closed, is created once and cached statically.
            /// </summary>
            private static Graphic DevourerGraphic(bool closed)
            {
                if (closed)
                {
                    return cachedClosedDevourerGraphic ?? (cachedClosedDevourerGraphic =
                        GraphicDatabase.Get<Graphic_Multi>(
                            DevourerClosedTexPath,
                            ShaderDatabase.Transparent,
                            new Vector2(DevourerNightmareDrawSize, DevourerNightmareDrawSize),
                            Color.white));
                }

                return cachedDevourerGraphic ?? (cachedDevourerGraphic =
                    GraphicDatabase.Get<Graphic_Multi>(
                        DevourerTexPath,
                        ShaderDatabase.Transparent,
                        new Vector2(DevourerNightmareDrawSize, DevourerNightmareDrawSize),
                        Color.white));
            }

            /// <summary>
            /// The index moves by 3 mod 4 each cycle, one step back through forward, right, back,
            /// left. Example: seed 1 gives right, forward, left, back, then right again.
            /// </summary>
            private Vector3 CrawlingDirection(int cycleIndex)
            {
                var index = Math.Abs(crawlingDirectionSeed + cycleIndex * 3) % 4;
                switch (index)
                {
                    case 0:
                        return Vector3.forward;
                    case 1:
                        return Vector3.right;
                    case 2:
                        return Vector3.back;
                    default:
                        return Vector3.left;
                }
            }

            /// <summary>
            /// The approach is split into five moves with 15-tick pauses between them: pauses total
            /// 60, each move lasts (900-60)/5 = 168 ticks, and a segment is 183. Example: cycleTick
            /// 400 is segment 2, 34 ticks in, giving (2 + (34/168)²)/5 ≈ 0.408; cycleTick 360 falls
            /// in a pause, giving 0.4.
            /// </summary>
            private static float CrawlingApproachProgress(int cycleTick)
            {
                if (cycleTick <= 0)
                    return 0f;
                if (cycleTick >= CrawlingNightmareApproachTicks)
                    return 1f;

                var pauseTicks = Math.Max(0, CrawlingNightmarePauseTicks * (CrawlingNightmareMoveSegments - 1));
                var moveTicks = (CrawlingNightmareApproachTicks - pauseTicks) / (float)CrawlingNightmareMoveSegments;
                var segmentTicks = moveTicks + CrawlingNightmarePauseTicks;
                var segmentIndex = Mathf.Min(
                    CrawlingNightmareMoveSegments - 1,
                    Mathf.FloorToInt(cycleTick / segmentTicks));
                var segmentTick = cycleTick - segmentIndex * segmentTicks;
                if (segmentTick >= moveTicks)
                    return Mathf.Clamp01((segmentIndex + 1f) / CrawlingNightmareMoveSegments);

                var segmentProgress = Mathf.Clamp01(segmentTick / moveTicks);
                var visibleProgress = segmentProgress * segmentProgress;
                return Mathf.Clamp01((segmentIndex + visibleProgress) / CrawlingNightmareMoveSegments);
            }

            /// <summary>
            /// The cube hovers over the sleeper's head and spins and pulses, with a glow under it
            /// and sparkles around it.
            /// </summary>
            private void DrawGoldenCubeDream(int tick, float alpha)
            {
                var texture = GoldenCubeTexture;
                if (texture == null)
                    return;

                var drawLoc = GoldenCubeDrawLoc(tick);
                DrawGoldenCubeGlow(drawLoc, alpha, tick);
                DrawGoldenCubeSparkles(drawLoc, alpha, tick);

                // Size pulses between 94% and 108% of 0.72; the color alpha is 1.25 times the
                // dream alpha, so 0.6 at the full 0.48.
                var pulse = 0.5f + 0.5f * Mathf.Sin((tick - startTick) * 0.055f);
                var drawSize = GoldenCubeDrawSize * Mathf.Lerp(0.94f, 1.08f, pulse);
                var color = new Color(1f, 0.94f, 0.58f, Mathf.Clamp01(alpha * 1.25f));
                var material = MaterialPool.MatFrom(new MaterialRequest(
                    texture,
                    ShaderDatabase.Transparent,
                    color));
                // Turns 0.72 degrees per tick, a full turn every 500 ticks.
                var rotation = Quaternion.AngleAxis((tick - startTick) * 0.72f, Vector3.up);
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(drawSize, drawSize)),
                    drawLoc,
                    rotation,
                    material,
                    0);
            }

            /// <summary>
            /// 0.58 above the sleeper along +z, swaying ±0.05 on x with a period of about 224
            /// ticks.
            /// </summary>
            private Vector3 GoldenCubeDrawLoc(int tick)
            {
                var drawLoc = target.DrawPos;
                drawLoc.z += GoldenCubeHeadOffset;
                drawLoc.x += Mathf.Sin((tick - startTick) * 0.028f) * GoldenCubeHoverSway;
                drawLoc.y = DreamOverlayAltitude();
                return drawLoc;
            }

            /// <summary>
            /// The glow sits 0.012 below the cube and pulses between 1.55 and 2 times the cube's
            /// size.
            /// </summary>
            private void DrawGoldenCubeGlow(Vector3 center, float alpha, int tick)
            {
                var pulse = 0.5f + 0.5f * Mathf.Sin((tick - startTick) * 0.048f);
                var drawSize = GoldenCubeDrawSize * Mathf.Lerp(1.55f, 2f, pulse);
                var color = new Color(
                    1f,
                    0.82f,
                    0.2f,
                    PooledAlpha(alpha * GoldenCubeGlowAlpha * Mathf.Lerp(0.55f, 1f, pulse)));
                var drawLoc = center;
                drawLoc.y -= 0.012f;
                var material = MaterialPool.MatFrom(
                    GoodDreamGlowTexPath,
                    ShaderDatabase.Transparent,
                    color);
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(drawSize, drawSize)),
                    drawLoc,
                    Quaternion.identity,
                    material,
                    0);
            }

            /// <summary>
            /// Each of the eight sparks runs a 110-tick cycle offset 23 ticks from the last,
            /// drifting outward from 0.52 to 0.92 of the cube's size while fading in and out along
            /// a sine. Sparks near the ends of their cycle are skipped.
            /// </summary>
            private void DrawGoldenCubeSparkles(Vector3 center, float alpha, int tick)
            {
                var material = MaterialPool.MatFrom(
                    GoodDreamSparkTexPath,
                    ShaderDatabase.Transparent,
                    new Color(1f, 0.95f, 0.35f, Mathf.Clamp01(alpha * 0.96f)));
                for (var i = 0; i < GoldenCubeSparkCount; i++)
                {
                    var cycle = Mathf.Repeat(
                        tick - startTick + i * 23f,
                        110f) / 110f;
                    var fade = Mathf.Sin(cycle * Mathf.PI);
                    if (fade <= 0.02f)
                        continue;

                    var angle = i * 2.17f + (tick - startTick) * 0.021f;
                    var radius = GoldenCubeDrawSize * Mathf.Lerp(0.52f, 0.92f, cycle);
                    var drawLoc = center;
                    drawLoc.x += Mathf.Sin(angle) * radius;
                    drawLoc.z += Mathf.Cos(angle) * radius;
                    drawLoc.y += 0.012f + i * 0.003f;

                    var size = GoldenCubeDrawSize * Mathf.Lerp(0.08f, 0.16f, fade);
                    var spin = (tick - startTick) * 2.8f + i * 41f;
                    Graphics.DrawMesh(
                        MeshPool.GridPlane(new Vector2(size, size)),
                        drawLoc,
                        Quaternion.AngleAxis(spin, Vector3.up),
                        material,
                        0);
                }
            }

            /// <summary>
            /// Each animal orbits the sleeper at its own phase, rocks toward and away from it, and
            /// faces it, drawn over a soft white glow.
            /// </summary>
            private void DrawFluffyDream(int tick, float alpha)
            {
                for (var i = 0; i < ghostPawns.Count; i++)
                {
                    var visualPawn = ghostPawns[i];
                    if (visualPawn == null)
                        continue;

                    var angle = FluffyOrbitAngle(i, tick);
                    var bodyScale = FluffyBodyScale(visualPawn);
                    // Example: body size 2.25 gives a scale of 1.5 and a size of 0.9 × 1.5 = 1.35;
                    // body size 4 gives a scale of 2, capped at 1.55, so 1.395.
                    var drawSize = FluffyGhostDrawSize *
                                   Mathf.Clamp(bodyScale, 1f, FluffyGhostMaxDrawScale);
                    // Odd indexes orbit 0.16 further out, and larger animals are pushed out in
                    // proportion to their extra size.
                    var radius = FluffyOrbitRadius + (i % 2) * 0.16f +
                                 (drawSize - FluffyGhostDrawSize) * 0.22f;
                    var drawLoc = target.DrawPos;
                    drawLoc.x += Mathf.Sin(angle) * radius;
                    drawLoc.z += Mathf.Cos(angle) * radius;
                    // Each later animal sits 0.006 higher, so overlapping animals draw in a fixed
                    // order.
                    drawLoc.y = DreamOverlayAltitude(i * 0.006f);

                    var facing = FacingToward(drawLoc, target.DrawPos);
                    var rotation = FluffyRockRotation(drawLoc, tick, i);
                    // Larger animals render with a smaller zoom so they fit the texture. Example:
                    // scale 1.5 gives 0.86/1.5 ≈ 0.573, while scale 2 gives 0.43, clamped up to
                    // 0.46.
                    var portraitCameraZoom = Mathf.Clamp(
                        FluffyGhostPortraitCameraZoom / bodyScale,
                        FluffyGhostMinPortraitCameraZoom,
                        FluffyGhostPortraitCameraZoom);
                    DrawFluffyDreamGlow(drawLoc, drawSize, alpha, tick, i);
                    // useOwnedTexture makes these portraits textures this apparition creates,
                    // bypassing daily snapshots and PortraitsCache.
                    DrawPawnPortrait(
                        visualPawn,
                        drawLoc,
                        facing,
                        GhostColor(alpha),
                        drawSize,
                        rotation,
                        portraitCameraZoom,
                        false,
                        true);
                }
            }

            /// <summary>
            /// Square root of the body size, never below 1, so animals up to body size 1 share one
            /// scale.
            /// </summary>
            private static float FluffyBodyScale(Pawn visualPawn)
            {
                var bodySize = visualPawn?.RaceProps?.baseBodySize ?? 1f;
                return Mathf.Sqrt(Mathf.Max(1f, bodySize));
            }

            /// <summary>
            /// Tilts about the horizontal axis perpendicular to the line toward the sleeper, so the
            /// sprite rocks toward and away from it. Example: a look direction of (0, 0, 1) gives a
            /// right vector of (1, 0, 0).
            /// </summary>
            private Quaternion FluffyRockRotation(Vector3 drawLoc, int tick, int index)
            {
                var look = target.DrawPos - drawLoc;
                look.y = 0f;
                if (look.sqrMagnitude < 0.001f)
                    look = Vector3.forward;
                else
                    look.Normalize();

                var right = new Vector3(look.z, 0f, -look.x);
                var rockAngle = Mathf.Sin((tick - startTick) * FluffyRockAngularSpeed + index * 1.37f) * FluffyRockAngle;
                return Quaternion.AngleAxis(rockAngle, right);
            }

            /// <summary>
            /// An index without a stored offset starts at angle 0.
            /// </summary>
            private float FluffyOrbitAngle(int index, int tick)
            {
                var baseAngle = index >= 0 && index < orbitOffsets.Count ? orbitOffsets[index] : 0f;
                return baseAngle + (tick - startTick) * FluffyOrbitAngularSpeed;
            }

            /// <summary>
            /// 0.72 from the sleeper's draw position in the chosen cardinal direction.
            /// </summary>
            private Vector3 HumanGhostDrawLoc()
            {
                var drawLoc = target.DrawPos;
                drawLoc.x += humanGhostDirection.x * HumanGhostHeadOffset;
                drawLoc.z += humanGhostDirection.z * HumanGhostHeadOffset;
                drawLoc.y = DreamOverlayAltitude();
                return drawLoc;
            }

            /// <summary>
            /// Builds behind and side offsets from the sleeper's facing. Example: facing south (0,
            /// -1) gives behind (0, 1), left (1, 0) and right (-1, 0).
            /// </summary>
            private IntVec3 PickHumanGhostDirection()
            {
                var facing = target?.Rotation.FacingCell ?? IntVec3.South;
                if (facing == IntVec3.Zero)
                    facing = IntVec3.South;

                var behind = new IntVec3(-facing.x, 0, -facing.z);
                var leftSide = new IntVec3(-facing.z, 0, facing.x);
                var rightSide = new IntVec3(facing.z, 0, -facing.x);
                // Good dreams never place the ghost in front of the sleeper's face; nightmares
                // may.
                var options = dreamKind == DreamKind.GoodDream
                    ? new List<IntVec3> { behind, leftSide, rightSide }
                    : new List<IntVec3> { facing, behind, leftSide, rightSide };
                return options.RandomElement();
            }

            /// <summary>
            /// Renders every portrait the chosen drawing path will ask for. Human ghosts need one
            /// facing because their position is fixed, while fluffy animals orbit and need all
            /// four.
            /// </summary>
            private void PreloadPortraits()
            {
                if (target == null || !target.Spawned)
                    return;

                // The devourer uses graphics instead of portraits, so both variants are loaded
                // here.
                if (dreamKind == DreamKind.Nightmare && nightmareStyle == NightmareStyle.DevourerLeap)
                {
                    DevourerGraphic(false);
                    DevourerGraphic(true);
                    return;
                }

                if (ghostPawns.Count == 0)
                    return;

                if (dreamKind == DreamKind.FluffyDream)
                {
                    for (var i = 0; i < ghostPawns.Count; i++)
                    {
                        var visualPawn = ghostPawns[i];
                        if (visualPawn == null)
                            continue;

                        var bodyScale = FluffyBodyScale(visualPawn);
                        var portraitCameraZoom = Mathf.Clamp(
                            FluffyGhostPortraitCameraZoom / bodyScale,
                            FluffyGhostMinPortraitCameraZoom,
                            FluffyGhostPortraitCameraZoom);
                        GetCachedPortrait(visualPawn, Rot4.North, portraitCameraZoom, false, true);
                        GetCachedPortrait(visualPawn, Rot4.East, portraitCameraZoom, false, true);
                        GetCachedPortrait(visualPawn, Rot4.South, portraitCameraZoom, false, true);
                        GetCachedPortrait(visualPawn, Rot4.West, portraitCameraZoom, false, true);
                    }
                    return;
                }

                var ghostPawn = ghostPawns[0];
                if (ghostPawn == null)
                    return;

                if (dreamKind == DreamKind.Nightmare && nightmareStyle == NightmareStyle.Crawling)
                {
                    GetCachedPortrait(ghostPawn, Rot4.North, CrawlingGhostPortraitCameraZoom, true);
                    GetCachedPortrait(ghostPawn, Rot4.East, CrawlingGhostPortraitCameraZoom, true);
                    GetCachedPortrait(ghostPawn, Rot4.South, CrawlingGhostPortraitCameraZoom, true);
                    GetCachedPortrait(ghostPawn, Rot4.West, CrawlingGhostPortraitCameraZoom, true);
                }
                else
                {
                    // Uses the same location and facing that DrawHumanlikeDream computes, so the
                    // draw finds this cached entry.
                    var drawLoc = HumanGhostDrawLoc();
                    var facing = FacingToward(drawLoc, target.DrawPos);
                    GetCachedPortrait(ghostPawn, facing, HumanGhostPortraitCameraZoom);
                }
            }

            /// <summary>
            /// Convenience overloads: no rotation, human ghost zoom, no crawling pose and a shared
            /// texture.
            /// </summary>
            private void DrawPawnPortrait(Pawn visualPawn, Vector3 drawLoc, Rot4 facing, Color ghostColor, float drawSize)
            {
                DrawPawnPortrait(visualPawn, drawLoc, facing, ghostColor, drawSize, Quaternion.identity, HumanGhostPortraitCameraZoom);
            }

            private void DrawPawnPortrait(Pawn visualPawn, Vector3 drawLoc, Rot4 facing, Color ghostColor, float drawSize, Quaternion rotation, float cameraZoom)
            {
                DrawPawnPortrait(visualPawn, drawLoc, facing, ghostColor, drawSize, rotation, cameraZoom, false);
            }

            private void DrawPawnPortrait(Pawn visualPawn, Vector3 drawLoc, Rot4 facing, Color ghostColor, float drawSize, Quaternion rotation, float cameraZoom, bool useCrawlingPose, bool useOwnedTexture = false)
            {
                var portrait = GetCachedPortrait(visualPawn, facing, cameraZoom, useCrawlingPose, useOwnedTexture);
                if (portrait == null)
                    return;

                var material = MaterialPool.MatFrom(new MaterialRequest(
                    portrait,
                    ShaderDatabase.Transparent,
                    ghostColor));
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(drawSize, drawSize)),
                    drawLoc,
                    rotation,
                    material,
                    0);
            }

            /// <summary>
            /// Looks in this apparition's cache first. On a miss it uses, in order: today's
            /// snapshot for plain portraits, a new crawling render, a new owned render, or
            /// PortraitsCache. Every result is stored under the same key.
            /// </summary>
            private RenderTexture GetCachedPortrait(Pawn visualPawn, Rot4 initialFacing, float cameraZoom, bool useCrawlingPose = false, bool useOwnedTexture = false)
            {
                if (visualPawn == null)
                    return null;

                var renderClothes = visualPawn.RaceProps?.Humanlike ?? false;
                var key = new PortraitCacheKey(
                    visualPawn,
                    initialFacing,
                    Mathf.RoundToInt(cameraZoom * 1000f),
                    renderClothes,
                    useCrawlingPose,
                    useOwnedTexture);
                if (portraitCache.TryGetValue(key, out var existing) && existing != null)
                    return existing;

                // Marks the pawn dirty once per apparition so PortraitsCache re-renders current
                // apparel on first use.
                if (preparedPortraitPawns.Add(visualPawn))
                    PortraitsCache.SetDirty(visualPawn);

                // Crawling and owned portraits need their own renders, so only plain portraits may
                // use the snapshot.
                if (!useCrawlingPose && !useOwnedTexture &&
                    DailyDreamSnapshotCache.TryGet(visualPawn, initialFacing, out var dailySnapshot))
                {
                    portraitCache[key] = dailySnapshot;
                    return dailySnapshot;
                }

                if (useCrawlingPose)
                {
                    var crawlingPortrait = CreateCrawlingPortrait(
                        visualPawn,
                        initialFacing,
                        cameraZoom,
                        renderClothes);
                    portraitCache[key] = crawlingPortrait;
                    return crawlingPortrait;
                }

                if (useOwnedTexture)
                {
                    var ownedPortrait = CreateOwnedPortrait(
                        visualPawn,
                        initialFacing,
                        cameraZoom,
                        renderClothes);
                    portraitCache[key] = ownedPortrait;
                    return ownedPortrait;
                }

                // Textures from PortraitsCache stay owned by that cache and are not destroyed by
                // this apparition.
                var portrait = PortraitsCache.Get(
                    visualPawn,
                    new Vector2(GhostPortraitPixels, GhostPortraitPixels),
                    initialFacing,
                    new Vector3(0f, 0f, 0.1f),
                    cameraZoom,
                    false,
                    false,
                    true,
                    renderClothes,
                    null,
                    null,
                    false,
                    PawnHealthState.Mobile);
                portraitCache[key] = portrait;
                return portrait;
            }

            /// <summary>
            /// Renders a 192x192 texture directly from the pawn's current graphics with the given
            /// zoom and facing.
            /// </summary>
            private RenderTexture CreateOwnedPortrait(Pawn visualPawn, Rot4 facing, float cameraZoom, bool renderClothes)
            {
                var texture = new RenderTexture((int)GhostPortraitPixels, (int)GhostPortraitPixels, 24)
                {
                    name = "ARR_FluffyDreamPortrait",
                    useMipMap = false,
                    filterMode = FilterMode.Bilinear
                };
                // Registered in ownedPortraitTextures, so DestroyCachedPortraits frees it when the
                // apparition is removed.
                ownedPortraitTextures.Add(texture);

                visualPawn.Drawer?.renderer?.SetAllGraphicsDirty();
                Find.PawnCacheRenderer.RenderPawn(
                    visualPawn,
                    texture,
                    new Vector3(0f, 0f, 0.1f),
                    cameraZoom,
                    0f,
                    facing,
                    true,
                    true,
                    renderClothes,
                    false);

                return texture;
            }

            /// <summary>
            /// Like CreateOwnedPortrait, but with the crawling body angle for the facing, wrapped
            /// in the render context's Begin and End.
            /// </summary>
            private RenderTexture CreateCrawlingPortrait(Pawn visualPawn, Rot4 facing, float cameraZoom, bool renderClothes)
            {
                var texture = new RenderTexture((int)GhostPortraitPixels, (int)GhostPortraitPixels, 24)
                {
                    name = "ARR_CrawlingNightmarePortrait",
                    useMipMap = false,
                    filterMode = FilterMode.Bilinear
                };
                ownedPortraitTextures.Add(texture);

                visualPawn.Drawer?.renderer?.SetAllGraphicsDirty();
                // End sits in finally, so the context is closed even if RenderPawn throws.
                CrawlingNightmarePortraitRenderContext.Begin(facing);
                try
                {
                    Find.PawnCacheRenderer.RenderPawn(
                        visualPawn,
                        texture,
                        new Vector3(0f, 0f, 0.1f),
                        cameraZoom,
                        PawnRenderUtility.CrawlingBodyAngle(facing),
                        facing,
                        true,
                        true,
                        renderClothes,
                        false);
                }
                finally
                {
                    CrawlingNightmarePortraitRenderContext.End();
                }

                return texture;
            }

            private void DrawGoodDreamGlow(Vector3 center, float drawSize, float alpha, int tick, int index)
            {
                var pulse = 0.5f + 0.5f * Mathf.Sin((tick - startTick) * GoodDreamGlowPulseSpeed + index * 0.83f);
                var glowSize = drawSize * Mathf.Lerp(1.35f, 1.7f, pulse);
                var color = new Color(
                    1f,
                    0.86f,
                    0.42f,
                    PooledAlpha(alpha * GoodDreamGlowAlpha * Mathf.Lerp(0.65f, 1f, pulse)));
                var drawLoc = center;
                drawLoc.y -= 0.008f;
                var material = MaterialPool.MatFrom(
                    GoodDreamGlowTexPath,
                    ShaderDatabase.Transparent,
                    color);
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(glowSize, glowSize)),
                    drawLoc,
                    Quaternion.identity,
                    material,
                    0);
            }

            private void DrawGoodDreamSparkles(Vector3 center, float drawSize, float alpha, int tick, int index)
            {
                var material = MaterialPool.MatFrom(
                    GoodDreamSparkTexPath,
                    ShaderDatabase.Transparent,
                    new Color(1f, 0.95f, 0.58f, Mathf.Clamp01(alpha * 0.92f)));
                for (var sparkIndex = 0; sparkIndex < GoodDreamSparkCount; sparkIndex++)
                {
                    var orbit = (tick - startTick) * GoodDreamSparkOrbitSpeed +
                                index * 1.41f +
                                sparkIndex * (Mathf.PI / 2f);
                    var pulse = 0.5f + 0.5f * Mathf.Sin(orbit * 1.9f + sparkIndex);
                    var sparkRadius = drawSize * Mathf.Lerp(0.38f, 0.58f, pulse);
                    var drawLoc = center;
                    drawLoc.x += Mathf.Sin(orbit) * sparkRadius;
                    drawLoc.z += Mathf.Cos(orbit) * sparkRadius;
                    drawLoc.y += 0.04f + sparkIndex * 0.004f;

                    var size = drawSize * Mathf.Lerp(0.1f, 0.18f, pulse);
                    var rotation = Quaternion.AngleAxis(
                        (tick - startTick) * 2.4f + sparkIndex * 37f,
                        Vector3.up);
                    Graphics.DrawMesh(
                        MeshPool.GridPlane(new Vector2(size, size)),
                        drawLoc,
                        rotation,
                        material,
                        0);
                }
            }

            /// <summary>
            /// A white glow under a good-dream ghost, pulsing between 1.18 and 1.48 times the
            /// portrait size with a period of about 140 ticks.
            /// </summary>
            private void DrawRelationshipDreamGlow(Vector3 center, float drawSize, float alpha, int tick)
            {
                var pulse = 0.5f + 0.5f * Mathf.Sin((tick - startTick) * GoodDreamGlowPulseSpeed);
                var glowSize = drawSize * Mathf.Lerp(1.18f, 1.48f, pulse);
                var color = new Color(1f, 1f, 1f, PooledAlpha(alpha * RelationshipDreamGlowAlpha * Mathf.Lerp(0.55f, 1f, pulse)));
                var drawLoc = center;
                drawLoc.y -= 0.008f;
                var material = MaterialPool.MatFrom(
                    GoodDreamGlowTexPath,
                    ShaderDatabase.Transparent,
                    color);
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(glowSize, glowSize)),
                    drawLoc,
                    Quaternion.identity,
                    material,
                    0);
            }

            /// <summary>
            /// Like the relationship glow, but a little larger, from 1.2 to 1.55, and phase-shifted
            /// by 0.83 rad per animal index.
            /// </summary>
            private void DrawFluffyDreamGlow(Vector3 center, float drawSize, float alpha, int tick, int index)
            {
                var pulse = 0.5f + 0.5f * Mathf.Sin((tick - startTick) * GoodDreamGlowPulseSpeed + index * 0.83f);
                var glowSize = drawSize * Mathf.Lerp(1.2f, 1.55f, pulse);
                var color = new Color(1f, 1f, 1f, PooledAlpha(alpha * RelationshipDreamGlowAlpha * Mathf.Lerp(0.55f, 1f, pulse)));
                var drawLoc = center;
                drawLoc.y -= 0.008f;
                var material = MaterialPool.MatFrom(
                    GoodDreamGlowTexPath,
                    ShaderDatabase.Transparent,
                    color);
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(glowSize, glowSize)),
                    drawLoc,
                    Quaternion.identity,
                    material,
                    0);
            }

            /// <summary>
            /// Each heart rises 0.22 over its 300-tick cycle while fading in and out along a sine,
            /// placed at its own angle and radius around the portrait.
            /// </summary>
            private void DrawRelationshipDreamHearts(Vector3 center, float drawSize, float alpha, int tick)
            {
                var texture = HeartTexture;
                for (var i = 0; i < RelationshipDreamHeartCount; i++)
                {
                    // Example: heart 2 is offset 120 ticks, so at 30 elapsed ticks it is at
                    // 150/300 = 0.5 of its cycle and fully visible.
                    var cycle = Mathf.Repeat(
                        tick - startTick + i * 60f,
                        RelationshipDreamHeartCycleTicks) / RelationshipDreamHeartCycleTicks;
                    var fade = Mathf.Sin(cycle * Mathf.PI);
                    if (fade <= 0.02f)
                        continue;

                    var angle = i * 2.399f + Mathf.Sin((tick - startTick) * RelationshipDreamHeartSwaySpeed + i) * 0.18f;
                    var radius = drawSize * (0.24f + 0.2f * Mathf.Sin(i * 1.17f));
                    var drawLoc = center;
                    drawLoc.x += Mathf.Sin(angle) * radius;
                    drawLoc.z += Mathf.Cos(angle) * radius + Mathf.Lerp(-0.04f, 0.18f, cycle);
                    drawLoc.y += 0.05f + i * 0.005f;

                    var heartSize = drawSize * Mathf.Lerp(0.1f, 0.18f, fade);
                    var color = new Color(0.78f, 0.16f, 0.32f, Mathf.Clamp01(alpha * fade * 0.78f));
                    var material = MaterialPool.MatFrom(new MaterialRequest(
                        texture,
                        ShaderDatabase.Transparent,
                        color));
                    Graphics.DrawMesh(
                        MeshPool.GridPlane(new Vector2(heartSize, heartSize)),
                        drawLoc,
                        Quaternion.AngleAxis(Mathf.Lerp(-8f, 8f, Mathf.Sin(cycle * Mathf.PI * 2f) * 0.5f + 0.5f), Vector3.up),
                        material,
                        0);
                }
            }

            /// <summary>
            /// A 64x64 white heart mask made once and tinted by material color when drawn.
            /// </summary>
            private static Texture2D HeartTexture
            {
                get
                {
                    if (cachedHeartTexture != null)
                        return cachedHeartTexture;

                    var texture = new Texture2D(64, 64, TextureFormat.ARGB32, false)
                    {
                        name = "ARR_RelationshipDreamHeart",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };

                    for (var y = 0; y < 64; y++)
                    {
                        for (var x = 0; x < 64; x++)
                        {
                            var normalizedX = ((x + 0.5f) / 64f) * 2f - 1f;
                            var normalizedY = ((y + 0.5f) / 64f) * 2f - 1f;
                            var heartX = normalizedX * 1.25f;
                            var heartY = normalizedY * 1.35f + 0.15f;
                            // An implicit heart curve, (x² + y² - r)³ - x²y³ ≤ 0, on a scaled and
                            // shifted grid. Alpha is 1 where the value is at or below -0.04, 0 at
                            // or above 0.025, and linear between.
                            var value = Mathf.Pow(heartX * heartX + heartY * heartY - 0.82f, 3f) -
                                        heartX * heartX * heartY * heartY * heartY;
                            var alpha = Mathf.Clamp01((-value + 0.025f) / 0.065f);
                            texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                        }
                    }

                    // Uploads without mipmaps and drops the CPU-side copy, so the pixels can no
                    // longer be read back.
                    texture.Apply(false, true);
                    cachedHeartTexture = texture;
                    return cachedHeartTexture;
                }
            }

            /// <summary>
            /// A missing texture stays null, and since ?? only stores non-null results the lookup
            /// is repeated on each access.
            /// </summary>
            private static Texture2D GoldenCubeTexture
            {
                get
                {
                    return cachedGoldenCubeTexture ??
                        (cachedGoldenCubeTexture = ContentFinder<Texture2D>.Get(GoldenCubeTexPath, false));
                }
            }

            /// <summary>
            /// A 128x96 white splash mask, tinted dark red when drawn, made once and cached
            /// statically.
            /// </summary>
            private static Texture2D BloodPuddleTexture
            {
                get
                {
                    if (cachedBloodPuddleTexture != null)
                        return cachedBloodPuddleTexture;

                    var texture = new Texture2D(128, 96, TextureFormat.ARGB32, false)
                    {
                        name = "ARR_HostileNightmareBloodPuddle",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };

                    for (var y = 0; y < 96; y++)
                    {
                        for (var x = 0; x < 128; x++)
                        {
                            var normalizedX = ((x + 0.5f) / 128f) * 2f - 1f;
                            var normalizedY = ((y + 0.5f) / 96f) * 2f - 1f;
                            var angle = Mathf.Atan2(normalizedY, normalizedX);
                            // A stretched elliptical distance whose edge is wobbled by two angular
                            // sine waves and Perlin noise, so the rim is irregular.
                            var distance = Mathf.Sqrt(normalizedX * normalizedX * 0.78f + normalizedY * normalizedY * 1.18f);
                            var wobble = 0.76f +
                                         Mathf.Sin(angle * 3.1f + 0.6f) * 0.09f +
                                         Mathf.Sin(angle * 6.7f - 1.2f) * 0.045f +
                                         Mathf.PerlinNoise(x * 0.065f, y * 0.065f) * 0.07f;
                            // The edge alpha rises over a 0.085 band inside the rim, and pigment
                            // makes the outer ring fainter than the center.
                            var edgeAlpha = Mathf.Clamp01((wobble - distance) / 0.085f);
                            var pigmentAlpha = Mathf.Clamp01((wobble - distance + 0.26f) / 0.34f);
                            texture.SetPixel(
                                x,
                                y,
                                new Color(1f, 1f, 1f, edgeAlpha * Mathf.Lerp(0.55f, 1f, pigmentAlpha)));
                        }
                    }

                    texture.Apply(false, true);
                    cachedBloodPuddleTexture = texture;
                    return cachedBloodPuddleTexture;
                }
            }

            /// <summary>
            /// Clamps an alpha and rounds it to the 256 steps of a colour channel, so a pulsing
            /// colour draws from a bounded set of pooled materials.
            /// </summary>
            private static float PooledAlpha(float alpha)
            {
                return Mathf.Round(Mathf.Clamp01(alpha) * 255f) / 255f;
            }

            /// <summary>
            /// Good and fluffy dreams draw untinted; every other kind draws grey at 0.56.
            /// </summary>
            private Color GhostColor(float alpha)
            {
                if (dreamKind == DreamKind.GoodDream)
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
                if (dreamKind == DreamKind.FluffyDream)
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));

                return new Color(0.56f, 0.56f, 0.56f, Mathf.Clamp01(alpha));
            }

            /// <summary>
            /// A constant 0.48 until fading, then a linear fall to zero over 180 ticks. Example: 90
            /// ticks into the fade gives 0.24.
            /// </summary>
            private float Alpha(int tick)
            {
                if (!fading)
                    return GhostMaxAlpha;

                var fadeProgress = Mathf.Clamp01((tick - fadeStartTick) / (float)ApparitionFadeTicks);
                return Mathf.Lerp(GhostMaxAlpha, 0f, fadeProgress);
            }

            /// <summary>
            /// Keeps the first fade start, so later calls never restart or lengthen the fade.
            /// </summary>
            private void BeginFade(int tick)
            {
                if (fading)
                    return;

                fading = true;
                fadeStartTick = tick;
            }

            /// <summary>
            /// A small dark blot 0.18 in front of the sleeper in its facing direction, at up to 34%
            /// of the given alpha.
            /// </summary>
            private void DrawFaceShadow(float alpha)
            {
                var facing = target.Rotation.FacingCell;
                var drawLoc = target.DrawPos;
                drawLoc.x += facing.x * 0.18f;
                drawLoc.z += facing.z * 0.18f;
                drawLoc.y = DreamOverlayAltitude(0.012f);

                var color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha * 0.34f));
                var material = MaterialPool.MatFrom(
                    PawnFlyerShadowTexPath,
                    ShaderDatabase.Transparent,
                    color);
                Graphics.DrawMesh(
                    MeshPool.plane05,
                    drawLoc,
                    Quaternion.identity,
                    material,
                    0);
            }

            /// <summary>
            /// The cache key compares the pawn by reference, along with facing, rounded zoom,
            /// clothes, pose and ownership.
            /// </summary>
            private readonly struct PortraitCacheKey : IEquatable<PortraitCacheKey>
            {
                private readonly Pawn pawn;
                private readonly Rot4 facing;
                private readonly int cameraZoom;
                private readonly bool renderClothes;
                private readonly bool crawlingPose;
                private readonly bool ownedTexture;

                public PortraitCacheKey(Pawn pawn, Rot4 facing, int cameraZoom, bool renderClothes, bool crawlingPose, bool ownedTexture)
                {
                    this.pawn = pawn;
                    this.facing = facing;
                    this.cameraZoom = cameraZoom;
                    this.renderClothes = renderClothes;
                    this.crawlingPose = crawlingPose;
                    this.ownedTexture = ownedTexture;
                }

                public bool Equals(PortraitCacheKey other)
                {
                    return ReferenceEquals(pawn, other.pawn) &&
                           facing == other.facing &&
                           cameraZoom == other.cameraZoom &&
                           renderClothes == other.renderClothes &&
                           crawlingPose == other.crawlingPose &&
                           ownedTexture == other.ownedTexture;
                }

                public override bool Equals(object obj)
                {
                    return obj is PortraitCacheKey other && Equals(other);
                }

                public override int GetHashCode()
                {
                    unchecked
                    {
                        // The identity hash agrees with the ReferenceEquals test in Equals,
                        // whatever Pawn's own hashing does.
                        var hash = RuntimeHelpers.GetHashCode(pawn);
                        hash = (hash * 397) ^ facing.GetHashCode();
                        hash = (hash * 397) ^ cameraZoom;
                        hash = (hash * 397) ^ renderClothes.GetHashCode();
                        hash = (hash * 397) ^ crawlingPose.GetHashCode();
                        hash = (hash * 397) ^ ownedTexture.GetHashCode();
                        return hash;
                    }
                }
            }
        }

        /// <summary>
        /// A faint ghost that walks a short path across the home area for a few seconds of game
        /// time and gives one memory to each awake colonist who sees it.
        /// </summary>
        private sealed class AmbientWanderingSoul
        {
            private const string SeenThoughtDefName = "ARR_Thought_SawUnknownSomething";

            private readonly Pawn visualPawn;
            private readonly List<IntVec3> path;
            private readonly int startTick;
            private readonly int durationTicks;
            private readonly Dictionary<Rot4, RenderTexture> portraitCache = new Dictionary<Rot4, RenderTexture>();
            /// <summary>
            /// Colonists already given the memory, by thingIDNumber, so each gets it at most once
            /// per soul.
            /// </summary>
            private readonly HashSet<int> affectedPawnIds = new HashSet<int>();

            public AmbientWanderingSoul(Pawn visualPawn, List<IntVec3> path, int startTick, int durationTicks)
            {
                this.visualPawn = visualPawn;
                this.path = path ?? new List<IntVec3>();
                this.startTick = startTick;
                this.durationTicks = durationTicks;
                // Marked dirty once at creation, so the first PortraitsCache lookup renders
                // current apparel.
                PortraitsCache.SetDirty(visualPawn);
            }

            /// <summary>
            /// Ends when the duration passes or the path is too short. Otherwise it checks sight
            /// every tick.
            /// </summary>
            public bool Update(int tick, Map map)
            {
                if (visualPawn == null || map == null || path.Count < 2 || tick - startTick >= durationTicks)
                    return true;

                TryApplySeenThought(tick, map);
                return false;
            }

            public void Draw(int tick)
            {
                if (visualPawn == null || path.Count < 2)
                    return;

                var drawLoc = DrawLoc(tick);
                var facing = Facing(tick);
                var portrait = GetCachedPortrait(facing);
                if (portrait == null)
                    return;

                var alpha = Alpha(tick);
                var color = new Color(0.66f, 0.66f, 0.7f, alpha);
                var material = MaterialPool.MatFrom(new MaterialRequest(
                    portrait,
                    ShaderDatabase.Transparent,
                    color));
                Graphics.DrawMesh(
                    MeshPool.GridPlane(new Vector2(AmbientGhostDrawSize, AmbientGhostDrawSize)),
                    drawLoc,
                    Quaternion.identity,
                    material,
                    0);
            }

            /// <summary>
            /// Looks the thought up every tick and does nothing if it is missing. Colonists must be
            /// awake, and the dead and those without mood memories are skipped.
            /// </summary>
            private void TryApplySeenThought(int tick, Map map)
            {
                var thoughtDef = DefDatabase<ThoughtDef>.GetNamedSilentFail(SeenThoughtDefName);
                if (thoughtDef == null)
                    return;

                var drawLoc = DrawLoc(tick);
                var center = drawLoc.ToIntVec3();
                foreach (var pawn in map.mapPawns.FreeColonistsSpawned)
                {
                    if (pawn == null ||
                        affectedPawnIds.Contains(pawn.thingIDNumber) ||
                        pawn.Dead ||
                        !RestUtility.Awake(pawn))
                    {
                        continue;
                    }

                    if (pawn.needs?.mood?.thoughts?.memories == null)
                        continue;

                    var position = pawn.Position;
                    // Squared distance against 25. Example: 3 cells east and 4 north gives 9 + 16
                    // = 25, which counts if there is line of sight.
                    if (position.DistanceToSquared(center) <= AmbientWanderingSoulSightRadius * AmbientWanderingSoulSightRadius &&
                        GenSight.LineOfSight(position, center, map))
                    {
                        pawn.needs.mood.thoughts.memories.TryGainMemory(thoughtDef);
                        affectedPawnIds.Add(pawn.thingIDNumber);
                    }
                }
            }

            /// <summary>
            /// Spreads progress evenly over the segments and eases within each. Example: three
            /// points, duration 200 and 150 elapsed give progress 0.75 and a segment value of 1.5,
            /// so segment 1 at SmoothStep 0.5, halfway from the second cell to the third. At full
            /// progress the segment is clamped to the last one, so the soul ends on the last cell.
            /// </summary>
            private Vector3 DrawLoc(int tick)
            {
                var progress = Mathf.Clamp01((tick - startTick) / (float)Mathf.Max(1, durationTicks));
                var segmentFloat = progress * (path.Count - 1);
                var segment = Mathf.Clamp(Mathf.FloorToInt(segmentFloat), 0, path.Count - 2);
                var local = Mathf.SmoothStep(0f, 1f, segmentFloat - segment);
                var from = path[segment].ToVector3Shifted();
                var to = path[segment + 1].ToVector3Shifted();
                var drawLoc = Vector3.Lerp(from, to, local);
                drawLoc.y = ((AltitudeLayer)23).AltitudeFor() + DreamOverlayBaseAltitudeOffset;
                return drawLoc;
            }

            /// <summary>
            /// Faces along the current segment, using the same clamping as DrawLoc.
            /// </summary>
            private Rot4 Facing(int tick)
            {
                var progress = Mathf.Clamp01((tick - startTick) / (float)Mathf.Max(1, durationTicks));
                var segment = Mathf.Clamp(Mathf.FloorToInt(progress * (path.Count - 1)), 0, path.Count - 2);
                return FacingToward(path[segment].ToVector3Shifted(), path[segment + 1].ToVector3Shifted());
            }

            /// <summary>
            /// Fades in over the first 30 ticks and out over the last 45, scaled to 0.34. Example:
            /// 15 elapsed ticks give 0.5 × 0.34 = 0.17.
            /// </summary>
            private float Alpha(int tick)
            {
                var elapsed = tick - startTick;
                var fadeIn = Mathf.InverseLerp(0f, 30f, elapsed);
                var fadeOut = Mathf.InverseLerp(0f, 45f, durationTicks - elapsed);
                return AmbientGhostMaxAlpha * Mathf.Clamp01(Mathf.Min(fadeIn, fadeOut));
            }

            /// <summary>
            /// Per-facing cache of PortraitsCache textures; these are not destroyed here.
            /// </summary>
            private RenderTexture GetCachedPortrait(Rot4 facing)
            {
                if (portraitCache.TryGetValue(facing, out var existing) && existing != null)
                    return existing;

                var renderClothes = visualPawn.RaceProps?.Humanlike ?? false;
                var portrait = PortraitsCache.Get(
                    visualPawn,
                    new Vector2(GhostPortraitPixels, GhostPortraitPixels),
                    facing,
                    new Vector3(0f, 0f, 0.1f),
                    AmbientGhostPortraitCameraZoom,
                    false,
                    false,
                    true,
                    renderClothes,
                    null,
                    null,
                    false,
                    PawnHealthState.Mobile);
                portraitCache[facing] = portrait;
                return portrait;
            }
        }
    }
}
