/*
 * Carries one resolved special weight (its type, key, mode, affected stats, numeric value and
 * optional flat mode) as built from a strategy's stored weights.
 */
namespace CyvaRa.Wow.Classic
{
    using System.Collections.Generic;
    using System.Linq;

    public class ClassicSpecialWeightValue
    {
        public ClassicSpecialWeightTypes Type { get; set; }
        // The weight's key.
        public object Key { get; set; }
        public SpecialWeightModes Mode { get; set; }
        public List<ClassicWowStats> Stats { get; set; }
        public double Value { get; set; }

        public ClassicFlatWeightModes? FlatMode { get; set; }

        public ClassicSpecialWeightValue Clone()
        {
            // MemberwiseClone shares the Stats list, so a non-null list is replaced with a copy
            // and edits to the clone's list leave the source untouched.
            var val = (ClassicSpecialWeightValue)MemberwiseClone();
            if (val.Stats != null)
            {
                val.Stats = Stats.ToList();
            }
            return val;
        }

        public double GetStatValue(ClassicWowStats stat, int trinketId = 0, SubSpecs subspec = SubSpecs.None)
        {
            return Value;
        }
    }
}
