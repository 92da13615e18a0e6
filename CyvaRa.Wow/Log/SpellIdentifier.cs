/*
 * Describes one spell or item effect: display data, classification flags, school, buff types and
 * categories, and the modifiers that apply to it. Identity is the pair SpellId plus IsPeriodic,
 * packed into one int by ToKey and GetHashCode, so a spell's periodic and direct parts stay
 * separate keys. Clone rebuilds the collections, so a copy can change without affecting the
 * original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;

namespace CyvaRa.Wow.Log
{
    public class SpellIdentifier : IEquatable<SpellIdentifier>
    {
        public int Id;
        public int SpellId;
        public string TheoryUrl;
        public string Name;
        public string Icon;
        public bool IsItem;
        public bool IsEnchant;
        public bool IsPeriodic;
        public bool IsShield;
        public bool IsHot;
        public bool IsDot;
        public bool IsBuff;
        public bool IsDebuff;
        public bool IsDamage;
        public bool IsHeal;
        public int School;
        public HashSet<RaidBuffTypes> RaidBuffTypes;
        /// <summary>
        /// Bitwise OR of BuffCategories values, built by SetBuffCategories.
        /// </summary>
        public int BuffCategories; // Bitflags
        public BuffTypes BuffType;
        public SubSpecs? SubSpec;
        public Dictionary<BuffCategories, Dictionary<int, int>> ModifiedBy;
        public bool IsPlayerSpell;
        public int CustomGroupSpellId;
        public PowerTypes? PowerType;
        public string Description;

        /// <summary>
        /// True when any listed raid buff type counts as consumable; false when RaidBuffTypes is
        /// null or empty.
        /// </summary>
        public bool IsConsumable()
        {
            if (RaidBuffTypes != null)
            {
                return RaidBuffTypes.Any(x => x.IsConsumable());
            }
            return false;
        }

  
        /// <summary>
        /// Shifts the id left one bit and puts the periodic flag in bit 0: spell 100 gives 200, or
        /// 201 when periodic. Matches GetHashCode, so it keys lookups for the same spell.
        /// </summary>
        public static int ToKey(int spellId, bool isPeriodic)
        {
            return (spellId << 1) | (isPeriodic ? 1 : 0);
        }

        public override int GetHashCode()
        {
            return (SpellId << 1) | (IsPeriodic ? 1 : 0);
        }

        /// <summary>
        /// Compares only SpellId and IsPeriodic; names, flags and all other data are ignored.
        /// </summary>
        public bool Equals(SpellIdentifier o)
        {
            return o.IsPeriodic == IsPeriodic && o.SpellId == SpellId;
        }

        public override string ToString()
        {
            return SpellId + " " + Name;
        }

        /// <summary>
        /// The shallow copy shares strings and copies value fields; the hash set and both levels of
        /// ModifiedBy are rebuilt, so no dictionary is shared with the original.
        /// </summary>
        public SpellIdentifier Clone()
        {
            var clone = (SpellIdentifier)MemberwiseClone();

            if (RaidBuffTypes != null)
            {
                clone.RaidBuffTypes = new HashSet<RaidBuffTypes>(RaidBuffTypes);
            }
            if (ModifiedBy != null)
            {
                clone.ModifiedBy = new Dictionary<BuffCategories, Dictionary<int, int>>();
                foreach (var kv in ModifiedBy)
                {
                    clone.ModifiedBy[kv.Key] = new Dictionary<int, int>(kv.Value);
                }
            }
            
            return clone;
        }

        /// <summary>
        /// ORs all categories into one int; a null list leaves BuffCategories unchanged, and an
        /// empty one sets it to None.
        /// </summary>
        public void SetBuffCategories(IEnumerable<BuffCategories> categories)
        {
            if (categories == null)
            {
                return;
            }
            var bc = CyvaRa.Wow.BuffCategories.None;
            foreach (var i in categories)
            {
                bc = bc | i;
            }
            BuffCategories = (int)bc;
        }
    }
}
