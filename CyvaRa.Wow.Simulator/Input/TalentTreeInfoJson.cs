/*
 * Turns a spec's talent rules from input JSON into a TalentInfo. For each tier, the TalentInfo
 * records which columns are worth considering, and it records how a dropped talent falls back to
 * another. CreateInfo first marks the valuable columns for single-target and AoE play from the
 * skip sets. It then resolves four rule lists, strat and cluster for each of ST and AoE, into
 * fallback and link maps keyed by tier and column. Names that cannot be resolved against the
 * TalentTreeJson, and fallbacks that cross tiers, are collected on the TalentInfo instead of
 * stopping the build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyvaRa.Wow.Simulator.Input.Metadata;
using CyvaRa.Wow;

namespace CyvaRa.Wow.Simulator.Input
{
    public class TalentTreeInfoJson : IValidatedEntity
    {
        /// <summary>
        /// The four rule lists are described as lists of TalentInfoJson, and the skip sets take
        /// autocomplete from the talent names.
        /// </summary>
        public static readonly ObjectMetadata Metadata = new ObjectMetadata
        {
            Title = "Talent Tree Info",
            Description = "Info about talents.",
            Type = typeof(TalentTreeInfoJson),
            Properties = new List<PropertyMetadata>()
            {
                new PropertyMetadata
                {
                    Name = nameof(SubSpec),
                    DisplayName = "Spec",
                    Description = "The spec this tree is for.",
                    Type = typeof(SubSpecs),
                    Required = true,
                    IsReadOnly = true,
                    IsTitle = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(UtilityTiers),
                    DisplayName = "Utility Tiers",
                    Description = "These talents tiers 0-based only contain utility talents.",
                    Type = typeof(HashSet<int>),
                    IsIntList = true,
                },
                new PropertyMetadata
                {
                    Name = nameof(NonDpsTalents),
                    DisplayName = "Non-DPS Talents",
                    Description = "These talents do not impact DPS in a meaningful way, used for tank talent guide display only.",
                    Type = typeof(HashSet<string>),
                    IsStringList = true,
                    Autocomplete = "Talent",
                },
                new PropertyMetadata
                {
                    Name = nameof(SkipTalents),
                    DisplayName = "Skip Talents",
                    Description = "These talents can be skipped for all fights, would never be meaningful, e.g. utility talents.",
                    Type = typeof(HashSet<string>),
                    IsStringList = true,
                    Autocomplete = "Talent",
                },
                new PropertyMetadata
                {
                    Name = nameof(StSkipTalents),
                    DisplayName = "Skip Talents (ST)",
                    Description = "These talents can be skipped for single-target fights in addition to Skip Talents. ST = Raid for tanks, and Mythic+ for healers.",
                    Type = typeof(HashSet<string>),
                    IsStringList = true,
                    Autocomplete = "Talent",
                },
                new PropertyMetadata
                {
                    Name = nameof(AoeSkipTalents),
                    DisplayName = "Skip Talents (AoE)",
                    Description = "These talents can be skipped for AoE fights in addition to Skip Talents. AoE = Mythic+ for tanks, and Raid for healers.",
                    Type = typeof(HashSet<string>),
                    IsStringList = true,
                    Autocomplete = "Talent",
                },
                new PropertyMetadata
                {
                    Name = nameof(StInfo),
                    DisplayName = "Strat ST Talents",
                    Description = "Rules for single target bosses. Controls which talent combinations we store estimates for in gearing strategies.",
                    Type = typeof(TalentInfoJson),
                    IsList = true,
                    ListItemTitle = "Rule",
                },
                new PropertyMetadata
                {
                    Name = nameof(AoeInfo),
                    DisplayName = "Strat AoE Talents",
                    Description = "Rules for AoE bosses. Controls which talent combinations we store estimates for in gearing strategies. If there are no AoE rules at all, the single target rules are used.",
                    Type = typeof(TalentInfoJson),
                    IsList = true,
                    ListItemTitle = "Rule",
                },
                new PropertyMetadata
                {
                    Name = nameof(ClusterStInfo),
                    DisplayName = "Cluster ST Talents",
                    Description = "Rules for single target bosses. These rules are used in addition to strat rules to choose talent combos that are relevant for clustering. A cluster rule can also override/replace a strat rule.",
                    Type = typeof(TalentInfoJson),
                    IsList = true,
                    ListItemTitle = "Rule",
                },
                new PropertyMetadata
                {
                    Name = nameof(ClusterAoeInfo),
                    DisplayName = "Cluster Aoe Talents",
                    Description = "Rules for AoE bosses. These rules are used in addition to strat rules to choose talent combos that are relevant for clustering. A cluster rule can also override/replace a strat rule. If there are no AoE rules at all, the single target rules are used.",
                    Type = typeof(TalentInfoJson),
                    IsList = true,
                    ListItemTitle = "Rule",
                },
            },
        };

        public SubSpecs SubSpec;
        /// <summary>
        /// Talents listed here are left out of both the ST and AoE valuable sets, and a null set
        /// counts as empty.
        /// </summary>
        public HashSet<string> SkipTalents;
        /// <summary>
        /// These two sets add exclusions on top of SkipTalents, applied only to the ST set or only
        /// to the AoE set.
        /// </summary>
        public HashSet<string> StSkipTalents;
        public HashSet<string> AoeSkipTalents;
        public HashSet<int> UtilityTiers;
        public HashSet<string> NonDpsTalents;
        /// <summary>
        /// These are the strat and cluster rule lists for ST and AoE, and each one is turned into
        /// its own pair of fallback and link maps.
        /// </summary>
        public List<TalentInfoJson> StInfo;
        public List<TalentInfoJson> AoeInfo;
        public List<TalentInfoJson> ClusterStInfo;
        public List<TalentInfoJson> ClusterAoeInfo;

        public IEnumerable<string> ValidateAll(bool create)
        {
            yield return InputJsonUtility.ValidateObject(Metadata, this, create);
        }

        /// <summary>
        /// Precondition: treeJson must hold a talent at every tier from 0 to 6 and every column
        /// from 1 to 3, because First throws InvalidOperationException when a slot is empty.
        /// </summary>
        public TalentInfo CreateInfo(TalentTreeJson treeJson)
        {
            TalentInfo info = new TalentInfo();
            info.SubSpec = SubSpec;
            // IsClustered is set to true without any condition. BadNames and BadFallbacks start
            // empty, and the helpers below fill them as problems turn up.
            info.IsClustered = true;
            info.ValuableSt = new Dictionary<int, HashSet<int>>();
            info.ValuableAoe = new Dictionary<int, HashSet<int>>();
            info.BadNames = new HashSet<string>();
            info.BadFallbacks = new Dictionary<string, string>();

            for (int tier = 0; tier < 7; tier++)
            {
                // Every tier gets a set even when all of its columns are skipped, so callers can
                // index any tier from 0 to 6 without checking for a missing key.
                info.ValuableSt[tier] = new HashSet<int>();
                info.ValuableAoe[tier] = new HashSet<int>();

                for (int col = 1; col <= 3; col++)
                {
                    var talent = treeJson.Talents.First(x => x.Tier == tier && x.Column == col);
                    // When SkipTalents is null, ?? gives false and nothing is skipped. When
                    // StSkipTalents or AoeSkipTalents is null, the != true test passes and the
                    // column is kept. For example, if only the column 3 talent of tier 2 is in
                    // AoeSkipTalents, then ValuableSt[2] is {1,2,3} and ValuableAoe[2] is {1,2}.
                    if (!(SkipTalents?.Contains(talent.Name) ?? false))
                    {
                        if (StSkipTalents?.Contains(talent.Name) != true)
                        {
                            info.ValuableSt[tier].Add(col);
                        }

                        if (AoeSkipTalents?.Contains(talent.Name) != true)
                        {
                            info.ValuableAoe[tier].Add(col);
                        }
                    }
                }
            }

            // All eight calls share info, so BadNames and BadFallbacks collect the problems from
            // every list. A list that yields no usable rules leaves its map null rather than
            // empty.
            info.FallbackSt = ReadFallbacks(StInfo, treeJson, info);
            info.LinksSt = ReadLinks(StInfo, treeJson, info);
            info.FallbackAoe = ReadFallbacks(AoeInfo, treeJson, info);
            info.LinksAoe = ReadLinks(AoeInfo, treeJson, info);
            info.FallbackStCluster = ReadFallbacks(ClusterStInfo, treeJson, info);
            info.LinksStCluster = ReadLinks(ClusterStInfo, treeJson, info);
            info.FallbackAoeCluster = ReadFallbacks(ClusterAoeInfo, treeJson, info);
            info.LinksAoeCluster = ReadLinks(ClusterAoeInfo, treeJson, info);

            return info;
        }

        /// <summary>
        /// Builds a map from tier to a map of from-column to fallback column, using only rules that
        /// name a fallback and have no links. For example, a rule for a talent at tier 3 column 1
        /// whose fallback is at tier 3 column 2 stores fallbacks[3][1] = 2. If either name is
        /// unknown, the rule is skipped. A fallback on a different tier goes into BadFallbacks
        /// instead of the map.
        /// </summary>
        private Dictionary<int, Dictionary<int, int>> ReadFallbacks(List<TalentInfoJson> list, TalentTreeJson tree, TalentInfo info)
        {
            var fallbacks = new Dictionary<int, Dictionary<int, int>>();

            foreach (var cluster in list.If())
            {
                if (!string.IsNullOrEmpty(cluster.Fallback))
                { // don't process a talent that has links as a from talent
                    // A LinkedTo that is null and one that is empty both count as having no links,
                    // because the null-conditional comparison yields false for null.
                    if (!(cluster.LinkedTo?.Count > 0))
                    {
                        var from = GetTalentCoords(cluster.Name, tree, info);
                        var to = GetTalentCoords(cluster.Fallback, tree, info);

                        if (from.Tier != -1 && to.Tier != -1)
                        {
                            if (from.Tier != to.Tier)
                            {
                                info.BadFallbacks[cluster.Name] = cluster.Fallback;
                            }
                            else
                            {
                                // If two rules name the same talent, the later rule's column
                                // overwrites the earlier one's.
                                fallbacks.GetOrAdd(from.Tier)[from.Column] = to.Column;
                            }
                        }
                    }
                }
            }

            // Returns null instead of an empty map, so callers must read null as meaning there are
            // no fallbacks.
            return fallbacks.Count == 0 ? null : fallbacks;
        }

        /// <summary>
        /// Builds a map from tier to a map of from-column to TalentLink, for rules whose fallback
        /// sits on the same tier as the rule's own talent. RequiredTalents groups the resolved
        /// LinkedTo names by tier. For example, a rule at tier 4 column 2 whose fallback is column
        /// 1, linked to talents at tier 6 column 3 and tier 6 column 1, stores links[4][2] with
        /// Fallback 1 and RequiredTalents {6: {3, 1}}.
        /// </summary>
        private Dictionary<int, Dictionary<int, TalentInfo.TalentLink>> ReadLinks(List<TalentInfoJson> list, TalentTreeJson tree, TalentInfo info)
        {
            var links = new Dictionary<int, Dictionary<int, TalentInfo.TalentLink>>();

            foreach (var cluster in list.If())
            {
                var from = GetTalentCoords(cluster.Name, tree, info);
                if (from.Tier != -1)
                {
                    // An unresolved fallback gives tier -1, which never equals a resolved from
                    // tier, so the rule is dropped. A fallback on another tier is also dropped
                    // here, and nothing is written to BadFallbacks.
                    var to = GetTalentCoords(cluster.Fallback, tree, info);
                    if (to.Tier == from.Tier)
                    {
                        var link = new TalentInfo.TalentLink();
                        link.RequiredTalents = new Dictionary<int, HashSet<int>>();
                        link.Fallback = to.Column;

                        foreach (var reqName in cluster.LinkedTo.If())
                        {
                            var reqCoords = GetTalentCoords(reqName, tree, info);
                            // GetTalentCoords records each unknown required name in BadNames, and
                            // the name is skipped while the other links are kept.
                            if (reqCoords.Tier != -1)
                            {
                                link.RequiredTalents.GetOrAdd(reqCoords.Tier).Add(reqCoords.Column);
                            }
                        }

                        // If none of a rule's linked names resolve, the rule stores nothing here.
                        // ReadFallbacks also skips rules that have links, so such a talent gets
                        // neither a link nor a fallback from this list.
                        if (link.RequiredTalents.Count > 0)
                        {
                            links.GetOrAdd(from.Tier)[from.Column] = link;
                        }
                    }
                }
            }

            return links.Count == 0 ? null : links;
        }

        /// <summary>
        /// Resolves a code name to its grid position by taking the first talent whose name matches
        /// exactly. On a miss, it adds the name to info.BadNames and returns (-1, -1), and callers
        /// test that through Tier.
        /// </summary>
        private (int Tier, int Column) GetTalentCoords(string name, TalentTreeJson tree, TalentInfo info)
        {
            var talent = tree.Talents.FirstOrDefault(x => x.Name == name);
            if (talent == null)
            {
                info.BadNames.Add(name);
                return (-1, -1);
            }

            return (talent.Tier, talent.Column);
        }
    }
}
