/*
 * Serves simulation data on the server. Report reads and writes go to the sim repository, and gear
 * and scaling lookups go to the WoW data repository. Chunk results and statuses are stored in
 * NoSQL tables, and unfinished chunks are put back on their queue. Chunk errors are recorded on
 * both the status row and the report. A simulation run's payload is assembled from the active
 * profile, its rotations and batch parameters. Raw gearing strategies are turned into smoothed
 * special weights or machine-learned weights. The static chunk methods take their databases as
 * arguments, so they work without an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CyvaRa.Wow.Simulator.Batch;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
	public class ServerSimDataProvider : ISimDataProvider, IRawDataRepository
	{
		readonly ISimDataRepository _simRepo;
		readonly ISimMetadataRepository _metaRepo;
		readonly IWowDataRepository _wowRepo;
		readonly IWowDatabase _wowDb;
		readonly IMathService _mathService;
		readonly IMachineLearningService _mlService;
		readonly ILogger<ServerSimDataProvider> _logger;
		readonly IWowSimChunkQueueDatabase _chunkDb;
		readonly IWowSimChunkTableDatabase _chunkTableDb;

		public ServerSimDataProvider(ISimDataRepository simRepo, ISimMetadataRepository metaRepo,
			IWowDataRepository wowRepo, IWowDatabase wowDb, IMathService mathService,
			IMachineLearningService mlService, ILogger<ServerSimDataProvider> logger,
			IWowSimChunkQueueDatabase chunkDb, IWowSimChunkTableDatabase chunkTableDb)
		{
			_simRepo = simRepo;
			_metaRepo = metaRepo;
			_wowRepo = wowRepo;
			_wowDb = wowDb;
			_mathService = mathService;
			_mlService = mlService;
			_logger = logger;
			_chunkDb = chunkDb;
			_chunkTableDb = chunkTableDb;
		}

		public Task<SimReport> GetReportAsync(string reportId)
		{
			return _simRepo.GetReportAsync(reportId);
		}

		public Task UpdateReportAsync(SimReport report)
		{
			return _simRepo.UpdateReportAsync(report);
		}

		public Task UpdateReportCsvAsync(string id, Stream stream)
		{
			return _simRepo.UpdateReportCsvAsync(id, stream);
		}

		/// <summary>
		/// Uses this instance's queue and table databases.
		/// </summary>
		public virtual Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName)
		{
			return FinishChunkAsync(result, chunkQueueName, chunkTableName, _chunkDb, _chunkTableDb);
		}

		/// <summary>
		/// Writes the chunk's CSV lines into the report's data partition, then writes its status
		/// row, then requeues the chunk while setups remain.
		/// </summary>
		public static async Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName,
			INoSqlDatabase chunkDb, INoSqlDatabase chunkTableDb)
		{
			var data = result.Data;
			var chunk = result.Chunk;

			// Counts data rows only, not the header, and is later used to advance the chunk's
			// offset.
			int rowCount = 0;
			var rows = new Dictionary<string, string>();
			for (int i = 0; i < data.Count; i++)
			{
				// Index 0 is the CSV header; it is stored as row 0 only on the first pass (offset
				// 0), so later passes don't write it again.
				if (i == 0 && chunk.Offset > 0)
					continue; // Skip CSV header
				// Data rows get global numbers: with Offset 40, data[3] becomes row 43.
				var row = i == 0 ? 0 : chunk.Offset + i;
				if (i != 0)
					rowCount++;
				// Keys are the chunk number and row, each zero-padded to 10 digits (chunk 2, row
				// 43 gives 0000000002_0000000043), so string order matches numeric order.
				rows[chunk.ChunkNumber.ToString().PadLeft(10, '0') + "_" + row.ToString().PadLeft(10, '0')] = data[i];
			}

			await chunkTableDb.BatchUpdateRowsAsync(chunkTableName, result.ReportId + "_data", rows);

			// BatchChunks is indexed by ChunkNumber - 1, so chunk numbers start at 1; Completed is
			// that chunk's total minus the setups left, e.g. 50 - 12 = 38.
			var chunkStatus = new SimBatchChunkStatus
			{
				ChunkNumber = chunk.ChunkNumber,
				Total = result.BatchChunks[chunk.ChunkNumber - 1],
				Completed = result.BatchChunks[chunk.ChunkNumber - 1] - chunk.Setups.Count
			};
			string statusPartitionKey = result.ReportId + "_status";
			// Status rows use the same 10-digit padded chunk number as the data keys.
			string statusRowKey = chunk.ChunkNumber.ToString().PadLeft(10, '0') ?? "";
			// A continuation keeps the stored StartDate (the row is replaced, not merged) and adds
			// this run's time to the stored runtime.
			if (result.IsContinuation)
			{
				// Preserve old runtime
				var existingStatus = await chunkTableDb.GetRowAsync<SimBatchChunkStatus>(chunkTableName, statusPartitionKey, statusRowKey);
				// A missing stored row counts as 0 ms with a null StartDate.
				chunkStatus.RuntimeMs = (existingStatus?.RuntimeMs ?? 0) + result.RuntimeMs;
				chunkStatus.StartDate = existingStatus?.StartDate;
			}
			else
			{
				chunkStatus.RuntimeMs = result.RuntimeMs;
				chunkStatus.StartDate = result.StartDate;
			}
			// EndDate is set only once no setups remain, which marks the chunk finished.
			if (chunk.Setups.Count == 0)
				chunkStatus.EndDate = DateTime.UtcNow;
			await chunkTableDb.UpdateRowAsync(chunkTableName, statusPartitionKey, statusRowKey, chunkStatus);

			if (chunk.Setups.Count > 0)
			{
				// The offset moves past the rows just written so the next pass continues
				// numbering, e.g. 40 + 25 gives 65.
				chunk.Offset += rowCount;
				await chunk.EnqueueAsync(chunkQueueName, chunkDb);
			}
		}

		/// <summary>
		/// Loads the report and records the error through the static overload, with this instance
		/// as provider; the returned report carries any error state set there.
		/// </summary>
		public async Task<SimReport> ChunkErrorAsync(SimChunkResult result, string chunkTableName)
		{
			var report = await GetReportAsync(result.ReportId);
			await ChunkErrorAsync(report, result, chunkTableName, this, _chunkTableDb);
			return report;
		}

		/// <summary>
		/// Marks the chunk's status row as errored, creating it with zero completed if it is
		/// absent. For reports not on the global network, it also sets the report's error state,
		/// saves the report and, when a DalekId is present, records completion for it.
		/// </summary>
		public static async Task ChunkErrorAsync(SimReport report, SimChunkResult result, string chunkTableName, ISimDataProvider provider, INoSqlDatabase chunkTableDb)
		{
			string statusPartitionKey = report.Id + "_status";
			string statusRowKey = result.ChunkNumber.ToString().PadLeft(10, '0') ?? "";
			var chunkStatus = await chunkTableDb.GetRowAsync<SimBatchChunkStatus>(chunkTableName, statusPartitionKey, statusRowKey);
			if (chunkStatus == null)
			{
				chunkStatus = new SimBatchChunkStatus
				{
					ChunkNumber = result.ChunkNumber,
					Total = report.BatchChunks[result.ChunkNumber - 1],
					Completed = 0
				};
			}
			chunkStatus.Error = true;
			chunkStatus.ErrorId = result.ErrorId;
			await chunkTableDb.UpdateRowAsync(chunkTableName, statusPartitionKey, statusRowKey, chunkStatus);

			if (!report.IsGlobalNetwork)
			{
				report.SetErrorState(result.ErrorType, result.ErrorId, result.ErrorMessage);
				await provider.UpdateReportAsync(report);
				if (report.DalekId != null)
					await provider.DalekCompletedAsync(report.DalekId, report.Id);
			}
		}

		public int Budget(int ilvl, int gameSlotType)
		{
			return _wowRepo.Budget(ilvl, gameSlotType);
		}

		public int TrinketBudgetToItemLevel(int budget)
		{
			return _wowRepo.TrinketBudgetToItemLevel(budget);
		}

		public int EffectBudget(int ilvl)
		{
			return _wowRepo.EffectBudget(ilvl);
		}

		public double ShieldArmor(int ilvl)
		{
			return _wowRepo.ShieldArmor(ilvl);
		}

		public double ShieldBlockAmount(int ilvl)
		{
			return _wowRepo.ShieldBlockAmount(ilvl);
		}

		public double Armor(int ilvl, int armorType)
		{
			return _wowRepo.Armor(ilvl, armorType);
		}

		public double WeaponDps(int ilvl, ItemSubclasses subclass, bool isCaster)
		{
			return _wowRepo.WeaponDps(ilvl, subclass, isCaster);
		}

		public double ScaleTrinket(int ilvl, double coefficient)
		{
			return _wowRepo.ScaleTrinket(ilvl, coefficient);
		}

		public double ScaleTrinketEffect(int ilvl, double coefficient)
		{
			return _wowRepo.ScaleTrinketEffect(ilvl, coefficient);
		}

		public double ScaleTrinketRating(int ilvl, double coefficient, Slots slot = Slots.Trinket1)
		{
			return _wowRepo.ScaleTrinketRating(ilvl, coefficient, slot);
		}

		/// <summary>
		/// Logs under a fresh tracking id, as a warning when the exception from GetFirstReal
		/// implements INonCriticalException and as an error otherwise. The id is returned so
		/// callers can point to the log entry.
		/// </summary>
		public string LogException(Exception ex)
		{
			string trackId = TrUtil.NewGuid();
			var inner = ex.GetFirstReal();
			if (inner is INonCriticalException)
				_logger.LogWarning(ex, "{ID} Error executing simulation", trackId);
			else
				_logger.LogError(ex, "{ID} Error executing simulation", trackId);
			return trackId;
		}

		public Task DalekCompletedAsync(string dalekId, string reportId)
		{
			// Stores the report id in the Dalek table, in partition "complete", in the row keyed
			// by the dalek id.
			return _wowDb.UpdateRowAsync("Dalek", "complete", dalekId, reportId);
		}

		public async Task<SimPayload> CreatePayloadAsync(SimRunSetup runSetup)
		{
			var ret = new SimPayload();
			var player = runSetup.Setup.ProfileCollection.ActiveProfile().Character;
			ret.Rotations = runSetup.Rotations;
			ret.Bosses = runSetup.Bosses;

			// LoadGearDataAsync does all its work synchronously and returns a completed task, so
			// gear is already loaded before mechanics are fetched.
			var gearTask = LoadGearDataAsync(runSetup, ret);

			ret.Mechanics = new Dictionary<string, MechanicsCollection>();
			foreach (var version in runSetup.Versions.Values)
			{
				// One mechanics fetch per version, awaited in turn and keyed by version id.
				var mechanics = await GetMechanicsAsync(player.SubSpec, version.Id, version.Timestamp);
				ret.Mechanics[version.Id] = mechanics;
			}

			ret.DataLookups = new Dictionary<string, SimDataLookup>();
			var rotationJson = runSetup.Rotations[runSetup.Setup.Parameters.Rotation];
			foreach (var p in rotationJson.Parameters.If())
			{
				// Only parameters naming both a report and a view get a lookup, stored under
				// reportId_viewId.
				if (p.DataLookupReportId != null && p.DataLookupViewId != null)
				{
					var lookup = await _simRepo.GetDataLookupAsync(p.DataLookupReportId, p.DataLookupViewId);
					ret.DataLookups[p.DataLookupReportId + "_" + p.DataLookupViewId] = lookup;
				}
			}

			await gearTask;

			return ret;
		}

		/// <summary>
		/// Overridable; by default reads from the metadata repository.
		/// </summary>
		protected virtual Task<MechanicsCollection> GetMechanicsAsync(SubSpecs subspec, string version, string timestamp)
		{
			return _metaRepo.GetMechanicsAsync(subspec, version, timestamp);
		}

		/// <summary>
		/// Fills the payload's items, item metadata, sets, enchants and azerite spells from the
		/// active profile's character. It adds anything referenced by batch parameters, overrides
		/// or extra item ids.
		/// </summary>
		public Task LoadGearDataAsync(SimRunSetup runSetup, SimPayload ret)
		{
			var spec = runSetup.Setup.ProfileCollection.ActiveProfile();
			var raidCharacter = new CharacterComplete(spec);
			raidCharacter.Initialize(_wowRepo);

			ret.ItemMetadatas = new Dictionary<int, ItemMetadata>();
			ret.ItemSets = new Dictionary<int, ItemSet>();
			ret.Enchants = new Dictionary<int, Enchant>();
			// Items start as a copy of the character's gems, keyed by id string.
			ret.Items = new Dictionary<string, Item>(raidCharacter.Gems);
			foreach (var item in raidCharacter.AzeriteItems.If())
			{
				ret.Items[item.Key] = item.Value;
				ret.ItemMetadatas[item.Value.Id] = _wowRepo.ItemMetadata(item.Value.Id);
			}

			var p = runSetup.Setup.Parameters;
			var batch = runSetup.Setup.BatchParameters;
			// The override and batch pass runs only with a batch or at least one override; ?.Count
			// > 0 is false for a null collection.
			if (batch != null || p.SetBonusOverrides?.Count > 0 || p.EnchantOverrides?.Count > 0 || p.ItemOverrides?.Count > 0)
			{
				var enchantIds = new HashSet<int>();
				if (p.EnchantOverrides?.Count > 0)
					enchantIds.AddRange(p.EnchantOverrides.Values);
				if (batch != null)
					enchantIds.AddRange(batch.GetReferencedEnchantIds());
				foreach (int id in enchantIds)
					ret.Enchants[id] = _wowRepo.Enchant(id, spec.Character.Level);

				// Without a batch, a new empty set collects the unique ids.
				var itemUniques = batch?.GetReferencedItemUniqueIds() ?? new HashSet<string>();
				itemUniques.AddRange(runSetup.ExtraItemIds.If());
				itemUniques.AddRange(p.ItemOverrides.If().Select(x => x.Value));

				var itemIds = batch?.GetReferencedItemIds() ?? new HashSet<int>();
				var setIds = SimBatchParameters.GetReferencedItemSetIds(batch, spec.Character.SubSpec, p.SetBonusOverrides);
				foreach (var itemUnique in itemUniques)
				{
					var itemDb = new CharacterItem(itemUnique);
					
					var item = _wowRepo.Item(itemDb.UniqueId, spec.Character.Level, spec.Character.SubSpec);
					// Ids the repository can't resolve are skipped instead of failing the payload.
					if (item == null)
						continue;
					ret.Items[item.UniqueId] = item;
					if (item.SetId != null)
						setIds.Add(item.SetId.Value);

					if (item.HasIlvlAzeritePower()) // Add azerite version
					{
						// The azerite variant is stored under its own unique id next to the base
						// item.
						string id = BonusIds.SetAzeriteIlvlBonusId(null, item.UniqueId, item);
						item = _wowRepo.Item(id, spec.Character.Level, spec.Character.SubSpec);
						if (item != null)
							ret.Items[item.UniqueId] = item;
					}

				}
				if (itemIds.Count > 0)
				{
					foreach (int itemId in itemIds)
					{
						var dbMeta = _wowRepo.ItemMetadata(itemId);
						if (dbMeta != null)
							ret.ItemMetadatas[dbMeta.Id] = dbMeta;
					}
				}
				foreach (int setId in setIds)
				{
					var itemSet = _wowRepo.ItemSet(setId);
					if (itemSet != null)
						ret.ItemSets[itemSet.Id] = itemSet;
				}
			}

			// Every equipped slot must resolve in the initialized character; a missing one throws
			// and names the item's unique id.
			foreach (var kvp in spec.Character.Items)
			{
				var slot = kvp.Key;
				var dbItem = kvp.Value;
				if (!raidCharacter.Items.ContainsKey(slot))
					throw new InvalidOperationException("Item " + dbItem.UniqueId + " could not be found.");
				var item = raidCharacter.Items[kvp.Key];
				ret.Items[dbItem.UniqueId] = item;
				ret.ItemMetadatas[item.Id] = _wowRepo.ItemMetadata(item.Id);
				if (dbItem.GemIds != null)
				foreach (string gemId in dbItem.GemIds)
				{
					// Empty and "0" gem ids mean an empty socket and are skipped; any other id
					// must exist among the character's gems.
					if (!string.IsNullOrEmpty(gemId) && gemId != "0")
						ret.Items[gemId] = raidCharacter.Gems[gemId];
				}
			}
			// Character sets and enchants are written after the override pass, so they replace
			// entries with the same id.
			foreach (var set in raidCharacter.ItemSets.Values)
				ret.ItemSets[set.Id] = set;
			foreach (var ench in raidCharacter.Enchants.Values)
				ret.Enchants[ench.Id] = ench;

			if (ret.AzeriteSpells == null)
				ret.AzeriteSpells = new Dictionary<string, Spell>();
			foreach (var pair in raidCharacter.AzeriteSpells)
				ret.AzeriteSpells[pair.Key] = pair.Value;

			// Covers every item gathered above, including batch and override items. Null azerite
			// lists are skipped, and each spell is keyed as id_itemLevel, e.g. spell 10 on an
			// item-level 400 item gives "10_400".
			foreach (var item in ret.Items.Values)
			{
				if (item.Azerites != null)
					foreach (var p1 in item.Azerites.If())
					foreach (int id in p1.Value.Where(x => x != null).SelectMany(x => x))
					{
						var azerite = _wowRepo.AzeriteSpell(id, item, spec.Character.Level, spec.Character.SubSpec);
						if (azerite != null)
							ret.AzeriteSpells[string.Format("{0}_{1}", id, item.ItemLevel)] = azerite;
					}
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Builds a new object carrying only spec, role, strategy and results. A supplied strategy
		/// is reused by reference, and its special weights are smoothed in place. When stat samples
		/// exist, the ML service generates results from them, creating a strategy for the spec and
		/// role if none was given.
		/// </summary>
		public Task<RawGearingStrategy> TransformRawStrategyAsync(RawGearingStrategy raw)
		{
			var ret = new RawGearingStrategy()
			{
				SubSpec = raw.SubSpec,
				Role = raw.Role
			};

			if (raw.Strategy != null)
			{
				ret.Strategy = raw.Strategy;
				SmoothSpecialWeights(ret.Strategy);
			}

			if (raw.StatValues != null)
			{
				if (ret.Strategy == null)
					ret.Strategy = new GearingStrategySimple() { SubSpec = raw.SubSpec, Role = raw.Role };
				// The raw item-level range overrides whatever range the strategy already had.
				ret.Strategy.MinItemLevel = raw.MinIlvl;
				ret.Strategy.MaxItemLevel = raw.MaxIlvl;

				ret.Results = _mlService.GenerateWeights(ret.Strategy, raw.Stats,
					raw.StatValues, raw.StatResponses, raw.TestValues, raw.TestResponses);
			}

			return Task.FromResult(ret);
		}
		
		void SmoothSpecialWeights(GearingStrategySimple strat)
		{
			// Only keys starting with "trk" or "azt" are smoothed, and only when they have at
			// least two points.
			foreach (var p in strat.SpecialWeightsV3.If())
			{
				if (!p.Key.StartsWith("trk") && !p.Key.StartsWith("azt"))
					continue;
				if (p.Value.Points?.Count > 1 && p.Value.Points.Count > 1)
					Smooth2(p.Value.Points);
			}
		}

		/// <summary>
		/// Replaces each value with the line from FitToLine evaluated at the point's budget, with
		/// Item1 as intercept and Item2 as slope. This makes the values linear in budget rather
		/// than in item level.
		/// </summary>
		void Smooth2(List<GearingStrategySimple.SpecialWeightPointV3> points)
		{
			if (points.Count <= 1)
				return;

			double[] xs = points.Select(ItemLevelBudget).ToArray();
			double[] ys = points.Select(p => p.Value).ToArray();

			var valA = _mathService.FitToLine(xs, ys);
			for (int i = 0; i < points.Count; i++)
			{
				points[i].Value = valA.Item1 + valA.Item2 * xs[i];
			}
		}

		/// <summary>
		/// Fits the values to an exponential curve in item level. From each reference point, every
		/// other point is predicted as value / base^((refIlvl - ilvl) / 15), and the base and
		/// reference with the lowest squared error win. The reference point keeps its own value.
		/// </summary>
		public static void Smooth(List<GearingStrategySimple.SpecialWeightPointV3> points)
		{
			const double itemLevelScale = 15;
			if (points.Count <= 1)
				return;

			List<double> bestOutput = null;
			double bestErr = 0, bestBase = 1, minBase = 1.001, maxBase = 2.001;
			// Each pass walks up and down from the last best base, and the range is then narrowed,
			// so the search refines from 0.05 to 0.001 steps.
			foreach (double step in new double[] {.05, .01, .001})
			{
				var lastBase = bestBase;
				foreach (double step2 in new double[] {step, -step})
				{
					double testBase = lastBase;
					while (true)
					{
						testBase += step2;

						if (testBase < minBase || testBase > maxBase)
							break;

						for (int i = 0; i < points.Count; i++)
						{
							var referencePoint = points[i];
							double err = 0;
							var output = new List<double>();
							foreach (var p2 in points)
							{
								if (p2 == referencePoint)
								{
									output.Add(p2.Value);
								}
								else
								{
									// With base 1.1, a reference value of 10 at item level 400
									// predicts 10 / 1.1^1 ≈ 9.09 at item level 385.
									double val = referencePoint.Value / Math.Pow(testBase, (referencePoint.ItemLevel - p2.ItemLevel) / itemLevelScale);
									output.Add(val);
									double diff = val - p2.Value;
									err += diff * diff;
								}
							}
							if (bestOutput == null || err < bestErr)
							{
								bestOutput = output;
								bestErr = err;
								bestBase = testBase;
							}
						}
					}
				}
				// Narrows the search to the best base ± this step, clamped to the previous range,
				// e.g. best 1.30 gives [1.25, 1.35] for the 0.01 pass.
				minBase = Math.Max(minBase, bestBase - step);
				maxBase = Math.Min(maxBase, bestBase + step);
			}

			if (bestOutput != null)
			{
				for (int i = 0; i < bestOutput.Count; i++)
				{
					points[i].Value = bestOutput[i];
				}
			}
		}

		/// <summary>
		/// Uses the budget for slot type 0 as the x axis of the line fit.
		/// </summary>
		double ItemLevelBudget(GearingStrategySimple.SpecialWeightPointV3 p)
		{
			return _wowRepo.Budget(p.ItemLevel, 0);
		}
	}
}
