using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// Runs a gearing strategy as a sequence of steps: stat samples over the strategy's item level
    /// range for the stat weights, then one run per special item, enchant, set bonus and azerite
    /// power next to a baseline run of its group. Each step's setups carry the step number in
    /// BatchIndex, and the steps are built again the same way when the finished batch is read back.
    /// </summary>
    public class SimBatchSequencer
    {
        private class Step
        {
            public int Index;
            public SimStratParts Part;
            // Steps of one group are compared with the group's baseline step.
            public string Group;
            // Special weight key; null for a baseline and for the stat step.
            public string Key;
            // Item or azerite id, for the strategy's flat and stat lookups.
            public int Id;
            public int ItemLevel;
            public WowSimulatorParameters Setup;
        }

        private readonly ISimDataProvider _provider;
        private readonly SimPayload _payload;
        private readonly CharacterComplete _charComplete;
        private readonly IWowSimChunkQueueDatabase _chunkDb;
        private readonly WowSettings _wowSettings;
        private readonly List<SimDataPoint> _points = new List<SimDataPoint>();
        private bool _loaded;

        public SimBatchSequencer(TrSettings settings, ISimDataProvider provider, SimPayload payload, CharacterComplete charComplete,
            IWowSimChunkQueueDatabase chunkDb, WowSettings wowSettings)
        {
            _provider = provider;
            _payload = payload;
            _charComplete = charComplete;
            _chunkDb = chunkDb;
            _wowSettings = wowSettings;
        }

        /// <summary>
        /// Reads the merged CSV of a finished batch. Every chunk adds its own header line, and those
        /// are skipped. Returns the number of data rows read.
        /// </summary>
        public int LoadBatchFromFile(string path)
        {
            string[] headers = null;
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                if (line.StartsWith("Version,"))
                {
                    headers = line.Split(',');
                    continue;
                }
                _points.Add(SimDataPoint.FromCsv(headers, line));
            }
            _loaded = true;
            return _points.Count;
        }

        /// <summary>
        /// With a loaded batch, builds the strategy from it, stores it on the report and returns
        /// true, or false when no strategy came back. Without one, queues every step's setups as
        /// chunks of the report and returns false, since the strategy is built when they finish.
        /// </summary>
        public async Task<bool> RunAsync(WowSimulatorParameters wowParams, SimBatchParameters batchParams, string queue, SimReport report,
            string csvFolder, Action<SimStatusMessage> status, CancellationToken canceller)
        {
            canceller.ThrowIfCancellationRequested();
            var strat = batchParams.StratParameters;
            var steps = BuildSteps(wowParams, strat);
            if (!_loaded)
            {
                await QueueStepsAsync(steps, wowParams, strat, queue, report);
                return false;
            }

            status?.Invoke(new SimStatusMessage
            {
                ReportId = report.Id,
                Message = "Building gearing strategy...",
                SubSpec = _charComplete.Profile.Character.SubSpec,
                Boss = wowParams.Boss,
                IsGlobalNetwork = report.IsGlobalNetwork
            });
            var raw = BuildRawStrategy(steps, wowParams, strat, report);
            var transformed = await _provider.TransformRawStrategyAsync(raw);
            if (transformed?.Strategy == null)
            {
                return false;
            }
            report.StrategyNew = transformed.Strategy.ToSlim();
            return true;
        }

        /// <summary>
        /// Steps in a fixed order, with ids sorted, so building them twice gives the same numbers.
        /// </summary>
        private List<Step> BuildSteps(WowSimulatorParameters wowParams, SimStratParameters strat)
        {
            var steps = new List<Step>();
            var player = _charComplete.Profile.Character;
            Dictionary<WowStats, double> gearStats = null;

            void add(SimStratParts part, string group, string key, int id, int ilvl, Action<WowSimulatorParameters> change)
            {
                var setup = wowParams.Clone();
                setup.BatchIndex = steps.Count + 1;
                if (part == SimStratParts.Stats)
                {
                    setup.ErrorTarget = strat.StatErrorTarget;
                }
                else
                {
                    setup.ErrorTarget = strat.SpecialErrorTarget;
                    // Gear stats are pinned to the character's own, so a run differs from its
                    // baseline only by the effect under test, not by the stats on the item.
                    gearStats = gearStats ?? SimConstants.GetOriginalStats(_charComplete, wowParams.GearStatOverrides, wowParams.ItemOverrides, _payload, _provider);
                    setup.GearStatOverrides = new Dictionary<WowStats, double>(gearStats);
                    change(setup);
                }
                steps.Add(new Step { Index = setup.BatchIndex, Part = part, Group = group, Key = key, Id = id, ItemLevel = ilvl, Setup = setup });
            }

            if (strat.HasPart(SimStratParts.Stats))
            {
                add(SimStratParts.Stats, "stats", null, 0, 0, null);
            }

            if (strat.HasPart(SimStratParts.Enchants) && strat.Enchants?.Count > 0 && player[Slots.MainHand] != null)
            {
                // Dual wielders get the enchant on both weapons.
                var both = _charComplete.Items.TryGetValue(Slots.OffHand, out var offHand) && offHand.IsWeapon;
                var ohEnchant = player[Slots.OffHand]?.EnchantId ?? 0;
                Action<WowSimulatorParameters> enchant(int id) => s =>
                {
                    s.EnchantOverrides = new Dictionary<Slots, int>(s.EnchantOverrides ?? new Dictionary<Slots, int>()) { [Slots.MainHand] = id };
                    if (both)
                    {
                        s.EnchantOverrides[Slots.OffHand] = id;
                    }
                };
                add(SimStratParts.Enchants, "ent", null, 0, 0, enchant(0));
                foreach (var id in strat.Enchants.Where(x => x != 0).InOrder())
                {
                    add(SimStratParts.Enchants, "ent", GearingStrategySimple.EnchantKey(id, both ? id : ohEnchant), id, 0, enchant(id));
                }
            }

            if (strat.HasPart(SimStratParts.SimpleSets) && strat.SetBonuses?.Count > 0)
            {
                // An empty override takes every set bonus off.
                add(SimStratParts.SimpleSets, "set", null, 0, 0, s => s.SetBonusOverrides = new Dictionary<int, int>());
                foreach (var combo in strat.SetBonuses.Where(x => !string.IsNullOrEmpty(x) && x != "0").InOrder())
                {
                    // "tier_bonus", as in the batch set bonus selections.
                    var pieces = combo.Split('_');
                    var tier = int.Parse(pieces[0]);
                    var threshold = int.Parse(pieces[1]);
                    add(SimStratParts.SimpleSets, "set", GearingStrategySimple.SetBonusKey(tier, threshold), 0, 0,
                        s => s.SetBonusOverrides = new Dictionary<int, int> { [tier] = threshold });
                }
            }

            if (strat.HasPart(SimStratParts.Items) && strat.SpecialItems?.Count > 0)
            {
                // Special items are tried in the first trinket slot, against that slot left empty.
                Action<WowSimulatorParameters> equip(string uniqueId) => s =>
                    s.ItemOverrides = new Dictionary<Slots, string>(s.ItemOverrides ?? new Dictionary<Slots, string>()) { [Slots.Trinket1] = uniqueId };
                add(SimStratParts.Items, "trk", null, 0, 0, equip("0"));
                foreach (var uniqueId in strat.SpecialItems.InOrder())
                {
                    if (_payload.Items.TryGetValue(new CharacterItem(uniqueId).UniqueId, out var item))
                    {
                        add(SimStratParts.Items, "trk", GearingStrategySimple.TrinketKey(item.Id), item.Id, item.ItemLevel, equip(uniqueId));
                    }
                }
            }

            if (strat.HasPart(SimStratParts.SimpleAzerites) && strat.Azerites?.Count > 0)
            {
                var done = new HashSet<int>();
                foreach (var slot in GearConstants.AzeriteSlots.InOrder())
                {
                    int[][] tiers = null;
                    var charItem = player[slot];
                    if (charItem == null || !_charComplete.Items.TryGetValue(slot, out var item) || item.Azerites?.TryGetValue(player.Class, out tiers) != true)
                    {
                        continue;
                    }
                    // Each power is measured once, on the first equipped item that offers it.
                    var offered = new HashSet<int>(tiers.Where(x => x != null).SelectMany(x => x));
                    var ids = strat.Azerites.Where(x => strat.IsInterestingAzerite(x) && offered.Contains(x) && done.Add(x)).InOrder().ToList();
                    if (ids.Count == 0)
                    {
                        continue;
                    }
                    // The item is tried with one power chosen, against the item with none.
                    Action<WowSimulatorParameters> power(int id) => s =>
                    {
                        var key = new CharacterItem(charItem.UniqueId) { Azerite = id == 0 ? null : new HashSet<int> { id } }.ToKey(true, true, true, true, false);
                        s.ItemOverrides = new Dictionary<Slots, string>(s.ItemOverrides ?? new Dictionary<Slots, string>()) { [slot] = key };
                    };
                    add(SimStratParts.SimpleAzerites, "azt" + slot, null, 0, 0, power(0));
                    foreach (var id in ids)
                    {
                        add(SimStratParts.SimpleAzerites, "azt" + slot, GearingStrategySimple.AzeriteKey(id), id, item.ItemLevel, power(id));
                    }
                }
            }

            return steps;
        }

        private async Task QueueStepsAsync(List<Step> steps, WowSimulatorParameters wowParams, SimStratParameters strat, string queue, SimReport report)
        {
            report.IsGearStrat2 = true;
            var agg = new QueueAggregator(report, _wowSettings.SimVersion, queue, _provider, _chunkDb);
            agg.Start();

            foreach (var step in steps.Where(x => x.Part == SimStratParts.Stats))
            {
                // Random stat samples within the item level budget range of the strategy.
                var statParams = new SimBatchParameters
                {
                    StatMode = SimBatchStatModes.Explicit,
                    StatBudgetMin = strat.StatIlvlMin,
                    StatBudgetMax = strat.StatIlvlMax,
                    StatSampleMode = SimBatchSampleModes.FullRandom,
                    StatSampleCount = strat.StatPoints
                };
                statParams.ComboModes[SimBatchComboTypes.Stats] = SimBatchComboModes.All;
                var tail = new QueueSimBatchIterator(report, step.Setup, _provider, _payload, _charComplete, statParams, agg);
                await new StatSimBatchIterator(step.Setup, _provider, _payload, _charComplete, statParams, tail).RunAsync(step.Setup);
            }

            var specials = steps.Where(x => x.Part != SimStratParts.Stats).Select(x => x.Setup).ToList();
            if (specials.Count > 0)
            {
                var baseParams = wowParams.Clone();
                baseParams.ErrorTarget = strat.SpecialErrorTarget;
                var explicitParams = new SimBatchParameters { ExplicitSetups = specials };
                var tail = new QueueSimBatchIterator(report, baseParams, _provider, _payload, _charComplete, explicitParams, agg);
                await new ExplicitSimBatchIterator(baseParams, _payload, _charComplete, explicitParams, tail).RunAsync(baseParams);
            }

            // Saves the report with its chunk sizes, then enqueues the chunks.
            await agg.EndAsync();
        }

        private RawGearingStrategy BuildRawStrategy(List<Step> steps, WowSimulatorParameters wowParams, SimStratParameters strat, SimReport report)
        {
            var subSpec = _charComplete.Profile.Character.SubSpec;
            var role = subSpec.IsTank() ? ClassRoles.Tank : subSpec.IsHealer() ? ClassRoles.Healer : ClassRoles.Dps;
            var byIndex = _points.GroupBy(x => x.BatchIndex).ToDictionary(x => x.Key, x => x.ToList());
            var strategy = new GearingStrategySimple
            {
                Name = report.Description,
                Username = report.Username,
                SubSpec = subSpec,
                Role = role,
                Version = wowParams.Version,
                Boss = wowParams.Boss,
                Rotation = wowParams.Rotation,
                SimReportId = report.Id,
                Method = GearingStrategyTypes.Weights,
                MinItemLevel = strat.StatIlvlMin,
                MaxItemLevel = strat.StatIlvlMax,
                EquippedTalents = _charComplete.Profile.Character.Talents.ToString(),
                SpecialWeightsV3 = new Dictionary<string, GearingStrategySimple.SpecialWeightV3>(),
                FlatWeights = new Dictionary<string, FlatWeightModes>()
            };
            strategy.SetNewId();
            var raw = new RawGearingStrategy
            {
                Strategy = strategy,
                SubSpec = subSpec,
                Role = role,
                MinIlvl = strat.StatIlvlMin,
                MaxIlvl = strat.StatIlvlMax
            };

            var statStep = steps.FirstOrDefault(x => x.Part == SimStratParts.Stats);
            if (statStep != null && byIndex.TryGetValue(statStep.Index, out var statPoints))
            {
                var stats = statPoints[0].GearStats.Keys.InOrder().ToArray();
                // Every fifth sample is held out to score the fitted weights.
                var train = statPoints.Where((x, i) => i % 5 != 4).ToList();
                var test = statPoints.Where((x, i) => i % 5 == 4).ToList();
                if (test.Count == 0)
                {
                    test = train;
                }
                raw.Stats = stats;
                raw.StatValues = train.Select(p => stats.Select(s => p.GearStats.GetOrDefault(s)).ToArray()).ToArray();
                raw.StatResponses = train.Select(p => p.GetResponse()).ToArray();
                raw.TestValues = test.Select(p => stats.Select(s => p.GearStats.GetOrDefault(s)).ToArray()).ToArray();
                raw.TestResponses = test.Select(p => p.GetResponse()).ToArray();
            }

            foreach (var group in steps.Where(x => x.Part != SimStratParts.Stats).GroupBy(x => x.Group))
            {
                var baseline = group.First(x => x.Key == null);
                if (!byIndex.TryGetValue(baseline.Index, out var basePoints))
                {
                    continue;
                }
                var baseResponse = basePoints.Average(x => x.GetResponse());
                foreach (var step in group.Where(x => x.Key != null))
                {
                    if (!byIndex.TryGetValue(step.Index, out var points))
                    {
                        continue;
                    }
                    var response = points.Average(x => x.GetResponse());
                    // Set bonuses scale the whole output and are kept as multipliers; the others
                    // are the output they add.
                    var isMultiplier = step.Part == SimStratParts.SimpleSets;
                    if (!strategy.SpecialWeightsV3.TryGetValue(step.Key, out var weight))
                    {
                        weight = new GearingStrategySimple.SpecialWeightV3 { IsMultiplier = isMultiplier, Points = new List<GearingStrategySimple.SpecialWeightPointV3>() };
                        strategy.SpecialWeightsV3[step.Key] = weight;
                    }
                    weight.Points.Add(new GearingStrategySimple.SpecialWeightPointV3(step.ItemLevel, isMultiplier ? response / baseResponse : response - baseResponse));
                    weight.Points.Sort((a, b) => a.ItemLevel.CompareTo(b.ItemLevel));

                    HashSet<WowStats> statSet = null;
                    var flatMode = FlatWeightModes.Normal;
                    var hasFlat = false;
                    if (step.Part == SimStratParts.Items)
                    {
                        strat.StatItems?.TryGetValue(step.Id, out statSet);
                        hasFlat = strat.FlatItems?.TryGetValue(step.Id, out flatMode) == true;
                    }
                    else if (step.Part == SimStratParts.SimpleAzerites)
                    {
                        strat.StatAzerites?.TryGetValue(step.Id, out statSet);
                        hasFlat = strat.FlatAzerites?.TryGetValue(step.Id, out flatMode) == true;
                    }
                    if (statSet?.Count > 0)
                    {
                        weight.Stats = new HashSet<WowStats>(statSet);
                    }
                    if (hasFlat)
                    {
                        strategy.FlatWeights[step.Key] = flatMode;
                    }
                }
            }

            return raw;
        }
    }
}
