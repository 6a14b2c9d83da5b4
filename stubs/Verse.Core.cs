// Stand-in for the game (Verse): defs, translation, randomness, cells, game and settings plumbing. Plain work only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Simple imitations of the core game types. They cover the def registry, logging, randomness,
    /// translation and string formatting, cells, rotations and ranges, game time, the global game
    /// lookups and mod settings. State lives in static lists and dictionaries, and the logic is
    /// plain arithmetic. Map pathing, local time by longitude and random seeding are not modeled.
    /// </summary>
    public interface IExposable { void ExposeData(); }
    public interface ILoadReferenceable { string GetUniqueLoadID(); }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public class Def
    {
        public string defName = "UnnamedDef";
        public string label;
        public string description;
        public TaggedString LabelCap => label.CapitalizeFirst();
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();
        private static readonly Dictionary<string, T> byName = new Dictionary<string, T>();
        public static IEnumerable<T> AllDefs => defs;
        public static List<T> AllDefsListForReading => defs;
        public static void Add(T def) { if (byName.TryGetValue(def.defName, out T old)) defs.Remove(old); defs.Add(def); byName[def.defName] = def; }
        public static void Clear() { defs.Clear(); byName.Clear(); }
        public static T GetNamedSilentFail(string defName) => defName != null && byName.TryGetValue(defName, out T d) ? d : null;
        public static T GetNamed(string defName, bool errorOnFail = true)
        {
            T d = GetNamedSilentFail(defName);
            if (d == null && errorOnFail) Log.Error("Failed to find " + typeof(T).Name + " named " + defName);
            return d;
        }
    }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static void Message(string text) { Messages.Add(text); Console.WriteLine(text); }
        public static void Warning(string text) { Messages.Add("Warning: " + text); Console.WriteLine("Warning: " + text); }
        public static void Error(string text) { Messages.Add("Error: " + text); Console.WriteLine("Error: " + text); }
    }

    public static class Rand
    {
        /// <summary>
        /// This is an unseeded System.Random. The game's Rand is seeded and supports pushing and
        /// popping its state, so its results can repeat for a given seed.
        /// </summary>
        public static System.Random random = new System.Random();
        public static float Value => (float)random.NextDouble();
        public static bool Bool => random.Next(2) == 0;
        public static bool Chance(float chance) => chance >= 1f || (chance > 0f && Value < chance);
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
        public static int RangeInclusive(int min, int max) => max <= min ? min : random.Next(min, max + 1);
    }

    public struct NamedArgument
    {
        public object arg;
        public string label;
        public NamedArgument(object arg, string label) { this.arg = arg; this.label = label; }
        public static implicit operator NamedArgument(string value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(int value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(float value) => new NamedArgument(value, null);
        public static implicit operator NamedArgument(TaggedString value) => new NamedArgument(value.RawText, null);
        public override string ToString() => arg is Thing t ? t.LabelShortCap.ToString() : arg?.ToString() ?? "";
    }

    public struct TaggedString : IComparable<TaggedString>, IComparable
    {
        private string rawText;
        public TaggedString(string text) { rawText = text; }
        public string RawText => rawText ?? "";
        public static TaggedString Empty => new TaggedString("");
        public string Resolve() => Regex.Replace(RawText, "</?[a-zA-Z_]+>", "");
        public TaggedString CapitalizeFirst() => new TaggedString(RawText.CapitalizeFirst());
        public bool NullOrEmpty() => string.IsNullOrEmpty(rawText);
        public static implicit operator string(TaggedString s) => s.Resolve();
        public static implicit operator TaggedString(string s) => new TaggedString(s);
        public static TaggedString operator +(TaggedString a, string b) => new TaggedString(a.RawText + b);
        public static TaggedString operator +(string a, TaggedString b) => new TaggedString(a + b.RawText);
        public static TaggedString operator +(TaggedString a, TaggedString b) => new TaggedString(a.RawText + b.RawText);
        public override string ToString() => Resolve();
        public int CompareTo(TaggedString other) => string.CompareOrdinal(Resolve(), other.Resolve());
        public int CompareTo(object obj) => obj is TaggedString t ? CompareTo(t) : 1;
    }

    /// <summary>Keyed strings loaded from Languages/*/Keyed; a missing key shows raw.</summary>
    public static class LanguageDatabase
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
        public static bool HasKey(string key) => keyed.ContainsKey(key);
    }

    public static class Translator
    {
        public static TaggedString Translate(this string key) => new TaggedString(TranslateSimple(key));
        public static string TranslateSimple(this string key) => key != null && LanguageDatabase.keyed.TryGetValue(key, out string v) ? v : key;
        public static bool CanTranslate(this string key) => LanguageDatabase.HasKey(key);
        public static TaggedString Translate(this string key, params NamedArgument[] args) => TranslateSimple(key).Formatted(args);
        public static TaggedString Formatted(this string text, params NamedArgument[] args)
        {
            string result = text ?? "";
            for (int i = 0; i < args.Length; i++)
            {
                result = result.Replace("{" + i + "}", args[i].ToString());
                if (args[i].label != null)
                    result = Regex.Replace(result, "\\{" + args[i].label + "(_[a-zA-Z]+)?\\}", args[i].ToString());
            }
            return new TaggedString(result);
        }
        public static TaggedString Formatted(this TaggedString text, params NamedArgument[] args) => text.RawText.Formatted(args);
        public static NamedArgument Named(this object arg, string label) => new NamedArgument(arg, label);
    }

    public static class GenText
    {
        public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
        public static string CapitalizeFirst(this string s) => string.IsNullOrEmpty(s) ? s ?? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        public static string ToStringSafe<T>(this T obj) => obj == null ? "null" : obj.ToString();
        public static string ToStringPercent(this float f) => Mathf.RoundToInt(f * 100f) + "%";
        public static string ToStringTicksToPeriod(this int ticks)
        {
            if (ticks >= GenDate.TicksPerDay) return (ticks / (float)GenDate.TicksPerDay).ToString("0.#") + " days";
            return (ticks / (float)GenDate.TicksPerHour).ToString("0.#") + " hours";
        }
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IList<T> list) => list == null || list.Count == 0;
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.random.Next(list.Count)];
        }
        public static bool TryRandomElement<T>(this IEnumerable<T> source, out T result)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            result = list.Count == 0 ? default : list[Rand.random.Next(list.Count)];
            return list.Count > 0;
        }
        public static T RandomElementByWeight<T>(this IEnumerable<T> source, Func<T, float> weight)
        {
            List<T> list = source.ToList();
            float total = list.Sum(x => Math.Max(0f, weight(x)));
            float roll = Rand.Value * total;
            foreach (T item in list)
            {
                float w = Math.Max(0f, weight(item));
                if (w <= 0f) continue;
                if (roll < w) return item;
                roll -= w;
            }
            return list.LastOrDefault(x => weight(x) > 0f);
        }
    }

    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 Invalid => new IntVec3(-1000, -1000, -1000);
        public static IntVec3 Zero => new IntVec3(0, 0, 0);
        public static IntVec3 North => new IntVec3(0, 0, 1);
        public static IntVec3 South => new IntVec3(0, 0, -1);
        public bool IsValid => y >= 0;
        public static IntVec3 FromPolar(float angle, float distance)
        {
            float rad = angle * Mathf.Deg2Rad;
            return new IntVec3(Mathf.RoundToInt(Mathf.Cos(rad) * distance), 0, Mathf.RoundToInt(Mathf.Sin(rad) * distance));
        }
        public Vector3 ToVector3() => new Vector3(x, y, z);
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);
        public Vector3 ToVector3ShiftedWithAltitude(AltitudeLayer layer) => new Vector3(x + 0.5f, Altitudes.AltitudeFor(layer), z + 0.5f);
        public bool InBounds(Map map) => map != null && x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        /// <summary>
        /// Walkable and Standable check only the map bounds in this stub. The game also consults
        /// the map's pathing grid, so here an impassable cell still counts as walkable.
        /// </summary>
        public bool Walkable(Map map) => InBounds(map);
        public bool Standable(Map map) => InBounds(map);
        public float DistanceTo(IntVec3 o) => Mathf.Sqrt((x - o.x) * (x - o.x) + (z - o.z) * (z - o.z));
        public int DistanceToSquared(IntVec3 o) => (x - o.x) * (x - o.x) + (z - o.z) * (z - o.z);
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(IntVec3 a, IntVec3 b) => a.Equals(b);
        public static bool operator !=(IntVec3 a, IntVec3 b) => !a.Equals(b);
        public bool Equals(IntVec3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is IntVec3 v && Equals(v);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x}, {y}, {z})";
        public static IntVec3 FromString(string s)
        {
            string[] p = s.Trim('(', ')', ' ').Split(',');
            return new IntVec3(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
        }
    }

    public static class Vector3Utility
    {
        public static IntVec3 ToIntVec3(this Vector3 v) => new IntVec3(Mathf.FloorToInt(v.x), 0, Mathf.FloorToInt(v.z));
    }

    public struct Rot4 : IEquatable<Rot4>
    {
        private byte rotInt;
        public Rot4(int rot) { rotInt = (byte)(((rot % 4) + 4) % 4); }
        public static Rot4 North => new Rot4(0);
        public static Rot4 East => new Rot4(1);
        public static Rot4 South => new Rot4(2);
        public static Rot4 West => new Rot4(3);
        public static Rot4 Invalid => new Rot4 { rotInt = 200 };
        public bool IsValid => rotInt < 4;
        public int AsInt { get => rotInt; set => rotInt = (byte)(((value % 4) + 4) % 4); }
        public bool IsHorizontal => rotInt == 1 || rotInt == 3;
        public Rot4 Opposite => new Rot4(rotInt + 2);
        public float AsAngle => rotInt * 90f;
        public static Rot4 FromAngleFlat(float angle)
        {
            angle = ((angle % 360f) + 360f) % 360f;
            return angle < 45f || angle >= 315f ? North : angle < 135f ? East : angle < 225f ? South : West;
        }
        public IntVec3 FacingCell => rotInt switch { 0 => new IntVec3(0, 0, 1), 1 => new IntVec3(1, 0, 0), 2 => new IntVec3(0, 0, -1), _ => new IntVec3(-1, 0, 0) };
        public static bool operator ==(Rot4 a, Rot4 b) => a.rotInt == b.rotInt;
        public static bool operator !=(Rot4 a, Rot4 b) => a.rotInt != b.rotInt;
        public bool Equals(Rot4 o) => rotInt == o.rotInt;
        public override bool Equals(object o) => o is Rot4 r && Equals(r);
        public override int GetHashCode() => rotInt;
        public override string ToString() => rotInt.ToString();
    }

    public struct CellRect
    {
        public int minX, minZ, maxX, maxZ;
        public CellRect(int minX, int minZ, int width, int height) { this.minX = minX; this.minZ = minZ; maxX = minX + width - 1; maxZ = minZ + height - 1; }
        public bool Contains(IntVec3 c) => c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
        public IEnumerable<IntVec3> Cells { get { for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++) yield return new IntVec3(x, 0, z); } }
    }

    public struct FloatRange
    {
        public float min, max;
        public FloatRange(float min, float max) { this.min = min; this.max = max; }
        public float Average => (min + max) / 2f;
        public float RandomInRange => Rand.Range(min, max);
        public float LerpThroughRange(float t) => Mathf.Lerp(min, max, t);
    }

    public struct IntRange
    {
        public int min, max;
        public IntRange(int min, int max) { this.min = min; this.max = max; }
        public int RandomInRange => Rand.RangeInclusive(min, max);
    }

    public enum AltitudeLayer { Terrain, Floor, Filth, Building, LayingPawn, Pawn, PawnState, MoteOverhead, MetaOverlays }

    public static class Altitudes
    {
        public static float AltitudeFor(this AltitudeLayer layer) => (int)layer * 0.385f;
    }

    public static class GenMath
    {
        public static float InverseParabola(float x) => 4f * x * (1f - x);
    }

    public static class GenDate
    {
        public const int TicksPerHour = 2500;
        public const int TicksPerDay = 60000;
        /// <summary>
        /// Both hour methods ignore longitude in this stub. The game shifts the hour by the given
        /// longitude to give local time.
        /// </summary>
        public static int HourOfDay(long absTicks, float longitude) => (int)(absTicks % TicksPerDay / TicksPerHour);
        public static float HourFloat(long absTicks, float longitude) => absTicks % TicksPerDay / (float)TicksPerHour;
        public static int DaysPassed => Find.TickManager.TicksGame / TicksPerDay;
    }

    public class TickManager
    {
        public int ticksGame;
        public int TicksGame => ticksGame;
        /// <summary>
        /// TicksAbs equals TicksGame in this stub. In the game it also adds the absolute tick at
        /// which the game started.
        /// </summary>
        public int TicksAbs => ticksGame;
    }

    public static class Current
    {
        public static Game Game;
        public static ProgramState ProgramState = ProgramState.Playing;
    }

    public enum ProgramState { Entry, MapInitializing, Playing }

    public static class Find
    {
        public static Game Game => Current.Game;
        public static TickManager TickManager => Current.Game?.tickManager;
        public static Map CurrentMap => Current.Game?.CurrentMap;
        public static List<Map> Maps => Current.Game?.Maps;
        public static WindowStack WindowStack => Current.Game?.windowStack;
        public static LetterStack LetterStack => Current.Game?.letterStack;
        public static RimWorld.Planet.WorldPawns WorldPawns => Current.Game?.worldPawns;
        public static RimWorld.StoryWatcher StoryWatcher => Current.Game?.storyWatcher;
        public static RimWorld.FactionManager FactionManager => Current.Game?.factionManager;
        public static UniqueIDsManager UniqueIDsManager => Current.Game?.uniqueIDsManager;
        public static Selector Selector => Current.Game?.selector;
        public static RimWorld.PawnCacheRenderer PawnCacheRenderer { get; } = new RimWorld.PawnCacheRenderer();
    }

    public class UniqueIDsManager
    {
        public int nextThingID = 1;
        public int GetNextThingID() => nextThingID++;
    }

    public abstract class GameComponent : IExposable
    {
        public virtual void GameComponentTick() { }
        public virtual void FinalizeInit() { }
        public virtual void ExposeData() { }
    }

    public class WindowStack
    {
        public readonly List<Window> Windows = new List<Window>();
        public void Add(Window window) { Windows.Add(window); window.PostOpen(); }
        public void TryRemove(Window window) => Windows.Remove(window);
    }

    public abstract class Window
    {
        public bool forcePause, absorbInputAroundWindow, closeOnClickedOutside, doCloseX, doCloseButton;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public virtual void PostOpen() { }
        public abstract void DoWindowContents(Rect inRect);
        public virtual void Close(bool doCloseSound = true) => Find.WindowStack?.TryRemove(this);
    }

    public class ModContentPack
    {
        public string RootDir;
        public string PackageId;
        public string Name;
        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public abstract class ModSettings : IExposable
    {
        public Mod Mod;
        public virtual void ExposeData() { }
        public void Write() => LoadedModManager.WriteModSettings(Mod, this);
    }

    public abstract class Mod
    {
        private ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }
        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = LoadedModManager.ReadModSettings<T>(this);
                modSettings.Mod = this;
            }
            return (T)modSettings;
        }
        public virtual string SettingsCategory() => "";
        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual void WriteSettings() => modSettings?.Write();
    }

    public enum GameFont { Tiny, Small, Medium }

    public static class Text
    {
        public static GameFont Font = GameFont.Small;
        /// <summary>
        /// This is a fixed 22 whatever Text.Font holds. In the game, line height follows the
        /// current font.
        /// </summary>
        public static float LineHeight => 22f;
    }
}
