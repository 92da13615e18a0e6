/*
 * Captures one simulation run as a flat record of its settings, character build, gear, Azerite
 * traits, stats and results, and turns it into and out of a comma-separated line. The constructor
 * pulls values from the run parameters, the full character and the SimResult. ToCsv writes the
 * values in a fixed order, CsvHeader names the same columns in the same order, and FromCsv reads a
 * line back by walking that order with one running index. The stat and set columns vary by
 * SubSpec, so the header, a line and its parse must all be built for the same spec. GetResponse
 * and its two siblings pick the headline metric for that spec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Data
{
    public class SimDataPoint
    {
        /// <summary>
        /// Azerite slots form three blocks of five, at offsets 0, 5 and 10, and the constructor
        /// chooses the block per item slot. These two constants set the array sizes and the 30
        /// Azerite CSV columns, which are an id and an item level for each of the 15 slots.
        /// </summary>
        public const int NUM_AZERITES = 15;
        public const int NUM_AZT_PER_ITEM = 5;
        public int FightLengthSec { get; set; }
        public double FightVaryPercent { get; set; }
        public double NpcDamageMultiplier { get; set; }
        public int AllyItemLevel { get; set; }
        public string Version { get; set; }
        public string Rotation { get; set; }
        public RotationLevels RotationLevel { get; set; }
        public string Boss { get; set; }
        public SubSpecs SubSpec { get; set; }
        public int Level { get; set; }
        public Races Race { get; set; }
        /// <summary>
        /// Read and written as exactly seven columns, so ToCsv needs at least seven entries here.
        /// </summary>
        public int[] Talents { get; set; }
        /// <summary>
        /// Keyed by set id and filled from SetCounts(true). Only ids from InterestingSetIdsBySpec
        /// reach the CSV, and an id missing from this map is written as 0.
        /// </summary>
        public Dictionary<int, int> SetBonuses { get; set; }
        public int MainHandEnchant { get; set; }
        public int OffHandEnchant { get; set; }
        /// <summary>
        /// Holds a trait id per Azerite slot, or 0 where the slot is empty; AzeriteItemLevels
        /// holds, index for index, the item level of the piece that supplied each trait.
        /// </summary>
        public int[] Azerites { get; set; }
        public int[] AzeriteItemLevels { get; set; }
        /// <summary>
        /// Has an entry for every slot in GearConstants.SlotsOrdered; an empty slot holds "0" with
        /// item level 0.
        /// </summary>
        public Dictionary<Slots, String> Items { get; set; }
        public Dictionary<Slots, int> ItemLevels { get; set; }
        public Dictionary<WowStats, double> GearStats { get; set; }
        /// <summary>
        /// Holds player stat values from the result for secondary and minor stats only; these are
        /// written as the Percent columns of the CSV.
        /// </summary>
        public Dictionary<WowStats, double> SecondaryStats { get; set; }
        public double Dps { get; set; }
        public double DpsError { get; set; }
        public double DpsDev { get; set; }
        public double Hps { get; set; }
        public double HpsError { get; set; }
        public double HpsDev { get; set; }
        public double Nps { get; set; }
        public double NpsError { get; set; }
        public double NpsDev { get; set; }
        public double Tmi { get; set; }
        public double TmiError { get; set; }
        public double TmiDev { get; set; }
        /// <summary>
        /// These three values are written under the Negation columns of the header.
        /// </summary>
        public double RawNps { get; set; }
        public double RawNpsError { get; set; }
        public double RawNpsDev { get; set; }
        public double DeathChance { get; set; }
        public double Hrps { get; set; }
        public double AllyDeaths { get; set; }
        public double ExtraValue1 { get; set; }
        public double ExtraValue2 { get; set; }
        public double ExtraValue3 { get; set; }
        public double ExtraValue4 { get; set; }
        public double ExtraValue5 { get; set; }
        public bool IsReference { get; set; }
        public int ItemLevel { get; set; }
        public String ReportId { get; set; }
        public int BatchIndex { get; set; }
        /// <summary>
        /// Hold the values of the first three rotation parameter overrides in ascending key order,
        /// and stay 0 when there are fewer overrides.
        /// </summary>
        public double Parameter1 { get; set; }
        public double Parameter2 { get; set; }
        public double Parameter3 { get; set; }
        public bool LustEarly { get; set; } 
        public bool LustLate { get; set; }
        public int Iterations { get; set; }

        public SimDataPoint()
        { 

        }
        /// <summary>
        /// Builds the record from a finished run. charComplete.Items is indexed without a check for
        /// every slot whose profile item has a UniqueId other than "0", so it must hold those
        /// slots. An omitted reportId stays null, which ToCsv writes as an empty field.
        /// </summary>
        public SimDataPoint(CharacterComplete charComplete, WowSimulatorParameters parameters, SimResult result, string reportId = null)
        {
            ReportId = reportId;
            BatchIndex = parameters.BatchIndex;
            IsReference = parameters.IsReference;
            Version = parameters.Version;
            Rotation = parameters.Rotation;
            RotationLevel = parameters.RotationLevel;
            Boss = parameters.Boss;
            FightLengthSec = parameters.FightLengthSec;
            FightVaryPercent = parameters.FightVaryPercent;
            NpcDamageMultiplier = parameters.NpcDamageMultiplier;
            AllyItemLevel = parameters.AllyItemLevel;
            // The Bloodlust timing flags and the iteration count come from the result, not from
            // the parameters.
            LustEarly = result.BloodlustEarly;
            LustLate = result.BloodlustLate;
            Iterations = result.Iterations;

            ItemLevel = parameters.ItemLevel;
            CharacterProfile profile = charComplete.Profile.Character;
            SubSpec = profile.SubSpec;
            Level = profile.Level;
            Race = profile.Race;
            // ToArray copies the talents into a new array, so later changes to the profile's list
            // don't reach the record.
            Talents = profile.Talents.Talents.ToArray();
            SetBonuses = charComplete.SetCounts(true);
            // An empty hand slot gives enchant 0.
            MainHandEnchant = profile[Slots.MainHand]?.EnchantId ?? 0;
            OffHandEnchant = profile[Slots.OffHand]?.EnchantId ?? 0;
            Items = new Dictionary<Slots, string>();
            ItemLevels = new Dictionary<Slots, int>();
            Azerites = new int[NUM_AZERITES];
            AzeriteItemLevels = new int[NUM_AZERITES];
            // Walks the slots in the same fixed order that ToCsv and CsvHeader use, so every slot
            // gets an entry in Items and ItemLevels.
            foreach ( Slots slot in GearConstants.SlotsOrdered )
            {
                CharacterItem charItem = profile[slot];
                // A missing profile item and an item whose id is "0" are handled the same way: the
                // slot is stored as empty.
                String itemId = charItem?.UniqueId ?? "0";
                if ( itemId == "0" )
                {
                    Items[slot] = "0";
                    ItemLevels[slot] = 0;
                }
                else
                {
                    Item item = charComplete.Items[slot];
                    Items[slot] = itemId;
                    ItemLevels[slot] = item.ItemLevel;
                    int[][] azeriteData;
                    // Only an item that carries Azerite tiers for the character's class fills
                    // trait slots; any other item leaves its block at 0.
                    if ( item.Azerites != null && item.Azerites.TryGetValue(profile.Class, out azeriteData) )
                    {
                        // Back fills slots 10-14, Chest fills 5-9, and any other slot whose item
                        // has Azerite data fills 0-4.
                        int baseOffset = ( slot == Slots.Back ? 10 : ( slot == Slots.Chest ? 5 : 0 ) );
                        // Starts as every trait chosen on the item. Traits matched to a tier below
                        // are removed, which leaves only the traits that match no tier of this
                        // item.
                        HashSet<int> extraTraits = new HashSet<int>();
                        if ( charItem != null )
                        {
                            if ( ( charItem.Azerite?.Count ?? 0 ) > 0 )
                            {
                                extraTraits.AddRange(charItem.Azerite);
                            }
                        }
                        // For each of the five tiers, the first trait id of that tier, in
                        // azeriteData order, that the character has chosen goes into slot
                        // baseOffset + i. A tier with no chosen trait stays 0.
                        for ( int i = 0; i < NUM_AZT_PER_ITEM; i++ )
                        {
                            if ( i < azeriteData.Length && azeriteData[i] != null && charItem != null )
                            {
                                if ( ( charItem.Azerite?.Count ?? 0 ) > 0 )
                                {
                                    for ( int j = 0; j < azeriteData[i].Length; j++ )
                                    {
                                        if ( charItem.Azerite.Contains(azeriteData[i][j]) )
                                        {
                                            extraTraits.Remove(azeriteData[i][j]);
                                            // Every trait from the same piece gets that piece's
                                            // item level.
                                            Azerites[baseOffset + i] = azeriteData[i][j];
                                            AzeriteItemLevels[baseOffset + i] = item.ItemLevel;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // Unmatched traits are packed backwards from the end of the item's block
                        // and overwrite any tier match there. For Chest (offset 5) with two
                        // leftovers, the first one InOrderDescending yields goes to slot 9 and the
                        // second goes to slot 8.
                        if ( extraTraits.Count > 0 )
                        {
                            int replCount = 0;
                            foreach ( int traitId in extraTraits.InOrderDescending() )
                            {
                                int replIndex = baseOffset + NUM_AZT_PER_ITEM - 1 - replCount;
                                Azerites[replIndex] = traitId;
                                AzeriteItemLevels[replIndex] = item.ItemLevel;
                                replCount++;
                            }
                        }
                    }
                }
            }
            // Values are stored with Add, which throws on a duplicate key, so the spec's stat list
            // must name each stat only once.
            GearStats = new Dictionary<WowStats, double>();
            SecondaryStats = new Dictionary<WowStats, double>();
            // The columns follow the spec's weight stat list. A stat absent from the result, or a
            // null stats dictionary, is stored as 0.
            foreach ( WowStats stat in StatConstants.WeightStatsBySpec(SubSpec) )
            {
                GearStats.Add(stat, result.GearStats?.GetOrDefault(stat, 0.0) ?? 0.0);
                if ( stat.IsSecondary() || stat.IsMinor() )
                {
                    SecondaryStats.Add(stat, result.PlayerStats?.GetOrDefault(stat, 0.0) ?? 0.0);
                }
            }
            // Non-tanks also get Stamina; it is duplicated into ExtraValue1 because the CSV has no Stamina
            // gear column, and FromCsv restores it from there. Adding Stamina here throws if the spec
            // list already contains it.
            if ( !SubSpec.IsTank() )
            {
                GearStats.Add(WowStats.Stamina, result.GearStats?.GetOrDefault(WowStats.Stamina, 0.0) ?? 0.0);
                ExtraValue1 = GearStats[WowStats.Stamina];
            }
            // Each metric is copied with its margin of error and its standard deviation;
            // GetResponse and its siblings later pick one of these trios by spec.
            Dps = result.Dps;
            DpsError = result.MarginOfError;
            DpsDev = result.StdDev;
            Hps = result.Hps;
            HpsError = result.HpsMarginOfError;
            HpsDev = result.HpsStdDev;
            Nps = result.Nps;
            NpsError = result.NpsMarginOfError;
            NpsDev = result.NpsStdDev;
            Tmi = result.Tmi;
            TmiError = result.TmiMarginOfError;
            TmiDev = result.TmiStdDev;
            RawNps = result.RawNps;
            RawNpsError = result.RawNpsError;
            RawNpsDev = result.RawNpsStdDev;
            DeathChance = result.DeathChance;
            Hrps = result.Hrps;
            AllyDeaths = result.AllyDeaths;
            // A null override map makes the null-conditional comparison false, so no parameter is
            // set.
            if ( parameters.RotationParameterOverrides?.Count > 0 )
            {
                int paramCount = 0;
                // Sorting by key fixes what each column means. With keys 3, 1, 2 the value for 1
                // goes to Parameter1, the value for 2 to Parameter2 and the value for 3 to
                // Parameter3, and any key after the third is dropped.
                foreach ( var rop in parameters.RotationParameterOverrides.OrderBy(x => x.Key) )
                {
                    if ( paramCount == 0 )
                    {
                        Parameter1 = rop.Value;
                    }
                    else if ( paramCount == 1)
                    {
                        Parameter2 = rop.Value;
                    }
                    else if ( paramCount == 2 )
                    {
                        Parameter3 = rop.Value;
                    }
                    paramCount++;
                    if ( paramCount > 2)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the headline metric for the spec: Hps for healers, Nps for tanks and Dps for
        /// everyone else. The healer test runs first, so it wins if a spec passes both tests.
        /// </summary>
        public double GetResponse()
        {
            if ( SubSpec.IsHealer() )
            {
                return Hps;
            }
            else if ( SubSpec.IsTank() )
            {
                return Nps;
            }
            else
            {
                return Dps;
            }
        }
        /// <summary>
        /// Uses the same branch order as GetResponse, so the error always belongs to the metric
        /// GetResponse returns.
        /// </summary>
        public double GetResponseError()
        {
            if ( SubSpec.IsHealer() )
            {
                return HpsError;
            }
            else if ( SubSpec.IsTank() )
            {
                return NpsError;
            }
            else
            {
                return DpsError;
            }
        }
        /// <summary>
        /// Uses the same branch order as GetResponse, so the deviation always belongs to the metric
        /// GetResponse returns.
        /// </summary>
        public double GetResponseDev()
        {
            if ( SubSpec.IsHealer() )
            {
                return HpsDev;
            }
            else if ( SubSpec.IsTank() )
            {
                return NpsDev;
            }
            else
            {
                return DpsDev;
            }
        }
        
        /// <summary>
        /// Reverses ToCsv by consuming fields strictly in ToCsv order through the running index i.
        /// Any column added, removed or reordered in ToCsv must be mirrored here. The line is split
        /// at every comma with no quoting, so text fields such as Rotation, Boss and item ids must
        /// hold no commas.
        /// </summary>
        public static SimDataPoint FromCsv(string[] headers, string line)
        {
            SimDataPoint r = new SimDataPoint();
            string[] fields = line.Split(',');
            int i = 0;
            r.Version = fields[i++];
            r.Rotation = fields[i++];
            // String.Join in ToCsv writes enums through ToString, which gives their names, so they
            // are parsed from names here.
            r.RotationLevel = TrEnum.Parse<RotationLevels>(fields[i++]);
            r.Boss = fields[i++];
            r.SubSpec = TrEnum.Parse<SubSpecs>(fields[i++]);
            r.Level = int.Parse(fields[i++]);
            r.Race = TrEnum.Parse<Races>(fields[i++]);
            r.ItemLevel = int.Parse(fields[i++]);
            // Fixed at seven entries to match the seven Talent columns.
            r.Talents = new int[7];
            for ( int j = 0; j < 7; j++ )
            {
                r.Talents[j] = int.Parse(fields[i++]);
            }
            r.MainHandEnchant = int.Parse(fields[i++]);
            r.OffHandEnchant = int.Parse(fields[i++]);
            r.Items = new Dictionary<Slots, string>();
            r.ItemLevels = new Dictionary<Slots, int>();
            // Each slot has one id column followed by one item-level column, in SlotsOrdered
            // order.
            foreach ( Slots slot in GearConstants.SlotsOrdered )
            {
                String itemId = fields[i++];
                int iLvl = int.Parse(fields[i++]);
                r.Items[slot] = itemId;
                r.ItemLevels[slot] = iLvl;
            }
            r.Azerites = new int[NUM_AZERITES];
            r.AzeriteItemLevels = new int[NUM_AZERITES];
            // An id and an item level alternate for each of the 15 Azerite slots.
            for ( int j = 0; j < NUM_AZERITES; j++ )
            {
                r.Azerites[j] = int.Parse(fields[i++]);
                r.AzeriteItemLevels[j] = int.Parse(fields[i++]);
            }
            r.GearStats = new Dictionary<WowStats, double>();
            r.SecondaryStats = new Dictionary<WowStats, double>();
            // SubSpec has already been read at this point, so the stat columns are laid out
            // exactly as ToCsv wrote them for that spec.
            foreach ( WowStats stat in StatConstants.WeightStatsBySpec(r.SubSpec) )
            {
                // ToCsv formats doubles with the invariant culture, so they are parsed with it
                // too; a culture that uses a decimal comma would otherwise misread them.
                r.GearStats[stat] = double.Parse(fields[i++], CultureInfo.InvariantCulture);
                if ( stat.IsSecondary() || stat.IsMinor() )
                {
                    r.SecondaryStats[stat] = double.Parse(fields[i++], CultureInfo.InvariantCulture);
                }
            }
            r.Dps = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.DpsError = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.DpsDev = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.Hps = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.HpsError = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.HpsDev = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.Nps = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.NpsError = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.NpsDev = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.Tmi = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.TmiError = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.TmiDev = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.RawNps = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.RawNpsError = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.RawNpsDev = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.DeathChance = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.Hrps = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.AllyDeaths = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.ExtraValue1 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            // Stamina is recovered from ExtraValue1, mirroring the constructor.
            if ( !r.SubSpec.IsTank() )
            {
                r.GearStats[WowStats.Stamina] = r.ExtraValue1;
            }
            r.ExtraValue2 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.ExtraValue3 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.ExtraValue4 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.ExtraValue5 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.FightLengthSec = int.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.FightVaryPercent = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.NpcDamageMultiplier = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.AllyItemLevel = int.Parse(fields[i++], CultureInfo.InvariantCulture);
            // String.Join writes bools as True or False, so any other text here reads as false.
            r.LustEarly = fields[i++] == "True";
            r.LustLate = fields[i++] == "True";
            r.Parameter1 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.Parameter2 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.Parameter3 = double.Parse(fields[i++], CultureInfo.InvariantCulture);
            r.BatchIndex = int.Parse(fields[i++]);
            r.Iterations = int.Parse(fields[i++]);
            r.IsReference = fields[i++] == "True";
            r.ReportId = fields[i++];
            // An empty ReportId column becomes null again, which reverses ToCsv writing null as an
            // empty field.
            if ( String.IsNullOrEmpty(r.ReportId) )
            {
                r.ReportId = null;
            }
            r.SetBonuses = new Dictionary<int, int>();
            // The set columns come last. If the line ends before them, each remaining set gets a
            // count of 0 instead of the parse failing.
            foreach ( int setId in GearConstants.InterestingSetIdsBySpec(r.SubSpec) )
            {
                if ( i >= fields.Length )
                {
                    r.SetBonuses[setId] = 0;
                }
                else
                {
                    r.SetBonuses[setId] = int.Parse(fields[i++]);
                }
            }
            return r;
        }
        /// <summary>
        /// Each value is boxed into the list and turned into text by String.Join. Doubles are first
        /// formatted with the invariant culture so that FromCsv can parse them back, while ints,
        /// enums and bools use their own ToString.
        /// </summary>
        public string ToCsv()
        {
            List<object> data = new List<object>
            {
                Version,
                Rotation,
                RotationLevel,
                Boss,
                SubSpec,
                Level,
                Race,
                ItemLevel,
            };
            // Talents must hold at least seven entries here.
            for ( int i = 0; i < 7; i++ )
            {
                data.Add(Talents[i]);
            }
            data.Add(MainHandEnchant);
            data.Add(OffHandEnchant);
            foreach ( Slots slot in GearConstants.SlotsOrdered )
            {
                data.Add(Items[slot]);
                data.Add(ItemLevels[slot]);
            }
            for ( int i = 0; i < NUM_AZERITES; i++ )
            {
                data.Add(Azerites[i]);
                data.Add(AzeriteItemLevels[i]);
            }
            // A missing stat writes 0. A null GearStats or SecondaryStats makes the
            // null-conditional chain add null, which String.Join writes as an empty field.
            foreach ( WowStats stat in StatConstants.WeightStatsBySpec(SubSpec) )
            {
                data.Add(GearStats?.GetOrDefault(stat, 0.0).ToString(CultureInfo.InvariantCulture));
                if ( stat.IsSecondary() || stat.IsMinor() )
                {
                    data.Add(SecondaryStats?.GetOrDefault(stat, 0.0).ToString(CultureInfo.InvariantCulture));
                }
            }
            data.Add(Dps.ToString(CultureInfo.InvariantCulture));
            data.Add(DpsError.ToString(CultureInfo.InvariantCulture));
            data.Add(DpsDev.ToString(CultureInfo.InvariantCulture));
            data.Add(Hps.ToString(CultureInfo.InvariantCulture));
            data.Add(HpsError.ToString(CultureInfo.InvariantCulture));
            data.Add(HpsDev.ToString(CultureInfo.InvariantCulture));
            data.Add(Nps.ToString(CultureInfo.InvariantCulture));
            data.Add(NpsError.ToString(CultureInfo.InvariantCulture));
            data.Add(NpsDev.ToString(CultureInfo.InvariantCulture));
            data.Add(Tmi.ToString(CultureInfo.InvariantCulture));
            data.Add(TmiError.ToString(CultureInfo.InvariantCulture));
            data.Add(TmiDev.ToString(CultureInfo.InvariantCulture));
            data.Add(RawNps.ToString(CultureInfo.InvariantCulture));
            data.Add(RawNpsError.ToString(CultureInfo.InvariantCulture));
            data.Add(RawNpsDev.ToString(CultureInfo.InvariantCulture));
            data.Add(DeathChance.ToString(CultureInfo.InvariantCulture));
            data.Add(Hrps.ToString(CultureInfo.InvariantCulture));
            data.Add(AllyDeaths.ToString(CultureInfo.InvariantCulture));
            data.Add(ExtraValue1.ToString(CultureInfo.InvariantCulture));
            data.Add(ExtraValue2.ToString(CultureInfo.InvariantCulture));
            data.Add(ExtraValue3.ToString(CultureInfo.InvariantCulture));
            data.Add(ExtraValue4.ToString(CultureInfo.InvariantCulture));
            data.Add(ExtraValue5.ToString(CultureInfo.InvariantCulture));
            data.Add(FightLengthSec.ToString(CultureInfo.InvariantCulture));
            data.Add(FightVaryPercent.ToString(CultureInfo.InvariantCulture));
            data.Add(NpcDamageMultiplier.ToString(CultureInfo.InvariantCulture));
            data.Add(AllyItemLevel.ToString(CultureInfo.InvariantCulture));
            data.Add(LustEarly);
            data.Add(LustLate);
            data.Add(Parameter1.ToString(CultureInfo.InvariantCulture));
            data.Add(Parameter2.ToString(CultureInfo.InvariantCulture));
            data.Add(Parameter3.ToString(CultureInfo.InvariantCulture));
            data.Add(BatchIndex);
            data.Add(Iterations);
            data.Add(IsReference);
            // Null becomes an empty field, which FromCsv turns back into null.
            data.Add(ReportId ?? "");
            foreach ( int setId in GearConstants.InterestingSetIdsBySpec(SubSpec) )
            {
                // A set missing from SetBonuses writes 0, and a null SetBonuses gives an empty
                // field.
                data.Add(SetBonuses?.GetOrDefault(setId, 0));
            }
            return String.Join(",", data);
        }

        /// <summary>
        /// Names the ToCsv columns one for one and in the same order. Only SubSpec is read here, so
        /// a header built for one spec does not fit lines of a spec with a different stat or set
        /// list.
        /// </summary>
        public string CsvHeader()
        {
            List<String> headers = new List<string>
            {
                "Version",
                "Rotation",
                "RotationLevel",
                "Boss",
                "Spec",
                "Level",
                "Race",
                "ItemLevel",
            };
            for ( int i = 0; i < 7; i++ )
            {
                headers.Add(String.Format("Talent{0}", i));
            }
            headers.Add("MhEnchant");
            headers.Add("OhEnchant");
            foreach ( Slots slot in GearConstants.SlotsOrdered )
            {
                headers.Add(String.Format("Eq{0}Id", slot));
                headers.Add(String.Format("Eq{0}ItemLevel", slot));
            }
            for ( int i = 0; i < NUM_AZERITES; i++ )
            {
                headers.Add(String.Format("Azerite{0}Id", i));
                headers.Add(String.Format("Azerite{0}ItemLevel", i));
            }
            foreach ( WowStats stat in StatConstants.WeightStatsBySpec(SubSpec) )
            {
                // The Gear columns hold GearStats values, and the Percent columns hold
                // SecondaryStats values.
                headers.Add( String.Format("Gear{0}", stat.ToString()));
                if ( stat.IsSecondary() || stat.IsMinor() )
                {
                    headers.Add(String.Format("Percent{0}", stat.ToString()));
                }
            }
            headers.Add("Dps");
            headers.Add("DpsError");
            headers.Add("DpsDev");
            headers.Add("Hps");
            headers.Add("HpsError");
            headers.Add("HpsDev");
            headers.Add("Nps");
            headers.Add("NpsError");
            headers.Add("NpsDev");
            headers.Add("Tmi");
            headers.Add("TmiError");
            headers.Add("TmiDev");
            // The three Negation columns carry RawNps, RawNpsError and RawNpsDev.
            headers.Add("Negation");
            headers.Add("NegationError");
            headers.Add("NegationDev");
            headers.Add("DeathChance");
            headers.Add("Hrps");
            headers.Add("AllyDeaths");
            headers.Add("ExtraValue1");
            headers.Add("ExtraValue2");
            headers.Add("ExtraValue3");
            headers.Add("ExtraValue4");
            headers.Add("ExtraValue5");
            headers.Add("FightLengthSec");
            headers.Add("FightVaryPercent");
            headers.Add("NpcDamageMultiplier");
            headers.Add("AllyItemLevel");
            headers.Add("LustEarly");
            headers.Add("LustLate");
            headers.Add("Parameter1");
            headers.Add("Parameter2");
            headers.Add("Parameter3");
            headers.Add("BatchIndex");
            headers.Add("Iterations");
            headers.Add("Reference");
            headers.Add("ReportId");
            foreach ( int setId in GearConstants.InterestingSetIdsBySpec(SubSpec) )
            {
                headers.Add(String.Format("Set{0}", setId));
            }
            return String.Join(",", headers);
        }
    }
}
