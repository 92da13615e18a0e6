/*
 * Represents one item a character owns: its bonus ids, upgrade and level, plus extras such as
 * slot, inventory position, gems, enchant and a set of azerite ids. An item can be built from a
 * resolved Item, from a unique-id string that may carry azerite ids after an underscore, or by
 * cloning another item. ToKey joins the unique id with whichever extras are chosen into one
 * underscore-separated string. GetGemId reads the gem in a given socket and gives "0" when there
 * is none.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class CharacterItem : ItemBase
    {
        public CharacterItem() { }

        /// <summary>
        /// BonusIds is copied into a new array, so later edits to this item do not change rawItem's
        /// collection.
        /// </summary>
        public CharacterItem(Item rawItem)
        {
            Id = rawItem.Id;
            BonusIds = rawItem.BonusIds?.ToArray();
            Upgrade = rawItem.Upgrade;
            Level = rawItem.Level;
            FakeIlvl = rawItem.FakeIlvl;
        }

        public CharacterItem(string uniqueId)
        {
            // Text after the first underscore holds comma-separated azerite ids, and empty entries
            // and "0" are dropped; "X_12,0,,34" passes X to SplitUniqueId and gives Azerite {12,
            // 34}. Any non-numeric entry makes int.Parse throw, and parts after a second
            // underscore are ignored.
            if (uniqueId.Contains("_"))
            {
                var parts = uniqueId.Split('_');
                uniqueId = parts[0];
                if (parts.Length > 1 && parts[1].Length > 0)
                {
                    Azerite = new HashSet<int>(parts[1].Split(',').Where(x => !string.IsNullOrEmpty(x) && x != "0").Select(x => int.Parse(x)));
                }
            }

            (var id, var bonusIds, var upgrade, var level, var fakeIlvl) = SplitUniqueId(uniqueId);
            Id = id;
            BonusIds = bonusIds;
            Upgrade = upgrade;
            Level = level;
            FakeIlvl = fakeIlvl;
        }

        public int? InventoryId { get; set; }
        public Slots Slot { get; set; }
        public string[] GemIds { get; set; }
        public int? EnchantId { get; set; }
        public HashSet<int> Azerite { get; set; }
        public bool? Invalid { get; set; }
        public CharacterItem OtherItem { get; set; }
        public double Score { get; set; }
        public string InvalidReason { get; set; }
        public string Tag { get; set; }
        public string ZeroReason { get; set; }
        public int Socket { get; set; }

        public CharacterItem Clone()
        {
            // MemberwiseClone shares reference fields, so BonusIds, Azerite and OtherItem are
            // copied below, OtherItem recursively; GemIds stays the same array in both items.
            var c = (CharacterItem)MemberwiseClone();
            c.BonusIds = BonusIds?.ToArray();
            if (Azerite != null)
            {
                c.Azerite = new HashSet<int>(Azerite);
            }
            c.OtherItem = OtherItem?.Clone();
            return c;
        }

        /// <summary>
        /// Each part not switched off is appended in a fixed order and joined with "_". A null
        /// InventoryId or EnchantId, or an empty gem or azerite key, becomes an empty segment, so
        /// keys built with different flags have different segment counts and cannot be matched
        /// against each other.
        /// </summary>
        public string ToKey(bool noSlot = false, bool noInventory = false, bool noGem = false, bool noEnchant = false, bool noAzerite = false)
        {
            var key = new List<object>() { UniqueId };
            if (!noSlot)
                key.Add(Slot);
            if (!noInventory)
                key.Add(InventoryId);
            if (!noGem)
                key.Add(GemKey());
            if (!noEnchant)
                key.Add(EnchantId);
            if (!noAzerite)
                key.Add(AzeriteKey());
            return string.Join("_", key);
        }

        public string GemKey() {
            if (GemIds?.Length > 0)
            {
                return string.Join(",", GemIds);
            }
            return "";
        }

        public string AzeriteKey()
        {
            if (Azerite?.Count > 0) {
                // Ids are joined with commas in the order InOrder returns them.
                return string.Join(",", Azerite.InOrder());
            }
            return "";
        }

        public override string ToString()
        {
            return UniqueId;
        }
    }

    public static class CharacterItemExtensions
    {
        /// <summary>
        /// Returns "0" for a null item, a missing gem array or a socket past the end of the array;
        /// the inventory loader treats that same value as an empty socket.
        /// </summary>
        public static string GetGemId(this CharacterItem item, int socket)
        {
            if (item == null || item.GemIds == null || item.GemIds.Length <= socket)
            {
                return "0";
            }

            return item.GemIds[socket];
        }
    }
}
