using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CyvaRa.Wow.Simulator.Data;
using static CyvaRa.Wow.StrategyConstants;

namespace CyvaRa.Wow.Simulator.Config
{
    /// <summary>
    /// Strategy settings for a sub-spec: which parts of a batch to run, which talents, azerites,
    /// set bonuses, enchants and items are of interest, and the iLvl range and error targets for
    /// stat sims.
    /// </summary>
    public class SimStratParameters
    {
        /// <summary>
        /// If true, will not override the iLvl range for stat sims
        /// </summary>
        public bool ManualTankSettings { get; set; }

        /// <summary>
        /// iLvl range for stat sims
        /// </summary>
        public int StatIlvlMin { get; set; } = 315;

        /// <summary>
        /// iLvl range for stat sims
        /// </summary>
        public int StatIlvlMax { get; set; } = 425;

        /// <summary>
        /// Total DPS weights to generate, across low, mid, and high iLvl ranges
        /// </summary>
        public int StatPoints { get; set; } = 500;

        /// <summary>
        /// Error target for stat weights
        /// </summary>
        public double StatErrorTarget { get; set; } = 0.5;

        /// <summary>
        /// Error target for non-stat weights (stat weights relative to each other)
        /// </summary>
        public double SpecialErrorTarget { get; set; } = 0.25;

        public HashSet<SimStratParts> Parts { get; set; }
        public Dictionary<int, HashSet<int>> Talents { get; set; }
        public HashSet<int> Azerites { get; set; }
        public Dictionary<int, FlatWeightModes> FlatAzerites { get; set; }
        public Dictionary<int, HashSet<WowStats>> StatAzerites { get; set; }
        public HashSet<string> SetBonuses { get; set; }
        public HashSet<int> Enchants { get; set; }
        public HashSet<string> SpecialItems { get; set; }
        public HashSet<string> InteractionItems { get; set; }
        public Dictionary<int, FlatWeightModes> FlatItems { get; set; }
        public Dictionary<int, HashSet<WowStats>> StatItems { get; set; }

        public class StatTrinketInfo
        {
            public WowStats[] Stats { get; set; }
        }

        /// <summary>
        /// Valid only for local files to populate from, or will create a child simulation job.
        /// </summary>
        public string UpdateReportId { get; set; }

        /// <summary>
        /// Drastically reduces the number of total stats simulated (used for error formula inputs instead). Uses higher error target and less desired iterations. Used when there are hundreds or thousands of possible stats to simulate, and not necessary to be 1,000s of DPS accurate.
        /// </summary>
        public bool IsSecondary { get; set; }

        /// <summary>
        /// A null Parts set means no part is selected; the All entry selects every part regardless
        /// of what else the set holds.
        /// </summary>
        public bool HasPart(SimStratParts part)
        {
            if(Parts == null)
            {
                return false;
            }

            if(Parts.Contains(SimStratParts.All))
            {
                return true;
            }

            return Parts.Contains(part);
        }

        public bool IsInterestingAzerite(int id)
        {
            // Id 0 is never of interest, even if the Azerites set contains it.
            if(id == 0)
            {
                return false;
            }
            
            return Azerites?.Contains(id) ?? false;
        }

        /// <summary>
        /// Outer collections are copied so edits to the clone's sets and dictionaries leave this
        /// object alone. The HashSet values inside StatAzerites and StatItems are still shared with
        /// the source, so changing one of those inner sets changes both objects.
        /// </summary>
        public SimStratParameters Clone()
        {
            var out1 = (SimStratParameters)MemberwiseClone();
            if(Talents != null)
            {
                out1.Talents = new Dictionary<int, HashSet<int>>();
                foreach(var pair in Talents)
                {
                    out1.Talents[pair.Key] = new HashSet<int>(pair.Value);
                }
            }

            if(Azerites != null)
            {
                out1.Azerites = new HashSet<int>(Azerites);
            }

            if(FlatAzerites != null)
            {
                out1.FlatAzerites = new Dictionary<int, FlatWeightModes>(FlatAzerites);
            }

            if(StatAzerites != null)
            {
                out1.StatAzerites = new Dictionary<int, HashSet<WowStats>>(StatAzerites);
            }

            if(SetBonuses != null)
            {
                out1.SetBonuses = new HashSet<string>(SetBonuses);
            }

            if(Enchants != null)
            {
                out1.Enchants = new HashSet<int>(Enchants);
            }

            if(SpecialItems != null)
            {
                out1.SpecialItems = new HashSet<string>(SpecialItems);
            }

            if(InteractionItems != null)
            {
                out1.InteractionItems = new HashSet<string>(InteractionItems);
            }

            if(FlatItems != null)
            {
                out1.FlatItems = new Dictionary<int, FlatWeightModes>(FlatItems);
            }

            if(StatItems != null)
            {
                out1.StatItems = new Dictionary<int, HashSet<WowStats>>(StatItems);
            }

            return out1;
        }

        public void Validate()
        {
            // Without manual tank settings any caller-supplied range is discarded and reset to
            // 315..425. With them, the range is only clamped, so a min above the max passes
            // through unchanged.
            if(!ManualTankSettings)
            {
                StatIlvlMin = 315;
                StatIlvlMax = 425;
            }

            if(StatIlvlMin < 315) StatIlvlMin = 315;
            if(StatIlvlMax > 425) StatIlvlMax = 425;
        }

        /// <summary>
        /// Create a simulation parameters object for the sub-spec according to a pre-set strategy.
        /// </summary>
        /// <param name="subspec">Sub-spec of interest</param>
        /// <param name="boss">Boss name to choose (check Profiles/Bosses folder for possible values)</param>
        /// <param name="aoe">If true, chooses the AoE of the boss</param>
        public static async Task<SimStratParameters> CreateAsync(SubSpecs subspec, string boss, bool aoe, SimStratParameters filter, ISimMetadataRepository repo, IWowVersionService verSvc)
        {
            // A null or empty boss falls back to the cluster default for the sub-spec and AoE flag
            // before normalizing.
            if(string.IsNullOrEmpty(boss))
            {
                boss = ClusterBossDefault(subspec, aoe);
            }

            boss = ClusterNormalizeBoss(subspec, boss, aoe);
            var timestamp = await verSvc.SimulatorVersionTimestampAsync(null);
            var out1 = await repo.GetFullStrategyParametersAsync(subspec, boss, timestamp);
            // When no strategy is stored for the chosen boss, the default boss is tried once. Only
            // if that is also missing, or is the same boss, does the call throw.
            if(out1 == null)
            {
                var defaultBoss = ClusterBossDefault(subspec, aoe);
                if(defaultBoss != boss)
                {
                    out1 = await repo.GetFullStrategyParametersAsync(subspec, defaultBoss, timestamp);
                }
                    
                if(out1 == null)
                {
                    throw new ChillNotImplementedException($"Strategies for {subspec}, {boss} have not been implemented yet.");
                }
            }

            // The repository result is cloned before the filter is applied, so the filter's
            // changes never touch the object the repository returned.
            var out2 = out1.Clone();
            if(filter != null)
            {
                filter.Validate();
                out2.ManualTankSettings = filter.ManualTankSettings;
                if(out2.ManualTankSettings)
                {
                    out2.StatIlvlMin = filter.StatIlvlMin;
                    out2.StatIlvlMax = filter.StatIlvlMax;
                }
                    
                // A filter with Parts replaces the part set. Each selected part also replaces its
                // matching collection, so a selected part with a null collection in the filter
                // gives an empty set.
                if(filter.Parts != null)
                {
                    out2.Parts = new HashSet<SimStratParts>(filter.Parts);
                    if(filter.HasPart(SimStratParts.Enchants))
                    {
                        out2.Enchants = new HashSet<int>(filter.Enchants.If());
                    }

                    if(filter.HasPart(SimStratParts.Items))
                    {
                        out2.SpecialItems = new HashSet<string>(filter.SpecialItems.If());
                    }

                    if(filter.HasPart(SimStratParts.SimpleSets))
                    {
                        out2.SetBonuses = new HashSet<string>(filter.SetBonuses.If());
                    }

                    if(filter.HasPart(SimStratParts.SimpleAzerites))
                    {
                        out2.Azerites = new HashSet<int>(filter.Azerites.If());
                    }
                }
            }

            return out2;
        }
    }
}
