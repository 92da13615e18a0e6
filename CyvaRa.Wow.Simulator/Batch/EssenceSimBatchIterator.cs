/*
 * Expands heart essence settings into a series of simulation runs. For each setting it writes
 * Setup.EssenceOverrides, awaits the next iterator in the chain, then puts the previous dictionary
 * back. The combo mode chooses one of four behaviours: one blank run, each listed slot isolated in
 * turn against blank others, every cross-slot combination, or a single run with the base
 * overrides. Full combinations come either from SpecificEssenceCombos or from a recursive walk
 * over each slot's allowed ranks. Generated combinations are filtered for repeated essences and
 * duplicate keys, and the list is built once and cached. When talent-major essence combos are
 * configured, the None entry already in Setup is carried into every run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Wow.Simulator.Batch
{
    internal class EssenceSimBatchIterator : SimBatchIterator
    {
        /// <summary>
        /// Reference to the base parameters' EssenceOverrides after the constructor's adjustment;
        /// the pass-through branch applies it unchanged.
        /// </summary>
        private readonly Dictionary<HeartEssenceSlots, int[]> _baseOverrides;
        private readonly bool _hasTalMajorCombos;
        private static readonly HeartEssenceSlots[] _slots = CyvaRa.TrEnum.GetValues<HeartEssenceSlots>();
        /// <summary>
        /// Built lazily by GetAllCombos and kept for the iterator's lifetime, so outer iterators
        /// calling IterateAsync repeatedly reuse one list; entries are copied before reaching
        /// Setup.
        /// </summary>
        private List<Dictionary<HeartEssenceSlots, int[]>> _comboCache;

        public EssenceSimBatchIterator(WowSimulatorParameters baseParams, SimPayload payload, CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next) :
            base(payload, charComplete, parameters, next)
        {
            // A null list makes the null-conditional comparison false, so only a non-empty list of
            // talent/major-essence strings sets this.
            _hasTalMajorCombos = parameters.SpecificTalentMajorEssenceCombos?.Count > 0;

            var makeCombos = GetComboMode(SimBatchComboTypes.Essences);
            // For the three combo-producing modes without talent-major combos, the base essences
            // are reset to blank; with talent-major combos the base dictionary keeps its existing
            // entries.
            if (makeCombos == SimBatchComboModes.All || makeCombos == SimBatchComboModes.Isolate || makeCombos == SimBatchComboModes.Blank)
            {
                if (_hasTalMajorCombos)
                {
                    var overrides = BlankEssences();
                    if (baseParams.EssenceOverrides != null && baseParams.EssenceOverrides.ContainsKey(HeartEssenceSlots.None))
                        overrides[HeartEssenceSlots.None] = baseParams.EssenceOverrides[HeartEssenceSlots.None];
                }
                else
                    baseParams.EssenceOverrides = BlankEssences();
            }
            _baseOverrides = baseParams.EssenceOverrides;
        }

        internal override async Task IterateAsync()
        {
            // Saved so every branch can restore Setup after the next iterator returns, letting
            // outer iterators see their own value again.
            var original = Setup.EssenceOverrides;
            var makeCombos = GetComboMode(SimBatchComboTypes.Essences);

            var combo = new Dictionary<HeartEssenceSlots, int[]>();
            if (makeCombos == SimBatchComboModes.Blank)
            {
                Setup.EssenceOverrides = BlankEssences();
                await _next.IterateAsync();
            }
            else if (makeCombos == SimBatchComboModes.Isolate)
            {
                foreach (var entry in _parameters.EssenceCombos.OrderBy(x => x.Key))
                {
                    if (_hasTalMajorCombos && entry.Key == HeartEssenceSlots.None)
                        continue;

                    // The shared combo dictionary is reset for every listed slot, so in each run
                    // only entry.Key differs from blank.
                    foreach (var it in _slots)
                        combo[it] = new[] { 0, 1 };

                    // None is taken from the outer setup instead of being blanked, so the
                    // talent/major pairing set further out survives.
                    if (_hasTalMajorCombos && original.ContainsKey(HeartEssenceSlots.None))
                        combo[HeartEssenceSlots.None] = original[HeartEssenceSlots.None];

                    var ranks = entry.Value;
                    // A slot listed with null or empty ranks still produces one run with the blank
                    // {0, 1} value.
                    if (ranks == null || ranks.Length == 0)
                        ranks = new[] { new[] { 0, 1 } };
                    foreach (var essence in ranks)
                    {
                        combo[entry.Key] = new[] { essence[0], essence[1] };
                        // A fresh copy is handed on because combo is overwritten on the next pass.
                        Setup.EssenceOverrides = CopyEssences(combo);
                        await _next.IterateAsync();
                        Setup.EssenceOverrides = original;
                    }
                }
            }
            else if (makeCombos == SimBatchComboModes.All)
            {
                foreach (var essences in GetAllCombos())
                {
                    // Cached entries are copied so changes made through Setup do not reach the
                    // cached list.
                    var essenceOverrides = CopyEssences(essences);
                    if (_hasTalMajorCombos && original.ContainsKey(HeartEssenceSlots.None))
                        essenceOverrides[HeartEssenceSlots.None] = original[HeartEssenceSlots.None];

                    Setup.EssenceOverrides = essenceOverrides;
                    await _next.IterateAsync();
                    Setup.EssenceOverrides = original;
                }
            }
            else
            {
                // Without talent-major combos the base overrides are applied; otherwise Setup
                // keeps whatever the outer setup placed there, including its None entry.
                if (!_hasTalMajorCombos)
                    Setup.EssenceOverrides = _baseOverrides;
                await _next.IterateAsync();
            }

            // Covers the Blank and pass-through paths, which do not restore inside their own
            // branch.
            Setup.EssenceOverrides = original;
        }

        private List<Dictionary<HeartEssenceSlots, int[]>> GetAllCombos()
        {
            if (_comboCache == null)
            {
                // Explicit combos are only sorted by their EssencesToKey text; they skip the
                // repeated-essence and duplicate-key filtering applied to generated combos.
                if (_parameters.SpecificEssenceCombos?.Count > 0)
                    _comboCache = _parameters.SpecificEssenceCombos.OrderBy(x => EssencesToKey(x)).ToList();
                else
                {
                    _comboCache = new List<Dictionary<HeartEssenceSlots, int[]>>();
                    var combo = new Dictionary<HeartEssenceSlots, int[]>();
                    TraverseEssenceCombos(_parameters.EssenceCombos, _comboCache, combo, new HashSet<string>(), 0);
                }
            }

            return _comboCache;
        }

        private static string EssenceComboToKey(Dictionary<HeartEssenceSlots, int[]> combo)
        {
            // Every slot except None is ordered by its first value, so combos holding the same
            // entries in different non-None slots share one key; e.g. None {0,1}, Major {5,3},
            // Minor1 {2,1}, Minor2 {0,1} gives "0_1,0_1,2_1,5_3". The combo must contain None or
            // the indexer throws.
            var order = combo.Where(x => x.Key != HeartEssenceSlots.None).OrderBy(x => x.Value[0]);
            return $"{combo[HeartEssenceSlots.None][0]}_{combo[HeartEssenceSlots.None][1]}," + string.Join(",", order.Select(x => $"{x.Value[0]}_{x.Value[1]}"));
        }

        public static void TraverseEssenceCombos(Dictionary<HeartEssenceSlots, int[][]> allowed, List<Dictionary<HeartEssenceSlots, int[]>> list, Dictionary<HeartEssenceSlots, int[]> combo, HashSet<string> done, int slotPos)
        {
            // Recursion treats every integer from 0 up to the last slot's value as a slot
            // position; once past it, combo holds one choice per position and is checked as a
            // finished combination.
            if (slotPos > (int)_slots[_slots.Length - 1])
            {
                var worth = true;
                var used = new HashSet<int>();
                foreach (var item in combo)
                {
                    // Any nonzero first value appearing in two slots rejects the combo; zeros may
                    // repeat freely.
                    if (item.Value[0] != 0 && !used.Add(item.Value[0]))
                    {
                        worth = false;
                        break;
                    }
                }

                if (worth)
                {
                    var key = EssenceComboToKey(combo);
                    // Only the first combo with a given key is kept, and it is copied because the
                    // caller's loop keeps overwriting combo.
                    if (done.Add(key))
                        list.Add(CopyEssences(combo));
                }

                return;
            }
            else
            {
                var slot = (HeartEssenceSlots)slotPos;
                // Ranks are visited sorted by both values, giving a stable output order; a slot
                // absent from allowed or with no ranks contributes a single {0, 1} choice. With 2
                // ranks for one slot, 3 for another and none elsewhere, 6 leaves are reached
                // before filtering.
                var ranks = new List<int[]>();
                if (allowed.ContainsKey(slot))
                    ranks = allowed[slot].OrderBy(x => x[0]).ThenBy(x => x[1]).ToList();
                if (ranks.Count == 0)
                    ranks.Add(new[] { 0, 1 });

                foreach (var rank in ranks)
                {
                    // Writing into the shared dictionary and recursing enumerates the Cartesian
                    // product depth-first; the stored array is the one from allowed, hence the
                    // copy at the leaf.
                    combo[slot] = rank;
                    TraverseEssenceCombos(allowed, list, combo, done, slotPos + 1);
                }
            }
        }

        public static Dictionary<HeartEssenceSlots, int[]> BlankEssences()
        {
            // Each call builds new arrays, so callers may change the result without affecting
            // other blank sets.
            var essenceOverrides = new Dictionary<HeartEssenceSlots, int[]>();
            essenceOverrides[HeartEssenceSlots.None] = new[] { 0, 1 };
            essenceOverrides[HeartEssenceSlots.Major] = new[] { 0, 1 };
            essenceOverrides[HeartEssenceSlots.Minor1] = new[] { 0, 1 };
            essenceOverrides[HeartEssenceSlots.Minor2] = new[] { 0, 1 };

            return essenceOverrides;
        }

        private static Dictionary<HeartEssenceSlots, int[]> CopyEssences(Dictionary<HeartEssenceSlots, int[]> source)
        {
            var copy = new Dictionary<HeartEssenceSlots, int[]>();
            foreach (var pair in source)
            {
                // Only the first two elements of each value are copied into a new array; any
                // further elements are dropped.
                copy[pair.Key] = new[] { pair.Value[0], pair.Value[1] };
            }

            return copy;
        }

        private static string EssencesToKey(Dictionary<HeartEssenceSlots, int[]> essences)
        {
            var list = new List<string>();
            foreach (var slot in _slots)
            { 
                // A missing slot yields an empty field, keeping fields aligned with _slots; an
                // absent slot between two present ones shows as ";;".
                var rank = essences.GetOrDefault(slot);
                list.Add(rank == null ? "" : $"{rank[0]},{rank[1]}");
            }
            return string.Join(";", list);
        }
    }
}
