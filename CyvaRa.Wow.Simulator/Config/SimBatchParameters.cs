/*
 * Holds the settings for a batch of simulations: which dimensions (versions, bosses, rotations,
 * talents, set bonuses, items, Azerite, enchants, stats, rotation parameters) vary, and the values
 * tried for each. Validate must run before the settings are used. It fills a mode for every combo
 * type, clears the selections of each dimension not in All or Isolate mode, clamps ranges in
 * place, and throws ChillFormatException on missing or inconsistent input. The GetReferenced
 * methods gather the item, enchant and item set ids named anywhere in the batch: its own lists,
 * each explicit setup's overrides and the strat parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Config
{

    public class SimBatchParameters
    {
        public SimBatchParameters()
        {
        }

        public List<WowSimulatorParameters> ExplicitSetups { get; set; }
        public SimOutputLevels BatchOutputLevel { get; set; }
        public int ReferenceCount { get; set; }

        /// <summary>
        /// Starts empty rather than null so Validate can add a Current entry for each missing type.
        /// IsCustom indexes this dictionary directly, so every type must have an entry before it is
        /// called.
        /// </summary>
        public Dictionary<SimBatchComboTypes, SimBatchComboModes> ComboModes { get; set; } = new Dictionary<SimBatchComboTypes, SimBatchComboModes>();

        public HashSet<string> TalentAzeriteFilter { get; set; }

        public HashSet<string> Versions { get; set; }
        public HashSet<string> Bosses { get; set; }
        public HashSet<string> Rotations { get; set; }
        public HashSet<RotationLevels> RotationLevels { get; set; }

        /// <summary>
        /// Keyed by talent tier; Validate requires keys 0 through 6, each with a non-empty set,
        /// unless specific combos are given.
        /// </summary>
        public Dictionary<int, HashSet<int>> TalentCombos { get; set; }
        public HashSet<string> SpecificTalentCombos { get; set; }
        /// <summary>
        /// The keys are item unique ids; GetReferencedItemUniqueIds collects them alongside the
        /// batch items.
        /// </summary>
        public Dictionary<string, int[][]> AzeriteCombos { get; set; }
        public bool IsAzeriteUnique { get; set; }

        /// <summary>
        /// Each entry's text before the first underscore is parsed as an integer tier by
        /// GetReferencedItemSetIds.
        /// </summary>
        public HashSet<string> SetBonuses { get; set; }
        public bool LockSetBonuses { get; set; }

        public Dictionary<Slots, HashSet<string>> Items { get; set; }
        public HashSet<string> RequiredItems { get; set; }
        public SimBatchItemModes ItemMode { get; set; }
        public WowStats ItemGemStat { get; set; }
        public WowStats ItemEnchantStat { get; set; }
        public Dictionary<Slots, HashSet<int>> Enchants { get; set; }

        public SimBatchStatModes StatMode { get; set; }

        public StatRange ItemLevel { get; set; }
        public StatRange FightLength { get; set; }
        public StatRange FightVaryPercent { get; set; }
        public StatRange NpcDamageMultiplier { get; set; }
        public StatRange AllyItemLevel { get; set; }

        public int SecondaryStatTotal { get; set; }
        public int StatBudgetMin { get; set; }
        public int StatBudgetMax { get; set; }
        public SimBatchSampleModes StatSampleMode { get; set; }
        public int StatSampleCount { get; set; }

        public Dictionary<WowStats, StatRange> StatRanges { get; set; }
        public Dictionary<string, ParameterRange> ParameterRanges { get; set; }
        public SimStratParameters StratParameters { get; set; }
        public bool TankParamCenterOnIlvl { get; set; }
        /// <summary>
        /// Validate also resets a value of 0 to 0.5, so 0 cannot be used as a center.
        /// </summary>
        public double TankParamCenter { get; set; } = 0.5;
        public bool DebugOnly { get; set; }

        public SimBatchParameters Clone()
        {
            return JsonUtility.Clone(this);
        }

        /// <summary>
        /// Merges the string unique ids from the per-slot item sets, the Azerite combo keys, each
        /// explicit setup's item override values and the strat special items. Each source is passed
        /// through If() before being enumerated. The HashSet drops ids repeated across sources.
        /// </summary>
        public HashSet<string> GetReferencedItemUniqueIds()
        {
            HashSet<string> idsUnique = new HashSet<string>();
            idsUnique.AddRange(Items.If().SelectMany(x => x.Value));
            idsUnique.AddRange(AzeriteCombos.If().Select(x => x.Key));
            foreach (WowSimulatorParameters setup in ExplicitSetups.If())
            {
                idsUnique.AddRange(setup.ItemOverrides.If().Select(x => x.Value));
            }

            if (StratParameters != null)
            {
                idsUnique.AddRange(StratParameters.SpecialItems.If());
            }

            return idsUnique;
        }

        public HashSet<int> GetReferencedItemIds()
        {
            HashSet<string> itemIdsUnique = GetReferencedItemUniqueIds();

            HashSet<int> itemIds = new HashSet<int>();
            foreach (string uniqueId in itemIdsUnique)
            {
                // Only the numeric Id part of each unique id is kept, so several unique ids with
                // the same Id collapse into one entry.
                itemIds.Add(ItemBase.SplitUniqueId(uniqueId).Id);
            }

            return itemIds;
        }

        public HashSet<int> GetReferencedEnchantIds()
        {
            // Starts from every per-slot enchant set, then adds the override values of each
            // explicit setup and the strat enchants.
            HashSet<int> enchantIds = new HashSet<int>(Enchants.If().SelectMany(x => x.Value));
            foreach (WowSimulatorParameters setup in ExplicitSetups.If())
            {
                // The lifted comparison is false when EnchantOverrides is null, so setups without
                // overrides are skipped.
                if (setup.EnchantOverrides?.Count > 0)
                {
                    enchantIds.AddRange(setup.EnchantOverrides.Values);
                }
            }

            if (StratParameters != null)
            {
                enchantIds.AddRange(StratParameters.Enchants.If());
            }

            return enchantIds;
        }

        /// <summary>
        /// Static and tolerant of a null batchParams, in which case only otherz contributes.
        /// Key/value pairs from otherz and from setup overrides are formatted as "key_value"
        /// strings so that all sources share the SetBonuses format before parsing.
        /// </summary>
        public static HashSet<int> GetReferencedItemSetIds(SimBatchParameters batchParams, SubSpecs subspec, Dictionary<int, int> otherz = null)
        {
            HashSet<int> setIds = new HashSet<int>();
            HashSet<string> setSelections = new HashSet<string>();
            if (otherz != null)
            {
                setSelections.AddRange(otherz.Select(x => $"{x.Key}_{x.Value}"));
            }
            if (batchParams?.SetBonuses != null)
            {
                setSelections.AddRange(batchParams.SetBonuses);
            }

            if (batchParams != null)
            {
                foreach (WowSimulatorParameters setup in batchParams.ExplicitSetups.If())
                {
                    if (setup.SetBonusOverrides != null)
                    {
                        setSelections.AddRange(setup.SetBonusOverrides.Select(x => $"{x.Key}_{x.Value}"));
                    }
                }
            }

            if (batchParams?.StratParameters != null)
            {
                setSelections.AddRange(batchParams.StratParameters.SetBonuses.If());
            }

            foreach (string setSelection in setSelections)
            {
                // Zero marks a tier with no matching set id, and such a selection adds nothing.
                int setId = 0;

                // int.Parse throws FormatException if the text before the first underscore is not
                // an integer. For example, "21_4" yields tier 21, and the loop below picks the
                // first SetIdToTier key whose value is 21.
                int tier = int.Parse(setSelection.Split('_')[0]);

                foreach (var kvp in GearConstants.SetIdToTier)
                {
                    if (kvp.Value == tier)
                    {
                        setId = kvp.Key;
                        break;
                    }
                }

                if (setId != 0)
                {
                    setIds.Add(setId);
                }
            }

            return setIds;
        }
    
        /// <summary>
        /// A null range, or one with both bounds at zero or below, means no override and passes.
        /// Otherwise both bounds must be positive with Max &gt;= Min. For example, Min 0 with Max
        /// 300 throws, and Min 300 with Max 200 throws.
        /// </summary>
        private void ValidateStatRange(StatRange range, string name)
        {
            if (range != null)
            {
                if (range.Min > 0 || range.Max > 0)
                {
                    if (range.Min <= 0 || range.Max <= 0 || range.Max < range.Min)
                    {
                        throw new ChillFormatException($"When overriding {name}, min and max must be greater than zero, and max must be greater than or equal to min.");
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes the settings in place and throws on the first problem found. Defaults are
        /// filled before any IsCustom call, because IsCustom needs an entry for every combo type.
        /// </summary>
        public void Validate()
        {
            // Setup defaults
            if (TankParamCenter == 0)
            {
                TankParamCenter = 0.5;
            }
            // Gives every combo type the user left out the Current mode, so those dimensions are
            // cleared below.
            foreach (SimBatchComboTypes type in TrEnum.GetValues<SimBatchComboTypes>())
            {
                if (!ComboModes.ContainsKey(type))
                {
                    ComboModes[type] = SimBatchComboModes.Current;
                }
            }

            // Check simple ranges
            ValidateStatRange(FightLength, "fight length");
            ValidateStatRange(FightVaryPercent, "fight vary percent");
            ValidateStatRange(NpcDamageMultiplier, "NPC damage multiplier");
            ValidateStatRange(AllyItemLevel, "ally item level");

            // Check version
            if (IsCustom(SimBatchComboTypes.Versions))
            {
                if (Versions == null || Versions.Count == 0)
                {
                    throw new ChillFormatException("Please specify some versions or set Version mode back to Current.");
                }
            }
            else
            {
                Versions = null;
            }

            // Check bosses
            if (IsCustom(SimBatchComboTypes.Bosses))
            {
                if (Bosses == null || Bosses.Count == 0)
                {
                    throw new ChillFormatException("Please specify some bosses or set Boss/Script mode back to Current.");
                }
            }
            else
            {
                Bosses = null;
            }

            // Check rotations
            if (IsCustom(SimBatchComboTypes.Rotations))
            {
                if (Rotations == null || Rotations.Count == 0)
                {
                    throw new ChillFormatException("Please specify some rotations or set Rotation mode back to Current.");
                }
            }
            else
            {
                Rotations = null;
            }

            // Check talents
            if (IsCustom(SimBatchComboTypes.Talents))
            {
                // Specific combos take precedence. If any are given, the per-tier choices are
                // dropped; otherwise each of the seven tiers needs at least one option.
                if (SpecificTalentCombos?.Count > 0)
                {
                    TalentCombos = null;
                }
                else
                {
                    SpecificTalentCombos = null;
                    for (int i = 0; i < 7; i++)
                    {
                        if (TalentCombos == null || !TalentCombos.ContainsKey(i) || TalentCombos[i].Count == 0)
                        {
                            throw new ChillFormatException($"Please specify at least one talent option per tier, or set Talent mode to Current or Blank.");
                        }
                    }
                }
            }
            else
            {
                TalentCombos = null;
            }

            // Check set bonus
            if (IsCustom(SimBatchComboTypes.SetBonuses))
            {
                if (SetBonuses == null || SetBonuses.Count == 0)
                {
                    throw new ChillFormatException("Please specify some set bonuses or set Set Bonus mode to Current or Blank.");
                }
            }
            else
            {
                SetBonuses = null;
            }

            // Check items
            if (IsCustom(SimBatchComboTypes.Items))
            {
                // A custom item dimension with no item mode defaults to IncludeStats.
                if (ItemMode == SimBatchItemModes.None)
                {
                    ItemMode = SimBatchItemModes.IncludeStats;
                }

                // It passes if at least one slot has a non-empty set; slots mapped to null or
                // empty sets are ignored.
                if (Items == null || !Items.Any(x => x.Value?.Count > 0))
                {
                    throw new ChillFormatException("Please choose some batch Items, or set Items to Current.");
                }
            }
            else
            {
                Items = null;
                ItemMode = SimBatchItemModes.None;
            }

            // Check azerite
            if (IsCustom(SimBatchComboTypes.Azerite))
            {
                // Only the All mode is accepted for Azerite. No check is made that AzeriteCombos
                // holds anything.
                if (ComboModes[SimBatchComboTypes.Azerite] == SimBatchComboModes.Isolate)
                {
                    throw new ChillFormatException("'Isolate' mode is not supported for varying Azerite powers. Use 'All'.");
                }
            }
            else
            {
                AzeriteCombos = null;
            }

            // Check enchants
            if (IsCustom(SimBatchComboTypes.Enchants))
            {
                if (Enchants == null || !Enchants.Any(x => x.Value?.Count > 0))
                {
                    throw new ChillFormatException("Please choose some batch Enchants, or set Enchants to Current.");
                }
            }
            else
            {
                Enchants = null;
            }

            // Check stats
            if (IsCustom(SimBatchComboTypes.Stats))
            {
                // Sanity check item level
                if (SecondaryStatTotal < 0) { SecondaryStatTotal = 0; }
                // Negative budgets clamp to 0, so the checks below only see 0 (unset) or positive
                // values.
                if (StatBudgetMin < 0) { StatBudgetMin = 0; }
                if (StatBudgetMax < 0) { StatBudgetMax = 0; }

                if (StatMode == SimBatchStatModes.Explicit)
                {
                    // The 440 cap and the min/max checks apply only in Explicit stat mode.
                    if (StatBudgetMin > 440 || StatBudgetMax > 440)
                    {
                        throw new ChillFormatException("Stat item level restrictions cannot be greater than 440.");
                    }

                    // If either bound is set, max must be strictly larger. For example, min 300
                    // with max 300 throws, and so does min 300 with max 0.
                    if (StatBudgetMax > 0 || StatBudgetMin > 0)
                    {
                        if (StatBudgetMax <= StatBudgetMin)
                        {
                            throw new ChillFormatException("stat item level restriction max must be larger than min");
                        }
                    }

                    // A budget range and an explicit secondary stat total are mutually exclusive.
                    if (StatBudgetMin > 0 || StatBudgetMax > 0)
                    {
                        if (SecondaryStatTotal > 0)
                        {
                            throw new ChillFormatException("Cannot use an explicit secondary stat total and an item level range restriction at the same time. Use one or the other.");
                        }
                    }
                }

                // Sanity check sampling
                if (StatSampleMode == SimBatchSampleModes.All)
                {
                    // All mode enumerates every combination, so the sample count is zeroed; the
                    // other modes need a positive count.
                    StatSampleCount = 0;
                }
                else
                {
                    if (StatSampleCount <= 0)
                    {
                        throw new ChillFormatException("Please enter a sample count for random stat sampling.");
                    }
                }

                if (StatRanges == null)
                {
                    StatRanges = new Dictionary<WowStats, StatRange>();
                }

                // Any mode other than Ratio discards the item level range.
                if (StatMode != SimBatchStatModes.Ratio)
                {
                    ItemLevel = null;
                }
                else
                {
                    // This branch runs only in Ratio mode, so the secondary total and both budgets
                    // are always cleared here.
                    if (StatMode != SimBatchStatModes.Explicit)
                    {
                        SecondaryStatTotal = 0;
                        StatBudgetMin = 0;
                        StatBudgetMax = 0;
                    }
                }

                if (StatMode == SimBatchStatModes.Ratio)
                {
                    if (ItemLevel == null)
                    {
                        throw new ChillFormatException("Please specify item levels to try for Ratio stat mode.");
                    }

                    // Negative bounds and increments clamp, and Max is raised to at least Min. An
                    // increment of 0 is accepted only for a single level. For example, Min 400,
                    // Max 400, Increment 0 tries one level, while Min 400, Max 420, Increment 0
                    // throws.
                    if (ItemLevel.Min < 0) { ItemLevel.Min = 0; }
                    if (ItemLevel.Max < ItemLevel.Min) { ItemLevel.Max = ItemLevel.Min; }
                    if (ItemLevel.Increment < 0) { ItemLevel.Increment = 0; }
                    if (ItemLevel.Increment == 0 && ItemLevel.Min != ItemLevel.Max)
                    {
                        throw new ChillFormatException("Enter a min, max, and increment for item level for Ratio stat mode, or set min=max and set increment to 0 to try just one item level.");
                    }
                    if (ItemLevel.Min > 1285 || ItemLevel.Max > 1285)
                    {
                        throw new ChillFormatException("Item level range for Ratio mode cannot exceed 1285.");
                    }

                    // Ratio mode keeps ranges only for secondary stats.
                    StatRanges.RemoveWhere(x => !x.Key.IsSecondary());
                }

                // Validate stat ranges
                foreach (var kvp in StatRanges.ToList())
                {
                    // The loop runs over a ToList snapshot, so entries can be removed from
                    // StatRanges during iteration. StatRange is a class, so the clamps below
                    // change the stored ranges. For example, Min -5, Max 10, Increment 0 becomes
                    // Min 0 and then throws. An all-zero range is removed, while Min 0, Max 0,
                    // Increment 5 is kept.
                    var range = kvp.Value;
                    if (range.Min < 0) { range.Min = 0; }
                    if (range.Max < range.Min) { range.Max = range.Min; }
                    if (range.Increment < 0) { range.Increment = 0; }
                    if (range.Increment == 0)
                    {
                        if (range.Min > 0 || range.Max > 0)
                        {
                            throw new ChillFormatException($"Please specify an increment for {kvp.Key}");
                        }
                    }

                    if (range.Min == 0 && range.Max == 0 && range.Increment == 0)
                    {
                        StatRanges.Remove(kvp.Key);
                    }
                }

                // Check required ranges
                if (!HasStatRanges())
                {
                    // With no usable stat ranges, both budget bounds must be set. Since both were
                    // clamped to non-negative values, reaching the else branch means both are
                    // positive. Ranges are then derived implicitly and need FullRandom sampling
                    // with a positive count.
                    if (StatBudgetMin == 0 || StatBudgetMax == 0)
                    {
                        throw new ChillFormatException($"Please specify ranges for one or more stats or set Stats mode to Current.");
                    }
                    else
                    {
                        if (StatBudgetMin > 0 && StatBudgetMax > 0)
                        {
                            if (StatSampleMode != SimBatchSampleModes.FullRandom || StatSampleCount <= 0)
                            {
                                throw new ChillFormatException($"If you want to use an item level range to implicitly set stat ranges, you must use Random Continuous sampling mode.");
                            }
                        }
                    }
                }
            }
            else
            {
                // A non-custom stat dimension is reset to neutral values, so leftovers from an
                // earlier configuration do not reach the batch.
                StatMode = SimBatchStatModes.Explicit;
                ItemLevel = null;
                SecondaryStatTotal = 0;
                StatBudgetMin = 0;
                StatBudgetMax = 0;
                StatRanges = null;
                StatSampleMode = SimBatchSampleModes.All;
                StatSampleCount = 0;
            }

            // Check parameters
            if (IsCustom(SimBatchComboTypes.Parameters))
            {
                // It fails when every range is all zeros, even if some entries exist.
                if (ParameterRanges == null || ParameterRanges.Count == 0 || !ParameterRanges.Values.Any(x => x.Min > 0 || x.Max > 0 || x.Increment > 0))
                {
                    throw new ChillFormatException("You must specify at least one parameter range if modifying rotation parameters.");
                }

                // Validate parameter ranges
                foreach (var kvp in ParameterRanges.ToList())
                {
                    // The same clamping is applied as for stat ranges. A range removed below still
                    // goes through the mode checks, but it is no longer counted among the entries
                    // of ParameterRanges.
                    var range = kvp.Value;
                    if (range.Min < 0) { range.Min = 0; }
                    if (range.Max < range.Min) { range.Max = range.Min; }
                    if (range.Increment < 0) { range.Increment = 0; }
                    if (range.Increment == 0)
                    {
                        if (range.Min > 0 || range.Max > 0)
                        {
                            throw new ChillFormatException("Please specify an increment for " + kvp.Key);
                        }
                    }

                    if (range.Min == 0 && range.Max == 0 && range.Increment == 0)
                    {
                        ParameterRanges.Remove(kvp.Key);
                    }

                    // All mode steps through the whole range, so any start value is cleared.
                    if (range.Mode == RotationParameterModes.All)
                    {
                        range.Start = 0;
                    }
                    else
                    {
                        // The count covers every remaining entry, including ones not yet clamped,
                        // so at most one parameter may use a non-All mode.
                        if (ParameterRanges.Count(x => x.Value.Mode != RotationParameterModes.All) > 1)
                        {
                            throw new ChillFormatException("There can be only one rotation parameter with the Until Higher and Until Lower mode selected.");
                        }

                        // A Start of 0 means unset and is left alone. Other values are clamped
                        // into [Min, Max]; with Min 2 and Max 10, Start 1 becomes 2 and Start 15
                        // becomes 10.
                        if (range.Start != 0 && range.Start < range.Min)
                        {
                            range.Start = range.Min;
                        }

                        if (range.Start != 0 && range.Start > range.Max)
                        {
                            range.Start = range.Max;
                        }
                    }
                }
            }
            else
            {
                ParameterRanges = null;
            }
        }

        /// <summary>
        /// An entry counts only if its Min, Max or Increment is positive. After Validate has
        /// removed all-zero entries, this reduces to a non-empty check.
        /// </summary>
        public bool HasStatRanges()
        {
            return StatRanges != null && StatRanges.Count > 0 && StatRanges.Values.Any(x => x.Min > 0 || x.Max > 0 || x.Increment > 0);
        }

        /// <summary>
        /// All and Isolate both count as custom; every other mode leaves the dimension at its
        /// current values. A missing key throws KeyNotFoundException, which Validate's default
        /// filling prevents.
        /// </summary>
        private bool IsCustom(SimBatchComboTypes type)
        {
            return ComboModes[type] == SimBatchComboModes.All || ComboModes[type] == SimBatchComboModes.Isolate;
        }
    }

    /// <summary>
    /// A range for one value. Validate clamps negatives to 0 and treats Min = Max = Increment = 0
    /// as no range.
    /// </summary>
    public class StatRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Increment { get; set; }
    }

    /// <summary>
    /// Like StatRange, plus a mode. Start is only kept for non-All modes, where 0 means no start
    /// and other values are clamped into [Min, Max].
    /// </summary>
    public class ParameterRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Increment { get; set; }
        public double Start { get; set; }
        public RotationParameterModes Mode { get; set; }
    }

}
