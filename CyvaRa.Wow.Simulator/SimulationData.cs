/*
 * Collects one simulation's results as FightReportRow objects held under a packed key, plus
 * counters for units, buffs, actions, target priorities, learned values, AI healers and ally
 * deaths. The Get*Row helpers create or fetch rows while the run fills them, and
 * SetUseCountsAndExecuteTime stamps use counts and execute times onto them. Combine adds another
 * instance's totals into this one, and GetFinalResult then rolls rows up per spell, averages
 * everything over Iterations and writes it into a SimResult. GetFinalResult changes the rows in
 * place, so merging must finish before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Log.Events;
using CyvaRa.Wow.Log.Report;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator
{
	public class SimulationData
	{
		/// <summary>
		/// Time each unit was present, keyed by unit id; GetFinalResult uses it as the averaging
		/// duration for pet buff rows and targeted rows.
		/// </summary>
		public Dictionary<int, long> UnitDurationMs = new Dictionary<int, long>();
		
		public Dictionary<int, long> PermanentBuffs = new Dictionary<int, long>();
		
		/// <summary>
		/// FightLength and Iterations are summed by Combine and are the divisors used in
		/// GetFinalResult.
		/// </summary>
		public long FightLength;
		public int Iterations;
		
		Dictionary<int, long> _executeTimes = new Dictionary<int, long>();
		
		/// <summary>
		/// All rows, keyed by the value GetRow packs; result.Rows is sorted by this key.
		/// </summary>
		Dictionary<long, FightReportRow> _rowIndex = new Dictionary<long, FightReportRow>();
		
		FightReportRow GetRow(CombatLogDimension dim, int playerId, int petId, int phaseId, int targetId, int spellId, bool createIfMissing = true)
		{
			// Fields are XORed into separate bit ranges: dimension from bit 0, phase from 4,
			// player from 8, pet from 22, target from 36, spell from 50. Keys stay distinct only
			// while each value fits below the next field's offset. Example: dim 1, player 2,
			// target 3 gives 1 ^ 512 ^ (3 << 36).
			var key = (int)dim
				^ (((long)phaseId) << 4)
				^ (((long)playerId) << 8)
				^ (((long)petId) << 22)
				^ (((long)targetId) << 36)
				^ (((long)spellId) << 50);
			if(!_rowIndex.TryGetValue(key, out var row))
			{
				// With createIfMissing false a missing row is not added and null is returned.
				if(!createIfMissing)
					return null;
				row = _rowIndex[key] = new FightReportRow();
				row.Dimension = dim;
				row.PlayerId = playerId;
				row.PetId = petId;
				row.PhaseId = phaseId;
				row.TargetId = targetId;
				row.SpellId = spellId;
			}
			
			return row;
		}
		
		/// <summary>
		/// Must be set before any Get*Row call, because every key includes it and a source equal to
		/// it is stored with pet id 0.
		/// </summary>
		public int PlayerId;
		
		
		public FightReportRow GetNopeRow(int targetId, int spellId)
		{
			return GetRow(CombatLogDimension.DamageTaken, PlayerId, 0, 0, targetId, spellId);
		}
		public FightReportRow GetDamageRow(int sourceId, int targetId, int spellId)
		{
			// Damage the player deals goes under pet id 0, and damage from any other source goes
			// under that source's id in the pet slot; GetHealingRow does the same.
			return GetRow(CombatLogDimension.Damage, PlayerId, (sourceId == PlayerId ? 0 : sourceId), 0, targetId, spellId);
		}
		public FightReportRow GetHealingRow(int sourceId, int targetId, int spellId)
		{
			return GetRow(CombatLogDimension.Healing, PlayerId, (sourceId == PlayerId ? 0 : sourceId), 0, targetId, spellId);
		}
		public FightReportRow GetBuffRow(int recipientId, int spellId)
		{
			// The recipient goes in the pet slot, which GetFinalResult reads to pick that unit's
			// duration for averaging.
			return GetRow(CombatLogDimension.AuraGained, PlayerId, (recipientId == PlayerId ? 0 : recipientId), 0, 0, spellId);
		}
		public FightReportRow GetDebuffRow(int targetId, int spellId)
		{
			return GetRow(CombatLogDimension.AuraCast, PlayerId, 0, 0, targetId, spellId);
		}
		public FightReportRow GetResourceRow(int spellId)
		{
			return GetRow(CombatLogDimension.PowerGained, PlayerId, 0, 0, 0, spellId);
		}
		public FightReportRow GetSummonRow(int petId, int spellId)
		{
			return GetRow(CombatLogDimension.Summons, PlayerId, petId, 0, 0, spellId);
		}
		
		
		
		/// <summary>
		/// Copies the execute times, then gives each spell in spellToUseSpellId the time of its use
		/// spell when one is known. Next, each row whose TargetId appears in uses gets the count
		/// for its mapped use spell, or for itself, and 0 when absent. Rows whose target is missing
		/// from uses keep their current Use.
		/// </summary>
		public void SetUseCountsAndExecuteTime(Dictionary<int, Dictionary<int, int>> uses
			, Dictionary<int, int> executeTime, Dictionary<int, int> spellToUseSpellId)
		{
			foreach(var kvp in executeTime)
				_executeTimes[kvp.Key] = kvp.Value;
			
			foreach(var kvp in spellToUseSpellId)
			{
				if(_executeTimes.TryGetValue(kvp.Value, out var executeValue))
					_executeTimes[kvp.Key] = executeValue;
			}
			
			foreach(var row in this._rowIndex.Values)
			{
				if(uses.TryGetValue(row.TargetId, out var usesForTarget))
				{
					if(!spellToUseSpellId.TryGetValue(row.SpellId, out var useSpellId))
						useSpellId = row.SpellId;
					row.Use = usesForTarget.GetOrDefault(useSpellId, 0);
				}
			}
		}
		public Dictionary<WowStats, double> PlayerStats = new Dictionary<WowStats, double>();
		public Dictionary<WowStats, double> GearStats = new Dictionary<WowStats, double>();
		/// <summary>
		/// Stat tables are replaced by copies of the other's when non-empty; counters and execute
		/// times are summed. Matching rows are combined, and unmatched rows are cloned so later
		/// changes leave other untouched. Learned values and AI healer totals merge only when both
		/// sides are non-null, and the label tables stay as they are here. Returns this, so calls
		/// can chain.
		/// </summary>
		public SimulationData Combine(SimulationData other)
		{
			if(other.PlayerStats.Count > 0)
				PlayerStats = new Dictionary<WowStats, double>(other.PlayerStats);
			if(other.GearStats.Count > 0)
				GearStats = new Dictionary<WowStats, double>(other.GearStats);
			FightLength += other.FightLength;
			Iterations += other.Iterations;
			foreach(var kvp in other.UnitDurationMs)
				UnitDurationMs.IncrementItem(kvp.Key, kvp.Value);
			foreach(var kvp in other.PermanentBuffs)
				PermanentBuffs.IncrementItem(kvp.Key, kvp.Value);
			foreach(var kvp in other._executeTimes)
				_executeTimes.IncrementItem(kvp.Key, kvp.Value);
			foreach(var kvp in _rowIndex)
			{
				if(other._rowIndex.TryGetValue(kvp.Key, out var otherRow))
					kvp.Value.Combine(otherRow);
			}
			foreach(var kvp in other._rowIndex)
			{
				if(!_rowIndex.ContainsKey(kvp.Key))
					_rowIndex[kvp.Key] = kvp.Value.Clone();
			}
			foreach(var kvp in other.Actions)
				Actions.IncrementItem(kvp.Key, kvp.Value);
			foreach(var kvp in other.ActionChecks)
				ActionChecks.IncrementItem(kvp.Key, kvp.Value);
			foreach(var kvp in other.TargetPriorities)
				TargetPriorities.IncrementItem(kvp.Key, kvp.Value);
			
			if(LearnedValueMetrics != null && other.LearnedValueMetrics != null)
				foreach(var kvp in other.LearnedValueMetrics)
				{
					if(!LearnedValueMetrics.ContainsKey(kvp.Key))
						LearnedValueMetrics[kvp.Key] = kvp.Value.Clone();
					else
						LearnedValueMetrics[kvp.Key].Combine(kvp.Value);
				}
			
			if(AiHealerTotals != null && other.AiHealerTotals != null)
				foreach(var kvp in other.AiHealerTotals)
				{
					if(!AiHealerTotals.ContainsKey(kvp.Key))
						AiHealerTotals[kvp.Key] = kvp.Value.Clone();
					else
						AiHealerTotals[kvp.Key].Add(kvp.Value);
				}
				
			foreach(var kvp in other.AllyDeaths)
				AllyDeaths.IncrementItem(kvp.Key, kvp.Value);
			
			return this;
		}
		
		public void GetFinalResult(SimResult result)
		{
			var spellRelatedRows = new HashSet<FightReportRow>();
			// ToList is needed because GetRow below adds rows to _rowIndex during the loop. Each
			// row is added into a target-0 row for the same spell, giving an all-targets total.
			foreach(var row in _rowIndex.Values.Where(x
				=> x.Dimension == CombatLogDimension.Damage
				|| x.Dimension == CombatLogDimension.Healing
				|| x.Dimension == CombatLogDimension.DamageTaken
				|| x.Dimension == CombatLogDimension.AuraCast).ToList())
			{
				var newRow = GetRow(row.Dimension, row.PlayerId, row.PetId, row.PhaseId, 0, row.SpellId);
				newRow.Combine(row);
				if(row.Dimension == CombatLogDimension.Damage
					|| row.Dimension == CombatLogDimension.Healing
					|| row.Dimension == CombatLogDimension.DamageTaken)
				{
					spellRelatedRows.Add(newRow);
				}
			}
			// Execute times go only on the damage, healing and damage-taken totals, not on the
			// per-target rows or aura rows.
			foreach(var row in spellRelatedRows)
			{
				if(_executeTimes.TryGetValue(row.SpellId, out var ett))
					row.ExecuteTime = ett;
			}
			
			foreach(var row in _rowIndex.Values)
			{
				// The duration defaults to the fight length. Pet buff rows use the pet's time and
				// targeted rows use the target's time, so UnitDurationMs must hold every such id,
				// or the indexer throws KeyNotFoundException.
				var duration = FightLength;
				if(row.Dimension == CombatLogDimension.AuraGained
					&& row.PetId != 0)
				{
					duration = UnitDurationMs[row.PetId];
				} else if(row.TargetId != 0)
				{
					duration = UnitDurationMs[row.TargetId];
				}
				row.Average(Iterations, duration);
			}
			
			result.Rows = _rowIndex.OrderBy(x => x.Key).Select(x => x.Value).ToList();
			
			result.PermanentBuffs = new Dictionary<int, int>();
			foreach(var kvp in PermanentBuffs)
				result.PermanentBuffs[kvp.Key] = Convert.ToInt32((double)kvp.Value / (double)Iterations * 10.0);
			
			result.ActionListMetrics = new List<SimResult.ActionListMetric>();
			foreach(var kvp in Actions.OrderBy(x => x.Key))
			{
				// Actions without a label are left out, and a missing check count reads as 0.
				if(ActionLabels.ContainsKey(kvp.Key))
				{
					ActionChecks.TryGetValue(kvp.Key, out var checks);
					result.ActionListMetrics.Add(new SimResult.ActionListMetric
					{
						Label = ActionLabels[kvp.Key],
						Count = (double)kvp.Value / (double)Iterations * 10.0,
						Checks = (double)checks / (double)Iterations * 10.0,
					});
				}
			}
			result.TargetPriorityMetrics = new List<SimResult.TargetPriorityMetric>();
			foreach(var kvp in TargetPriorities.OrderBy(x => x.Key))
			{
				result.TargetPriorityMetrics.Add(new SimResult.TargetPriorityMetric
				{
					Label = TargetPriorityLabels[kvp.Key],
					Count = (double)kvp.Value / (double)Iterations * 10.0,
				});
			}
			
			result.LearnedValueMetrics = new List<MetricTracker>();
			// Unlike in Combine, a null table here would throw.
			foreach(var tracker in LearnedValueMetrics.OrderBy(x => x.Key))
			{
				tracker.Value.CalculateStats();
				result.LearnedValueMetrics.Add(tracker.Value);
			}
			
			result.AiHealerMetrics = new List<SimResult.AiHealerMetric>();
			foreach(var tracker in AiHealerTotals.Values.OrderByDescending(x => x.Total))
			{
				// Average changes the tracker in place, so a second call to GetFinalResult would
				// divide again.
				tracker.Average(Iterations);
				result.AiHealerMetrics.Add(tracker);
			}
				
			result.AllyDeathMetrics = new List<SimResult.AllyDeathMetric>();
			foreach(var kvp in AllyDeaths.OrderByDescending(x => x.Value))
			{
				result.AllyDeathMetrics.Add(new SimResult.AllyDeathMetric
				{
					Label = kvp.Key,
					Count = kvp.Value / Iterations,
				});
			}
		}
		
		/// <summary>
		/// Keyed by the same ids as Actions and TargetPriorities respectively.
		/// </summary>
		public Dictionary<int, string> ActionLabels = new Dictionary<int, string>();
		public Dictionary<int, string> TargetPriorityLabels = new Dictionary<int, string>();
		
		public Dictionary<int, long> Actions = new Dictionary<int, long>();
		public Dictionary<int, long> ActionChecks = new Dictionary<int, long>();
		public Dictionary<int, long> TargetPriorities = new Dictionary<int, long>();
		
		public Dictionary<string, MetricTracker> LearnedValueMetrics = new Dictionary<string, MetricTracker>();
		
		public Dictionary<int, SimResult.AiHealerMetric> AiHealerTotals = new Dictionary<int, SimResult.AiHealerMetric>();
		
		public Dictionary<string, double> AllyDeaths = new Dictionary<string, double>();
	}
}
