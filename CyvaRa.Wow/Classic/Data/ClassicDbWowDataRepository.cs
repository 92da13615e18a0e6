/*
 * Serves Classic item, suffix, set, enchant, talent and strategy data from two gzipped blobs read
 * from the database. InitializeAsync must finish first: it fills the raw data store (suffixes,
 * talent metadata) and the item store (JSON strings plus id-to-index maps), and every lookup reads
 * those fields. Items are deserialized on demand, kept in a shared LRU cache and handed out as
 * clones, so suffix names and stats can be applied per call. Variation data is built once per
 * partial id and kept in a concurrent dictionary. Derived classes can replace the initialization
 * hook and both blob loads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Data;

namespace CyvaRa.Wow.Classic.Data
{
    public class ClassicDbWowDataRepository : IClassicWowDataRepository
    {
        protected readonly WowSettings _settings;
        protected readonly IWowDatabase _db;
        /// <summary>
        /// Holds suffix and talent data; it is null until InitializeAsync completes, and every
        /// suffix lookup reads it.
        /// </summary>
        private RawDataStore _rawItemData;
        /// <summary>
        /// Item, set and enchant JSON with their index maps; null until InitializeAsync completes.
        /// </summary>
        private ItemStore _items;
        /// <summary>
        /// Keyed by the item id as text and capped at 5000 entries; cached entries are never handed
        /// out directly, only clones of their Item.
        /// </summary>
        private readonly LruCache<ItemStoreEntry> _itemStoreCache = new LruCache<ItemStoreEntry>(5000);
        /// <summary>
        /// Keyed by PartialId; it is a concurrent dictionary so parallel ItemVariations calls can
        /// fill it, and the first stored value is kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, ClassicItemVariationData> _variantData = new ConcurrentDictionary<string, ClassicItemVariationData>();

        public ClassicDbWowDataRepository(WowSettings settings, IWowDatabase db)
        {
            _settings = settings;
            _db = db;
        }

        /// <summary>
        /// The hook is awaited before either load starts, since a derived load may depend on state
        /// the hook sets; the two loads are then started together and awaited in turn, so they
        /// overlap.
        /// </summary>
        public async Task InitializeAsync()
        {
            await OnInitializeAsync();
            var rawTask = GetRawItemDataAsync();
            var itemTask = GetItemDataAsync();

            _rawItemData = await rawTask;
            _items = await itemTask;
        }

        /// <summary>
        /// Looks the name up in every locale map of the region and returns the first English match,
        /// for example EU with "Verdammnisbote" gives "Harbinger of Doom". An unknown region or
        /// name returns the input unchanged; matching uses the default case-sensitive string
        /// comparison.
        /// </summary>
        public string EnglishRealm(WowRegions region, string realm)
        {
            if (_foreignRealmMap.TryGetValue(region, out var regionMap))
                foreach (var locMap in regionMap)
                    if (locMap.Value.TryGetValue(realm, out var enName))
                        return enName;

            return realm;
        }

        /// <summary>
        /// The default hook does nothing and completes at once.
        /// </summary>
        protected virtual Task OnInitializeAsync()
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Reads the blob whose id derives from ClassicItemVersion, so changing that setting
        /// selects different data.
        /// </summary>
        protected virtual Task<RawDataStore> GetRawItemDataAsync()
        {
            return _db.GetGzippedBlobAsync<RawDataStore>("wow-rawdata-classic", WowDb.BlobIdRawItemData(_settings.ClassicItemVersion), false);
        }

        protected virtual Task<ItemStore> GetItemDataAsync()
        {
            return _db.GetGzippedBlobAsync<ItemStore>("wow-rawdata-classic", WowDb.BlobIdItemData(_settings.ClassicItemVersion), false);
        }

        /// <summary>
        /// Maps the id to a position in RawItems and returns null when the id is unknown. A cache
        /// miss deserializes that JSON and stores it. The returned entry carries a clone of the
        /// cached Item, so callers may change it without touching the cache, while Meta is the
        /// cached object itself and must be treated as read-only.
        /// </summary>
        private ItemStoreEntry GetItemStoreEntry(int id)
        {
            if (!_items.ItemMap.TryGetValue(id, out var index))
                return null;

            if (!_itemStoreCache.TryGet(id.ToString(), out var item))
            {
                item = JsonUtility.DeserializeObject<ItemStoreEntry>(_items.RawItems[index]);
                _itemStoreCache.Add(id.ToString(), item);
            }

            return new ItemStoreEntry { Item = item.Item.Clone(), Meta = item.Meta };
        }

        /// <summary>
        /// A null description gives null; otherwise the lookup goes by its UniqueId.
        /// </summary>
        public ClassicItem Item(ClassicCharacterItem desc, int playerLevel = ClassicWowConstants.PlayerLevel, SubSpecs subspec = SubSpecs.None)
        {
            if (desc == null)
                return null;
            return Item(desc.UniqueId, playerLevel, subspec);
        }

        /// <summary>
        /// Returns null for an empty id or an unknown item. Fake trinkets, blank items and ids
        /// carrying a fake item level throw NotSupportedException.
        /// </summary>
        public ClassicItem Item(string uniqueId, int playerLevel = ClassicWowConstants.PlayerLevel, SubSpecs subspec = SubSpecs.None)
        {
            if (string.IsNullOrEmpty(uniqueId))
                return null;
            // Of the six parts of the unique id, only the item id, suffix id and fake item level
            // are used here.
            var (itemId, _, suffix, _, _, fakeIlvl) = ClassicItemBase.SplitUniqueId(uniqueId);
            if (GearConstants.IsFakeTrinket(itemId))
                throw new NotSupportedException();
            if (GearConstants.IsBlankItem(itemId))
                throw new NotSupportedException();

            var item = GetItemStoreEntry(itemId);
            if (item == null)
                return null;

            // A suffix id missing from the raw suffixes is ignored and the item comes back without
            // it. A known one appends its name and overwrites, rather than adds to, each listed
            // stat: base Stamina 4 with a suffix giving Stamina 7 yields 7.
            if (suffix != null && _rawItemData.Suffixes.TryGetValue(suffix.Value, out var rawSuffix))
            {
                item.Item.Suffix = suffix.Value;
                item.Item.Name = item.Item.Name + " " + rawSuffix.Name;
                foreach (var stat in rawSuffix.Stats)
                {
                    item.Item.Stats[stat.Key] = stat.Value;
                }
            }            

            // This check runs after the lookup, so an unknown item id returns null even when a
            // fake item level is present.
            if (fakeIlvl.HasValue)
                throw new NotSupportedException();

            return item.Item;
        }

        /// <summary>
        /// Null for an unknown id; the metadata object is shared with the cache.
        /// </summary>
        public ClassicItemMetadata ItemMetadata(int id)
        {
            return GetItemStoreEntry(id)?.Meta;
        }

        public List<ClassicItem> ItemList(SubSpecs subspec, ClassicSlots slot, int playerLevel = ClassicWowConstants.PlayerLevel)
        {
            // Finger2 and Trinket2 are mapped to their other slot so both rings or both trinkets
            // share one list.
            if (slot == ClassicSlots.Finger2 || slot == ClassicSlots.Trinket2)
                slot = slot.OtherSlot();

            // A subspec other than None must be a key of IndexMap, since the indexer throws for a
            // missing key; a missing slot gives an empty list.
            if (subspec == SubSpecs.None || slot == ClassicSlots.None || !_items.IndexMap[subspec].ContainsKey(slot))
                return new List<ClassicItem>();

            var list = new List<ClassicItem>();

            (var startIndex, var length) = _items.IndexMap[subspec][slot];

            // Reads the half-open slice of RawIndexes given by the map: startIndex 120 and length
            // 3 covers entries 120 to 122. Each entry is a unique id; unknown items are skipped,
            // while ids that Item rejects let its NotSupportedException escape.
            for (int i = startIndex; i < startIndex + length; i++)
            {
                var item = Item(_items.RawIndexes[i], playerLevel, subspec);
                if (item != null)
                    list.Add(item);
            }

            return list;
        }

        /// <summary>
        /// Returns the cached result for the item's PartialId when present. Otherwise it groups the
        /// item's random variants by suffix name and, for each suffix id, records only the stats
        /// the suffix raises above the base item. Base Stamina 4 and a suffix setting Stamina 7 and
        /// Agility 3 gives Stamina 3 and Agility 3, while lowered or unchanged stats are dropped.
        /// </summary>
        public ClassicItemVariationData ItemVariations(ClassicItem item)
        {
            if (_variantData.TryGetValue(item.PartialId, out var vd))
                return vd;

            // Requires item.Id to be known to the item store; Meta comes from the cache and is
            // only read here.
            var dtl = GetItemStoreEntry(item.Id);
            var it = dtl.Item;
            var meta = dtl.Meta;
            vd = new ClassicItemVariationData { Id = item.Id };
            if (meta.RandomVariants != null && meta.RandomVariants.Length > 0)
            {
                if (meta.RandomVariants?.Length > 0)
                {
                    vd.RandomVariants = new Dictionary<string, ClassicItemVariationData.RandomVariantData[]>();
                    var vars = GetRandomVariants(meta);
                    // GetRandomVariants returns null when no variant id has a raw suffix, and then
                    // RandomVariants stays an empty dictionary.
                    foreach (var pair in vars ?? new Dictionary<string, List<int>>())
                    {
                        var dicKey = pair.Key;
                        vd.RandomVariants[dicKey] = new ClassicItemVariationData.RandomVariantData[pair.Value.Count];
                        for (int i = 0; i < pair.Value.Count; i++)
                        {
                            int randomPropId = pair.Value[i];
                            // Each variant works on its own clone, so the base item keeps its
                            // original stats for the difference taken below.
                            var newIt = it.Clone();
                            if (_rawItemData.Suffixes.TryGetValue(randomPropId, out var rawSuffix))
                            {
                                newIt.Name = newIt.Name + " " + rawSuffix.Name;
                                foreach (var stat in rawSuffix.Stats)
                                {
                                    newIt.Stats[stat.Key] = stat.Value;
                                }
                            }
                            var ns = new Dictionary<ClassicWowStats, int>();
                            foreach (var ns2 in newIt.Stats)
                            {
                                var baseStat = it.Stats.GetOrDefault(ns2.Key, 0);
                                var stat = ns2.Value - baseStat;
                                if (stat > 0)
                                    ns.IncrementItem(ns2.Key, stat);
                            }

                            vd.RandomVariants[dicKey][i] = new ClassicItemVariationData.RandomVariantData
                            {
                               SuffixId = randomPropId,
                               Stats = ns
                            };
                        }
                        // Orders a group's variants by one stat. The keys of the group's first
                        // variant, sorted by enum name, pick the alphabetically first stat, and
                        // variants sort ascending by its value, with a missing stat counting as 0.
                        // If that first variant raised no stat, the group keeps ascending suffix
                        // id order.
                        var stats = vd.RandomVariants[dicKey][0].Stats.Keys.ToList();
                        if (stats.Count > 0)
                        {
                            stats.Sort((a, b) => a.ToString().CompareTo(b.ToString()));
                            Array.Sort(vd.RandomVariants[dicKey], (a, b) =>
                            {
                                var vala = a.Stats.GetOrDefault(stats[0], 0);
                                var valb = b.Stats.GetOrDefault(stats[0], 0);
                                return vala.CompareTo(valb);
                            });
                        }
                           
                    }
                }
            }

            // When another caller stored a value for the same PartialId first, that value is
            // returned instead, so every caller gets the one stored object.
            if (!_variantData.TryAdd(item.PartialId, vd))
                _variantData.TryGetValue(item.PartialId, out vd);
            return vd;
        }
        
        /// <summary>
        /// Groups the metadata's random variant ids by their suffix name, dropping ids with no raw
        /// suffix, and sorts each group's ids ascending. Returns null when the metadata has no
        /// variants or none of them resolves.
        /// </summary>
        private Dictionary<string, List<int>> GetRandomVariants(ClassicItemMetadata meta)
        {
            if (meta?.RandomVariants == null || meta.RandomVariants.Length == 0)
                return null;
            var varData = new Dictionary<string, List<int>>();
            foreach (var rv in meta.RandomVariants)
            {
                if (_rawItemData.Suffixes.TryGetValue(rv, out var suffix))(varData.GetOrAdd(suffix.Name)).Add(rv);
            }
            if (varData.Count == 0)
                return null;
            foreach (var pair in varData)
            {
                pair.Value.Sort();
            }
            return varData;
        }
        /// <summary>
        /// Deserializes the set JSON afresh on each call; unknown ids give null.
        /// </summary>
        public ClassicItemSet ItemSet(int id)
        {
            if (!_items.SetMap.TryGetValue(id, out var index))
                return null;

            return JsonUtility.DeserializeObject<ClassicItemSet>(_items.RawSets[index]);
        }
        
        /// <summary>
        /// 0 and -1 are treated as no enchant, unknown ids give null, and each call deserializes a
        /// new object.
        /// </summary>
        public ClassicEnchant Enchant(int id, int playerLevel = ClassicWowConstants.PlayerLevel)
        {
            if (id == 0 || id == -1)
                return null;

            if (!_items.EnchantMap.TryGetValue(id, out var index))
                return null;

            return JsonUtility.DeserializeObject<ClassicEnchant>(_items.RawEnchants[index]);
        }

        /// <summary>
        /// Works like ItemList, but RawEnchantIndexes holds enchant ids, and the same key rule
        /// applies to EnchantIndexMap.
        /// </summary>
        public List<ClassicEnchant> EnchantList(SubSpecs subspec, ClassicSlots slot, int playerLevel = ClassicWowConstants.PlayerLevel)
        {
            if (slot == ClassicSlots.Finger2 || slot == ClassicSlots.Trinket2)
                slot = slot.OtherSlot();

            if (subspec == SubSpecs.None || slot == ClassicSlots.None || !_items.EnchantIndexMap[subspec].ContainsKey(slot))
                return new List<ClassicEnchant>();

            var list = new List<ClassicEnchant>();

            (var startIndex, var length) = _items.EnchantIndexMap[subspec][slot];

            for (int i = startIndex; i < startIndex + length; i++)
            {
                var enchant = Enchant(_items.RawEnchantIndexes[i], playerLevel);
                if (enchant != null)
                    list.Add(enchant);
            }

            return list;
        }

        /// <summary>
        /// Returns null when the class has no entry.
        /// </summary>
        public ClassicTalentMetadata[] TalentMetadata(Classes cls)
        {
            _rawItemData.TalentMetadata.TryGetValue(cls, out var talents);
            return talents;
        }

        /// <summary>
        /// Deserialized from the raw data blob; Suffixes is keyed by suffix id, and each suffix
        /// sets the stat values in its Stats map.
        /// </summary>
        public class RawDataStore
        {
            public class RawClassicSuffix
            {
                public string Name { get; set; }
                public Dictionary<ClassicWowStats, int> Stats { get; set; }
            }
            public Dictionary<int, RawClassicSuffix> Suffixes { get; set; }          
            public Dictionary<Classes, ClassicTalentMetadata[]> TalentMetadata;
        }

        /// <summary>
        /// Each Map gives the position of an id's JSON string in the matching Raw array. IndexMap
        /// and EnchantIndexMap give, per subspec and slot, a contiguous slice of RawIndexes (unique
        /// ids) or RawEnchantIndexes (enchant ids).
        /// </summary>
        public class ItemStore
        {
            public Dictionary<int, int> ItemMap;
            public string[] RawItems;

            public Dictionary<int, int> SetMap;
            public string[] RawSets;

            public Dictionary<int, int> EnchantMap;
            public string[] RawEnchants;

            public string[] RawIndexes;
            public Dictionary<SubSpecs, Dictionary<ClassicSlots, (int startIndex, int length)>> IndexMap;

            public int[] RawEnchantIndexes;
            public Dictionary<SubSpecs, Dictionary<ClassicSlots, (int startIndex, int length)>> EnchantIndexMap;
        }

        public class ItemStoreEntry
        {
            public ClassicItem Item { get; set; }
            public ClassicItemMetadata Meta { get; set; }
        }

        /// <summary>
        /// Loaded by the sandbox repository, whose cache files are named after these values.
        /// </summary>
        public class TimestampStore
        {
            public DateTime RawItemData;
            public DateTime Items;
            public DateTime Talents;
        }

        /// <summary>
        /// Builds one placeholder index for the subspec without reading the database; the list is
        /// still sorted by AdaptiveOrder.
        /// </summary>
        public Task<IEnumerable<ClassicGearingStrategyIndex>> StrategiesAsync(SubSpecs subspec, string username)
        {
            var list = new List<ClassicGearingStrategyIndex>()
            {
                CreateSimplePlaceholder(subspec)
            };

            list.Sort((a, b) => a.AdaptiveOrder.CompareTo(b.AdaptiveOrder));

            return Task.FromResult(list.AsEnumerable());
        }

        private ClassicGearingStrategyIndex CreateSimplePlaceholder(SubSpecs subspec)
        {
            // aoe is fixed to false, so AdaptiveOrder is 2 for healers and 1 for others, and the
            // Id always uses Heroic and "classic".
            bool aoe = false;

            var index = new ClassicGearingStrategyIndex
            {
                Id = StrategyConstants.AdaptiveUiKey(subspec, aoe, Difficulties.Heroic, "classic"),
                StrategyVersion = _settings.ClassicStrategyVersion,
                AdaptiveOrder = subspec.IsHealer() ? (aoe ? 1 : 2) : (aoe ? 2 : 1),
                SubSpec = subspec,
            };

            // Tank is tested before healer, so a subspec reporting both gets the tanking text.
            if (subspec.IsTank())
            {
                index.Name = "Tanking";
                index.Description = "An all-around strategy for tanking any level of content.";
            }
            else if (subspec.IsHealer())
            {
                index.Name = "Healing";
                index.Description = "An all-around strategy for healing any level of content.";
            }
            else
            {
                index.Name = "Damage";
                index.Description = "A strategy optimized for doing damage in raids, but that will also work well in dungeons.";
            }

            return index;
        }

        public async Task<IClassicStrategy> AdaptiveStrategyAsync(SubSpecs subspec, bool aoe, Difficulties diff)
        {
            // The key combines the strategy version with subspec, aoe and difficulty, plus fixed
            // "classic" and "0" parts, so a version change reads different blobs.
            var key = StrategyConstants.AdaptiveDatabaseKey(_settings.ClassicStrategyVersion, subspec, aoe, diff, "classic", "0");
            return await _db.GetGzippedBlobAsync<GearingStrategyClassic>("wow-stratadaptive", key, false);
        }

        /// <summary>
        /// Maps region, then locale, then localized realm name to English name. Empty locale maps
        /// add nothing, and several locales map to the same English name.
        /// </summary>
        private static readonly Dictionary<WowRegions, Dictionary<string, Dictionary<string, string>>> _foreignRealmMap =
            new Dictionary<WowRegions, Dictionary<string, Dictionary<string, string>>>
            {
                [WowRegions.US] = new Dictionary<string, Dictionary<string, string>>
                {
                    ["es_MX"] = new Dictionary<string, string>
                    {
                    },
                    ["pt_BR"] = new Dictionary<string, string>
                    {
                    },
                },
                [WowRegions.EU] = new Dictionary<string, Dictionary<string, string>>
                {
                    ["es_ES"] = new Dictionary<string, string>
                    {
                        ["Presagista de la Fatalidad"] = "Harbinger of Doom",
                    },
                    ["fr_FR"] = new Dictionary<string, string>
                    {
                        ["Messager funeste"] = "Harbinger of Doom",
                    },
                    ["ru_RU"] = new Dictionary<string, string>
                    {
                        ["Испепелитель"] = "Ashbringer",
                        ["Хроми"] = "Chromie",
                        ["Драконий зов"] = "Dragon's Call",
                        ["Багровый Туман"] = "Dreadmist",
                        ["Вентуронн"] = "Finkle",
                        ["Пламегор"] = "Flamegor",
                        ["Вестник Рока"] = "Harbinger of Doom",
                        ["Приозерье"] = "Lakeshire",
                        ["Рок-Делар"] = "Rhok'delar",
                        ["Пламя шлема"] = "Skullflame",
                        ["Десять Бурь"] = "Ten Storms",
                        ["Превосходство"] = "Transcendence",
                        ["Змейталак"] = "Wyrmthalak",
                    },
                    ["de_DE"] = new Dictionary<string, string>
                    {
                        ["Verdammnisbote"] = "Harbinger of Doom",
                    },
                    ["pt_PT"] = new Dictionary<string, string>
                    {
                    },
                    ["it_IT"] = new Dictionary<string, string>
                    {
                    },
                },
            };
    }
}
