using System;
using System.Collections.Generic;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;

namespace CyvaRa.Wow.Simulator.Config
{
    /// <summary>
    /// Settings for one simulation run: character lookup, rotation, boss, fight and raid-buff
    /// options, player delays, per-slot overrides, and run limits.
    /// </summary>
    public class WowSimulatorParameters
    {
        /// <summary>
        /// Maps individual processes back to the original batch that generated them
        /// </summary>
        public int BatchIndex { get; set; }

        #region Configuration
        /// <summary>
        /// Player ID on simulationcraft.org
        /// </summary>
        public string Username { get; set; }

        public WowRegions Region { get; set; }

        public string Realm { get; set; }

        public string Name { get; set; }

        
        #endregion

        /// <summary>
        /// Compiled APL or name of file in Rotations folder
        /// </summary>
        public string Rotation { get; set; }

        public RotationLevels RotationLevel { get; set; }

        /// <summary>
        /// Name of the Boss json file in Profiles/Bosses (e.g. "Galecaller Faye" will choose "./Profiles/Bosses/Galecaller Faye.json"), default is "Uldir Trash" or "Uldir Trash AoE"
        /// </summary>
        public string Boss { get; set; }

        public string Version { get; set; } = "live";

        public SimSequenceTypes SequenceType { get; set; }

        /// <summary>
        /// Pre-difference, results in smaller standard error, but increased iterations.
        /// </summary>
        public bool LowVariance { get; set; }

        /// <summary>
        /// Makes the fight length unvaried in time, giving a smaller variance.
        /// </summary>
        public bool FixedLength { get; set; }

        /// <summary>
        /// Which metric processor to use.
        /// </summary>
        public GearingStrategyMetrics ErrorMetric { get; set; }

        public bool FailOnTimeout { get; set; }

        public SimHealerPositions HealerPosition { get; set; }

        public BloodlustModes BloodlustMode { get; set; }

        public int FightLengthSec { get; set; }

        public double FightVaryPercent { get; set; }

        public int AllyItemLevel { get; set; }

        public MythicPlusAffixes MythicPlusAffixOne { get; set; }

        public MythicPlusAffixes MythicPlusAffixTwo { get; set; }

        public MythicPlusAffixes MythicPlusAffixThree { get; set; }

        public ReoriginationArrayLevels ReoriginationArrayLevel { get; set; }

        public bool GiftOfTheLoa { get; set; }

        public RaidBuffTypes RaidBuffAgilityStrength { get; set; } = RaidBuffTypes.AgilityStrength;

        public RaidBuffTypes RaidBuffIntellect { get; set; } = RaidBuffTypes.Intellect;

        public RaidBuffTypes RaidBuffStamina { get; set; } = RaidBuffTypes.Stamina;

        public bool RaidBuffPhysicalDebuff { get; set; } = true;

        public bool RaidBuffMagicalDebuff { get; set; } = true;

        public double NpcDamageMultiplier { get; set; } = 1;

        /// <summary>
        /// Human delay min ms
        /// </summary>
        public int HumanDelayMinMs { get; set; } = 180;

        /// <summary>
        /// Human delay max ms
        /// </summary>
        public int HumanDelayMaxMs { get; set; } = 220;

        /// <summary>
        /// Fixed lag min ms
        /// </summary>
        public int LagMinMs { get; set; } = 45;

        /// <summary>
        /// Fixed lag max ms
        /// </summary>
        public int LagMaxMs { get; set; } = 55;

        /// <summary>
        /// Anticipation delay min ms
        /// </summary>
        public int AnticipateMinMs { get; set; } = 285;

        /// <summary>
        /// Anticipation delay max ms
        /// </summary>
        public int AnticipateMaxMs { get; set; } = 325;

        /// <summary>
        /// Spell queue window, defaults to 250 ms. Way to speed up inputs.
        /// </summary>
        public int SpellQueueMs { get; set; } = 250;

        public string TalentOverrides { get; set; }

        public Dictionary<int, int> SetBonusOverrides { get; set; }

        public Dictionary<Slots, int> EnchantOverrides { get; set; }

        public Dictionary<Slots, string> ItemOverrides { get; set; }

        public Dictionary<WowStats, double> GearStatOverrides { get; set; }

        public Dictionary<string, double> RotationParameterOverrides { get; set; }

        public int KeyPressDelayMinMs { get; set; }

        public int KeyPressDelayMaxMs { get; set; }

        /// <summary>
        /// Override for simulator to track reference sim
        /// </summary>
        public bool IsReference { get; set; }

        public int ItemLevel { get; set; }

        public double WeightedItemLevel { get; set; }

        /// <summary>
        /// Default is Report mode
        /// </summary>
        public SimOutputLevels OutputLevel { get; set; } = SimOutputLevels.Report;

        /// <summary>
        /// In Cloud Functions context, functions are run 1:1 with instances, so threads should not be needed, and in fact, would contend over cloud function instances. In local context, default to refreshing listeners per thread.
        /// </summary>
        public int Threads { get; set; } = 1;

        public int TimeoutMs { get; set; } = 60000;

        public int MaxIterations { get; set; } = 20000;

        public double ErrorTarget { get; set; } = 0.5;

        /// <summary>
        /// Override dictionaries are copied so per-run edits in batch iterators don't leak into the
        /// base parameters. The collections are shallow copies, so the values themselves are
        /// shared.
        /// </summary>
        public WowSimulatorParameters Clone()
        {
            var out1 = (WowSimulatorParameters)MemberwiseClone();
            if(SetBonusOverrides != null)
            {
                out1.SetBonusOverrides = new Dictionary<int, int>(SetBonusOverrides);
            }

            if(EnchantOverrides != null)
            {
                out1.EnchantOverrides = new Dictionary<Slots, int>(EnchantOverrides);
            }

            if(ItemOverrides != null)
            {
                out1.ItemOverrides = new Dictionary<Slots, string>(ItemOverrides);
            }

            if(GearStatOverrides != null)
            {
                out1.GearStatOverrides = new Dictionary<WowStats, double>(GearStatOverrides);
            }

            if(RotationParameterOverrides != null)
            {
                out1.RotationParameterOverrides = new Dictionary<string, double>(RotationParameterOverrides);
            }

            return out1;
        }

        /// <summary>
        /// True when any of the three affix slots holds the given affix.
        /// </summary>
        public bool HasMythicPlusAffix(MythicPlusAffixes affix)
        {
            return MythicPlusAffixOne == affix || MythicPlusAffixTwo == affix || MythicPlusAffixThree == affix;
        }

        /// <summary>
        /// Each override value is cut at the first underscore to keep its leading part, e.g.
        /// "12345_1_2" yields "12345". Null or empty values are added as they are, so the set may
        /// contain null or an empty string. A null ItemOverrides gives an empty set.
        /// </summary>
        public HashSet<string> GetReferencedItemUniqueIds()
        {
            var out1 = new HashSet<string>();
            foreach(var pair in ItemOverrides.If())
            {
                if(string.IsNullOrEmpty(pair.Value))
                {
                    out1.Add(pair.Value);
                }
                else
                {
                    var items = pair.Value.Split('_');
                    out1.Add(items[0]);
                }
            }

            return out1;
        }

        /// <summary>
        /// Throws ChillFormatException on the first broken rule. Nothing is clamped or defaulted
        /// here.
        /// </summary>
        public void Validate()
        {
            if(string.IsNullOrEmpty(Version))
            {
                throw new ChillFormatException("Version is required.");
            }

            if(string.IsNullOrEmpty(Rotation))
            {
                throw new ChillFormatException("Rotation is required.");
            }

            if(string.IsNullOrEmpty(Boss))
            {
                throw new ChillFormatException("Boss is required.");
            }

            // -1 is the one value below 0.05 that is accepted.
            if(ErrorTarget < 0.05 && ErrorTarget != -1)
            {
                throw new ChillFormatException("Error Target cannot be lower than 0.05.");
            }

            if(FightLengthSec < 0)
            {
                throw new ChillFormatException("Fight length must be zero or a positive number.");
            }

            if(FightVaryPercent < 0)
            {
                throw new ChillFormatException("Fight vary % must be zero or a positive number.");
            }

            if(AllyItemLevel < 0)
            {
                throw new ChillFormatException("Ally Item Level must be zero or a positive number.");
            }

            // Zero is rejected here, while fight length, vary percent and ally item level allow
            // zero.
            if(NpcDamageMultiplier <= 0)
            {
                throw new ChillFormatException("NPC Damage Multiplier must be greater than zero.");
            }
                
            // Equal min and max are allowed, which gives a fixed delay, even though the message
            // says "greater".
            if(HumanDelayMaxMs < HumanDelayMinMs)
            {
                throw new ChillFormatException($"Human Delay max must be greater than min");
            }

            if(LagMaxMs < LagMinMs)
            {
                throw new ChillFormatException($"Lag max must be greater than min");
            }

            if(AnticipateMaxMs < AnticipateMinMs)
            {
                throw new ChillFormatException($"Anticipation max must be greater than min");
            }

            // Only the minimums are checked against zero. Because max must be at least min, this
            // also keeps each max non-negative.
            if(HumanDelayMinMs < 0)
            {
                throw new ChillFormatException("Human Delay cannot be less than zero.");
            }

            if(LagMinMs < 0)
            {
                throw new ChillFormatException("Lag cannot be less than zero.");
            }

            if(AnticipateMinMs < 0)
            {
                throw new ChillFormatException("Anticipation cannot be less than zero.");
            }

            if(SpellQueueMs < 0)
            {
                throw new ChillFormatException("Spell Queue cannot be less than zero.");
            }
        }
    }
}
