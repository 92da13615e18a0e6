/*
 * Builds a resolved view of one character's equipped gear from a spec profile, then answers gear
 * questions against it. Initialize must run first: it walks the profile's slot items, asks the
 * gear repository for each item, set, azerite power, gem and enchant, and caches them in the
 * dictionaries. The instance helpers read those caches together with the raw profile items, while
 * the static overloads take explicit dictionaries so callers can evaluate hypothetical gear. The
 * derived answers are average item level, armor-type specialization, socket bonuses, equip
 * legality, set-piece counts and notable item and enchant ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow {
    public class CharacterComplete {
        public SpecProfile Profile { get; set; }
        public Dictionary<Slots, Item> Items { get; set; }
        public Dictionary<int, ItemSet> ItemSets { get; set; }
        public Dictionary<int, Enchant> Enchants { get; set; }
        public Dictionary<string, Item> Gems { get; set; }
        public Dictionary<string, Spell> AzeriteSpells { get; set; }
        public Dictionary<string, Item> AzeriteItems { get; set; }

        public CharacterComplete() {
        }
        public CharacterComplete(SpecProfile profile) {
            this.Profile = profile;
        }

        public void Initialize(IGearRepository gearRepo) {
            Items = new Dictionary<Slots, Item>();
            ItemSets = new Dictionary<int, ItemSet>();
            Enchants = new Dictionary<int, Enchant>();
            Gems = new Dictionary<string, Item>();
            AzeriteSpells = new Dictionary<string, Spell>();
            AzeriteItems = new Dictionary<string, Item>();

            // Slots are processed in ascending key order. The dictionaries are recreated at the
            // start of this method, so calling it again discards earlier results, and neither
            // constructor creates them.
            foreach (var kvp in Profile.Character.Items.OrderBy(x => x.Key).ToList()) {
                var prItem = gearRepo.Item(kvp.Value, Profile.Character.Level, Profile.Character.SubSpec);
                if (prItem != null) {
                    Items[kvp.Key] = prItem;

                    // Each set is fetched once per SetId, however many equipped pieces share it.
                    if (prItem.SetId != null) {
                        if (!ItemSets.ContainsKey((int)prItem.SetId)) {
                            var prSet = gearRepo.ItemSet((int)prItem.SetId);
                            if (prSet != null) { ItemSets[prSet.Id] = prSet; }
                        }
                    }

                    // Items with an item-level azerite power also get a second variant, built
                    // through the bonus id from SetAzeriteIlvlBonusId. Both items are cached under
                    // their own UniqueId, so each can be looked up later.
                    if (prItem.Azerites != null) {
                        var hasAzeriteIlvl = prItem.HasIlvlAzeritePower();
                        Item prAztIlvlItem = null;
                        if (hasAzeriteIlvl) {
                            AzeriteItems[prItem.UniqueId] = prItem;
                            var aztIlvlBonus = BonusIds.SetAzeriteIlvlBonusId(null, prItem.UniqueId, prItem);
                            prAztIlvlItem = gearRepo.Item(aztIlvlBonus, Profile.Character.Level, Profile.Character.SubSpec);
                            if (prAztIlvlItem != null) {
                                AzeriteItems[prAztIlvlItem.UniqueId] = prAztIlvlItem;
                            }
                        }

                        foreach (var azPowers in prItem.Azerites) {
                            foreach (var azPowerId in azPowers.Value.Where(x => x != null).SelectMany(x => x)) {
                                var azPower = gearRepo.AzeriteSpell(azPowerId, prItem, Profile.Character.Level, Profile.Character.SubSpec);
                                if (azPower != null) {
                                    // Keys combine the power id and the item level, for example
                                    // "500_385". The same power resolved for the base item and for
                                    // the raised-level variant therefore gets two entries instead
                                    // of one overwriting the other.
                                    AzeriteSpells[$"{azPowerId}_{prItem.ItemLevel}"] = azPower;

                                    if (hasAzeriteIlvl && prAztIlvlItem != null) {
                                        azPower = gearRepo.AzeriteSpell(azPowerId, prAztIlvlItem, Profile.Character.Level, Profile.Character.SubSpec);
                                        if (azPower != null) {
                                            AzeriteSpells[$"{azPowerId}_{prAztIlvlItem.ItemLevel}"] = azPower;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Gems and enchants are looked up even when the item itself did not resolve. Empty
                // gem ids and "0" are treated as empty sockets and skipped.
                if (kvp.Value.GemIds != null) {
                    for (var i = 0; i < kvp.Value.GemIds.Length; i++) {
                        var gemId = kvp.Value.GemIds[i];
                        if (!string.IsNullOrEmpty(gemId) && gemId != "0") {
                            var gem = gearRepo.Item(gemId, Profile.Character.Level, Profile.Character.SubSpec);
                            if (gem != null) { Gems[gem.UniqueId] = gem; }
                        }
                    }
                }

                if (kvp.Value.EnchantId != null) {
                    var enchant = gearRepo.Enchant((int)kvp.Value.EnchantId, Profile.Character.Level);
                    if (enchant != null) { Enchants[enchant.Id] = enchant; }
                }
            }
        }

        public int AverageItemLevel() { return AverageItemLevel(this.Items); }
        /// <summary>
        /// Sums every item level, counts the main hand twice when there is no off hand, divides by
        /// 16 and truncates. Example: 15 items summing to 1800 with a 130 main hand and no off hand
        /// gives 1930 / 16 = 120.625, which returns 120.
        /// </summary>
        public static int AverageItemLevel(Dictionary<Slots, Item> items) {
            double sum = items.SumOrZero(x => x.Value.ItemLevel);
            if (!items.ContainsKey(Slots.OffHand) && items.ContainsKey(Slots.MainHand)) {
                sum += items[Slots.MainHand].ItemLevel;
            }
            return (int)(sum / 16d);
        }

        public bool IsGearSpecializationActive() {
            var armorType = GearConstants.ClassToArmorType[Profile.Character.Class];
            // Returns true only if every armor slot holds an item whose armor type equals the
            // class's type. An empty armor slot makes it false.
            return !GearConstants.ArmorSlots.Any(x => { Items.TryGetValue(x, out var item); return item == null || item.ArmorType != armorType; });
        }
        public bool IsSocketBonusActive(Slots slot) {
            var charItem = Profile.Character[slot];
            // Without any gem ids on the profile item the bonus is off, before any cached data is
            // consulted.
            if (charItem?.GemIds == null || charItem.GemIds.Length == 0) { return false; }
            Items.TryGetValue(slot, out var itemRaw);
            return IsSocketBonusActive(charItem, itemRaw);
        }
        bool IsSocketBonusActive(CharacterItem item, Item rawItem) {
            if (item.GemIds == null || item.GemIds.Length == 0 || rawItem?.Sockets == null) { return false; }
            if (rawItem.SocketBonusStats == null ||rawItem.SocketBonusStats.Count == 0) { return false; }

            // Maps socket index to the cached gem item. A non-empty gem id missing from Gems still
            // gets an entry, with a null value.
            var rawGems = new Dictionary<int, Item>();
            for (var i = 0; i < item.GemIds.Length; i++) {
                if (!string.IsNullOrEmpty(item.GemIds[i]) && item.GemIds[i] != "0") {
                    Gems.TryGetValue(item.GemIds[i], out var gearItem);
                    rawGems[i] = gearItem;
                }
            }

            return IsSocketBonusActive(item, rawItem, rawGems);
        }
        public static bool IsSocketBonusActive(CharacterItem item, Item rawItem, Dictionary<int, Item> rawGems) {
            if (item.GemIds.Length == 0 || rawItem.Sockets == null) { return false; }
            if (rawItem.SocketBonusStats == null || rawItem.SocketBonusStats.Count == 0) { return false; }

            // The bonus requires every socket index to have an entry and to pass
            // GearConstants.IsMatch against that socket. A single missing or mismatched socket
            // returns false.
            for(var i = 0; i< rawItem.Sockets.Length; i++) {
                if (!rawGems.ContainsKey(i)) { return false; }
                if (!GearConstants.IsMatch(rawGems[i], rawItem.Sockets[i])) { return false; }
            }
            return true;
        }

        public bool CanEquipItem(Item item, Slots slot) { return CanEquipItem(item, slot, Items); }
        /// <summary>
        /// The target slot is excluded from every comparison, so replacing the item already in that
        /// slot never conflicts with itself.
        /// </summary>
        public static bool CanEquipItem(Item item, Slots slot, Dictionary<Slots, Item> equippedItems) {
            // This constraint allows the item while fewer than three other slots carry the same
            // constraint. Returning here skips the generic uniqueness and quest checks below.
            if (item.UniqueConstraint == "Warlords Crafted") {
                return equippedItems.Count(x => x.Key != slot && x.Value != null && x.Value.UniqueConstraint == "Warlords Crafted") < 3;
            } else if (item.UniqueConstraint == "Legion Legendary") {
                // This constraint rejects a duplicate item id in another slot and caps the
                // constraint at two items in total, counting this one.
                var otherSlotsItems = equippedItems.Where(x => x.Value != null && x.Key != slot);
                if (otherSlotsItems.Any(x => x.Value.Id == item.Id)) { return false; } // if item is equipped in another slot
                return otherSlotsItems.Count(x => x.Value.UniqueConstraint == "Legion Legendary") < 2;
            }

            var conflictSlots = equippedItems.Where(x => x.Value != null && x.Key != slot);
            // Generic rules: no other slot may share the same non-null constraint string, a unique
            // item may not be equipped twice, and no other item may share its quest restriction.
            if (item.UniqueConstraint != null && conflictSlots.Any(x => x.Value.UniqueConstraint == item.UniqueConstraint)) { return false; }
            if (item.IsUnique && conflictSlots.Any(x => x.Value.Id == item.Id)) { return false; }

            var questRestriction = item.GetQuestRestriction();
            if (questRestriction != null && conflictSlots.Any(x => x.Value.GetQuestRestriction() == questRestriction)) { return false; }
            return true;
        }
        /// <summary>
        /// Counts pieces per tier number, or per set id when useIds is true. Items lacking either
        /// SetId or Tier are ignored.
        /// </summary>
        public static Dictionary<int, int> SetCounts(Dictionary<Slots, Item> items, bool roundToThreshold = false, bool useIds = false) {
            var pieces = new Dictionary<int, int>();

            foreach (var kvp in items) {
                var item = kvp.Value;
                if (item.SetId == null) { continue; }
                if (item.Tier == null) { continue; }

                pieces.IncrementItem(useIds ? (int)item.SetId : (int)item.Tier, 1);
            }

            // Round to threhsold if needed
            if (roundToThreshold) {
                foreach (var setId in pieces.Keys.ToList()) {
                    // Rounds each count down to an even number, so 5 becomes 4 and 1 becomes 0.
                    pieces[setId] = pieces[setId] - (pieces[setId] % 2);
                }
            }
            return pieces;
        }
        public Dictionary<int, int> SetCounts(bool roundToThreshold = false) {
            var items = new Dictionary<Slots, Item>();
            // Only slots present in the profile are counted, and each is read from the resolved
            // Items cache.
            foreach (var kvp in this.Profile.Character.Items) { items[kvp.Key] = this.Items[kvp.Key]; }
            return SetCounts(items, roundToThreshold);
        }
        public string SetCountKey(bool roundToThreshold = false) {
            var setCounts = this.SetCounts(roundToThreshold);
            // Zero counts are dropped and keys are ordered, so {21:4, 20:2, 19:0} yields
            // "20=2_21=4", a stable key for equal set states.
            return string.Join("_", setCounts.Where(x => x.Value > 0).OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"));
        }

        public List<int> InterestingItemIds() {
            return Items.Values.Where(x => x.IsSpecial()).Select(x => x.Id).ToList();
        }
        public List<int> InterestingEnchantIds() {
            var charProfile = this.Profile.Character;
            var enchants = new List<int>();
            // Always returns exactly two ids, main hand then off hand. A missing enchant, or one
            // not defined in EnchantIds, becomes 0.
            var enchant = charProfile[Slots.MainHand]?.EnchantId ?? 0;
            if (enchant != 0 && !TrEnum.IsDefined<EnchantIds>(enchant)) { enchant = 0; }
            enchants.Add(enchant);
            enchant = charProfile[Slots.OffHand]?.EnchantId ?? 0;
            if (enchant != 0 && !TrEnum.IsDefined<EnchantIds>(enchant)) { enchant = 0; }
            enchants.Add(enchant);
            return enchants;
        }
    }
}
