/*
 * Pairs talent strings with a major essence setting and runs the rest of the iterator chain once
 * per pair. When SpecificTalentMajorEssenceCombos is non-empty, the constructor blanks the base
 * talents and the None essence entry. It fills the other essence slots from the existing
 * overrides, the character's heart essences or blank values. For each parsed pair, IterateAsync
 * builds a fresh essence dictionary with the pair's values under None and copies of the base
 * Major, Minor1 and Minor2 entries, sets the talents, awaits the next iterator and restores Setup.
 * Without such combos it simply forwards to the next iterator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class TalentEssenceSimBatchIterator : SimBatchIterator
    {
        private readonly string _baseTalentOverrides;
        private readonly Dictionary<HeartEssenceSlots, int[]> _baseEssenceOverrides;
        /// <summary>
        /// Parsed (talents, values) pairs, built on first use and reused by later calls.
        /// </summary>
        private List<(string, int[])> _comboCache;

        public TalentEssenceSimBatchIterator(WowSimulatorParameters baseParams, SimPayload payload, CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next) :
            base(payload, charComplete, parameters, next)
        {
            if (parameters.SpecificTalentMajorEssenceCombos?.Count > 0)
            {
                // Base talents and the None entry are blanked because every run replaces them with
                // a pair's values.
                baseParams.TalentOverrides = WowConstants.BLANK_TALENTS;
                if (baseParams.EssenceOverrides != null)
                {
                    baseParams.EssenceOverrides[HeartEssenceSlots.None] = new[] { 0, 1 };
                }
                else
                {
                    baseParams.EssenceOverrides = new Dictionary<HeartEssenceSlots, int[]>
                    {
                        [HeartEssenceSlots.None] = new[] { 0, 1 }
                    };

                    // A missing slot falls back to {0, 1}; the character's arrays are referenced
                    // here, and IterateAsync copies them before use.
                    if (charComplete.Profile.Character.HeartEssences != null)
                    {
                        var values = charComplete.Profile.Character.HeartEssences.GetOrDefault(HeartEssenceSlots.Major) ?? new[] { 0, 1 };
                        baseParams.EssenceOverrides[HeartEssenceSlots.Major] = values;
                        values = charComplete.Profile.Character.HeartEssences.GetOrDefault(HeartEssenceSlots.Minor1) ?? new[] { 0, 1 };
                        baseParams.EssenceOverrides[HeartEssenceSlots.Minor1] = values;
                        values = charComplete.Profile.Character.HeartEssences.GetOrDefault(HeartEssenceSlots.Minor2) ?? new[] { 0, 1 };
                        baseParams.EssenceOverrides[HeartEssenceSlots.Minor2] = values;
                    }
                    else
                    {
                        baseParams.EssenceOverrides[HeartEssenceSlots.Major] = new[] { 0, 1 };
                        baseParams.EssenceOverrides[HeartEssenceSlots.Minor1] = new[] { 0, 1 };
                        baseParams.EssenceOverrides[HeartEssenceSlots.Minor2] = new[] { 0, 1 };
                    }
                }
            }

            // Captured after the adjustment above, so these hold the same objects as baseParams.
            _baseTalentOverrides = baseParams.TalentOverrides;
            _baseEssenceOverrides = baseParams.EssenceOverrides;
        }

        internal override async Task IterateAsync()
        {
            if (_parameters.SpecificTalentMajorEssenceCombos?.Count > 0)
            {
                var originalTalents = Setup.TalentOverrides;
                var originalEssences = Setup.EssenceOverrides;

                // Base values for slots other than None are collected once per call; a slot
                // missing from the base is absent from every run.
                var essenceOverrides = new Dictionary<HeartEssenceSlots, int[]>();
                if (_baseEssenceOverrides != null && _baseEssenceOverrides.ContainsKey(HeartEssenceSlots.Major))
                    essenceOverrides[HeartEssenceSlots.Major] = _baseEssenceOverrides[HeartEssenceSlots.Major].ToArray();
                if (_baseEssenceOverrides != null && _baseEssenceOverrides.ContainsKey(HeartEssenceSlots.Minor1))
                    essenceOverrides[HeartEssenceSlots.Minor1] = _baseEssenceOverrides[HeartEssenceSlots.Minor1].ToArray();
                if (_baseEssenceOverrides != null && _baseEssenceOverrides.ContainsKey(HeartEssenceSlots.Minor2))
                    essenceOverrides[HeartEssenceSlots.Minor2] = _baseEssenceOverrides[HeartEssenceSlots.Minor2].ToArray();

                foreach (var combo in GetAllCombos())
                {
                    var (talents, ranks) = combo;

                    Setup.TalentOverrides = talents;
                    // A new dictionary per run with copied arrays keeps the next iterator from
                    // altering the base values or the cache; EssenceSimBatchIterator picks up the
                    // None entry from here when talent-major combos exist.
                    var essences = Setup.EssenceOverrides = new Dictionary<HeartEssenceSlots, int[]>();
                    Setup.EssenceOverrides[HeartEssenceSlots.None] = ranks.ToArray();
                    foreach (var pair in essenceOverrides)
                    {
                        Setup.EssenceOverrides[pair.Key] = pair.Value.ToArray();
                    }

                    await _next.IterateAsync();


                    // Restored after each run so the next iterator in the chain never sees a
                    // previous pair's values between iterations.
                    Setup.TalentOverrides = originalTalents;
                    Setup.EssenceOverrides = originalEssences;
                }

                Setup.TalentOverrides = originalTalents;
                Setup.EssenceOverrides = originalEssences;
            }
            else
                await _next.IterateAsync();
        }

        private List<(string, int[])> GetAllCombos()
        {
            if (_comboCache == null)
            {
                _comboCache = new List<(string, int[])>();
                foreach (var talString in _parameters.SpecificTalentMajorEssenceCombos)
                {
                    // Each string has the form talents_first_second, e.g. "abc_12_3" becomes
                    // ("abc", [12, 3]). Parts beyond the third are ignored, fewer than three throw
                    // IndexOutOfRangeException, and non-numeric values make int.Parse throw.
                    var split = talString.Split('_');
                    _comboCache.Add((split[0], new[] { int.Parse(split[1]), int.Parse(split[2]) }));
                }
            }

            return _comboCache;
        }
    }
}
