namespace CyvaRa.Wow
{
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using static CyvaRa.Wow.GearConstants;

    /// <summary>
    /// An optimizer strategy designed to reduce the file size of shared strategies.
    /// </summary>
    public class GearingStrategySlim : IOptimizerStrategy, IPolynomialStrategy
    {
        #region Size and bit constants

        // key: type mask (type shifts 0)
        private const int TYPE_WIDTH = 4;

        // key: item (type shifts 1): trinket, enchant
        private const int ITEM_WIDTH = 10;

        private const int ENCH_WIDTH = 20;

        // key: tier, threshold (type shifts 4)
        private const int TALENT_WIDTH = 2;

        private const int TIER_WIDTH = 10;

        private const int THRESHOLD_WIDTH = 3;

        #endregion

        #region Private properties

        /// <summary>
        /// Multiplier for special value data.
        /// </summary>
        private const double DATA_MULT = 1000000;

        #endregion

        #region Optimizer options

        /// <summary>
        /// Version number of this strategy.
        /// </summary>
        public int StrategyVersion { get; set; }

        /// <summary>
        /// Whether or not the display record will be synced for this strategy.
        /// </summary>
        public bool HasDisplayRecord { get; set; }

        /// <summary>
        /// User who generated this strategy.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// App version used to generate this strategy (if <see cref="Method"/>
        /// is <see cref="GearingStrategyTypes.Complex"/>).
        /// </summary>
        public int CodeVersion { get; set; }

        /// <summary>
        /// GUID for this strategy.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Updates <see cref="Id"/> to a newly generated GUID.
        /// </summary>
        /// <remarks>
        /// Custom IDs have the 32-character GUID without dashes and
        /// "__slim" at the end.
        /// </remarks>
        public void SetNewId()
        {
            Id = TrUtil.NewGuid() + "__slim";
        }

        /// <summary>
        /// Checks if an ID matches the custom ID format.
        /// </summary>
        /// <param name="id">ID to check.</param>
        /// <returns>Whether the parameter is a valid custom ID.</returns>
        public static bool IsCustomId(string id)
        {
            return (id?.Length == 38) && Guid.TryParse(id.Substring(0, 32), out _);
        }

        /// <summary>
        /// Name of the strategy.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Description of the strategy.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Sub-spec this strategy is intended for.
        /// </summary>
        public SubSpecs SubSpec { get; set; }

        /// <summary>
        /// Whether or not this strategy uses baller gems and enchants.
        /// </summary>
        public bool IsBaller { get; set; }

        /// <summary>
        /// Whether or not this strategy features "negative" enchants that
        /// don't require baller gear.
        /// </summary>
        public bool IsNeg { get; set; }

        /// <summary>
        /// Whether this strategy is custom or comes from the presets.
        /// </summary>
        public bool IsCustom { get; set; }

        /// <summary>
        /// Whether this is a strategy that uses gear items that cannot be
        /// obtained via drops.
        /// </summary>
        public bool IsImaginary { get; set; }

        /// <summary>
        /// Version of game this strategy is intended for.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Encounter ID this strategy is intended for.
        /// </summary>
        public string Boss { get; set; }

        /// <summary>
        /// APL/Rotation this strategy is intended for.
        /// </summary>
        public string Rotation { get; set; }

        /// <summary>
        /// Difficulty this strategy is intended for.
        /// </summary>
        public Difficulties Difficulty { get; set; }

        /// <summary>
        /// Display text for <see cref="Version"/>.
        /// </summary>
        public string VersionTitle { get; set; }

        /// <summary>
        /// Display text for <see cref="Rotation"/>.
        /// </summary>
        public string RotationTitle { get; set; }

        /// <summary>
        /// Display text for <see cref="Boss"/>.
        /// </summary>
        public string BossTitle { get; set; }
        #endregion

        #region Implementation of GearingStrategySimple

        /// <summary>
        /// Sim Report ID shown on Strategies page.
        /// </summary>
        public string SimReportId { get; set; }

        /// <summary>
        /// Method used to generate the strategy.
        /// </summary>
        public GearingStrategyTypes Method { get; set; }

        /// <summary>
        /// Role this strategy is intended for.
        /// </summary>
        public ClassRoles Role { get; set; }

        /// <summary>
        /// Intercept value for this strategy.
        /// </summary>
        public int Intercept { get; set; }

        /// <summary>
        /// Base value for this strategy.
        /// </summary>
        public double MlBase { get; set; }

        /// <summary>
        /// Items used when building the <see cref="MlBase"/> for this strategy.
        /// </summary>
        public List<MlListItem> MlList { get; set; }

        /// <summary>
        /// Minimum item level allowed for this strategy.
        /// </summary>
        public int MinItemLevel { get; set; }

        /// <summary>
        /// Maximum item level allowed for this strategy.
        /// </summary>
        public int MaxItemLevel { get; set; }

        /// <summary>
        /// Conversion table from NPS to chance of death.
        /// </summary>
        public double[] NpsToDeathChance { get; set; }

        /// <summary>
        /// Another strategy that forms the reference for comparisons.
        /// </summary>
        public GearingStrategySlim SecondaryStrategy { get; set; }

        IOptimizerStrategy IOptimizerStrategy.SecondaryStrategy => SecondaryStrategy;

        /// <summary>
        /// The talents that were scanned for the optimizer.
        /// </summary>
        public string EquippedTalents { get; set; }

        /// <summary>
        /// The azerite powers ranked by the optimizer.
        /// </summary>
        public List<int[]> EquippedAzeritePowers { get; set; }

        /// <summary>
        /// The simple set bonuses represented by codes.
        /// </summary>
        public HashSet<string> EquippedSimpleSetBonuses { get; set; }

        /// <summary>
        /// The main hand enchant to be used for optimization.
        /// </summary>
        public int EquippedMainHandEnchant { get; set; }

        /// <summary>
        /// The off hand enchant to be used for optimization.
        /// </summary>
        public int EquippedOffHandEnchant { get; set; }

        /// <summary>
        /// The special items to be considered.
        /// </summary>
        public List<int[]> EquippedSpecialItems { get; set; }

        /// <summary>
        /// The flat mode for each weight in the strategy.
        /// </summary>
        public Dictionary<string, FlatWeightModes> FlatWeights { get; set; }

        /// <summary>
        /// The azerite powers that give primary and secondary rating as a percent.
        /// </summary>
        public HashSet<int> RatingAzerites { get; set; }

        /// <summary>
        /// The simple set bonuses and trinket bases for this strategy.
        /// </summary>
        public Dictionary<string, double> WeightBases { get; set; }

        /// <summary>
        /// The simple set bonuses and trinket lists for this strategy.
        /// </summary>
        public Dictionary<string, List<MlListItem>> WeightLists { get; set; }

        /// <summary>
        /// The base amount of DPS used for leech.
        /// </summary>
        public double LeechDpsBase { get; set; }

        /// <summary>
        /// The item level threshold for tanks.
        /// </summary>
        public int TankItemLevel { get; set; }

        /// <summary>
        /// The reference scores to use for tanks per difficulty.
        /// </summary>
        public Dictionary<Difficulties, double> TankReferenceScores { get; set; }
        #endregion

        #region New implementation

        /// <summary>
        /// The weights assigned to combat ratings.
        /// </summary>
        public Dictionary<WowStats, int> Weights { get; set; } = new Dictionary<WowStats, int>();

        /// <summary>
        /// The weights after hitting a stat cap.
        /// </summary>
        public Dictionary<WowStats, int> WeightsCapped { get; set; } = new Dictionary<WowStats, int>();

        /// <summary>
        /// The caps associated with the uncapped weights.
        /// </summary>
        public Dictionary<WowStats, int> Caps { get; set; } = new Dictionary<WowStats, int>();

        /// <summary>
        /// Represents a collection of special weight values intended to be serialized
        /// to a compact multi-dimensional array.
        /// </summary>
        [JsonConverter(typeof(SpecialWeightsCollectionJsonConverter))]
        public class SpecialWeightsCollection
        {
            /// <summary>
            /// Use this to look up the offsets in <see cref="Data"/> by the
            /// hash key corresponding to a special weight.
            /// </summary>
            public Dictionary<ulong, int> Map { get; set; }

            /// <summary>
            /// Gem, enchant, and set bonus data.
            /// </summary>
            public long[] Data { get; set; }
        }

        /// <summary>
        /// The special logic associated with talents, set bonuses, gems/enchants,
        /// and on-use/proc effects.
        /// </summary>
        public SpecialWeightsCollection RawSpecials { get; set; }

        /// <summary>
        /// Map from looted item IDs to compact item indexes.
        /// </summary>
        public Dictionary<int, int> ItemIdMap { get; set; }

        /// <summary>
        /// Map from compact item indexes to looted item IDs.
        /// </summary>
        public Dictionary<int, int> ItemIdReverseMap { get; set; }

        /// <summary>
        /// Map from looted spell IDs to compact spell indexes.
        /// </summary>
        public Dictionary<int, int> SpellIdMap { get; set; }

        /// <summary>
        /// Map from compact spell indexes to looted spell IDs.
        /// </summary>
        public Dictionary<int, int> SpellIdReverseMap { get; set; }

        /// <summary>
        /// Gets the value associated with a certain stat, or zero if the
        /// stat is not found.
        /// </summary>
        /// <param name="stat">Stat to look up.</param>
        /// <returns>The value associated with the stat.</returns>
        public int GetWeight(WowStats stat) => Weights.TryGetValue(stat, out int ret) ? ret : 0;

        /// <summary>
        /// Gets the value associated with a certain stat, or zero if the
        /// stat is not found.
        /// </summary>
        /// <param name="stat">Stat to look up.</param>
        /// <returns>The value associated with the stat.</returns>
        public int GetWeightCapped(WowStats stat) => WeightsCapped.TryGetValue(stat, out int ret) ? ret : 0;

        /// <summary>
        /// Gets the cap for a stat, or zero if the stat has no cap.
        /// </summary>
        /// <param name="stat">Stat to look up.</param>
        /// <returns>The value of the cap for the stat.</returns>
        public int GetCap(WowStats stat) => Caps.TryGetValue(stat, out int ret) ? ret : 0;

        /// <summary>
        /// Gets a key part (first value is at offset 0, 4 bits later 4, etc.).
        /// </summary>
        /// <param name="key">Key to get value from.</param>
        /// <param name="offset">Bit offset to read from; advanced by the width.</param>
        /// <param name="width">Size of the part in bits.</param>
        /// <returns>The value at the given index.</returns>
        private int GetKeyPart(ulong key, ref int offset, int width)
        {
            // Builds a mask of width bits starting at offset. For example, offset 4 and width 10
            // gives 0x3FF0.
            ulong mask = 0;
            for (int i = 0; i < width; ++i)
            {
                mask |= 1UL << offset + i;
            }
            // The result is cast to int, so a part must fit in 31 bits. Callers read at most 30.
            int ret = (int)((key & mask) >> offset);
            // offset is advanced so that successive calls read adjacent fields.
            offset += width;
            return ret;
        }

        /// <summary>
        /// Gets the key for given talents.
        /// </summary>
        /// <param name="talents">Talents to generate key for.</param>
        /// <returns>A key identifying the talents.</returns>
        public ulong TalentKey(string talents) => TalentKey(TalentInfo.TalentsToArray(talents));

        /// <summary>
        /// Gets the key for given talents.
        /// </summary>
        /// <param name="talents">Talents to generate key for.</param>
        /// <returns>A key identifying the talents.</returns>
        public ulong TalentKey(int[] talents) => (ulong)SpecialWeightTypes.Talent | TalentKeyInternal(talents) << TYPE_WIDTH;

        /// <summary>
        /// Internal method for assembling talent row data into a distinct key
        /// (before it's shifted to accommodate the type mask).
        /// </summary>
        /// <param name="talents">Talent row data.</param>
        /// <returns>The key representing the talent rows.</returns>
        private ulong TalentKeyInternal(int[] talents)
        {
            ulong ret = 0;
            for (int i = 0; i < talents.Length; ++i)
            {
                // Each talent row takes TALENT_WIDTH (2) bits, so a row value must be 0-3, or it
                // spills into the next row. The shift is done on uint, so only rows whose shifted
                // value fits in 32 bits survive.
                ret |= (uint)talents[i] << i * TALENT_WIDTH;
            }
            return ret;
        }

        /// <summary>
        /// Gets talent row data for some special weight in internal form.
        /// </summary>
        /// <param name="ukey">Key whose talents we want.</param>
        /// <param name="offset">Subsequent offset after we're done (excludes type mask).</param>
        /// <returns>The talent rows.</returns>
        private int[] ParseTalentKeyInternal(ulong ukey, ref int offset)
        {
            // Decoding always reads exactly 7 rows, whatever count was encoded.
            int[] talents = new int[7];
            for (int i = 0; i < talents.Length; ++i)
            {
                talents[i] = GetKeyPart(ukey, ref offset, TALENT_WIDTH);
            }
            return talents;
        }

        /// <summary>
        /// Gets the set bonus key relevant to this version of the strategy.
        /// </summary>
        /// <param name="tier">Set bonus tier.</param>
        /// <param name="threshold">Set bonus threshold.</param>
        /// <returns>The special weight key to use to find this weight.</returns>
        public ulong SetBonusKey(int tier, int threshold)
            => (uint)((int)SpecialWeightTypes.Set | Array.IndexOf(OptimizerSetTiers, tier) << TYPE_WIDTH | threshold << (TYPE_WIDTH + TIER_WIDTH));

        /// <summary>
        /// Parses out components of a set bonus key.
        /// </summary>
        /// <param name="key">Hashtable key for set bonus weight.</param>
        /// <returns>The set bonus tier and threshold.</returns>
        public (int tier, int threshold) ParseSimpleSetKey(object key)
        {
            ulong ukey = (ulong)key;
            int offset = TYPE_WIDTH;
            int tierIndex = GetKeyPart(ukey, ref offset, TIER_WIDTH);
            // The threshold is read with TIER_WIDTH bits. That matches its position, because it
            // was written at TYPE_WIDTH + TIER_WIDTH.
            int threshold = GetKeyPart(ukey, ref offset, TIER_WIDTH);
            // The stored index is mapped back to a tier, so OptimizerSetTiers must keep the same
            // order as when the key was built.
            return (OptimizerSetTiers[tierIndex], threshold);
        }

        /// <summary>
        /// Gets the azerite key relevant to this version of the strategy.
        /// </summary>
        /// <param name="azeriteId">Azerite ID.</param>
        /// <returns>The special weight key to use to find this weight.</returns>
        public ulong AzeriteKey(int azeriteId)
        {
            if (azeriteId < 0)
            {
                throw new ArgumentException("azeriteId must be positive.");
            }
            // Type 4 with the azerite ID from bit 4. Parsing reads only 30 bits back.
            return (ulong)SpecialWeightTypes.Azerite | ((ulong)azeriteId << TYPE_WIDTH);
        }

        /// <summary>
        /// Parses out components of an azerite key, assuming no increments.
        /// </summary>
        /// <param name="key">Hashtable key for azerite weight.</param>
        /// <returns>The Azerite ID.</returns>
        public int ParseSimpleAzeriteKey(object key)
        {
            int offset = TYPE_WIDTH;
            return GetKeyPart((ulong)key, ref offset, 30);
        }

        /// <summary>
        /// Gets the enchant key relevant to this version of the strategy.
        /// </summary>
        /// <param name="mhEnchantId">Main-hand weapon enchant ID.</param>
        /// <param name="ohEnchantId">Off-hand weapon enchant ID.</param>
        /// <returns>The special weight key to use to find this weight.</returns>
        public ulong EnchantKey(int mhEnchantId, int ohEnchantId)
        {
            if (mhEnchantId < 0 || ohEnchantId < 0)
            {
                throw new ArgumentException("enchant IDs must be positive.");
            }
            // max 1048575; use 20 bits for each
            return (ulong)SpecialWeightTypes.Enchant | ((ulong)mhEnchantId << TYPE_WIDTH) | ((ulong)ohEnchantId << (TYPE_WIDTH + ENCH_WIDTH));
        }

        /// <summary>
        /// Parses out components of an enchant key.
        /// </summary>
        /// <param name="key">Hashtable key for the enchant weight.</param>
        /// <returns>The main hand weapon enchant ID and off hand weapon enchant ID.</returns>
        public (int mhEnchantId, int ohEnchantId) ParseEnchantKey(object key)
        {
            ulong ukey = (ulong)key;
            int offset = TYPE_WIDTH;
            int mhEnchantId = GetKeyPart(ukey, ref offset, ENCH_WIDTH);
            int ohEnchantId = GetKeyPart(ukey, ref offset, ENCH_WIDTH);
            return (mhEnchantId, ohEnchantId);
        }

        /// <summary>
        /// Gets the trinket key relevant to this version of the strategy.
        /// </summary>
        /// <param name="itemId">Item ID.</param>
        /// <returns>The special weight key to use to find this weight.</returns>
        public ulong TrinketKey(int itemId) => (uint)((int)SpecialWeightTypes.Trinket | (ItemIdMap[itemId] << TYPE_WIDTH));

        /// <summary>
        /// Parses out components of a trinket key.
        /// </summary>
        /// <param name="key">Hashtable key for trinket weight.</param>
        /// <returns>The value stored in the key.</returns>
        public int ParseTrinketKey(object key)
        {
            int offset = TYPE_WIDTH;
            // This returns the compact index stored in the key, not an item ID.
            return GetKeyPart((ulong)key, ref offset, 30);
        }

        /// <summary>
        /// Gets the trinket combo key relevant to this version of the strategy.
        /// </summary>
        /// <param name="itemIds">Item IDs.</param>
        /// <returns>The special weight key to use to find this weight.</returns>
        public ulong TrinketComboKey(IEnumerable<int> itemIds)
        {
            // Two ITEM_WIDTH (10-bit) slots follow the type bits. Index 0 is never assigned, so a
            // 0 slot means the slot is empty.
            if (itemIds.Count() > 2)
            {
                throw new ArgumentException("Trinket combo keys can have at most two items right now.");
            }
            ulong ret = (ulong)SpecialWeightTypes.TrinketCombo;
            int offset = TYPE_WIDTH;
            // IDs are ordered so the same pair always produces the same key, whatever order the
            // caller gives.
            foreach (int itemId in itemIds.InOrder())
            {
                ret |= (ulong)ItemIdMap[itemId] << offset;
                offset += ITEM_WIDTH;
            }
            return ret;
        }

        /// <summary>
        /// Parses out components of a trinket combo key.
        /// </summary>
        /// <param name="key">Hashtable key for trinket combo weight.</param>
        /// <returns>The item IDs in ascending order.</returns>
        public List<int> ParseTrinketComboKey(object key)
        {
            List<int> ret = new List<int>();
            ulong ukey = (ulong)key;
            int offset = TYPE_WIDTH;
            int itemIndex = GetKeyPart(ukey, ref offset, ITEM_WIDTH);
            // Index 0 marks an unused slot, because BuildSpecialWeights numbers indexes from 1.
            if (itemIndex != 0)
            {
                ret.Add(ItemIdReverseMap[itemIndex]);
            }
            itemIndex = GetKeyPart(ukey, ref offset, ITEM_WIDTH);
            if (itemIndex != 0)
            {
                ret.Add(ItemIdReverseMap[itemIndex]);
            }
            return ret;
        }

        /// <summary>
        /// Gets the azerite combo key relevant to this version of the strategy.
        /// </summary>
        /// <param name="azeriteIds">Azerite IDs.</param>
        /// <returns>The special weight key to use to find this weight.</returns>
        public ulong AzeriteComboKey(IEnumerable<int> azeriteIds)
        {
            // Six 10-bit slots plus the 4 type bits use 64 bits. Each spell index must be below
            // 1024.
            if (azeriteIds.Count() > 6)
            {
                throw new ArgumentException("Azerite combo keys can have at most six spells right now.");
            }
            ulong ret = (ulong)SpecialWeightTypes.AzeriteCombo;
            int offset = TYPE_WIDTH;
            foreach (int spellId in azeriteIds.InOrder())
            {
                ret |= (ulong)SpellIdMap[spellId] << offset;
                offset += ITEM_WIDTH;
            }
            return ret;
        }

        /// <summary>
        /// Parses out components of an azerite combo key.
        /// </summary>
        /// <param name="key">Hashtable key for azerite combo weight.</param>
        /// <returns>The list of azerite powers</returns>
        public List<int> ParseAzeriteComboKey(object key)
        {
            List<int> ret = new List<int>();
            ulong ukey = (ulong)key;
            int offset = TYPE_WIDTH;
            for (int i = 0; i < 6; i++)
            {
                int spellIndex = GetKeyPart(ukey, ref offset, ITEM_WIDTH);
                if (spellIndex == 0)
                {
                    // The first empty (0) slot ends the list, so slots are filled from the front.
                    break;
                }
                ret.Add(SpellIdReverseMap[spellIndex]);
            }
            return ret;
        }

        /// <summary>
        /// Returns the special weight assigned to the matching key in
        /// <see cref="RawSpecials"/>, or null if not found.
        /// </summary>
        /// <param name="key">The key for the weight in <see cref="RawSpecials"/>.</param>
        /// <param name="ilvl">Item level to use (0 uses the first point's value).</param>
        /// <returns>The special weight value assigned to the item/enchant/set/talent,
        /// or null if the potential special weight isn't found.</returns>
        private SpecialWeightValue SpecialWeight(ulong key, int ilvl = 0)
        {
            // A missing key returns null, and the Get*Weight callers then return null without
            // setting FlatMode.
            if (!RawSpecials.Map.TryGetValue(key, out int offset))
            {
                return null;
            }
            int pos = 0;
            SpecialWeightValue weight = new SpecialWeightValue
            {
                Key = key,
                Type = (SpecialWeightTypes)GetKeyPart(key, ref pos, TYPE_WIDTH),
                Mode = (SpecialWeightModes)(int)RawSpecials.Data[offset++]
            };
            if (weight.Mode == SpecialWeightModes.Stats)
            {
                // Bit j of the mask selects WowConstants.StatsOrdered[j], so the order of that
                // array is part of the stored format.
                long mask = RawSpecials.Data[offset++];
                weight.Stats = new List<WowStats>();
                for (int j = 0; j < WowConstants.StatsOrdered.Length; ++j)
                {
                    long v = 1L << j;
                    if ((mask & v) == v)
                    {
                        weight.Stats.Add(WowConstants.StatsOrdered[j]);
                    }
                }
            }
            // Layout of one entry in Data, starting at the mapped offset: mode, then a stat
            // bitmask only when the mode is Stats, then the point count, then that many (item
            // level, value) pairs. Values are stored scaled by DATA_MULT, so 1500000 reads back as
            // 1.5.
            int points = (int)RawSpecials.Data[offset++];
            if (ilvl == 0 || points == 1)
            {
                // When ilvl is 0, or there is only one point, the item level is skipped and the
                // first point's value is used. A count of zero would still read one pair here.
                ++offset;
                weight.Value = RawSpecials.Data[offset] / DATA_MULT;
            }
            else
            {
                // Points are read in the order they were written. The interpolation below assumes
                // they are in ascending item level.
                int lastIlvl = 0;
                double lastValue = 0;
                for (int i = 0; i < points; ++i)
                {
                    int thisIlvl = (int)RawSpecials.Data[offset++];
                    double value = RawSpecials.Data[offset++] / DATA_MULT;
                    if (thisIlvl == ilvl)
                    {
                        weight.Value = value;
                        break;
                    }
                    else if (thisIlvl < ilvl)
                    {
                        // ilvl is above every point, so the line through the first and last points
                        // is extended. With points (300, 1.0) and (400, 2.0), ilvl 420 gives slope
                        // 0.01 and a value of 2.2.
                        if (i == points - 1)
                        {
                            // offset has moved past all points*2 stored values, so stepping back
                            // that far lands on the first point's item level.
                            int valueOffset = offset - points * 2;
                            int lastIlvl2 = (int)RawSpecials.Data[valueOffset++];
                            double lastValue2 = RawSpecials.Data[valueOffset] / DATA_MULT;
                            // A single point never reaches here, because points == 1 takes the
                            // branch above, so lastIlvl2 differs from thisIlvl as long as item
                            // levels are distinct.
                            double slope = (lastValue2 - value) / (lastIlvl2 - thisIlvl);
                            double intercept = lastValue2 - (slope * lastIlvl2);
                            weight.Value = (slope * ilvl) + intercept;
                        }
                    }
                    else if (thisIlvl > ilvl)
                    {
                        // ilvl is below the first point, so the line through the first and last
                        // points is extended downward. offset sits just after the first pair, and
                        // (points - 2) * 2 more reaches the last pair.
                        if (i == 0)
                        {
                            int valueOffset = offset + (points - 2) * 2;
                            int lastIlvl2 = (int)RawSpecials.Data[valueOffset++];
                            double lastValue2 = RawSpecials.Data[valueOffset] / DATA_MULT;
                            double slope = (lastValue2 - value) / (lastIlvl2 - thisIlvl);
                            double intercept = lastValue2 - (slope * lastIlvl2);
                            weight.Value = (slope * ilvl) + intercept;
                        }
                        else
                        {
                            // ilvl lies between the previous point and this one, so the value is
                            // interpolated linearly. With points (300, 1.0) and (400, 2.0), ilvl
                            // 350 gives 1.5.
                            double proportion = (double)(ilvl - lastIlvl) / (thisIlvl - lastIlvl);
                            weight.Value = lastValue + proportion * (value - lastValue);
                        }
                        break;
                    }
                    lastIlvl = thisIlvl;
                    lastValue = value;
                }
            }
            // Deficit values are capped at 1.0 and all other modes are floored at 0.0, so
            // extrapolation cannot push a value past those bounds.
            weight.Value = weight.Mode == SpecialWeightModes.Deficit
                ? Math.Min(weight.Value, 1.0)
                : Math.Max(weight.Value, 0.0);

            return weight;
        }

        /// <summary>
        /// Reads a special weight in the legacy format from the data array.
        /// </summary>
        /// <param name="pos">Position in the data array.</param>
        /// <returns>The legacy special weight stored at the position.</returns>
        private GearingStrategySimple.SpecialWeightV3 OldSpecialWeight(int pos)
        {
            GearingStrategySimple.SpecialWeightV3 weight = new GearingStrategySimple.SpecialWeightV3();
            SpecialWeightModes mode = (SpecialWeightModes)(int)RawSpecials.Data[pos++];

            if (mode == SpecialWeightModes.Stats)
            {
                long mask = RawSpecials.Data[pos++];
                weight.Stats = new HashSet<WowStats>();
                for (int j = 0; j < WowConstants.StatsOrdered.Length; ++j)
                {
                    long v = 1L << j;
                    if ((mask & v) == v)
                    {
                        weight.Stats.Add(WowConstants.StatsOrdered[j]);
                    }
                }
            }
            else if (mode == SpecialWeightModes.Deficit)
            {
                weight.IsDeficit = true;
            }
            else
            {
                if (mode == SpecialWeightModes.AdditiveMultiplier)
                {
                    weight.IsNonStacking = true;
                }

                if (mode == SpecialWeightModes.AdditiveMultiplier
                    || mode == SpecialWeightModes.Multiplier)
                {
                    weight.IsMultiplier = true;
                }
            }

            int points = (int)RawSpecials.Data[pos++];

            weight.Points = new List<GearingStrategySimple.SpecialWeightPointV3>(points);
            for (int i = 0; i < points; ++i)
            {
                weight.Points.Add(new GearingStrategySimple.SpecialWeightPointV3
                {
                    ItemLevel = (int)RawSpecials.Data[pos++],
                    Value = RawSpecials.Data[pos++] / DATA_MULT
                });
            }
            return weight;
        }

        /// <summary>
        /// Gets the individual weight for a particular set bonus, or null if it's not in the strategy.
        /// </summary>
        /// <param name="tier">Set bonus tier.</param>
        /// <param name="threshold">Set bonus threshold.</param>
        /// <returns>A special weight value for the set bonus.</returns>
        public SpecialWeightValue GetSimpleSetWeight(int tier, int threshold)
        {
            SpecialWeightValue val = SpecialWeight(SetBonusKey(tier, threshold));
            // The flat mode is looked up with the legacy string key, not the packed key.
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(GearingStrategySimple.SetBonusKey(tier, threshold), out FlatWeightModes flatMode))
            {
                val.FlatMode = flatMode;
            }
            return val;
        }

        /// <summary>
        /// Gets the individual weight for a particular azerite power, or null if it's not in the strategy.
        /// </summary>
        /// <param name="azeriteId">Azerite ID.</param>
        /// <param name="ilvl">Item level.</param>
        /// <returns>A special weight value for the azerite power.</returns>
        public SpecialWeightValue GetSimpleAzeriteWeight(int azeriteId, int ilvl)
        {
            SpecialWeightValue val = SpecialWeight(AzeriteKey(azeriteId), ilvl);
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(GearingStrategySimple.AzeriteKey(azeriteId), out FlatWeightModes flatMode))
            {
                val.FlatMode = flatMode;
            }
            return val;
        }

        /// <summary>
        /// Gets the weight for given azerite combo, or null if the combo isn't in the strategy,
        /// including if any of its constituent spells are unknown.
        /// </summary>
        /// <param name="azeriteIds">Azerite IDs.</param>
        /// <returns>A special weight value for the azerite combo.</returns>
        public SpecialWeightValue GetAzeriteComboWeight(IEnumerable<int> azeriteIds)
        {
            // An unknown ID would throw in AzeriteComboKey, so this returns null before building
            // the key.
            if (azeriteIds != null && azeriteIds.Any(x => !SpellIdMap.ContainsKey(x)))
            {
                return null;
            }
            return SpecialWeight(AzeriteComboKey(azeriteIds));
        }

        /// <summary>
        /// Gets the individual weight for the specified enchants, or null if it's not in the strategy.
        /// </summary>
        /// <param name="mhEnchantId">MH enchant ID.</param>
        /// <param name="ohEnchantId">OH enchant ID.</param>
        /// <returns>A special weight value for the weapon enchants.</returns>
        public SpecialWeightValue GetEnchantWeight(int mhEnchantId, int ohEnchantId)
        {
            SpecialWeightValue val = SpecialWeight(EnchantKey(mhEnchantId, ohEnchantId));
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(GearingStrategySimple.EnchantKey(mhEnchantId, ohEnchantId), out FlatWeightModes flatMode))
            {
                val.FlatMode = flatMode;
            }
            return val;
        }

        /// <summary>
        /// Gets the individual weight for a particular trinket, or null if it cannot be equipped.
        /// </summary>
        /// <param name="itemId">Item ID.</param>
        /// <param name="ilvl">Item level.</param>
        /// <returns>A special weight value for the trinket.</returns>
        public SpecialWeightValue GetTrinketWeight(int itemId, int ilvl)
        {
            // This check comes first because TrinketKey indexes ItemIdMap directly.
            if (!ItemIdMap.ContainsKey(itemId))
            {
                return null;
            }
            SpecialWeightValue val = SpecialWeight(TrinketKey(itemId), ilvl);
            if (val != null && FlatWeights != null && FlatWeights.TryGetValue(GearingStrategySimple.TrinketKey(itemId), out FlatWeightModes flatMode))
            {
                val.FlatMode = flatMode;
            }
            return val;
        }

        /// <summary>
        /// Gets the weight for given trinket combo, or null if the combo isn't in the
        /// strategy, including if any of its constituent trinket IDs are unknown.
        /// </summary>
        /// <param name="itemIds">Trinket IDs.</param>
        /// <returns>A special weight value for the trinket combo.</returns>
        public SpecialWeightValue GetTrinketComboWeight(IEnumerable<int> itemIds)
        {
            if (itemIds != null && itemIds.Any(x => !ItemIdMap.ContainsKey(x)))
            {
                return null;
            }
            return SpecialWeight(TrinketComboKey(itemIds));
        }

        /// <summary>
        /// Returns a bit mask (as a ulong) representing the four LSB of a ulong.
        /// </summary>
        /// <returns>The LSB mask.</returns>
        private ulong TypeMask()
        {
            ulong ret = 0;
            for (int i = 0; i < TYPE_WIDTH; ++i)
            {
                // This is a 4-bit mask (0xF) that isolates the type field of a key.
                ret |= 1U << i;
            }
            return ret;
        }

        /// <summary>
        /// Lists all weights for special items in the strategy, with item levels (ilvls) set.
        /// </summary>
        /// <param name="ilvl">Item level to use for weights.</param>
        /// <param name="types">Types of weights to return.</param>
        /// <returns>A list of all weights for special items in the strategy.</returns>
        public IEnumerable<SpecialWeightValue> ListWeights(int ilvl, params SpecialWeightTypes[] types)
        {
            ulong typeMask = TypeMask();
            // Keys are sorted so that entries come out in a stable order, grouped by type and then
            // by the packed fields.
            foreach (KeyValuePair<ulong, int> kv in RawSpecials.Map.OrderBy(x => x.Key))
            {
                SpecialWeightTypes type = (SpecialWeightTypes)(int)(kv.Key & typeMask);
                if (!types.Contains(type))
                {
                    continue;
                }
                yield return SpecialWeight(kv.Key, ilvl);
            }
        }

        /// <summary>
        /// Returns true if some special item weight is of the given type.
        /// </summary>
        /// <param name="type">Type to check for.</param>
        /// <returns>Whether any weight is of the given type.</returns>
        public bool HasWeightOfType(SpecialWeightTypes type)
        {
            ulong typeMask = TypeMask();
            foreach (ulong key in RawSpecials.Map.Keys)
            {
                if ((key & typeMask) == (ulong)type)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compile weights into this object given a dictionary of special weights from a simple strategy.
        /// </summary>
        /// <param name="specialWeights">Special weights to include.</param>
        public void BuildSpecialWeights(Dictionary<string, GearingStrategySimple.SpecialWeightV3> specialWeights)
        {
            // Sort keys and create a list of longs
            // Create map from hash => location of special weight data
            IOrderedEnumerable<KeyValuePair<string, GearingStrategySimple.SpecialWeightV3>> sortedWeights = specialWeights.OrderBy(x => x.Key);
            // This instance is used only to parse the legacy string keys.
            GearingStrategySimple simple = new GearingStrategySimple();
            ItemIdMap = new Dictionary<int, int>();
            ItemIdReverseMap = new Dictionary<int, int>();
            int nextItemId = 1;
            SpellIdMap = new Dictionary<int, int>();
            SpellIdReverseMap = new Dictionary<int, int>();
            int nextSpellId = 1;

            // Update item and spell maps
            foreach (KeyValuePair<string, GearingStrategySimple.SpecialWeightV3> kv in sortedWeights)
            {
                IEnumerable<int> itemIds = null;
                IEnumerable<int> spellIds = null;
                // Every key must be at least 3 characters, or Substring throws.
                switch (kv.Key.Substring(0, 3))
                {
                    case "trk":
                        itemIds = new int[] { simple.ParseTrinketKey(kv.Key) };
                        break;
                    case "tin":
                        itemIds = simple.ParseTrinketComboKey(kv.Key);
                        break;
                    case "ain":
                        spellIds = simple.ParseAzeriteComboKey(kv.Key);
                        break;
                    default:
                        continue;
                }

                if (itemIds != null)
                {
                    foreach (int itemId in itemIds)
                    {
                        if (!ItemIdMap.ContainsKey(itemId))
                        {
                            // Indexes start at 1 so that 0 can mark an empty combo slot.
                            ItemIdMap[itemId] = nextItemId;
                            ItemIdReverseMap[nextItemId] = itemId;
                            ++nextItemId;
                        }
                    }
                }

                if (spellIds != null)
                {
                    foreach (int spellId in spellIds)
                    {
                        if (!SpellIdMap.ContainsKey(spellId))
                        {
                            SpellIdMap[spellId] = nextSpellId;
                            SpellIdReverseMap[nextSpellId] = spellId;
                            ++nextSpellId;
                        }
                    }
                }
            }

            Dictionary<ulong, int> map = new Dictionary<ulong, int>();
            List<long> data = new List<long>();
            int pos = 0;
            foreach (KeyValuePair<string, GearingStrategySimple.SpecialWeightV3> kv in sortedWeights)
            {
                ulong key;
                switch (kv.Key.Substring(0, 3))
                {
                    case "tal":
                        key = TalentKey(kv.Key.Substring(3));
                        break;
                    case "set":
                        var (tier, thresh) = simple.ParseSimpleSetKey(kv.Key);
                        key = SetBonusKey(tier, thresh);
                        break;
                    case "azt":
                        key = AzeriteKey(simple.ParseSimpleAzeriteKey(kv.Key));
                        break;
                    case "ent":
                        var (mh, oh) = simple.ParseEnchantKey(kv.Key);
                        key = EnchantKey(mh, oh);
                        break;
                    case "trk":
                        key = TrinketKey(simple.ParseTrinketKey(kv.Key));
                        break;
                    case "tin":
                        key = TrinketComboKey(simple.ParseTrinketComboKey(kv.Key));
                        break;
                    case "ain":
                        key = AzeriteComboKey(simple.ParseAzeriteComboKey(kv.Key));
                        break;
                    default:
                        throw new NotSupportedException($"Unsupported special weight key: {kv.Key}");
                }

                // pos counts every long added to data, so it always equals data.Count and points
                // at the start of this entry. If two string keys pack to the same key, the later
                // entry wins the map slot, but its data is still appended.
                map[key] = pos;

                GearingStrategySimple.SpecialWeightV3 weight = kv.Value;
                SpecialWeightModes mode = GearingStrategySimple.ConvertMode(weight);
                data.Add((int)mode);
                ++pos;
                if (mode == SpecialWeightModes.Stats)
                {
                    long mask = 0;
                    foreach (WowStats stat in weight.Stats)
                    {
                        mask |= 1L << Array.IndexOf(WowConstants.StatsOrdered, stat);
                    }
                    data.Add(mask);
                    ++pos;
                }
                data.Add(weight.Points.Count);
                ++pos;
                foreach (GearingStrategySimple.SpecialWeightPointV3 point in weight.Points)
                {
                    data.Add(point.ItemLevel);
                    // Values are rounded to millionths, so any precision below 1e-6 is lost.
                    data.Add(Convert.ToInt64(point.GetValue() * DATA_MULT));
                    pos += 2;
                }
            }

            RawSpecials = new SpecialWeightsCollection
            {
                Map = map,
                Data = data.ToArray()
            };
        }

        /// <summary>
        /// Converts back to the legacy dictionary of special weights.
        /// </summary>
        /// <returns>The special weights object that can be passed to
        /// <see cref="BuildSpecialWeights(Dictionary{string, GearingStrategySimple.SpecialWeightV3})"/>.
        /// </returns>
        public Dictionary<string, GearingStrategySimple.SpecialWeightV3> ConvertSpecialWeights()
        {
            Dictionary<string, GearingStrategySimple.SpecialWeightV3> ret = new Dictionary<string, GearingStrategySimple.SpecialWeightV3>();

            // A null or empty table gives an empty dictionary instead of throwing.
            if ((RawSpecials?.Map?.Count ?? 0) == 0)
            {
                return ret;
            }

            ulong typeMask = TypeMask();
            foreach (KeyValuePair<ulong, int> kv in RawSpecials.Map)
            {
                SpecialWeightTypes type = (SpecialWeightTypes)(int)(kv.Key & typeMask);
                string key;
                switch (type)
                {
                    case SpecialWeightTypes.Talent:
                        int offset = TYPE_WIDTH;
                        key = GearingStrategySimple.TalentKey(ParseTalentKeyInternal(kv.Key, ref offset));
                        break;
                    case SpecialWeightTypes.Set:
                        var (tier, thresh) = ParseSimpleSetKey(kv.Key);
                        key = GearingStrategySimple.SetBonusKey(tier, thresh);
                        break;
                    case SpecialWeightTypes.Azerite:
                        key = GearingStrategySimple.AzeriteKey(ParseSimpleAzeriteKey(kv.Key));
                        break;
                    case SpecialWeightTypes.Enchant:
                        var (mh, oh) = ParseEnchantKey(kv.Key);
                        key = GearingStrategySimple.EnchantKey(mh, oh);
                        break;
                    case SpecialWeightTypes.Trinket:
                        key = GearingStrategySimple.TrinketKey(ItemIdReverseMap[ParseTrinketKey(kv.Key)]);
                        break;
                    case SpecialWeightTypes.TrinketCombo:
                        key = GearingStrategySimple.TrinketComboKey(ParseTrinketComboKey(kv.Key));
                        break;
                    case SpecialWeightTypes.AzeriteCombo:
                        key = GearingStrategySimple.AzeriteComboKey(ParseAzeriteComboKey(kv.Key));
                        break;
                    default:
                        throw new NotSupportedException($"Unsupported special weight type: {type}");
                }
                // kv.Value is the offset where this entry's mode is stored.
                ret[key] = OldSpecialWeight(kv.Value);
            }

            return ret;
        }

        /// <summary>
        /// Validates that the options made to this strategy are valid.
        /// If they are, the strategy properties are also updated to respond
        /// to missing parameters.
        /// </summary>
        public void Validate()
        {
            // 0 means unset, so defaults are filled in before the checks.
            if (MinItemLevel == 0)
            {
                MinItemLevel = 315;
            }
            if (MaxItemLevel == 0)
            {
                MaxItemLevel = 425;
            }
            // These stats are always removed from all three tables before validation.
            Weights.Remove(WowStats.PvpPower);
            Weights.Remove(WowStats.PvpResilience);
            Weights.Remove(WowStats.Spirit);
            Weights.Remove(WowStats.Multistrike);
            WeightsCapped.Remove(WowStats.PvpPower);
            WeightsCapped.Remove(WowStats.PvpResilience);
            WeightsCapped.Remove(WowStats.Spirit);
            WeightsCapped.Remove(WowStats.Multistrike);
            Caps.Remove(WowStats.PvpPower);
            Caps.Remove(WowStats.PvpResilience);
            Caps.Remove(WowStats.Spirit);
            Caps.Remove(WowStats.Multistrike);
            // Weights are stored as hundredths, so 9999 is 99.99.
            if (Weights.Any(x => x.Value > 9999 || x.Value < 0))
            {
                throw new InvalidWeightsException("All weights must be between 0 and 99.99.");
            }
            foreach (KeyValuePair<WowStats, int> kv in Weights)
            {
                // A missing capped weight counts as 0, which passes this check.
                WeightsCapped.TryGetValue(kv.Key, out int cappedVal);
                if (cappedVal > kv.Value)
                {
                    throw new InvalidWeightsException(
                        $"The capped weight for {kv.Key.ToDisplayText()} cannot be higher than the normal weight.");
                }
            }
            if (Caps.Count > 2)
            {
                throw new InvalidWeightsException("There are too many caps: the optimizer only allows up to two caps.");
            }
            if (Caps.Any(x => x.Value <= 0))
            {
                throw new InvalidWeightsException("Caps must be greater than zero.");
            }
            if (Caps.Any(x => !WeightsCapped.ContainsKey(x.Key) || WeightsCapped[x.Key] <= 0))
            {
                throw new InvalidWeightsException("The capped weight for a stat must be greater than zero.");
            }
        }

        #endregion

        /// <summary>
        /// A JSON converter for application to <see cref="SpecialWeightsCollection"/>,
        /// which concisely serializes a strategy's special weights table.
        /// </summary>
        public class SpecialWeightsCollectionJsonConverter : JsonConverter
        {
            /// <summary>
            /// Indicates that this object can be converted.
            /// </summary>
            /// <param name="objectType">Type being considered.</param>
            /// <returns>Whether the type being considered is
            /// <see cref="SpecialWeightsCollection"/> or not.</returns>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(SpecialWeightsCollection);
            }

            /// <summary>
            /// Reads the <see cref="SpecialWeightsCollection"/>
            /// in the format of nested arrays:
            /// map entries, then data, with length preceding each array.
            /// The map keys are read as strings.
            /// </summary>
            /// <param name="reader">Reader object to read from.</param>
            /// <param name="objectType">Type that will be read into (not used).</param>
            /// <param name="existingValue">Value that will be replaced (not used).</param>
            /// <param name="serializer">Serializer that's trying to read (not used).</param>
            /// <returns>The collection that was read.</returns>
            public override object ReadJson(
                JsonReader reader,
                Type objectType,
                object existingValue,
                JsonSerializer serializer)
            {
                if (reader.TokenType != JsonToken.StartArray)
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection needs to start as an array.");
                }
                SpecialWeightsCollection val = new SpecialWeightsCollection();
                reader.Read();
                if (reader.TokenType != JsonToken.StartArray)
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection map needs to start as an array.");
                }
                reader.Read();
                // The first element of each inner array is its count. It is checked against the
                // entries that were actually read.
                long mapCount = (long)reader.Value;
                val.Map = new Dictionary<ulong, int>();
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                    {
                        break;
                    }
                    // Keys are written as strings (see WriteJson). This keeps 64-bit values exact
                    // when read by JSON parsers that store numbers as doubles.
                    ulong key = ulong.Parse((string)reader.Value);
                    reader.Read();
                    val.Map[key] = (int)(long)reader.Value;
                }
                if (val.Map.Count != mapCount)
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection map length does not match its entries.");
                }
                reader.Read();
                if (reader.TokenType != JsonToken.StartArray)
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection data needs to start as an array.");
                }
                reader.Read();
                long dataCount = (long)reader.Value;
                List<long> data = new List<long>();
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.EndArray)
                    {
                        break;
                    }
                    data.Add((long)reader.Value);
                }
                if (data.Count != dataCount)
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection data length does not match its entries.");
                }
                val.Data = data.ToArray();
                // Each offset must fall inside Data. Only the starting position is checked, not
                // the whole entry.
                if (val.Map.Values.Any(x => x < 0 || x >= val.Data.Length))
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection map refers to a position outside the data.");
                }
                reader.Read();
                if (reader.TokenType != JsonToken.EndArray)
                {
                    throw new JsonSerializationException(
                        "SpecialWeightsCollection did not end with an end array token.");
                }
                return val;
            }

            /// <summary>
            /// Writes the <see cref="SpecialWeightsCollection"/>
            /// in the format of nested arrays:
            /// map entries, then data, with length preceding each array.
            /// The map keys are written as strings.
            /// </summary>
            /// <param name="writer">Writer object to write to.</param>
            /// <param name="value">Value to entirely write out.</param>
            /// <param name="serializer">Serializer that's trying to write (not used).</param>
            public override void WriteJson(
                JsonWriter writer,
                object value,
                JsonSerializer serializer)
            {
                SpecialWeightsCollection val = (SpecialWeightsCollection)value;
                writer.WriteStartArray();
                writer.WriteStartArray();
                // Format: [[mapCount, "key", offset, ...], [dataCount, value, ...]].
                writer.WriteValue(val.Map.Count);
                foreach (KeyValuePair<ulong, int> kv in val.Map)
                {
                    writer.WriteValue(kv.Key.ToString());
                    writer.WriteValue(kv.Value);
                }
                writer.WriteEndArray();
                writer.WriteStartArray();
                writer.WriteValue(val.Data.Length);
                for (int i = 0; i < val.Data.Length; ++i)
                {
                    writer.WriteValue(val.Data[i]);
                }
                writer.WriteEndArray();
                writer.WriteEndArray();
            }
        }
    }
}
