using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyvaRa.Wow.Classic
{
    /// <summary>
    /// Settings for which optimally we cannot assign defaults.
    /// </summary>
    public class ClassicOptCustomSettings
    {
        public Dictionary<ClassicSlots, int> PreferredEnchant { get; set; } = new Dictionary<ClassicSlots, int>();

        public bool HasMods { get; set; }

        public bool HasHealerSpellRules { get; set; }

        /// <summary>
        /// Restricts allowed casting of any spell that would otherwise apply to HoTs
        /// </summary>
        public List<HealerSpellRule> HealerSpellRules { get; set; } = new List<HealerSpellRule>();

        /// <summary>
        /// A healer rule: which spell and rank to cast, and what share of casts and overheal to
        /// assume.
        /// </summary>
        public class HealerSpellRule
        {
            public int SpellId { get; set; }
            /// <summary>
            /// <=0 for max/current rank, otherwise a rank multiplied that will result in an absolute rank increase
            /// when looking with a BuildPlan down the rank order of the spell
            /// </summary>
            public int Rank { get; set; }
            /// <summary>
            /// Percent of casts to house. Currently between 0 and 100
            /// </summary>
            public double PercentCasts { get; set; }
            public double PercentOverheal { get; set; }
        }

        /// <summary>
        /// Gets a cache key that is consistent given the settings. Currently always empty.
        /// </summary>
        /// <returns></returns>
        public string ToCacheKey()
        {
            return "";
        }

        /// <summary>
        /// Does nothing for any subspec.
        /// </summary>
        public void Validate(SubSpecs subspec)
        {
        }
    }
}
