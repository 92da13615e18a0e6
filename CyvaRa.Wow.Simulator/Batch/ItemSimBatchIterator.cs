/*
 * Expands a batch simulation over candidate gear. For each combination of items, and optionally of
 * azerite trait selections on those items, it points the shared setup's item overrides at the
 * combination, optionally adds the implied stat delta to the shared extra stats, and awaits the
 * next iterator in the chain before undoing both. The constructor swaps a blank item into each
 * varied slot and records per slot how much the base item contributed to the character's stats, so
 * later deltas can take that contribution out. GetItemCombos builds the combination list once:
 * TraverseItems makes full cross products, and AddAzeriteCombos with TraverseAzerite multiplies
 * each item combination by trait choices. IterateAsync then walks that cached list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.OpenSource;
using CyvaRa;

namespace CyvaRa.Wow.Simulator.Batch
{
    /// <summary>
    /// One link in the batch iterator chain: it awaits the next iterator once per combination built
    /// here, so downstream variations run nested inside each item combination.
    /// </summary>
    internal class ItemSimBatchIterator : SimBatchIterator
    {
        /// <summary>
        /// Overrides every generated combination starts from. These are the base parameters'
        /// overrides with varied slots set to blank items, or to the normalized equipped azerite
        /// item. Built at the end of the constructor.
        /// </summary>
        private Dictionary<Slots, string> _baseOverrides;
        /// <summary>
        /// Copy of the base overrides taken before any blanks were written into them. GetItemCombos
        /// reads its secondary-hand entry.
        /// </summary>
        private Dictionary<Slots, string> _unmodifiedBaseOverrides;

        /// <summary>
        /// Per slot, the whole-number stat amounts the base item adds over a blank item.
        /// IterateAsync subtracts these before adding a candidate's own stats. Zero differences are
        /// not stored.
        /// </summary>
        private readonly Dictionary<Slots, Dictionary<WowStats, int>> _refStats = new Dictionary<Slots, Dictionary<WowStats, int>>();

        /// <summary>
        /// Filled on the first GetItemCombos call and returned unchanged afterwards, including the
        /// lone null entry used when nothing is varied.
        /// </summary>
        private List<Dictionary<Slots, string>> _comboCache;

        /// <summary>
        /// Writes blank or default items into baseParams.ItemOverrides, creating that dictionary
        /// when it is null. It also registers blank items in the payload.
        /// </summary>
        public ItemSimBatchIterator(WowSimulatorParameters baseParams, ISimDataProvider provider, SimPayload payload,
            CharacterComplete charComplete, SimBatchParameters parameters, SimBatchIterator next)
            : base(payload, charComplete, parameters, next)
        {
            // Reference stats are measured against a copy of the base overrides only when a combo
            // mode is All, overrides exist, and stats are included; otherwise an empty override
            // set is used.
            Dictionary<Slots, string> uniqueBase = (GetComboMode(SimBatchComboTypes.Items) == SimBatchComboModes.All || GetComboMode(SimBatchComboTypes.Azerite) == SimBatchComboModes.All)
                && baseParams.ItemOverrides != null && parameters.ItemMode == SimBatchItemModes.IncludeStats
                ? new Dictionary<Slots, string>(baseParams.ItemOverrides)
                : new Dictionary<Slots, string>();
            // Baseline with every base item in place. A slot's contribution is this minus the
            // stats measured with that slot blanked.
            Dictionary<WowStats, double> origStats = SimConstants.GetOriginalStats(_charComplete, null, uniqueBase, payload, provider);

            // The null-coalescing assignment makes the pattern always match, so defaultItems is
            // the same object as baseParams.ItemOverrides, and writes to it change the caller's
            // parameters.
            if ((baseParams.ItemOverrides ?? (baseParams.ItemOverrides = new Dictionary<Slots, string>())) is Dictionary<Slots, string> defaultItems)
            {
                _unmodifiedBaseOverrides = new Dictionary<Slots, string>(baseParams.ItemOverrides);
                HashSet<Slots> toSkip = new HashSet<Slots>();

                if (GetComboMode(SimBatchComboTypes.Items) == SimBatchComboModes.All)
                {
                    // Only slots with at least one candidate are blanked and measured.
                    HashSet<Slots> checkEquip = parameters.Items.If().Where(x => x.Value.Count > 0).Select(x => x.Key).ToHashSet();
                    bool hasSpellstone = false;
                    bool caster = _charComplete.Profile.Character.SubSpec.IsCaster();

                    foreach (KeyValuePair<Slots, HashSet<string>> kv in parameters.Items.If())
                    {
                        // If the spec is a caster and any main-hand candidate is a two-hander, the
                        // secondary hand is also blanked and measured, so its base item gets a
                        // reference delta too.
                        if (caster && kv.Key == Slots.MainHand)
                        {
                            foreach (string uniqueId in kv.Value.If())
                            {
                                // Empty and "0" ids mean no item and are skipped before the
                                // payload lookup.
                                if (!string.IsNullOrEmpty(uniqueId) && uniqueId != "0"
                                    && _payload.Items[uniqueId].Subclass == ItemSubclasses.TwoHand)
                                {
                                    hasSpellstone = true;
                                }
                            }
                        }
                    }
                    if (hasSpellstone)
                    {
                        checkEquip.Add(Slots.SecondaryHand);
                    }

                    // Each slot gets a blank registered in the payload under its unique id and
                    // written into defaultItems. It is also marked in toSkip so the azerite pass
                    // below leaves it alone.
                    foreach (Slots slot in checkEquip.InOrder())
                    {
                        Item blank = GearConstants.CreateBlankItem(slot, _charComplete.Profile.Character.SubSpec);
                        _payload.Items[blank.UniqueId] = blank;
                        defaultItems[slot] = blank.UniqueId;
                        toSkip.Add(slot);

                        // Swap, measure, then restore. This keeps uniqueBase equal to the baseline
                        // for the next slot; without the restore, later slots would be measured
                        // with earlier ones still blank.
                        string origItem = uniqueBase.GetOrDefault(slot);
                        uniqueBase[slot] = blank.UniqueId;

                        Dictionary<WowStats, double> newStats = SimConstants.GetOriginalStats(_charComplete, null, uniqueBase, payload, provider);
                        if (origItem != null)
                        {
                            uniqueBase[slot] = origItem;
                        }
                        else
                        {
                            uniqueBase.Remove(slot);
                        }

                        _refStats[slot] = new Dictionary<WowStats, int>();
                        Dictionary<WowStats, int> sets = _refStats[slot];

                        foreach (KeyValuePair<WowStats, double> kv in origStats)
                        {
                            // Convert.ToInt32 rounds to the nearest integer, ties to even. For
                            // example, base Crit 812.6 against 700.1 with the blank gives 112.5,
                            // which is stored as 112.
                            int diff = System.Convert.ToInt32(kv.Value - newStats.GetOrDefault(kv.Key));
                            if (diff != 0)
                            {
                                sets[kv.Key] = diff;
                            }
                        }
                    }
                }

                // Azerite pass: a slot not already blanked gets a reference delta only when one of
                // its azerite candidate keys equals the character's equipped item there, after
                // that item's azerite item-level bonus id is normalized. Only the first match per
                // slot counts.
                if (GetComboMode(SimBatchComboTypes.Azerite) == SimBatchComboModes.All)
                {
                    HashSet<Slots> used = new HashSet<Slots>();

                    foreach (KeyValuePair<string, int[][]> kv in parameters.AzeriteCombos.If())
                    {
                        Item azeriteItem = _payload.Items[kv.Key];
                        if (!toSkip.Contains(azeriteItem.Slot) && !used.Contains(azeriteItem.Slot))
                        {
                            // Null when the character has nothing in that slot, in which case no
                            // candidate key can match.
                            string defaultedId = _charComplete.Profile.Character[azeriteItem.Slot]?.UniqueId;
                            if (defaultedId != null)
                            {
                                defaultedId = BonusIds.SetAzeriteIlvlBonusId(false, defaultedId, _payload.Items[defaultedId]);
                            }
                            if (kv.Key == defaultedId)
                            {
                                // Unlike the item pass, the default override here is the
                                // normalized equipped item, not a blank; the blank is used only
                                // for the stat measurement.
                                defaultItems[azeriteItem.Slot] = defaultedId;
                                used.Add(azeriteItem.Slot);

                                string origItem = uniqueBase.GetOrDefault(azeriteItem.Slot);

                                Item blank = GearConstants.CreateBlankItem(azeriteItem.Slot, _charComplete.Profile.Character.SubSpec);
                                _payload.Items[blank.UniqueId] = blank;
                                uniqueBase[azeriteItem.Slot] = blank.UniqueId;

                                Dictionary<WowStats, double> newStats = SimConstants.GetOriginalStats(_charComplete, null, uniqueBase, payload, provider);
                                if (origItem != null)
                                {
                                    uniqueBase[azeriteItem.Slot] = origItem;
                                }
                                else
                                {
                                    uniqueBase.Remove(azeriteItem.Slot);
                                }

                                _refStats[azeriteItem.Slot] = new Dictionary<WowStats, int>();
                                Dictionary<WowStats, int> sets = _refStats[azeriteItem.Slot];

                                foreach (KeyValuePair<WowStats, double> stat in origStats)
                                {
                                    int diff = System.Convert.ToInt32(stat.Value - newStats.GetOrDefault(stat.Key));
                                    if (diff != 0)
                                    {
                                        sets[stat.Key] = diff;
                                    }
                                }
                            }
                        }
                    }
                }

                // Snapshot of the defaults after both passes. Later writes to
                // baseParams.ItemOverrides do not reach it.
                _baseOverrides = new Dictionary<Slots, string>(defaultItems);
            }
        }

        /// <summary>
        /// For each combination: set the overrides, apply the stat delta, await the rest of the
        /// chain, then undo the delta and restore the overrides and error target. A null
        /// combination runs the chain once with the setup left as it was.
        /// </summary>
        internal override async Task IterateAsync()
        {
            // Both values are put back after every combination and again at the end, so each
            // combination starts from the same overrides and ErrorTarget.
            Dictionary<Slots, string> original = Setup.ItemOverrides;
            double origError = Setup.ErrorTarget;

            Dictionary<Slots, Item> equipped = new Dictionary<Slots, Item>();
            // Gear map used by the CanEquipItem checks. It covers only slots in the character's
            // items, prefers base overrides over equipped ids, and omits empty or "0" ids.
            foreach (KeyValuePair<Slots, CharacterItem> kv in _charComplete.Profile.Character.Items)
            {
                if (!_baseOverrides.TryGetValue(kv.Key, out string uniqueId)) { uniqueId = kv.Value.UniqueId; }
                else { uniqueId = new CharacterItem(uniqueId).UniqueId; }
                if (!string.IsNullOrEmpty(uniqueId) && uniqueId != "0")
                {
                    equipped[kv.Key] = _payload.Items[uniqueId];
                }
            }

            // Declared outside the loop so the delta added before the await can be subtracted
            // after it.
            Dictionary<WowStats, double> addedStats = null;

            foreach (Dictionary<Slots, string> itemCombo in GetItemCombos(equipped))
            {
                if (itemCombo != null)
                {
                    Setup.ItemOverrides = itemCombo;

                    // Delta per slot is minus the base item's reference contribution plus the
                    // candidate's stats. Example: the base head gave Haste 50 and the candidate
                    // head has Haste 60 and one socket. With ItemGemStat set, the result is +10
                    // Haste and +40 of the gem stat.
                    if (_parameters.ItemMode == SimBatchItemModes.IncludeStats)
                    {
                        addedStats = new Dictionary<WowStats, double>();

                        foreach (KeyValuePair<Slots, string> kv in itemCombo)
                        {
                            if (_refStats.TryGetValue(kv.Key, out Dictionary<WowStats, int> refStats))
                            {
                                foreach (KeyValuePair<WowStats, int> statKV in refStats)
                                {
                                    addedStats.IncrementItem(statKV.Key, -statKV.Value);
                                }
                            }

                            // Empty and "0" mean no item, leaving only the subtracted base
                            // contribution. Blank items likewise add nothing.
                            if (!string.IsNullOrEmpty(kv.Value) && kv.Value != "0")
                            {
                                Item item = _payload.Items[new CharacterItem(kv.Value).UniqueId];
                                if (!item.IsBlank)
                                {
                                    foreach (KeyValuePair<WowStats, int> statKV in item.Stats.If())
                                    {
                                        addedStats.IncrementItem(statKV.Key, statKV.Value);
                                    }

                                    // Weapon damage counts as main-hand or off-hand damage only in
                                    // those two slots; a weapon elsewhere adds only its stats.
                                    if (item.IsWeapon)
                                    {
                                        if (kv.Key == Slots.MainHand)
                                        {
                                            addedStats.IncrementItem(WowStats.MainHandDamage, item.Damage);
                                        }
                                        else if (kv.Key == Slots.SecondaryHand)
                                        {
                                            addedStats.IncrementItem(WowStats.OffHandDamage, item.Damage);
                                        }
                                    }

                                    // Each socket, of any color, counts as a flat 40 of the chosen
                                    // gem stat. A zero stat turns this off.
                                    if (_parameters.ItemGemStat != 0)
                                    {
                                        foreach (GemColors color in item.Sockets.If())
                                        {
                                            addedStats.IncrementItem(_parameters.ItemGemStat, 40);
                                        }
                                    }

                                    // Only the two finger slots get the flat 37 enchant amount,
                                    // and only when an enchant stat is set.
                                    WowStats enchantStat = 0;
                                    if (kv.Key == Slots.Finger1 || kv.Key == Slots.Finger2)
                                    {
                                        enchantStat = _parameters.ItemEnchantStat;
                                    }
                                    if (enchantStat != 0)
                                    {
                                        addedStats.IncrementItem(enchantStat, 37);
                                    }
                                }
                            }
                        }

                        // Merged into the shared _extraStats so downstream runs see it. It must be
                        // reversed exactly after the await, or it would pile up across
                        // combinations.
                        foreach (KeyValuePair<WowStats, double> kv in addedStats)
                        {
                            _extraStats.IncrementItem(kv.Key, kv.Value);
                        }
                    }
                }

                await _next.IterateAsync();

                // Same condition as the addition above, so addedStats is non-null whenever this
                // subtracts.
                if (itemCombo != null && _parameters.ItemMode == SimBatchItemModes.IncludeStats)
                {
                    foreach (KeyValuePair<WowStats, double> kv in addedStats)
                    {
                        _extraStats.IncrementItem(kv.Key, -kv.Value);
                    }
                }

                Setup.ItemOverrides = original;
                Setup.ErrorTarget = origError;
            }

            Setup.ItemOverrides = original;
            Setup.ErrorTarget = origError;
        }

        /// <summary>
        /// Builds the list once and caches it. Item combinations come from Isolate mode (one slot
        /// changed at a time) or All mode (cross product), and each is expanded by azerite choices.
        /// When no items are varied, only azerite choices over the base overrides are used. The
        /// result is never empty.
        /// </summary>
        private List<Dictionary<Slots, string>> GetItemCombos(Dictionary<Slots, Item> equipped)
        {
            if (_comboCache != null)
            {
                return _comboCache;
            }

            SimBatchComboModes aztMode = GetComboMode(SimBatchComboTypes.Azerite);
            Slots[] aztSlots = GearConstants.AzeriteSlots.InOrder().ToArray();

            _comboCache = new List<Dictionary<Slots, string>>();

            Dictionary<Slots, HashSet<string>> toTry = new Dictionary<Slots, HashSet<string>>();
            SubSpecs spec = _charComplete.Profile.Character.SubSpec;

            // Set when the spec is a caster and any main-hand candidate is a two-hander, the same
            // test the constructor uses.
            bool hasSpellstone = false;
            switch (GetComboMode(SimBatchComboTypes.Items))
            {
                case SimBatchComboModes.Isolate:
                case SimBatchComboModes.All:
                    foreach (KeyValuePair<Slots, HashSet<string>> kv in _parameters.Items)
                    {
                        toTry.GetOrAdd(kv.Key).AddRange(kv.Value.If());
                        if (spec.IsCaster() && kv.Key == Slots.MainHand)
                        {
                            foreach (string uniqueId in kv.Value.If())
                            {
                                if (!string.IsNullOrEmpty(uniqueId) && uniqueId != "0"
                                    && _payload.Items[uniqueId].Subclass == ItemSubclasses.TwoHand)
                                {
                                    hasSpellstone = true;
                                }
                            }
                        }
                    }
                    break;
            }

            if (toTry.Count > 0)
            {
                // With no secondary-hand candidates given, the unblanked base override, or else
                // the character's equipped secondary hand, becomes the only secondary-hand option
                // in toTry.
                bool tryInclude = hasSpellstone && !toTry.ContainsKey(Slots.SecondaryHand);
                if (tryInclude)
                {
                    if (_unmodifiedBaseOverrides.ContainsKey(Slots.SecondaryHand))
                    {
                        toTry.GetOrAdd(Slots.SecondaryHand).Add(_unmodifiedBaseOverrides[Slots.SecondaryHand]);
                    }
                    else if (_charComplete.Profile.Character[Slots.SecondaryHand] is CharacterItem cItem)
                    {
                        toTry.GetOrAdd(Slots.SecondaryHand).Add(cItem.UniqueId);
                    }
                }

                List<Dictionary<Slots, string>> itemCombos = new List<Dictionary<Slots, string>>();
                switch (GetComboMode(SimBatchComboTypes.Items))
                {
                    case SimBatchComboModes.Isolate:
                        // seen holds comparison keys already emitted; blanks holds ids of blank
                        // items made here, so they compare as "0".
                        HashSet<string> seen = new HashSet<string>();
                        HashSet<string> blanks = new HashSet<string>();
                        foreach (KeyValuePair<Slots, HashSet<string>> kv in _parameters.Items.If().Where(x => x.Value.Count > 0).OrderBy(x => x.Key))
                        {
                            foreach (string uniqueId in kv.Value.InOrder())
                            {
                                // With a non-empty required list, only listed candidates are
                                // tried; a null or empty list allows all.
                                if ( !(_parameters.RequiredItems?.Count > 0) || _parameters.RequiredItems.Contains(uniqueId))
                                {
                                    string id = uniqueId;
                                    Item i;

                                    // An empty or "0" candidate means the slot is tried with
                                    // nothing, represented by a new blank item registered in the
                                    // payload.
                                    if (string.IsNullOrEmpty(id) || id == "0")
                                    {
                                        i = GearConstants.CreateBlankItem(kv.Key, _charComplete.Profile.Character.SubSpec);
                                        id = i.UniqueId;
                                        _payload.Items[id] = i;
                                        blanks.Add(id);
                                    }
                                    else
                                    {
                                        i = _payload.Items[new CharacterItem(uniqueId).UniqueId];
                                    }

                                    // Candidates that CanEquipItem rejects against the gear map
                                    // are dropped.
                                    if (CharacterComplete.CanEquipItem(i, kv.Key, equipped))
                                    {
                                        // Each combination is the base overrides with exactly one
                                        // slot changed.
                                        Dictionary<Slots, string> combo = new Dictionary<Slots, string>(_baseOverrides) { [kv.Key] = id };
                                        // The key is built from the values alone, in InOrder's
                                        // order, with blank ids replaced by "0", so combinations
                                        // holding the same ids collapse into one.
                                        string compareKey = string.Join(',', combo.Select(x => blanks.Contains(x.Value ?? "0") ? "0" : x.Value ?? "0").InOrder());
                                        if (seen.Add(compareKey))
                                        {
                                            itemCombos.Add(combo);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case SimBatchComboModes.All:
                        List<KeyValuePair<Slots, HashSet<string>>> kvs = toTry.Where(x => x.Value.Count > 0).OrderBy(x => x.Key).ToList();
                        // The traversal starts from a copy, so _baseOverrides is not changed, and
                        // gets fresh sets for dedup keys and blank ids.
                        TraverseItems(new Dictionary<Slots, string>(_baseOverrides), itemCombos, equipped, 0, kvs, new HashSet<string>(), new HashSet<string>());
                        break;
                }

                {
                    // Every item combination is multiplied by its azerite options. When the
                    // azerite mode is neither All nor Isolate, each combination passes through
                    // unchanged.
                    List<Dictionary<Slots, string>> expanded = new List<Dictionary<Slots, string>>();
                    foreach (Dictionary<Slots, string> kv in itemCombos)
                    {
                        AddAzeriteCombos(expanded, kv, aztSlots);
                    }
                    _comboCache = expanded;
                }
            }
            else if (aztMode == SimBatchComboModes.All || aztMode == SimBatchComboModes.Isolate)
            {
                // No item candidates: azerite options are enumerated over the base overrides
                // alone.
                Dictionary<Slots, string> combo = new Dictionary<Slots, string>(_baseOverrides);
                List<Dictionary<Slots, string>> expanded = new List<Dictionary<Slots, string>>();
                AddAzeriteCombos(expanded, combo, aztSlots);
                _comboCache = expanded;
            }

            // An empty result becomes a single null so IterateAsync still runs the next iterator
            // once.
            if (_comboCache.Count == 0)
            {
                _comboCache.Add(null);
            }

            return _comboCache;
        }

        /// <summary>
        /// Appends to combos either itemCombo itself or one copy per valid azerite selection for
        /// the azerite slots it holds.
        /// </summary>
        private void AddAzeriteCombos(List<Dictionary<Slots, string>> combos, Dictionary<Slots, string> itemCombo, Slots[] aztSlots)
        {
            SimBatchComboModes aztMode = GetComboMode(SimBatchComboTypes.Azerite);
            if (aztMode == SimBatchComboModes.Isolate || aztMode == SimBatchComboModes.All)
            {
                List<int[][]> toTry = new List<int[][]>();

                // toTry gets one entry per azerite slot, aligned by index with aztSlots. A null
                // entry means that slot keeps its item as is.
                for (int i = 0; i < aztSlots.Length; i++)
                {
                    string uniqueId = itemCombo.GetOrDefault(aztSlots[i]);
                    int[][] tiers;
                    if (!string.IsNullOrEmpty(uniqueId) && uniqueId != "0"
                        && _parameters.AzeriteCombos.TryGetValue(new CharacterItem(uniqueId).UniqueId, out tiers))
                    {
                        // A tier list that is empty, or whose tiers are all empty, yields null, as
                        // does an item with no AzeriteCombos entry.
                        if (tiers != null && (tiers.Length == 0 || !tiers.Any(x => x.Length != 0)))
                        {
                            toTry.Add(null);
                        }
                        else
                        {
                            toTry.Add(tiers);
                        }
                    }
                    else
                    {
                        toTry.Add(null);
                    }
                }

                // Each item combination gets its own used set, so trait-set dedup applies only
                // among variants of the same items.
                TraverseAzerite(combos, new Dictionary<Slots, string>(itemCombo), aztSlots, toTry, new HashSet<string>(), 0);
            }
            else
            {
                // Azerite not varied: the item combination is added as the same dictionary object.
                combos.Add(itemCombo);
            }
        }

        /// <summary>
        /// Depth-first over azerite slots. At each pos it either skips the slot or rewrites its
        /// item key once per trait selection and recurses. Past the last slot it validates and
        /// stores a copy of current.
        /// </summary>
        private void TraverseAzerite(List<Dictionary<Slots, string>> combos,
            Dictionary<Slots, string> current, Slots[] aztSlots, List<int[][]> toTry, HashSet<string> used, int pos)
        {
            if (pos >= aztSlots.Length)
            {
                bool valid = true;
                // When unique azerite is required, a combination is dropped if a spell id appears
                // on two items, or if its full set of spell ids was already emitted for this item
                // combination.
                if (_parameters.IsAzeriteUnique)
                {
                    HashSet<int> spellIds = new HashSet<int>();
                    foreach (KeyValuePair<Slots, string> kv in current)
                    {
                        CharacterItem item = new CharacterItem(kv.Value);
                        if (item.Azerite != null)
                        {
                            // The first item's traits seed the set; each later item's traits must
                            // all be new to it.
                            if (spellIds.Count == 0)
                            {
                                spellIds.AddRange(item.Azerite);
                            }
                            else
                            {
                                foreach (int spellId in item.Azerite)
                                {
                                    if (spellIds.Contains(spellId))
                                    {
                                        valid = false;
                                    }
                                    else
                                    {
                                        spellIds.Add(spellId);
                                    }
                                }
                            }
                        }
                    }
                    if (valid)
                    {
                        string compareKey = string.Join(',', spellIds.InOrder());
                        valid = used.Add(compareKey);
                    }
                }
                if (valid)
                {
                    // A copy is stored because current is reused and overwritten as the traversal
                    // goes on.
                    combos.Add(new Dictionary<Slots, string>(current));
                }

                return;
            }

            Slots slot = aztSlots[pos];
            // Null when the slot has no tiers to vary.
            int[][] slotOptions = toTry[pos];

            // Picks one spell id per non-empty tier; an empty tier is skipped, and a 0 choice
            // picks nothing for that tier. Example: tiers [[a,b],[0,c]] give {a}, {a,c}, {b} and
            // {b,c}.
            void enumerateAzeriteCombos(string uniqueId, Dictionary<int, int> azeriteCombo, int tier)
            {
                if (tier >= slotOptions.Length)
                {
                    // The chosen spells become the item's trait set. The item-level bonus flag is
                    // true only when some chosen spell is a key of AzeriteSpellIdToBonusId.
                    HashSet<int> openSlots = azeriteCombo.Where(x => x.Value > 0).Select(x => x.Key).ToHashSet();
                    string newUniqueId = uniqueId;
                    newUniqueId = BonusIds.SetAzeriteIlvlBonusId(openSlots.Any(x => BonusIds.AzeriteSpellIdToBonusId.ContainsKey(x)), newUniqueId, null);
                    CharacterItem item = new CharacterItem(newUniqueId) { Azerite = openSlots };
                    // Writes this selection's item key into current before recursing; the next
                    // selection overwrites it.
                    current[slot] = item.ToKey(true, true, true, true, false);
                    TraverseAzerite(combos, current, aztSlots, toTry, used, pos + 1);
                    return;
                }

                if (slotOptions[tier].Length == 0)
                {
                    enumerateAzeriteCombos(uniqueId, azeriteCombo, tier + 1);
                }
                else
                {
                    foreach (int spellId in slotOptions[tier])
                    {
                        if (spellId != 0)
                        {
                            // The increment before and the decrement after the recursion keep
                            // azeriteCombo holding only the choices on the current path.
                            azeriteCombo.IncrementItem(spellId, 1);
                        }
                        enumerateAzeriteCombos(uniqueId, azeriteCombo, tier + 1);
                        if (spellId != 0)
                        {
                            azeriteCombo.IncrementItem(spellId, -1);
                        }
                    }
                }
            }

            string newUid = current.GetOrDefault(slot);
            // No item or no options: the slot is left as it is.
            if (string.IsNullOrEmpty(newUid) || newUid == "0" || slotOptions == null)
            {
                TraverseAzerite(combos, current, aztSlots, toTry, used, pos + 1);
            }
            else
            {
                enumerateAzeriteCombos(new CharacterItem(newUid).UniqueId, new Dictionary<int, int>(), 0);
                // Puts the slot's original key back after all selections, so callers higher up see
                // current as they left it.
                current[slot] = newUid;
            }
        }

        /// <summary>
        /// Depth-first over the slots in items, indexed by pos. Each level tries every candidate
        /// for its slot, updating current and the gear map together, and restores both afterwards
        /// so sibling candidates start from the same state. Past the last slot, a combination that
        /// passes the required check and has not been seen is copied into combos.
        /// </summary>
        private void TraverseItems(Dictionary<Slots, string> current, List<Dictionary<Slots, string>> combos,
            Dictionary<Slots, Item> equipped, int pos, List<KeyValuePair<Slots, HashSet<string>>> items, HashSet<string> tried, HashSet<string> blanks)
        {
            if (pos >= items.Count)
            {
                bool validCombo = false;
                // With a required list, at least one varied slot must hold a listed id, as stored
                // in current.
                if (_parameters.RequiredItems?.Count > 0)
                {
                    foreach (KeyValuePair<Slots, HashSet<string>> kv in items)
                    {
                        if (current.TryGetValue(kv.Key, out string uniqueId)
                            && _parameters.RequiredItems.Contains(uniqueId))
                        {
                            validCombo = true;
                            break;
                        }
                    }
                }
                else
                {
                    validCombo = true;
                }

                if (validCombo)
                {
                    // Same key rule as Isolate mode: values only, with blanks as "0".
                    string compareKey = string.Join(',', current.Select(x => blanks.Contains(x.Value ?? "0") ? "0" : x.Value ?? "0").InOrder());
                    if (tried.Add(compareKey))
                    {
                        combos.Add(new Dictionary<Slots, string>(current));
                    }
                }
                return;
            }

            Slots slot = items[pos].Key;
            string existing = current.GetOrDefault(slot);
            Item equippedItem = equipped.GetOrDefault(slot);
            // Unless the spec is Discipline priest, a two-hand main hand already in current forces
            // the secondary hand empty ("0" in current, null in the gear map), and its candidates
            // are not tried.
            if (slot == Slots.SecondaryHand && _charComplete.Profile.Character.SubSpec != SubSpecs.PriestDiscipline && current.TryGetValue(Slots.MainHand, out string mainHand)
                && _payload.Items[new CharacterItem(mainHand).UniqueId].Subclass == ItemSubclasses.TwoHand)
            {
                equipped[slot] = null;
                current[slot] = "0";
                    TraverseItems(current, combos, equipped, pos + 1, items, tried, blanks);
                // With an earlier value present, both the id and the saved gear entry are put
                // back; otherwise both entries are removed.
                if (existing != null)
                {
                    equipped[slot] = equippedItem;
                    current[slot] = existing;
                }
                else
                {
                    equipped.Remove(slot);
                    current.Remove(slot);
                }
            }
            else
            {
                foreach (string uniqueId in items[pos].Value.InOrder())
                {

                    string newUid = uniqueId;
                    Item item = null;
                    // An empty id, or "0" except for a caster's secondary hand, gets a blank item.
                    // That caster secondary-hand "0" case keeps "0" with a null item.
                    if (string.IsNullOrEmpty(newUid) || newUid == "0")
                    {
                        if (newUid != "0" || !_charComplete.Profile.Character.SubSpec.IsCaster() || slot != Slots.SecondaryHand)
                        {
                            item = GearConstants.CreateBlankItem(slot, _charComplete.Profile.Character.SubSpec);
                            newUid = item.UniqueId;
                            blanks.Add(newUid);
                        }
                    }
                    else
                    {
                        item = _payload.Items.GetOrDefault(new CharacterItem(uniqueId).UniqueId);
                    }

                    // A null item skips the CanEquipItem check and is always placed.
                    if (item == null || CharacterComplete.CanEquipItem(item, slot, equipped))
                    {
                        equipped[slot] = item;
                        current[slot] = newUid;
                        TraverseItems(current, combos, equipped, pos + 1, items, tried, blanks);
                        if (existing != null)
                        {
                            equipped[slot] = equippedItem;
                            current[slot] = existing;
                        }
                        else
                        {
                            equipped.Remove(slot);
                            current.Remove(slot);
                        }
                    }
                }
            }
        }
    }
}
