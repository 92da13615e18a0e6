/*
 * Holds a character's item inventory and keeps it consistent with the locks and exclusions stored
 * on a spec profile collection. Every entry gets a 1-based InventoryId, which the collection's
 * locks use to refer to it, and id 0 means no item. Items come in through the constructor or
 * through FillInventory. FindMatchingItem relates equipped items back to inventory entries, and
 * FixSlots and Validate normalise slots and discard entries and locks the data repository no
 * longer supports.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow {
    public class CharacterInventory {
        /// <summary>
        /// Defaults to a fixed UTC instant rather than DateTime.MinValue.
        /// </summary>
        public DateTime LastUpdated { get; set; } = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public List<CharacterItem> Inventory { get; set; } = new List<CharacterItem>();

        public CharacterInventory() {
        }
        public CharacterInventory(SpecProfileCollection profileCollection) {
            var charProfile = profileCollection?.ActiveProfile()?.Character;
            if (charProfile == null) { return; }

            // Seeds the inventory with clones of the active profile's equipped items, numbered 1,
            // 2, 3 in enumeration order. Edits to the inventory therefore leave the profile items
            // untouched.
            var cnt = 1;
            foreach (var kvp in charProfile.Items) {
                var clone = kvp.Value.Clone();
                clone.InventoryId = cnt++;
                Inventory.Add(clone);
            }
        }

        public string Id { get; set; }
        public int? Version { get; set; }
        public int ItemCount { get; set; }
        public string ImportString { get; set; }

        public CharacterItem GetItem(int inventoryId) {
            if (inventoryId == 0) { return null; }
            return Inventory.FirstOrDefault(x => x.InventoryId == inventoryId);
        }
        public void FillInventory(SpecProfileCollection profileCollection, IEnumerable<CharacterItem> items) {
            // The previous list is captured before it is replaced so the collection can compare
            // old and new entries when updating locks and exclusions. The renumbering must come
            // first so the updates see the new ids.
            var oldItems = Inventory.ToList();

            Inventory = items.ToList();
            for (var i = 1; i <= Inventory.Count; i++) {
                Inventory[i - 1].InventoryId = i;
            }
            profileCollection.UpdateInventoryLocks(this, oldItems);
            profileCollection.UpdateExcludedInventoryItems(this, oldItems);
            ItemCount = Inventory.Count;
        }

        /// <summary>
        /// Narrows candidates step by step and returns null rather than guessing when several
        /// remain. It skips entries already in usedItems, which requires each inventory entry to
        /// have an InventoryId.
        /// </summary>
        public CharacterItem FindMatchingItem(CharacterItem item, HashSet<int> azeritePowers, string[] gemIds, int? enchantId, HashSet<int> usedItems) {
            var itemKey = item.ToKey(true, true, false, false, false);
            // An exact match on the item key is taken first.
            var exactMatch = Inventory.FirstOrDefault(x => !usedItems.Contains(x.InventoryId.Value) && x.ToKey(true, true, false, false, false) == itemKey);
            if (exactMatch != null) { return exactMatch; }

            // Next it matches on UniqueId alone. A single candidate wins immediately.
            var matches = Inventory.Where(x => !usedItems.Contains(x.InventoryId.Value) && x.UniqueId == item.UniqueId).ToList();
            if (matches.Count == 1) { return matches[0]; }

            if (matches.Count > 0) {
                var aztMatches = new List<CharacterItem>();
                if (azeritePowers != null) {
                    foreach (var match in matches) {
                        // An azerite candidate must contain every requested power, and may hold
                        // extra ones.
                        if (match.Azerite != null && match.Azerite.Intersect(azeritePowers).Count() == azeritePowers.Count) {
                            aztMatches.Add(match);
                        }
                    }
                    if (aztMatches.Count == 1) { return aztMatches[0]; }
                }

                var gemMatches = new List<CharacterItem>();
                if (gemIds != null) {
                    foreach (var match in matches) {
                        if (match.GemIds == null || match.GemIds.Length < gemIds.Length) { continue; }
                        var allMatched = true;
                        for (var i = 0; i < gemIds.Length; i++) {
                            // "-1" acts as a wildcard for that socket. A candidate with fewer gem
                            // slots than requested is skipped.
                            if (gemIds[i] == "-1") { continue; }
                            if (gemIds[i] != match.GemIds[i]) {
                                allMatched = false;
                                break;
                            }
                        }
                        if (allMatched) { gemMatches.Add(match); }
                    }
                    if (gemMatches.Count == 1) { return gemMatches[0]; }
                }

                var enchantMatches = new List<CharacterItem>();
                if (enchantId != null) {
                    // A candidate with no enchant counts as enchant 0.
                    enchantMatches = matches.Where(x => (x.EnchantId ?? 0) == enchantId.Value).ToList();
                    if (enchantMatches.Count == 1) { return enchantMatches[0]; }
                }

                // As a last resort, keeps candidates that passed all three filters. If any filter
                // was skipped because its input was null, its list is empty and nothing survives
                // here.
                var combinedMatches = gemMatches.Where(x => enchantMatches.Any(y => y.InventoryId == x.InventoryId)).Where(x => aztMatches.Any(y => y.InventoryId == x.InventoryId)).ToList();
                if (combinedMatches.Count == 1) { return combinedMatches[0]; }
            }
            return null;
        }

        public void FixSlots(IWowDataRepository dataRepo) {
            foreach (var item in Inventory) {
                // Entries recorded in the second ring or trinket slot are moved with OtherSlot.
                // Off-hand entries take the slot of the resolved game item when one is found.
                if (item.Slot == Slots.Finger2 || item.Slot == Slots.Trinket2) {
                    item.Slot = item.Slot.OtherSlot();
                } else if (item.Slot == Slots.OffHand) {
                    var actualItem = dataRepo.Item(item, 120, SubSpecs.None);
                    if (actualItem != null) {
                        item.Slot = actualItem.Slot;
                    }
                }
            }
        }
        public void Validate(SpecProfileCollection profileCollection, IWowDataRepository dataRepo) {
            var charClass = profileCollection.ActiveProfile().Character.Class;

            // Gives the inventory an import string when it has none.
            if (string.IsNullOrEmpty(ImportString)) { ImportString = TrUtil.NewGuid(); }

            // Remove items that don't exist anymore
            var itemsById = new Dictionary<string, Item>();
            foreach (var charItem in Inventory) {
                var gameItem = dataRepo.Item(charItem, 120, SubSpecs.None);
                if (gameItem != null) { itemsById[gameItem.UniqueId] = gameItem; }
            }
            // Iterates backwards so RemoveAt does not shift entries not yet visited. Entries whose
            // UniqueId has no resolved game item are dropped.
            for (var i = Inventory.Count - 1; i >= 0; i--) {
                if (!itemsById.ContainsKey(Inventory[i].UniqueId)) {
                    Inventory.RemoveAt(i);
                }
            }

            // Clean up locks
            foreach (var setup in profileCollection.BibSetups.If()) {
                if (setup.Locks?.InventoryItems != null) {
                    setup.Locks?.InventoryItems?.RemoveWhere(x => this.GetItem(x.Value) == null);
                }
            }

            if (profileCollection.InvLockedAzerite != null) {
                profileCollection.InvLockedAzerite.RemoveWhere(x => this.GetItem(x.Key) == null);
                profileCollection.InvLockedAzerite.RemoveWhere(x => !(x.Value?.Count > 0));

                foreach (var invId in profileCollection.InvLockedAzerite.Keys.ToList()) {
                    var charItem = this.GetItem(invId);
                    // A locked azerite set is kept only if its item resolves and has tiers for the
                    // character's class.
                    if (!itemsById.TryGetValue(charItem.UniqueId, out var gameItem) || gameItem.Azerites == null || !gameItem.Azerites.TryGetValue(charClass, out var tiers)) {
                        profileCollection.InvLockedAzerite.Remove(invId);
                        continue;
                    }

                    var selectedTiers = new HashSet<int>();
                    var invalid = false;
                    foreach (var aztId in profileCollection.InvLockedAzerite[invId]) {
                        for (var tier = 0; tier < tiers.Length; tier++) {
                            if (tiers[tier] != null && tiers[tier].Contains(aztId)) {
                                // Each tier may hold only one locked power. If two locked powers
                                // fall in the same tier, for example both in tier 1, the second
                                // Add fails and the whole lock for that item is removed.
                                if (!selectedTiers.Add(tier)) {
                                    invalid = true;
                                    break;
                                }
                            }
                        }
                        if (invalid) { break; }
                    }
                    if (invalid) { 
                        profileCollection.InvLockedAzerite.Remove(invId);
                    }
                }
            }
            // Gem and enchant locks are also pruned to existing items. This ensures every
            // InventoryId left in the gem locks maps to a resolved game item below.
            profileCollection.InvLockedGems?.RemoveWhere(x => this.GetItem(x.Key) == null);
            profileCollection.InvLockedEnchants?.RemoveWhere(x => this.GetItem(x.Key) == null);

            // Check sockets and gems
            if (profileCollection.InvLockedGems != null) {
                foreach (var kvp in profileCollection.InvLockedGems.ToList()) {
                    if (kvp.Value == null || kvp.Value.Length == 0) {
                        profileCollection.InvLockedGems.Remove(kvp.Key);
                        continue;
                    }

                    var charItem = this.GetItem(kvp.Key);
                    var gameItem = itemsById[charItem.UniqueId];
                    if (gameItem.Sockets == null || gameItem.Sockets.Length == 0) {
                        profileCollection.InvLockedGems.Remove(kvp.Key);
                        continue;
                    }

                    // Resizes the locked gem array to the item's socket count, truncating extras
                    // or padding with the "-1" wildcard. Example: one locked gem on a three-socket
                    // item becomes [gem, "-1", "-1"].
                    if (kvp.Value.Length != gameItem.Sockets.Length) {
                        var fixedGemIds = new string[gameItem.Sockets.Length];
                        for (var i = 0; i < gameItem.Sockets.Length; i++) {
                            var val = i >= kvp.Value.Length ? "-1" : kvp.Value[i];
                            fixedGemIds[i] = val;
                        }
                        profileCollection.InvLockedGems[kvp.Key] = fixedGemIds;
                    }
                }
            }

            // ItemCount is refreshed because removals above may have shrunk the inventory.
            this.ItemCount = this.Inventory.Count;
        }
    }
}
