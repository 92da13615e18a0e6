/*
 * Builds lookup tables for one character's inventory: the resolved items for each equipment slot,
 * and the gems, enchants, item sets and azerite spells those items refer to. Initialize must run
 * after Inventory is set. It replaces every table and resolves each owned item through the gear
 * repository. It then files the item under each slot it is relevant to and loads the related data.
 * Unless pruning is off, it finally drops weaker weapons and low-level items in each slot.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class InventoryComplete
    {
        public InventoryComplete()
        {

        }

        public InventoryComplete(CharacterInventory inventory)
        {
            Inventory = inventory;
        }

        public CharacterInventory Inventory { get; set; }
        /// <summary>
        /// Kept index-aligned with ItemsBySlot: every add and every removal touches both lists at
        /// the same position.
        /// </summary>
        public Dictionary<Slots, List<CharacterItem>> CharacterItemsBySlot { get; set; }
        public Dictionary<Slots, List<Item>> ItemsBySlot { get; set; }
        public Dictionary<int, ItemSet> Sets { get; set; }
        public Dictionary<int, Enchant> Enchants { get; set; }
        public Dictionary<string, Item> Gems { get; set; }
        public Dictionary<string, Spell> AzeriteSpells { get; set; }
        public Dictionary<string, Dictionary<string, Item>> AzeriteItems { get; set; } = new Dictionary<string, Dictionary<string, Item>>();

        /// <summary>
        /// All tables are recreated, so calling this again rebuilds them instead of adding to old
        /// data. noPrune keeps items that have no relevant slot under their own slot and skips both
        /// pruning passes.
        /// </summary>
        public void Initialize(Specs spec, SpecProfileCollection profileCollection, IGearRepository gearRepo, bool noPrune)
        {
            var player = profileCollection.Profiles[spec].Character;
            CharacterItemsBySlot = new Dictionary<Slots, List<CharacterItem>>();
            ItemsBySlot = new Dictionary<Slots, List<Item>>();
            Sets = new Dictionary<int, ItemSet>();
            Enchants = new Dictionary<int, Enchant>();
            Gems = new Dictionary<string, Item>();
            AzeriteSpells = new Dictionary<string, Spell>();
            AzeriteItems = new Dictionary<string, Dictionary<string, Item>>();
            foreach (var characterItem in Inventory.Inventory)
            {
                var item = gearRepo.Item(characterItem, player.Level, player.SubSpec);
                // Items the repository cannot resolve are skipped entirely.
                if (item == null)
                {
                    continue;
                }

                // Owned gems go only into Gems and are never placed in a slot.
                if (item.IsGem)
                {
                    Gems[item.UniqueId] = item;
                    continue;
                }

                var haveSlot = false;
                foreach (var slot in GearConstants.GetItemRelevantSlots(item, player.SubSpec, true))
                {
                    CharacterItemsBySlot.GetOrAdd(slot).Add(characterItem);
                    ItemsBySlot.GetOrAdd(slot).Add(item);
                    haveSlot = true;
                }

                // Items with no relevant slot stop here even when they are kept, so their set,
                // azerite, gem and enchant data are not loaded.
                if (!haveSlot)
                {
                    if (noPrune && item.Slot != Slots.None && item.Slot != default(Slots))
                    {
                        CharacterItemsBySlot.GetOrAdd(item.Slot).Add(characterItem);
                        ItemsBySlot.GetOrAdd(item.Slot).Add(item);
                    }
                    continue;
                }

                if (item.SetId.HasValue)
                {
                    // Each set id is fetched only once and is stored under the id the returned set
                    // carries.
                    if (!Sets.ContainsKey(item.SetId.Value))
                    {
                        var set = gearRepo.ItemSet(item.SetId.Value);
                        if (set != null)
                        {
                            Sets[set.Id] = set;
                        }
                    }
                }

                if (item.Azerites != null)
                {
                    var hasIlvlPower = item.HasIlvlAzeritePower();
                    Item scaledItem = null;
                    // For an item with an item-level azerite power, both the item and a rescaled
                    // variant built from its unique id are stored under PartialId. Spells are then
                    // loaded for both item levels.
                    if (hasIlvlPower)
                    {
                        AzeriteItems.GetOrAdd(item.PartialId)[item.UniqueId] = item;
                        var scaledKey = BonusIds.SetAzeriteIlvlBonusId(null, item.UniqueId, item);
                        scaledItem = gearRepo.Item(scaledKey, player.Level, player.SubSpec);
                        if (scaledItem != null)
                        {
                            AzeriteItems.GetOrAdd(item.PartialId)[scaledItem.UniqueId] = scaledItem;
                        }
                    }

                    foreach (var azerite in item.Azerites)
                    {
                        foreach (var spellId in azerite.Value.Where(x => x != null).SelectMany(x => x))
                        {
                            var spell = gearRepo.AzeriteSpell(spellId, item, player.Level, player.SubSpec);
                            if (spell != null)
                            {
                                // Keyed by spell id and item level, so spell 5 on a 340 item
                                // becomes "5_340" and the same spell at two item levels is kept as
                                // two entries.
                                AzeriteSpells[$"{spellId}_{item.ItemLevel}"] = spell;
                                if (hasIlvlPower && scaledItem != null)
                                {
                                    spell = gearRepo.AzeriteSpell(spellId, scaledItem, player.Level, player.SubSpec);
                                    if (spell != null)
                                    {
                                        AzeriteSpells[$"{spellId}_{scaledItem.ItemLevel}"] = spell;
                                    }
                                }
                            }
                        }
                    }
                }

                if (characterItem.GemIds != null)
                {
                    for (var i = 0; i < characterItem.GemIds.Length; i++)
                    {
                        var gemId = characterItem.GemIds[i];
                        // Empty strings and "0" mark an empty socket.
                        if (string.IsNullOrEmpty(gemId) || gemId == "0")
                        {
                            continue;
                        }

                        var gem = gearRepo.Item(gemId, player.Level, player.SubSpec);
                        if (gem != null)
                        {
                            Gems[gem.UniqueId] = gem;
                        }
                    }
                }

                if (characterItem.EnchantId.HasValue)
                {
                    var ench = gearRepo.Enchant(characterItem.EnchantId.Value, player.Level);
                    if (ench != null)
                    {
                        Enchants[ench.Id] = ench;
                    }
                }
            }

            if (!noPrune)
            {
                var weaponSlots = new List<Slots>() { Slots.MainHand };
                if (player.SubSpec.IsDualWielder())
                {
                    weaponSlots.Add(Slots.OffHand);
                }

                var primStat = StatConstants.PrimaryStatBySpec[player.SubSpec];
                foreach (var weaponSlot in weaponSlots)
                {
                    var slotItems = ItemsBySlot.GetOrDefault(weaponSlot);
                    if (slotItems != null)
                    {
                        // Walks backwards so that RemoveAt does not shift entries not yet visited,
                        // and removes the same index from both parallel lists.
                        for (var i = slotItems.Count - 1; i >= 0; i--)
                        {
                            var rawItem = slotItems[i];
                            // An item without the spec's primary stat is dropped when some item in
                            // the slot has that stat at an equal or higher item level; items that
                            // have the stat are never removed here.
                            if (!rawItem.Stats.ContainsKey(primStat) && slotItems.Any(x => x.Stats.ContainsKey(primStat) && x.ItemLevel >= rawItem.ItemLevel))
                            {
                                slotItems.RemoveAt(i);
                                CharacterItemsBySlot[weaponSlot].RemoveAt(i);
                            }
                        }
                    }
                }

                foreach (var slot in ItemsBySlot.Keys.ToList())
                {
                    var items = ItemsBySlot[slot];
                    // Indexing works because every slot key is added to both dictionaries
                    // together.
                    var charItems = CharacterItemsBySlot[slot];

                    var minLevel = 0;
                    // Counts items at or above a threshold whose required level the player meets;
                    // three or more set the floor one step lower. Items at 325, 330 and 340 set
                    // the floor to 270, so a 250 item is then removed. With fewer than three
                    // usable items at 200 or more, nothing is pruned.
                    if (items.Count(x => x.ItemLevel >= 320 && (!x.RequiredLevel.HasValue || x.RequiredLevel.Value <= player.Level)) >= 3)
                        minLevel = 270;
                    else if (items.Count(x => x.ItemLevel >= 270 && (!x.RequiredLevel.HasValue || x.RequiredLevel.Value <= player.Level)) >= 3)
                        minLevel = 200;
                    else if (items.Count(x => x.ItemLevel >= 200 && (!x.RequiredLevel.HasValue || x.RequiredLevel.Value <= player.Level)) >= 3)
                        minLevel = 120;
                    if (minLevel > 0)
                    {
                        for (var i = items.Count - 1; i >= 0; i--)
                        {
                            // The floor applies to every item in the slot, including those the
                            // count skipped for their required level.
                            if (items[i].ItemLevel < minLevel)
                            {
                                items.RemoveAt(i);
                                charItems.RemoveAt(i);
                            }
                        }
                    }
                }
            }

            // Gems and enchants locked in the profile collection are loaded even when no owned
            // item carries them; "0" and 0 mean none.
            if (profileCollection.InvLockedGems != null)
            {
                foreach (var entry in profileCollection.InvLockedGems)
                {
                    foreach (var gemId in entry.Value)
                    {
                        if (string.IsNullOrEmpty(gemId) || gemId == "0") continue;
                        var gem = gearRepo.Item(gemId, player.Level, player.SubSpec);
                        if (gem != null)
                        {
                            Gems[gem.UniqueId] = gem;
                        }
                    }
                }
            }

            if (profileCollection.InvLockedEnchants != null)
            {
                foreach (var enchId in profileCollection.InvLockedEnchants.Values)
                {
                    if (enchId == 0)
                        continue;
                    var ench = gearRepo.Enchant(enchId, player.Level);
                    if (ench != null)
                    {
                        Enchants[ench.Id] = ench;
                    }
                }
            }
        }
    }
}
