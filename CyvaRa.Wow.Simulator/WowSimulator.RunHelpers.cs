/*
 * Carries a simulator run through setup, housekeeping and teardown. ResetNpcsTasks rebuilds the
 * per-run NPC state, then derives the checkpoint lists (untargetable windows, heal-event windows,
 * boss phases) and schedules the NPC tasks. IntersectIntervalLists supplies the interval
 * arithmetic those steps rely on. OnRunCompleted closes open effects, pets and unit timings and
 * computes tank metrics. The rest covers log insertion, pet and repeater suspension, snapshotting,
 * buff cache keys and dependent stat recalculation, and building the expression cache, whose bit
 * positions must fit the 64-bit buff key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using CyvaRa.OpenSource;
using CyvaRa.Wow.Log;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Simulator.Effects;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator
{
	internal partial class WowSimulator : SimulatorBase
	{
		/// <summary>
		/// Must run before each simulation. It clears the checkpoint lists, empties the NPC linked
		/// list, resets NPCs in anchor order, then recomputes every checkpoint list from the
		/// freshly reset NPCs.
		/// </summary>
		private void ResetNpcsTasks()
		{
			AoeCheckpoints.Clear();
			_aoeCheckpointPos = 0;
			MovementCheckpoints.Clear();
			_moveCheckpointPos = 0;
			NoTargetCheckpoints.Clear();
			_noTargetCheckpointPos = 0;
			PhaseCheckpoints.Clear();
			_phaseCheckpointPos = 0;

			// The heal-event dictionary is filled with one list per enum value only once; later
			// resets just clear those lists and their read positions.
			if (HealEventCheckpoints.Count == 0)
			{
				foreach (SimHealEventTypes type in TrEnum.GetValues<SimHealEventTypes>())
				{
					HealEventCheckpoints[type] = new List<AoeCheckpoint>();
				}
			}
			foreach (KeyValuePair<SimHealEventTypes, List<AoeCheckpoint>> pair in HealEventCheckpoints)
			{
				pair.Value.Clear();
				_healEventCheckpointPos[pair.Key] = 0;
			}
			_healCdUsed = false;

			HashSet<string> done = new HashSet<string>();
			// Walks the linked list from its head and unlinks each node so no NPC keeps stale
			// neighbour links. The local "previous" holds the following node.
			while (_firstNpc != null)
			{
				_firstNpc.InNpcList = false;
				NpcTask previous = _firstNpc.NextNpc;
				_firstNpc.NextNpc = null;
				if (previous != null)
				{
					previous.PreviousNpc = null;
				}
				_firstNpc = previous;
			}
			_lastNpc = null;
			// NPCs without an anchor are reset first so that anchored NPCs, reset later, can rely
			// on their anchor's new state.
			foreach (NpcTask npcTask in _npcTasks.Where(x => x.Json.AnchorTo == null))
			{
				npcTask.Reset();
				done.Add(npcTask.Json.Name);
			}
			List<NpcTask> intervalTasks = _npcTasks.Where(x => !done.Contains(x.Json.Name)).ToList();
			while (intervalTasks.Count > 0)
			{
				// Each pass resets one NPC whose anchor is already reset. If none qualifies, no
				// remaining task can ever be reached, as with a cycle, and the run is rejected.
				NpcTask npcTask = intervalTasks.FirstOrDefault(x => done.Contains(x.Json.AnchorTo));
				if (npcTask == null) throw new ChillFormatException("There was a circular reference in NPC interval anchors.");
				npcTask.Reset();
				intervalTasks.Remove(npcTask);
				done.Add(npcTask.Json.Name);
			}

			// The intersection of every scheduled NPC's untargetable intervals gives the times
			// when no NPC can be targeted. It stays null, giving no checkpoints, when every NPC is
			// on demand.
			List<int> noTargetIntervals = null;
			foreach (NpcTask npcTask in _npcTasks)
			{
				if (npcTask.OnDemand) continue;

				List<int> untargetableIntervals = npcTask.GetUntargetableIntervals().ToList();
				if (noTargetIntervals == null)
				{
					noTargetIntervals = untargetableIntervals;
				}
				else
				{
					noTargetIntervals = IntersectIntervalLists(noTargetIntervals, untargetableIntervals);
				}
			}
			for (int i = 0; i < (noTargetIntervals?.Count ?? 0); i += 2)
			{
				// Interval lists are flat start/end pairs, so each even index starts a checkpoint
				// and the next value ends it.
				NoTargetCheckpoints.Add(new AoeCheckpoint { TimeMs = noTargetIntervals[i], DurationMs = noTargetIntervals[i + 1] - noTargetIntervals[i] });
			}

			if (Character.SubSpec.IsHealer() || Character.SubSpec.IsTank())
			{
				foreach (NpcTask npcTask in _npcTasks)
				{
					if (npcTask.OnDemand) continue;

					foreach (SimHealEventTypes type in HealEventCheckpoints.Keys)
					{
						int[] intervals = npcTask.GetIntervalsOfHealEventType(type);
						for (int i = 0; i < intervals.Length; i += 2)
						{
							HealEventCheckpoints[type].Add(new AoeCheckpoint { TimeMs = intervals[i], DurationMs = intervals[i + 1] - intervals[i] });
						}
					}
				}
				foreach (SimHealEventTypes type in HealEventCheckpoints.Keys)
				{
					List<AoeCheckpoint> checkpoints = HealEventCheckpoints[type];
					// merge checkpoints that overlap each other (due to multiple mobs, or multiple triggers)
					checkpoints.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
					// Walking backwards over the start-sorted list lets each merge fold into the
					// earlier entry, which is then compared with its own predecessor. For example,
					// 1000 (+2000) and 2500 (+1000) overlap because 2500 <= 3000, so they merge
					// into 1000 (+2500).
					for (int i = checkpoints.Count - 1; i >= 1; i--)
					{
						if (checkpoints[i].TimeMs <= checkpoints[i - 1].TimeMs + checkpoints[i - 1].DurationMs)
						{
							checkpoints[i - 1].DurationMs = Math.Max(
								checkpoints[i].TimeMs + checkpoints[i].DurationMs,
								checkpoints[i - 1].TimeMs + checkpoints[i - 1].DurationMs)
								- checkpoints[i - 1].TimeMs;
							checkpoints.RemoveAt(i);
						}
					}
				}
				foreach (SimHealEventTypes evt in HealEventCheckpoints.Keys)
				{
					List<AoeCheckpoint> checkpoints = HealEventCheckpoints[evt];
					List<int> targetableIntervals = new List<int>();
					foreach (AoeCheckpoint checkpoint in checkpoints)
					{
						targetableIntervals.Add(checkpoint.TimeMs);
						targetableIntervals.Add(checkpoint.TimeMs + checkpoint.DurationMs);
					}
					// Checkpoints of any heal-event type with a higher enum value take precedence:
					// each one's time is cut out of this type's intervals.
					foreach (List<AoeCheckpoint> parentCheckpoints in HealEventCheckpoints.Where(x => x.Key > evt).Select(x => x.Value))
					{
						if (parentCheckpoints.Count == 0) continue;
						List<int> thisTargetableIntervals = new List<int>();
						foreach (AoeCheckpoint checkpoint in parentCheckpoints)
						{
							thisTargetableIntervals.Add(checkpoint.TimeMs);
							thisTargetableIntervals.Add(checkpoint.TimeMs + checkpoint.DurationMs);
						}
						// inject beginning target and end target
						thisTargetableIntervals.Insert(0, Math.Min(0, thisTargetableIntervals[0]));
						thisTargetableIntervals.Add(Math.Max(DurationMs, thisTargetableIntervals[thisTargetableIntervals.Count - 1]));
						// collapse double 0 or double DurationMs at the ends
						if (thisTargetableIntervals.Count > 1 && thisTargetableIntervals[1] == thisTargetableIntervals[0])
						{
							thisTargetableIntervals.RemoveAt(0);
							thisTargetableIntervals.RemoveAt(0);
						}
						if (thisTargetableIntervals.Count > 1 && thisTargetableIntervals[thisTargetableIntervals.Count - 2] == thisTargetableIntervals[thisTargetableIntervals.Count - 1])
						{
							thisTargetableIntervals.RemoveAt(thisTargetableIntervals.Count - 1);
							thisTargetableIntervals.RemoveAt(thisTargetableIntervals.Count - 1);
						}

						targetableIntervals = IntersectIntervalLists(thisTargetableIntervals, targetableIntervals);
					}

					checkpoints.Clear();
					for (int i = 0; i < targetableIntervals.Count; i += 2)
					{
						checkpoints.Add(new AoeCheckpoint { TimeMs = targetableIntervals[i], DurationMs = targetableIntervals[i + 1] - targetableIntervals[i] });
					}
				}
			}

			// calculate phase checkpoints
			List<BossPhaseJson> phases = _boss.Phases;
			// Without configured phases, a single phase covering the whole fight is used.
			if (!(phases?.Count > 0)) phases = new List<BossPhaseJson> { new BossPhaseJson { Name = "PhaseOne", TotalPercent = 1 } };
			int staticMs = 0;
			foreach (BossPhaseJson phase in phases)
			{
				if (phase.TotalDurationSec > 0)
				{
					staticMs += Convert.ToInt32(phase.TotalDurationSec * 1000);
				}
			}
			// Phases with a fixed length are reserved first. DynamicPercent shares out only the
			// remaining time, while TotalPercent is a share of the whole fight.
			double dynamicMs = Math.Max(DurationMs - staticMs, 0);
			int phaseStartMs = 0;
			for (int i = 0; i < phases.Count; i++)
			{
				BossPhaseJson phase = phases[i];
				int lengthMs = 0;
				if (phase.TotalDurationSec > 0)
				{
					lengthMs = Convert.ToInt32(phase.TotalDurationSec * 1000);
				}
				else if (phase.DynamicPercent > 0)
				{
					// For example, with DurationMs 300000, one fixed 60 s phase and two phases at
					// DynamicPercent 0.5, dynamicMs is 240000, so the phases run 0–60000,
					// 60000–180000 and 180000–300000.
					lengthMs = Convert.ToInt32(phase.DynamicPercent * dynamicMs);
				}
				else
				{
					lengthMs = Convert.ToInt32(phase.TotalPercent * DurationMs);
				}
				// A phase that would run past the fight is clipped. Once the fight is filled,
				// later phases get no checkpoint.
				if (phaseStartMs + lengthMs > DurationMs) lengthMs = DurationMs - phaseStartMs;
				PhaseCheckpoints.Add(new AoeCheckpoint { Name = phase.Name, TimeMs = phaseStartMs, DurationMs = lengthMs });
				phaseStartMs += lengthMs;
				if (phaseStartMs >= DurationMs) break;
			}

			foreach (NpcTask npcTask in _npcTasks)
			{
				MoveNpc(npcTask);
				if (!npcTask.OnDemand)
				{
					if (npcTask.TotalDurationMs > 0)
					{
						// Only scheduled NPCs with a positive duration are queued at their start
						// time; on-demand NPCs are left for something else to spawn.
						ScheduleTask(npcTask, npcTask.StartTimeMs);
					}
					npcTask.ScheduleDrinks();
				}
				// The first NPC flagged as main boss is kept, and this method never replaces a
				// value that is already set.
				if (BossNpcTask == null && npcTask.Json.IsMainBoss) BossNpcTask = npcTask;
			}
		}

		/// <summary>
		/// Both inputs must be flat, start-sorted lists of non-overlapping start/end pairs; the
		/// early break depends on that ordering. For example, [0,10,20,30] with [5,25] yields
		/// [5,10,20,25].
		/// </summary>
		private List<int> IntersectIntervalLists(List<int> list1, List<int> list2)
		{
			List<int> intervalList = new List<int>();
			for (int i = 0; i < list1.Count; i += 2)
			{
				int aStart = list1[i], aEnd = list1[i + 1];
				List<int> newIntervals = new List<int>();
				for (int j = 0; j < list2.Count; j += 2)
				{
					int bStart = list2[j], bEnd = list2[j + 1];
					// Skips b intervals that end before a starts. Once b starts at or after a's
					// end, no later b can overlap a either.
					if (bEnd <= aStart) continue;
					if (bStart >= aEnd) break;
					int intersectStart = Math.Max(aStart, bStart), intersectEnd = Math.Min(aEnd, bEnd);
					newIntervals.Add(Math.Min(intersectStart, intersectEnd));
					newIntervals.Add(Math.Max(intersectStart, intersectEnd));
				}

				intervalList.AddRange(newIntervals);
			}

			return intervalList;
		}

		/// <summary>
		/// Schedules the task delayMs after the first significant task in the queue. It returns
		/// that task's CanAnticipate flag, or false without scheduling anything if every task is
		/// insignificant.
		/// </summary>
		public bool ScheduleAfterNext(SimulatorTask task, int delayMs)
		{
			for (SimulatorTask sTask = _firstTask; sTask != null; sTask = sTask.Next)
			{
				if (sTask.IsInsignificant) continue;
				ScheduleTask(task, sTask.ScheduledTimeMs + delayMs);
				return sTask.CanAnticipate;
			}
			return false;
		}
		/// <summary>
		/// Gives the time of the first queued task that is both significant and anticipatable, or
		/// NOT_SCHEDULED when there is none.
		/// </summary>
		public int NextAnticipateActionMs()
		{
			for (SimulatorTask sTask = _firstTask; sTask != null; sTask = sTask.Next)
			{
				if (sTask.IsInsignificant || !sTask.CanAnticipate) continue;
				return sTask.ScheduledTimeMs;
			}
			return SimulatorTask.NOT_SCHEDULED;
		}

		/// <summary>
		/// Accumulates damage per time bin as a fraction of max health. Hits before time 0 are
		/// ignored, and hits past the last bin are added to the last bin.
		/// </summary>
		internal void RecordTankHit(double amt, double hp, double maxHp)
		{
			if (CurrentTimeMs < 0) return;
			int bin = CurrentTimeMs / TMI_BIN_SIZE_MS;
			if (bin >= _tmiBins.Length) bin = _tmiBins.Length - 1;
			_tmiBins[bin] += amt / maxHp;
		}

		private void CalculateTmi()
		{
			List<double> damageWindows = new List<double>();
			const int DURATION_BINS = 12;

			// sliding window, one bin at a time
			for (int i = 0; i <= _tmiBins.Length - DURATION_BINS; i++)
			{
				double sum = 0;
				for (int j = i; j < i + DURATION_BINS; j++)
				{
					sum += _tmiBins[j];
				}
				damageWindows.Add(sum);
			}

			Tmi = 0;
			foreach (double window in damageWindows)
			{
				// Exponential weighting makes spiky windows dominate. A window totalling half of
				// max health contributes e^5, about 148.4, while a window at 0.1 contributes only
				// e^1.
				Tmi += Math.Pow(Math.E, 10 * window);
			}
			double bossAvoidance = 900.0 / damageWindows.Count;
			Tmi = 10000 * Math.Log(bossAvoidance * Tmi);
		}

		/// <summary>
		/// Runs once at the end of a simulation to close everything still open, so that durations
		/// and counts cover the full run.
		/// </summary>
		protected override void OnRunCompleted()
		{
			if (Character.SubSpec.IsTank())
			{
				CalculateTmi();
				// Nps here is the share of raw damage taken that was not offset by direct healing
				// or overhealing.
				Nps = (TankRawHit - TankDirectHealingReceived - TankDirectOverhealReceived) / TankRawHit;
			}
			foreach (string switchName in Switches)
			{
				if (!SwitchLearners.TryGetValue(switchName, out List<LearnedValue> switchTrackers)) continue;
				foreach (LearnedValue learner in switchTrackers)
				{
					// For learners that switch off at run end, the start time stored under key 0
					// is turned into an elapsed duration in seconds and recorded.
					if (learner.SwitchOffOnEnd && learner.StartValue.TryGetValue(0, out double result))
					{
						learner.Tracker.AddValue((CurrentTimeMs - result) / 1000.0);
						learner.StartValue.Remove(0);
					}
				}
			}
			// ToList takes a copy so the loop does not enumerate the live buff collection while
			// effects are being removed.
			foreach (CyvaRa.Wow.Simulator.Effects.BuffEffect be in Player.GetBuffs().ToList())
			{
				if (be.IsPermanent) continue;
				be.Remove(false);
			}
			AllyTask prevAllyTask = CurrentAllyTask;
			foreach (AllyTask allyTask in _allyTasks)
			{
				// Each ally is made current before its HoTs are removed, and the previously
				// current ally is restored afterwards.
				SetAlly(allyTask);
				foreach (CyvaRa.Wow.Simulator.Effects.HotEffect h in allyTask.GetHots().ToList())
				{
					h.Remove(false);
				}
			}
			SetAlly(prevAllyTask);
			NpcTask prevTask = CurrentNpcTask;
			foreach (NpcTask npcTask in _npcTasks)
			{
				SetTarget(npcTask);
				// Debuffs and DoTs are removed only from living NPCs.
				if (!npcTask.IsDead)
				{
					foreach (CyvaRa.Wow.Simulator.Effects.BuffEffect debuff in npcTask.GetDebuffs().ToList())
					{
						debuff.Remove(false);
					}
					foreach (CyvaRa.Wow.Simulator.Effects.DotEffect dot in npcTask.GetDots().ToList())
					{
						dot.Remove(false);
					}
				}
				if (npcTask.IsPresent && IsReportEnabled)
				{
					// Several NPC tasks can share one tracked unit. The unit's presence time is
					// only added once its last present instance closes.
					int unitId = NpcToFirstUnitId[npcTask.NpcId];
					UnitInfo unit = UnitTracker[unitId];
					--unit.Count;
					if (unit.Count == 0)
					{
						Data.UnitDurationMs.IncrementItem(unitId, CurrentTimeMs - unit.StartMs.Value);
						unit.StartMs = null;
					}
				}
			}
			SetTarget(prevTask);
			foreach (PetInstanceTask petTask in PetTasks.ToList())
			{
				SetSource(petTask, true);
				petTask.Dismiss();
			}
			Player.FinalizeResourceTracking();
			if (IsReportEnabled)
			{
				Data.SetUseCountsAndExecuteTime(SpellUseCounts, SpellExecuteTime, _spellToUseSpellId);
			}
		}

		/// <summary>
		/// Turns a deaths-per-fight rate into a probability of at least one death. For example, 1
		/// death over 2 fights gives 1 - e^-0.5, about 0.393.
		/// </summary>
		public static double CalculateDeathChance(double deaths, long fights)
		{
			return 1 - Math.Pow(Math.E, -deaths / fights);
		}
		/// <summary>
		/// Both inputs are clamped to 0..1. The first half of neg fills its 0.05 weight. Above 0.5,
		/// that weight stays full and the rest scales the 0.475 weight. For example, neg 0.75 with
		/// no death chance gives (0.05 + 0.2375 + 0.475) × 500000 = 381250.
		/// </summary>
		public static double CalculateNps(double neg, double deathChance)
		{
			if (neg < 0) neg = 0;
			else if (neg > 1) neg = 1;

			double survivalChance = 1 - deathChance;
			if (survivalChance < 0) survivalChance = 0;
			else if (survivalChance > 1) survivalChance = 1;

			double neg00_50 = 1, neg50_100 = 0;
			if (neg <= 0.5)
			{
				neg00_50 = neg / 0.5;
			}
			else
			{
				neg50_100 = (neg - 0.5) / 0.5;
			}

			return (neg00_50 * 0.05 + neg50_100 * 0.475 + survivalChance * 0.475) * 500000;
		}
		/// <summary>
		/// LogInfo is keyed by position in Log, so the text is stored under the index of the event
		/// just appended.
		/// </summary>
		public void LogInfoEvent(string result, string info)
		{
			BaseEvent resultLog = new BaseEvent { TimeOffsetMs = CurrentTimeMs };
			Log.Add(resultLog);
			LogInfo[Log.Count - 1] = $"{result}__{info}";
		}
		/// <summary>
		/// Inserts the event after the last entry whose time is not later than timeMs. If the log
		/// is empty or every entry is later, nothing is inserted.
		/// </summary>
		public void LogInfoEventAtTime(int timeMs, string result, string info)
		{
			BaseEvent resultLog = new BaseEvent { TimeOffsetMs = timeMs };
			for (int i = Log.Count - 1; i >= 0; i--)
			{
				if (Log[i].TimeOffsetMs <= resultLog.TimeOffsetMs)
				{
					Log.Insert(i + 1, resultLog);
					// Shifts the LogInfo keys above the insertion point up by one so that they
					// stay aligned with Log. For example, inserting at index 3 into 5 entries
					// moves 4 to 5 and 3 to 4.
					for (int j = Log.Count - 1; j > i + 1; j--)
					{
						LogInfo[j] = LogInfo.GetOrDefault(j - 1);
					}
					LogInfo[i + 1] = $"{result}__{info}";
					break;
				}
			}
		}

		/// <summary>
		/// Later action lists overwrite labels with the same key. Pet templates contribute action
		/// labels only, not target-priority labels.
		/// </summary>
		public void GetActionInfo(SimulationData data)
		{
			foreach (ActionListTask actionListTask in _actionListTasks)
			{
				foreach (KeyValuePair<int, string> label in actionListTask.GetActionLabels())
				{
					data.ActionLabels[label.Key] = label.Value;
				}
				foreach (KeyValuePair<int, string> label in actionListTask.GetTargetPriorityLabels())
				{
					data.TargetPriorityLabels[label.Key] = label.Value;
				}
			}
			foreach (ActionListTask actionListTask in _petActionListTaskTemplates.Values)
			{
				foreach (KeyValuePair<int, string> label in actionListTask.GetActionLabels())
				{
					data.ActionLabels[label.Key] = label.Value;
				}
			}
		}

		public void SuspendPet(PetInstanceTask task)
		{
			_suspendedPets.Add(task);
		}
		public void SuspendRepeater(RepeatTask task)
		{
			_suspendedRepeaters.Add(task);
		}
		public void EndRepeater(RepeatTask task)
		{
			Repeaters.Remove(task);
			_suspendedRepeaters.Remove(task);
		}
		/// <summary>
		/// Suspended repeaters are executed once. Suspended pets restart only if they are still
		/// among the active pets. Both lists are then emptied.
		/// </summary>
		public void ResumeSuspendedTasks()
		{
			foreach (RepeatTask repeater in _suspendedRepeaters)
			{
				repeater.Execute();
			}
			_suspendedRepeaters.Clear();
			foreach (PetInstanceTask pet in _suspendedPets)
			{
				if (!PetTasks.Contains(pet)) continue;
				pet.Start();
			}
			_suspendedPets.Clear();
		}

		/// <summary>
		/// The current buff key becomes the starting point of the snapshot key, which UpdateBuff
		/// then maintains while the cutoff is positive.
		/// </summary>
		public void ActivateSnapshotting(int cutoffMs, int castMs)
		{
			SnapshotCutoffMs = cutoffMs;
			SnapshotCastMs = castMs;
			SnapshotRealMs = castMs;
			_snapshotBuffKey = _buffKey;
		}
		public void DeactivateSnapshotting()
		{
			SnapshotCutoffMs = 0;
			SnapshotCastMs = 0;
			SnapshotRealMs = 0;
		}
		/// <summary>
		/// Snapshots can only be switched on while a snapshot cutoff is active.
		/// </summary>
		public void SetUseSnapshots(bool use) => UseSnapshots = SnapshotCutoffMs > 0 && use;

		/// <summary>
		/// A null entry in the returned list stands for the master rather than a pet.
		/// </summary>
		public List<PetInstanceTask> GetUnitModeUnits(UnitModes unitMode, HashSet<string> unitNames, int condFunc)
		{
			List<PetInstanceTask> petList = new List<PetInstanceTask>();
			switch (unitMode)
			{
				case UnitModes.Self:
				{
					petList.Add(CurrentSourceTask);
					break;
				}
				case UnitModes.Master:
				{
					petList.Add(null);
					break;
				}
				case UnitModes.Pet:
				{
					petList.AddRange(PetTasks);
					break;
				}
				case UnitModes.MasterAndPet:
				{
					petList.Add(null);
					petList.AddRange(PetTasks);
					break;
				}
				case UnitModes.SpecificPets:
				{
					foreach (string petName in unitNames)
					{
						if (!PetsByName.TryGetValue(petName, out HashSet<PetInstanceTask> petTasks)) continue;
						petList.AddRange(petTasks);
					}
					break;
				}
				case UnitModes.MasterAndSpecificPets:
				{
					petList.Add(null);
					foreach (string petName in unitNames)
					{
						if (!PetsByName.TryGetValue(petName, out HashSet<PetInstanceTask> petTasks)) continue;
						petList.AddRange(petTasks);
					}
					break;
				}
				case UnitModes.PetConditional:
				{
					// PetConditional evaluates condFunc with each candidate pet as the current
					// source. The prior source is then restored without retargeting.
					PetInstanceTask priorSource = CurrentSourceTask;
					if (unitNames?.Count > 0)
					{
						foreach (string petName in unitNames)
						{
							if (!PetsByName.TryGetValue(petName, out HashSet<PetInstanceTask> petTasks)) continue;
							foreach (PetInstanceTask petTask in petTasks)
							{
								SetSource(petTask, false);
								if (ExecuteBoolFormula(condFunc))
								{
									petList.Add(petTask);
								}
							}
						}
					}
					else
					{
						foreach (PetInstanceTask petTask in PetTasks)
						{
							SetSource(petTask, false);
							if (ExecuteBoolFormula(condFunc))
							{
								petList.Add(petTask);
							}
						}
					}
					SetSource(priorSource, false);
					break;
				}
				default: throw new NotImplementedException();
			}
			return petList;
		}
		/// <summary>
		/// Reuses the first pooled list with no pet assigned. Otherwise it builds a new one from
		/// the pet's template and adds it to the pool. An unknown pet name is an error.
		/// </summary>
		public ActionListTask GetPetActionListTask(string petName)
		{
			if (!_petActionListTaskPools.TryGetValue(petName, out List<ActionListTask> pool)) throw new ChillFormatException($"No action list could be found for pet {petName}. Quillsoft has created rotations for most pets in the game, did you forget to include it?");
			foreach (ActionListTask petActionList in pool)
			{
				if (petActionList.PetTask != null) continue;
				return petActionList;
			}
			ActionListTask template = _petActionListTaskTemplates[petName];
			ActionListTask petTask = new ActionListTask(this, template);
			pool.Add(petTask);
			return petTask;
		}

		/// <summary>
		/// Does nothing when the pet is already the source. With changeTarget, a non-null pet also
		/// makes its own target current.
		/// </summary>
		public void SetSource(PetInstanceTask pet = null, bool changeTarget = false)
		{
			if (pet == CurrentSourceTask) return;
			CurrentSourceTask = pet;
			if (pet != null && changeTarget)
			{
				SetTarget(pet.GetTarget());
			}
		}

		/// <summary>
		/// Returns the first active match in registration order among effects sharing this name, or
		/// null.
		/// </summary>
		private CyvaRa.Wow.Simulator.Effects.BuffEffect GetBestMatchingBuffEffect(string name, bool actor, bool player, bool target, bool ally)
		{
			if (_buffEffects.TryGetValue(name, out List<CyvaRa.Wow.Simulator.Effects.BuffEffect> effects))
			{
				foreach (CyvaRa.Wow.Simulator.Effects.BuffEffect effect in effects)
				{
					CyvaRa.Wow.Simulator.Effects.BuffEffect activeEffect = effect.GetBestMatchingActive(actor, player, target, ally);
					if (activeEffect != null) return activeEffect;
				}
			}
			return null;
		}

		/// <summary>
		/// _buffKey packs each cached effect's stack count into its own bit range. For example,
		/// with CacheBit 4, a stack of 3 sets the bits 0x30 after the old bits in the mask are
		/// cleared.
		/// </summary>
		public void UpdateBuff(CyvaRa.Wow.Simulator.Effects.BuffEffect effect, bool updateDependents)
		{
			if (effect.CacheBit != -1)
			{
				_buffKey &= ~effect.CacheBitMask; // unset bits we're interested in
				if (effect.IsActive) _buffKey |= (ulong)effect.Stack << effect.CacheBit; // set bits we're interested in

				if (SnapshotCutoffMs > 0)
				{
					// The snapshot key is read through GetIsActive and GetStacks with UseSnapshots
					// forced on, and the caller's setting is restored afterwards.
					bool useSnapshot = UseSnapshots;
					UseSnapshots = true;
					_snapshotBuffKey &= ~effect.CacheBitMask;
					if (effect.GetIsActive()) _snapshotBuffKey |= (ulong)effect.GetStacks() << effect.CacheBit;
					UseSnapshots = useSnapshot;
				}
			}
			if (updateDependents)
			{
				// Each recalculation pass gets a fresh counter value to pass to the dependent
				// buffs.
				UpdateDependentBuffState(effect, BuffRecalcCounter++);
			}
		}
		public void UpdateDependentBuffState(CyvaRa.Wow.Simulator.Effects.BuffEffect effect, int recalcId)
		{
			if (effect.AffectedStats == null) return;

			for (int i = 0; i < effect.AffectedStats.Length; i++)
			{
				WowStats stat = effect.AffectedStats[i];
				// Haste-type stats change cooldown and GCD speeds, so the hasted cooldowns are
				// updated, and the GCD too if it is currently scheduled.
				if (stat == WowStats.Haste || stat == WowStats.SpellSpeed)
				{
					for (int j = 0; j < _hastedCooldowns.Length;  j++)
					{
						_hastedCooldowns[j].UpdateCooldown();
					}
					if (Gcd.ScheduledTimeMs != SimulatorTask.NOT_SCHEDULED) Gcd.Update();
				}
				if (StatDependentBuffs.TryGetValue(stat, out List<CyvaRa.Wow.Simulator.Effects.BuffEffect> effects))
				{
					for (int j = 0; j < effects.Count; j++)
					{
						// if we're dependent on our own stats, still change stats, but don't recalculate them
						if (effects[j].UniqueId != effect.UniqueId)
						{
							effects[j].RecalculateStats(recalcId);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a uniform value centred on avg and spanning range × avg. For example, avg 100
		/// with range 0.2 gives 90 up to, but not including, 110.
		/// </summary>
		public double RandomInRange(double avg, double range)
		{
			return (avg * (1.0 - range / 2)) + Rng.NextDouble() * avg * range;
		}

		/// <summary>
		/// Interlocked makes id allocation atomic, so concurrent callers never get the same id. The
		/// entry is only queued; the cache is built in InitializeExpressionCache.
		/// </summary>
		public int AddToExpressionCache(object func, string type, List<KeyValuePair<string, List<Expression>>> calls, string spellName, string formula, bool powerRegen = false, bool altPowerRegen = false, SpellAction cooldownSpell = null, CyvaRa.Wow.Simulator.Effects.BuffEffect statBuff = null)
		{
			int id = Interlocked.Increment(ref _expCacheIdCounter);
			_expressionsToCache.Enqueue(new PendingCacheEntry { Id = id, Func = func, Type = type, Calls = calls, SpellName = spellName, Formula = formula, IsPowerRegen = powerRegen, IsAlternatePowerRegen = altPowerRegen, CooldownSpell = cooldownSpell, StatBuff = statBuff });
			return id;
		}
		/// <summary>
		/// pos is the next free bit in the buff key, and it is advanced as entries claim bits. The
		/// per-type arrays are sized by the number of pending entries.
		/// </summary>
		private void InitializeExpressionCache(int pos)
		{
			_boolFuncs = new CacheEntry<bool>[_expressionsToCache.Count];
			_doubleFuncs = new CacheEntry<double>[_expressionsToCache.Count];
			_intFuncs = new CacheEntry<int>[_expressionsToCache.Count];
			AllyDependentFuncs = new HashSet<int>();

			Dictionary<int, CyvaRa.Wow.Simulator.Effects.BuffEffect> expByBuffId = new Dictionary<int, CyvaRa.Wow.Simulator.Effects.BuffEffect>();
			Dictionary<WowStats, List<CyvaRa.Wow.Simulator.Effects.BuffEffect>> buffsByAffectedStat = new Dictionary<WowStats, List<CyvaRa.Wow.Simulator.Effects.BuffEffect>>();
			HashSet<SpellAction> hasteableCooldowns = new HashSet<SpellAction>();

			foreach (SpellAction sa in SpellActions.Values)
			{
				foreach (CyvaRa.Wow.Simulator.Effects.BuffEffect effect in sa.Effects.OfType<CyvaRa.Wow.Simulator.Effects.BuffEffect>())
				{
					HashSet<WowStats> boundStats = new HashSet<WowStats>();
					// Only buff stats that map to a regular stat are recorded, both on the effect
					// and in the stat-to-buffs lookup passed to entry creation.
					foreach (BuffStatJson stat in effect.Json.Stats.If())
					{
						WowStats stype = stat.Type.ToRegularStat();
						if (stype != WowStats.None)
						{
							boundStats.Add(stype);
							buffsByAffectedStat.GetOrAdd(stype).Add(effect);
						}
					}
					if (boundStats.Count > 0) // sort, to guarantee a consistent order and thereby reproducability
					{
						effect.AffectedStats = boundStats.InOrder().ToArray();
					}
				}
			}
			FlagStatDependentBuffStatFormulas();

			foreach (PendingCacheEntry entry in _expressionsToCache)
			{
				if (entry.Func is Func<WowSimulator, bool> boolFunc)
				{
					CreateExpressionCacheEntry<bool>(entry, expByBuffId, buffsByAffectedStat, hasteableCooldowns, ref pos);
				}
				else if (entry.Func is Func<WowSimulator, double> doubleFunc)
				{
					CreateExpressionCacheEntry<double>(entry, expByBuffId, buffsByAffectedStat, hasteableCooldowns, ref pos);
				}
				else if (entry.Func is Func<WowSimulator, int> intFunc)
				{
					CreateExpressionCacheEntry<int>(entry, expByBuffId, buffsByAffectedStat, hasteableCooldowns, ref pos);
				}
				else
				{
					throw new NotImplementedException("Only bool, double, and int functions can be cached.");
				}
			}
			// The buff key is a ulong, so all claimed bit positions together must fit in 64 bits.
			if (pos > 64)
			{
				throw new ChillFormatException($"There were too many combined buffs/DoTs/HoTs and/or the max allowed stack is too high for some of them: {pos}.");
			}
			// prevent PendingCacheEntry garbage from sticking around forever
			_expressionsToCache = null;
			// organize hasted cooldowns so pet spells are modified last
			_hastedCooldowns = hasteableCooldowns.OrderBy(x => x.Name?.Contains("Pet") ?? false ? 1 : 0).ToArray();
		}
	}
}
