/*
 * Applies every Harmony patch in the assembly at startup and keeps a settings page for the dream
 * start chance and four dream weights. Other code reads those values through static properties
 * that fall back to defaults when no settings object exists. When a pawn is killed, a prefix
 * captures data before Kill runs: tracker references for a player humanlike colonist, or a visual
 * clone for a hostile humanlike pawn. The postfix restores the trackers and hands the dead
 * colonist or the ghost record to GameComponent_ResurrectionSoulStorage. Further patches swap the
 * SleepDisturbed thought when DreamSleepDisturbedUtility reports nightmare context, block hauling
 * and work use of corpses that ResurrectionRitualUtility reports as locked, release that lock when
 * a psychic ritual is cancelled, and add a crawling head angle to portraits drawn inside a render
 * scope.
 */
using System;
using System.Linq;
using Verse;
using Verse.AI;
using Verse.AI.Group;
using RimWorld;
using HarmonyLib;
using UnityEngine;

namespace AnomalyResurrectionRitual
{
    // 启动补丁
    [StaticConstructorOnStartup]
    public static class AnomalyResurrectionRitualStartup
    {
        static AnomalyResurrectionRitualStartup()
        {
            // RimWorld runs this static constructor once at startup because of the attribute, and
            // PatchAll then applies every [HarmonyPatch] class in this assembly.
            new Harmony("quarobex.anomaly.resurrectionritual").PatchAll();
        }
    }

    public sealed class AnomalyResurrectionRitualMod : Mod
    {
        /// <summary>
        /// Static, so patches and the static settings properties can reach it; it stays null until
        /// the mod constructor runs, which is why those properties use Settings?. with default
        /// fallbacks.
        /// </summary>
        public static AnomalyResurrectionRitualSettings Settings;

        public AnomalyResurrectionRitualMod(ModContentPack content) : base(content)
        {
            // Loading the settings goes through ExposeData, so saved values are normalized before
            // anything reads them.
            Settings = GetSettings<AnomalyResurrectionRitualSettings>();
        }

        public override string SettingsCategory()
        {
            return "Anomaly Resurrection Ritual";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            Settings.DoWindowContents(inRect);
        }
    }

    public sealed class AnomalyResurrectionRitualSettings : ModSettings
    {
        /// <summary>
        /// The four default weights are 1 + 35 + 54 + 10 = 100, so with defaults each weight reads
        /// directly as a percentage.
        /// </summary>
        public const float DefaultDreamStartChance = 0.05f;

        public const float DefaultGoldenCubeDreamWeight = 1f;

        public const float DefaultNightmareDreamWeight = 35f;

        public const float DefaultGoodDreamWeight = 54f;

        public const float DefaultFluffyDreamWeight = 10f;

        private const float MaxDreamStartChance = 1f;

        private const float MaxDreamWeight = 100f;

        /// <summary>
        /// Sentinel marking a weight that is absent from the saved settings, so
        /// NormalizeDreamSettings can derive it instead of using a fixed default.
        /// </summary>
        private const float UninitializedDreamWeight = -1f;

        /// <summary>
        /// A saved nightmareDreamChance approximately equal to this value is replaced by
        /// DefaultNightmareDreamChance when the nightmare weight is derived.
        /// </summary>
        private const float OldDefaultNightmareDreamChance = 0.05f;

        private const float DefaultNightmareDreamChance = 0.35f;

        /// <summary>
        /// After normalization this mirrors nightmareDreamWeight / 100 and is not set
        /// independently.
        /// </summary>
        public float nightmareDreamChance = DefaultNightmareDreamChance;

        public float dreamStartChance = DefaultDreamStartChance;

        public float goldenCubeDreamWeight = DefaultGoldenCubeDreamWeight;

        /// <summary>
        /// Starts at the sentinel rather than a default so NormalizeDreamSettings derives it; until
        /// that runs, the static NightmareDreamWeight property clamps the -1 to 0.
        /// </summary>
        public float nightmareDreamWeight = UninitializedDreamWeight;

        public float goodDreamWeight = UninitializedDreamWeight;

        public float fluffyDreamWeight = UninitializedDreamWeight;

        /// <summary>
        /// These properties clamp again on every read, so a field outside 0..1 or 0..100 never
        /// reaches callers.
        /// </summary>
        public static float DreamStartChance => Mathf.Clamp(AnomalyResurrectionRitualMod.Settings?.dreamStartChance ?? DefaultDreamStartChance, 0f, 1f);

        public static float GoldenCubeDreamWeight => Mathf.Clamp(AnomalyResurrectionRitualMod.Settings?.goldenCubeDreamWeight ?? DefaultGoldenCubeDreamWeight, 0f, 100f);

        public static float NightmareDreamWeight => Mathf.Clamp(AnomalyResurrectionRitualMod.Settings?.nightmareDreamWeight ?? DefaultNightmareDreamWeight, 0f, 100f);

        public static float GoodDreamWeight => Mathf.Clamp(AnomalyResurrectionRitualMod.Settings?.goodDreamWeight ?? DefaultGoodDreamWeight, 0f, 100f);

        public static float FluffyDreamWeight => Mathf.Clamp(AnomalyResurrectionRitualMod.Settings?.fluffyDreamWeight ?? DefaultFluffyDreamWeight, 0f, 100f);

        public override void ExposeData()
        {
            Scribe_Values.Look(ref nightmareDreamChance, "nightmareDreamChance", DefaultNightmareDreamChance);
            Scribe_Values.Look(ref dreamStartChance, "dreamStartChance", DefaultDreamStartChance);
            Scribe_Values.Look(ref goldenCubeDreamWeight, "goldenCubeDreamWeight", DefaultGoldenCubeDreamWeight);
            Scribe_Values.Look(ref nightmareDreamWeight, "nightmareDreamWeight", UninitializedDreamWeight);
            Scribe_Values.Look(ref goodDreamWeight, "goodDreamWeight", UninitializedDreamWeight);
            Scribe_Values.Look(ref fluffyDreamWeight, "fluffyDreamWeight", UninitializedDreamWeight);
            // Runs on both save and load, so derived weights and clamped values are what end up
            // stored.
            NormalizeDreamSettings();
        }

        private void NormalizeDreamSettings()
        {
            dreamStartChance = Mathf.Clamp(dreamStartChance, 0f, 1f);
            goldenCubeDreamWeight = Mathf.Clamp(goldenCubeDreamWeight, 0f, MaxDreamWeight);
            // A negative weight means the sentinel is still present. Examples: a saved chance of
            // 0.05 becomes 0.35 and gives a weight of 35; a chance of 0.2 gives 20; a chance of
            // 1.7 is clamped to 1 and gives 100.
            if (nightmareDreamWeight < 0f)
            {
                float ratio = Mathf.Approximately(nightmareDreamChance, OldDefaultNightmareDreamChance)
                    ? DefaultNightmareDreamChance
                    : nightmareDreamChance;
                nightmareDreamWeight = Mathf.Round(Mathf.Clamp01(ratio) * MaxDreamWeight);
            }
            if (goodDreamWeight < 0f)
            {
                // Good dreams take whatever remains of 100 after golden cube, nightmare and the
                // default fluffy weight. With weights 1 and 35 this gives 100 - 1 - 35 - 10 = 54.
                // With a nightmare weight of 100 it gives Max(0, -11) = 0.
                goodDreamWeight = Mathf.Max(0f, MaxDreamWeight - goldenCubeDreamWeight - nightmareDreamWeight - DefaultFluffyDreamWeight);
            }
            if (fluffyDreamWeight < 0f)
            {
                fluffyDreamWeight = DefaultFluffyDreamWeight;
            }
            nightmareDreamWeight = Mathf.Clamp(nightmareDreamWeight, 0f, MaxDreamWeight);
            goodDreamWeight = Mathf.Clamp(goodDreamWeight, 0f, MaxDreamWeight);
            fluffyDreamWeight = Mathf.Clamp(fluffyDreamWeight, 0f, MaxDreamWeight);
            // Recomputed from the clamped weight, for example 35 / 100 = 0.35, so the chance and
            // the weight always agree after normalization.
            nightmareDreamChance = nightmareDreamWeight / MaxDreamWeight;
        }

        public void DoWindowContents(Rect inRect)
        {
            // Normalizing first resolves any sentinels, so sliders and percent labels never show
            // -1.
            NormalizeDreamSettings();
            Listing_Standard listing = new Listing_Standard();
            listing.Begin(inRect);
            listing.Label("ARR_SettingsDreamStartChance".Translate(PercentLabel(DreamStartChance)));
            // The font and color are saved so the tiny gray description style is undone and does
            // not leak into the widgets drawn after it.
            var oldFont = Text.Font;
            var oldColor = GUI.color;
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            listing.Label("ARR_SettingsDreamStartChanceDesc".Translate());
            GUI.color = oldColor;
            Text.Font = oldFont;
            // The slider value is snapped to whole percent through RoundChance, for example 0.0549
            // becomes 0.05.
            dreamStartChance = RoundChance(listing.Slider(DreamStartChance, 0f, 1f));
            listing.GapLine();
            listing.Label("ARR_SettingsDreamRatioHeader".Translate());
            Text.Font = GameFont.Tiny;
            GUI.color = Color.gray;
            listing.Label("ARR_SettingsDreamRatioDesc".Translate());
            GUI.color = oldColor;
            Text.Font = oldFont;

            // The total is taken once, before any slider moves, so the percentages shown this
            // frame use the previous frame's weights and changes appear on the next redraw.
            float totalWeight = TotalDreamWeight();
            DrawDreamWeightSlider(listing, "ARR_SettingsGoldenCubeDreamRatio", ref goldenCubeDreamWeight, totalWeight);
            DrawDreamWeightSlider(listing, "ARR_SettingsNightmareDreamRatio", ref nightmareDreamWeight, totalWeight);
            DrawDreamWeightSlider(listing, "ARR_SettingsGoodDreamRatio", ref goodDreamWeight, totalWeight);
            DrawDreamWeightSlider(listing, "ARR_SettingsFluffyDreamRatio", ref fluffyDreamWeight, totalWeight);
            listing.Gap();
            if (listing.ButtonText("ARR_SettingsReset".Translate()))
            {
                ResetDreamSettings();
            }
            listing.End();
        }

        private void DrawDreamWeightSlider(Listing_Standard listing, string labelKey, ref float weight, float totalWeight)
        {
            // Shows the raw weight and its share of the total. A nightmare weight of 35 shows 35%
            // when the total is 100, and 50% when the total is 70.
            listing.Label(labelKey.Translate(Mathf.RoundToInt(weight).ToString(), PercentLabel(NormalizedWeight(weight, totalWeight))));
            // The weight is clamped before it is fed to the slider, and the returned value is
            // rounded to a whole number.
            weight = Mathf.Round(listing.Slider(Mathf.Clamp(weight, 0f, MaxDreamWeight), 0f, MaxDreamWeight));
            // Refreshed after every slider so nightmareDreamChance stays in step with the
            // nightmare weight within the same frame.
            nightmareDreamChance = nightmareDreamWeight / MaxDreamWeight;
        }

        private void ResetDreamSettings()
        {
            dreamStartChance = DefaultDreamStartChance;
            goldenCubeDreamWeight = DefaultGoldenCubeDreamWeight;
            nightmareDreamWeight = DefaultNightmareDreamWeight;
            goodDreamWeight = DefaultGoodDreamWeight;
            fluffyDreamWeight = DefaultFluffyDreamWeight;
            nightmareDreamChance = DefaultNightmareDreamChance;
        }

        private float TotalDreamWeight()
        {
            // Negative weights count as 0, so a stray negative never shrinks the total.
            return Mathf.Max(0f, goldenCubeDreamWeight)
                + Mathf.Max(0f, nightmareDreamWeight)
                + Mathf.Max(0f, goodDreamWeight)
                + Mathf.Max(0f, fluffyDreamWeight);
        }

        private static float NormalizedWeight(float weight, float totalWeight)
        {
            // A zero total returns 0 instead of dividing by zero, so all-zero sliders show 0%.
            return totalWeight > 0f
                ? Mathf.Clamp01(Mathf.Max(0f, weight) / totalWeight)
                : 0f;
        }

        // 百分比显示与保存到正整数权重的精度一致，避免 1% 的内部浮点边界显示成 0%。
        private static float RoundChance(float value)
        {
            // Example: 0.0149 becomes Round(1.49) = 1, then 0.01, which PercentLabel shows as 1%.
            return Mathf.Round(Mathf.Clamp01(value) * MaxDreamWeight) / MaxDreamWeight;
        }

        private static string PercentLabel(float value)
        {
            // Example: 0.347 becomes 34.7, which rounds to 35 and is shown as "35%".
            return Mathf.RoundToInt(Mathf.Clamp01(value) * MaxDreamWeight).ToString() + "%";
        }
    }

    // ===== 死亡时恢复居民数据并存入心魂储存，敌对人形生物存为残像 =====
    [HarmonyPatch(typeof(Pawn), "Kill")]
    public static class PawnKillPatch
    {
        public static void Prefix(Pawn __instance, out PawnKillState __state)
        {
            // Capture happens before Kill runs, because both capture paths reject pawns that are
            // already dead; a null state tells the postfix there is nothing to do.
            __state = PawnKillState.TryCapture(__instance);
        }

        public static void Postfix(Pawn __instance, PawnKillState __state)
        {
            // If Kill did not leave the pawn dead, nothing is restored or stored.
            if (__state == null || __instance == null || !__instance.Dead)
            {
                return;
            }
            if (__state.DeathMemory != null)
            {
                // Trackers are put back before the pawn is handed to storage, so the stored pawn
                // carries them again.
                __state.DeathMemory.Restore(__instance);
                // When there is no current storage component, the soul is silently not recorded.
                GameComponent_ResurrectionSoulStorage.Current?.AddOrUpdateSoul(__instance);
            }
            if (__state.HostileGhost != null)
            {
                GameComponent_ResurrectionSoulStorage.Current?.AddHostileGhost(__state.HostileGhost);
            }
        }
    }

    // ===== 噩梦中的 SleepDisturbed 情绪替换为噩梦情绪 =====
    [HarmonyPatch]
    public static class SleepDisturbedNightmarePatch
    {
        private const string SleepDisturbedDefName = "SleepDisturbed";
        private const string ReplacementDefName = "ARR_SleepDisturbedDuringNightmare";

        /// <summary>
        /// Both TryGainMemory overloads are patched, so either call path goes through
        /// ShouldReplace.
        /// </summary>
        [HarmonyPatch(typeof(MemoryThoughtHandler), nameof(MemoryThoughtHandler.TryGainMemory), new[] { typeof(ThoughtDef), typeof(Pawn), typeof(Precept) })]
        [HarmonyPrefix]
        public static void ReplaceSleepDisturbedDef(MemoryThoughtHandler __instance, ref ThoughtDef def)
        {
            if (ShouldReplace(__instance, def))
            {
                // If the replacement def is not found, the original def passes through unchanged.
                def = DefDatabase<ThoughtDef>.GetNamedSilentFail(ReplacementDefName) ?? def;
            }
        }

        [HarmonyPatch(typeof(MemoryThoughtHandler), nameof(MemoryThoughtHandler.TryGainMemory), new[] { typeof(Thought_Memory), typeof(Pawn) })]
        [HarmonyPrefix]
        public static void ReplaceSleepDisturbedMemory(MemoryThoughtHandler __instance, ref Thought_Memory newThought)
        {
            // ShouldReplace returns false for a null def, so newThought is non-null past this
            // point.
            if (!ShouldReplace(__instance, newThought?.def))
            {
                return;
            }
            ThoughtDef replacement = DefDatabase<ThoughtDef>.GetNamedSilentFail(ReplacementDefName);
            // On any failure to build a replacement, the original thought is kept.
            if (replacement == null) return;
            // A fresh thought is built from the replacement def. Only sourcePrecept,
            // durationTicksOverride and permanent are carried over from the original.
            Thought_Memory replacementThought = ThoughtMaker.MakeThought(replacement, newThought.sourcePrecept);
            if (replacementThought == null) return;
            replacementThought.durationTicksOverride = newThought.durationTicksOverride;
            replacementThought.permanent = newThought.permanent;
            newThought = replacementThought;
        }

        private static bool ShouldReplace(MemoryThoughtHandler handler, ThoughtDef def)
        {
            // Both the defName match and nightmare context for the handler's pawn are required; a
            // null handler passes a null pawn to the context check.
            return def?.defName == SleepDisturbedDefName && DreamSleepDisturbedUtility.HasNightmareContext(handler?.pawn);
        }
    }

    // ===== 锁定仪式遗体，避免被搬运或工作占用 =====
    [HarmonyPatch]
    public static class LockedRitualCorpseHaulPatch
    {
        [HarmonyPatch(typeof(HaulAIUtility), nameof(HaulAIUtility.HaulToStorageJob))]
        [HarmonyPrefix]
        public static bool PreventStorageHaul(Thing t, ref Job __result)
        {
            if (!ResurrectionRitualUtility.IsRitualCorpseLocked(t))
            {
                // Returning true lets the original method run for anything that is not a locked
                // corpse.
                return true;
            }
            // The original is skipped and a null job means no haul-to-storage job is offered.
            __result = null;
            return false;
        }

        [HarmonyPatch(typeof(HaulAIUtility), nameof(HaulAIUtility.CanHaulAside))]
        [HarmonyPrefix]
        public static bool PreventHaulAside(Thing t, ref bool __result, ref IntVec3 storeCell)
        {
            if (!ResurrectionRitualUtility.IsRitualCorpseLocked(t))
            {
                return true;
            }
            // The out cell is cleared alongside the false result, so callers get no target cell
            // for a locked corpse.
            storeCell = IntVec3.Invalid;
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(GenAI), nameof(GenAI.CanUseItemForWork))]
        [HarmonyPrefix]
        public static bool PreventWorkUse(Thing item, ref bool __result)
        {
            if (!ResurrectionRitualUtility.IsRitualCorpseLocked(item))
            {
                return true;
            }
            // Skipping the original and reporting false keeps work givers from claiming the locked
            // corpse.
            __result = false;
            return false;
        }
    }

    // ===== 仪式取消时释放遗体锁 =====
    [HarmonyPatch(typeof(PsychicRitual), nameof(PsychicRitual.CancelPsychicRitual))]
    public static class PsychicRitualCancelUnlockPatch
    {
        public static void Prefix(PsychicRitual __instance)
        {
            // As a prefix, this unlock runs before the original cancel logic executes.
            ResurrectionRitualUtility.UnlockSelectedRitualCorpse(__instance);
        }
    }

    // 死亡前需要保留给心魂系统的数据快照。
    public sealed class PawnKillState
    {
        public DeathMemorySnapshot DeathMemory { get; }

        public HostileGhostRecord HostileGhost { get; }

        private PawnKillState(DeathMemorySnapshot deathMemory, HostileGhostRecord hostileGhost)
        {
            DeathMemory = deathMemory;
            HostileGhost = hostileGhost;
        }

        public static PawnKillState TryCapture(Pawn pawn)
        {
            DeathMemorySnapshot deathMemory = DeathMemorySnapshot.TryCapture(pawn);
            HostileGhostRecord hostileGhost = HostileGhostRecord.TryCapture(pawn);
            // The two captures cannot both succeed: one requires the player faction and the other
            // a non-player faction. The state is null when neither applies.
            return deathMemory != null || hostileGhost != null
                ? new PawnKillState(deathMemory, hostileGhost)
                : null;
        }
    }

    // Kill() 破坏性清空前，保存当前居民的 needs / mindState / workSettings 引用。
    public sealed class DeathMemorySnapshot
    {
        /// <summary>
        /// These fields hold references to the live trackers, not copies of them.
        /// </summary>
        private readonly Pawn_NeedsTracker needs;

        private readonly Pawn_MindState mindState;

        private readonly Pawn_WorkSettings workSettings;

        private DeathMemorySnapshot(Pawn pawn)
        {
            needs = pawn.needs;
            mindState = pawn.mindState;
            workSettings = pawn.workSettings;
        }

        public static DeathMemorySnapshot TryCapture(Pawn pawn)
        {
            // A null RaceProps counts as not humanlike; dead, non-player and non-humanlike pawns
            // yield no snapshot.
            if (pawn == null || pawn.Dead || pawn.Faction != Faction.OfPlayer || pawn.RaceProps?.Humanlike != true)
            {
                return null;
            }

            // The subhuman check only applies when Anomaly is active.
            if (ModsConfig.AnomalyActive && pawn.IsSubhuman)
            {
                return null;
            }

            return new DeathMemorySnapshot(pawn);
        }

        public void Restore(Pawn pawn)
        {
            // Only trackers that are null after Kill are refilled; any tracker still present is
            // left as it is.
            if (pawn.needs == null)
            {
                pawn.needs = needs;
            }

            if (pawn.mindState == null)
            {
                pawn.mindState = mindState;
            }

            if (pawn.workSettings == null)
            {
                pawn.workSettings = workSettings;
            }
        }
    }

    // 持久化保存一名曾经在玩家阵营中的死亡居民。
    public sealed class SoulRecord : IExposable
    {
        // 主键使用 Pawn 自己的稳定唯一 ID
        private string id;

        // 深度序列化保存完整死者快照
        private Pawn pawn;

        // 记录快照被储存的游戏内时间
        private int storedTick;

        // 保存一份死亡时的显示名称,以便 pawn 丢失时仍能显示
        private string cachedLabel;

        public string Id => id;

        public Pawn Pawn => pawn;

        public int StoredTick => storedTick;

        /// <summary>
        /// Falls back from the live pawn's label to the cached label, then to a translated
        /// "Unknown".
        /// </summary>
        public string Label => pawn?.LabelShortCap ?? cachedLabel ?? "Unknown".TranslateSimple();

        // 只有死亡且未被清理的快照才可选择复活
        public bool Resurrectable => pawn != null && pawn.Dead && !pawn.Discarded;

        /// <summary>
        /// The parameterless constructor is needed so Scribe can create the record when loading.
        /// </summary>
        public SoulRecord()
        {
        }

        public SoulRecord(Pawn pawn)
        {
            this.pawn = pawn;
            id = pawn.GetUniqueLoadID();
            storedTick = Find.TickManager.TicksGame;
            cachedLabel = pawn.LabelShortCap;
        }

        // 读写快照的基本字段与完整 Pawn 对象
        // Deep 会序列化健康、技能、特质、装备与记忆等整个对象图
        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref storedTick, "storedTick", 0);
            Scribe_Values.Look(ref cachedLabel, "cachedLabel");
            Scribe_Deep.Look(ref pawn, "pawn");

            // 缓存标签为空时，在初始化后从 pawn 补齐
            if (Scribe.mode == LoadSaveMode.PostLoadInit && cachedLabel.NullOrEmpty() && pawn != null)
            {
                cachedLabel = pawn.LabelShortCap;
            }
        }
    }

    // 保存一名死亡的敌对人形生物的外观残像。
    public sealed class HostileGhostRecord : IExposable
    {
        private string id;

        private Pawn pawn;

        private int storedTick;

        private string cachedLabel;

        public string Id => id;

        public Pawn Pawn => pawn;

        public int StoredTick => storedTick;

        public string Label => pawn?.LabelShortCap ?? cachedLabel ?? "Unknown".TranslateSimple();

        /// <summary>
        /// Unlike SoulRecord, Dead is not required, because the stored pawn is a freshly made
        /// visual clone rather than the corpse.
        /// </summary>
        public bool Valid => pawn != null && !pawn.Discarded;

        public HostileGhostRecord()
        {
        }

        private HostileGhostRecord(Pawn source)
        {
            storedTick = Find.TickManager.TicksGame;
            // Combining the source load ID, the tick and a random number keeps repeated ghosts of
            // the same pawn distinct, for example "<sourceId>_hostileGhost_60000_4821".
            id = source.GetUniqueLoadID() + "_hostileGhost_" + storedTick + "_" + Rand.Range(0, int.MaxValue);
            cachedLabel = source.LabelShortCap;
            pawn = HostileGhostAppearanceUtility.CreateVisualPawn(source);
        }

        public static HostileGhostRecord TryCapture(Pawn pawn)
        {
            if (!HostileGhostAppearanceUtility.ShouldCapture(pawn))
            {
                return null;
            }

            // Any exception while cloning is logged as a warning and yields null, so only the
            // ghost is dropped and the kill capture continues.
            try
            {
                return new HostileGhostRecord(pawn);
            }
            catch (Exception ex)
            {
                Log.Warning($"[AnomalyResurrectionRitual] Failed to store hostile ghost appearance for {pawn.ToStringSafe()}: {ex}");
                return null;
            }
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref id, "id");
            Scribe_Values.Look(ref storedTick, "storedTick", 0);
            Scribe_Values.Look(ref cachedLabel, "cachedLabel");
            Scribe_Deep.Look(ref pawn, "pawn");
            if (Scribe.mode == LoadSaveMode.PostLoadInit && cachedLabel.NullOrEmpty() && pawn != null)
            {
                cachedLabel = pawn.LabelShortCap;
            }
        }
    }

    // 只构造可用于立绘渲染的残像外观。
    public static class HostileGhostAppearanceUtility
    {
        public static bool ShouldCapture(Pawn pawn)
        {
            // The Faction.OfPlayer null check guards the HostileTo call below.
            if (pawn == null || pawn.Dead || pawn.RaceProps?.Humanlike != true || pawn.Faction == null || Faction.OfPlayer == null)
            {
                return false;
            }

            // 亚人类生物不保存残像。
            if (ModsConfig.AnomalyActive && pawn.IsSubhuman)
            {
                return false;
            }

            // Only living humanlike pawns of a non-player faction hostile to the player qualify.
            return pawn.Faction != Faction.OfPlayer && pawn.Faction.HostileTo(Faction.OfPlayer);
        }

        public static Pawn CreateVisualPawn(Pawn source)
        {
            // Identity fields are set first, then components are created, then the copy helpers
            // fill in the trackers.
            var clone = (Pawn)ThingMaker.MakeThing(source.def);
            clone.kindDef = source.kindDef;
            clone.gender = source.gender;
            clone.Name = source.Name;
            PawnComponentsUtility.CreateInitialComponents(clone);
            CopyAge(source, clone);
            CopyGenes(source, clone);
            CopyStory(source, clone);
            CopyStyle(source, clone);
            CopyApparel(source, clone);
            clone.health.Reset();
            // Graphics and the portrait cache are marked dirty so rendering rebuilds from the
            // copied appearance.
            clone.Drawer.renderer.SetAllGraphicsDirty();
            PortraitsCache.SetDirty(clone);
            return clone;
        }

        private static void CopyAge(Pawn source, Pawn clone)
        {
            if (source.ageTracker == null || clone.ageTracker == null)
            {
                return;
            }
            clone.ageTracker.AgeBiologicalTicks = source.ageTracker.AgeBiologicalTicks;
            clone.ageTracker.AgeChronologicalTicks = source.ageTracker.AgeChronologicalTicks;
        }

        private static void CopyGenes(Pawn source, Pawn clone)
        {
            if (!ModsConfig.BiotechActive || source.genes == null || clone.genes == null)
            {
                return;
            }
            // ToList snapshots the source list. Genes the clone already has are skipped to avoid
            // duplicates, and each gene's xenogene flag is preserved.
            foreach (var gene in source.genes.GenesListForReading.ToList())
            {
                if (gene?.def != null && clone.genes.GetGene(gene.def) == null)
                {
                    clone.genes.AddGene(gene.def, source.genes.IsXenogene(gene));
                }
            }
        }

        private static void CopyStory(Pawn source, Pawn clone)
        {
            if (source.story == null || clone.story == null)
            {
                return;
            }
            clone.story.Childhood = source.story.Childhood;
            clone.story.Adulthood = source.story.Adulthood;
            clone.story.bodyType = source.story.bodyType;
            clone.story.headType = source.story.headType;
            clone.story.hairDef = source.story.hairDef;
            clone.story.HairColor = source.story.HairColor;
            // The source's resolved skin color is stored as an override, so the clone keeps the
            // color the source showed.
            clone.story.skinColorOverride = source.story.SkinColor;
            clone.story.favoriteColor = source.story.favoriteColor;
            clone.story.furDef = source.story.furDef;
            clone.story.birthLastName = source.story.birthLastName;
        }

        private static void CopyStyle(Pawn source, Pawn clone)
        {
            if (source.style == null || clone.style == null)
            {
                return;
            }
            clone.style.beardDef = source.style.beardDef;
            clone.style.FaceTattoo = source.style.FaceTattoo;
            clone.style.BodyTattoo = source.style.BodyTattoo;
        }

        private static void CopyApparel(Pawn source, Pawn clone)
        {
            if (source.apparel == null || clone.apparel == null)
            {
                return;
            }
            foreach (var apparel in source.apparel.WornApparel.ToList())
            {
                // New items are made from the same def and stuff, so the source's own apparel is
                // not moved.
                var newApparel = ThingMaker.MakeThing(apparel.def, apparel.Stuff) as Apparel;
                if (newApparel == null)
                {
                    continue;
                }
                // Hit points are kept between 1 and the new item's maximum, for example 0 becomes
                // 1, and 250 with a maximum of 200 becomes 200.
                newApparel.HitPoints = Mathf.Clamp(apparel.HitPoints, 1, newApparel.MaxHitPoints);
                newApparel.StyleDef = apparel.StyleDef;
                var quality = apparel.TryGetComp<CompQuality>();
                var newQuality = newApparel.TryGetComp<CompQuality>();
                if (quality != null && newQuality != null)
                {
                    newQuality.SetQuality(quality.Quality, null);
                }
                var colorable = apparel.TryGetComp<CompColorable>();
                var newColorable = newApparel.TryGetComp<CompColorable>();
                // Color is copied only when the source item's colorable comp is active.
                if (colorable?.Active == true && newColorable != null)
                {
                    newColorable.SetColor(colorable.Color);
                }
                clone.apparel.Wear(newApparel);
                // If the clone ends up not wearing the new item, it is destroyed so the unworn
                // copy does not linger.
                if (!clone.apparel.WornApparel.Contains(newApparel) && !newApparel.Destroyed)
                {
                    newApparel.Destroy(DestroyMode.Vanish);
                }
            }
        }
    }


    // 仅在立绘渲染周期内覆盖 RimWorld 的爬行头部旋转。
    public static class CrawlingNightmarePortraitRenderContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own depth and facing; the depth counter lets
        /// Begin/End scopes nest.
        /// </summary>
        [ThreadStatic]
        private static int activeDepth;

        [ThreadStatic]
        private static Rot4 facing;

        public static bool Active => activeDepth > 0;

        public static Rot4 Facing => facing;

        public static void Begin(Rot4 renderFacing)
        {
            facing = renderFacing;
            activeDepth++;
        }

        public static void End()
        {
            // Clamped at zero so an extra End cannot drive the depth negative.
            activeDepth = Math.Max(0, activeDepth - 1);
        }
    }

    // ===== 校正噩梦立绘中爬行状态的头部朝向 =====
    [HarmonyPatch(typeof(PawnRenderNodeWorker_Head), nameof(PawnRenderNodeWorker_Head.RotationFor))]
    public static class CrawlingNightmareHeadRotationPatch
    {
        public static void Postfix(PawnDrawParms parms, ref Quaternion __result)
        {
            // Rotation is added only inside a Begin/End scope; when the pawn itself is crawling,
            // the original result is kept.
            if (!CrawlingNightmarePortraitRenderContext.Active || parms.pawn?.Crawling == true)
            {
                return;
            }

            float angle = PawnRenderUtility.CrawlingHeadAngle(CrawlingNightmarePortraitRenderContext.Facing);
            // A zero angle for this facing leaves the result untouched; otherwise the head is
            // turned about the up axis.
            if (!Mathf.Approximately(angle, 0f))
            {
                __result *= Quaternion.AngleAxis(angle, Vector3.up);
            }
        }
    }
}
