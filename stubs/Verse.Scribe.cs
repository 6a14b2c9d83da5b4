// Stand-in for the game (Verse): the save system. Writes an object graph to XML and reads it back, references resolved after loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace Verse
{
    /// <summary>
    /// Writes an object graph to XML by calling ExposeData in Saving mode under a current node, and
    /// reads it back in three passes. LoadingVars runs from the root and records each object it
    /// builds together with its node. ResolvingCrossRefs and PostLoadInit then call ExposeData
    /// again on every recorded object, with that object's node as the current node.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, ResolvingCrossRefs, PostLoadInit }
    public enum LookMode { Undefined, Value, Deep, Reference, Def }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        internal static XElement curNode;
        internal static readonly List<(IExposable obj, XElement node)> loaded = new List<(IExposable, XElement)>();
        internal static readonly Dictionary<string, ILoadReferenceable> referenceables = new Dictionary<string, ILoadReferenceable>();

        /// <summary>Saves one root object to an XML file.</summary>
        public static void SaveToFile(IExposable root, string path, string rootLabel = "savegame")
        {
            XElement doc = new XElement(rootLabel);
            mode = LoadSaveMode.Saving;
            curNode = doc;
            try { root.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; curNode = null; }
            doc.Save(path);
        }

        /// <summary>Loads a root object from an XML file in the game's three passes: vars, cross references, post-load init.</summary>
        public static void LoadFromFile(IExposable root, string path) => LoadFromXml(root, XElement.Load(path));

        public static void LoadFromXml(IExposable root, XElement doc)
        {
            loaded.Clear();
            referenceables.Clear();
            try
            {
                mode = LoadSaveMode.LoadingVars;
                Expose(root, doc);
                foreach ((IExposable obj, XElement _) in loaded.ToList())
                    if (obj is ILoadReferenceable r && r.GetUniqueLoadID() is string id) referenceables[id] = r;
                foreach (LoadSaveMode pass in new[] { LoadSaveMode.ResolvingCrossRefs, LoadSaveMode.PostLoadInit })
                {
                    mode = pass;
                    foreach ((IExposable obj, XElement node) in loaded.ToList()) Expose(obj, node);
                }
            }
            finally { mode = LoadSaveMode.Inactive; curNode = null; loaded.Clear(); referenceables.Clear(); }
        }

        internal static void Expose(IExposable obj, XElement node)
        {
            XElement parent = curNode;
            curNode = node;
            try { obj.ExposeData(); }
            finally { curNode = parent; }
            if (mode == LoadSaveMode.LoadingVars) loaded.Add((obj, node));
        }

        internal static XElement Child(string label) => curNode?.Element(label);

        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return null;
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                case Vector3 v: return string.Join(",", ToText(v.x), ToText(v.y), ToText(v.z));
                case Rot4 r: return r.AsInt.ToString();
                case IntVec3 c: return c.ToString();
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(IntVec3)) return IntVec3.FromString(text);
            if (type == typeof(Rot4)) return new Rot4(int.Parse(text));
            if (type == typeof(Vector3))
            {
                float[] p = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(p[0], p[1], p[2]);
            }
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(text);
            return Convert.ChangeType(text, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        internal static IExposable MakeDeep(Type declared, XElement node, object[] ctorArgs)
        {
            string className = node.Attribute("Class")?.Value;
            Type type = className != null ? GenTypes.GetTypeInAnyAssembly(className) : declared;
            if (ctorArgs != null && ctorArgs.Length > 0)
            {
                try { return (IExposable)Activator.CreateInstance(type, ctorArgs); }
                catch (MissingMethodException) { }
            }
            return (IExposable)Activator.CreateInstance(type, true);
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (forceSave || !Equals(value, defaultValue)) Scribe.curNode.Add(new XElement(label, Scribe.ToText(value)));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.Child(label);
                value = node == null ? defaultValue : (T)Scribe.FromText(node.Value, typeof(T));
            }
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value != null) Scribe.curNode.Add(new XElement(label, value.defName));
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.Child(label);
                value = node == null ? null : (T)DefDatabaseUtility.GetDef(typeof(T), node.Value);
            }
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T value, string label) where T : class
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (value is ILoadReferenceable r) Scribe.curNode.Add(new XElement(label, r.GetUniqueLoadID()));
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs)
            {
                XElement node = Scribe.Child(label);
                value = node != null && Scribe.referenceables.TryGetValue(node.Value, out ILoadReferenceable r) ? r as T : null;
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T value, string label, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // A null value writes no element here. The game writes an element marked with an
                // IsNull attribute.
                if (value is IExposable exposable)
                {
                    XElement node = new XElement(label);
                    if (value.GetType() != typeof(T)) node.SetAttributeValue("Class", value.GetType().FullName);
                    Scribe.curNode.Add(node);
                    Scribe.Expose(exposable, node);
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.Child(label);
                if (node == null) { value = default; return; }
                IExposable obj = Scribe.MakeDeep(typeof(T), node, ctorArgs);
                Scribe.Expose(obj, node);
                value = (T)obj;
            }
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                XElement node = new XElement(label);
                Scribe.curNode.Add(node);
                foreach (T item in list)
                {
                    XElement li = new XElement("li");
                    node.Add(li);
                    // With LookMode.Undefined, each item falls to the default branch and is
                    // written and read as a plain value. The game instead infers Value, Deep, Def
                    // or Reference from T.
                    switch (lookMode)
                    {
                        case LookMode.Deep:
                            if (item.GetType() != typeof(T)) li.SetAttributeValue("Class", item.GetType().FullName);
                            Scribe.Expose((IExposable)item, li);
                            break;
                        case LookMode.Reference: li.Value = (item as ILoadReferenceable)?.GetUniqueLoadID() ?? "null"; break;
                        case LookMode.Def: li.Value = (item as Def)?.defName ?? "null"; break;
                        default: li.Value = Scribe.ToText(item) ?? ""; break;
                    }
                }
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XElement node = Scribe.Child(label);
                if (node == null) { list = null; return; }
                if (lookMode == LookMode.Reference) { list = new List<T>(); return; }
                list = new List<T>();
                foreach (XElement li in node.Elements("li"))
                {
                    switch (lookMode)
                    {
                        case LookMode.Deep:
                            IExposable obj = Scribe.MakeDeep(typeof(T), li, ctorArgs);
                            Scribe.Expose(obj, li);
                            list.Add((T)obj);
                            break;
                        case LookMode.Def: list.Add((T)(object)DefDatabaseUtility.GetDef(typeof(T), li.Value)); break;
                        default: list.Add((T)Scribe.FromText(li.Value, typeof(T))); break;
                    }
                }
            }
            else if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs && lookMode == LookMode.Reference)
            {
                XElement node = Scribe.Child(label);
                if (node == null) return;
                list = node.Elements("li").Select(li => Scribe.referenceables.TryGetValue(li.Value, out ILoadReferenceable r) ? (T)r : default).ToList();
            }
        }
    }

    public static class DefDatabaseUtility
    {
        public static Def GetDef(Type defType, string defName) =>
            (Def)typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName });
    }
}
