/*
 * Runs the next batch stage once for every combination of legendary configuration and trinket pair
 * that the batch parameters ask for. The constructor first empties the affected slots in the base
 * item overrides. IterateAsync then walks the legendary configurations, first-trinket options and
 * second-trinket options in nested loops. For each combination it writes the chosen items into
 * Setup.ItemOverrides, may add their stats to _extraStats, and awaits _next.IterateAsync. The
 * shared slot map and stat totals are added to on the way in and subtracted on the way out, so
 * after each inner call they again match only the outer loops' choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class SpecialItemSimBatchIterator : SimBatchIterator
    {
        public SpecialItemSimBatchIterator(Config.WowSimulatorParameters baseParams, Data.SimPayload payload, 
            CharacterComplete charComplete, Config.SimBatchParameters parameters, SimBatchIterator next ) : base(payload, charComplete, parameters, next)
        {
            // The ??= form writes a new dictionary back into baseParams when it was null, so the
            // blanks set below stay in the base parameters.
            var itemOverrides = baseParams.ItemOverrides ?? (baseParams.ItemOverrides = new Dictionary<Slots, string>());
            var legendMode = GetComboMode(SimBatchComboTypes.Legendaries);
            // In All and Isolate modes every equipped legendary slot starts as "0", so only the
            // legendaries each configuration names end up equipped.
            if (legendMode == SimBatchComboModes.All || legendMode == SimBatchComboModes.Isolate)
            {
                var blanked = BlankLegendaries(GetEquippedLegendaries());
                foreach (var kvp in blanked)
                    itemOverrides[kvp.Key] = kvp.Value;
            }
            var trinket1Mode = GetComboMode(SimBatchComboTypes.Trinket1);
            // Blank empties the trinket slot here as well, since its only option list is the
            // single "0" entry.
            if (trinket1Mode == SimBatchComboModes.All || trinket1Mode == SimBatchComboModes.Isolate || trinket1Mode == SimBatchComboModes.Blank)
                itemOverrides[Slots.Trinket1] = "0";
            var trinket2Mode = GetComboMode(SimBatchComboTypes.Trinket2);
            if (trinket2Mode == SimBatchComboModes.All || trinket2Mode == SimBatchComboModes.Isolate || trinket2Mode == SimBatchComboModes.Blank)
                itemOverrides[Slots.Trinket2] = "0";
        }

        internal override async Task IterateAsync()
        {
            // Kept so every combination starts from the same overrides, and so it can be restored
            // after each inner call and at the end.
            var curOverrides = Setup.ItemOverrides;

            var legends = GetLegendaryOptions();
            var trinket1s = GetTrinketOptions(GetComboMode(SimBatchComboTypes.Trinket1), Slots.Trinket1, _parameters.Trinket1);
            var trinket2s = GetTrinketOptions(GetComboMode(SimBatchComboTypes.Trinket2), Slots.Trinket2, _parameters.Trinket2);

            // curConfig holds the slots chosen by the current legendary and trinket loops;
            // curExtras holds the summed stats of whichever of those items count as extra stats.
            var curConfig = new Dictionary<Slots, string>();
            var curExtras = new Dictionary<WowStats, double>();

            foreach (var legend in legends)
            {
                foreach (var pair in legend)
                {
                    curConfig[pair.Key] = pair.Value;
                    // Stats count only in IncludeStats mode, when the combo mode is not Current,
                    // and for a non-empty id; the same test guards the matching subtraction
                    // further down.
                    if (_parameters.LegendaryMode == SimBatchItemModes.IncludeStats && GetComboMode(SimBatchComboTypes.Legendaries) != SimBatchComboModes.Current && !IsEmpty(pair.Value))
                    {
                        foreach (var stat in _payload.Items[pair.Value].Stats.If())
                            curExtras.IncrementItem(stat.Key, stat.Value);
                    }
                }

                // Cleared for each legendary configuration, so a trinket pair is deduplicated only
                // within that configuration.
                var done = new HashSet<string>();
                foreach (var trinket1 in trinket1s)
                {
                    var item1 = IsEmpty(trinket1) ? null : _payload.Items[trinket1];
                    curConfig[Slots.Trinket1] = trinket1;
                    if (_parameters.Trinket1Mode == SimBatchItemModes.IncludeStats && GetComboMode(SimBatchComboTypes.Trinket1) != SimBatchComboModes.Current && !IsEmpty(trinket1))
                    {
                        foreach (var stat in _payload.Items[trinket1].Stats.If())
                            curExtras.IncrementItem(stat.Key, stat.Value);
                    }
                    foreach (var trinket2 in trinket2s)
                    {
                        var item2 = IsEmpty(trinket2) ? null : _payload.Items[trinket2];
                        var restriction1 = item1?.GetUniqueRestriction();
                        var restriction2 = item2?.GetUniqueRestriction();
                        // Two trinkets that both report the same unique restriction are never run
                        // together; an empty slot has no restriction and never blocks a pair.
                        if (restriction1 != null && restriction2 != null && restriction1 == restriction2) continue;

                        // The two ids pass through InOrder before joining, so trinkets A and B
                        // give "A_B" whichever slot holds which, and the swapped pair is skipped;
                        // a null id from Current mode becomes "".
                        var doneId = string.Join("_", new[] { trinket1 ?? "", trinket2 ?? "" }.InOrder());
                        if (!done.Add(doneId)) continue;
                        curConfig[Slots.Trinket2] = trinket2;
                        if (_parameters.Trinket2Mode == SimBatchItemModes.IncludeStats && GetComboMode(SimBatchComboTypes.Trinket2) != SimBatchComboModes.Current && !IsEmpty(trinket2))
                        {
                            foreach (var stat in _payload.Items[trinket2].Stats.If())
                                curExtras.IncrementItem(stat.Key, stat.Value);
                        }

                        // A fresh copy each time, so the saved overrides are never modified by a
                        // combination.
                        var overrides = curOverrides == null ? new Dictionary<Slots, string>() : new Dictionary<Slots, string>(curOverrides);
                        foreach (var kvp in curConfig)
                            overrides[kvp.Key] = kvp.Value;
                        Setup.ItemOverrides = overrides;
                        foreach (var stat in curExtras)
                            _extraStats.IncrementItem(stat.Key, stat.Value);
                        await _next.IterateAsync();
                        // Undoing the override and stat changes right after the inner call keeps
                        // them from leaking into the next pair.
                        Setup.ItemOverrides = curOverrides;
                        foreach (var stat in curExtras)
                            _extraStats.IncrementItem(stat.Key, -stat.Value);

                        // Removing the slot and subtracting its stats returns curConfig and
                        // curExtras to the state set by the outer loops alone.
                        curConfig.Remove(Slots.Trinket2);
                        if (_parameters.Trinket2Mode == SimBatchItemModes.IncludeStats && GetComboMode(SimBatchComboTypes.Trinket2) != SimBatchComboModes.Current && !IsEmpty(trinket2))
                        {
                            foreach (var stat in _payload.Items[trinket2].Stats.If())
                                curExtras.IncrementItem(stat.Key, -stat.Value);
                        }
                    }
                    curConfig.Remove(Slots.Trinket1);
                    if (_parameters.Trinket1Mode == SimBatchItemModes.IncludeStats && GetComboMode(SimBatchComboTypes.Trinket1) != SimBatchComboModes.Current && !IsEmpty(trinket1))
                    {
                        foreach (var stat in _payload.Items[trinket1].Stats.If())
                            curExtras.IncrementItem(stat.Key, -stat.Value);
                    }
                }

                // Undoes this configuration's slots and stats before the next configuration is
                // applied.
                foreach (var pair in legend)
                {
                    curConfig.Remove(pair.Key);
                    if (_parameters.LegendaryMode == SimBatchItemModes.IncludeStats && GetComboMode(SimBatchComboTypes.Legendaries) != SimBatchComboModes.Current && !IsEmpty(pair.Value))
                    {
                        foreach (var stat in _payload.Items[pair.Value].Stats.If())
                            curExtras.IncrementItem(stat.Key, -stat.Value);
                    }
                }
            }

            Setup.ItemOverrides = curOverrides;
        }

        /// <summary>
        /// Builds the candidate ids for one trinket slot: "0" for Blank, the given options for
        /// Isolate or All (or "0" when there are none), and the equipped item's id otherwise.
        /// </summary>
        private List<string> GetTrinketOptions(SimBatchComboModes mode, Slots slot, HashSet<string> options)
        {
            // The first list built for a slot is reused on every later call, whatever mode and
            // options are then passed.
            if (_trinketCache.ContainsKey(slot)) return _trinketCache[slot];

            var trinkets = new List<string>();
            switch (mode)
            {
                case SimBatchComboModes.Blank:
                    trinkets.Add("0");
                    break;
                case SimBatchComboModes.Isolate:
                case SimBatchComboModes.All:
                    if (options?.Count > 0)
                        trinkets.AddRange(options.InOrder());
                    else trinkets.Add("0");
                    break;
                case SimBatchComboModes.Current:
                default:
                    // Gives a null id when the character has nothing in the slot; IsEmpty treats
                    // that as empty.
                    trinkets.Add(_charComplete.Profile.Character[slot]?.UniqueId);
                    break;
            }

            trinkets.Sort();
            
            _trinketCache[slot] = trinkets;
            return trinkets;
        }

        /// <summary>
        /// Maps each equipped item that is legendary and carries the "Legion Legendary" unique
        /// constraint to its slot.
        /// </summary>
        private Dictionary<Slots, string> GetEquippedLegendaries()
        {
            var result = new Dictionary<Slots, string>();
            foreach (var kvp in _charComplete.Items)
            {
                if (kvp.Value.IsLegendary() && kvp.Value.UniqueConstraint == "Legion Legendary")
                {
                    result[kvp.Key] = kvp.Value.UniqueId;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the list of slot-to-id maps the outer loop iterates. Built once and cached, so
        /// an empty Legendaries list in Isolate or All mode yields no configurations and nothing is
        /// run.
        /// </summary>
        private List<Dictionary<Slots, string>> GetLegendaryOptions()
        {
            if (_legendCache != null) return _legendCache;

            _legendCache = new List<Dictionary<Slots, string>>();

            var equipped = GetEquippedLegendaries();
            var mode = GetComboMode(SimBatchComboTypes.Legendaries);
            switch (mode)
            {
                case SimBatchComboModes.Blank:
                    _legendCache.Add(BlankLegendaries(equipped));
                    break;
                case SimBatchComboModes.Isolate:
                    // One configuration per listed legendary: all equipped legendary slots blank
                    // except that item's slot. An empty entry gives an all-blank configuration.
                    foreach (var legend in _parameters.Legendaries.InOrder())
                    {
                        var test = BlankLegendaries(equipped);
                        if (!IsEmpty(legend))
                        {
                            var item = _payload.Items[legend];
                            test[item.Slot] = item.UniqueId;
                        }
                        _legendCache.Add(test);
                    }
                    break;
                case SimBatchComboModes.All:
                    var seen = new HashSet<string>();
                    TraverseLegendaries(_legendCache, BlankLegendaries(equipped), 1, equipped, seen);
                    break;
                case SimBatchComboModes.Current:
                default:
                    _legendCache.Add(equipped);
                    break;
            }

            
            return _legendCache;
        }

        /// <summary>
        /// Copies the slot keys of the equipped legendaries with "0" as every value.
        /// </summary>
        private Dictionary<Slots, string> BlankLegendaries(Dictionary<Slots, string> equipped)
        {
            var result = new Dictionary<Slots, string>();
            foreach (var pair in equipped)
            {
                result[pair.Key] = "0";
            }
            return result;
        }

        /// <summary>
        /// Depth-first walk that picks one entry from Legendaries at each depth from pos up to
        /// MaxLegendaries, collecting every distinct resulting configuration. For example, with
        /// entries "0", A and B in different slots and MaxLegendaries 2, it yields the blank set,
        /// {A}, {B} and {A, B}. Repeats such as {A} reached through "0" then A, or A then "0", are
        /// dropped by the seen keys.
        /// </summary>
        private void TraverseLegendaries(List<Dictionary<Slots, string>> list, Dictionary<Slots, string> config, int pos, Dictionary<Slots, string> equipped, HashSet<string> seen)
        {
            foreach (var legend in _parameters.Legendaries.InOrder())
            {
                // An empty entry leaves slot at this out-of-range marker. It places nothing, so a
                // depth can stay unused and smaller combinations are produced, and the undo step
                // below is skipped.
                var slot = (Slots) 100;
                if (!IsEmpty(legend))
                {
                    var item = _payload.Items[legend];
                    slot = item.Slot;
                    // Skips an item whose slot already holds a non-empty id, or whose id is
                    // already placed.
                    if ((config.ContainsKey(slot) && !IsEmpty(config[slot])) || config.ContainsValue(legend))
                        continue;
                    config[slot] = item.UniqueId;
                }
                if (pos == _parameters.MaxLegendaries)
                {
                    // Key sorted by slot, such as "S1_A,S2_B", so the same configuration reached
                    // in a different order is only added once; a copy is stored because config
                    // keeps changing.
                    var test = string.Join(",", config.OrderBy(x => x.Key).Select(x => $"{x.Key}_{x.Value}"));
                    if (seen.Add(test))
                        list.Add(new Dictionary<Slots, string>(config));
                }
                else TraverseLegendaries(list, config, pos + 1, equipped, seen);
                // Restores the slot to its starting state: "0" if it was an equipped legendary
                // slot, otherwise absent.
                if (slot != (Slots) 100)
                {
                    if (equipped.ContainsKey(slot))
                        config[slot] = "0";
                    else config.Remove(slot);
                }
            }
        }

        /// <summary>
        /// Both null or empty text and "0" count as no item.
        /// </summary>
        private bool IsEmpty(string uniqueId)
        {
            return string.IsNullOrEmpty(uniqueId) || uniqueId == "0";
        }

        private Dictionary<Slots, List<string>> _trinketCache = new Dictionary<Slots, List<string>>();
        private List<Dictionary<Slots, string>> _legendCache;
    }
}
