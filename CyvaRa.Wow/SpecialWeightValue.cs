/*
 * Holds one special weighting entry and turns its Value into a per-stat value. BonusArmor is
 * treated as Armor, and armor values are divided by the subspec's default armor multiplier, while
 * other stats return Value unchanged.
 */
using System;
using System.Collections.Generic;

namespace CyvaRa.Wow
{
    public class SpecialWeightValue
    {
        public SpecialWeightTypes Type { get; set; }
        public object Key { get; set; }
        public SpecialWeightModes Mode { get; set; }
        public List<WowStats> Stats { get; set; }
        public double Value { get; set; }
        public FlatWeightModes? FlatMode { get; set; }
        public double GetStatValue(WowStats stat, int trinketId = 0, SubSpecs subspec = SubSpecs.None)
        {
            var checkStat = stat == WowStats.BonusArmor ? WowStats.Armor : stat;
            var value = Value;
            if (checkStat == WowStats.Armor)
            {
                value /= GearConstants.DefaultArmorMultiplier(subspec);
            }
            return value;
        }
    }
}
