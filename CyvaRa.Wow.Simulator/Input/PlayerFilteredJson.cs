/*
 * Base class for input entities that apply only to certain players. IsValid(SubSpecs) checks role,
 * class and spec alone. The internal overload runs that check on the character's spec, then tests
 * equipped items, race, talent and set-bonus piece counts using a CharacterComplete and a
 * TalentTreeJson. The static PropertyMetadata fields describe each filter for editing, and derived
 * classes such as LookupJson put them in their own metadata lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;

namespace CyvaRa.Wow.Simulator.Input
{
    public class PlayerFilteredJson
    {
        /// <summary>
        /// For the nullable enum filters (race, role, class), null and the enum value 0 both mean
        /// no requirement, because each check tests HasValue and compares against 0.
        /// </summary>
        public Races? RequiredRace;
        public ClassRoles? RequiredRole;
        public Classes? RequiredClass;
        /// <summary>
        /// A null set accepts any spec, while an empty set rejects every spec.
        /// </summary>
        public HashSet<SubSpecs> RequiredSubSpecs;
        public string RequiredTalent;
        /// <summary>
        /// Read only when it has exactly two entries: [0] is the tier and [1] is the number of
        /// pieces needed; arrays of any other length are ignored.
        /// </summary>
        public int[] RequiredSetBonus;
        public HashSet<int> RequiredItems;

        /// <summary>
        /// Returns false at the first filter that fails, checked in the order role, class, spec
        /// set.
        /// </summary>
        public bool IsValid(SubSpecs subspec)
        {
            if (RequiredRole.HasValue && RequiredRole != 0 && !subspec.IsRole(RequiredRole.Value))
            {
                return false;
            }
            if (RequiredClass.HasValue && RequiredClass != 0 && subspec.ToClass() != RequiredClass)
            {
                return false;
            }
            if (RequiredSubSpecs != null && !RequiredSubSpecs.Contains(subspec))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The role, class and spec checks run first and cannot be bypassed. After that, wearing
        /// any item whose Id is in RequiredItems returns true at once, skipping the race, talent
        /// and set-bonus checks. Otherwise those three checks run in that order.
        /// </summary>
        internal virtual bool IsValid(CharacterComplete playerComplete, TalentTreeJson talentJson)
        {
            var profile = playerComplete.Profile.Character;

            if (!IsValid(profile.SubSpec))
            {
                return false;
            }

            // The ?. makes a null RequiredItems compare as false, so a null or empty set simply
            // moves on; null slots in the character's Items are skipped.
            if (RequiredItems?.Count > 0 &&
                playerComplete.Profile.Character.Items.Values.Any(x => x != null && RequiredItems.Contains(x.Id)))
            {
                return true;
            }

            if (RequiredRace.HasValue && RequiredRace != 0 && profile.Race != RequiredRace)
            {
                return false;
            }
            // talentJson is used only here, so it is read only when RequiredTalent is non-null.
            if (RequiredTalent != null && !talentJson.HasTalent(profile, RequiredTalent))
            {
                return false;
            }
            // Example: RequiredSetBonus {19, 2} with three tier-19 items counts 1, then 2, and
            // stops; 2 is not below 2, so the check passes. With only one such item the count
            // stays at 1 and the method returns false. Items with no SetId, a SetId missing from
            // ItemSets, or a set of another tier are not counted.
            if (RequiredSetBonus?.Length == 2)
            {
                var count = 0;
                foreach (var item in playerComplete.Items.Values)
                {
                    if (item.SetId.HasValue && playerComplete.ItemSets.TryGetValue(item.SetId.Value, out var set) && set != null && set.Tier == RequiredSetBonus[0])
                    {
                        count++;
                        // Stopping early cannot change the outcome, because the comparison after
                        // the loop only needs to know whether the count reached the target.
                        if (count >= RequiredSetBonus[1])
                        {
                            break;
                        }
                    }
                }
                // When the required piece count is 0 or less, this check can never fail.
                if (count < RequiredSetBonus[1])
                {
                    return false;
                }
            }

            return true;
        }

        public static readonly PropertyMetadata RequiredRaceMetadata = new PropertyMetadata()
        {
            Name = "RequiredRace",
            DisplayName = "Required Race",
            Description = "Player race required to use this entity.",
            Type = typeof(Races),
            Group = "General",
        };

        public static readonly PropertyMetadata RequiredRoleMetadata = new PropertyMetadata()
        {
            Name = "RequiredRole",
            DisplayName = "Required Role",
            Description = "Player role required to use this entity.",
            Type = typeof(ClassRoles),
            Group = "General",
        };

        public static readonly PropertyMetadata RequiredClassMetadata = new PropertyMetadata()
        {
            Name = "RequiredClass",
            DisplayName = "Required Class",
            Description = "Player class required to use this entity.",
            Type = typeof(Classes),
            Group = "General",
        };

        public static readonly PropertyMetadata RequiredSubSpecsMetadata = new PropertyMetadata()
        {
            Name = "RequiredSubSpecs",
            DisplayName = "Required Specs",
            Description = "Player specs required to use or activate this entity.",
            Type = typeof(HashSet<SubSpecs>),
            IsEnumList = true,
            Autocomplete = "SubSpecs",
            Group = "General",
        };

        public static readonly PropertyMetadata RequiredTalentMetadata = new PropertyMetadata()
        {
            Name = "RequiredTalent",
            DisplayName = "Required Talent",
            Description = "Code name of the talent required to use this entity.",
            Type = typeof(string),
            Autocomplete = "Talent",
            Group = "General",
        };

        public static readonly PropertyMetadata RequiredSetBonusMetadata = new PropertyMetadata()
        {
            Name = "RequiredSetBonus",
            DisplayName = "Required Set Bonus",
            Description = "Set bonus required to use or activate this entity. Enter as tier,bonus e.g. 19,2 for the tier 19 2-piece bonus. " +
                          "Class hall sets are tier -1.",
            Type = typeof(int[]),
            IsIntList = true,
            Group = "General",
        };

        public static readonly PropertyMetadata RequiredItemsMetadata = new PropertyMetadata()
        {
            Name = "RequiredItems",
            DisplayName = "Required Items",
            Description = "IDs of the required items to activate this entity. This is special in that you must meet the other requirements OR this requirement.",
            Type = typeof(HashSet<int>),
            IsIntList = true,
            Group = "General",
        };
    }
}
