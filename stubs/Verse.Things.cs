// Stand-in for the game (Verse): things, pawns, corpses and their trackers. Plain work only: lists, flags and spawning.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    /// <summary>
    /// Models things, pawns and corpses with plain bookkeeping only. ThingMaker builds a thing from
    /// its def, and GenSpawn with SpawnSetup attaches it to a map's listers. ThingOwner moves
    /// things into holders and merges stacks. Each class's ExposeData chains into the Scribe
    /// lookups so the graph can be saved and loaded. Pawn.Kill swaps a spawned pawn for a corpse
    /// that deep-saves the pawn, while the pawn refers back to the corpse by reference.
    /// </summary>
    public enum DestroyMode { Vanish, KillFinalize, Deconstruct }
    public enum Gender { None, Male, Female }
    public enum ThingPlaceMode { Direct, Near }
    public enum ThingCategory { None, Pawn, Item, Building, Mote, Filth }
    public enum ThingRequestGroup { Undefined, Everything, HaulableAlways, Corpse, Pawn, Bed }

    public class GraphicData
    {
        public string texPath;
        public Vector2 drawSize = Vector2.one;
        public Graphic Graphic => new Graphic(texPath, drawSize);
    }

    public class BuildingProperties
    {
        public float bed_pawnDrawOffset;
        public int bed_maxBodySize = 1;
    }

    public class MoteProperties
    {
        public float fadeInTime, solidTime = 1f, fadeOutTime;
        public float Lifespan => fadeInTime + solidTime + fadeOutTime;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(ThingWithComps);
        public ThingCategory category;
        public AltitudeLayer altitudeLayer = AltitudeLayer.Building;
        public IntVec2 size = new IntVec2(1, 1);
        public int stackLimit = 1;
        public int BaseMaxHitPoints = 100;
        public bool alwaysHaulable;
        public RaceProperties race;
        public BuildingProperties building;
        public MoteProperties mote;
        public GraphicData graphicData;
        public List<Type> comps = new List<Type>();
        public bool MadeFromStuff;
        public bool IsCorpse => thingClass == typeof(Corpse);
        public bool EverHaulable => alwaysHaulable || IsCorpse;
    }

    public struct IntVec2
    {
        public int x, z;
        public IntVec2(int x, int z) { this.x = x; this.z = z; }
    }

    public class BodyDef : Def { }

    public class RaceProperties
    {
        public bool humanlike = true;
        public bool subhuman;
        public float baseBodySize = 1f;
        public BodyDef body;
        public ThingDef corpseDef;
        public bool Humanlike => humanlike;
        public bool Animal => !humanlike;
    }

    public class PawnKindDef : Def
    {
        public ThingDef race;
    }

    public abstract class ThingComp : IExposable
    {
        public ThingWithComps parent;
        public virtual void ExposeData() { }
    }

    public class Thing : IExposable, ILoadReferenceable
    {
        public ThingDef def;
        public int thingIDNumber = -1;
        public int stackCount = 1;
        public int HitPoints = 100;
        public bool forbidden;
        public ThingDef Stuff;
        public ThingStyleDef StyleDef;
        public ThingOwner holdingOwner;
        protected IntVec3 positionInt = IntVec3.Invalid;
        protected Rot4 rotationInt = Rot4.South;
        protected Map mapIndexOrState;
        private Faction factionInt;
        private bool destroyed;

        public IntVec3 Position { get => positionInt; set => positionInt = value; }
        public Rot4 Rotation { get => rotationInt; set => rotationInt = value; }
        public Map Map => mapIndexOrState;
        public bool Spawned => mapIndexOrState != null;
        public bool Destroyed => destroyed;
        public bool Discarded;
        public Faction Faction => factionInt;
        public int MaxHitPoints => def?.BaseMaxHitPoints ?? 100;
        public Thing ParentHolder => holdingOwner?.owner;
        public Map MapHeld => Spawned ? Map : ParentHolder?.MapHeld;
        public IntVec3 PositionHeld => Spawned ? Position : ParentHolder?.PositionHeld ?? IntVec3.Invalid;
        /// <summary>
        /// Uses only the cell centre. The game's draw position also accounts for the thing's size,
        /// rotation and altitude layer.
        /// </summary>
        public virtual Vector3 DrawPos => Position.ToVector3Shifted();
        public virtual string LabelNoCount => def?.label ?? def?.defName ?? "thing";
        public virtual string Label => stackCount > 1 ? LabelNoCount + " x" + stackCount : LabelNoCount;
        public virtual string LabelShort => LabelNoCount;
        public TaggedString LabelCap => Label.CapitalizeFirst();
        public virtual TaggedString LabelShortCap => LabelShort.CapitalizeFirst();

        public virtual void SetFaction(Faction newFaction, Pawn recruiter = null) => factionInt = newFaction;
        public string GetUniqueLoadID() => "Thing_" + (def?.defName ?? "Unknown") + thingIDNumber;
        public virtual void PostMake() { }

        /// <summary>
        /// Registers the thing with listerThings only. The game also registers it in the map's
        /// thingGrid and other per-cell structures, which this method never fills.
        /// </summary>
        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapIndexOrState = map;
            map.listerThings.Add(this);
        }

        public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map?.listerThings.Remove(this);
            mapIndexOrState = null;
        }

        public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            // A second Destroy returns silently here, whereas the game logs an error for an
            // already destroyed thing.
            if (destroyed) return;
            if (Spawned) DeSpawn(mode);
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        public virtual void Tick() { }

        public Thing SplitOff(int count)
        {
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                holdingOwner?.Remove(this);
                return this;
            }
            Thing piece = ThingMaker.MakeThing(def, Stuff);
            piece.stackCount = count;
            stackCount -= count;
            return piece;
        }

        public bool TryAbsorbStack(Thing other)
        {
            // Compares only the def and always takes the whole other stack. It ignores stackLimit
            // and the other stacking checks that the game applies.
            if (other.def != def) return false;
            stackCount += other.stackCount;
            other.Destroy();
            return true;
        }

        public T TryGetComp<T>() where T : ThingComp => (this as ThingWithComps)?.GetComp<T>();

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id", -1);
            Scribe_Values.Look(ref stackCount, "stackCount", 1);
            Scribe_Values.Look(ref positionInt, "pos", IntVec3.Invalid);
            Scribe_Values.Look(ref rotationInt, "rot", Rot4.South);
            Scribe_Values.Look(ref forbidden, "forbidden");
            Scribe_Values.Look(ref HitPoints, "health", 100);
            Scribe_Values.Look(ref destroyed, "destroyed");
            Scribe_References.Look(ref factionInt, "faction");
        }

        public override string ToString() => GetUniqueLoadID();
    }

    public class ThingWithComps : Thing
    {
        public List<ThingComp> AllComps = new List<ThingComp>();
        public T GetComp<T>() where T : ThingComp => AllComps.OfType<T>().FirstOrDefault();

        public void InitializeComps()
        {
            foreach (Type type in def?.comps ?? new List<Type>())
            {
                ThingComp comp = (ThingComp)Activator.CreateInstance(type);
                comp.parent = this;
                AllComps.Add(comp);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            foreach (ThingComp comp in AllComps) comp.ExposeData();
        }
    }

    public class Building : ThingWithComps { }

    public class ThingStyleDef : Def { }

    /// <summary>Things held inside another thing (inventory, carried, corpse contents).</summary>
    public class ThingOwner
    {
        public readonly Thing owner;
        private readonly List<Thing> things = new List<Thing>();
        public ThingOwner(Thing owner) { this.owner = owner; }
        public int Count => things.Count;
        public List<Thing> InnerListForReading => things;
        public bool TryAdd(Thing thing)
        {
            if (thing.Spawned) thing.DeSpawn();
            thing.holdingOwner?.Remove(thing);
            // Merges into the first same-def stack with no regard for stackLimit, so a stack can
            // grow past it. The game's ThingOwner merges only up to the limit.
            Thing same = things.FirstOrDefault(t => t.def == thing.def && t.def.stackLimit > 1);
            if (same != null) return same.TryAbsorbStack(thing);
            things.Add(thing);
            thing.holdingOwner = this;
            return true;
        }
        public void Remove(Thing thing)
        {
            if (things.Remove(thing)) thing.holdingOwner = null;
        }
        public void ExposeData(string label)
        {
            List<Thing> list = things.ToList();
            Scribe_Collections.Look(ref list, label, LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars && list != null)
            {
                things.Clear();
                foreach (Thing t in list) { things.Add(t); t.holdingOwner = this; }
            }
        }
    }

    public static class ThingMaker
    {
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            Thing thing = (Thing)Activator.CreateInstance(def.thingClass ?? typeof(ThingWithComps));
            thing.def = def;
            thing.Stuff = stuff;
            thing.thingIDNumber = Find.UniqueIDsManager?.GetNextThingID() ?? 0;
            thing.HitPoints = thing.MaxHitPoints;
            (thing as ThingWithComps)?.InitializeComps();
            thing.PostMake();
            return thing;
        }
    }

    public static class GenSpawn
    {
        /// <summary>
        /// wipeMode is ignored, and nothing already in the cell is cleared as the game does.
        /// </summary>
        public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, WipeMode wipeMode = WipeMode.Vanish)
        {
            if (newThing.Spawned) newThing.DeSpawn();
            newThing.holdingOwner?.Remove(newThing);
            newThing.Position = loc;
            newThing.SpawnSetup(map, false);
            return newThing;
        }
    }

    public enum WipeMode { Vanish }

    public enum PawnPosture { Standing, LayingOnGroundNormal, LayingInBed }

    public class Pawn : ThingWithComps
    {
        public PawnKindDef kindDef;
        public Gender gender;
        public Name Name;
        public Pawn_StoryTracker story;
        public Pawn_HealthTracker health;
        public Pawn_RelationsTracker relations;
        public Pawn_JobTracker jobs;
        public Pawn_AgeTracker ageTracker;
        public Pawn_NeedsTracker needs;
        public Pawn_StyleTracker style;
        public Pawn_GeneTracker genes;
        public Pawn_ApparelTracker apparel;
        public Pawn_MindState mindState;
        public Pawn_WorkSettings workSettings;
        public Pawn_CarryTracker carryTracker;
        public Pawn_InventoryTracker inventory;
        public Pawn_DrawTracker drawer;
        public PawnPosture posture;
        public bool Crawling;
        private Corpse corpse;

        public Pawn_DrawTracker Drawer => drawer ?? (drawer = new Pawn_DrawTracker(this));
        public RaceProperties RaceProps => def?.race;
        public bool Dead => health?.Dead ?? false;
        public bool Downed => health?.Downed ?? false;
        public bool IsSubhuman => RaceProps?.subhuman ?? false;
        public Corpse Corpse => corpse;
        public Job CurJob => jobs?.curJob;
        /// <summary>
        /// Always null here. In the game this is the current job's def.
        /// </summary>
        public JobDriver CurJobDef => null;
        public bool IsColonist => Faction == Faction.OfPlayer && RaceProps?.Humanlike == true;
        public override string LabelShort => Name?.ToStringShort ?? kindDef?.label ?? def?.label ?? "pawn";
        public override string LabelNoCount => LabelShort;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            map.mapPawns.RegisterPawn(this);
        }

        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map?.mapPawns.DeRegisterPawn(this);
            jobs?.StopAll();
            base.DeSpawn(mode);
        }

        public override void Tick()
        {
            jobs?.JobTrackerTick();
            health?.HealthTick();
        }

        public void ForceSetStateToUnspawned()
        {
            if (Spawned) DeSpawn();
            holdingOwner?.Remove(this);
        }

        /// <summary>Plain death: the pawn is marked dead, a corpse holding it takes its place, it goes to the world pawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill(DamageInfo? dinfo, Hediff exactCulprit = null)
        {
            if (Dead) return;
            Map map = Map;
            IntVec3 pos = Position;
            jobs?.StopAll();
            health.SetDead();
            if (Spawned) DeSpawn(DestroyMode.KillFinalize);
            corpse = (Corpse)ThingMaker.MakeThing(def.race.corpseDef);
            corpse.InnerPawn = this;
            if (map != null) GenSpawn.Spawn(corpse, pos, map);
            needs = null;
            mindState = null;
            workSettings = null;
            Find.WorldPawns?.PassToWorld(this);
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            Scribe_Values.Look(ref gender, "gender");
            Scribe_Deep.Look(ref Name, "name");
            Scribe_Deep.Look(ref story, "story", this);
            Scribe_Deep.Look(ref health, "healthTracker", this);
            Scribe_Deep.Look(ref relations, "social", this);
            Scribe_Deep.Look(ref ageTracker, "ageTracker", this);
            Scribe_Deep.Look(ref jobs, "jobs", this);
            Scribe_Deep.Look(ref needs, "needs", this);
            Scribe_Deep.Look(ref mindState, "mindState", this);
            Scribe_Deep.Look(ref inventory, "inventory", this);
            Scribe_Deep.Look(ref carryTracker, "carryTracker", this);
            Scribe_References.Look(ref corpse, "corpse");
        }
    }

    public struct DamageInfo { }

    public class Name : IExposable
    {
        public string first, nick, last;
        public Name() { }
        public Name(string first, string nick, string last) { this.first = first; this.nick = nick; this.last = last; }
        public string ToStringShort => nick ?? first;
        public void ExposeData()
        {
            Scribe_Values.Look(ref first, "first");
            Scribe_Values.Look(ref nick, "nick");
            Scribe_Values.Look(ref last, "last");
        }
        public override string ToString() => first + " '" + nick + "' " + last;
    }

    public class Corpse : ThingWithComps
    {
        private Pawn innerPawn;
        public int timeOfDeath;
        public Pawn InnerPawn
        {
            get => innerPawn;
            set
            {
                innerPawn = value;
                if (value != null) timeOfDeath = Find.TickManager?.TicksGame ?? 0;
            }
        }
        public bool Bugged => innerPawn == null || innerPawn.def == null;
        public int Age => (Find.TickManager?.TicksGame ?? 0) - timeOfDeath;
        public override string LabelNoCount => "CorpseLabel".Translate(innerPawn?.LabelShort ?? "?");
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref innerPawn, "innerPawn");
            Scribe_Values.Look(ref timeOfDeath, "timeOfDeath");
        }
    }

    public class Pawn_DrawTracker
    {
        public PawnRenderer renderer;
        public Pawn_DrawTracker(Pawn pawn) { renderer = new PawnRenderer(pawn); }
    }

    public class PawnRenderer
    {
        private readonly Pawn pawn;
        public int graphicsDirtyCount;
        public PawnRenderer(Pawn pawn) { this.pawn = pawn; }
        /// <summary>
        /// Only counts calls. The game marks the pawn's graphics for rebuilding.
        /// </summary>
        public void SetAllGraphicsDirty() => graphicsDirtyCount++;
        public Rot4 LayingFacing() => pawn.CurrentBed()?.Rotation.Opposite ?? pawn.Rotation;
        /// <summary>
        /// Fixed offsets that ignore body type and body size, which the game's head offset depends
        /// on.
        /// </summary>
        public Vector3 BaseHeadOffsetAt(Rot4 rotation) => rotation.IsHorizontal ? new Vector3(rotation == Rot4.East ? 0.1f : -0.1f, 0f, 0.34f) : new Vector3(0f, 0f, 0.34f);
    }

    public class Pawn_AgeTracker : IExposable
    {
        private long ageBiologicalTicks, ageChronologicalTicks;
        public Pawn_AgeTracker() { }
        public Pawn_AgeTracker(Pawn pawn) { }
        public long AgeBiologicalTicks { get => ageBiologicalTicks; set => ageBiologicalTicks = value; }
        public long AgeChronologicalTicks { get => ageChronologicalTicks; set => ageChronologicalTicks = value; }
        public int AgeBiologicalYears => (int)(ageBiologicalTicks / 3600000L);
        public void ExposeData()
        {
            Scribe_Values.Look(ref ageBiologicalTicks, "ageBiologicalTicks");
            Scribe_Values.Look(ref ageChronologicalTicks, "ageChronologicalTicks");
        }
    }

    public class Pawn_StyleTracker
    {
        public BeardDef beardDef;
        public TattooDef FaceTattoo, BodyTattoo;
        public Pawn_StyleTracker(Pawn pawn) { }
    }

    public class Pawn_CarryTracker : IExposable
    {
        public Pawn pawn;
        public ThingOwner innerContainer;
        public Pawn_CarryTracker() { }
        public Pawn_CarryTracker(Pawn pawn) { this.pawn = pawn; innerContainer = new ThingOwner(pawn); }
        public Thing CarriedThing => innerContainer.Count > 0 ? innerContainer.InnerListForReading[0] : null;
        public bool TryStartCarry(Thing thing) => CarriedThing == null && innerContainer.TryAdd(thing);
        /// <summary>
        /// Ignores mode and spawns exactly at dropLoc without searching nearby cells or splitting
        /// the stack, unlike the game's drop.
        /// </summary>
        public bool TryDropCarriedThing(IntVec3 dropLoc, ThingPlaceMode mode, out Thing resultingThing)
        {
            resultingThing = CarriedThing;
            if (resultingThing == null || pawn.Map == null || !dropLoc.InBounds(pawn.Map)) return false;
            GenSpawn.Spawn(resultingThing, dropLoc, pawn.Map);
            return true;
        }
        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.LoadingVars) innerContainer = new ThingOwner(pawn);
            innerContainer.ExposeData("innerContainer");
        }
    }

    public class Pawn_InventoryTracker : IExposable
    {
        public Pawn pawn;
        public ThingOwner innerContainer;
        public Pawn_InventoryTracker() { }
        public Pawn_InventoryTracker(Pawn pawn) { this.pawn = pawn; innerContainer = new ThingOwner(pawn); }
        public List<Thing> GetDirectlyHeldThings() => innerContainer.InnerListForReading;
        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.LoadingVars) innerContainer = new ThingOwner(pawn);
            innerContainer.ExposeData("innerContainer");
        }
    }

    public static class PawnComponentsUtility
    {
        public static void CreateInitialComponents(this Pawn pawn)
        {
            pawn.ageTracker ??= new Pawn_AgeTracker(pawn);
            pawn.health ??= new Pawn_HealthTracker(pawn);
            pawn.jobs ??= new Pawn_JobTracker(pawn);
            pawn.carryTracker ??= new Pawn_CarryTracker(pawn);
            pawn.inventory ??= new Pawn_InventoryTracker(pawn);
            pawn.needs ??= new Pawn_NeedsTracker(pawn);
            pawn.mindState ??= new Pawn_MindState(pawn);
            pawn.relations ??= new Pawn_RelationsTracker(pawn);
            if (pawn.RaceProps?.Humanlike == true)
            {
                pawn.story ??= new Pawn_StoryTracker(pawn);
                pawn.style ??= new Pawn_StyleTracker(pawn);
                pawn.apparel ??= new Pawn_ApparelTracker(pawn);
                pawn.workSettings ??= new Pawn_WorkSettings(pawn);
                if (ModsConfig.BiotechActive) pawn.genes ??= new Pawn_GeneTracker(pawn);
            }
        }
    }

    public static class PawnGenerator
    {
        private static int nameIndex;
        /// <summary>
        /// Names, the 25-year ages and the coin-flip gender are fixed patterns here. The game
        /// generates all of them from the kind, race and faction.
        /// </summary>
        public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null)
        {
            Pawn pawn = (Pawn)ThingMaker.MakeThing(kindDef.race);
            pawn.kindDef = kindDef;
            pawn.gender = Rand.Bool ? Gender.Male : Gender.Female;
            pawn.CreateInitialComponents();
            if (pawn.RaceProps.Humanlike) pawn.Name = new Name("Colonist", "Col" + (++nameIndex), "Doe");
            pawn.ageTracker.AgeBiologicalTicks = 25L * 3600000L;
            pawn.ageTracker.AgeChronologicalTicks = 25L * 3600000L;
            if (faction != null) pawn.SetFaction(faction);
            return pawn;
        }
    }

    public static class PawnUtility
    {
        public static PawnPosture GetPosture(this Pawn pawn) => pawn.posture;
        public static Building_Bed CurrentBed(this Pawn pawn) =>
            pawn.Spawned && pawn.posture == PawnPosture.LayingInBed ? pawn.Map.thingGrid.ThingsAt(pawn.Position).OfType<Building_Bed>().FirstOrDefault() : null;
        public static bool IsWorldPawn(this Pawn pawn) => Find.WorldPawns?.Contains(pawn) == true;
        /// <summary>
        /// Always Danger.Some here, while the game's result depends on the pawn.
        /// </summary>
        public static Danger NormalMaxDanger(this Pawn pawn) => Danger.Some;
    }

    public static class PawnsFinder
    {
        /// <summary>
        /// Covers only map-spawned and world pawns. The game also includes pawns in caravans,
        /// inside containers and temporary ones.
        /// </summary>
        public static IEnumerable<Pawn> AllMapsWorldAndTemporary_Alive =>
            (Find.Maps ?? new List<Map>()).SelectMany(m => m.mapPawns.AllPawnsSpawned)
                .Concat(Find.WorldPawns?.AllPawns ?? new List<Pawn>())
                .Where(p => !p.Dead).Distinct().ToList();
    }

    public static class ForbidUtility
    {
        /// <summary>
        /// Only sets the flag and ignores warnOnFail. The game goes through the thing's forbiddable
        /// comp and warns when it has none.
        /// </summary>
        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true) => t.forbidden = value;
        public static bool IsForbidden(this Thing t, Pawn pawn) => t.forbidden && pawn?.Faction == Faction.OfPlayer && !(pawn.CurJob?.ignoreForbidden ?? false);
        public static bool IsForbidden(this Thing t, Faction faction) => t.forbidden && faction == Faction.OfPlayer;
    }

    public class Graphic
    {
        public string path;
        public Vector2 drawSize;
        public Color color = Color.white;
        public Graphic() { }
        public Graphic(string path, Vector2 drawSize) { this.path = path; this.drawSize = drawSize; }
        public virtual bool WestFlipped => false;
        public virtual bool EastFlipped => false;
        /// <summary>
        /// Ignores rot and thing and builds a new material on every call. The game returns cached
        /// per-rotation materials.
        /// </summary>
        public Material MatAt(Rot4 rot, Thing thing = null) => new Material(Shader.Find("Transparent"));
    }

    /// <summary>A four-sided graphic; the west side is the east one flipped.</summary>
    public class Graphic_Multi : Graphic
    {
        /// <summary>
        /// Always true here. In the game, the west side is flipped only when no separate west
        /// texture exists.
        /// </summary>
        public override bool WestFlipped => true;
    }

    public static class GraphicDatabase
    {
        /// <summary>
        /// Builds a new graphic on each call without initialising it. The game caches graphics by
        /// their parameters.
        /// </summary>
        public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic, new() =>
            new T { path = path, drawSize = drawSize, color = color };
    }

    public abstract class Mote : Thing
    {
        public Vector3 exactPosition;
        public float exactRotation;
        public Vector3 linearScale = Vector3.one;
        public int spawnTick;
        public float Scale { set => linearScale = new Vector3(value, 1f, value); get => linearScale.x; }
        public float AgeSecs => ((Find.TickManager?.TicksGame ?? 0) - spawnTick) / 60f;
        public override Vector3 DrawPos => exactPosition;

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            if (!respawningAfterLoad) spawnTick = Find.TickManager.TicksGame;
        }

        public override void Tick()
        {
            TimeInterval(1f / 60f);
        }

        protected virtual void TimeInterval(float deltaTime)
        {
            if (def.mote != null && AgeSecs >= def.mote.Lifespan) Destroy();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref exactPosition, "exactPosition");
            Scribe_Values.Look(ref exactRotation, "exactRotation");
            Scribe_Values.Look(ref linearScale, "linearScale");
            Scribe_Values.Look(ref spawnTick, "spawnTick");
        }
    }

    public class Filth : Thing
    {
        public List<string> sources = new List<string>();
    }

    public static class GenView
    {
        /// <summary>
        /// Checks bounds only. The game also requires the spot to be in view.
        /// </summary>
        public static bool ShouldSpawnMotesAt(Vector3 loc, Map map) => loc.ToIntVec3().InBounds(map);
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] CardinalDirections = { new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0) };
        public static CellRect OccupiedRect(this Thing t)
        {
            IntVec2 size = t.def?.size ?? new IntVec2(1, 1);
            if (t.Rotation.IsHorizontal) size = new IntVec2(size.z, size.x);
            return new CellRect(t.Position.x - (size.x - 1) / 2, t.Position.z - (t.Rotation == Rot4.North ? 0 : size.z - 1), size.x, size.z);
        }
    }

    public static class GenSight
    {
        /// <summary>
        /// Checks only that both cells are in bounds. The game traces the cells between them for
        /// blockers.
        /// </summary>
        public static bool LineOfSight(IntVec3 start, IntVec3 end, Map map) => start.InBounds(map) && end.InBounds(map);
    }

    public static class CellFinder
    {
        public static IntVec3 StandableCellNear(IntVec3 root, Map map, float radius)
        {
            foreach (IntVec3 c in GenRadial.RadialCellsAround(root, radius))
                if (c.Standable(map) && !map.thingGrid.ThingsAt(c).Any(t => t is Building)) return c;
            return IntVec3.Invalid;
        }
    }

    public static class GenRadial
    {
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius)
        {
            int r = Mathf.CeilToInt(radius);
            var cells = new List<IntVec3>();
            for (int x = -r; x <= r; x++)
                for (int z = -r; z <= r; z++)
                    if (x * x + z * z <= radius * radius) cells.Add(center + new IntVec3(x, 0, z));
            return cells.OrderBy(c => c.DistanceToSquared(center));
        }
    }

    public class BeardDef : Def { }
    public class TattooDef : Def { }
    public class HairDef : Def { }
    public class HeadTypeDef : Def { }
    public class BodyTypeDef : Def { public float bedOffset; }
    public class FurDef : Def { }
    public class ColorDef : Def { }
}
