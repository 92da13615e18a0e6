using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Classic.Data;

namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Slot locks for an optimizer run. In BIB mode, slots are keyed by inventory labels; otherwise
    /// by item unique id plus enchant id.
    /// </summary>
    public class ClassicOptimizerLocks
    {
        public bool IsBib { get; set; }

        /// <summary>
        /// Locked unique ids of gear or accessories that must be worn. Unless the BIB flag is set, items are conceptual, meaning
        /// multiple copies of equippable items will all be selected. Excluded slots will be ignored.
        /// This changes if the flag is set.
        /// </summary>
        public Dictionary<ClassicSlots, string> Items { get; set; }

        /// <summary>
        /// A dictionary, only used and populated if IsBib is true, listing inventory labels instead of item unique ids.
        /// </summary>
        public Dictionary<ClassicSlots, int> InventoryItems { get; set; }

        /// <summary>
        /// A dictionary listing enchant ids for the selected item slots, irrespective of whether BIB flag is set or not.
        /// </summary>
        public Dictionary<ClassicSlots, int> Enchants { get; set; }

        /// <summary>
        /// Entries are sorted by slot so equal locks always give the same key. BIB mode ignores
        /// Items and Enchants.
        /// </summary>
        public string ToCacheKey()
        {
            if (IsBib)
            {
                return string.Join("~", new string[] {
                    string.Join(",", InventoryItems.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"))
                });
            }
            else
            {
                return string.Join("~", new string[] {
                    string.Join(",", Items.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}")),
                    string.Join(",", Enchants.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"))
                });
            }
        }

        /// <summary>
        /// The three dictionaries are copied so changes to the clone do not affect the original.
        /// </summary>
        public ClassicOptimizerLocks Clone()
        {
            var locks = (ClassicOptimizerLocks)MemberwiseClone();

            if (Items != null)
                locks.Items = new Dictionary<ClassicSlots, string>(Items);
            if (InventoryItems != null)
                locks.InventoryItems = new Dictionary<ClassicSlots, int>(InventoryItems);
            if (Enchants != null)
                locks.Enchants = new Dictionary<ClassicSlots, int>(Enchants);

            return locks;
        }

        /// <summary>
        /// Merges other into this one: other wins per slot, slots found only here stay, and IsBib
        /// is not copied.
        /// </summary>
        public void CopyFrom(ClassicOptimizerLocks other)
        {
            if (other.Items != null)
            {
                if (Items == null)
                    Items = new Dictionary<ClassicSlots, string>();

                foreach (var item in other.Items)
                    Items[item.Key] = item.Value;
            }

            if (other.InventoryItems != null)
            {
                if (InventoryItems == null)
                    InventoryItems = new Dictionary<ClassicSlots, int>();

                foreach (var item in other.InventoryItems)
                    InventoryItems[item.Key] = item.Value;
            }

            if (other.Enchants != null)
            {
                if (Enchants == null)
                    Enchants = new Dictionary<ClassicSlots, int>();

                foreach (var item in other.Enchants)
                    Enchants[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// Removes locks that no longer resolve. Enchants are checked after items, because an
        /// enchant with no locked item in its slot is dropped.
        /// </summary>
        public void Validate(OptimizerActions action, CharacterProfile player, CharacterInventory inventory, IClassicWowDataRepository dataRepo)
        {
            if (IsBib)
            {
                // No refresh of bib slots without re-calculate/update.
                Items = null;
                InventoryItems?.RemoveWhere(x => inventory.GetClassicItem(x.Value) == null);
                Enchants = null;
            }
            else
            {
                var item_map = new Dictionary<ClassicSlots, ClassicItem>();

                if (Items != null)
                {
                    var slots = Items.Keys.ToList();
                    // Slots are copied first because entries are removed from Items while looping.
                    var items = slots.Select(x => dataRepo.Item(Items[x], player?.Level ?? ClassicWowConstants.PlayerLevel, player?.SubSpec ?? SubSpecs.None)).ToArray();

                    for (var i = 0; i < slots.Count; ++i)
                    {
                        var slot = slots[i];
                        var item = items[i];

                        item_map[slot] = item;

                        if (item == null)
                        {
                            Items.Remove(slot);
                            continue;
                        }

                        // For a mods run, a lock whose item is not currently worn in that slot is
                        // dropped along with its enchant.
                        if (action == OptimizerActions.Mods && player != null)
                        {
                            var eqItem = player.GetClassicItem(slot);
                            if (eqItem == null || eqItem.UniqueId != Items[slot])
                            {
                                // Unequip
                                Items.Remove(slot);
                                if (Enchants != null)
                                    Enchants.Remove(slot);
                            }
                        }
                    }
                }

                if (Enchants != null)
                {
                    var enchants = new List<ClassicEnchant>();

                    // Lists the enchant ids that resolve at level 60; an id of 0 is kept as an
                    // explicit lock on no enchant.
                    foreach (var slot in Enchants.Keys.ToList())
                    {
                        if (Items == null || !Items.ContainsKey(slot))
                        {
                            Enchants.Remove(slot);
                            continue;
                        }
                        else
                        {
                            var enchantId = Enchants[slot];
                            // 0 is no enchant
                            if (enchantId != 0)
                            {
                                var ench = dataRepo.Enchant(enchantId, ClassicWowConstants.PlayerLevel);
                                if (ench != null)
                                    enchants.Add(ench);
                            }
                        }
                    }

                    // Second pass drops every non-zero enchant that did not resolve.
                    foreach (var slot in Enchants.Keys.ToList())
                    {
                        var enchantId = Enchants[slot];
                        if (enchantId != 0 && !enchants.Any(x => x.Id == enchantId))
                            Enchants.Remove(slot);
                    }
                }
            }
        }
    }

    public static class ClassicOptimizerLockExtensions
    {
        /// <summary>
        /// Returns true if the passed locks are not null and the specified slot is locked
        /// (inventory items in bib mode, item unique ids otherwise).
        /// Use for BiS slots.
        /// </summary>
        /// <param name="locks"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static bool IsItemLocked(this ClassicOptimizerLocks locks, ClassicSlots slot)
        {
            if (locks == null)
                return false;

            if (locks.IsBib)
            {
                return locks.InventoryItems?.ContainsKey(slot) ?? false;
            }
            else
            {
                return locks.Items?.ContainsKey(slot) ?? false;
            }
        }

        /// <summary>
        /// In BIB mode the inventory is required; if it is null while a slot is locked, this
        /// throws. Returns null when the slot is not locked.
        /// </summary>
        public static string GetItemLockUniqueId(this ClassicOptimizerLocks locks, ClassicSlots slot, CharacterInventory inventory = null)
        {
            if (locks == null)
                return null;

            int inventoryId;

            if (locks.IsBib)
            {
                if (locks.InventoryItems == null)
                    return null;

                if (locks.InventoryItems.TryGetValue(slot, out inventoryId))
                {
                    return inventory.GetClassicItem(inventoryId)?.UniqueId;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                if (locks.Items == null)
                    return null;

                string uniqueId;
                // Leaves uniqueId null when the slot is missing.
                locks.Items.TryGetValue(slot, out uniqueId);
                return uniqueId;
            }
        }

        /// <summary>
        /// Returns true if the passed locks are not null and the specified slot has a locked enchant.
        /// Use for preparing the gemming template.
        /// </summary>
        /// <param name="locks"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public static bool IsEnchantLocked(this ClassicOptimizerLocks locks, ClassicSlots slot)
        {
            if (locks == null)
                return false;

            // Checks Enchants in both modes, because Validate clears it in BIB mode.
            return locks.Enchants?.ContainsKey(slot) == true;
        }
    }
}
