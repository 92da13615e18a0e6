using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    /// <summary>
    /// Meanings of the game's item bonus ids that the code needs without the raw bonus data.
    /// </summary>
    public static class BonusIds
    {
        /// <summary>
        /// Bonus ids 1372 to 1672 change the item level by (id - 1472), so 1477 is +5.
        /// </summary>
        public const int ITEM_LEVEL_ZERO = 1472;
        public const int ITEM_LEVEL_MIN = 1372;
        public const int ITEM_LEVEL_MAX = 1672;

        public const int WARFORGED = 4783;
        public const int TITANFORGED = 4784;

        /// <summary>
        /// The Azerite Empowered power (spell 263978) raises the item level by 5 through this bonus
        /// id.
        /// </summary>
        public const int AZERITE_EMPOWERED = 4786;

        /// <summary>
        /// Azerite power ids that raise the item level, to the bonus id that does it.
        /// </summary>
        public static readonly Dictionary<int, int> AzeritePowerIdToBonusId = new Dictionary<int, int>
        {
            { 13, AZERITE_EMPOWERED },
        };

        /// <summary>
        /// The same powers keyed by their spell id.
        /// </summary>
        public static readonly Dictionary<int, int> AzeriteSpellIdToBonusId = new Dictionary<int, int>
        {
            { GearConstants.AZERITE_EMPOWERED_SPELL_ID, AZERITE_EMPOWERED },
        };

        /// <summary>
        /// Keystone level per major-variant bonus id. Key 0 (no such bonus id) maps to None, so a
        /// lookup with FirstOrDefault's 0 never misses.
        /// </summary>
        public static readonly Dictionary<int, MythicPlusLevels> BonusIdToMythicPlus = new Dictionary<int, MythicPlusLevels>
        {
            { 0, MythicPlusLevels.None },
        };

        /// <summary>
        /// Difficulty given by a bonus id.
        /// </summary>
        private static readonly Dictionary<int, Difficulties> _bonusIdToDifficulty = new Dictionary<int, Difficulties>();

        /// <summary>
        /// Bonus ids that give an azerite piece its fifth ring.
        /// </summary>
        private static readonly HashSet<int> _5thAzerite = new HashSet<int>();

        /// <summary>
        /// Bonus ids of the azerite pieces from the Arathi Highlands warfront.
        /// </summary>
        private static readonly HashSet<int> _arathiAzerite = new HashSet<int>();

        /// <summary>
        /// Item name description ids (the Title and Name bonus entries) to their text.
        /// </summary>
        public static readonly Dictionary<int, string> TitleTextMap = new Dictionary<int, string>();

        /// <summary>
        /// Major variants are the bonus ids that pick a version of an item (difficulty or keystone
        /// level), as opposed to item level, socket and stat variants.
        /// </summary>
        public static bool IsMajorVariant(int bonusId)
        {
            return bonusId != 0 && (BonusIdToMythicPlus.ContainsKey(bonusId) || _bonusIdToDifficulty.ContainsKey(bonusId));
        }

        public static bool Is5thAzerite(int bonusId) => _5thAzerite.Contains(bonusId);

        public static bool IsArathiAzerite(int bonusId) => _arathiAzerite.Contains(bonusId);

        /// <summary>
        /// Null when the bonus id says nothing about difficulty.
        /// </summary>
        public static Difficulties? ToDifficulty(int bonusId)
        {
            if (_bonusIdToDifficulty.TryGetValue(bonusId, out var diff))
                return diff;
            return null;
        }

        private static bool IsItemLevelId(int bonusId) => bonusId >= ITEM_LEVEL_MIN && bonusId <= ITEM_LEVEL_MAX;

        private static bool IsForgeId(int bonusId) => bonusId == WARFORGED || bonusId == TITANFORGED;

        /// <summary>
        /// Adds the variant's bonus ids to the base ones, sorted. Item level bonuses of both are
        /// summed into one (1477 and 1482 give 1487), and a forge title in the variant replaces the
        /// base's.
        /// </summary>
        public static int[] CombineBonusIds(int[] baseIds, int[] variantIds)
        {
            var all = baseIds.If().Concat(variantIds.If()).ToList();
            var hasForge = variantIds.If().Any(IsForgeId);
            var ret = all.Where(x => !IsItemLevelId(x) && !(hasForge && IsForgeId(x) && !variantIds.Contains(x))).Distinct().ToList();
            if (all.Any(IsItemLevelId))
                ret.Add(ITEM_LEVEL_ZERO + all.Where(IsItemLevelId).Sum(x => x - ITEM_LEVEL_ZERO));
            ret.Sort();
            return ret.ToArray();
        }

        /// <summary>
        /// Bonus id lists for each warforged or titanforged level of an item, in steps of 5 above
        /// the boosted item level up to maxIlvl, relative to the boosted item, for example [1477,
        /// 4783] for +5. From +15 on the title is Titanforged. The first list, [1472], is the
        /// unforged item, left out when the item has no such id (noZeroId). Only rare and better
        /// items forge.
        /// </summary>
        public static int[][] TitanforgedList(int baseIlvl, int boostedIlvl, int maxIlvl, ItemQualities quality, bool noZeroId, bool isWeapon)
        {
            var ret = new List<int[]>();
            if (quality < ItemQualities.Rare)
                return ret.ToArray();

            if (!noZeroId)
                ret.Add(new[] { ITEM_LEVEL_ZERO });

            for (var delta = 5; boostedIlvl + delta <= maxIlvl && ITEM_LEVEL_ZERO + delta <= ITEM_LEVEL_MAX; delta += 5)
            {
                ret.Add(new[] { ITEM_LEVEL_ZERO + delta, delta < 15 ? WARFORGED : TITANFORGED });
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Adds (true) or removes (false) the item level bonus of an item-level azerite power in a
        /// unique id. With null the item decides: the bonus is added when it has such a power, and
        /// the id is left alone otherwise.
        /// </summary>
        public static string SetAzeriteIlvlBonusId(bool? set, string uniqueId, Item item)
        {
            var add = set ?? (item != null && item.HasIlvlAzeritePower());
            if (set == null && !add)
                return uniqueId;

            var (id, bonusIds, upgrade, level, fakeIlvl) = ItemBase.SplitUniqueId(uniqueId);
            var azeriteBonuses = new HashSet<int>(AzeritePowerIdToBonusId.Values);
            var newIds = bonusIds.If().Where(x => !azeriteBonuses.Contains(x)).ToList();
            if (add)
            {
                var bonusId = item?.GetIlvlAzeriteBonusId() ?? 0;
                if (bonusId == 0)
                    bonusId = AzeriteSpellIdToBonusId.Values.First();
                newIds.Add(bonusId);
            }
            newIds.Sort();
            return ItemBase.CreateUniqueId(id, newIds.Count > 0 ? newIds.ToArray() : null, upgrade, level, fakeIlvl);
        }
    }
}
