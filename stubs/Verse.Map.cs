// Stand-in for the game (Verse): the game object, maps and their lists, and the game tick. Plain work only.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    /// <summary>
    /// Holds the maps and components and drives one tick: the tick count rises, each map ticks its
    /// spawned things, game components tick, and then each map ticks its lords and map components;
    /// on load, maps respawn their things, relink zones and refill components.
    /// </summary>
    public class Game : IExposable
    {
        public TickManager tickManager = new TickManager();
        public List<Map> maps = new List<Map>();
        public WindowStack windowStack = new WindowStack();
        public LetterStack letterStack = new LetterStack();
        public WorldPawns worldPawns = new WorldPawns();
        public StoryWatcher storyWatcher = new StoryWatcher();
        public FactionManager factionManager = new FactionManager();
        public UniqueIDsManager uniqueIDsManager = new UniqueIDsManager();
        public Selector selector = new Selector();
        public List<GameComponent> components = new List<GameComponent>();
        private int currentMapIndex;

        public List<Map> Maps => maps;
        public Map CurrentMap { get => maps.Count > 0 ? maps[Mathf.Clamp(currentMapIndex, 0, maps.Count - 1)] : null; set => currentMapIndex = maps.IndexOf(value); }

        /// <summary>Every GameComponent subclass is made by reflection, as the game does.</summary>
        public void FillComponents()
        {
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(GameComponent)))
                if (components.All(c => c.GetType() != type))
                    components.Add((GameComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        public void Tick()
        {
            tickManager.ticksGame++;
            foreach (Map map in maps.ToList()) map.MapPreTick();
            foreach (GameComponent c in components) c.GameComponentTick();
            foreach (Map map in maps.ToList()) map.MapPostTick();
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref tickManager.ticksGame, "ticksGame");
            Scribe_Values.Look(ref uniqueIDsManager.nextThingID, "nextThingID", 1);
            Scribe_Deep.Look(ref factionManager, "factionManager");
            Scribe_Collections.Look(ref maps, "maps", LookMode.Deep);
            Scribe_Deep.Look(ref worldPawns, "worldPawns");
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
            if (Scribe.mode == LoadSaveMode.LoadingVars) FillComponents();
        }
    }

    public class Map : IExposable
    {
        public int uniqueID;
        public IntVec3 Size = new IntVec3(50, 1, 50);
        public ListerThings listerThings;
        public MapPawns mapPawns;
        public ThingGrid thingGrid;
        public MoteCounter moteCounter = new MoteCounter();
        public ResourceCounter resourceCounter;
        public AreaManager areaManager;
        public ZoneManager zoneManager;
        public LordManager lordManager;
        public ReservationManager reservationManager = new ReservationManager();
        public List<MapComponent> components = new List<MapComponent>();
        private List<Thing> savedThings;

        public Map()
        {
            listerThings = new ListerThings();
            mapPawns = new MapPawns(this);
            thingGrid = new ThingGrid(this);
            resourceCounter = new ResourceCounter(this);
            areaManager = new AreaManager(this);
            zoneManager = new ZoneManager(this);
            lordManager = new LordManager(this);
        }

        public IEnumerable<IntVec3> AllCells => new CellRect(0, 0, Size.x, Size.z).Cells;
        /// <summary>
        /// Always tile 0 here; the game returns the world tile the map sits on.
        /// </summary>
        public int Tile => 0;

        /// <summary>Every MapComponent subclass is made by reflection, as the game does.</summary>
        public void FillComponents()
        {
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(MapComponent)))
                if (components.All(c => c.GetType() != type))
                    components.Add((MapComponent)Activator.CreateInstance(type, this));
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Every spawned thing ticks on every call here, whatever its tick interval; the game
        /// spreads things over normal, rare and long tick lists.
        /// </summary>
        public void MapPreTick()
        {
            foreach (Thing t in listerThings.AllThings.ToList())
                if (t.Spawned) t.Tick();
        }

        public void MapPostTick()
        {
            lordManager.LordManagerTick();
            foreach (MapComponent c in components) c.MapComponentTick();
        }

        public void MapUpdate()
        {
            foreach (MapComponent c in components) c.MapComponentDraw();
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref uniqueID, "uniqueID");
            Scribe_Values.Look(ref Size, "size");
            if (Scribe.mode == LoadSaveMode.Saving) savedThings = listerThings.AllThings.ToList();
            Scribe_Collections.Look(ref savedThings, "things", LookMode.Deep);
            areaManager.Home.ExposeData();
            Scribe_Collections.Look(ref zoneManager.zones, "zones", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) zoneManager.zones ??= new List<Zone>();
            if (Scribe.mode == LoadSaveMode.PostLoadInit && savedThings != null)
            {
                foreach (Zone z in zoneManager.zones) z.map = this;
                foreach (Thing t in savedThings) t.SpawnSetup(this, true);
                savedThings = null;
                FillComponents();
            }
        }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;
        protected MapComponent(Map map) { this.map = map; }
        public virtual void MapComponentTick() { }
        public virtual void MapComponentDraw() { }
        public virtual void ExposeData() { }
    }

    public class ListerThings
    {
        private readonly List<Thing> things = new List<Thing>();
        public List<Thing> AllThings => things;
        public void Add(Thing t) { if (!things.Contains(t)) things.Add(t); }
        public void Remove(Thing t) => things.Remove(t);
        public List<Thing> ThingsOfDef(ThingDef def) => things.Where(t => t.def == def).ToList();
        public List<Thing> ThingsInGroup(ThingRequestGroup group) => things.Where(t => ThingRequest.ForGroup(group).Accepts(t)).ToList();
        public List<Thing> ThingsMatchingFilter(ThingFilter filter) => things.Where(filter.Allows).ToList();
    }

    public struct ThingRequest
    {
        public ThingRequestGroup group;
        public ThingDef singleDef;
        public static ThingRequest ForGroup(ThingRequestGroup group) => new ThingRequest { group = group };
        public static ThingRequest ForDef(ThingDef def) => new ThingRequest { singleDef = def };
        public bool Accepts(Thing t)
        {
            if (singleDef != null) return t.def == singleDef;
            // Only these groups match anything here, and every other group accepts nothing, unlike
            // the game.
            switch (group)
            {
                case ThingRequestGroup.Everything: return true;
                case ThingRequestGroup.HaulableAlways: return t.def.alwaysHaulable;
                case ThingRequestGroup.Corpse: return t is Corpse;
                case ThingRequestGroup.Pawn: return t is Pawn;
                case ThingRequestGroup.Bed: return t is Building_Bed;
                default: return false;
            }
        }
    }

    public class MapPawns
    {
        private readonly Map map;
        private readonly List<Pawn> pawnsSpawned = new List<Pawn>();
        public MapPawns(Map map) { this.map = map; }
        public List<Pawn> AllPawnsSpawned => pawnsSpawned;
        public List<Pawn> FreeColonistsSpawned => pawnsSpawned.Where(p => p.IsColonist && !p.Dead).ToList();
        public void RegisterPawn(Pawn p) { if (!pawnsSpawned.Contains(p)) pawnsSpawned.Add(p); }
        public void DeRegisterPawn(Pawn p) => pawnsSpawned.Remove(p);
    }

    public class ThingGrid
    {
        private readonly Map map;
        public ThingGrid(Map map) { this.map = map; }
        public IEnumerable<Thing> ThingsAt(IntVec3 c) => map.listerThings.AllThings.Where(t => t.Spawned && (t.Position == c || (t.def.size.x * t.def.size.z > 1 && t.OccupiedRect().Contains(c)))).ToList();
    }

    public class MoteCounter
    {
        /// <summary>
        /// Always false here; the game reports saturation once low-priority motes pass a limit.
        /// </summary>
        public bool SaturatedLowPriority => false;
    }

    public class ResourceCounter
    {
        private readonly Map map;
        public readonly Dictionary<ThingDef, int> AllCountedAmounts = new Dictionary<ThingDef, int>();
        public ResourceCounter(Map map) { this.map = map; }
        public void UpdateResourceCounts()
        {
            AllCountedAmounts.Clear();
            foreach (Thing t in map.listerThings.AllThings.Where(t => t.def.alwaysHaulable && t.IsInValidStorage()))
                AllCountedAmounts[t.def] = (AllCountedAmounts.TryGetValue(t.def, out int n) ? n : 0) + t.stackCount;
        }
    }

    public class Area
    {
        public Map map;
        private readonly HashSet<IntVec3> cells = new HashSet<IntVec3>();
        public Area(Map map) { this.map = map; }
        public bool this[IntVec3 c] { get => cells.Contains(c); set { if (value) cells.Add(c); else cells.Remove(c); } }
        public int TrueCount => cells.Count;
        public IEnumerable<IntVec3> ActiveCells => cells;
        public void ExposeData()
        {
            List<IntVec3> list = cells.ToList();
            Scribe_Collections.Look(ref list, "homeCells", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars && list != null) foreach (IntVec3 c in list) cells.Add(c);
        }
    }

    public class Area_Home : Area { public Area_Home(Map map) : base(map) { } }

    public class AreaManager
    {
        public Area_Home Home;
        public AreaManager(Map map) { Home = new Area_Home(map); }
    }

    public interface IHaulDestination
    {
        bool Accepts(Thing t);
    }

    public abstract class Zone : IExposable
    {
        public Map map;
        public List<IntVec3> cells = new List<IntVec3>();
        public virtual void ExposeData() => Scribe_Collections.Look(ref cells, "cells", LookMode.Value);
    }

    public class ZoneManager
    {
        private readonly Map map;
        public List<Zone> zones = new List<Zone>();
        public ZoneManager(Map map) { this.map = map; }
        public List<Zone> AllZones => zones;
        public void RegisterZone(Zone zone) { zone.map = map; zones.Add(zone); }
        public Zone ZoneAt(IntVec3 c) => zones.FirstOrDefault(z => z.cells.Contains(c));
    }

    public static class GenTypes
    {
        public static IEnumerable<Type> AllTypes => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } });
        public static IEnumerable<Type> AllSubclassesNonAbstract(Type baseType) => AllTypes.Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && t != baseType).ToList();
        public static Type GetTypeInAnyAssembly(string name) => AllTypes.FirstOrDefault(t => t.Name == name || t.FullName == name);
    }

    public static class GenLocalDate
    {
        /// <summary>
        /// These ignore the map and use a zero longitude offset, while the game shifts local time
        /// by the longitude of the map's tile.
        /// </summary>
        public static int HourOfDay(Map map) => GenDate.HourOfDay(Find.TickManager.TicksAbs, 0f);
        public static int DayTick(Map map) => Find.TickManager.TicksAbs % GenDate.TicksPerDay;
        public static int DayOfYear(Map map) => Find.TickManager.TicksAbs / GenDate.TicksPerDay % 60;
        public static int Year(Map map) => 5500 + Find.TickManager.TicksAbs / (GenDate.TicksPerDay * 60);
    }

    public static class FogUtility
    {
        /// <summary>
        /// Nothing is ever fogged here; the game checks the map's fog grid.
        /// </summary>
        public static bool Fogged(this Thing t) => false;
        public static bool Fogged(this IntVec3 c, Map map) => false;
    }

    public class Selector
    {
        public List<object> selected = new List<object>();
        public IEnumerable<Pawn> SelectedPawns => selected.OfType<Pawn>();
    }
}
