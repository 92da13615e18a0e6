/*
 * Holds per-slot locks (items, inventory items, azerite ids, gems per socket, enchants) and a set
 * of extension queries over them. Clone and CopyFrom copy or merge lock sets, and Validate prunes
 * entries that no longer resolve in the data repository or inventory. ToCacheKey turns whatever is
 * present at call time into a stable string. The IsBib flag switches to a mode where Validate
 * clears every collection but InventoryItems, and ToCacheKey and the item-lock queries read only
 * that one. Gems use "-1" as the placeholder for an unlocked socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow {
    public class OptimizerLocks {
        /// <summary>
        /// A gem id counts as no gem when null, empty, "0" or "-1"; Validate and IsGemLocked both
        /// rely on this single test.
        /// </summary>
        public static bool IsGemEmptyOrUnspecified(string gemId) => string.IsNullOrEmpty(gemId) || gemId == "0" || gemId == "-1";
        public bool IsBib { get; set; }
        public Dictionary<Slots, string> Items { get; set; }
        public Dictionary<Slots, int> InventoryItems { get; set; }
        public Dictionary<Slots, HashSet<int>> Azerite { get; set; }
        public Dictionary<Slots, string[]> Gems { get; set; }
        public Dictionary<Slots, int> Enchants { get; set; }
        /// <summary>
        /// Each section sorts its entries by slot, so two lock sets with the same contents yield
        /// the same key whatever order the entries were added in. Gem arrays are joined in socket
        /// order without sorting, since their position matters.
        /// </summary>
        public string ToCacheKey () {
            // In bib mode the key holds only the inventory locks; the outer join over a single
            // element adds no "~".
            if (IsBib) {
                return string.Join ("~", new[] {
                    string.Join (",", InventoryItems.If ().OrderBy (x => x.Key).Select (x => $"{x.Key}={x.Value}")),
                });
            }
            // Four sections in fixed order separated by "~": items and enchants as comma-separated
            // slot=value pairs, azerite and gems as "|"-separated slot=list entries whose inner
            // lists use commas.
            return string.Join ("~", new[] {
                string.Join (",", Items.If ().OrderBy (x => x.Key).Select (x => $"{x.Key}={x.Value}")),
                string.Join ("|", Azerite.If ().OrderBy (x => x.Key).Select (x => $"{x.Key}={string.Join (",", x.Value.If().InOrder ())}")),
                string.Join ("|", Gems.If ().OrderBy (x => x.Key).Select (x => $"{x.Key}={string.Join (",", x.Value.If ())}")),
                string.Join (",", Enchants.If ().OrderBy (x => x.Key).Select (x => $"{x.Key}={x.Value}")),
            });
        }
        /// <summary>
        /// MemberwiseClone copies IsBib and the collection references. Each non-null collection is
        /// then rebuilt, including the per-slot gem arrays and azerite sets, so Validate or
        /// CopyFrom on the copy cannot change the original. Null collections stay null.
        /// </summary>
        public OptimizerLocks Clone () {
            var o = (OptimizerLocks) MemberwiseClone ();
            if (Items != null) {
                o.Items = new Dictionary<Slots, string> (Items);
            }
            if (InventoryItems != null) {
                o.InventoryItems = new Dictionary<Slots, int> (InventoryItems);
            }
            if (Enchants != null) {
                o.Enchants = new Dictionary<Slots, int> (Enchants);
            }
            if (Gems != null) {
                o.Gems = new Dictionary<Slots, string[]> ();
                foreach (var kvp in Gems) {
                    o.Gems[kvp.Key] = kvp.Value.ToArray ();
                }
            }
            if (Azerite != null) {
                o.Azerite = new Dictionary<Slots, HashSet<int>> ();
                foreach (var kvp in Azerite) {
                    o.Azerite[kvp.Key] = new HashSet<int> (kvp.Value);
                }
            }
            return o;
        }
        /// <summary>
        /// Merges rather than replaces: for each collection other has, its slots overwrite ours and
        /// slots only we hold are kept. Collections that other leaves null leave ours untouched.
        /// Gem arrays and azerite sets are copied so later edits stay separate. IsBib is not
        /// copied, and other must not be null.
        /// </summary>
        public void CopyFrom (OptimizerLocks other) {
            if (other.Items != null) {
                if (Items == null) {
                    Items = new Dictionary<Slots, string> ();
                }
                foreach (var kvp in other.Items) {
                    Items[kvp.Key] = kvp.Value;
                }
            }
            if (other.InventoryItems != null) {
                if (InventoryItems == null) {
                    InventoryItems = new Dictionary<Slots, int> ();
                }
                foreach (var kvp in other.InventoryItems) {
                    InventoryItems[kvp.Key] = kvp.Value;
                }
            }
            if (other.Enchants != null) {
                if (Enchants == null) {
                    Enchants = new Dictionary<Slots, int> ();
                }
                foreach (var kvp in other.Enchants) {
                    Enchants[kvp.Key] = kvp.Value;
                }
            }
            if (other.Gems != null) {
                if (Gems == null) {
                    Gems = new Dictionary<Slots, string[]> ();
                }
                foreach (var kvp in other.Gems) {
                    Gems[kvp.Key] = kvp.Value.ToArray ();
                }
            }
            if (other.Azerite != null) {
                if (Azerite == null) {
                    Azerite = new Dictionary<Slots, HashSet<int>> ();
                }
                foreach (var kvp in other.Azerite) {
                    Azerite[kvp.Key] = new HashSet<int> (kvp.Value);
                }
            }
        }
        /// <summary>
        /// Prunes locks in place. Order matters: the item pass runs first and fills itemIdCache,
        /// and the azerite, gem and enchant passes then drop any slot that no longer has an item
        /// lock.
        /// </summary>
        public void Validate (OptimizerActions action, CharacterProfile player, CharacterInventory inventory, IWowDataRepository dataRepo) {
            // Bib mode keeps only the inventory locks whose inventory id still finds an item;
            // every other collection is cleared.
            if (IsBib) {
                Items = null;
                InventoryItems?.RemoveWhere (x => inventory.GetItem (x.Value) == null);
                Azerite = null;
                Gems = null;
                Enchants = null;
                return;
            }
            // Holds the looked-up item per locked slot, nulls included, so later passes read
            // socket and azerite data without a second repository call.
            var itemIdCache = new Dictionary<Slots, Item> ();
            if (Items != null) {
                var lockedSlots = Items.Keys.ToList ();
                // Lookups fall back to level 120 and SubSpecs.None when no player is given.
                var items = lockedSlots.Select (x => dataRepo.Item (Items[x], player?.Level ?? 120, player?.SubSpec ?? SubSpecs.None)).ToArray ();
                for (var i = 0; i < lockedSlots.Count (); i++) {
                    var slot = lockedSlots[i];
                    var item = items[i];
                    itemIdCache[slot] = item;
                    if (item == null) {
                        Items.Remove (slot);
                        continue;
                    }
                    // For Mods, a lock on a slot that is empty or holds an equipped item with a
                    // different UniqueId is dropped together with that slot's azerite, gem and
                    // enchant locks.
                    if (action == OptimizerActions.Mods && player != null) {
                        if (player[slot] == null || player[slot].UniqueId != Items[slot]) {
                            Items.Remove (slot);
                            if (Azerite != null) {
                                Azerite.Remove (slot);
                            }
                            if (Gems != null) {
                                Gems.Remove (slot);
                            }
                            if (Enchants != null) {
                                Enchants.Remove (slot);
                            }
                        }
                    }
                }
            }
            if (Azerite != null) {
                // Null or empty azerite sets are not locks and are removed first.
                Azerite.RemoveWhere (x => x.Value == null || x.Value.Count == 0);
                foreach (var slot in Azerite.Keys.ToList ()) {
                    if (Items == null || !Items.ContainsKey (slot)) {
                        Azerite.Remove (slot);
                        continue;
                    }
                    Item itemForSlot;
                    itemIdCache.TryGetValue (slot, out itemForSlot);
                    // player.Class is read here, so surviving azerite locks need a non-null
                    // player. An item without azerite data for that class loses the slot's azerite
                    // lock.
                    if (itemForSlot == null || itemForSlot.Azerites == null || !itemForSlot.Azerites.TryGetValue (player.Class, out var itemAzeritesForSlot)) {
                        Azerite.Remove (slot);
                        continue;
                    }
                    // Collects the position index of each locked id; two locked ids sharing an
                    // index make the lock invalid. Example: positions [{1,2},{3}] with lock {1,3}
                    // give indices 0 and 1 and the lock stays, while lock {1,2} hits index 0 twice
                    // and is removed. An id found in no position is not rejected.
                    var locations = new HashSet<int> ();
                    var invalid = false;
                    foreach (var aid in Azerite[slot]) {
                        for (var i = 0; i < itemAzeritesForSlot.Length; i++) {
                            if (itemAzeritesForSlot[i].Contains (aid)) {
                                if (!locations.Add (i)) {
                                    invalid = true;
                                    break;
                                }
                            }
                        }
                        if (invalid) {
                            break;
                        }
                    }
                    if (invalid) {
                        Azerite.Remove (slot);
                        continue;
                    }
                }
            }
            if (Gems != null) {
                var gemItems = new List<Item> ();
                foreach (var slot in Gems.Keys.ToList ()) {
                    if (Items == null || !Items.ContainsKey (slot)) {
                        Gems.Remove (slot);
                        continue;
                    }
                    Item itemForSlot;
                    itemIdCache.TryGetValue (slot, out itemForSlot);
                    // Gem locks need a locked item with at least one socket.
                    if (itemForSlot == null || itemForSlot.Sockets == null || itemForSlot.Sockets.Length == 0) {
                        Gems.Remove (slot);
                        continue;
                    }
                    // Resizes the lock array to the item's socket count, padding with "-1" or
                    // cutting off extras. Example: 3 sockets and lock ["g"] become
                    // ["g","-1","-1"]; 1 socket and ["g","h"] become ["g"].
                    if (Gems[slot].Length != itemForSlot.Sockets.Length) {
                        var newArray = new string[itemForSlot.Sockets.Length];
                        for (var i = 0; i < itemForSlot.Sockets.Length; i++) {
                            newArray[i] = Gems[slot].Length > i ? Gems[slot][i] : "-1";
                        }
                        Gems[slot] = newArray;
                    }
                    for (var i = 0; i < Gems[slot].Length; i++) {
                        var gemId = Gems[slot][i];
                        if (IsGemEmptyOrUnspecified (gemId)) {
                            continue;
                        }
                        // Gems are looked up at level 120 and SubSpecs.None, independent of the
                        // player.
                        var gem = dataRepo.Item (gemId, 120, SubSpecs.None);
                        if (gem == null) {
                            continue;
                        }
                        gemItems.Add (gem);
                    }
                }
                // Second pass: any real gem id not matching the UniqueId of a gem resolved above
                // becomes "-1". A slot left with only "-1" is removed, but one that still holds
                // "0" or empty entries stays.
                foreach (var slot in Gems.Keys.ToList ()) {
                    for (var i = 0; i < Gems[slot].Length; i++) {
                        var gemId = Gems[slot][i];
                        if (IsGemEmptyOrUnspecified (gemId)) {
                            continue;
                        }
                        if (gemItems.Any (x => x != null && x.UniqueId == gemId)) {
                            continue;
                        }
                        Gems[slot][i] = "-1";
                    }
                    if (Gems[slot].All (x => x == "-1")) {
                        Gems.Remove (slot);
                    }
                }
            }
            if (Enchants != null) {
                var enchantItems = new List<Enchant> ();
                foreach (var slot in Enchants.Keys.ToList ()) {
                    if (Items == null || !Items.ContainsKey (slot)) {
                        Enchants.Remove (slot);
                        continue;
                    }
                    var id = Enchants[slot];
                    // Id 0 is kept without a lookup and is also skipped by the second pass, so it
                    // always survives.
                    if (id == 0) {
                        continue;
                    }
                    var enchant = dataRepo.Enchant (id, 120);
                    if (enchant == null) {
                        continue;
                    }
                    enchantItems.Add (enchant);
                }
                // Drops enchant locks whose id did not resolve, matching on Enchant.Id.
                foreach (var slot in Enchants.Keys.ToList ()) {
                    var enchantId = Enchants[slot];
                    if (enchantId == 0) {
                        continue;
                    }
                    if (enchantItems.Any (x => x.Id == enchantId)) {
                        continue;
                    }
                    Enchants.Remove (slot);
                }
            }
        }
    }
    public static class OptimizerLockExtensions {
        /// <summary>
        /// A null lock set locks nothing; in bib mode only InventoryItems is consulted.
        /// </summary>
        public static bool IsItemLocked (this OptimizerLocks locks, Slots slot) {
            if (locks == null) {
                return false;
            }
            if (locks.IsBib) {
                return locks.InventoryItems?.ContainsKey (slot) ?? false;
            }
            return locks.Items?.ContainsKey (slot) ?? false;
        }
        /// <summary>
        /// Returns null if not used
        /// </summary>
        public static string GetItemLockUniqueId (this OptimizerLocks locks, Slots slot, CharacterInventory inventory = null) {
            if (locks == null) {
                return null;
            }
            // In bib mode the inventory id is resolved through inventory, so inventory must be
            // supplied then. An id no longer found in it yields null.
            if (locks.IsBib) {
                if (locks.InventoryItems == null)
                    return null;
                if (locks.InventoryItems.TryGetValue(slot, out var inventoryId)) {
                    return inventory.GetItem(inventoryId)?.UniqueId;
                }
                return null;
            }
            if (locks.Items == null) {
                return null;
            }
            // Outside bib mode the stored UniqueId is returned directly, or null when the slot has
            // no lock.
            locks.Items.TryGetValue (slot, out var uid);
            return uid;
        }
        public static bool IsAzeriteLocked (this OptimizerLocks locks, Slots slot) {
            if (locks == null) {
                return false;
            }
            // Only key presence is tested; the contents of the set are not checked here.
            return locks.Azerite?.ContainsKey (slot) == true;
        }
        public static bool IsGemLocked (this OptimizerLocks locks, Slots slot, int socket = -1) {
            if (locks == null || locks.Gems?.ContainsKey (slot) != true) {
                return false;
            }
            // Socket -1 asks whether any socket holds a real gem. A specific socket counts as
            // locked only when it lies within the array and is not empty per
            // IsGemEmptyOrUnspecified. Example: ["0","g"] is unlocked at socket 0, locked at
            // socket 1, and locked overall.
            if (socket != -1) {
                return locks.Gems[slot].Length > socket && !OptimizerLocks.IsGemEmptyOrUnspecified (locks.Gems[slot][socket]);
            }
            return locks.Gems[slot].Any (x => !OptimizerLocks.IsGemEmptyOrUnspecified (x));
        }
        public static bool IsEnchantLocked (this OptimizerLocks locks, Slots slot) {
            if (locks == null) {
                return false;
            }
            // An entry with id 0 still counts as locked, since only the key is tested.
            return locks.Enchants?.ContainsKey (slot) == true;
        }
    }
}
