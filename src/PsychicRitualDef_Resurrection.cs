/*
 * Runs a psychic ritual that puts a selected stored soul into a selected corpse and requires a
 * bioferrite offering of 180 units. CreateToils sets the order of steps: one chanter delivers the
 * corpse, chanters gather the bioferrite (when its def exists), the standard invocation gather and
 * invoke follow, then a 120-tick wait and the resurrection. BlockingIssues checks soul, corpse and
 * whether enough bioferrite is reachable by up to three chanters. TryConsumeBioferriteOffering
 * counts what assigned pawns carry or hold and destroys exactly the required amount, or nothing if
 * they hold too little. Invokers and chanters share one evenly spaced circle around the target
 * cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.AI.Group;

namespace AnomalyResurrectionRitual
{
	public sealed class PsychicRitualDef_Resurrection : PsychicRitualDef_InvocationCircle
	{
		private const string BioferriteDefName = "Bioferrite";

		private const int BioferriteCarrierCount = 3;

		private const int BioferritePerCarrierCount = 60;

		/// <summary>
		/// 3 × 60 = 180 units in total; the gathering toil is given both factors, so each of three
		/// carriers is asked for 60.
		/// </summary>
		private const int BioferriteOfferingCount = BioferriteCarrierCount * BioferritePerCarrierCount;

		/// <summary>
		/// Zero-based index into the chanter list, so this is the fourth chanter; the delivery toil
		/// clamps it, so with only two chanters the second one carries the corpse.
		/// </summary>
		private const int CorpseCarrierParticipantIndex = 3;

		public override PsychicRitualCandidatePool FindCandidatePool()
		{
			// Candidates are free colonists spawned on the current map; with Anomaly active,
			// subhuman pawns are left out. The second pool list is empty.
			return new PsychicRitualCandidatePool(Find.CurrentMap.mapPawns.FreeColonistsSpawned
				.Where(p => !ModsConfig.AnomalyActive || !p.IsSubhuman)
				.ToList(),
				new List<Pawn>());
		}

		public override PsychicRitualRoleAssignments BuildRoleAssignments(TargetInfo target)
		{
			// The custom assignments type holds the selected soul and corpse; BlockingIssues and
			// the delivery toil cast back to it to read them.
			return new ResurrectionRitualRoleAssignments(Roles, target);
		}

		private static IngredientCount BioferriteOffering
		{
			get
			{
				// The def is looked up on every access without logging an error. Every caller
				// treats a null offering as a missing bioferrite def.
				ThingDef bioferriteDef = DefDatabase<ThingDef>.GetNamedSilentFail(BioferriteDefName);
				if (bioferriteDef == null)
				{
					return null;
				}

				IngredientCount offering = new IngredientCount();
				offering.filter.SetAllow(bioferriteDef, true);
				offering.SetBaseCount(BioferriteOfferingCount);
				return offering;
			}
		}

		public override List<PsychicRitualToil> CreateToils(PsychicRitual psychicRitual, PsychicRitualGraph parent)
		{
			// Rolled once, so the invoke toil gets this one value.
			float hoursUntilOutcome = this.hoursUntilOutcome.RandomInRange;
			IReadOnlyDictionary<PsychicRitualRoleDef, List<IntVec3>> rolePositions = GenerateRolePositions(psychicRitual.assignments);
			IngredientCount bioferriteOffering = BioferriteOffering;

			List<PsychicRitualToil> toils = new List<PsychicRitualToil>();
			// Corpse delivery comes first, so the corpse is on the target cell before the offering
			// is gathered or the circle forms.
			toils.Add(new PsychicRitualToil_DeliverResurrectionCorpse(this.ChanterRole, CorpseCarrierParticipantIndex));
			// Without the bioferrite def the gathering step is dropped; BlockingIssues reports the
			// same condition.
			if (bioferriteOffering != null)
			{
				toils.Add(new PsychicRitualToil_GatherResurrectionOffering(this.ChanterRole, bioferriteOffering, BioferriteCarrierCount, BioferritePerCarrierCount));
			}

			// RequiredOffering is the base def's own offering and is separate from the bioferrite
			// one; the resurrection toil runs only after the invoke and the 120-tick wait.
			toils.AddRange(new PsychicRitualToil[]
			{
				new PsychicRitualToil_GatherForInvocation(psychicRitual, this, rolePositions),
				new PsychicRitualToil_MonolithInvoke(InvokerRole, PositionsFor(rolePositions, InvokerRole), TargetRole, PositionsFor(rolePositions, TargetRole), ChanterRole, PositionsFor(rolePositions, ChanterRole), DefenderRole, PositionsFor(rolePositions, DefenderRole), RequiredOffering)
				{
					hoursUntilHoraxEffect = hoursUntilHoraxEffect.RandomInRange,
					hoursUntilOutcome = hoursUntilOutcome
				},
				new PsychicRitualToil_Wait(120),
				new PsychicRitualToil_ResurrectSoul()
			});

			return toils;
		}

		public override IEnumerable<string> BlockingIssues(PsychicRitualRoleAssignments assignments, Map map)
		{
			foreach (string issue in base.BlockingIssues(assignments, map))
			{
				yield return issue;
			}

			// Any other assignments type cannot name a soul, so it is reported as a missing soul
			// and the other checks are skipped.
			if (!(assignments is ResurrectionRitualRoleAssignments resurrectionAssignments))
			{
				yield return "ARR_NoStoredSoul".Translate();
				yield break;
			}

			SoulRecord soul = resurrectionAssignments.SelectedSoul;
			Corpse corpse = resurrectionAssignments.SelectedCorpse;

			// Soul and corpse are checked independently, so both problems can be listed at once.
			if (soul == null)
			{
				yield return "ARR_NoStoredSoul".Translate();
			}
			else if (!soul.Resurrectable)
			{
				yield return "ARR_SoulInvalid".Translate();
			}

			if (corpse == null)
			{
				yield return "ARR_NoValidCorpse".Translate();
			}
			else if (!ResurrectionRitualUtility.IsValidBodyCorpse(corpse, map, true))
			{
				yield return "ARR_CorpseInvalid".Translate();
			}

			// Only the first three chanters on this map count as gatherers; the reachable total
			// found is shown in the message.
			IngredientCount bioferriteOffering = BioferriteOffering;
			if (bioferriteOffering == null)
			{
				yield return "Bioferrite thing def is missing.";
			}
			else if (!OfferingReachable(map, BioferriteGatherers(assignments, map), bioferriteOffering, out int reachableCount))
			{
				yield return "PsychicRitualOfferingsInsufficient".Translate(bioferriteOffering.SummaryFilterFirst, reachableCount);
			}
		}

		public override TaggedString TimeAndOfferingLabel()
		{
			TaggedString result = base.TimeAndOfferingLabel();
			IngredientCount bioferriteOffering = BioferriteOffering;
			if (bioferriteOffering != null)
			{
				// The offering line appears only when the def exists; the corpse requirement line
				// is always added.
				result += "\n" + "PsychicRitualRequiredOffering".Translate().CapitalizeFirst() + ": " + bioferriteOffering.SummaryFilterFirst;
			}
			return result + "\n" + "ARR_RequiredCorpse".Translate();
		}

		public override TaggedString OutcomeDescription(FloatRange qualityRange, string qualityNumber, PsychicRitualRoleAssignments assignments)
		{
			// Uses the midpoint of the quality range, so a range of 0.4–0.8 is described with the
			// shock duration for 0.6.
			int shockDuration = ResurrectionRitualUtility.RitualShockDurationTicksFromQuality(qualityRange.Average);
			return outcomeDescription.Formatted()
				+ "\n\n"
				+ "ARR_RitualShockDurationOutcome".Translate(shockDuration.ToStringTicksToPeriod()).Resolve();
		}

		/// <summary>
		/// Counts held bioferrite across all assigned pawns on the ritual's map, not only chanters.
		/// Nothing is destroyed unless the total held meets the requirement.
		/// </summary>
		public static bool TryConsumeBioferriteOffering(PsychicRitual psychicRitual, out TaggedString failureReason)
		{
			failureReason = TaggedString.Empty;

			IngredientCount bioferriteOffering = BioferriteOffering;
			Map map = psychicRitual?.Map;
			// A null ritual, map or assignments also gets the missing-def message.
			if (bioferriteOffering == null || map == null || psychicRitual?.assignments == null)
			{
				failureReason = "Bioferrite thing def is missing.";
				return false;
			}

			List<Pawn> gatherers = psychicRitual.assignments.AllAssignedPawns
				.Where(pawn => pawn != null && pawn.MapHeld == map)
				.ToList();
			// Rounds the float base count up; here it gives 180.
			int requiredCount = Mathf.CeilToInt(bioferriteOffering.GetBaseCount());
			int availableCount = HeldOfferingCount(gatherers, bioferriteOffering);
			if (availableCount < requiredCount)
			{
				failureReason = "PsychicRitualOfferingsInsufficient".Translate(bioferriteOffering.SummaryFilterFirst, availableCount);
				return false;
			}

			ConsumeHeldOfferingThings(gatherers, bioferriteOffering, requiredCount);
			// Refreshes colony resource totals after the destroyed units leave the map.
			map?.resourceCounter?.UpdateResourceCounts();
			return true;
		}

		/// <summary>
		/// Takes chanters in assignment order, skips any not on this map, and stops at three.
		/// </summary>
		private List<Pawn> BioferriteGatherers(PsychicRitualRoleAssignments assignments, Map map)
		{
			if (assignments == null || map == null)
			{
				return new List<Pawn>();
			}

			return assignments.AssignedPawns(ChanterRole)
				.Where(pawn => pawn != null && pawn.MapHeld == map)
				.Take(BioferriteCarrierCount)
				.ToList();
		}

		/// <summary>
		/// Sums the stack sizes of every matching stack on the map that at least one handler may
		/// use and can reserve and reach.
		/// </summary>
		private static List<Thing> ReachableOfferingThings(Map map, List<Pawn> handlers, IngredientCount offering, out int reachableCount)
		{
			reachableCount = 0;
			List<Thing> result = new List<Thing>();
			if (map == null || handlers.NullOrEmpty() || offering == null)
			{
				return result;
			}

			List<Thing> candidates = map.listerThings.ThingsMatchingFilter(offering.filter).ToList();
			foreach (Thing thing in candidates)
			{
				// Destroyed, empty or fogged stacks are skipped before any pathing check.
				if (thing == null || thing.Destroyed || thing.stackCount <= 0 || thing.Fogged())
				{
					continue;
				}

				foreach (Pawn pawn in handlers)
				{
					if (pawn == null || thing.IsForbidden(pawn) || !pawn.CanReserveAndReach(thing, PathEndMode.Touch, pawn.NormalMaxDanger()))
					{
						continue;
					}

					result.Add(thing);
					reachableCount += thing.stackCount;
					// Stops after the first pawn that qualifies, so a 75-unit stack reachable by
					// two pawns adds 75, not 150.
					break;
				}
			}

			return result;
		}

		/// <summary>
		/// Adds the carried thing and the directly held inventory stacks that pass the filter. For
		/// example, carrying 40 with 30 and 20 in inventory gives 90.
		/// </summary>
		public static int HeldOfferingCount(IEnumerable<Pawn> pawns, IngredientCount offering)
		{
			int count = 0;
			if (pawns == null || offering == null)
			{
				return count;
			}

			foreach (Pawn pawn in pawns)
			{
				if (pawn == null)
				{
					continue;
				}

				Thing carried = pawn.carryTracker?.CarriedThing;
				if (carried != null && !carried.Destroyed && offering.filter.Allows(carried))
				{
					count += carried.stackCount;
				}

				if (pawn.inventory != null)
				{
					foreach (Thing held in pawn.inventory.GetDirectlyHeldThings())
					{
						if (held != null && !held.Destroyed && offering.filter.Allows(held))
						{
							count += held.stackCount;
						}
					}
				}
			}

			return count;
		}

		public static int HeldOfferingCount(Pawn pawn, IngredientCount offering)
		{
			// A null pawn holds zero.
			return pawn == null ? 0 : HeldOfferingCount(new[] { pawn }, offering);
		}

		/// <summary>
		/// Takes from pawns in order, carried thing first, then inventory, until the count is met.
		/// For example, with 180 needed, pawn A carrying 60 with 50 in inventory and pawn B
		/// carrying 100: it takes 60, then 50, then 70 from B, which keeps 30.
		/// </summary>
		private static void ConsumeHeldOfferingThings(IEnumerable<Pawn> pawns, IngredientCount offering, int count)
		{
			int remaining = count;
			foreach (Pawn pawn in pawns)
			{
				if (remaining <= 0)
				{
					return;
				}

				if (pawn == null)
				{
					continue;
				}

				ConsumeThingIfAllowed(pawn.carryTracker?.CarriedThing, offering, ref remaining);

				if (remaining > 0 && pawn.inventory != null)
				{
					// Walks a copy, because destroying split-off items can remove them from the
					// inventory while the loop runs.
					foreach (Thing held in pawn.inventory.GetDirectlyHeldThings().ToList())
					{
						ConsumeThingIfAllowed(held, offering, ref remaining);
						if (remaining <= 0)
						{
							break;
						}
					}
				}
			}
		}

		private static void ConsumeThingIfAllowed(Thing thing, IngredientCount offering, ref int remaining)
		{
			if (remaining <= 0 || thing == null || thing.Destroyed || thing.stackCount <= 0 || !offering.filter.Allows(thing))
			{
				return;
			}

			// Takes at most what is still needed; a partly used stack keeps the rest.
			int takenCount = Mathf.Min(remaining, thing.stackCount);
			thing.SplitOff(takenCount).Destroy(DestroyMode.Vanish);
			remaining -= takenCount;
		}

		private static IEnumerable<IntVec3> PositionsFor(IReadOnlyDictionary<PsychicRitualRoleDef, List<IntVec3>> positions, PsychicRitualRoleDef role)
		{
			// A null role or a role with no entry gets no cells.
			return role != null && positions.TryGetValue(role, out List<IntVec3> cells) ? cells : Enumerable.Empty<IntVec3>();
		}

		private IReadOnlyDictionary<PsychicRitualRoleDef, List<IntVec3>> GenerateRolePositions(PsychicRitualRoleAssignments assignments)
		{
			Dictionary<PsychicRitualRoleDef, List<IntVec3>> rolePositions = new Dictionary<PsychicRitualRoleDef, List<IntVec3>>();
			foreach (PsychicRitualRoleDef role in Roles)
			{
				rolePositions[role] = new List<IntVec3>();
			}

			// The floor of 1 avoids a division by zero in CellOnCircle. For example, 1 invoker and
			// 4 chanters give 5 slots, 72° apart.
			int circleParticipants = Math.Max(1, assignments.RoleAssignedCount(ChanterRole) + assignments.RoleAssignedCount(InvokerRole));
			// One counter runs across invokers and then chanters, so the two roles take
			// consecutive slots on the same circle.
			int circleIndex = 0;

			foreach (Pawn pawn in assignments.AssignedPawns(InvokerRole))
			{
				rolePositions[InvokerRole].Add(CellOnCircle(assignments, circleIndex++, circleParticipants, invocationCircleRadius));
			}

			foreach (Pawn pawn in assignments.AssignedPawns(ChanterRole))
			{
				rolePositions[ChanterRole].Add(CellOnCircle(assignments, circleIndex++, circleParticipants, invocationCircleRadius));
			}

			if (TargetRole != null)
			{
				foreach (Pawn pawn in assignments.AssignedPawns(TargetRole))
				{
					// Every target-role pawn is placed on the centre cell.
					rolePositions[TargetRole].Add(assignments.Target.Cell);
				}
			}

			if (DefenderRole != null)
			{
				int defenderCount = Math.Max(1, assignments.RoleAssignedCount(DefenderRole));
				bool preferSpawnedMap = assignments.AllAssignedPawns.Any(p => p.Faction == Faction.OfPlayer);
				int defenderIndex = 0;
				foreach (Pawn pawn in assignments.AssignedPawns(DefenderRole))
				{
					// Defenders use their own even spacing on a circle 5 cells wider, then the
					// base helper adjusts each one within 8 cells.
					IntVec3 best = CellOnCircle(assignments, defenderIndex++, defenderCount, invocationCircleRadius + 5f);
					best = GetBestStandableRolePosition(preferSpawnedMap, best, assignments.Target.Cell, assignments.Target.Map, 8f);
					rolePositions[DefenderRole].Add(best);
				}
			}

			return rolePositions;
		}

		private static IntVec3 CellOnCircle(PsychicRitualRoleAssignments assignments, int index, int count, float radius)
		{
			// An unwalkable slot falls back to the centre cell, so several pawns can end up there.
			IntVec3 cell = assignments.Target.Cell + IntVec3.FromPolar(360f * index / count, radius);
			if (!cell.Walkable(assignments.Target.Map))
			{
				return assignments.Target.Cell;
			}
			return cell;
		}
	}
}
