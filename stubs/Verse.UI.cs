// Stand-in for the game (Verse, RimWorld, LudeonTK): windows, listings, float menus, letters, debug actions and drawing.
// Nothing is drawn; buttons, options and sliders take scripted input from the host through ScriptedInput.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LudeonTK;
using Verse;
using RimWorld;
using UnityEngine;
using Verse.AI;
using Verse.AI.Group;

namespace Verse
{
    /// <summary>The host's input: labels to click, slider values by the label drawn above the slider, the mouse cell.</summary>
    public static class ScriptedInput
    {
        public static readonly List<string> clicks = new List<string>();
        public static readonly Dictionary<string, float> sliders = new Dictionary<string, float>();
        public static readonly List<string> drawnLabels = new List<string>();
        public static IntVec3 mouseCell = IntVec3.Invalid;

        public static void Click(string label) => clicks.Add(label);
        public static void SetSlider(string label, float value) => sliders[label] = value;

        /// <summary>Consumes a pending click whose text the drawn label contains.</summary>
        public static bool TakeClick(string label)
        {
            drawnLabels.Add(label);
            string hit = clicks.FirstOrDefault(c => label != null && label.Contains(c));
            if (hit == null) return false;
            clicks.Remove(hit);
            return true;
        }

        /// <summary>Draws every open window once, as a frame of the game's UI does.</summary>
        public static void DrawFrame()
        {
            foreach (Window window in Find.WindowStack.Windows.ToList())
                window.DoWindowContents(new Rect(0f, 0f, window.InitialSize.x, window.InitialSize.y));
        }
    }

    public static class UI
    {
        public static IntVec3 MouseCell() => ScriptedInput.mouseCell;
    }

    public static class Widgets
    {
        /// <summary>
        /// Only records the label; the game's Widgets.Label draws the text.
        /// </summary>
        public static void Label(Rect rect, string label) => ScriptedInput.drawnLabels.Add(label);
        public static bool ButtonText(Rect rect, string label, bool drawBackground = true, bool doMouseoverSound = true, bool active = true) => active && ScriptedInput.TakeClick(label);
    }

    public class Listing_Standard
    {
        private string lastLabel = "";
        public float CurHeight;
        public void Begin(Rect rect) { CurHeight = 0f; }
        public void End() { }
        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            lastLabel = label;
            ScriptedInput.drawnLabels.Add(label);
            CurHeight += Text.LineHeight;
        }
        public void Label(TaggedString label, float maxHeight = -1f, string tooltip = null) => Label(label.Resolve(), maxHeight, tooltip);
        /// <summary>
        /// The game's slider returns the value the user drags to. Here val comes back unchanged
        /// unless a value was set for text contained in the label drawn just before; that value is
        /// used once, removed, and clamped to min..max.
        /// </summary>
        public float Slider(float val, float min, float max)
        {
            CurHeight += Text.LineHeight;
            string key = ScriptedInput.sliders.Keys.FirstOrDefault(k => lastLabel.Contains(k));
            if (key == null) return val;
            float v = ScriptedInput.sliders[key];
            ScriptedInput.sliders.Remove(key);
            return Mathf.Clamp(v, min, max);
        }
        public void GapLine(float gapHeight = 12f) => CurHeight += gapHeight;
        public void Gap(float gapHeight = 12f) => CurHeight += gapHeight;
        public bool ButtonText(string label, string highlightTag = null, float widthPct = 1f)
        {
            CurHeight += 30f;
            return ScriptedInput.TakeClick(label);
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public bool Disabled => action == null;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
        public void Chosen() => action?.Invoke();
    }

    /// <summary>A menu of options; a scripted click on an option's label chooses it and closes the menu.</summary>
    public class FloatMenu : Window
    {
        public readonly List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }
        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption option in options)
            {
                if (!option.Disabled && ScriptedInput.TakeClick(option.Label))
                {
                    Close();
                    option.Chosen();
                    return;
                }
            }
        }
    }

    public class LetterStack
    {
        public readonly List<Letter> letters = new List<Letter>();
        public static event Action<Letter> Received;
        public void ReceiveLetter(TaggedString label, TaggedString text, LetterDef textLetterDef, LookTargets lookTargets = null)
        {
            Letter letter = new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets };
            letters.Add(letter);
            Received?.Invoke(letter);
        }
    }

    public class MaterialRequest
    {
        public Texture mainTex;
        public Shader shader;
        public Color color;
        public MaterialRequest(Texture tex, Shader shader, Color color) { mainTex = tex; this.shader = shader; this.color = color; }
    }

    public static class MaterialPool
    {
        /// <summary>One material per texture (or path), shader and colour, kept for the life of the process.</summary>
        public static readonly Dictionary<(object, string, Color), Material> pool = new Dictionary<(object, string, Color), Material>();
        public static Material MatFrom(MaterialRequest req) => Pooled(req.mainTex, req.shader, req.color);
        /// <summary>
        /// The path serves only as the pool key, so the material gets no main texture, unlike the
        /// game, which loads the texture found at that path.
        /// </summary>
        public static Material MatFrom(string texPath, Shader shader, Color color) => Pooled(texPath, shader, color);
        private static Material Pooled(object texOrPath, Shader shader, Color color)
        {
            var key = (texOrPath, shader?.name, color);
            if (!pool.TryGetValue(key, out Material mat))
                pool[key] = mat = new Material(shader) { mainTexture = texOrPath as Texture, color = color };
            return mat;
        }
    }

    public static class ShaderDatabase
    {
        public static Shader Transparent => Shader.Find("Transparent");
        public static Shader MoteGlow => Shader.Find("MoteGlow");
    }

    public static class MeshPool
    {
        public static Mesh plane10 = new Mesh();
        public static Mesh plane05 = new Mesh();
        /// <summary>
        /// Size and flip are ignored and each call gives a new empty mesh, while the game hands
        /// back a plane of the given size, cached per size.
        /// </summary>
        public static Mesh GridPlane(Vector2 size, bool flip = false) => new Mesh();
        public static Mesh GridPlaneFlip(Vector2 size) => new Mesh();
    }

    /// <summary>
    /// Get ignores reportFailure and logs nothing; any T other than Texture2D gives null.
    /// </summary>
    public static class ContentFinder<T> where T : class
    {
        /// <summary>No textures ship with the stand-in: every path gives a blank placeholder.</summary>
        public static T Get(string itemPath, bool reportFailure = true) => typeof(T) == typeof(Texture2D) ? new Texture2D(4, 4) as T : null;
    }
}

namespace RimWorld
{
    public class FloatMenuContext
    {
        public List<Pawn> allSelectedPawns = new List<Pawn>();
        public IntVec3 clickedCell;
        public Pawn FirstSelectedPawn => allSelectedPawns.FirstOrDefault();
        public bool IsMultiselect => allSelectedPawns.Count > 1;
    }

    public abstract class FloatMenuOptionProvider
    {
        protected abstract bool Drafted { get; }
        protected abstract bool Undrafted { get; }
        protected abstract bool Multiselect { get; }
        protected virtual bool RequiresManipulation => false;
        /// <summary>
        /// The selected pawns' drafted state and RequiresManipulation are not checked here. A
        /// provider passes if it allows either state, whereas the game matches its flags against
        /// whether the pawns are drafted.
        /// </summary>
        public bool Applies(FloatMenuContext context) => (Multiselect || !context.IsMultiselect) && (Drafted || Undrafted);
        protected virtual FloatMenuOption GetSingleOptionFor(Thing clickedThing, FloatMenuContext context) => null;
        public virtual IEnumerable<FloatMenuOption> GetOptionsFor(Pawn clickedPawn, FloatMenuContext context) => Enumerable.Empty<FloatMenuOption>();
        public virtual IEnumerable<FloatMenuOption> GetOptionsFor(Thing clickedThing, FloatMenuContext context)
        {
            FloatMenuOption option = GetSingleOptionFor(clickedThing, context);
            if (option != null) yield return option;
            if (clickedThing is Pawn pawn) foreach (FloatMenuOption o in GetOptionsFor(pawn, context)) yield return o;
        }
    }

    public static class FloatMenuUtility
    {
        public static FloatMenuOption DecoratePrioritizedTask(FloatMenuOption option, Pawn pawn, LocalTargetInfo target, string reservedText = "ReservedBy")
        {
            // Only the label changes: pawn, target and reservedText are ignored, while the game's
            // version also reports who has reserved the target.
            if (option.action != null) option.Label = "PrioritizeGeneric".Translate(option.Label).Resolve();
            return option;
        }
    }

    /// <summary>Makes every FloatMenuOptionProvider by reflection and asks each for options on what is at the clicked cell.</summary>
    public static class FloatMenuMakerMap
    {
        private static List<FloatMenuOptionProvider> providers;
        public static List<FloatMenuOption> GetOptions(List<Pawn> selectedPawns, IntVec3 clickedCell)
        {
            providers ??= GenTypes.AllSubclassesNonAbstract(typeof(FloatMenuOptionProvider)).Select(t => (FloatMenuOptionProvider)Activator.CreateInstance(t)).ToList();
            FloatMenuContext context = new FloatMenuContext { allSelectedPawns = selectedPawns, clickedCell = clickedCell };
            Map map = selectedPawns.FirstOrDefault()?.Map;
            List<FloatMenuOption> options = new List<FloatMenuOption>();
            if (map == null) return options;
            foreach (FloatMenuOptionProvider provider in providers.Where(p => p.Applies(context)))
                foreach (Thing thing in map.thingGrid.ThingsAt(clickedCell))
                    options.AddRange(provider.GetOptionsFor(thing, context));
            return options;
        }

        public static FloatMenu OpenMenu(List<Pawn> selectedPawns, IntVec3 clickedCell)
        {
            FloatMenu menu = new FloatMenu(GetOptions(selectedPawns, clickedCell));
            Find.WindowStack.Add(menu);
            return menu;
        }
    }

    /// <summary>The game's begin-ritual dialog: roles are assigned from the pool; start refuses while the def lists blocking issues.</summary>
    public class Dialog_BeginPsychicRitual : Window
    {
        protected PsychicRitualDef_InvocationCircle def;
        protected PsychicRitualCandidatePool candidatePool;
        protected PsychicRitualRoleAssignments assignments;
        protected Map map;
        public PsychicRitual startedRitual;

        public Dialog_BeginPsychicRitual(PsychicRitualDef_InvocationCircle def, PsychicRitualCandidatePool candidatePool, PsychicRitualRoleAssignments assignments, Map map)
        {
            this.def = def;
            this.candidatePool = candidatePool;
            this.assignments = assignments;
            this.map = map;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label(def.LabelCap);
            DoExtraContents(listing);
            foreach (PsychicRitualRoleDef role in def.Roles)
            {
                string assigned = string.Join(", ", assignments.AssignedPawns(role).Select(p => p.LabelShortCap.Resolve()));
                if (listing.ButtonText(role.LabelCap + ": " + assigned))
                {
                    Find.WindowStack.Add(new FloatMenu(candidatePool.AllCandidatePawns
                        .Where(p => !candidatePool.NonAssignablePawns.Contains(p) && assignments.RoleForPawn(p) != role)
                        .Select(p => new FloatMenuOption(p.LabelShortCap, () => assignments.TryAssign(p, role))).ToList()));
                }
            }
            listing.Label(def.TimeAndOfferingLabel());
            listing.Label(def.OutcomeDescription(new FloatRange(0f, 1f), "", assignments));
            if (listing.ButtonText("PsychicRitualBegin".Translate()))
                TryStart();
            listing.End();
        }

        protected virtual void DoExtraContents(Listing_Standard listing) { }

        private void TryStart()
        {
            string issue = def.BlockingIssues(assignments, map).FirstOrDefault();
            if (issue != null)
            {
                Messages.Message(issue, MessageTypeDefOf.RejectInput, false);
                return;
            }
            startedRitual = PsychicRitual.Begin(def, assignments, map);
            Close();
        }
    }
}

namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap, ToolMapForPawns }

    [Flags]
    public enum AllowedGameStates { Invalid = 0, Entry = 1, Playing = 2, WorldRenderedNow = 4, IsCurrentlyOnMap = 8, HasGameCondition = 16, PlayingOnMap = Playing | IsCurrentlyOnMap }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category, name;
        public DebugActionType actionType;
        public AllowedGameStates allowedGameStates = AllowedGameStates.Playing;
        public bool requiresAnomaly;
        public DebugActionAttribute(string category = null, string name = null) { this.category = category; this.name = name; }
    }

    /// <summary>The debug menu: finds every [DebugAction] by reflection and runs it as the game's map tool does.</summary>
    public static class DebugActionsMenu
    {
        public static List<(DebugActionAttribute attr, MethodInfo method)> AllActions(string category) =>
            GenTypes.AllTypes.Where(t => t.Assembly.GetReferencedAssemblies().Any(a => a.Name == "Assembly-CSharp"))
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (attr: m.GetCustomAttribute<DebugActionAttribute>(), method: m))
                .Where(a => a.attr != null && a.attr.category == category && (!a.attr.requiresAnomaly || ModsConfig.AnomalyActive))
                .ToList();

        /// <summary>Runs the named action at a cell: a pawn tool takes each pawn there, a map tool reads UI.MouseCell().</summary>
        public static void Run(string category, string name, IntVec3 cell)
        {
            var action = AllActions(category).First(a => a.attr.name == name);
            ScriptedInput.mouseCell = cell;
            if (action.attr.actionType == DebugActionType.ToolMapForPawns)
                foreach (Pawn pawn in Find.CurrentMap.thingGrid.ThingsAt(cell).OfType<Pawn>().ToList()) action.method.Invoke(null, new object[] { pawn });
            else
                action.method.Invoke(null, null);
        }
    }
}
