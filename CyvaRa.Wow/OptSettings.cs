/*
 * Holds one character's optimizer options and turns them into normalized settings, item, gem and
 * enchant filters, and cache keys. Validate repairs or forces option values and replaces null
 * collections, and the key builders and ItemFilter read those collections without null checks of
 * their own, so Validate is meant to run first. ItemFilter accepts an item when at least one of
 * its sources passes the PvP, crafted, world and boss rules, and ApplyFilter applies it to a list
 * in place. The static BestRandomVariant picks one random-stat variant by role and loads that item
 * from the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
    public class OptSettings
    {
        /// <summary>
        /// Used both as the default TufThreshold and as the cap that Validate enforces.
        /// </summary>
        public const int MAX_TUF_THRESHOLD = 21;
        public bool IsBib { get; set; }
        public Specs Spec { get; set; }
        public string Id { get; set; }
        public string Label { get; set; }
        // Strategy
        public int StrategyVersion { get; set; }
        public string StrategyId { get; set; }
        /// <summary>
        /// Validate turns 0 or values above the cap into 21. For user strategies only a negative
        /// value survives, and it becomes -1.
        /// </summary>
        public int TufThreshold { get; set; } = MAX_TUF_THRESHOLD;
        public int[] Talents { get; set; }
        // General exclusion logic
        public HashSet<int> ExcludedInventoryItems { get; set; } = new HashSet<int>();
        public HashSet<string> ExcludedItems { get; set; } = new HashSet<string>();
        /// <summary>
        /// Keyed by difficulty, then by zone, then the set of excluded boss names in that zone.
        /// IsExcluded reads it in that order.
        /// </summary>
        public Dictionary<Difficulties, Dictionary<string, HashSet<string>>> ExcludedBosses { get; set; } = new Dictionary<Difficulties, Dictionary<string, HashSet<string>>>();
        public RandomVariantModes RandomVariantMode { get; set; } = RandomVariantModes.OnlyTwoEqualStats;
        public int? ItemLevelMin { get; set; }
        public int? ItemLevelMax { get; set; }
        public PvpThresholds PvpLevel { get; set; } = PvpThresholds.Elite;
        public MythicPlusLevels MythicPlus { get; set; }
        public MythicPlusLevels MythicPlusAzerite { get; set; }
        public CraftedThresholds CraftedLevel { get; set; }
        public bool ExcludeBoe { get; set; }
        public bool ExcludeWorldQuests { get; set; }
        public bool ExcludeArathi { get; set; }
        public bool ExcludeDarkshore { get; set; }
        public ItemQualities GemQuality { get; set; } = ItemQualities.Epic;
        public EnchantThresholds EnchantThreshold { get; set; }
        public double BibModScoreThreshold { get; set; } = 0.005;
        public double BibAzeriteScoreThreshold { get; set; } = 0.005;
        public int BibFavoredAzeriteId { get; set; }
        public WowStats BibFavoredStat { get; set; }
        public bool DazarGiftOfLoa { get; set; }
        // UPG
        public double UpgGainThreshold { get; set; } = 0.002;
        // Advanced
        public OptimizerLocks Locks { get; set; } = new OptimizerLocks();
        // Upgrade
        public Dictionary<UpgradeFinderTypes, OptUpgSettings> UpgSettings { get; set; } = new Dictionary<UpgradeFinderTypes, OptUpgSettings>();

        public void Validate()
        {
            // All strategy rules below use only the first sub-spec of Spec.
            var firstSubSpec = Spec.ToSubSpecs().First();

            // A simple strategy key is swapped for the default key of the same sub-spec.
            if (StrategyConstants.SimpleStrategyKeys(firstSubSpec).Contains(StrategyId))
            {
                StrategyId = StrategyConstants.DefaultStrategyKey(firstSubSpec);
            }

            // For tanks on a built-in strategy, an adaptive key at Normal difficulty is rebuilt at
            // Heroic, keeping its simple flag and variant.
            if (!StrategyConstants.IsUserStrategy(StrategyId) && firstSubSpec.IsTank())
            {
                var (isSimple, difficulty, variant) = StrategyConstants.SplitAdaptiveUiKey(firstSubSpec, StrategyId);
                if (difficulty == Difficulties.Normal)
                {
                    StrategyId = StrategyConstants.AdaptiveUiKey(firstSubSpec, isSimple, Difficulties.Heroic, variant);
                }
            }

            // Applied before the user-strategy rule, so a 0 has already become 21 there. Only
            // negative values can end up as -1.
            if (TufThreshold == 0 || TufThreshold > MAX_TUF_THRESHOLD)
            {
                TufThreshold = MAX_TUF_THRESHOLD;
            }

            if (StrategyConstants.IsUserStrategy(StrategyId))
            {
                if (TufThreshold > 0)
                {
                    TufThreshold = MAX_TUF_THRESHOLD;
                }
                else
                {
                    TufThreshold = -1;
                }
            }

            // Zero would switch the threshold off, so it is reset to the 0.005 default. Any other
            // value, negative ones included, is kept.
            if (BibModScoreThreshold == 0)
            {
                BibModScoreThreshold = 0.005;
            }

            if (BibAzeriteScoreThreshold == 0)
            {
                BibAzeriteScoreThreshold = 0.005;
            }

            // Dejankify
            RandomVariantMode = RandomVariantModes.OnlyTwoEqualStats;
            PvpLevel = PvpThresholds.None;

            // Only None, Mythic4, Mythic7 and Mythic10 are kept for Azerite slots. Any other level
            // falls back to None, so it cannot match a dungeon item in ItemFilter.
            if (MythicPlusAzerite != MythicPlusLevels.None && MythicPlusAzerite != MythicPlusLevels.Mythic4 && MythicPlusAzerite != MythicPlusLevels.Mythic7 && MythicPlusAzerite != MythicPlusLevels.Mythic10)
            {
                MythicPlusAzerite = MythicPlusLevels.None;
            }

            // The cache keys and IsExcluded dereference these collections, so a null is replaced
            // by an empty one.
            if (ExcludedInventoryItems == null)
            {
                ExcludedInventoryItems = new HashSet<int>();
            }
            if (ExcludedItems == null)
            {
                ExcludedItems = new HashSet<string>();
            }
            if (ExcludedBosses == null)
            {
                ExcludedBosses = new Dictionary<Difficulties, Dictionary<string, HashSet<string>>>();
            }

            if (Locks == null)
            {
                // New locks inherit IsBib. On existing locks the flag is only ever raised to true
                // here, never cleared.
                Locks = new OptimizerLocks { IsBib = IsBib };
            }
            if (IsBib)
            {
                Locks.IsBib = IsBib;
            }

            if (UpgSettings == null)
            {
                UpgSettings = new Dictionary<UpgradeFinderTypes, OptUpgSettings>();
            }

            foreach (var kvp in UpgSettings)
            {
                kvp.Value.Type = kvp.Key;

                // Only 370, 385 and 395 are accepted emissary item levels. Anything else,
                // including 0, becomes 395.
                if (kvp.Value.EmissaryItemLevel != 370
                    && kvp.Value.EmissaryItemLevel != 385
                    && kvp.Value.EmissaryItemLevel != 395)
                {
                    kvp.Value.EmissaryItemLevel = 395;
                }
            }
        }

        // BIB will change basically every time because option.UpgSettings[Primary].EmissaryItemLevel is being changed between runs
        // This key removes all upgrade settings so we only run the BIB once then do the UPG off of the cached BIS Item
        public string ToBibCacheKey()
        {
            // The order of the entries is part of the key format, and the literal false fills a
            // fixed slot. Talents are joined with no separator, so [1,2,3] gives "123". Upgrade
            // settings, item-level bounds and boss exclusions are left out, so changing them does
            // not change this key.
            var key = new List<object>
            {
                StrategyVersion,
                StrategyId,
                TufThreshold,
                Talents == null ? "" : string.Join("", Talents),
                string.Join(",", ExcludedInventoryItems.If().InOrder()),
                GemQuality,
                EnchantThreshold,
                BibModScoreThreshold,
                BibAzeriteScoreThreshold,
                false,
                BibFavoredAzeriteId,
                BibFavoredStat,
                DazarGiftOfLoa,
            };
            if (Locks != null)
            {
                // With null locks the key simply has one segment fewer.
                key.Add(Locks.ToCacheKey());
            }

            return string.Join("_", key);
        }

        public string ToBisCacheKey()
        {
            // Unlike the BIB key, this one covers the item-source options: excluded item strings,
            // item-level bounds, Mythic+ levels, PvP, crafted and world options. Nullable bounds
            // that are null become empty segments.
            var key = new List<object>
            {
                StrategyVersion,
                StrategyId,
                TufThreshold,
                Talents == null ? "" : string.Join("", Talents),
                string.Join(",", ExcludedItems.If().InOrder()),
                ItemLevelMin,
                ItemLevelMax,
                MythicPlus,
                MythicPlusAzerite,
                RandomVariantMode,
                PvpLevel,
                CraftedLevel,
                ExcludeBoe,
                ExcludeWorldQuests,
                ExcludeArathi,
                ExcludeDarkshore,
                GemQuality,
                EnchantThreshold,
                false,
                DazarGiftOfLoa,
            };
            var sb = new List<string>();

            // Difficulties and zones are ordered by key, so the same exclusions give the same text
            // whatever their insertion order. For example, Heroic with zone ZoneA excluding bosses
            // A and B yields "Heroic=ZoneA:A,B" (assuming InOrder orders the names). Difficulties
            // are separated by a backslash.
            foreach (var kvpDiff in ExcludedBosses.If().OrderBy(x => x.Key))
            {
                var bosses = new List<string>();
                foreach (var kvpBoss in kvpDiff.Value.If().OrderBy(x => x.Key))
                {
                    bosses.Add(kvpBoss.Key + ":" + string.Join(",", kvpBoss.Value.If().InOrder()));
                }

                sb.Add($"{kvpDiff.Key}=" + string.Join("|", bosses));
            }

            key.Add(string.Join(@"\", sb));
            if (Locks != null)
            {
                key.Add(Locks.ToCacheKey());
            }

            return string.Join("_", key);
        }

        public string ToUpgCacheKey(UpgradeFinderTypes type)
        {
            // A type with no settings leaves typeSetting null, which string.Join writes as an
            // empty final segment after the "~".
            UpgSettings.TryGetValue(type, out var typeSetting);
            return string.Join("~", new object[] { ToBibCacheKey(), UpgGainThreshold, typeSetting?.ToCacheKey() });
        }

        public bool EnchantFilter(Enchant enchant, Slots slot)
        {
            // These three rune enchants are accepted before any threshold check.
            if (enchant.Id == (int)EnchantIds.RuneOfRazorice || enchant.Id == (int)EnchantIds.RuneOfTheFallenCrusader || enchant.Id == (int)EnchantIds.RuneOfTheStoneskinGargoyle)
            {
                return true;
            }

            // The enchant is rejected in three cases: when enchants are off entirely; for weapon
            // slots, only at exactly NoExpensiveMats; and for other slots, when the enchant is
            // epic quality and the threshold is NoEmbellishments or anything the enum orders above
            // it. Weapon enchants at stricter thresholds therefore pass.
            if (EnchantThreshold == EnchantThresholds.None
                || (GearConstants.WeaponSlots.Contains(slot) && EnchantThreshold == EnchantThresholds.NoExpensiveMats)
                || (!GearConstants.WeaponSlots.Contains(slot)
                    && enchant.SummaryQuality == ItemQualities.Epic
                    && EnchantThreshold >= EnchantThresholds.NoEmbellishments))
            {
                return false;
            }

            return true;
        }

        public bool GemFilter(Item gem)
        {
            // Gems in the JC list ignore their own quality and need GemQuality of at least Epic.
            if (GearConstants.ItemIds.JcGems.Contains(gem.Id))
            {
                if (GemQuality < ItemQualities.Epic)
                {
                    return false;
                }
            }
            else if (GemQuality < gem.Quality)
            {
                return false;
            }

            return true;
        }

        public bool ItemFilter(Item item, CharacterProfile player)
        {
            // Lifted comparisons on the nullable bounds are false when a bound is null, so an
            // unset minimum or maximum never rejects an item.
            if (item.RequiredLevel > player.Level
                || ItemLevelMin > item.ItemLevel
                || ItemLevelMax < item.ItemLevel)
            {
                return false;
            }

            // A null item faction, or a Neutral player, skips the faction check.
            if (item.Faction != null && player.Faction != Factions.Neutral && item.Faction != player.Faction)
            {
                return false;
            }

            // Profession items need a profession level above 0. BoE items are dropped only when
            // ExcludeBoe is set. Failing either falls through to the final return false.
            if ((item.Profession == null || player.ProfessionLevel(item.Profession.Value) > 0) && (item.BindType != ItemBindTypes.BindOnEquip || !ExcludeBoe))
            {
                var showForSource = item.Sources == null; // For cached items where we don't have sources dont mark as true by default
                // Each source is judged in turn. A continue rejects that source and tries the next
                // one. Reaching the end of the loop body accepts the item at once. A break inside
                // a switch only leaves the switch, so it leads to acceptance.
                foreach (var source in item.Sources.If())
                {
                    if (source.Type == ItemSourceTypes.Pvp)
                    {
                        // With None every PvP source is rejected. Combatant rejects Gladiator and
                        // Elite descriptions. Gladiator accepts only Elite. Other levels have no
                        // case and are accepted.
                        switch (PvpLevel)
                        {
                            case PvpThresholds.None:
                                continue;
                            case PvpThresholds.Combatant:
                                if (source.Description == "Gladiator" || source.Description == "Elite")
                                {
                                    continue;
                                }

                                break;
                            case PvpThresholds.Gladiator:
                                if (source.Description != "Elite")
                                {
                                    continue;
                                }

                                break;
                        }
                    }
                    else if (source.Type == ItemSourceTypes.Crafted)
                    {
                        // Each crafted threshold rejects crafted sources above its item-level cap:
                        // 400, 385, 370, 340 or 300. For example, DazarNormal rejects a 390 item
                        // but accepts a 385 one. None rejects every crafted source.
                        switch (CraftedLevel)
                        {
                            case CraftedThresholds.None:
                                continue;
                            case CraftedThresholds.DazarHeroic:
                                if (item.ItemLevel > 400)
                                {
                                    continue;
                                }

                                break;
                            case CraftedThresholds.DazarNormal:
                                if (item.ItemLevel > 385)
                                {
                                    continue;
                                }

                                break;
                            case CraftedThresholds.UldirHeroic:
                                if (item.ItemLevel > 370)
                                {
                                    continue;
                                }

                                break;
                            case CraftedThresholds.UldirNormal:
                                if (item.ItemLevel > 340)
                                {
                                    continue;
                                }

                                break;
                            case CraftedThresholds.LowLevel:
                                if (item.ItemLevel > 300)
                                {
                                    continue;
                                }

                                break;
                        }
                    }
                    else if (source.Type == ItemSourceTypes.WorldQuest || source.Type == ItemSourceTypes.RareWorldDrop)
                    {
                        // Arathi Highlands and Darkshore have their own switches, and every other
                        // world source uses ExcludeWorldQuests. An accepted source sets the flag
                        // and the break leaves the loop. An excluded one reaches the continue and
                        // the next source is tried.
                        if (source.Description == "Arathi Highlands")
                        {
                            if (!ExcludeArathi)
                            {
                                showForSource = true;
                                break;
                            }
                        }
                        else if (source.Description == "Darkshore")
                        {
                            if (!ExcludeDarkshore)
                            {
                                showForSource = true;
                                break;
                            }
                        }
                        else
                        {
                            if (!ExcludeWorldQuests)
                            {
                                showForSource = true;
                                break;
                            }
                        }

                        continue;
                    }
                    else
                    {
                        // A source that yields no difficulty cannot be matched to a boss and is
                        // rejected.
                        var (diff, zone, boss) = source.ToBossInfo(item);

                        if (diff == null)
                        {
                            continue;
                        }

                        if (diff == Difficulties.Mythic && zone == "Dungeons")
                        {
                            // Mythic dungeon items are told apart by their first major-variant
                            // bonus id, which is mapped to a Mythic+ level. Azerite slots compare
                            // that level with MythicPlusAzerite, all other slots with MythicPlus.
                            var bonusId = item.BonusIds.If().FirstOrDefault(x => BonusIds.IsMajorVariant(x));

                            if (GearConstants.AzeriteSlots.Contains(item.Slot))
                            {
                                if (BonusIds.BonusIdToMythicPlus[bonusId] != MythicPlusAzerite)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                if (BonusIds.BonusIdToMythicPlus[bonusId] != MythicPlus)
                                {
                                    continue;
                                }
                            }
                        }

                        // After the Mythic+ check the source is still dropped if its difficulty,
                        // zone and boss are excluded in ExcludedBosses.
                        if (IsExcluded(diff.Value, zone, boss))
                        {
                            continue;
                        }
                    }

                    showForSource = true;
                    break;
                }

                // Reached after the loop ends or breaks. It is true when a source was accepted,
                // and also when Sources was null, since the flag then starts true.
                return showForSource;
            }

            return false;
        }

        private bool IsExcluded(Difficulties diff, string zone, string boss)
        {
            if (ExcludedBosses == null)
            {
                return false;
            }

            // A world boss source with no boss name is never treated as excluded.
            if (zone == "WorldBoss" && boss == null)
            {
                return false;
            }

            if (!ExcludedBosses.TryGetValue(diff, out var zones))
            {
                return false;
            }

            if (!zones.TryGetValue(zone, out var bosses))
            {
                return false;
            }

            // A source tied to a zone but to no single boss counts as excluded only when every
            // boss of that zone is excluded. For example, a zone with 8 known bosses needs all 8
            // names in the set.
            if (boss == null)
            {
                return bosses.Count == WowConstants.Bosses.BossesByZoneKey[zone].Length;
            }

            return bosses.Contains(boss);
        }

        public void ApplyFilter(List<Item> items, CharacterProfile player)
        {
            // Walking backwards keeps the indices of unvisited items valid after each RemoveAt.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (!ItemFilter(item, player))
                {
                    items.RemoveAt(i);
                    continue;
                }
            }
        }

        public static Item BestRandomVariant(RandomVariantModes mode, Item item, ItemVariationData disVariants, int playerLevel, SubSpecs subspec, IWowDataRepository wowRepo)
        {
            // With no random variants the caller still gets a clone, never the original item.
            if (!(disVariants.RandomVariants?.Count > 0))
            {
                return item.Clone();
            }

            // Candidates widen in up to three steps: first those passing the requested mode, then
            // those with more than one stat, then every variant. The sequences are lazy, so they
            // are re-enumerated by each Any and FirstOrDefault below.
            var stats = disVariants.RandomVariants.SelectMany(x => x.Value).Where(x => RandomVariantFilter(mode, x));
            if (!stats.Any())
            {
                mode = RandomVariantModes.ExcludeSingleStat;
                stats = disVariants.RandomVariants.SelectMany(x => x.Value).Where(x => RandomVariantFilter(mode, x));
                if (!stats.Any())
                {
                    stats = disVariants.RandomVariants.SelectMany(x => x.Value);
                }
            }

            // Reached when the variant lists exist but hold no entries at all.
            if (!stats.Any())
            {
                return item.Clone();
            }

            ItemVariationData.RandomVariantData bestStats = null;

            // Each role tries stat pairs in priority order and takes the first variant that has
            // both stats. Tanks try Mastery with Versatility, then Haste with Versatility, then
            // Versatility alone, and finally any variant.
            if (subspec.IsTank())
            {
                bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Mastery) && x.Stats.ContainsKey(WowStats.Versatility));
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Haste) && x.Stats.ContainsKey(WowStats.Versatility));
                }
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Versatility));
                }
                if (bestStats == null)
                {
                    bestStats = stats.First();
                }
            }
            else if (subspec.IsHealer())
            {
                bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Mastery) && x.Stats.ContainsKey(WowStats.Versatility));
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.CriticalStrike) && x.Stats.ContainsKey(WowStats.Mastery));
                }
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Mastery));
                }
                if (bestStats == null)
                {
                    bestStats = stats.First();
                }
            }
            else
            {
                // All other specs try Critical Strike with Haste, then Critical Strike with
                // Mastery, then Haste with Mastery, then Mastery alone, and finally any variant.
                bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.CriticalStrike) && x.Stats.ContainsKey(WowStats.Haste));
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.CriticalStrike) && x.Stats.ContainsKey(WowStats.Mastery));
                }
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Haste) && x.Stats.ContainsKey(WowStats.Mastery));
                }
                if (bestStats == null)
                {
                    bestStats = stats.FirstOrDefault(x => x.Stats.ContainsKey(WowStats.Mastery));
                }
                if (bestStats == null)
                {
                    bestStats = stats.First();
                }
            }

            // The chosen variant is applied by adding its bonus id to the item's bonus ids and
            // building a unique id. The variant item is then loaded from the repository for this
            // level and sub-spec, not copied from the input item.
            var uid = ItemBase.CreateUniqueId(item.Id, ItemBase.AddBonusId(item.BonusIds, bestStats.BonusId), item.Upgrade, item.Level, item.FakeIlvl);
            return wowRepo.Item(uid, playerLevel, subspec);
        }

        private static bool RandomVariantFilter(RandomVariantModes mode, ItemVariationData.RandomVariantData rando)
        {
            switch (mode)
            {
                case RandomVariantModes.ExcludeSingleStat:
                    // This mode keeps only variants with more than one stat.
                    return rando.Stats.If().Count() > 1;
                case RandomVariantModes.OnlyTwoEqualStats:
                    // This mode needs exactly two stats of equal value. For example, {Crit: 50,
                    // Haste: 50} passes and {Crit: 60, Haste: 40} fails.
                    if (rando.Stats.If().Count() != 2)
                    {
                        return false;
                    }

                    // -1 marks that no value has been read yet. The first stat's value is stored
                    // and the second must equal it.
                    double stat = -1;
                    foreach (var kvp in rando.Stats)
                    {
                        if (stat == -1)
                        {
                            stat = kvp.Value;
                        }
                        else
                        {
                            if (kvp.Value != stat)
                            {
                                return false;
                            }
                        }
                    }

                    return true;
                default:
                    // Any other mode applies no filtering.
                    return true;
            }
        }
    }
}
