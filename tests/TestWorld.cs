// Test helper: loads the mod folder into the stand-in as the game does, and builds a fresh game and map per test.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AnomalyResurrectionRitual;
using RimWorld;
using Verse;
using Verse.AI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnomalyResurrectionRitual.Tests
{
    public static class TestWorld
    {
        private static bool modLoaded;
        public static Map Map => Find.CurrentMap;

        public static string ModRoot
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "About", "About.xml"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static void LoadMod()
        {
            if (modLoaded) return;
            modLoaded = true;
            _ = typeof(AnomalyResurrectionRitualMod).Assembly; // the game has loaded the mod's assembly before its defs
            LoadedModManager.SettingsFolder = Path.Combine(Path.GetTempPath(), "ARR_Tests_" + Guid.NewGuid().ToString("N"));
            LoadedModManager.LoadMod(ModRoot);
            StaticConstructorOnStartupUtility.CallAll();
        }

        /// <summary>A new game with a player and a hostile faction, one 50x50 map, and their components made by reflection.</summary>
        public static Map NewGame()
        {
            LoadMod();
            Game game = new Game();
            Current.Game = game;
            game.factionManager.Add(new Faction { def = DefDatabase<FactionDef>.GetNamed("PlayerColony") });
            game.factionManager.Add(new Faction { def = DefDatabase<FactionDef>.GetNamed("Pirate"), hostileToPlayer = true });
            Map map = new Map();
            game.maps.Add(map);
            game.FillComponents();
            map.FillComponents();
            Messages.Live.Clear();
            SetAnomaly(false);
            return map;
        }

        public static Faction Hostiles => Find.FactionManager.allFactions.First(f => f.hostileToPlayer);

        public static Pawn Spawn(string kind, Faction faction, int x, int z, string nick = null)
        {
            Pawn pawn = PawnGenerator.GeneratePawn(DefDatabase<PawnKindDef>.GetNamed(kind), faction);
            if (nick != null) pawn.Name = new Name("First", nick, "Last");
            GenSpawn.Spawn(pawn, new IntVec3(x, 0, z), Map);
            return pawn;
        }

        public static Pawn Colonist(int x, int z, string nick = null) => Spawn("Colonist", Faction.OfPlayer, x, z, nick);

        public static T Make<T>(string defName, int x, int z, int count = 1) where T : Thing
        {
            Thing thing = ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed(defName));
            thing.stackCount = count;
            GenSpawn.Spawn(thing, new IntVec3(x, 0, z), Map);
            return (T)thing;
        }

        public static Zone_Stockpile Stockpile(int x, int z, int width, int height)
        {
            Zone_Stockpile zone = new Zone_Stockpile();
            zone.cells.AddRange(new CellRect(x, z, width, height).Cells);
            Map.zoneManager.RegisterZone(zone);
            return zone;
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) Current.Game.Tick();
        }

        /// <summary>Puts a colonist to sleep in a bed through the host's lay-down job with sleep forced.</summary>
        public static void Sleep(Pawn pawn, Building_Bed bed)
        {
            Job job = JobMaker.MakeJob(JobDefOf.LayDown, bed);
            job.forceSleep = true;
            pawn.jobs.TryTakeOrderedJob(job);
            Tick(1);
        }

        /// <summary>Paid expansions answer false in the stand-in; only tests turn one on, by reflection.</summary>
        public static void SetAnomaly(bool active) =>
            typeof(ModsConfig).GetProperty(nameof(ModsConfig.AnomalyActive)).SetMethod.Invoke(null, new object[] { active });

        public static object CallPrivate(Type type, string method, params object[] args) =>
            type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
    }
}
