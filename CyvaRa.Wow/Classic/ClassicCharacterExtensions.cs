namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Reads classic items out of the shared character profile and inventory.
    /// </summary>
    public static class ClassicCharacterExtensions
    {
        /// <summary>
        /// The inventory item with this id as a classic item, or null.
        /// </summary>
        public static ClassicCharacterItem GetClassicItem(this CharacterInventory inventory, int inventoryId)
        {
            return ToClassic(inventory.GetItem(inventoryId), null);
        }

        /// <summary>
        /// The item in the profile's slot of the same name, or null; Quiver and Ranged have no
        /// such slot.
        /// </summary>
        public static ClassicCharacterItem GetClassicItem(this CharacterProfile profile, ClassicSlots slot)
        {
            if (!TrEnum.TryParse<Slots>(slot.ToString(), out var retailSlot))
                return null;
            return ToClassic(profile[retailSlot], slot);
        }

        private static ClassicCharacterItem ToClassic(CharacterItem item, ClassicSlots? slot)
        {
            if (item == null)
                return null;
            var ret = new ClassicCharacterItem(item.UniqueId)
            {
                InventoryId = item.InventoryId,
                EnchantId = item.EnchantId,
            };
            if (slot != null)
                ret.Slot = slot.Value;
            else if (TrEnum.TryParse<ClassicSlots>(item.Slot.ToString(), out var s))
                ret.Slot = s;
            return ret;
        }
    }
}
