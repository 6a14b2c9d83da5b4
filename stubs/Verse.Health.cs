// Stand-in for the game (Verse): health, hediffs and their comps. Plain work only: lists and timers.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse
{
    /// <summary>
    /// Hediffs are built from their defs with one comp per comp entry, ticked on each health tick,
    /// and dropped from the set once a comp marks them for removal; the disappears comp counts its
    /// ticks down to that point.
    /// </summary>
    public class HediffStage { public string label; }

    public class HediffCompProperties
    {
        public Type compClass;
        public IntRange disappearsAfterTicks;
    }

    public class HediffCompProperties_Disappears : HediffCompProperties
    {
        public HediffCompProperties_Disappears() { compClass = typeof(HediffComp_Disappears); }
    }

    public class HediffDef : Def
    {
        public Type hediffClass = typeof(HediffWithComps);
        public List<HediffCompProperties> comps;
        public List<HediffStage> stages;
    }

    public class Hediff : IExposable
    {
        public HediffDef def;
        public Pawn pawn;
        public int ageTicks;
        public float Severity = 1f;
        public bool ShouldRemove;
        public virtual string Label => def?.label ?? def?.defName;
        public virtual void PostMake() { }
        public virtual void PostAdd() { }
        public virtual void Tick() { ageTicks++; }
        public T TryGetComp<T>() where T : HediffComp => (this as HediffWithComps)?.comps.OfType<T>().FirstOrDefault();
        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref ageTicks, "ageTicks");
            Scribe_Values.Look(ref Severity, "severity", 1f);
        }
    }

    public class HediffWithComps : Hediff
    {
        public List<HediffComp> comps = new List<HediffComp>();

        public override void PostMake()
        {
            foreach (HediffCompProperties props in def.comps ?? new List<HediffCompProperties>())
            {
                HediffComp comp = (HediffComp)Activator.CreateInstance(props.compClass);
                comp.parent = this;
                comp.props = props;
                comps.Add(comp);
                comp.CompPostMake();
            }
        }

        public override void Tick()
        {
            base.Tick();
            foreach (HediffComp comp in comps) comp.CompPostTick();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Loading reruns PostMake here, so every comp's CompPostMake fires again before its
            // saved values are read back; the game only rebuilds the comps at this point.
            if (Scribe.mode == LoadSaveMode.LoadingVars) PostMake();
            foreach (HediffComp comp in comps) comp.CompExposeData();
        }
    }

    public abstract class HediffComp
    {
        public HediffWithComps parent;
        public HediffCompProperties props;
        public virtual void CompPostMake() { }
        public virtual void CompPostTick() { }
        public virtual void CompExposeData() { }
    }

    public class HediffComp_Disappears : HediffComp
    {
        public int ticksToDisappear;
        public override void CompPostMake() => ticksToDisappear = props.disappearsAfterTicks.RandomInRange;
        public void SetDuration(int ticks) => ticksToDisappear = ticks;
        public override void CompPostTick()
        {
            ticksToDisappear--;
            if (ticksToDisappear <= 0) parent.ShouldRemove = true;
        }
        public override void CompExposeData() => Scribe_Values.Look(ref ticksToDisappear, "ticksToDisappear");
    }

    public static class HediffMaker
    {
        public static Hediff MakeHediff(HediffDef def, Pawn pawn)
        {
            Hediff hediff = (Hediff)Activator.CreateInstance(def.hediffClass ?? typeof(HediffWithComps));
            hediff.def = def;
            hediff.pawn = pawn;
            hediff.PostMake();
            return hediff;
        }
    }

    public class HediffSet
    {
        public Pawn pawn;
        public List<Hediff> hediffs = new List<Hediff>();
        public HediffSet(Pawn pawn) { this.pawn = pawn; }
        public bool HasHediff(HediffDef def) => hediffs.Any(h => h.def == def);
        public Hediff GetFirstHediffOfDef(HediffDef def) => hediffs.FirstOrDefault(h => h.def == def);
    }

    public class Pawn_HealthTracker : IExposable
    {
        public Pawn pawn;
        public HediffSet hediffSet;
        private bool dead, downed;
        public Pawn_HealthTracker() { }
        public Pawn_HealthTracker(Pawn pawn) { this.pawn = pawn; hediffSet = new HediffSet(pawn); }
        public bool Dead => dead;
        public bool Downed { get => downed; set => downed = value; }
        /// <summary>
        /// Always true in this stub, whereas the game works it out from the pawn's state.
        /// </summary>
        public bool CanCrawl => true;
        public void SetDead() => dead = true;

        public void AddHediff(Hediff hediff)
        {
            hediff.pawn = pawn;
            hediffSet.hediffs.Add(hediff);
            hediff.PostAdd();
        }

        public Hediff AddHediff(HediffDef def)
        {
            Hediff hediff = HediffMaker.MakeHediff(def, pawn);
            AddHediff(hediff);
            return hediff;
        }

        public void RemoveHediff(Hediff hediff) => hediffSet.hediffs.Remove(hediff);

        public void Reset()
        {
            hediffSet = new HediffSet(pawn);
            dead = false;
            downed = false;
        }

        public void Notify_Resurrected()
        {
            dead = false;
            downed = false;
        }

        public void HealthTick()
        {
            if (dead) return;
            foreach (Hediff h in hediffSet.hediffs.ToList())
            {
                h.Tick();
                if (h.ShouldRemove) RemoveHediff(h);
            }
        }

        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.LoadingVars) hediffSet = new HediffSet(pawn);
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Values.Look(ref downed, "downed");
            Scribe_Collections.Look(ref hediffSet.hediffs, "hediffs", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.LoadingVars) foreach (Hediff h in hediffSet.hediffs ??= new List<Hediff>()) h.pawn = pawn;
        }
    }
}
