/*
 * Holds one artifact trait: its ids, position in the UI, type, base rank and flags for which tree
 * it belongs to and which roles it serves. The rank helpers work out how many ranks a trait may
 * hold. Minor traits outside the extra tree are one rank short of BaseMaxRank, either always
 * (GetActivateRank) or until the point total is high enough (GetMaxRank). CanActivate uses
 * GetActivateRank on every trait and neighbour, together with a map of current ranks, to decide
 * whether this trait may be bought next. Validation works through the shared Metadata, as in the
 * other input types.
 */
namespace CyvaRa.Wow.Simulator.Input
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using CyvaRa.Wow.Simulator.Input.Metadata;

    public class ArtifactPowerJson : IValidatedEntity
    {
        public const int EXTRA_THRESHOLD = 34;
        public const int FINAL_THRESHOLD = 51;
        public int Id;
        public int SpellId;
        public string Name;
        public string Title;
        public string Icon;
        public int RelicType;
        public int BaseMaxRank;
        public double X;
        public double Y;

        /// <summary>
        /// Chooses the rules CanActivate and the rank helpers apply: Start, Final, ExtraStart,
        /// RankPassive and Minor each have their own branch.
        /// </summary>
        public ArtifactPowerTypes PowerType;

        /// <summary>
        /// Ids of linked traits. CanActivate requires each of them to be a key of the powersById
        /// map it is given.
        /// </summary>
        public HashSet<int> Neighbors;

        /// <summary>
        /// IsMain traits gate the ExtraStart trait in CanActivate, and IsExtra traits stay closed
        /// until an ExtraStart trait has a rank.
        /// </summary>
        public bool IsMain;

        public bool IsExtra;

        public HashSet<string> RequiredTalents;

        public bool OnlyAoe;

        public bool NotDps;

        public bool NotHps;

        public bool NotNps;

        /// <summary>
        /// totalRanks is the whole point count including the starting trait. Only non-extra Minor
        /// traits are capped one below BaseMaxRank, and only while the adjusted count is under 35.
        /// For example, with BaseMaxRank 4, a total of 30 becomes 29 and returns 3, and a total of
        /// 36 becomes 35 and returns 4.
        /// </summary>
        public int GetMaxRank(int totalRanks)
        {
            totalRanks--; // actual starting spell is not counted
            if (PowerType == ArtifactPowerTypes.Minor)
            {
                if (!IsExtra && totalRanks < 35)
                {
                    return this.BaseMaxRank - 1;
                }
                return this.BaseMaxRank;
            }
            else
            {
                return this.BaseMaxRank;
            }
        }

        /// <summary>
        /// Maps a flag onto the point-count overload. True passes 36, which becomes 35 after the
        /// decrement and gives the full BaseMaxRank. False passes 0, which becomes -1 and gives the
        /// reduced cap for non-extra minors.
        /// </summary>
        public int GetMaxRank(bool inExtra)
        {
            return this.GetMaxRank(inExtra ? 36 : 0);
        }

        /// <summary>
        /// Rank that counts as filled for unlock checks. It applies the same one-rank reduction as
        /// GetMaxRank for non-extra minors, but whatever the point count, so a minor with
        /// BaseMaxRank 3 counts as filled at 2.
        /// </summary>
        public int GetActivateRank()
        {
            if (PowerType == ArtifactPowerTypes.Minor && !IsExtra)
            {
                return this.BaseMaxRank - 1;
            }
            else
            {
                return this.BaseMaxRank;
            }
        }

        /// <summary>
        /// current maps trait Id to purchased rank, and powersById holds every trait of the
        /// artifact. Start traits return early. Otherwise a single pass collects three tree-wide
        /// flags, the type rules below are applied in order, and the result falls through to a
        /// neighbour check. That check is true if any Id in Neighbors has a current rank of at
        /// least its activation rank. An empty Neighbors set gives false.
        /// </summary>
        public bool CanActivate(Dictionary<int, int> current, Dictionary<int, ArtifactPowerJson> powersById)
        {
            // it's always possible to buy the starting spell
            if (PowerType == ArtifactPowerTypes.Start)
            {
                return true;
            }

            // check if the whole "main" tree block has been filled
            bool isMainComplete = true;

            // check if the whole "main" block has been filled to its activation ranks, so that this current spell in Extra becomes purchasable
            bool isMainCompleteFinal = true;

            // check if this has been purchased in the extra tier
            bool isExtraStarted = false;
            // Ranks are read through GetOrDefault with 0 as the fallback, so a trait missing from
            // current is treated as unbought.
            foreach (var power in powersById.Values)
            {
                var rank = current.GetOrDefault(power.Id, 0);
                // This test uses the full BaseMaxRank, not the activation rank, so every non-Final
                // trait, including extras and minors, must be at full base rank for Final to open.
                if (power.PowerType != ArtifactPowerTypes.Final)
                {
                    if (rank < power.BaseMaxRank)
                    {
                        isMainComplete = false;
                    }
                }
                // Checks only IsMain traits, and only up to the activation rank, so non-extra
                // minors count at one below their base rank here.
                if (power.IsMain && rank < power.GetActivateRank())
                {
                    isMainCompleteFinal = false;
                }
                // Buying any ExtraStart trait marks the extra tree as started.
                if (power.PowerType == ArtifactPowerTypes.ExtraStart && rank > 0)
                {
                    isExtraStarted = true;
                }
            }

            // Once the extra tree is started, a RankPassive trait returns true before the
            // neighbour check runs.
            if (PowerType == ArtifactPowerTypes.RankPassive && isExtraStarted)
            {
                return true;
            }

            if (PowerType == ArtifactPowerTypes.ExtraStart && !isMainCompleteFinal)
            {
                return false;
            }

            // This runs before the Final check, so an IsExtra trait is closed until the extra tree
            // has started, even when a neighbour is filled.
            if (IsExtra && !isExtraStarted) // you can only activate the first Extra if you have an additional point in this tree
            {
                return false;
            }

            if (PowerType == ArtifactPowerTypes.Final && !isMainComplete)
            {
                return false;
            }

            // is there at least one neighbor available in my tier?
            return this.Neighbors.Any(x => current.GetOrDefault(x, 0) >= powersById[x].GetActivateRank());
        }

        /// <summary>
        /// Yields a single validation result for this trait against Metadata.
        /// </summary>
        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Field list for the editor and validator. PowerType, Neighbors, RequiredTalents and the
        /// flag fields are not marked Required.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Artifact Trait",
            Description = "A single Artifact Trait on an Artifact.",
            Type = typeof(ArtifactPowerJson),
            Properties = new List<PropertyMetadata>
            {
                new PropertyMetadata
                {
                    Name = nameof(Title),
                    DisplayName = "Display Name",
                    Description = "Spell display name.",
                    Type = typeof(string),
                    Required = true,
                    IsReadOnly = true,
                    IsTitle = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Name),
                    DisplayName = "Code Name",
                    Description = "Code name for use when referencing this power in formulas.",
                    Type = typeof(string),
                    Required = true,
                    IsReadOnly = true,
                    IsIdentifier = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Id),
                    DisplayName = "ID",
                    Description = "The artifact power ID.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(SpellId),
                    DisplayName = "Spell ID",
                    Description = "The spell ID that corresponds to this power.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Icon),
                    DisplayName = "Icon",
                    Description = "This is auto-updated based on the spell ID.",
                    Type = typeof(string),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(PowerType),
                    DisplayName = "Type",
                    Description = "Different types like starting power, major power, etc.",
                    Type = typeof(ArtifactPowerTypes),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(RelicType),
                    DisplayName = "Relic Type",
                    Description = "Used to link relics to specific powers.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(BaseMaxRank),
                    DisplayName = "Max Rank",
                    Description = "Maximum rank in this power. Relics can take a power beyond the max rank. Until you get 35 points, max rank of minors is 1 lower than this.",
                    Type = typeof(int),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(X),
                    DisplayName = "X",
                    Description = "X position for rendering artifact UI.",
                    Type = typeof(double),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Y),
                    DisplayName = "Y",
                    Description = "Y position for rendering artifact UI.",
                    Type = typeof(double),
                    Required = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(Neighbors),
                    DisplayName = "Neighbors",
                    Description = "A list of neighboring powers, used to draw the links between powers.",
                    Type = typeof(List<int>),
                    IsIntList = true,
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(RequiredTalents),
                    DisplayName = "Required Talents",
                    Description = "A list of talents that are required for this artifact trait to have value (rare).",
                    Type = typeof(HashSet<string>),
                    IsStringList = true,
                    IsReadOnly = true,
                    Autocomplete = "Talent",
                },
                new PropertyMetadata
                {
                    Name = nameof(OnlyAoe),
                    DisplayName = "Only AoE?",
                    Description = "If true, this artifact trait is only good for AoE.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotDps),
                    DisplayName = "Not DPS?",
                    Description = "If true, this artifact trait has no impact on damage.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotHps),
                    DisplayName = "Not HPS?",
                    Description = "If true, this artifact trait has no impact on healing.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NotNps),
                    DisplayName = "Not NPS?",
                    Description = "If true, this artifact trait has no impact on tankiness.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(IsMain),
                    DisplayName = "Main?",
                    Description = "If true, this is part of the main tree, before the extras unlocked by the 35th point.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(IsExtra),
                    DisplayName = "Extra?",
                    Description = "If true, this is part of the 'extra' tree, after the 35th point.",
                    Type = typeof(bool),
                    IsReadOnly = true,
                },
            }
        };
    }
}
