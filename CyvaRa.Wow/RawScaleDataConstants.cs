/*
 * Reads values from a scaling row of FIELDS doubles. The row holds the effect budget at 0, five
 * slot budgets at 1 to 5, four armor values at 6 to 9, shield armor at 10, shield block at 11 and
 * four weapon DPS values at 12 to 15. The budget getters truncate to int.
 */
namespace CyvaRa.Wow
{
    public static class RawScaleDataConstants
    {
        public const int SLOT_TRINKET_BUDGET = 0;
        public const int SLOT_BIG_BUDGET = 0;

        public const int FIELDS = 16;
        public const int INDEX_EFFECT = 0;
        public const int INDEX_BUDGET = 1;
        public const int COUNT_BUDGET = 5;
        public const int INDEX_ARMOR = 6;
        public const int COUNT_ARMOR = 4;
        public const int INDEX_SHIELD_ARMOR = 10;
        public const int INDEX_SHIELD_BLOCK_AMOUNT = 11;
        public const int INDEX_WEAPON_DPS = 12;
        public const int COUNT_WEAPON_DPS = 4;
        public static int EffectBudget(double[] data)
        {
            return (int)data[INDEX_EFFECT];
        }
        /// <summary>
        /// gameSlotType selects one of the COUNT_BUDGET budget columns, so values 0 to 4 stay
        /// inside the budget block.
        /// </summary>
        public static int Budget(double[] data, int gameSlotType)
        {
            return (int)data[INDEX_BUDGET + gameSlotType];
        }

        /// <summary>
        /// armorType offsets into the COUNT_ARMOR armor columns, so values 0 to 3 stay inside the
        /// armor block.
        /// </summary>
        public static double Armor(double[] data, int armorType)
        {
            return data[INDEX_ARMOR + armorType];
        }

        public static double ShieldArmor(double[] data)
        {
            return data[INDEX_SHIELD_ARMOR];
        }

        public static double ShieldBlockAmount(double[] data)
        {
            return data[INDEX_SHIELD_BLOCK_AMOUNT];
        }

        /// <summary>
        /// One-hand, main-hand and off-hand use column 12 for non-casters and 13 for casters, and
        /// wands always use 13. Two-hand and ranged use 14, or 15 for casters, so TwoHand with
        /// isCaster false reads data[14]. Other subclasses return 0 without reading data.
        /// </summary>
        public static double WeaponDps(double[] data, ItemSubclasses subclass, bool isCaster)
        {
            var index = 0;
            switch (subclass)
            {
                case ItemSubclasses.OneHand:
                case ItemSubclasses.MainHand:
                case ItemSubclasses.OffHand:
                case ItemSubclasses.Wand:
                    index = isCaster || subclass == ItemSubclasses.Wand ? 1 : 0;
                    break;
                case ItemSubclasses.TwoHand:
                case ItemSubclasses.Ranged:
                    index = isCaster ? 3 : 2;
                    break;
                default:
                    return 0;
            }
            return data[INDEX_WEAPON_DPS + index];
        }
    }
}
