// Stand-in for the game (Verse): loading a mod folder (About, Defs, Keyed), creating its Mod class, running its
// [StaticConstructorOnStartup] classes, saving mod settings, and the host's own defs that a mod may name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using Verse.AI;

namespace Verse
{
    /// <summary>
    /// Loads one mod folder into static databases: About fields onto a content pack, then the
    /// host's fixed defs, the folder's def XML through the reflection loader, English keyed
    /// strings, and a handle for each Mod subclass found; mod settings round-trip through Scribe as
    /// XML files named after the package id and the settings type.
    /// </summary>
    public static class LoadedModManager
    {
        /// <summary>
        /// Settings files go under the system temp folder here, not under the game's config folder.
        /// </summary>
        public static string SettingsFolder = Path.Combine(Path.GetTempPath(), "ModSettings");
        public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
        public static readonly List<Mod> ModHandles = new List<Mod>();

        private static string SettingsPath(Mod mod, Type settingsType) =>
            Path.Combine(SettingsFolder, "Mod_" + (mod.Content?.PackageId ?? "mod") + "_" + settingsType.Name + ".xml");

        public static T ReadModSettings<T>(Mod mod) where T : ModSettings, new()
        {
            T settings = new T();
            string path = SettingsPath(mod, typeof(T));
            // Settings always load through ExposeData; with no file yet, from an empty block.
            Scribe.LoadFromXml(settings, File.Exists(path) ? XElement.Load(path) : new XElement("SettingsBlock"));
            return settings;
        }

        public static void WriteModSettings(Mod mod, ModSettings settings)
        {
            Directory.CreateDirectory(SettingsFolder);
            Scribe.SaveToFile(settings, SettingsPath(mod, settings.GetType()), "SettingsBlock");
        }

        /// <summary>Loads a mod folder as the game does: About, host defs, Defs/*.xml, English Keyed strings, then the Mod class.</summary>
        public static ModContentPack LoadMod(string rootDir)
        {
            ModContentPack pack = new ModContentPack(rootDir);
            XElement about = XElement.Load(Path.Combine(rootDir, "About", "About.xml"));
            pack.Name = about.Element("name")?.Value;
            pack.PackageId = about.Element("packageId")?.Value;
            RunningMods.Add(pack);
            HostDefs.Load();
            DirectXmlLoader.LoadDefs(Path.Combine(rootDir, "Defs"));
            DirectXmlLoader.LoadKeyed(Path.Combine(rootDir, "Languages", "English", "Keyed"));
            // Every non-abstract Mod subclass in any loaded assembly gets this pack, and each call
            // adds them again; the game makes handles only for the classes in each mod's own
            // assemblies.
            foreach (Type type in GenTypes.AllSubclassesNonAbstract(typeof(Mod)))
                ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
            return pack;
        }

        public static T GetMod<T>() where T : Mod => ModHandles.OfType<T>().FirstOrDefault();
    }

    public static class StaticConstructorOnStartupUtility
    {
        public static void CallAll()
        {
            foreach (Type type in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        }
    }

    /// <summary>Reads def XML into DefDatabase: element name or Class= picks the type, fields are set by reflection, def references resolved after all are read.</summary>
    public static class DirectXmlLoader
    {
        private static readonly List<Action> crossRefs = new List<Action>();

        /// <summary>
        /// Only plain nodes are read: there is no Abstract, ParentName or Name inheritance and no
        /// patching, all of which the game applies before building defs.
        /// </summary>
        public static void LoadDefs(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
                foreach (XElement node in XElement.Load(file).Elements())
                {
                    Type type = GenTypes.GetTypeInAnyAssembly(node.Attribute("Class")?.Value ?? node.Name.LocalName);
                    Def def = (Def)ObjectFromXml(node, type);
                    Register(def);
                }
            foreach (Action a in crossRefs) a();
            crossRefs.Clear();
        }

        public static void LoadKeyed(string folder)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.xml"))
                foreach (XElement node in XElement.Load(file).Elements())
                    LanguageDatabase.keyed[node.Name.LocalName] = node.Value.Replace("\\n", "\n");
        }

        /// <summary>A def is listed under its own class and every def class above it.</summary>
        public static void Register(Def def)
        {
            for (Type t = def.GetType(); t != typeof(Def); t = t.BaseType)
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Add").Invoke(null, new object[] { def });
        }

        private static object ObjectFromXml(XElement node, Type type)
        {
            string className = node.Attribute("Class")?.Value;
            if (className != null) type = GenTypes.GetTypeInAnyAssembly(className) ?? throw new InvalidOperationException("No class " + className);
            if (type == typeof(string)) return node.Value;
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(node.Value.Trim());
            if (type.IsPrimitive || type.IsEnum) return Scribe.FromText(node.Value.Trim(), type);
            if (type == typeof(FloatRange) || type == typeof(IntRange))
            {
                string[] p = node.Value.Split('~');
                return type == typeof(FloatRange)
                    ? (object)new FloatRange(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[p.Length - 1], CultureInfo.InvariantCulture))
                    : new IntRange(int.Parse(p[0]), int.Parse(p[p.Length - 1]));
            }
            if (type == typeof(IntVec2))
            {
                string[] p = node.Value.Trim('(', ')').Split(',');
                return new IntVec2(int.Parse(p[0]), int.Parse(p[1]));
            }
            object obj = Activator.CreateInstance(type);
            foreach (XElement child in node.Elements())
            {
                FieldInfo field = type.GetField(child.Name.LocalName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // An unknown field throws here, while the game logs an XML error and goes on.
                if (field == null) throw new InvalidOperationException(type.Name + " has no field " + child.Name.LocalName);
                SetField(obj, field, child);
            }
            return obj;
        }

        private static void SetField(object obj, FieldInfo field, XElement node)
        {
            Type ft = field.FieldType;
            if (typeof(Def).IsAssignableFrom(ft))
            {
                string name = node.Value.Trim();
                // A missing def throws here; the game logs a failed cross-reference instead.
                crossRefs.Add(() => field.SetValue(obj, DefDatabaseUtility.GetDef(ft, name) ?? throw new InvalidOperationException("No " + ft.Name + " named " + name)));
            }
            else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type itemType = ft.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(ft);
                field.SetValue(obj, list);
                foreach (XElement li in node.Elements("li"))
                {
                    if (typeof(Def).IsAssignableFrom(itemType))
                    {
                        string name = li.Value.Trim();
                        int index = list.Add(null);
                        crossRefs.Add(() => list[index] = DefDatabaseUtility.GetDef(itemType, name));
                    }
                    else list.Add(ObjectFromXml(li, itemType));
                }
            }
            else field.SetValue(obj, ObjectFromXml(node, ft));
        }
    }

    /// <summary>The game's own defs that the mod names: the host supplies them, not the mod's Defs/.</summary>
    public static class HostDefs
    {
        private static bool loaded;

        private static T Add<T>(T def) where T : Def
        {
            DirectXmlLoader.Register(def);
            return def;
        }

        /// <summary>
        /// Only these defs, with just the fields set here, stand in for the game's core data; every
        /// other field on them keeps its default, and the keyed strings are fixed English text.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (string n in new[] { "NeutralEvent", "NegativeEvent", "PositiveEvent", "RejectInput" })
            {
                Add(new MessageTypeDef { defName = n });
                Add(new LetterDef { defName = n });
            }
            Add(new FactionDef { defName = "PlayerColony", label = "colony", isPlayer = true });
            Add(new FactionDef { defName = "Pirate", label = "pirates" });
            foreach (string n in new[] { "Psychopath", "Bloodlust", "Kind" }) Add(new TraitDef { defName = n, label = n.ToLowerInvariant() });
            Add(new PawnRelationDef { defName = "Spouse", label = "spouse", reflexive = true });
            Add(new PawnRelationDef { defName = "Fiance", label = "fiance", reflexive = true });
            Add(new PawnRelationDef { defName = "Lover", label = "lover", reflexive = true });
            Add(new PawnRelationDef { defName = "ExSpouse", label = "ex-spouse", reflexive = true });
            Add(new PawnRelationDef { defName = "ExLover", label = "ex-lover", reflexive = true });
            Add(new ThoughtDef { defName = "SleepDisturbed", label = "sleep disturbed", stages = { new ThoughtStage { label = "sleep disturbed", baseMoodEffect = -1f } } });
            Add(new InspirationDef { defName = "Inspired_Creativity", label = "inspired creativity", description = "Inspired to create." });
            Add(new DutyDef { defName = "Idle" });
            Add(new PsychicRitualRoleDef { defName = "Invoker", label = "invoker", minCount = 1, maxCount = 1 });
            Add(new PsychicRitualRoleDef { defName = "Chanter", label = "chanter", minCount = 0, maxCount = 6 });
            foreach (var pair in new Dictionary<string, string>
            {
                ["NoPath"] = "no path", ["Reserved"] = "reserved", ["Unknown"] = "unknown", ["ReportSleeping"] = "sleeping.", ["ReportLayingDown"] = "laying down.",
                ["CorpseLabel"] = "corpse of {0}", ["PrioritizeGeneric"] = "Prioritize {0}", ["PsychicRitualBegin"] = "Begin",
                ["PsychicRitualCanceled"] = "{0} canceled", ["PsychicRitualNeedsMoreParticipants"] = "{0}: at least {1} needed",
                ["PsychicRitualExpectedDuration"] = "Expected duration: {0} hours", ["PsychicRitualRequiredOffering"] = "required offering",
                ["PsychicRitualOfferingsInsufficient"] = "Not enough offering in reach: {0} needed, {1} found",
                ["PsychicRitualToil_GatherOfferings_JobReport"] = "gathering offerings.",
                ["PsychicRitualToil_GatherOfferings_OfferingUnavailable"] = "{PAWN_labelShort} cannot gather {1}."
            })
                LanguageDatabase.keyed[pair.Key] = pair.Value;
            Add(new JobDef { defName = "TakeCountToInventory", driverClass = typeof(JobDriver_TakeToInventory), reportString = "taking" });
            Add(new JobDef { defName = "HaulToCell", driverClass = typeof(JobDriver_Goto), reportString = "hauling" });
            Add(new JobDef { defName = "LayDown", driverClass = typeof(JobDriver_LayDown), reportString = "laying down" });
            Add(new JobDef { defName = "Goto", driverClass = typeof(JobDriver_Goto), reportString = "going" });
            Add(new EffecterDef { defName = "MonolithStage2" });
            Add(new BodyDef { defName = "Human" });
            Add(new BodyDef { defName = "QuadrupedAnimal" });
            Add(new ThingDef { defName = "Bioferrite", label = "bioferrite", category = ThingCategory.Item, stackLimit = 500, alwaysHaulable = true, thingClass = typeof(ThingWithComps) });
            Add(new ThingDef { defName = "Filth_Blood", label = "blood", category = ThingCategory.Filth, thingClass = typeof(Filth), altitudeLayer = AltitudeLayer.Filth });
            Add(new ThingDef { defName = "Bed", label = "bed", category = ThingCategory.Building, thingClass = typeof(Building_Bed), size = new IntVec2(1, 2), building = new BuildingProperties { bed_pawnDrawOffset = -0.2f } });
            Add(new ThingDef { defName = "Apparel_Parka", label = "parka", category = ThingCategory.Item, thingClass = typeof(Apparel), comps = { typeof(CompQuality), typeof(CompColorable) } });
            AddRace("Human", "human", true, 1f, "Colonist", "Pirate");
            AddRace("Neanderthal", "neanderthal", true, 1f, "NeanderthalColonist");
            foreach (string n in new[] { "Chinchilla", "Hare", "Snowhare", "Cat", "LabradorRetriever", "Husky", "Muffalo" })
                AddRace(n, n.ToLowerInvariant(), false, n == "Muffalo" ? 2.4f : 0.3f, n);
        }

        private static void AddRace(string defName, string label, bool humanlike, float bodySize, params string[] kinds)
        {
            ThingDef corpse = Add(new ThingDef { defName = "Corpse_" + defName, label = label + " corpse", thingClass = typeof(Corpse), category = ThingCategory.Item });
            ThingDef race = Add(new ThingDef
            {
                defName = defName, label = label, thingClass = typeof(Pawn), category = ThingCategory.Pawn, altitudeLayer = AltitudeLayer.Pawn,
                race = new RaceProperties { humanlike = humanlike, baseBodySize = bodySize, corpseDef = corpse, body = DefDatabase<BodyDef>.GetNamed(humanlike ? "Human" : "QuadrupedAnimal") }
            });
            foreach (string kind in kinds) Add(new PawnKindDef { defName = kind, label = humanlike ? "colonist" : label, race = race });
        }
    }
}
