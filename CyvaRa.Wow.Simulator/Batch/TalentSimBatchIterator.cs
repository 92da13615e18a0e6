/*
 * Drives the talent dimension of a chained batch: each mode writes a seven-digit talent string,
 * one digit per tier index 0 to 6, into the shared Setup, awaits the next iterator and restores
 * the string it found. The constructor blanks the base talents for the blank, isolate and all
 * modes. All mode uses either the explicit talent list or the full product of allowed talents per
 * tier, built once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class TalentSimBatchIterator : SimBatchIterator
    {
        private List<string> _comboCache;
        private string _baseOverrides;

        public TalentSimBatchIterator(WowSimulatorParameters baseParams, SimPayload payload,
            CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
            var cm = GetComboMode(SimBatchComboTypes.Talents);
            if (cm == SimBatchComboModes.All || cm == SimBatchComboModes.Isolate || cm == SimBatchComboModes.Blank)
            {
                // clear the talents first for all, isolated and blank modes
                baseParams.TalentOverrides = WowConstants.BLANK_TALENTS;
            }
            // Captured after any blanking, so Current mode replays either the caller's talents or
            // the blank string.
            _baseOverrides = baseParams.TalentOverrides;
        }

        internal override async Task IterateAsync()
        {
            var original = Setup.TalentOverrides;
            var combo = new int[7];

            switch (GetComboMode(SimBatchComboTypes.Talents))
            {
            case SimBatchComboModes.Blank:
                {
                    Setup.TalentOverrides = WowConstants.BLANK_TALENTS;
                    await _next.IterateAsync();
                }
                break;
            case SimBatchComboModes.Isolate:
                {
                    // Tries each allowed talent on its own with every other tier set to 0: tier 2
                    // with id 3 gives "0030000". Array.Clear wipes the previous tier's pick first.
                    foreach (var kvp in _parameters.TalentCombos.OrderBy(x => x.Key))
                    {
                        var tier = kvp.Key;
                        foreach (var id in kvp.Value.InOrder())
                        {
                            Array.Clear(combo, 0, combo.Length);
                            combo[tier] = id;
                            Setup.TalentOverrides = String.Join("", combo);
                            await _next.IterateAsync();
                            Setup.TalentOverrides = original;
                        }
                    }
                }
                break;
            case SimBatchComboModes.All:
                {
                    foreach (var c in GetAllCombos())
                    {
                        Setup.TalentOverrides = c;
                        await _next.IterateAsync();
                        Setup.TalentOverrides = original;
                    }
                }
                break;
            case SimBatchComboModes.Current:
            default:
                Setup.TalentOverrides = _baseOverrides;
                await _next.IterateAsync();
                break;
            }

            // Restores the talents seen on entry for whatever runs after this iterator.
            Setup.TalentOverrides = original;
        }

        #region All Combos
        // currently this method can potentially cause an OutOfMemoryException
        // 1) SimBatchParameters.TalentCombos[tier] can be very big, resulting in too many combinations
        // 2) SimBatchParameters.SpecificTalentCombos can have an enormous value
        //
        // this issue will persist since we must build a list containing all combinations before and cannot
        // yield return on the fly.

        private List<string> GetAllCombos()
        {
            if (_comboCache == null)
            {
                // An explicit list of talent strings takes precedence over building the product of
                // the allowed tiers.
                if (_parameters.SpecificTalentCombos?.Count > 0)
                {
                    _comboCache = _parameters.SpecificTalentCombos.InOrder().ToList();
                }
                else
                {
                    _comboCache = new List<string>();
                    var combo = new int[7];
                    TraverseTalentCombos(_parameters.TalentCombos, _comboCache, combo, 0);
                }
            }
            return _comboCache;
        }

        /// <summary>
        /// Fills tiers 0 to 6 depth-first in the shared array and adds the joined string at tier 6.
        /// A tier absent from allowed gets 0: {0:{1,2}, 3:{3}} gives "1003000" and "2003000". A
        /// tier with an empty set yields no strings beneath it.
        /// </summary>
        public static void TraverseTalentCombos(Dictionary<int, HashSet<int>> allowed, List<string> list, int[] combo, int tier)
        {
            var talents = new List<int> { };
            if (allowed.ContainsKey(tier))
            {
                talents = allowed[tier].InOrder().ToList();
            }
            else
            {
                talents.Add(0);
            }
            foreach (var talent in talents)
            {
                combo[tier] = talent;
                if (tier == 6)
                {
                    list.Add(String.Join("", combo));
                    continue;
                }
                TraverseTalentCombos(allowed, list, combo, tier + 1);
            }
        }

        #endregion
    }
}
