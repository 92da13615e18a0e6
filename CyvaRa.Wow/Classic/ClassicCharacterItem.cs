/*
 * Wraps a base item with per-character state: its slot, inventory position, enchant, score and
 * notes on why it is invalid or scored zero. An instance can be built empty, copied field by field
 * from a ClassicItem, or parsed from a unique-id string through SplitUniqueId. ToString and ToKey
 * both start from UniqueId, and ToKey adds slot, inventory and enchant unless told to skip them.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow.Classic
{
	public class ClassicCharacterItem : ClassicItemBase
    {
        public ClassicCharacterItem()
        {

        }

        public ClassicCharacterItem(ClassicItem rawItem)
        {
            Id = rawItem.Id;
            // ToArray makes a fresh array, so later changes to this item's bonus ids leave
            // rawItem's untouched; a null list stays null.
            BonusIds = rawItem.BonusIds?.ToArray();
            Suffix = rawItem.Suffix;
            Upgrade = rawItem.Upgrade;
            Level = rawItem.Level;
            FakeIlvl = rawItem.FakeIlvl;
        }

        public ClassicCharacterItem(string uniqueId)
        {
            var (id, bonusIds, suffix, upgrade, level, fakeIlvl) = SplitUniqueId(uniqueId);
            Id = id;
            BonusIds = bonusIds;
            Suffix = suffix;
            Upgrade = upgrade;
            Level = level;
            FakeIlvl = fakeIlvl;
        }

        public int? InventoryId { get; set; }

        public ClassicSlots Slot { get; set; }

        public int? EnchantId { get; set; }

        public bool? Invalid { get; set; }

        public ClassicCharacterItem OtherItem { get; set; }

        public double Score { get; set; }

        public string InvalidReason { get; set; }

        public string Tag { get; set; }

        public string ZeroReason { get; set; }

        public ClassicCharacterItem Clone()
        {
            // MemberwiseClone shares references, so the mutable BonusIds array and the paired
            // OtherItem are replaced with copies below; strings are immutable and can stay shared.
            var item = (ClassicCharacterItem)MemberwiseClone();
            item.BonusIds = BonusIds?.ToArray();
            item.OtherItem = OtherItem?.Clone();
            return item;
        }

        public string ToKey(bool noSlot = false, bool noInventory = false, bool noEnchant = false)
        {
            // Parts are joined with "_" and null values become empty text, e.g. UniqueId "X", Slot
            // Head, InventoryId null, EnchantId 5 gives "X_Head__5"; each flag drops its part, so
            // keys built with different flags do not match.
            var parts = new List<object>() { UniqueId };
            if (!noSlot)
            {
                parts.Add(Slot);
            }
            if (!noInventory)
            {
                parts.Add(InventoryId);
            }
            if (!noEnchant)
            {
                parts.Add(EnchantId);
            }

            return string.Join("_", parts);
        }

        public override string ToString()
        {
            return UniqueId;
        }
    }
}
