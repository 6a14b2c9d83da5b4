// Stand-in for the game (RimWorld): factions, messages and letters, thoughts and needs, story, relations,
// apparel, beds, storage, rendering hooks and the host's own defs. Plain work only; drawing is a no-op.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld
{
    /// <summary>Paid expansions: the stand-in answers false; nothing here turns them on.</summary>
    public static class ModsConfig
    {
        public static bool AnomalyActive { get; private set; }
        public static bool BiotechActive { get; private set; }
    }

    public class FactionDef : Def { public bool isPlayer; }

    public class Faction : IExposable, ILoadReferenceable
    {
        public FactionDef def;
        public int loadID;
        public bool hostileToPlayer;
        public static Faction OfPlayer => Find.FactionManager?.OfPlayer;
        public bool IsPlayer => def?.isPlayer == true;
        /// <summary>
        /// Hostility here comes from a single flag: a faction with hostileToPlayer set is hostile
        /// to the player and the player to it, and two non-player factions are never hostile to
        /// each other. The game reads faction relations instead.
        /// </summary>
        public bool HostileTo(Faction other) => other != null && other != this && (IsPlayer ? other.hostileToPlayer : other.IsPlayer && hostileToPlayer);
        public string GetUniqueLoadID() => "Faction_" + loadID;
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref loadID, "loadID");
            Scribe_Values.Look(ref hostileToPlayer, "hostileToPlayer");
        }
    }

    public class FactionManager : IExposable
    {
        public List<Faction> allFactions = new List<Faction>();
        public Faction OfPlayer => allFactions.FirstOrDefault(f => f.IsPlayer);
        public void Add(Faction f) { f.loadID = allFactions.Count; allFactions.Add(f); }
        public void ExposeData() => Scribe_Collections.Look(ref allFactions, "allFactions", LookMode.Deep);
    }

    public class MessageTypeDef : Def { }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent => DefDatabase<MessageTypeDef>.GetNamed("NeutralEvent");
        public static MessageTypeDef NegativeEvent => DefDatabase<MessageTypeDef>.GetNamed("NegativeEvent");
        public static MessageTypeDef PositiveEvent => DefDatabase<MessageTypeDef>.GetNamed("PositiveEvent");
        public static MessageTypeDef RejectInput => DefDatabase<MessageTypeDef>.GetNamed("RejectInput");
    }

    public class LookTargets
    {
        public List<TargetInfo> targets = new List<TargetInfo>();
        public static LookTargets Invalid => new LookTargets();
        public static implicit operator LookTargets(Thing t) => new LookTargets { targets = { new TargetInfo(t) } };
        public static implicit operator LookTargets(TargetInfo t) => new LookTargets { targets = { t } };
    }

    public class Message
    {
        public string text;
        public MessageTypeDef def;
        public LookTargets lookTargets;
        public bool historical;
        public override string ToString() => text;
    }

    public static class Messages
    {
        public static readonly List<Message> Live = new List<Message>();
        public static event Action<Message> Sent;
        public static void Message(string text, MessageTypeDef def, bool historical = true) => Message(text, LookTargets.Invalid, def, historical);
        public static void Message(string text, LookTargets lookTargets, MessageTypeDef def, bool historical = true)
        {
            Message msg = new Message { text = text, def = def, lookTargets = lookTargets, historical = historical };
            // Live only grows in this stub, and no message ever expires. The game drops messages
            // after a while. Sent is an event of this stub alone, which the example host uses to
            // print each message.
            Live.Add(msg);
            Sent?.Invoke(msg);
        }
    }

    public class LetterDef : Def { }

    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent => DefDatabase<LetterDef>.GetNamed("PositiveEvent");
        public static LetterDef NeutralEvent => DefDatabase<LetterDef>.GetNamed("NeutralEvent");
    }

    public class Letter
    {
        public string label, text;
        public LetterDef def;
        public LookTargets lookTargets;
    }

    public static class InspirationUtility { }

    public class InspirationDef : Def { }

    public class Inspiration
    {
        public InspirationDef def;
        public string reason;
    }

    public class InspirationHandler
    {
        public Pawn pawn;
        public Inspiration curState;
        public InspirationHandler(Pawn pawn) { this.pawn = pawn; }
        public bool Inspired => curState != null;
        /// <summary>
        /// Any InspirationDef in the database may be picked, whatever the pawn; the game only
        /// offers inspirations that the pawn can have at the moment.
        /// </summary>
        public InspirationDef GetRandomAvailableInspirationDef() => DefDatabase<InspirationDef>.AllDefs.TryRandomElement(out InspirationDef d) ? d : null;
        public bool TryStartInspiration(InspirationDef def, string reason = null, bool sendLetter = true)
        {
            if (Inspired || def == null) return false;
            curState = new Inspiration { def = def, reason = reason };
            if (sendLetter)
                Find.LetterStack.ReceiveLetter(def.LabelCap, (reason ?? "") + def.description, LetterDefOf.PositiveEvent, pawn);
            return true;
        }
    }

    public class Pawn_MindState : IExposable
    {
        public Pawn pawn;
        public PawnDuty duty;
        public InspirationHandler inspirationHandler;
        public Pawn_MindState() { }
        public Pawn_MindState(Pawn pawn) { this.pawn = pawn; inspirationHandler = new InspirationHandler(pawn); }
        public void ExposeData() { }
    }

    public class Pawn_WorkSettings
    {
        public bool initialized;
        public Pawn_WorkSettings(Pawn pawn) { }
        public void EnableAndInitialize() => initialized = true;
    }

    public class Need
    {
        protected Pawn pawn;
        private float curLevel = 0.5f;
        public Need(Pawn pawn) { this.pawn = pawn; }
        public float CurLevel { get => curLevel; set => curLevel = Mathf.Clamp01(value); }
    }

    public class Need_Rest : Need { public Need_Rest(Pawn pawn) : base(pawn) { } }

    public class Need_Mood : Need
    {
        public ThoughtHandler thoughts;
        public Need_Mood(Pawn pawn) : base(pawn) { thoughts = new ThoughtHandler(pawn); }
    }

    public class Pawn_NeedsTracker : IExposable
    {
        public Pawn pawn;
        public Need_Rest rest;
        public Need_Mood mood;
        public Pawn_NeedsTracker() { }
        public Pawn_NeedsTracker(Pawn pawn) { this.pawn = pawn; AddOrRemoveNeedsAsAppropriate(); }
        public void AddOrRemoveNeedsAsAppropriate()
        {
            rest ??= new Need_Rest(pawn);
            if (pawn.RaceProps?.Humanlike == true) mood ??= new Need_Mood(pawn);
        }
        /// <summary>
        /// Saves nothing in this stub: on load, only rest, and mood for humanlike pawns, are
        /// rebuilt, at the 0.5 default level, whereas the game saves each need and its level.
        /// </summary>
        public void ExposeData() { if (Scribe.mode == LoadSaveMode.LoadingVars) AddOrRemoveNeedsAsAppropriate(); }
    }

    public class ThoughtStage
    {
        public string label, description;
        public float baseMoodEffect;
    }

    public class ThoughtDef : Def
    {
        public Type thoughtClass = typeof(Thought_Memory);
        public Type workerClass;
        public HediffDef hediff;
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        public float durationDays = 1f;
        private ThoughtWorker workerInt;
        public ThoughtWorker Worker
        {
            get
            {
                if (workerInt == null && workerClass != null)
                {
                    workerInt = (ThoughtWorker)Activator.CreateInstance(workerClass);
                    workerInt.def = this;
                }
                return workerInt;
            }
        }
        public int DurationTicks => (int)(durationDays * GenDate.TicksPerDay);
    }

    public struct ThoughtState
    {
        private int stageIndex;
        public static ThoughtState Inactive => new ThoughtState { stageIndex = -1 };
        public static ThoughtState ActiveAtStage(int stageIndex) => new ThoughtState { stageIndex = stageIndex };
        public bool Active => stageIndex >= 0;
        public int StageIndex => stageIndex;
    }

    public abstract class ThoughtWorker
    {
        public ThoughtDef def;
        public ThoughtState CurrentState(Pawn p) => CurrentStateInternal(p);
        protected virtual ThoughtState CurrentStateInternal(Pawn p) => ThoughtState.Inactive;
    }

    public abstract class Thought : IExposable
    {
        public Pawn pawn;
        public ThoughtDef def;
        public abstract int CurStageIndex { get; }
        public ThoughtStage CurStage => def.stages.Count > 0 ? def.stages[Mathf.Clamp(CurStageIndex, 0, def.stages.Count - 1)] : null;
        public virtual string Description => CurStage?.description ?? def.description;
        public virtual string LabelCap => (CurStage?.label ?? def.label).CapitalizeFirst();
        public virtual void ExposeData() => Scribe_Defs.Look(ref def, "def");
    }

    public class Thought_Memory : Thought
    {
        public Precept sourcePrecept;
        public int age;
        public int durationTicksOverride = -1;
        public bool permanent;
        public int stageIndex;
        public override int CurStageIndex => stageIndex;
        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref age, "age");
            Scribe_Values.Look(ref durationTicksOverride, "durationTicksOverride", -1);
        }
    }

    public class Thought_Situational : Thought
    {
        public int curStageIndex = -1;
        public override int CurStageIndex => curStageIndex;
        public void RecalculateState() => curStageIndex = def.Worker?.CurrentState(pawn).StageIndex ?? -1;
    }

    public class Precept : Def { }

    public static class ThoughtMaker
    {
        public static Thought_Memory MakeThought(ThoughtDef def, Precept sourcePrecept = null)
        {
            Thought_Memory thought = (Thought_Memory)Activator.CreateInstance(def.thoughtClass);
            thought.def = def;
            thought.sourcePrecept = sourcePrecept;
            return thought;
        }
    }

    public class ThoughtHandler
    {
        public Pawn pawn;
        public MemoryThoughtHandler memories;
        public SituationalThoughtHandler situational;
        public ThoughtHandler(Pawn pawn) { this.pawn = pawn; memories = new MemoryThoughtHandler(pawn); situational = new SituationalThoughtHandler(pawn); }
    }

    public class MemoryThoughtHandler
    {
        public Pawn pawn;
        public List<Thought_Memory> Memories = new List<Thought_Memory>();
        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null, Precept sourcePrecept = null)
        {
            TryGainMemory(ThoughtMaker.MakeThought(def, sourcePrecept), otherPawn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryGainMemory(Thought_Memory newThought, Pawn otherPawn = null)
        {
            newThought.pawn = pawn;
            // Each call adds the thought as a new entry, so a repeated def piles up. The game
            // merges or caps repeated memories by the def's stacking rules.
            Memories.Add(newThought);
        }

        public Thought_Memory GetFirstMemoryOfDef(ThoughtDef def) => Memories.FirstOrDefault(m => m.def == def);
    }

    /// <summary>Situational thoughts: every ThoughtDef with a worker whose state is active for the pawn.</summary>
    public class SituationalThoughtHandler
    {
        public Pawn pawn;
        public SituationalThoughtHandler(Pawn pawn) { this.pawn = pawn; }
        public List<Thought_Situational> AppendSituationalThoughts()
        {
            List<Thought_Situational> result = new List<Thought_Situational>();
            foreach (ThoughtDef def in DefDatabase<ThoughtDef>.AllDefs.Where(d => d.Worker != null))
            {
                ThoughtState state = def.Worker.CurrentState(pawn);
                if (!state.Active) continue;
                Thought_Situational thought = (Thought_Situational)Activator.CreateInstance(def.thoughtClass);
                thought.def = def;
                thought.pawn = pawn;
                thought.curStageIndex = state.StageIndex;
                result.Add(thought);
            }
            return result;
        }
    }

    public class BackstoryDef : Def { public string title; }

    public class TraitDef : Def { }

    public class Trait
    {
        public TraitDef def;
        public int degree;
        public Trait(TraitDef def, int degree = 0) { this.def = def; this.degree = degree; }
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        public bool HasTrait(TraitDef def) => allTraits.Any(t => t.def == def);
        public void GainTrait(Trait trait) { if (!HasTrait(trait.def)) allTraits.Add(trait); }
    }

    public static class TraitDefOf
    {
        public static TraitDef Psychopath => DefDatabase<TraitDef>.GetNamedSilentFail("Psychopath");
        public static TraitDef Bloodlust => DefDatabase<TraitDef>.GetNamedSilentFail("Bloodlust");
        public static TraitDef Kind => DefDatabase<TraitDef>.GetNamedSilentFail("Kind");
    }

    public class Pawn_StoryTracker : IExposable
    {
        public Pawn pawn;
        public BackstoryDef Childhood, Adulthood;
        public BodyTypeDef bodyType;
        public HeadTypeDef headType;
        public HairDef hairDef;
        public Color HairColor = Color.white;
        public Color? skinColorOverride;
        public ColorDef favoriteColor;
        public FurDef furDef;
        public string birthLastName;
        public TraitSet traits = new TraitSet();
        public Pawn_StoryTracker() { }
        public Pawn_StoryTracker(Pawn pawn) { this.pawn = pawn; }
        public Color SkinColor => skinColorOverride ?? Color.white;
        public void ExposeData()
        {
            Scribe_Defs.Look(ref Childhood, "childhood");
            Scribe_Defs.Look(ref Adulthood, "adulthood");
            List<TraitDef> traitDefs = traits.allTraits.Select(t => t.def).ToList();
            Scribe_Collections.Look(ref traitDefs, "traits", LookMode.Def);
            // Trait degrees are not saved in this stub, so a reloaded trait always has degree 0;
            // the game keeps each trait's degree.
            if (Scribe.mode == LoadSaveMode.LoadingVars && traitDefs != null) traits.allTraits = traitDefs.Select(d => new Trait(d)).ToList();
        }
    }

    public class PawnRelationDef : Def { public bool reflexive; }

    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Spouse => DefDatabase<PawnRelationDef>.GetNamedSilentFail("Spouse");
        public static PawnRelationDef Fiance => DefDatabase<PawnRelationDef>.GetNamedSilentFail("Fiance");
        public static PawnRelationDef Lover => DefDatabase<PawnRelationDef>.GetNamedSilentFail("Lover");
        public static PawnRelationDef ExSpouse => DefDatabase<PawnRelationDef>.GetNamedSilentFail("ExSpouse");
        public static PawnRelationDef ExLover => DefDatabase<PawnRelationDef>.GetNamedSilentFail("ExLover");
    }

    public class DirectPawnRelation : IExposable
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
        public DirectPawnRelation() { }
        public DirectPawnRelation(PawnRelationDef def, Pawn otherPawn) { this.def = def; this.otherPawn = otherPawn; }
        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_References.Look(ref otherPawn, "otherPawn");
        }
    }

    public class Pawn_RelationsTracker : IExposable
    {
        public Pawn pawn;
        public bool hidePawnRelations;
        private List<DirectPawnRelation> directRelations = new List<DirectPawnRelation>();
        public readonly Dictionary<Pawn, int> opinions = new Dictionary<Pawn, int>();
        public Pawn_RelationsTracker() { }
        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }
        public List<DirectPawnRelation> DirectRelations => directRelations;
        public IEnumerable<Pawn> PotentiallyRelatedPawns => directRelations.Select(r => r.otherPawn).Where(p => p != null).Distinct();
        public bool DirectRelationExists(PawnRelationDef def, Pawn other) => directRelations.Any(r => r.def == def && r.otherPawn == other);

        /// <summary>Love relations are mutual, as in the game: both sides hold the relation.</summary>
        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            if (DirectRelationExists(def, otherPawn)) return;
            directRelations.Add(new DirectPawnRelation(def, otherPawn));
            if (def.reflexive && otherPawn.relations != null && !otherPawn.relations.DirectRelationExists(def, pawn))
                otherPawn.relations.directRelations.Add(new DirectPawnRelation(def, pawn));
        }

        /// <summary>
        /// Opinion is read from the opinions table and is 0 for a pawn missing from it; the game
        /// works it out from the pawn's thoughts and relations.
        /// </summary>
        public int OpinionOf(Pawn other) => opinions.TryGetValue(other, out int v) ? v : 0;

        public void ExposeData() => Scribe_Collections.Look(ref directRelations, "directRelations", LookMode.Deep);
    }

    public class GeneDef : Def { }
    public class Gene { public GeneDef def; }

    public class Pawn_GeneTracker
    {
        private readonly List<Gene> genes = new List<Gene>();
        private readonly HashSet<Gene> xenogenes = new HashSet<Gene>();
        public Pawn_GeneTracker(Pawn pawn) { }
        public List<Gene> GenesListForReading => genes;
        public Gene GetGene(GeneDef def) => genes.FirstOrDefault(g => g.def == def);
        public bool IsXenogene(Gene gene) => xenogenes.Contains(gene);
        public Gene AddGene(GeneDef def, bool xenogene)
        {
            Gene gene = new Gene { def = def };
            genes.Add(gene);
            if (xenogene) xenogenes.Add(gene);
            return gene;
        }
    }

    public class Apparel : ThingWithComps { }

    public class Pawn_ApparelTracker
    {
        public Pawn pawn;
        private readonly List<Apparel> worn = new List<Apparel>();
        public Pawn_ApparelTracker(Pawn pawn) { this.pawn = pawn; }
        public List<Apparel> WornApparel => worn;
        public void Wear(Apparel apparel)
        {
            if (worn.Any(a => a.def == apparel.def)) return;
            worn.Add(apparel);
        }
    }

    public enum QualityCategory { Awful, Poor, Normal, Good, Excellent, Masterwork, Legendary }

    public class CompQuality : ThingComp
    {
        private QualityCategory quality = QualityCategory.Normal;
        public QualityCategory Quality => quality;
        public void SetQuality(QualityCategory q, ArtGenerationContext? source) => quality = q;
    }

    public enum ArtGenerationContext { Outsider, Colony }

    public class CompColorable : ThingComp
    {
        private Color color = Color.white;
        private bool active;
        public bool Active => active;
        public Color Color => color;
        public void SetColor(Color value) { color = value; active = true; }
    }

    public class Building_Bed : Building
    {
        public List<Pawn> owners = new List<Pawn>();
        public bool Medical;
        public int SleepingSlotsCount => Mathf.Max(1, def.size.x);
        public void Claim(Pawn pawn)
        {
            if (!owners.Contains(pawn) && owners.Count < SleepingSlotsCount) owners.Add(pawn);
        }
        public IEnumerable<Pawn> CurOccupants => Map?.mapPawns.AllPawnsSpawned.Where(p => p.CurrentBed() == this) ?? Enumerable.Empty<Pawn>();
    }

    public static class RestUtility
    {
        public static bool Awake(this Pawn p) => !(p.jobs?.curDriver?.asleep ?? false);

        /// <summary>A bed can be used now when it is spawned, not forbidden, not medical, and its owners leave room for the pawn.</summary>
        public static bool CanUseBedNow(Thing bedThing, Pawn sleeper, bool checkSocialProperness, bool allowMedBedEvenIfSetToNoCare = false)
        {
            if (!(bedThing is Building_Bed bed) || !bed.Spawned || bed.IsForbidden(sleeper) || bed.Medical) return false;
            // checkSocialProperness and allowMedBedEvenIfSetToNoCare are ignored in this stub, and
            // a medical bed is always refused; the game weighs these and more. When
            // bed_maxBodySize is null, the lifted comparison is false, so body size sets no limit.
            if (sleeper.RaceProps.baseBodySize > bed.def.building?.bed_maxBodySize) return false;
            return bed.owners.Contains(sleeper) || bed.owners.Count < bed.SleepingSlotsCount;
        }
    }

    public class Zone_Stockpile : Zone, IHaulDestination
    {
        public ThingFilter filter = new ThingFilter();
        public Zone_Stockpile() { filter.allowAll = true; }
        public bool Accepts(Thing t) => filter.Allows(t);
    }

    public static class StoreUtility
    {
        public static IHaulDestination CurrentHaulDestinationOf(this Thing t)
        {
            Map map = t.MapHeld;
            if (map == null || !t.Spawned) return null;
            return map.thingGrid.ThingsAt(t.Position).OfType<IHaulDestination>().FirstOrDefault() ?? map.zoneManager.ZoneAt(t.Position) as IHaulDestination;
        }

        public static bool IsInValidStorage(this Thing t) => t.CurrentHaulDestinationOf()?.Accepts(t) == true;

        public static IntVec3 FirstStorageCellFor(Thing t) =>
            t.MapHeld?.zoneManager.AllZones.OfType<Zone_Stockpile>().Where(z => z.Accepts(t)).SelectMany(z => z.cells)
                .Where(c => c != t.Position).DefaultIfEmpty(IntVec3.Invalid).First() ?? IntVec3.Invalid;
    }

    public enum RotStage { Fresh, Rotting, Dessicated }

    public static class RotStageUtility
    {
        /// <summary>A corpse is fresh for its first two and a half days, then rots, then dries after ten.</summary>
        public static RotStage GetRotStage(this Thing t)
        {
            if (!(t is Corpse c)) return RotStage.Fresh;
            // Fixed ages decide the stage in this stub: under 150000 ticks is fresh and under
            // 600000 is rotting. In the game, rot progresses by the corpse's rot comp, which
            // depends on temperature.
            return c.Age < 150000 ? RotStage.Fresh : c.Age < 600000 ? RotStage.Rotting : RotStage.Dessicated;
        }
    }

    public static class ThingDefOf
    {
        public static ThingDef Filth_Blood => DefDatabase<ThingDef>.GetNamedSilentFail("Filth_Blood");
    }

    public static class JobDefOf
    {
        public static JobDef TakeCountToInventory => DefDatabase<JobDef>.GetNamed("TakeCountToInventory");
        public static JobDef HaulToCell => DefDatabase<JobDef>.GetNamed("HaulToCell");
        public static JobDef LayDown => DefDatabase<JobDef>.GetNamed("LayDown");
        public static JobDef Goto => DefDatabase<JobDef>.GetNamed("Goto");
    }

    public static class DutyDefOf
    {
        public static DutyDef Idle => DefDatabase<DutyDef>.GetNamed("Idle");
    }

    public class EffecterDef : Def
    {
        public Effecter Spawn(TargetInfo a, TargetInfo b) => new Effecter(this);
    }

    public class Effecter
    {
        public EffecterDef def;
        public int ticks;
        public bool cleaned;
        public Effecter(EffecterDef def) { this.def = def; }
        public void EffectTick(TargetInfo a, TargetInfo b) => ticks++;
        public void Cleanup() => cleaned = true;
    }

    [Flags] public enum FilthSourceFlags { None = 0, Pawn = 1 }

    public static class FilthMaker
    {
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, string source, int count = 1, FilthSourceFlags additionalFlags = FilthSourceFlags.None)
        {
            if (!c.InBounds(map)) return false;
            // count is ignored in this stub: one call adds one source to one filth, whether it was
            // found or spawned; the game makes count units of filth.
            Filth filth = map.thingGrid.ThingsAt(c).OfType<Filth>().FirstOrDefault(f => f.def == filthDef) ?? (Filth)GenSpawn.Spawn(ThingMaker.MakeThing(filthDef), c, map);
            filth.sources.Add(source);
            return true;
        }
    }

    public enum PopAdaptationEvent { GainedColonist }

    public class PopAdaptationWatcher
    {
        public int colonistsGained;
        public void Notify_PawnEvent(Pawn p, PopAdaptationEvent ev) => colonistsGained++;
    }

    public class StoryWatcher
    {
        public PopAdaptationWatcher watcherPopAdaptation = new PopAdaptationWatcher();
    }

    /// <summary>Portraits are blank render textures, one per pawn and facing, until marked dirty.</summary>
    public static class PortraitsCache
    {
        private static readonly Dictionary<(Pawn, Rot4), RenderTexture> cache = new Dictionary<(Pawn, Rot4), RenderTexture>();
        public static void SetDirty(Pawn pawn)
        {
            foreach (var key in cache.Keys.Where(k => k.Item1 == pawn).ToList()) cache.Remove(key);
        }
        public static RenderTexture Get(Pawn pawn, Vector2 size, Rot4 rotation, Vector3 cameraOffset = default, float cameraZoom = 1f, bool supersample = true, bool compensateForUIScale = true, bool renderHeadgear = true, bool renderClothes = true, Dictionary<Apparel, Color> overrideApparelColors = null, Color? overrideHairColor = null, bool stylingStation = false, PawnHealthState? healthStateOverride = null)
        {
            if (!cache.TryGetValue((pawn, rotation), out RenderTexture tex))
                cache[(pawn, rotation)] = tex = new RenderTexture((int)size.x, (int)size.y, 24);
            return tex;
        }
    }

    public enum PawnHealthState { Down, Mobile, Dead }

    public struct PawnDrawParms
    {
        public Pawn pawn;
        public Rot4 facing;
    }

    public class PawnRenderNode { }

    public class PawnRenderNodeWorker
    {
        public virtual Quaternion RotationFor(PawnRenderNode node, PawnDrawParms parms) => Quaternion.identity;
    }

    public class PawnRenderNodeWorker_Head : PawnRenderNodeWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override Quaternion RotationFor(PawnRenderNode node, PawnDrawParms parms)
        {
            Quaternion result = base.RotationFor(node, parms);
            if (parms.pawn?.Crawling == true) result *= Quaternion.AngleAxis(PawnRenderUtility.CrawlingHeadAngle(parms.facing), Vector3.up);
            return result;
        }
    }

    public static class PawnRenderUtility
    {
        public static float CrawlingBodyAngle(Rot4 rotation) => rotation == Rot4.East ? 60f : rotation == Rot4.West ? -60f : 0f;
        public static float CrawlingHeadAngle(Rot4 rotation) => rotation == Rot4.East ? 90f : rotation == Rot4.West ? -90f : 0f;
    }

    public class PawnCacheRenderer
    {
        public int renders;
        public void RenderPawn(Pawn pawn, RenderTexture renderTexture, Vector3 cameraOffset, float cameraZoom, float angle, Rot4 rotation, bool renderHead = true, bool renderHeadgear = true, bool renderClothes = true, bool portrait = false) => renders++;
    }
}

namespace RimWorld.Planet
{
    public class WorldPawns : IExposable
    {
        private List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> AllPawns => pawns;
        public bool Contains(Pawn p) => pawns.Contains(p);
        public void PassToWorld(Pawn p) { if (!pawns.Contains(p)) pawns.Add(p); }
        public void RemovePawn(Pawn p) => pawns.Remove(p);
        public void ExposeData() => Scribe_Collections.Look(ref pawns, "pawns", LookMode.Reference);
    }
}

namespace Verse.Sound
{
    public static class SoundStarter { }
}
