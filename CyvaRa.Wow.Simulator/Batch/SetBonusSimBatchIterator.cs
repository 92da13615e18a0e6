/*
 * Runs the next iterator over set-bonus overrides chosen by the set-bonus combo mode. Isolate
 * gives one run per listed entry, All one run per combination across tiers, Blank one run with no
 * bonuses, and Current one run with the current or locked bonuses. Entries in SetBonuses are
 * strings of the form tier_bonus, and an empty entry or "0" means no bonus.
 * Setup.SetBonusOverrides is replaced for each inner run and set back to its original value when
 * IterateAsync returns.
 */
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Simulator.Batch
{
    class SetBonusSimBatchIterator : SimBatchIterator
    {
        // combo cache
        private List<Dictionary<int, int>> _comboCache;
        /// <summary>
        /// Bonuses used in Current mode when set bonuses are locked; in All, Isolate and Blank
        /// modes the constructor has just emptied the base overrides, so this copy is empty in
        /// those modes.
        /// </summary>
        private Dictionary<int, int> _originalBonuses;

        public SetBonusSimBatchIterator(WowSimulatorParameters baseParams, SimPayload payload, CharacterComplete charComplete,
            SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
            // The mode is read here only to reset the base overrides; IterateAsync reads it again
            // on each call.
            var mode = GetComboMode(SimBatchComboTypes.SetBonuses);
            if (mode == SimBatchComboModes.All || mode == SimBatchComboModes.Isolate || mode == SimBatchComboModes.Blank)
            {
                // force setbonus entry so we don't match the existing one
                baseParams.SetBonusOverrides = new Dictionary<int, int>();
            }
            if (baseParams.SetBonusOverrides != null)
            {
                _originalBonuses = new Dictionary<int, int>(baseParams.SetBonusOverrides);
            }
            else
            {
                _originalBonuses = charComplete.SetCounts(true);
            }
        }
        internal override async Task IterateAsync()
        {
            var original = Setup.SetBonusOverrides;
            switch (GetComboMode(SimBatchComboTypes.SetBonuses))
            {
                case SimBatchComboModes.Isolate:
                    // Each entry gets a fresh dictionary holding only that one tier, so Isolate
                    // never mixes tiers: "30_4" yields {30: 4}, and "0" or an empty entry yields
                    // no overrides.
                    foreach (var combo in _parameters.SetBonuses.If())
                    {
                        Setup.SetBonusOverrides = new Dictionary<int, int>();
                        if (!string.IsNullOrEmpty(combo) && combo != "0")
                        {
                            var pieces = combo.Split('_');
                            Setup.SetBonusOverrides[int.Parse(pieces[0])] = int.Parse(pieces[1]);
                        }
                        await _next.IterateAsync();
                    }
                    break;
                case SimBatchComboModes.All:
                    foreach (var combo in GetAllCombos())
                    {
                        // The cached dictionary itself is assigned rather than a copy, so the same
                        // instance is handed out on every pass through this mode.
                        Setup.SetBonusOverrides = combo;
                        await _next.IterateAsync();
                        Setup.SetBonusOverrides = original;
                    }
                    break;
                case SimBatchComboModes.Blank:
                    Setup.SetBonusOverrides = new Dictionary<int, int>();
                    await _next.IterateAsync();
                    break;
                case SimBatchComboModes.Current:
                default:
                    // Locked bonuses get a fresh copy for each run; when unlocked, the overrides
                    // are set to null rather than to an empty dictionary.
                    if (_parameters.LockSetBonuses)
                    {
                        Setup.SetBonusOverrides = new Dictionary<int, int>(_originalBonuses);
                    }
                    else
                    {
                        Setup.SetBonusOverrides = null;
                    }
                    await _next.IterateAsync();
                    break;
            }
            Setup.SetBonusOverrides = original;
        }
        private List<Dictionary<int, int>> GetAllCombos()
        {
            if (_comboCache != null)
            {
                return _comboCache;
            }
            var bonusByTier = new Dictionary<int, List<int>>();
            var zeroTier = false;
            // Example: "30_2", "30_4", "31_2" and "0" give tier 30 the values 0, 2 and 4 and tier
            // 31 the values 0 and 2, for 3 * 2 = 6 combos; without "0" there would be 2 * 1 = 2.
            // Duplicate entries repeat values and so repeat combos.
            foreach (var bonusCombo in _parameters.SetBonuses)
            {
                if (string.IsNullOrEmpty(bonusCombo) || bonusCombo == "0")
                {
                    zeroTier = true;
                    continue;
                }
                var bonusSplit = bonusCombo.Split('_');
                var tier = int.Parse(bonusSplit[0]);
                var bonus = int.Parse(bonusSplit[1]);
                bonusByTier.GetOrAdd(tier).Add(bonus);
            }
            var tiers = bonusByTier.Keys.InOrder().ToList();
            foreach (var tier in tiers)
            {
                // A single "0" anywhere in the list lets every tier take the value 0 in combos.
                if (zeroTier)
                {
                    bonusByTier[tier].Add(0);
                }
                bonusByTier[tier].Sort();
            }
            _comboCache = new List<Dictionary<int, int>>();
            var combo = new Dictionary<int, int>();
            // With no tiers, including a list that holds only "0", a single empty combo still
            // yields one run.
            if (tiers.Count == 0)
            {
                _comboCache.Add(combo);
            }
            else
            {
                Traverse(_comboCache, combo, 0, tiers, bonusByTier);
            }
            return _comboCache;
        }
        private void Traverse(List<Dictionary<int, int>> list, Dictionary<int, int> combo, int pos, List<int> tiers,
            Dictionary<int, List<int>> bonusByTier)
        {
            // One tier is handled per recursion level, trying each value in sorted order; each
            // leaf adds a copy of the shared dictionary.
            var tier = tiers[pos];
            foreach (var bonus in bonusByTier[tier])
            {
                combo[tier] = bonus;
                if (IsComboValid(combo))
                {
                    if (pos >= tiers.Count - 1)
                    {
                        list.Add(new Dictionary<int, int>(combo));
                    }
                    else
                    {
                        Traverse(list, combo, pos + 1, tiers, bonusByTier);
                    }
                }
                // Removing the tier before the next value means that, when control returns to the
                // caller, the shared dictionary no longer holds this level's tier.
                combo.Remove(tier);
            }
        }
        private bool IsComboValid(Dictionary<int, int> combo)
        {
            return true;
        }
    }
}
