/*
 * Makes one chanter carry the selected corpse to the ritual's target cell before the rest of the
 * ritual runs. Start locks the corpse in the soul storage component and orders the carry job
 * unless the corpse is already on the cell. Tick locks it again on every call and ends the step
 * once the spawned corpse lies on the target cell. It cancels the ritual if the corpse is gone,
 * the carrier is dead or downed, or the job cannot be ordered again. Role, index and corpse are
 * saved with the game.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual
{
	public sealed class PsychicRitualToil_DeliverResurrectionCorpse : PsychicRitualToil
	{
		private PsychicRitualRoleDef carrierRole;

		/// <summary>
		/// Index into the role's assigned pawns; Carrier clamps it to the list.
		/// </summary>
		private int carrierIndex;

		private Corpse corpse;

		/// <summary>
		/// Used when the game loads saved data, before ExposeData fills the fields.
		/// </summary>
		public PsychicRitualToil_DeliverResurrectionCorpse()
		{
		}

		public PsychicRitualToil_DeliverResurrectionCorpse(PsychicRitualRoleDef carrierRole, int carrierIndex = 0)
		{
			this.carrierRole = carrierRole;
			this.carrierIndex = carrierIndex;
		}

		public override void Start(PsychicRitual psychicRitual, PsychicRitualGraph parent)
		{
			corpse = (psychicRitual.assignments as ResurrectionRitualRoleAssignments)?.SelectedCorpse;
			if (corpse != null)
			{
				GameComponent_ResurrectionSoulStorage.Current?.LockRitualCorpse(corpse);
			}

			if (corpse?.Spawned == true && corpse.Position == psychicRitual.assignments.Target.Cell)
			{
				return;
			}

			TryIssueDeliveryJob(psychicRitual);
		}

		public override void UpdateAllDuties(PsychicRitual psychicRitual, PsychicRitualGraph parent)
		{
			foreach (Pawn pawn in psychicRitual.assignments.AllAssignedPawns)
			{
				// All participants idle at the target while the corpse is moved.
				SetPawnDuty(pawn, psychicRitual, parent, DutyDefOf.Idle, (LocalTargetInfo)psychicRitual.assignments.Target, null, null);
			}
		}

		public override bool Tick(PsychicRitual psychicRitual, PsychicRitualGraph parent)
		{
			if (corpse == null || corpse.Destroyed)
			{
				psychicRitual.CancelPsychicRitual("ARR_CorpseDeliveryFailed".Translate());
				return true;
			}

			GameComponent_ResurrectionSoulStorage.Current?.LockRitualCorpse(corpse);
			if (corpse.Spawned && corpse.Position == psychicRitual.assignments.Target.Cell)
			{
				return true;
			}

			Pawn carrier = Carrier(psychicRitual);
			if (carrier == null || carrier.Dead || carrier.Downed)
			{
				psychicRitual.CancelPsychicRitual("ARR_CorpseDeliveryFailed".Translate());
				return true;
			}

			// While the carrier holds the corpse, the step waits instead of ordering the job
			// again.
			if (carrier.carryTracker?.CarriedThing == corpse)
			{
				return false;
			}

			// The job is ordered again only when the carrier is doing something else; if that
			// fails, the ritual is cancelled.
			if (carrier.CurJob?.def?.defName != "ARR_DeliverCorpseToRitual" && !TryIssueDeliveryJob(psychicRitual))
			{
				psychicRitual.CancelPsychicRitual("ARR_CorpseDeliveryFailed".Translate());
				return true;
			}

			return false;
		}

		public override string GetReport(PsychicRitual psychicRitual, PsychicRitualGraph parent)
		{
			return "ARR_ReportDeliveringCorpseToRitual".Translate();
		}

		public override string GetJobReport(PsychicRitual psychicRitual, PsychicRitualGraph parent, Pawn pawn)
		{
			if (pawn != Carrier(psychicRitual))
			{
				return base.GetJobReport(psychicRitual, parent, pawn);
			}
			return "ARR_ReportDeliveringCorpseToRitual".Translate();
		}

		public override void ExposeData()
		{
			base.ExposeData();
			Scribe_Defs.Look(ref carrierRole, "carrierRole");
			Scribe_Values.Look(ref carrierIndex, "carrierIndex", 0);
			Scribe_References.Look(ref corpse, "corpse");
		}

		private Pawn Carrier(PsychicRitual psychicRitual)
		{
			System.Collections.Generic.List<Pawn> carriers = psychicRitual?.assignments?.AssignedPawns(carrierRole).Where(pawn => pawn != null).ToList();
			if (carriers.NullOrEmpty())
			{
				return null;
			}
			// For example, index 3 with two carriers picks the second one.
			return carriers[Mathf.Clamp(carrierIndex, 0, carriers.Count - 1)];
		}

		private bool TryIssueDeliveryJob(PsychicRitual psychicRitual)
		{
			Pawn carrier = Carrier(psychicRitual);
			if (carrier == null || carrier.Dead || carrier.Downed || corpse == null || corpse.Destroyed)
			{
				return false;
			}

			if (corpse.Spawned && corpse.Position == psychicRitual.assignments.Target.Cell)
			{
				return true;
			}

			// Reach is checked only for a spawned corpse; a corpse held by someone skips this
			// check.
			if (corpse.Spawned && !carrier.CanReach(corpse, PathEndMode.ClosestTouch, Danger.Deadly))
			{
				return false;
			}

			if (!carrier.CanReserve(corpse, 1, -1, null, true))
			{
				return false;
			}

			JobDef jobDef = DefDatabase<JobDef>.GetNamedSilentFail("ARR_DeliverCorpseToRitual");
			if (jobDef == null)
			{
				return false;
			}

			// A player-forced job tied to the ritual's lord, carrying one corpse even if it is
			// forbidden.
			Job job = JobMaker.MakeJob(jobDef, corpse, psychicRitual.assignments.Target.Cell);
			job.count = 1;
			job.ignoreForbidden = true;
			job.playerForced = true;
			job.lord = psychicRitual.lord;
			return carrier.jobs.TryTakeOrderedJob(job);
		}
	}
}
