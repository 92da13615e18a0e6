/*
 * Enumerates artifact trait rank sets (combos) for a batch simulation. For each combo it sets
 * Setup.ArtifactOverrides, awaits the next iterator in the chain, and afterwards restores the
 * value it found on entry. The combo mode selects one of three behaviours: every trait at zero, a
 * copy of the existing overrides, or a generated list. For a generated list, the rank mode picks a
 * generator: next trait, minor relic, three-relic picks, or a point-budget path search. Each
 * generator stores its list in a field, so later passes from an outer iterator reuse the same
 * dictionaries. The path search works on 64-bit masks of power indices through Traverse and
 * Combinations, while the static partial-combo helpers use CanRemoveRank and CanReachStart to keep
 * a layout connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Services;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class ArtifactSimBatchIterator : SimBatchIterator
    {
        /// <summary>
        /// Each cache is filled on the first call of its generator and then returned unchanged.
        /// Inputs read while building it, such as the allowed traits, the add-base flag and the
        /// path cost, therefore take effect once per iterator instance.
        /// </summary>
        List<Dictionary<int, int>> _nextComboCache;
        List<Dictionary<int, int>> _minorComboCache;
        List<Dictionary<int, int>> _pathComboCache;
        List<Dictionary<int, int>> _relicComboCache;

        /// <summary>
        /// Only in All mode does this write into _baseParams rather than into the iterator's setup.
        /// Minor mode stores the current ranks with relic traits capped at 3. Path mode stores the
        /// blank starting layout for normal or extra play. Any other rank mode leaves the overrides
        /// untouched.
        /// </summary>
        public ArtifactSimBatchIterator(WowSimulatorParameters _baseParams, SimPayload payload, CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
            var artifactComboModes = GetComboMode(SimBatchComboTypes.Artifacts);
            if (artifactComboModes == SimBatchComboModes.All)
            {
                if (_parameters.ArtifactMode == ArtifactRankModes.Minor)
                {
                    _baseParams.ArtifactOverrides = GetBaseMinorCombo(_baseParams.Version);
                }
                else if (_parameters.ArtifactMode == ArtifactRankModes.Path)
                {
                    _baseParams.ArtifactOverrides = _parameters.ArtifactExtraMode ? GetBlank72Combo(_baseParams.Version) : GetBlankCombo(_baseParams.Version);
                }
            }
        }

        internal override async Task IterateAsync()
        {
            // Captured so every branch can put back the entry value, both between generated combos
            // and at the end.
            var baseCombo = Setup.ArtifactOverrides;
            var powersById = GetPowersById();
            var artifactComboModes = GetComboMode(SimBatchComboTypes.Artifacts);
            List<Dictionary<int, int>> combos = null;
            if (artifactComboModes == SimBatchComboModes.Blank)
            {
                // Every non-hidden power is present at rank 0, and the next iterator runs exactly
                // once.
                Setup.ArtifactOverrides = powersById.ToDictionary(x => x.Key, x => 0);
                await _next.IterateAsync();
            }
            else if (artifactComboModes == SimBatchComboModes.All || artifactComboModes == SimBatchComboModes.Isolate)
            {
                // Any rank mode not listed here throws NotImplementedException before anything
                // runs downstream.
                switch (_parameters.ArtifactMode)
                {
                    case ArtifactRankModes.Next:
                        combos = GetNextCombos(_parameters.ArtifactAllowedTraits);
                        break;
                    case ArtifactRankModes.Minor:
                        combos = GetMinorCombos();
                        break;
                    case ArtifactRankModes.Relic:
                        combos = GetRelicCombos();
                        break;
                    case ArtifactRankModes.Path:
                        combos = GetCombosByCost(_parameters.ArtifactPathCost, _parameters.ArtifactExtraMode);
                        break;
                    default:
                        throw new NotImplementedException();
                }
                // The assigned dictionaries are the cached instances themselves, not copies, so
                // they are shared with any later pass over the same cache.
                foreach (var combo in combos)
                {
                    Setup.ArtifactOverrides = combo;
                    await _next.IterateAsync();
                    Setup.ArtifactOverrides = baseCombo;
                }
            }
            else
            {
                // This copy keeps downstream changes away from the stored base dictionary. A null
                // base stays null.
                Setup.ArtifactOverrides = baseCombo == null ? null : new Dictionary<int, int>(baseCombo);
                await _next.IterateAsync();
            }
            combos = null;
            // This final restore covers the Blank and copy branches, which do not restore inside a
            // loop.
            Setup.ArtifactOverrides = baseCombo;
        }

        /// <summary>
        /// Compact per-power record for the path search. Index is the bit position in the masks,
        /// and Neighbors is later rewritten from power ids to indices. CurrentRank is the rank a
        /// power starts with, and MaxRank is the rank it gets when its bit is set.
        /// </summary>
        class ArtifactPowerThin
        {
            public int Id;
            public int Index;
            public int[] Neighbors;
            public int MaxRank;
            public int CurrentRank;
        }

        /// <summary>
        /// Hidden powers are filtered out, so every combo built from this map omits them.
        /// ToDictionary throws if two powers share an Id.
        /// </summary>
        Dictionary<int, ArtifactPowerJson> GetPowersById(string version = null)
        {
            return GetArtifact(version).Powers.Where(x => x.PowerType != ArtifactPowerTypes.Hidden).ToDictionary(x => x.Id, x => x);
        }

        Dictionary<int, int> GetBlankCombo(string version = null)
        {
            // Core powers start at their activation rank, and every other power is present at 0.
            return GetPowersById(version).ToDictionary(x => x.Key, x => x.Value.PowerType == ArtifactPowerTypes.Core ? x.Value.GetActivateRank() : 0);
        }

        Dictionary<int, int> GetBlank72Combo(string version = null)
        {
            // Only main, Class and Start powers are added. All other powers are absent from the
            // result rather than present at zero.
            var combo = new Dictionary<int, int>();
            foreach (var power in GetPowersById(version).Values)
            {
                if (power.IsMain || power.PowerType == ArtifactPowerTypes.Class || power.PowerType == ArtifactPowerTypes.Start)
                {
                    combo[power.Id] = power.GetActivateRank();
                }
            }
            return combo;
        }


        /// <summary>
        /// Returns the character's invested rank for each non-hidden power, with 0 where the
        /// profile has none. When includeRelics is set, the relic ranks are added on top. Profile
        /// entries for powers outside the map are dropped.
        /// </summary>
        Dictionary<int, int> GetCurrentCombo(bool includeRelics, string version = null)
        {
            var current = _charComplete.Profile.Character.Talents.ArtifactPowers;
            if (current == null)
            {
                current = new Dictionary<int, int>();
            }
            var relics = new Dictionary<int, int>();
            if (includeRelics)
            {
                relics = SimulatorFactory.GetArtifactPowerRelicRanks(_charComplete, GetArtifact(version));
            }
            var combo = new Dictionary<int, int>();
            foreach (var powerId in GetPowersById(version).Keys)
            {
                combo[powerId] = current.GetOrDefault(powerId);
                if (relics.ContainsKey(powerId))
                {
                    combo.IncrementItem(powerId, relics[powerId]);
                }
            }
            return combo;
        }

        /// <summary>
        /// Works like the current combo, except that only Relic-type powers receive relic ranks,
        /// and their total is capped at 3. For example, 2 invested plus 3 from relics gives 5,
        /// which is stored as 3. Non-relic powers keep their invested rank with no relic bonus.
        /// </summary>
        Dictionary<int, int> GetBaseMinorCombo(string version = null)
        {
            var artifact = GetArtifact(version);
            var current = _charComplete.Profile.Character.Talents.ArtifactPowers;
            if (current == null)
            {
                current = new Dictionary<int, int>();
            }
            var relics = SimulatorFactory.GetArtifactPowerRelicRanks(_charComplete, artifact);
            var combo = new Dictionary<int, int>();
            foreach (var power in GetPowersById(version).Values)
            {
                int rank = current.GetOrDefault(power.Id);
                if (power.PowerType == ArtifactPowerTypes.Relic)
                {
                    rank += relics.GetOrDefault(power.Id);
                    combo[power.Id] = Math.Min(3, rank);
                }
                else
                {
                    combo[power.Id] = rank;
                }
            }
            return combo;
        }

        /// <summary>
        /// Builds one combo per Relic-type power: a copy of the base minor combo with that power
        /// raised by 3, so a base of 3 becomes 6. The unmodified base can be placed first.
        /// </summary>
        List<Dictionary<int, int>> GetMinorCombos()
        {
            if (_minorComboCache != null)
            {
                return _minorComboCache;
            }
            var baseCombo = GetBaseMinorCombo();
            var powersById = GetPowersById();
            var minorPowers = powersById.Values.Where(x => x.PowerType == ArtifactPowerTypes.Relic).ToList();
            _minorComboCache = new List<Dictionary<int, int>>();
            if (_parameters.ArtifactAddBase)
            {
                _minorComboCache.Add(new Dictionary<int, int>(baseCombo));
            }
            foreach (var power2 in minorPowers)
            {
                // A null or empty allowed-traits set applies no filter. A non-empty one skips
                // relic powers it does not contain.
                if (_parameters.ArtifactAllowedTraits?.Count > 0 && !_parameters.ArtifactAllowedTraits.Contains(power2.Id))
                {
                    continue;
                }
                var minorCombo = new Dictionary<int, int>();
                _minorComboCache.Add(minorCombo);
                foreach (var power in powersById.Values)
                {
                    if (power.Id == power2.Id)
                    {
                        minorCombo[power.Id] = baseCombo[power.Id] + 3;
                    }
                    else
                    {
                        minorCombo[power.Id] = baseCombo[power.Id];
                    }
                }
            }
            return _minorComboCache;
        }

        /// <summary>
        /// Enumerates every triple of Relic-type powers (repeats allowed) and adds one rank per
        /// pick on top of the invested ranks, with equipped relics left out. A pick that is a zero
        /// trait for the subspec adds nothing, and its id becomes 0 in the key.
        /// </summary>
        List<Dictionary<int, int>> GetRelicCombos()
        {
            if (_relicComboCache != null)
            {
                return _relicComboCache;
            }
            var baseCombo = GetCurrentCombo(false);
            var powersById = GetPowersById();
            var subspec = _charComplete.Profile.Character.SubSpec;
            var relicPowers = powersById.Values.Where(x => x.PowerType == ArtifactPowerTypes.Relic).OrderBy(x => x.Id).ToList();
            var baseRelicCombo = new Dictionary<int, int>(baseCombo);
            // The all-zero key is seeded so that a triple made only of zero traits never produces
            // a combo. HashSet.Add returns false for a key already seen, so each distinct key
            // yields exactly one cached combo.
            var seenCombos = new HashSet<string> { "0,0,0" };
            _relicComboCache = new List<Dictionary<int, int>>();
            foreach (var power3 in relicPowers)
            {
                foreach (var power2 in relicPowers)
                {
                    foreach (var power in relicPowers)
                    {
                        // Each flag is 1 for a contributing trait and 0 otherwise. It serves both
                        // as the rank added and as the multiplier on the id in the key. For
                        // example, picks A, A, B with A a zero trait give ids 0, 0, B.
                        var hasPower3 = IsZeroTrait(power3, subspec) ? 0 : 1;
                        var hasPower2 = IsZeroTrait(power2, subspec) ? 0 : 1;
                        var hasPower = IsZeroTrait(power, subspec) ? 0 : 1;
                        var combo = new Dictionary<int, int>(baseRelicCombo);
                        combo.IncrementItem(power.Id, hasPower);
                        combo.IncrementItem(power2.Id, hasPower2);
                        combo.IncrementItem(power3.Id, hasPower3);
                        var comboKey = string.Join(",", new[] { power3.Id * hasPower3, power2.Id * hasPower2, power.Id * hasPower }.InOrder());
                        if (seenCombos.Add(comboKey))
                        {
                            _relicComboCache.Add(new Dictionary<int, int>(combo));
                        }
                        combo.IncrementItem(power.Id, -hasPower);
                        combo.IncrementItem(power2.Id, -hasPower2);
                        combo.IncrementItem(power3.Id, -hasPower3);
                    }
                }
            }
            return _relicComboCache;
        }

        /// <summary>
        /// Two combos are equal when they match after entries for zero traits are dropped from
        /// both. A key missing from powersById throws KeyNotFoundException.
        /// </summary>
        bool IsComboEqual(Dictionary<int, int> combo1, Dictionary<int, int> combo2, Dictionary<int, ArtifactPowerJson> powersById)
        {
            var subspec = _charComplete.Profile.Character.SubSpec;
            var expectedDps = combo1.Where(x => !IsZeroTrait(powersById[x.Key], subspec)).ToDictionary(x => x.Key, x => x.Value);
            var actualDps = combo2.Where(x => !IsZeroTrait(powersById[x.Key], subspec)).ToDictionary(x => x.Key, x => x.Value);
            return expectedDps.IsDictionaryEqual(actualDps);
        }

        /// <summary>
        /// A power counts as zero when it adds nothing for the subspec's role. NotHps applies to
        /// healers and NotNps to tanks. NotDps is checked for every subspec, so a healer with a
        /// NotDps power also gets true even when NotHps is false.
        /// </summary>
        public static bool IsZeroTrait(ArtifactPowerJson power, SubSpecs subspec)
        {
            if (subspec.IsHealer() && power.NotHps)
            {
                return true;
            }
            if (subspec.IsTank() && power.NotNps)
            {
                return true;
            }
            if (power.NotDps)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// For each power still below its max rank, filtered by allowedTraits when that set is
        /// non-null, this emits a combo that fills the power to max if it can be activated now. If
        /// it cannot, only single-rank powers are searched for the cheapest chain of powers linking
        /// them to the active tree. Equipped relic ranks are added to every result.
        /// </summary>
        List<Dictionary<int, int>> GetNextCombos(HashSet<int> allowedTraits)
        {
            if (_nextComboCache != null)
            {
                return _nextComboCache;
            }
            var current = GetCurrentCombo(false);
            // The maximum rank depends on the total invested points, so that total is computed
            // once and passed to every GetMaxRank call.
            var currentTotal = current.Values.SumOrZero();
            var relics = SimulatorFactory.GetArtifactPowerRelicRanks(_charComplete, GetArtifact(null));
            var powersById = GetPowersById();
            _nextComboCache = new List<Dictionary<int, int>>();
            foreach (var power in powersById.Values.Where(x => current[x.Id] < x.GetMaxRank(currentTotal) && (allowedTraits == null || allowedTraits.Contains(x.Id))))
            {
                if (power.CanActivate(current, powersById))
                {
                    var combo = new Dictionary<int, int>(current);
                    combo[power.Id] = power.GetMaxRank(currentTotal);
                    foreach (var relic in relics)
                    {
                        combo.IncrementItem(relic.Key, relic.Value);
                    }
                    _nextComboCache.Add(combo);
                    continue;
                }
                // An unreachable power whose max rank is above 1 produces no combo at all.
                if (power.GetMaxRank(currentTotal) == 1)
                {
                    var foundPaths = new List<ArtifactPowerJson[]>();
                    FindPaths(foundPaths, new HashSet<ArtifactPowerJson>(), power, powersById, current, allowedTraits, new HashSet<int>());
                    if (foundPaths.Count > 0)
                    {
                        // A path's cost is the sum, over its powers, of the ranks still missing to
                        // reach activation. Only paths at the minimum cost are kept. For example,
                        // paths costing 1 and 2 leave only the cost-1 paths, and ties all produce
                        // combos.
                        var min = foundPaths.Min(x => x.Sum(y => y.GetActivateRank() - current[y.Id]));
                        foreach (var path in foundPaths)
                        {
                            if (path.Sum(x => x.GetActivateRank() - current[x.Id]) > min)
                            {
                                continue;
                            }
                            var combo = new Dictionary<int, int>(current);
                            foreach (var pathPower in path)
                            {
                                combo[pathPower.Id] = pathPower.GetActivateRank();
                            }
                            foreach (var relic in relics)
                            {
                                combo.IncrementItem(relic.Key, relic.Value);
                            }
                            _nextComboCache.Add(combo);
                        }
                    }
                }
            }
            return _nextComboCache;
        }

        /// <summary>
        /// A depth-first search outward from the target power. When any unvisited neighbor of the
        /// current node is already active, the path so far is recorded and the search stops
        /// extending it. Otherwise it recurses into allowed unvisited neighbors. The path and
        /// visited sets are shared across the recursion and undone on return. A recorded path holds
        /// the target and any intermediate powers, but not the active neighbor.
        /// </summary>
        void FindPaths(List<ArtifactPowerJson[]> foundPaths, 
            HashSet<ArtifactPowerJson> path, 
            ArtifactPowerJson node, 
            Dictionary<int, ArtifactPowerJson> powersById, 
            Dictionary<int, int> current, 
            HashSet<int> allowedTraits, 
            HashSet<int> visited)
        {
            path.Add(node);
            visited.Add(node.Id);
            var addPath = false;
            foreach (var neighborId in node.Neighbors)
            {
                if (visited.Contains(neighborId))
                {
                    continue;
                }
                var neighbor = powersById[neighborId];
                // This lookup throws if a neighbor id is absent from powersById, for example a
                // hidden power.
                if (current[neighbor.Id] >= neighbor.GetActivateRank())
                {
                    foundPaths.Add(path.ToArray());
                    addPath = true;
                    break;
                }
            }
            if (!addPath)
            {
                foreach (var neighborId in node.Neighbors)
                {
                    if (visited.Contains(neighborId))
                    {
                        continue;
                    }
                    // The filter limits which neighbors are expanded, but an already active
                    // neighbor outside the filter still ends a path.
                    if (allowedTraits != null && !allowedTraits.Contains(neighborId))
                    {
                        continue;
                    }
                    var neighbor = powersById[neighborId];
                    FindPaths(foundPaths, path, neighbor, powersById, current, allowedTraits, visited);
                }
            }
            
            visited.Remove(node.Id);
            path.Remove(node);
        }


        /// <summary>
        /// Finds every maximal layout reachable within a point budget, where each added power is
        /// taken from its start rank to full rank. Extra mode uses a fixed 43 points. Otherwise the
        /// budget is clamped to 13..25, so 30 becomes 25 and 5 becomes 13.
        /// </summary>
        List<Dictionary<int, int>> GetCombosByCost(int availablePoints, bool isExtra)
        {
            if (_pathComboCache != null)
            {
                return _pathComboCache;
            }
            if (isExtra)
            {
                availablePoints = 43;
            }
            else
            {
                if (availablePoints < 13)
                {
                    availablePoints = 13;
                }
                else if (availablePoints > 25)
                {
                    availablePoints = 25;
                }
            }
            var powersById = GetPowersById();
            var powersByIndex = new Dictionary<int, ArtifactPowerThin>();
            var powerIdToIndex = new Dictionary<int, int>();
            // Bit i marks the power at index i as taken. Because C# masks a long shift count to
            // its low six bits, positions beyond 63 reuse earlier bits.
            long visited = 0L;
            int currentIndex = 0;
            foreach (var power in powersById.Values.OrderBy(x => x.Id))
            {
                var powerByIndex = new ArtifactPowerThin
                {
                    Id = power.Id,
                    Index = currentIndex,
                    Neighbors = power.Neighbors.InOrder().ToArray(),
                    MaxRank = power.GetMaxRank(isExtra)
                };
                powersByIndex[currentIndex] = powerByIndex;
                powerIdToIndex[power.Id] = currentIndex;
                currentIndex++;
                // The starting powers receive their activation rank, and that cost comes off the
                // budget. In extra mode, Relic-type starters are charged but left unmarked, so
                // Traverse can still pick them.
                if (isExtra)
                {
                    if (power.IsMain || power.PowerType == ArtifactPowerTypes.Start || power.PowerType == ArtifactPowerTypes.Class)
                    {
                        powerByIndex.CurrentRank = power.GetActivateRank();
                        availablePoints -= powerByIndex.CurrentRank;
                        if (power.PowerType != ArtifactPowerTypes.Relic)
                        {
                            visited |= 1L << powerIdToIndex[power.Id];
                        }
                    }
                }
                else if (power.PowerType == ArtifactPowerTypes.Core)
                {
                    powerByIndex.CurrentRank = power.GetActivateRank();
                    availablePoints -= powerByIndex.CurrentRank;
                    visited |= 1L << powerIdToIndex[power.Id];
                }
            }
            foreach (var powerThin in powersByIndex.Values)
            {
                // Neighbor ids are converted to indices. A neighbor id with no index, such as a
                // hidden power, throws here.
                powerThin.Neighbors = powerThin.Neighbors.Select(x => powerIdToIndex[x]).ToArray();
            }
            // A HashSet removes duplicate masks that are reached through different orders of
            // picks.
            var paths = new HashSet<long>();
            Traverse(paths, visited, availablePoints, powersByIndex);
            _pathComboCache = new List<Dictionary<int, int>>();
            foreach (var path in paths)
            {
                var combo = new Dictionary<int, int>();
                _pathComboCache.Add(combo);
                for (int i = 0; i < powersByIndex.Count; i++)
                {
                    var power = powersByIndex[i];
                    // A set bit gives MaxRank and a clear bit gives CurrentRank. The starting mask
                    // is part of every stored path, so the starting powers also come out at
                    // MaxRank in these combos.
                    combo[power.Id] = (path & (1L << i)) == 0 ? power.CurrentRank : power.MaxRank;
                }
            }
            return _pathComboCache;
        }

        public static bool HasPower(int powerId, Dictionary<int, int> combo)
        {
            // True only when the power has an entry and that rank is above zero.
            return combo.TryGetValue(powerId, out int rank) && rank > 0;
        }

        /// <summary>
        /// Spends the leftover budget (availablePoints minus the points already in the combo) on
        /// one multi-rank power. The power must be below max, must not be a zero trait, and must
        /// border an active power. Its rank is set to min(max, leftover) rather than increased. For
        /// example, a leftover of 4 with a max of 3 gives 3. Each candidate yields its own combo,
        /// and one already in the list is not added again.
        /// </summary>
        public static void TryYetMorePartialCombos(List<Dictionary<int, int>> list, Dictionary<int, int> combo, Dictionary<int, ArtifactPowerJson> powersById, int availablePoints, SubSpecs subspec, bool isExtra)
        {
            var extraPoints = availablePoints - combo.Values.SumOrZero();
            if (extraPoints <= 0)
            {
                return;
            }
            var powersById2 = new HashSet<ArtifactPowerJson>();
            foreach (var powerId in powersById.Keys)
            {
                var power = powersById[powerId];
                if (combo.GetOrDefault(powerId) >= power.GetMaxRank(isExtra) || power.BaseMaxRank == 1 || IsZeroTrait(power, subspec) || !power.Neighbors.Any(x => combo.GetOrDefault(x) >= powersById[x].GetActivateRank()))
                {
                    continue;
                }
                powersById2.Add(power);
            }
            if (powersById2.Count == 0)
            {
                return;
            }
            foreach (var power in powersById2)
            {
                var newCombo2 = new Dictionary<int, int>(combo);
                newCombo2[power.Id] = Math.Min(power.GetMaxRank(isExtra), extraPoints);
                if (!list.Any(x => x.IsDictionaryEqual(newCombo2)))
                {
                    list.Add(newCombo2);
                }
            }
        }

        /// <summary>
        /// Swaps one point while keeping the total unchanged. It adds a rank to an untaken,
        /// adjacent, non-zero multi-rank power and removes a rank from a taken single-rank power
        /// that is not Start, Core or Class. Returns early when either side has no candidates.
        /// </summary>
        public static void TryOtherPartialCombos(List<Dictionary<int, int>> list, Dictionary<int, int> combo, Dictionary<int, ArtifactPowerJson> powersById, SubSpecs subspec, bool isExtra)
        {
            var powers2ById = new HashSet<ArtifactPowerJson>();
            foreach (var powerId in powersById.Keys)
            {
                var power = powersById[powerId];
                if (!HasPower(powerId, combo) && power.BaseMaxRank != 1 && !IsZeroTrait(power, subspec) 
                    && power.Neighbors.Any(x => combo.GetOrDefault(x) >= powersById[x].GetActivateRank()))
                {
                    powers2ById.Add(power);
                }
            }
            if (powers2ById.Count == 0)
            {
                return;
            }
            var powers3ById = new HashSet<ArtifactPowerJson>();
            foreach (var key in combo.Keys)
            {
                if (combo[key] == 0)
                {
                    continue;
                }
                var power = powersById[key];
                if (power.BaseMaxRank == 1 && power.PowerType != ArtifactPowerTypes.Start && power.PowerType != ArtifactPowerTypes.Core && power.PowerType != ArtifactPowerTypes.Class
                    && CanRemoveRank(power, combo, powersById, isExtra))
                {
                    powers3ById.Add(power);
                }
            }
            if (powers3ById.Count == 0)
            {
                return;
            }
            foreach (var power2 in powers2ById)
            {
                var newCombo = new Dictionary<int, int>(combo);
                newCombo.IncrementItem(power2.Id, 1);
                foreach (var power3 in powers3ById)
                {
                    // Removal is checked again against the combo after the addition, so the pair
                    // is validated together.
                    if (CanRemoveRank(power3, newCombo, powersById, isExtra))
                    {
                        var finalCombo = new Dictionary<int, int>(newCombo);
                        finalCombo.IncrementItem(power3.Id, -1);
                        if (!list.Any(x => x.IsDictionaryEqual(finalCombo)))
                        {
                            list.Add(finalCombo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The mirror image of the other swap. It adds a rank to an untaken, adjacent, single-rank
        /// non-Class power and removes a rank from a multi-rank power whose removal keeps its
        /// neighbors connected. Each distinct result is appended once.
        /// </summary>
        public static void TryPartialCombos(List<Dictionary<int, int>> list, Dictionary<int, int> combo, Dictionary<int, ArtifactPowerJson> powersById, SubSpecs subspec, bool isExtra)
        {
            var powers2ById = new HashSet<ArtifactPowerJson>();
            foreach (var powerId in powersById.Keys)
            {
                var power = powersById[powerId];
                if (!HasPower(powerId, combo) && power.BaseMaxRank <= 1 && !IsZeroTrait(power, subspec) && power.PowerType != ArtifactPowerTypes.Class
                    && power.Neighbors.Any(x => combo.GetOrDefault(x) >= powersById[x].GetActivateRank()))
                {
                    powers2ById.Add(power);
                }
            }
            if (powers2ById.Count == 0)
            {
                return;
            }
            var powers3ById = new HashSet<ArtifactPowerJson>();
            foreach (var key in combo.Keys)
            {
                if (combo[key] == 0)
                {
                    continue;
                }
                var power = powersById[key];
                if (power.BaseMaxRank != 1 && CanRemoveRank(power, combo, powersById, isExtra))
                {
                    powers3ById.Add(power);
                }
            }
            if (powers3ById.Count == 0)
            {
                return;
            }
            foreach (var power2 in powers2ById)
            {
                var newCombo = new Dictionary<int, int>(combo);
                newCombo.IncrementItem(power2.Id, 1);
                foreach (var power3 in powers3ById)
                {
                    if (CanRemoveRank(power3, newCombo, powersById, isExtra))
                    {
                        var finalCombo = new Dictionary<int, int>(newCombo);
                        finalCombo.IncrementItem(power3.Id, -1);
                        if (!list.Any(x => x.IsDictionaryEqual(finalCombo)))
                        {
                            list.Add(finalCombo);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A rank can be removed only if the power is currently active. A main Relic-type power
        /// cannot drop below 4. Removal is then simulated with the rank reduced by one, and every
        /// active neighbor must still reach Core or Start in that reduced combo. At rank 3 with
        /// activation rank 1, the reduced rank of 2 keeps the power active, so it still links its
        /// neighbors.
        /// </summary>
        private static bool CanRemoveRank(ArtifactPowerJson power, Dictionary<int, int> active, Dictionary<int, ArtifactPowerJson> powersById, bool isExtra)
        {
            if (active.GetOrDefault(power.Id) < power.GetActivateRank())
            {
                return false;
            }
            if (power.IsMain && power.PowerType == ArtifactPowerTypes.Relic && active.GetOrDefault(power.Id) < 4)
            {
                return false;
            }
            var active2 = new Dictionary<int, int>(active) { [power.Id] = active[power.Id] - 1 };
            foreach (var neighborId in power.Neighbors)
            {
                var neighbor = powersById[neighborId];
                if (active.GetOrDefault(neighborId) >= neighbor.GetActivateRank() && !CanReachStart(neighborId, active2, new HashSet<int>(), powersById))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A depth-first walk through active neighbors that returns true on reaching any Core or
        /// Start power. The starting power itself is not checked for activity. Visited entries are
        /// removed on failure, so later branches may pass through the same powers again.
        /// </summary>
        static bool CanReachStart(int powerId, Dictionary<int, int> active, HashSet<int> visited, Dictionary<int, ArtifactPowerJson> powersById)
        {
            var power = powersById[powerId];
            if (power.PowerType == ArtifactPowerTypes.Core || power.PowerType == ArtifactPowerTypes.Start)
            {
                return true;
            }
            if (power.Neighbors == null)
            {
                return false;
            }
            foreach (var neighborId in power.Neighbors)
            {
                var neighbor = powersById[neighborId];
                var isActive = active.GetOrDefault(neighborId) >= neighbor.GetActivateRank();
                if (visited.Contains(neighborId) || !isActive)
                {
                    continue;
                }
                visited.Add(neighborId);
                if (CanReachStart(neighborId, active, visited, powersById))
                {
                    return true;
                }
                visited.Remove(neighborId);
            }
            return false;
        }


        /// <summary>
        /// Candidates are the unmarked neighbors of marked powers whose full cost, MaxRank minus
        /// CurrentRank, fits the remaining points. With no candidates, the mask is a finished
        /// layout and is recorded. Otherwise every subset of candidates that fits is marked and
        /// explored recursively. For example, with 5 points and candidates A and B costing 3 each,
        /// {A} and {B} each recurse with 2 points, and {A,B} is skipped.
        /// </summary>
        private void Traverse(HashSet<long> paths, long visited, int pointsRemaining, Dictionary<int, ArtifactPowerThin> powersByIndex)
        {
            var availablePowersIndices = new HashSet<int>();
            for (int i = 0; i < powersByIndex.Count; i++)
            {
                var power = powersByIndex[i];
                // Powers with no neighbors or with a clear bit cannot act as a source of
                // candidates.
                if (power.Neighbors.Length == 0 || (visited & 1L << i) == 0)
                {
                    continue;
                }
                foreach (var neighborIndex in power.Neighbors)
                {
                    var neighbor = powersByIndex[neighborIndex];
                    if (neighbor.MaxRank - neighbor.CurrentRank <= pointsRemaining && (visited & 1L << neighborIndex) <= 0)
                    {
                        availablePowersIndices.Add(neighborIndex);
                    }
                }
            }
            if (availablePowersIndices.Count == 0)
            {
                paths.Add(visited);
                return;
            }
            var available = availablePowersIndices.ToArray();
            // Subsets are tried in order of size, from 1 up to all candidates.
            for (int j = 1; j <= availablePowersIndices.Count; j++)
            {
                foreach (var combo in Combinations(available, j, 0))
                {
                    var cost = 0;
                    for (int i = 0; i < powersByIndex.Count; i++)
                    {
                        if ((combo & (1L << i)) != 0)
                        {
                            cost += powersByIndex[i].MaxRank - powersByIndex[i].CurrentRank;
                            if (cost > pointsRemaining)
                            {
                                break;
                            }
                        }
                    }
                    if (cost > pointsRemaining)
                    {
                        continue;
                    }
                    // The bits are set only for the recursive call and cleared afterwards, so the
                    // next subset starts from the same mask.
                    visited |= combo;
                    Traverse(paths, visited, pointsRemaining - cost, powersByIndex);
                    visited &= ~combo;
                }
            }
        }

        /// <summary>
        /// Lazily yields one mask for each way of choosing length distinct entries from available,
        /// starting at position start, with each subset appearing once. For example, available
        /// [2,5,7] with length 2 yields 36, 132 and 160, which are bits {2,5}, {2,7} and {5,7}.
        /// </summary>
        private IEnumerable<long> Combinations(int[] available, int length, int start)
        {
            for (int i = start; i < available.Length; i++)
            {
                if (length == 1)
                {
                    yield return 1L << available[i];
                    continue;
                }
                foreach (var next in Combinations(available, length - 1, i + 1))
                {
                    yield return (1L << available[i]) | next;
                }
            }
        }
    }
}
