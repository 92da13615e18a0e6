using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Represents metadata for a gear piece in Classic WoW.
    /// May be shared by all characters, in contrast to ClassicCharacterItem.
    /// </summary>
    public class ClassicItem : ClassicItemBase, ISourcedEntity
    {
        #region Properties

        /// <summary>
        /// In game item name, e.g. "Heim's Touch"
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Wow game icon identifier
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        /// Quest title, e.g. "Thrall's Mementos"
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Gear slot
        /// </summary>
        public ClassicSlots Slot { get; set; }

        public ItemSubclasses Subclass { get; set; }

        public ArmorTypes ArmorType { get; set; }

        public WeaponTypes WeaponType { get; set; }

        public ItemBindTypes BindType { get; set; }

        public ItemQualities Quality { get; set; }

        /// <summary>
        /// Base item level. For leveled (Naxx-style) items this is at max level 60.
        /// Does not include upgrade value.
        /// </summary>
        public int ItemLevel { get; set; }

        /// <summary>
        /// Minimum required level to equip
        /// </summary>
        public int? RequiredLevel { get; set; }

        /// <summary>
        /// If Upgrade is not specified, this integer value indicates the max upgrade level for the item
        /// </summary>
        public int? MaxUpgrade { get; set; }

        /// <summary>
        /// If an item is unique, we cannot choose two copies of it at once.
        /// Some unique items don't have this flag, so can't be used as automated BIS goals, e.g. Badge of Valor
        /// </summary>
        public bool IsUnique { get; set; }

        /// <summary>
        /// Optional grouping key. Items with the same unique constraint key cannot be chosen at once
        /// </summary>
        public string UniqueConstraint { get; set; }

        /// <summary>
        /// Optional limiter for unique constraint. If >1 then more than one item with the same unique constraint can be worn.
        /// </summary>
        public int? UniqueCount { get; set; }

        /// <summary>
        /// Dungeon/Raid set ID
        /// </summary>
        public int? SetId { get; set; }

        /// <summary>
        /// Items available to only one faction, or both?
        /// </summary>
        public Factions? Faction { get; set; }

        /// <summary>
        /// Classes that can use this item
        /// </summary>
        public HashSet<Classes> Classes { get; set; }

        /// <summary>
        /// Races that can use this item
        /// </summary>
        public HashSet<Races> Races { get; set; }

        public ProfessionTypes? Profession { get; set; }

        public int ProfessionLevel { get; set; }

        public string[] SpecialEffectDescriptions { get; set; }

        public bool HasSpecialEffects { get; set; }

        /// <summary>
        /// Whether this item is considered relevant to the current BIS cycle
        /// </summary>
        public bool NotRelevant { get; set; }

        /// <summary>
        /// Whether we don't yet have any estimated stats for this item. Never goes into BIS list.
        /// </summary>
        public bool NotEstimated { get; set; }

        public bool? IsCosmetic { get; set; }

        public Difficulties? Difficulty { get; set; }

        /// <summary>
        /// Minimum weapon damage of the item hit with at upgrade tier 2, level 60 (not enchanted); for comparison purposes
        /// Currently deprecated after 7.2. Use DPS and speed instead.
        /// </summary>
        public double DamageMin { get; set; }
        /// <summary>
        /// Maximum weapon damage of the item hit with at upgrade tier 2, level 60 (not enchanted); for comparison purposes
        /// Currently deprecated after 7.2. Use DPS and speed instead.
        /// </summary>
        public double DamageMax { get; set; }
        /// <summary>
        /// Weapon speed of the item, possibly after applying bonuses
        /// </summary>
        public double WeaponSpeed { get; set; }
        /// <summary>
        /// Weapon DPS of the item hit with at upgrade tier 2, level 60 (not enchanted); for comparison purposes
        /// </summary>
        public double Dps { get; set; }
        /// <summary>
        /// Weapon damage hit with at upgrade tier 2, level 60 (not enchanted); for comparison purposes
        /// </summary>
        public double Damage { get { return Dps * WeaponSpeed; } }

        public bool IsBlank { get; set; }

        /// <summary>
        /// Only the base id counts; bonus ids, suffix, upgrade, level and fake item level in the
        /// unique id are ignored.
        /// </summary>
        public bool IsFakeTrinket()
        {
            return IsFakeTrinket(UniqueId);
        }

        public static bool IsFakeTrinket(string uniqueId)
        {
            var id = ClassicItemBase.SplitUniqueId(uniqueId).Item1;

            return GearConstants.IsFakeTrinket(id);
        }

        /// <summary>
        /// Shields and off-hand items are excluded, while ranged types still count as weapons.
        /// </summary>
        public bool IsWeapon { get { return WeaponType != WeaponTypes.None && WeaponType != WeaponTypes.Shield && WeaponType != WeaponTypes.OffHand; } }
        public bool IsRanged { get { return WeaponType == WeaponTypes.Bow || WeaponType == WeaponTypes.Crossbow || WeaponType == WeaponTypes.Gun; } }
        public bool IsDagger { get { return WeaponType == WeaponTypes.Dagger; } }
        /// <summary>
        /// Ranged weapons flagged two-hand are excluded, so a two-hand bow is not a two-hander
        /// here.
        /// </summary>
        public bool IsTwoHander { get { return !IsRanged && Subclass == ItemSubclasses.TwoHand; } }
        public bool IsOneHander { get { return IsWeapon && !IsRanged && (Subclass == ItemSubclasses.MainHand || Subclass == ItemSubclasses.OffHand || Subclass == ItemSubclasses.OneHand); } }

        /// <summary>
        /// True if item is from current season.
        /// </summary>
        public bool IsPvpItem { get; set; }

        public bool IsOldPvpItem { get; set; }

        public ClassicReleasePhases ReleasePhase { get; set; }

        /// <summary>
        /// Only the first source is checked; an empty Sources list returns null.
        /// </summary>
        public string GetQuestRestriction()
        {
            // If this item's primary source is a quest reward, and it is not a meta-item describing faction,
            // return the title of this restriction.
            // 2018-09-15 For classic, made this amnesic about faction.
            if (Sources != null && Sources.Count > 0 && Sources[0].Type == ItemSourceTypes.QuestReward)
            {
                // These source descriptions name groupings rather than quest chains, so they
                // impose no restriction.
                if (Sources[0].Description == "Battlefield: Barrens")
                    return null;
                if (Sources[0].Description == "Garrison Invasion")
                    return null;
                if (Sources[0].Description == "Horde" || Sources[0].Description == "Alliance" || Sources[0].Description == "BfA")
                    return null;

                return Sources[0].Description;
            }

            return null;
        }

        /// <summary>
        /// If this item cannot be equipped while any other item with the same restriction is equipped, then
        /// returns the restriction key. Otherwise returns null.
        /// For example, Black and Tan Fishing Pole is a unique item with restriction key "Unique", while
        /// unique pieces from Badge of Justice sets have restriction key equal to the unique item Id.
        /// 
        /// In this case, a player may wear both copies of a ring for ex. if they are quest reward rings,
        /// but only one ring for ex. that comes from a unique set.
        /// </summary>
        /// <returns></returns>
        public string GetUniqueRestriction()
        {
            // If #UQ: exists, use that
            if (UniqueConstraint != null)
                return UniqueConstraint;

            // If item is flagged unique, use its unique ID
            if (IsUnique)
                return Id.ToString();

            // Otherwise, if item is a reward from a faction quest chain, return the quest chain title.
            // This logic is contained in GetQuestRestriction() for
            // the time being, for consistency with other unique groupings such as for weapons.
            return GetQuestRestriction();
        }

        /// <summary>
        /// Parsed info about item acquisition, e.g. description of raid drop, recipe name, etc.
        /// </summary>
        public List<ItemSource> Sources { get; set; }

        public int? Tier { get; set; }

        /// <summary>
        /// Tiers -3 through 3 and the custom tags -100 to -107 count as raid items; any other tier,
        /// or no tier, does not.
        /// </summary>
        public bool IsRaidItem()
        {
            if (Tier.HasValue)
            {
                // Tiers of magnitude 3 or less, and the following custom tags, count as raid items:
                // Tier -100 Legacy/BwL naxx
                // Tier -101 Legacy/BwL dungeons
                // Tier -102 Legacy/BwL pvp
                // Tier -103 AQ sunfury
                // Tier -104 classic eternal
                // Tier -105 TBC tmog
                // Tier -106 WOTLK tmog
                // Tier -107 Tabard
                if (Math.Abs(Tier.Value) > 3
                    && Tier.Value != -100
                    && Tier.Value != -101
                    && Tier.Value != -102
                    && Tier.Value != -103
                    && Tier.Value != -104
                    && Tier.Value != -105
                    && Tier.Value != -106
                    && Tier.Value != -107)
                    return false;

                return true;
            }

            return false;
        }

        public bool IsSpecial()
        {
            return !NotRelevant && HasSpecialEffects;
        }

        public bool IsUse()
        {
            // A null description array yields no effects and returns false.
            foreach (var e in (SpecialEffectDescriptions).If())
            {
                // Case-insensitive, so "Use:" and "USE:" both match.
                if (e.ToLowerInvariant().StartsWith("use:"))
                    return true;
            }

            return false;
        }

        public Dictionary<ClassicWowStats, int> Stats { get; set; } = new Dictionary<ClassicWowStats, int>();

        #endregion Properties

        #region Methods

        public override string ToString()
        {
            // Example output: "1234b5f6 60 Heim's Touch".
            return UniqueId + " " + ItemLevel + " " + Name;
        }

        /// <summary>
        /// Converts a name to a Pascal-case identifier of letters and digits.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ToCodeName(string name)
        {
            // Example: "Heim's  touch" becomes "Heims touch", then "Heims_touch", then
            // "HeimsTouch". Only the first letter of each word is upper-cased; the rest keep their
            // case.
            string result = name;
            result = _codeNameReg.Replace(result, "");
            result = _spaceReg.Replace(result, "_");  // convert spaces to underscores
            // Splitting on underscores and dropping empty pieces also removes underscores already
            // in the name.
            result = string.Join("", result.Split('_').Where(x => !string.IsNullOrEmpty(x)).Select(x => char.ToUpper(x[0]) + x.Substring(1)));  // apply pascal case
            return result;
        }

        /// <summary>
        /// Collections are copied so edits to the clone do not affect the original; Sources is a
        /// new list that still holds the same ItemSource objects.
        /// </summary>
        public ClassicItem Clone()
        {
            var newItem = (ClassicItem)MemberwiseClone();

            // Assigning through the setter sorts the copy and recomputes the unique id.
            newItem.BonusIds = BonusIds?.ToArray();

            if (Classes != null)
                newItem.Classes = new HashSet<Classes>(Classes);

            if (Races != null)
                newItem.Races = new HashSet<Races>(Races);

            newItem.Sources = Sources?.ToList();

            // Stats is copied without a null check, so a null Stats throws here.
            newItem.Stats = new Dictionary<ClassicWowStats, int>(Stats);

            newItem.SpecialEffectDescriptions = SpecialEffectDescriptions?.ToArray();

            return newItem;
        }

        #endregion Methods

        #region Static

        private static readonly Regex _codeNameReg = new Regex(@"[^a-zA-Z0-9\s]", RegexOptions.IgnoreCase);
        private static readonly Regex _spaceReg = new Regex(@"\s+", RegexOptions.IgnoreCase);

        #endregion Static
    }
}
