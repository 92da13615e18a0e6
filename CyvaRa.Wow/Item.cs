/*
 * Describes a single piece of gear or a gem: its slot, stats, sockets, restrictions, sources and
 * per-class azerite tables, plus properties derived from those fields. The classification checks
 * (weapon, ranged, PvP, raid, special) read only the item's own fields and sources.
 * GetUniqueRestriction falls back from an explicit constraint to the item's id and then to its
 * first quest source, producing one key string. The azerite methods read the parallel jagged
 * arrays in Azerites and AzeritePowerIds. GetHeartRequirements combines item level, quality, bonus
 * ids and the stored heart-level tables into one requirement per row, and Clone gives a copy whose
 * main collections can be edited independently.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyvaRa.Wow
{
    public class Item : ItemBase, ISourcedEntity
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Title { get; set; } // Vindicator's, of the Alpha Wolf, etc
        public Slots Slot { get; set; }
        /// <summary>
        /// Instance shortcut that passes this item's own Slot, Subclass and IsWeapon to the static
        /// grouping below.
        /// </summary>
        public int GameSlotType()
        {
            return GameSlotType(Slot, Subclass, IsWeapon);
        }
        /// <summary>
        /// Maps a slot to a group number. Head, chest, legs, and main hands whose subclass is
        /// TwoHand or Ranged give 0. Shoulder, waist, feet, hands and trinkets give 1, and neck,
        /// wrist, fingers and back give 2. Other main hands and weapon off-hands give 4, non-weapon
        /// off-hands give 3, and any other slot gives -1. For example, a MainHand with subclass
        /// OneHand gives 4, while an OffHand shield (IsWeapon false) gives 3.
        /// </summary>
        public static int GameSlotType(Slots slot, ItemSubclasses subclass, bool isWeapon)
        {
            switch (slot)
            {
                case Slots.Head:
                case Slots.Chest:
                case Slots.Legs:
                    return 0;
                case Slots.Shoulder:
                case Slots.Waist:
                case Slots.Feet:
                case Slots.Hands:
                case Slots.Trinket1:
                case Slots.Trinket2:
                    return 1;
                case Slots.Neck:
                case Slots.Wrist:
                case Slots.Finger1:
                case Slots.Finger2:
                case Slots.Back:
                    return 2;
                case Slots.MainHand:
                    if (subclass == ItemSubclasses.TwoHand || subclass == ItemSubclasses.Ranged)
                    {
                        return 0;
                    }
                    return 4; // right
                case Slots.OffHand:
                    if (isWeapon)
                    {
                        return 4; // right
                    }
                    return 3;
                default:
                    return -1;
            }
        }
        public ItemSubclasses Subclass { get; set; }
        public ArmorTypes ArmorType { get; set; }
        public WeaponTypes WeaponType { get; set; }
        public ItemBindTypes BindType { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so Stats.Count, ContainsKey and the copy in Clone work on
        /// a freshly built item.
        /// </summary>
        public Dictionary<WowStats, int> Stats { get; set; } = new Dictionary<WowStats, int>();
        public ItemQualities Quality { get; set; }
        public int ItemLevel { get; set; }
        public int? RequiredLevel { get; set; }
        public int? MaxUpgrade { get; set; }
        public bool IsUnique { get; set; }
        public string UniqueConstraint { get; set; }
        public int? UniqueCount { get; set; }
        public int? SetId { get; set; }
        public Factions? Faction { get; set; }
        public HashSet<Classes> Classes { get; set; }
        public HashSet<Races> Races { get; set; }
        public ProfessionTypes? Profession { get; set; }
        public int ProfessionLevel { get; set; }
        public GemColors[] Sockets { get; set; }
        public Dictionary<SubSpecs, HashSet<int>> RelevantAzerites { get; set; }
        public Dictionary<Classes, int[][]> Azerites { get; set; }
        public Dictionary<Classes, int[][]> AzeritePowerIds { get; set; }
        public Dictionary<Difficulties, int[]> AzeriteHeartLevels { get; set; }
        public bool DungeonHeartLevels { get; set; }
        public bool ArathiHeartLevels { get; set; }
        public string[] SpecialEffectDescriptions { get; set; }
        public bool HasSpecialEffects { get; set; }
        public ItemProcInfo ProcInfo { get; set; }
        public bool NotRelevant { get; set; }
        public bool NotEstimated { get; set; }
        public bool? IsCosmetic { get; set; }
        public Difficulties? Difficulty { get; set; }
        public Dictionary<WowStats, int> SocketBonusStats { get; set; }

        // Weapon Stuff
        public double DamageMin { get; set; }
        public double DamageMax { get; set; }
        public double WeaponSpeed { get; set; }
        public double Dps { get; set; }
        /// <summary>
        /// Derived from Dps and WeaponSpeed, not from DamageMin and DamageMax; for example, Dps 100
        /// and WeaponSpeed 2.6 give 260.
        /// </summary>
        public double Damage => Dps * WeaponSpeed;

        public bool IsBlank { get; set; }
        public bool IsFakeTrinket() => IsFakeTrinket(UniqueId);
        /// <summary>
        /// Only the first part returned by SplitUniqueId is checked against GearConstants.
        /// </summary>
        public static bool IsFakeTrinket(string uniqueId) => GearConstants.IsFakeTrinket(SplitUniqueId(uniqueId).Item1);

        // GEM crap
        public GemColors Color { get; set; }
        public string Enchant { get; set; }
        public TooltipPreParser.PreParsedTooltip GemTooltip { get; set; }
        public Dictionary<WowStats, double> GemScaleValues { get; set; }
        public int GemScaleType { get; set; }
        public int GemScaleMinLevel { get; set; }
        public int GemScaleMaxLevel { get; set; }
        public bool? IsJewelcrafterGem { get; set; }
        public int? RequiredSocketLevel { get; set; }

        public bool IsGem { get; set; }
        /// <summary>
        /// Null for non-gems. For a gem it is the short stat text only when the gem has exactly one
        /// stat and an ItemLevel above 100; otherwise it is an empty string.
        /// </summary>
        public string SummaryString => IsGem ? (Stats.Count == 1 ? (ItemLevel > 100 ? Stats.First().Key.ToShortDisplayText() : "") : "") : null;
        /// <summary>
        /// Non-gems report Poor and a gem with an empty summary reports Common, so only single-stat
        /// gems above item level 100 keep their real Quality.
        /// </summary>
        public ItemQualities SummaryQuality => IsGem ? (SummaryString == "" ? ItemQualities.Common : Quality) : ItemQualities.Poor;
        /// <summary>
        /// Shield and OffHand weapon types are excluded, so a shield counts as a non-weapon and
        /// GameSlotType puts it in group 3.
        /// </summary>
        public bool IsWeapon => WeaponType != WeaponTypes.None && WeaponType != WeaponTypes.Shield && WeaponType != WeaponTypes.OffHand;
        public bool IsRanged => WeaponType == WeaponTypes.Bow || WeaponType == WeaponTypes.Crossbow || WeaponType == WeaponTypes.Gun;
        public bool IsDagger => WeaponType == WeaponTypes.Dagger;
        /// <summary>
        /// Ranged weapons are excluded even when their subclass is TwoHand.
        /// </summary>
        public bool IsTwoHander => !IsRanged && Subclass == ItemSubclasses.TwoHand;
        public bool IsOneHander => IsWeapon && !IsRanged && (Subclass == ItemSubclasses.MainHand || Subclass == ItemSubclasses.OffHand || Subclass == ItemSubclasses.OneHand);
        public bool IsPvpItem()
        {
            // Any one test is enough: a PvP stat, a price in either currency, a Pvp source, or a
            // title containing "Season". A null Title counts as no match.
            return Stats.ContainsKey(WowStats.PvpPower) || Stats.ContainsKey(WowStats.PvpResilience) || this.CanBuyWithCurrency("Honor Points") || this.CanBuyWithCurrency("Conquest Points") || Sources.If().Any(x => x.Type == ItemSourceTypes.Pvp) || (Title?.Contains("Season") ?? false);
        }
        public string GetQuestRestriction()
        {
            // Only the first source is considered, and only when it is a quest reward. The listed
            // descriptions give no restriction; any other description becomes the restriction key.
            if (Sources != null && Sources.Count > 0 && Sources[0].Type == ItemSourceTypes.QuestReward)
            {
                if (Sources[0].Description == "Battlefield: Barrens") return null;
                if (Sources[0].Description == "Garrison Invasion") return null;
                if (Sources[0].Description == "Alliance" || Sources[0].Description == "Horde" || Sources[0].Description == "BfA")
                {
                    return null;
                }
                return Sources[0].Description;
            }
            return null;
        }
        public string GetUniqueRestriction()
        {
            // Precedence is the explicit constraint, then the item's own Id as text when IsUnique,
            // then the quest restriction; null means none of these applies.
            if (UniqueConstraint != null)
            {
                return UniqueConstraint;
            }
            else if (IsUnique)
            {
                return Id.ToString();
            }
            return GetQuestRestriction();
        }
        public List<ItemSource> Sources { get; set; }
        public int? Tier { get; set; }
        public bool IsRaidItem()
        {
            if (Tier != null)
            {
                // The absolute value lets a negative Tier match the same set, so Tier -23 returns
                // true just like 23. A null Tier is never a raid item.
                var tier = Math.Abs(Tier.Value);
                return tier == 22 || tier == 23 || tier == 24 || tier == 208 || tier == 209;
            }
            return false;
        }
        /// <summary>
        /// True only for Artifact-quality items in a weapon slot, excluding the HeartOfAzeroth item
        /// id.
        /// </summary>
        public bool IsLegionArtifact => Id != GearConstants.ItemIds.HeartOfAzeroth && Quality == ItemQualities.Artifact && GearConstants.WeaponSlots.Contains(Slot);
        public bool IsSpecial()
        {
            // NotRelevant overrides both a proc and special-effect text.
            return !NotRelevant && (ProcInfo != null || HasSpecialEffects);
        }

        public bool IsMythicPlus()
        {
            return false;
        }

        public int SpellIdToAzeriteId(Classes cls, int spellId)
        {
            // Returns 0 when either table is null or when Azerites has no entry for the class.
            if (Azerites == null || AzeritePowerIds == null || !Azerites.ContainsKey(cls))
            {
                return 0;
            }
            var azerites = Azerites[cls];
            var ids = AzeritePowerIds[cls];
            // The two tables are read as parallel jagged arrays: a match at Azerites[cls][1][2]
            // returns AzeritePowerIds[cls][1][2]. Null rows are skipped and the first match wins,
            // with 0 returned when nothing matches.
            for (var j = 0; j < azerites.Length; j++)
            {
                if (azerites[j] != null)
                {
                    for (var k = 0; k < azerites[j].Length; k++)
                    {
                        if (azerites[j][k] == spellId)
                        {
                            return ids[j][k];
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Matches every character other than ASCII letters, digits and whitespace; ToCodeName
        /// deletes these.
        /// </summary>
        static readonly Regex _codeNameReg = new Regex("[^a-zA-Z0-9\\s]", RegexOptions.IgnoreCase);
        /// <summary>
        /// Turns each whitespace run into one underscore, which ToCodeName then splits on.
        /// </summary>
        static readonly Regex _spaceReg = new Regex("\\s+", RegexOptions.IgnoreCase);

        public bool HasIlvlAzeritePower()
        {
            if (AzeritePowerIds == null)
            {
                return false;
            }
            // Inspects only the first class entry, skipping null rows. It returns true when any
            // power id there has a bonus id mapping.
            return AzeritePowerIds.First().Value.Any(x => x != null && x.Any(y => CyvaRa.Wow.BonusIds.AzeritePowerIdToBonusId.ContainsKey(y)));
        }

        public int GetIlvlAzeriteBonusId()
        {
            if (AzeritePowerIds == null)
            {
                return 0;
            }
            // Unlike HasIlvlAzeritePower, this scans every class and returns the first mapped
            // bonus id in dictionary order, or 0 if none maps.
            foreach (var cls in AzeritePowerIds)
            {
                for (var i = 0; i < cls.Value.Length; i++)
                {
                    if (cls.Value[i] != null)
                    {
                        for (var j = 0; j < cls.Value[i].Length; j++)
                        {
                            if (CyvaRa.Wow.BonusIds.AzeritePowerIdToBonusId.TryGetValue(cls.Value[i][j], out var bonusId))
                            {
                                return bonusId;
                            }
                        }
                    }
                }
            }
            return 0;
        }

        public int[] GetHeartRequirements()
        {
            var found = false;
            // Records whether the first class has at least five azerite rows; if so, a shorter
            // result is padded with a leading 0 at the end.
            var saved5 = Azerites != null && Azerites.First().Value.Length >= 5;
            var was5 = false;
            var dungeon = false;
            var min7 = false;
            int[] heartLevels = null;
            // Starts true for a fixed list of item ids; otherwise it becomes true when any bonus
            // id passes BonusIds.Is5thAzerite.
            var has5thAzerite = Id == 165895 || Id == 165890 || Id == 165885 || Id == 165896 || Id == 165891 || Id == 165886 || Id == 165897 || Id == 165892 || Id == 165887 || Id == 165898 || Id == 165893 || Id == 165888;
            if (!has5thAzerite && BonusIds != null)
            {
                for (var i = 0; i < BonusIds.Length; i++)
                {
                    if (CyvaRa.Wow.BonusIds.Is5thAzerite(BonusIds[i]))
                    {
                        has5thAzerite = true;
                        break;
                    }
                }
            }
            // Whatever set it, the five-entry path is used only for Epic items at item level 370
            // or above.
            if (Quality != ItemQualities.Epic || ItemLevel < 370)
            {
                has5thAzerite = false;
            }
            // The five-entry tables are chosen by item level bands at 415, 400, 385 and below. For
            // example, an Epic at 402 gets 15, 30, 34, 38, 42 before the slot offset.
            if (has5thAzerite)
            {
                if (ItemLevel >= 415)
                {
                    heartLevels = new int[] { 15, 31, 36, 41, 46 };
                }
                else if (ItemLevel >= 400)
                {
                    heartLevels = new int[] { 15, 30, 34, 38, 42 };
                }
                else if (ItemLevel >= 385)
                {
                    heartLevels = new int[] { 15, 29, 32, 35, 38 };
                }
                else
                {
                    heartLevels = new int[] { 15, 26, 30, 34, 38 };
                }
                found = true;
            }
            else if (!AzeriteHeartLevels.TryGetValue(Difficulties.Outdoor, out heartLevels))
            {
                if (Difficulty != null && Difficulty != Difficulties.None && AzeriteHeartLevels.ContainsKey(Difficulty.Value))
                {
                    heartLevels = AzeriteHeartLevels[Difficulty.Value];
                }
                else if (DungeonHeartLevels)
                {
                    // Here heartLevels stays null and the flags pick a table built below. Item
                    // level 370 and above is dungeon; 355 to 369 is dungeon for Epic and min7
                    // otherwise; 340 to 354 depends on quality and Arathi bonus ids; below 340 is
                    // dungeon.
                    if (ItemLevel >= 370) dungeon = true;
                    else if (ItemLevel >= 355)
                    {
                        if (Quality == ItemQualities.Epic) dungeon = true;
                        else min7 = true;
                    }
                    else if (ItemLevel >= 340)
                    {
                        if (Quality == ItemQualities.Epic)
                        {
                            // An Epic with ArathiHeartLevels counts as dungeon only when one of
                            // its bonus ids passes IsArathiAzerite; otherwise it falls to the was5
                            // tables.
                            if (ArathiHeartLevels)
                            {
                                // With no BonusIds, the item is treated as having no Arathi bonus.
                                for (var i = 0; BonusIds != null && i < BonusIds.Length; i++)
                                {
                                    if (CyvaRa.Wow.BonusIds.IsArathiAzerite(BonusIds[i]))
                                    {
                                        dungeon = true;
                                        break;
                                    }
                                }
                                if (!dungeon)
                                {
                                    was5 = true;
                                }
                            }
                            else
                            {
                                dungeon = true;
                            }
                        }
                        else min7 = true;
                    }
                    else
                    {
                        dungeon = true;
                    }
                }
                else if (AzeriteHeartLevels.TryGetValue(Difficulties.None, out heartLevels))
                {
                    // Same banding as above, except that 340 to 354 Epics become was5 and
                    // everything below 340 is was5. The fetched None table is then always replaced
                    // by the table the flag selects.
                    if (ItemLevel >= 370) dungeon = true;
                    else if (ItemLevel >= 355)
                    {
                        if (Quality == ItemQualities.Epic) dungeon = true;
                        else min7 = true;
                    }
                    else if (ItemLevel >= 340)
                    {
                        if (Quality == ItemQualities.Epic) was5 = true;
                        else min7 = true;
                    }
                    else was5 = true;
                }
            }
            //It means it's min7dungeons
            if (min7)
            {
                // min7 is only set at item level 340 or above, so one of these two tables is
                // always chosen.
                if (ItemLevel >= 355)
                {
                    heartLevels = new int[] { 13, 0, 16, 19 };
                    found = true;
                }
                else if (ItemLevel >= 340)
                {
                    heartLevels = new int[] { 9, 0, 12, 15 };
                    found = true;
                }
            }
            else if (dungeon)
            {
                // Bands under 340 build a table but leave found false, so they skip the slot
                // offset below.
                if (ItemLevel >= 385)
                {
                    heartLevels = new int[] { 16, 21, 26, 31 };
                    found = true;
                }
                else if (ItemLevel >= 370)
                {
                    heartLevels = new int[] { 16, 20, 24, 28 };
                    found = true;
                }
                else if (ItemLevel >= 355)
                {
                    heartLevels = new int[] { 16, 19, 22, 25 };
                    found = true;
                }
                else if (ItemLevel >= 340)
                {
                    heartLevels = new int[] { 13, 17, 21, 25 };
                    found = true;
                }
                else if (ItemLevel >= 325)
                {
                    heartLevels = new int[] { 12, 0, 16, 20 };
                }
                else if (ItemLevel >= 310)
                {
                    heartLevels = new int[] { 9, 0, 12, 15 };
                }
                else if (ItemLevel >= 295)
                {
                    heartLevels = new int[] { 5, 0, 7, 9 };
                }
                else
                {
                    heartLevels = new int[] { 3, 0, 5, 7 };
                }
            }
            else if (was5)
            {
                // Only bands of 325 and above set found and get the slot offset.
                if (ItemLevel >= 340)
                {
                    heartLevels = new int[] { 12, 16, 20, 24 };
                    found = true;
                }
                else if (ItemLevel >= 325)
                {
                    heartLevels = new int[] { 12, 0, 16, 20 };
                    found = true;
                }
                else if (ItemLevel >= 310)
                {
                    heartLevels = new int[] { 9, 0, 12, 15 };
                }
                else
                {
                    heartLevels = new int[] { 2, 0, 5, 8 };
                }
            }
            // found is set only for arrays built in this method, so the shoulder +2 and chest +1
            // offsets never alter the stored AzeriteHeartLevels arrays, and 0 entries stay 0. For
            // example, a 372 dungeon shoulder goes from 16, 20, 24, 28 to 18, 22, 26, 30.
            if (found && heartLevels != null)
            {
                for (var i = 0; i < heartLevels.Length; i++)
                {
                    if (heartLevels[i] > 0)
                    {
                        heartLevels[i] += Slot == Slots.Shoulder ? 2 : Slot == Slots.Chest ? 1 : 0;
                    }
                }
            }
            // Concat builds a new array: for example, 18, 22, 26, 30 becomes 0, 18, 22, 26, 30
            // when the first class has five rows.
            if (saved5 && heartLevels != null && heartLevels.Length < 5)
            {
                heartLevels = new int[] { 0 }.Concat(heartLevels).ToArray();
            }
            // Reached when no table applied: the result has one entry per row of the first class's
            // Azerites, numbered 1, 2, 3 and so on.
            if (heartLevels == null)
            {
                heartLevels = new int[Azerites.First().Value.Length];
                for (var i = 0; i < heartLevels.Length; i++)
                {
                    heartLevels[i] = i + 1;
                }
            }
            return heartLevels;
        }

        public override string ToString()
        {
            return UniqueId + " " + ItemLevel + " " + Name;
        }

        /// <summary>
        /// Builds a PascalCase identifier. Punctuation is deleted, whitespace runs become
        /// separators, empty pieces are dropped, and each piece's first letter is upper-cased with
        /// the rest kept. For example, "Band of  the Fire-Lord's" becomes "BandOfTheFireLords". A
        /// null name makes Regex.Replace throw.
        /// </summary>
        public static string ToCodeName(string name)
        {
            string idn = name;
            idn = _codeNameReg.Replace(idn, "");
            idn = _spaceReg.Replace(idn, "_");
            var pts = idn.Split('_');
            return string.Join("", pts.Where(x => !string.IsNullOrEmpty(x)).Select(x => char.ToUpper(x[0]) + x.Substring(1)));
        }

        public Item Clone()
        {
            // MemberwiseClone is shallow, so the arrays, sets, dictionaries and Sources list below
            // are copied to keep edits to the clone away from the original. The ItemSource
            // objects, azerite tables, ProcInfo and GemScaleValues are still shared.
            var clone = (Item)MemberwiseClone();
            clone.BonusIds = BonusIds?.ToArray();
            if (Classes != null)
            {
                clone.Classes = new HashSet<Classes>(Classes);
            }
            if (Races != null)
            {
                clone.Races = new HashSet<Races>(Races);
            }
            clone.Sockets = Sockets?.ToArray();
            if (SocketBonusStats != null)
            {
                clone.SocketBonusStats = new Dictionary<WowStats, int>(SocketBonusStats);
            }
            clone.Sources = Sources?.ToList();
            // Copied without a null check, so Stats must be non-null here.
            clone.Stats = new Dictionary<WowStats, int>(Stats);
            clone.SpecialEffectDescriptions = SpecialEffectDescriptions?.ToArray();
            return clone;
        }
    }
}
