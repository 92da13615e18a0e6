/*
 * Serves item, gem, enchant, spell, item set, realm and gearing-strategy data from an IWowDatabase
 * of tables and blobs, and keeps most lookups in concurrent dictionaries so repeated requests skip
 * the store. InitializeAsync must run first. It loads the raw scale, bonus, suffix, distribution,
 * curve, token and tier blobs and the realm JSON, and the synchronous Raw* accessors, token
 * lookups and ItemSetByTier read these without null checks. On a cache miss, item requests fetch
 * an ItemDbEntry row and pass its stored base item and metadata to ItemUtility, which is built
 * with this repository. Strategy methods keep blobs, index rows and talent-cluster rows in step,
 * and a version number decides when cached clusters are stale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Options;
using CyvaRa.Wow.Raw;

namespace CyvaRa.Wow.Data
{
    /// <summary>
    /// Implements the data, realm and gear interfaces over one shared set of caches. The realm
    /// fields and InitializeRealmLookups are not declared in this class, so they come from
    /// RealmRepositoryBase; InitializeAsync fills them.
    /// </summary>
    public class WowDataRepository : RealmRepositoryBase, IWowDataRepository, IRealmRepository, IGearRepository
    {
        /// <summary>
        /// Row of the WowStrategyTalents table. It maps one full talent string (the row key) to the
        /// normalized cluster talent key in Talents, plus the cluster Version that
        /// StrategyClusterAsync compares with its cached version.
        /// </summary>
        public class TalentIndexEntry
        {
            public int Version { get; set; }
            public string Talents { get; set; }
        }

        /// <summary>
        /// Stored form of one item: the base Item, the ItemMetadata that ItemUtility needs to apply
        /// bonus ids and scaling, a Version, and IndexVariants, the unique-id strings that
        /// ArtifactRelicsAsync expands into gem lookups. Both table keys come from Item.Id.
        /// </summary>
        public class ItemDbEntry
        {
            public int Version;

            public Item Item;

            public ItemMetadata Metadata;

            public List<string> IndexVariants;

            public string PartitionKey => CreatePartitionKey(this.Item.Id);

            public string RowKey => CreateRowKey(this.Item.Id);

            public static string CreatePartitionKey(int id)
            {
                return CreatePartitionKey(id.ToString());
            }

            /// <summary>
            /// Left-pads the id with '0' to at least two characters, then keeps the last two, so
            /// rows spread over at most 100 partitions. Example: "7" becomes "07"; "12345" is not
            /// padded and gives "45". Set, enchant and spell rows reuse this scheme.
            /// </summary>
            public static string CreatePartitionKey(string id)
            {
                var padded = id.PadLeft(2, '0');
                return padded.Substring(padded.Length - 2);
            }

            public static string CreateRowKey(int id)
            {
                return CreateRowKey(id.ToString());
            }

            /// <summary>
            /// The row key is the id string unchanged, so the two-digit partition plus the full id
            /// find a single row.
            /// </summary>
            public static string CreateRowKey(string id)
            {
                return id;
            }
        }

        /// <summary>
        /// Blob names inside the raw item data container for the configured item version.
        /// InitializeAsync reads each of them once.
        /// </summary>
        public const string SCALE_DATA_BLOB_ID = "scale-data";
        public const string BONUSES_BLOB_ID = "bonuses";
        public const string SUFFIXES_BLOB_ID = "suffixes";
        public const string REALMS_BLOB_ID = "realms";
        public const string REALMS_FOREIGN_BLOB_ID = "realms-foreign";
        public const string STRATEGIES_BLOB_ID = "strategies";
        public const string TOKEN_MAP_BLOB_ID = "set-token-map";
        public const string TIER_SET_MAP_BLOB_ID = "tier-set-map";
        public const string DIST_BLOB_ID = "distributions";
        public const string CURVE_BLOB_ID = "curves";

        /// <summary>
        /// Item id to stored entry. It is filled by single-row reads and by bulk index blobs (item
        /// lists, relevant gems, relics), always with TryAdd, so the first entry stored for an id
        /// is kept. Readers treat a null entry as not found.
        /// </summary>
        private readonly ConcurrentDictionary<int, ItemDbEntry> _items = new ConcurrentDictionary<int, ItemDbEntry>();
        /// <summary>
        /// Keyed by Item.PartialId. Holds finished ItemVariationData results, so variation building
        /// runs once per partial id.
        /// </summary>
        private readonly ConcurrentDictionary<string, ItemVariationData> _variantData = new ConcurrentDictionary<string, ItemVariationData>();
        private readonly ConcurrentDictionary<int, Enchant> _enchants = new ConcurrentDictionary<int, Enchant>();
        private readonly ConcurrentDictionary<string, Glyph> _glyphs = new ConcurrentDictionary<string, Glyph>();
        private readonly ConcurrentDictionary<string, Glyph> _glyphsByName = new ConcurrentDictionary<string, Glyph>();
        private readonly ConcurrentDictionary<int, Glyph> _glyphsBySpell = new ConcurrentDictionary<int, Glyph>();
        private readonly ConcurrentDictionary<int, Spell> _spells = new ConcurrentDictionary<int, Spell>();
        private readonly ConcurrentDictionary<int, ItemSet> _sets = new ConcurrentDictionary<int, ItemSet>();
        private readonly ConcurrentDictionary<Slots, List<Enchant>> _enchantsBySlot = new ConcurrentDictionary<Slots, List<Enchant>>();
        /// <summary>
        /// Holds the general relevant-gem dictionary under GemKeyRelevant and one relic dictionary
        /// per color under the GemRelicKey keys.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, Item>> _relevantGems = new ConcurrentDictionary<string, Dictionary<string, Item>>();
        /// <summary>
        /// Keyed "spec,slot". Holds only the Normal-mode, level-110 lists; other modes are rebuilt
        /// from these on each call.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Item>> _itemLists = new ConcurrentDictionary<string, List<Item>>();
        /// <summary>
        /// Per-spec map from slot to item id strings, read from the spec index blob.
        /// </summary>
        private readonly ConcurrentDictionary<SubSpecs, Dictionary<Slots, List<string>>> _specItemListIndexes = new ConcurrentDictionary<SubSpecs, Dictionary<Slots, List<string>>>();
        /// <summary>
        /// Used as a set: the names of index blobs already merged into _items, so each is
        /// downloaded at most once.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _loadedItemIndexes = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Items for list entries that are unique-id strings rather than plain integer ids, cached
        /// by that string.
        /// </summary>
        private readonly ConcurrentDictionary<string, Item> _itemVariations = new ConcurrentDictionary<string, Item>();
        /// <summary>
        /// Strategy blobs by id, with the cluster version last seen per core key and the
        /// strategy-id set per cluster index key. StrategyClusterAsync uses these three caches
        /// together.
        /// </summary>
        private readonly ConcurrentDictionary<string, GearingStrategy> _strategyCache = new ConcurrentDictionary<string, GearingStrategy>();
        private readonly ConcurrentDictionary<string, int> _strategyVersionCache = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<string, HashSet<string>> _strategyIndexCache = new ConcurrentDictionary<string, HashSet<string>>();
        /// <summary>
        /// The fields from here to _curves are set by InitializeAsync and stay null until it
        /// completes. The token map goes from token partial id to slot to candidate item unique id
        /// to the subspecs allowed, where SubSpecs.None matches any subspec.
        /// </summary>
        private Dictionary<string, Dictionary<Slots, Dictionary<string, HashSet<SubSpecs>>>> _tokenToItems;
        private Dictionary<SubSpecs, Dictionary<int, ItemSet>> _tierToSets;
        private Dictionary<int, RawScaleData> _rawScaleData;
        private Dictionary<int, List<RawBonusId>> _rawBonusIds;
        private Dictionary<int, RawSuffix> _rawSuffixes;
        private Dictionary<int, RawScaleDistribution> _distributions;
        private Dictionary<int, RawCurve> _curves;
        private readonly IOptions<WowSettings> _settings;
        private readonly IWowDatabase _db;
        private readonly ItemUtility _itemUtil;
        private string _realmJson;
        private string _foreignRealmJson;

        /// <summary>
        /// The index blob container depends on the configured ItemVersion, so each item version
        /// reads its own indexes.
        /// </summary>
        private string BlobItemDataIndexes => WowDb.BlobItemDataIndexes(_settings.Value.ItemVersion);

        public static string GemKeyRelevant => "gem-relevant";

        public static string GemRelicKey(GemColors type) => $"gem-relic-{type}";

        /// <summary>
        /// The enum parts are written by name. Example: ItemListKey("Plate", Slots.Head) gives
        /// "itemlist-Plate-Head".
        /// </summary>
        public static string EnchantKeySlot(Slots slot) => $"enchant-{slot}";

        public static string SpecIndexKey(SubSpecs spec) => $"specindex-{spec}";

        public static string ItemListKey(string type, Slots slot) => $"itemlist-{type}-{slot}";

        /// <summary>
        /// Only stores the dependencies and creates the ItemUtility; no data is read until
        /// InitializeAsync.
        /// </summary>
        public WowDataRepository(
            IOptions<WowSettings> settings,
            IWowDatabase db)
        {
            this._settings = settings;
            this._db = db;
            this._itemUtil = new ItemUtility(this);
        }

        /// <summary>
        /// All nine blob reads start before any await, so the downloads overlap; the awaits that
        /// follow only collect the results. If any read faults, this method faults too.
        /// </summary>
        public async Task InitializeAsync()
        {
            var realmBlobPath = WowDb.BlobRawItemData(this._settings.Value.ItemVersion);
            var rawScaleDataTask = this._db.GetBlobAsync<Dictionary<int, RawScaleData>>(realmBlobPath, SCALE_DATA_BLOB_ID);
            var rawBonusIdsTask = this._db.GetBlobAsync<Dictionary<int, List<RawBonusId>>>(realmBlobPath, BONUSES_BLOB_ID);
            var rawSuffixTask = this._db.GetBlobAsync<Dictionary<int, RawSuffix>>(realmBlobPath, SUFFIXES_BLOB_ID);
            var realmsTask = this._db.GetBlobAsStringAsync(realmBlobPath, REALMS_BLOB_ID);
            var foreignRealmsTask = this._db.GetBlobAsStringAsync(realmBlobPath, REALMS_FOREIGN_BLOB_ID);
            var tokenMapTask = this._db.GetBlobAsync<Dictionary<string, Dictionary<Slots, Dictionary<string, HashSet<SubSpecs>>>>>(realmBlobPath, TOKEN_MAP_BLOB_ID);
            var tierMapTask = this._db.GetBlobAsync<Dictionary<SubSpecs, Dictionary<int, ItemSet>>>(realmBlobPath, TIER_SET_MAP_BLOB_ID);
            var distTask = this._db.GetBlobAsync<Dictionary<int, RawScaleDistribution>>(realmBlobPath, DIST_BLOB_ID);
            var curveTask = this._db.GetBlobAsync<Dictionary<int, RawCurve>>(realmBlobPath, CURVE_BLOB_ID);
            this._rawScaleData = await rawScaleDataTask;
            this._rawBonusIds = await rawBonusIdsTask;
            this._rawSuffixes = await rawSuffixTask;
            this._distributions = await distTask;
            this._curves = await curveTask;
            // The realm JSON strings are kept as they are for RealmJson and ForeignRealmJson, and
            // they are also parsed below.
            this._realmJson = await realmsTask;
            this._foreignRealmJson = await foreignRealmsTask;
            this._tokenToItems = await tokenMapTask;
            this._tierToSets = await tierMapTask;
            // Parsing has to wait for the awaited strings. InitializeRealmLookups runs only after
            // both realm dictionaries are set.
            this._realms = JsonUtility.DeserializeObject<Dictionary<WowRegions, Dictionary<string, string>>>(this._realmJson);
            this._foreignRealms = JsonUtility.DeserializeObject<Dictionary<WowRegions, Dictionary<string, Dictionary<string, string>>>>(this._foreignRealmJson);
            this.InitializeRealmLookups();
            // Copies every tier set into _sets by set id, so ItemSetAsync answers tier sets
            // without a table read. A set listed under several specs is written once per spec
            // under the same id.
            foreach (var tierGroup in this._tierToSets)
            {
                foreach (var itemSet in tierGroup.Value)
                {
                    this._sets[itemSet.Value.Id] = itemSet.Value;
                }
            }
        }

        /// <summary>
        /// A miss causes one row read; the result is then taken from _items, not from the read.
        /// Returns null when neither the cache nor the table has the item.
        /// </summary>
        public async Task<ItemMetadata> ItemMetadataAsync(int id)
        {
            ItemDbEntry itemEntry;
            if (!this._items.TryGetValue(id, out itemEntry))
            {
                await GetItemRecordAsync(id);
                this._items.TryGetValue(id, out itemEntry);
            }

            return itemEntry?.Metadata;
        }

        /// <summary>
        /// Builds the item described by a character slot. For artifacts it then adds up the
        /// ArtifactItemLevelBoost of each socketed relic and rescales the item. Example: an 880
        /// artifact with relics giving 30 and 25 is scaled to 935.
        /// </summary>
        public async Task<Item> ItemAsync(CharacterItem desc, GameModes mode = GameModes.Normal, int playerLevel = 110)
        {
            if (desc == null)
            {
                return null;
            }

            var item = await this.ItemAsync(desc.Id, desc.BonusIds, desc.Upgrade, desc.Level, desc.Suffix, mode, playerLevel, desc.FakeIlvl);
            if (item != null && item.IsArtifact() && desc.GemIds != null)
            {
                var tasks = new List<Task<Item>>();
                foreach (var gemId in desc.GemIds)
                {
                    // Empty and "0" gem ids mark empty sockets and are skipped.
                    if (string.IsNullOrEmpty(gemId) || gemId == "0")
                    {
                        continue;
                    }

                    tasks.Add(this.GemAsync(gemId, mode, playerLevel));
                }

                if (tasks.Count > 0)
                {
                    var bonus = 0;
                    // Relic gems load concurrently. A gem id that is not a gem comes back null and
                    // adds nothing.
                    Item[] gemItems = await Task.WhenAll(tasks);
                    foreach (var gemItem in gemItems)
                    {
                        if (gemItem != null)
                        {
                            bonus += gemItem.ArtifactItemLevelBoost;
                        }
                    }

                    if (bonus > 0)
                    {
                        // The metadata lookup relies on the ItemAsync call above having put this
                        // id into _items.
                        var metadata = this._items[item.Id].Metadata;
                        this._itemUtil.ScaleItem(item, metadata, item.ItemLevel + bonus, item.Quality);
                    }
                }
            }

            return item;
        }

        /// <summary>
        /// SplitUniqueId gives id, bonus ids, upgrade, level, suffix and fake item level as Item1
        /// to Item6. The first five go in order and Item6 becomes fakeIlvl.
        /// </summary>
        public async Task<Item> ItemAsync(string uniqueId, GameModes mode = GameModes.Normal, int playerLevel = 110)
        {
            if (uniqueId == null)
            {
                return null;
            }

            var split = ItemBase.SplitUniqueId(uniqueId);
            return await this.ItemAsync(split.Item1, split.Item2, split.Item3, split.Item4, split.Item5, mode, playerLevel, split.Item6);
        }

        /// <summary>
        /// Main item builder. It loads the stored entry on a miss, applies bonus ids, upgrade,
        /// level, suffix, mode and player level through ItemUtility, and optionally rescales to a
        /// fake item level.
        /// </summary>
        public async Task<Item> ItemAsync(int id, int[] bonusIds, int? upgrade, int? level, int? suffix, GameModes mode = GameModes.Normal, int playerLevel = 110, int? fakeIlvl = null)
        {
            ItemDbEntry itemEntry;
            if (!this._items.TryGetValue(id, out itemEntry))
            {
                await this.GetItemRecordAsync(id);
                this._items.TryGetValue(id, out itemEntry);
            }

            if(itemEntry == null)
            {
                // Handle bizarre situtations.
                var proc = GearConstants.GetFakeProcTrinket(id);
                if (proc != null)
                {
                    return proc;
                }

                var blank = GearConstants.GetBlankItem(id);
                if (blank != null)
                {
                    return blank;
                }

                // Example: 12345111 has more than five characters and ends in "111", so 12345 is
                // looked up with the same arguments. The clone gets 12345111 back as its id and
                // has all special-effect data cleared, so it carries stats but no effects.
                var strVal = id.ToString();
                if (strVal.Length > 5 && strVal.EndsWith("111")){
                    // Fake as fuck.
                    var real = await this.ItemAsync(int.Parse(strVal.Substring(0, strVal.Length-3)), bonusIds, upgrade, level, suffix, mode, playerLevel, fakeIlvl);
                    if(real != null)
                    {
                        var fake = real.Clone();
                        fake.Id = int.Parse(string.Format("{0}111", fake.Id));
                        fake.Name = "Fake as Fuck";
                        fake.SpecialEffectBaseLevels = null;
                        fake.SpecialEffectBaseValues = null;
                        fake.SpecialEffectDescriptions = null;
                        fake.SpecialEffectValues = null;
                        return fake;
                    }
                }

                return null;
            }
            
            // The item comes from ModifyItem applied to the stored base item with the stored
            // metadata.
            var item = this._itemUtil.ModifyItem(itemEntry.Item, itemEntry.Metadata, bonusIds, upgrade, level, suffix, mode, playerLevel);
            // A fake item level rescales the built item from the base item's level to fakeIlvl,
            // using the raw scale rows of both levels. RawScaleData returns null for a level with
            // no row.
            if (fakeIlvl.HasValue)
            {
                item.FakeIlvl = fakeIlvl.Value;
                ItemUtility.ScaleItem(item, itemEntry.Metadata, fakeIlvl.Value, itemEntry.Item.Quality, this.RawScaleData(itemEntry.Item.ItemLevel), this.RawScaleData(fakeIlvl.Value), null);
            }
            return item;
        }

        /// <summary>
        /// Describes which variations of an item can be chosen: upgrade levels, the socket or
        /// artifact bonus id, item-level variants with titles, and random-stat variants. The result
        /// is cached per PartialId.
        /// </summary>
        public async Task<ItemVariationData> ItemVariationDataAsync(Item item, GameModes mode = GameModes.Normal, int playerLevel = 110)
        {
            ItemVariationData data;
            if (this._variantData.TryGetValue(item.PartialId, out data))
            {
                return data;
            }

            ItemDbEntry itemEntry;
            if (!this._items.TryGetValue(item.Id, out itemEntry))
            {
                await this.GetItemRecordAsync(item.Id);
                this._items.TryGetValue(item.Id, out itemEntry);
            }
            var metadata = itemEntry.Metadata;
            data = new ItemVariationData()
            {
                Id = item.Id,
                PartialId = item.PartialId,
                MaxUpgrade = item.MaxUpgrade,
            };
            // Upgrade levels are computed only when the item can be upgraded at all.
            if (item.MaxUpgrade > 0)
            {
                data.UpgradeItemLevels = this._itemUtil.GetUpgradeItemLevels(item, metadata);
            }

            // The same metadata.SocketVariant fills ArtifactBonusId for artifacts and
            // SocketBonusId for everything else.
            if (item.IsArtifact())
            {
                data.ArtifactBonusId = metadata.SocketVariant;
            }
            else
            {
                data.SocketBonusId = metadata.SocketVariant;
            }
            data.HasMinorStats = metadata.HasMinorStatVariants;
            // Reference items are built only when there are level variants, random variants or
            // titanforging. base2 has no bonus ids; base345 carries the major-variant bonus set
            // chosen below.
            if (metadata.ItemLevelVariants?.Count > 0 || metadata.RandomVariants?.Count > 0 || metadata.IsTitanforged)
            {
                var base2 = await this.ItemAsync(item.Id, null, null, null, null, mode, playerLevel);
                
                // Each MajorVariants entry is scored by how many of its ids the item already
                // carries, and the entry that Best returns becomes base345Bonus. With no major
                // variants it is null and base345 is just base2.
                var base345Bonus = metadata.MajorVariants?.Best(x => x.Count(y => item.BonusIds?.Contains(y) == true));
                var base345 = base345Bonus != null ? await this.ItemAsync(item.Id, base345Bonus, null, null, null, mode, playerLevel) : base2;

                if (metadata.ItemLevelVariants?.Count > 0 || metadata.IsTitanforged)
                {
                    var quality = base345.Quality;
                    // Titanforged items get a computed list built from the item levels of base2
                    // and base345 and the quality; other items use the stored ItemLevelVariants.
                    var suffixVariants = metadata.IsTitanforged
                        ? BonusIds.TitanforgedList(base2.ItemLevel, base345.ItemLevel, 955, quality, metadata.NoZeroTitanforgedId)
                        : metadata.ItemLevelVariants;

                    foreach (var bid in suffixVariants)
                    {
                        var lvlVariant = new ItemVariationData.ItemLevelVariation()
                        {
                            BonusIds = bid,
                        };
                        // Each variant's ids are combined with base345's ids. A legendary with an
                        // empty variant uses no bonus ids at all, so it shows the plain base
                        // version.
                        var effValue = BonusIds.CombineBonusIds(base345.BonusIds, bid);
                        if (item.Quality == ItemQualities.Legendary && bid.Length == 0)
                        {
                            effValue = new int[0];
                        }
                        // The level and quality come from applying the combined ids to base2, not
                        // to base345.
                        var mod = this._itemUtil.ModifyItem(base2, metadata, effValue, null, null, null, mode, playerLevel);
                        lvlVariant.ItemLevel = mod.ItemLevel;
                        lvlVariant.Quality = mod.Quality;
                        var titleGroup = new List<string> { };
                        // The title joins, with spaces and after InOrder, the text of each
                        // Title-type raw bonus entry whose Value1 appears in TitleTextMap. Ids
                        // with no raw entry add nothing.
                        foreach (var id in bid)
                        {
                            var rawList = this.RawBonusId(id);
                            if (rawList != null)
                            {
                                foreach (var rawBonusId in rawList.Where(x => x.Type == BonusIdTypes.Title))
                                {
                                    string title;
                                    if (BonusIds.TitleTextMap.TryGetValue(rawBonusId.Value1, out title))
                                    {
                                        titleGroup.Add(title);
                                    }
                                }
                            }
                        }

                        lvlVariant.Title = string.Join(" ", titleGroup.InOrder());
                        if (data.ItemLevels == null)
                        {
                            data.ItemLevels = new List<ItemVariationData.ItemLevelVariation>();
                        }
                        data.ItemLevels.Add(lvlVariant);
                    }
                }

                // For each suffix group, every bonus id is added to base345's ids and the item is
                // rebuilt. Only stats that rose compared with base345 are kept. Example: base345
                // has Haste 100 and the variant has Haste 130 and Mastery 40, giving {Haste: 30,
                // Mastery: 40}.
                if (metadata.RandomVariants?.Count > 0)
                {
                    data.RandomVariants = new Dictionary<string, List<ItemVariationData.RandomVariantData>>();
                    foreach (var random in this._itemUtil.GetRandomVariants(metadata))
                    {
                        var suffix = random.Key;
                        foreach (var bid in random.Value)
                        {
                            var newBonus = ItemBase.AddBonusId(base345.BonusIds, bid);
                            var mod = this._itemUtil.ModifyItem(base2, metadata, newBonus, null, null, null, mode, playerLevel);
                            var stats = new Dictionary<WowStats, int>();
                            foreach (var change in mod.Stats)
                            {
                                var oldVal = base345.Stats.GetOrDefault(change.Key, 0);
                                var delta = change.Value - oldVal;
                                if (delta > 0)
                                {
                                    stats.IncrementItem(change.Key, delta);
                                }
                            }
                            data.RandomVariants.GetOrAdd(suffix).Add(new ItemVariationData.RandomVariantData() { BonusId = bid, Stats = stats });
                        }

                        // Sorts the group's variants in ascending order by their value of one
                        // stat: the first in name order among the first variant's increased stats.
                        // This assumes each suffix group has a first variant with at least one
                        // increased stat.
                        List<WowStats> stats1 = data.RandomVariants[suffix][0].Stats.Keys.ToList();
                        stats1.Sort((a, b) => a.ToString().CompareTo(b.ToString()));
                        data.RandomVariants[suffix].Sort((a, b) => a.Stats.GetOrDefault(stats1[0], 0).CompareTo(b.Stats.GetOrDefault(stats1[0], 0)));
                    }
                }
                
            }

            // TryAdd followed by a re-read means that when two calls race, both return whichever
            // data was stored first.
            this._variantData.TryAdd(item.PartialId, data);
            this._variantData.TryGetValue(item.PartialId, out data);
            return data;
        }

        /// <summary>
        /// Reads one row from the item table for the configured version. TryAdd keeps any entry
        /// another path already cached, so callers re-read _items instead of using this fetch
        /// directly.
        /// </summary>
        private async Task GetItemRecordAsync(int id)
        {
            var item = await this._db.GetRowAsync<ItemDbEntry>(WowDb.TableItems(this._settings.Value.ItemVersion), ItemDbEntry.CreatePartitionKey(id), ItemDbEntry.CreateRowKey(id));
            this._items.TryAdd(id, item);
        }

        /// <summary>
        /// Tier sets were seeded by InitializeAsync; any other set id costs one row read, and that
        /// result is cached.
        /// </summary>
        public async Task<ItemSet> ItemSetAsync(int id)
        {
            ItemSet set;
            if (!this._sets.TryGetValue(id, out set))
            {
                var itemSet = await this._db.GetRowAsync<ItemSet>(WowDb.TableItemSets(this._settings.Value.ItemVersion), ItemDbEntry.CreatePartitionKey(id), ItemDbEntry.CreateRowKey(id));
                this._sets.TryAdd(id, itemSet);
                this._sets.TryGetValue(id, out set);
            }
            return set;
        }

        /// <summary>
        /// Synchronous; reads only the tier map loaded by InitializeAsync. Returns null when the
        /// subspec or the tier is missing.
        /// </summary>
        public ItemSet ItemSetByTier(SubSpecs subspec, int tier)
        {
            ItemSet item = null;
            Dictionary<int, ItemSet> dict;
            if (this._tierToSets.TryGetValue(subspec, out dict))
            {
                dict.TryGetValue(tier, out item);
            }
            return item;
        }

        public async Task<List<Item>> ItemListAsync(SubSpecs spec, Slots slot, GameModes mode = GameModes.Normal, int playerLevel = 110)
        {
            // The second ring and trinket slots share the cached lists of their paired slots
            // through OtherSlot.
            if (slot == Slots.Finger2 || slot == Slots.Trinket2)
            {
                slot = slot.OtherSlot();
            }

            // Cache key made from the spec and slot names joined by a comma.
            var listName = spec + "," + slot;
            List<Item> list;
            if (!this._itemLists.TryGetValue(listName, out list))
            {
                Dictionary<Slots, List<string>> slotToIndexes;
                if (!this._specItemListIndexes.TryGetValue(spec, out slotToIndexes))
                {
                    // The per-spec index blob maps each slot to the item id strings listed for
                    // that spec.
                    slotToIndexes = await this._db.GetBlobAsync<Dictionary<Slots, List<string>>>(BlobItemDataIndexes, WowDataRepository.SpecIndexKey(spec));
                    this._specItemListIndexes.TryAdd(spec, slotToIndexes);
                    this._specItemListIndexes.TryGetValue(spec, out slotToIndexes);
                }

                // Before the list is built, these index blobs are merged into _items: misc rings,
                // neck and back, one trinket pool chosen by role, and one armor-type blob for each
                // of the eight armor slots.
                var indexesToLoad = new List<Tuple<string, Slots>>() {
                    Tuple.Create("None", Slots.Finger1), // Misc
                    Tuple.Create("None", Slots.Neck), // Misc
                    Tuple.Create("None", Slots.Back), // Misc
                };

                // Role is checked in order: healer, then tank, then caster; anything else uses the
                // physical damage pool.
                var trinketType = spec.IsHealer() ? "Healer" : spec.IsTank() ? "Tank" : spec.IsCaster() ? "SpellDamage" : "PhysicalDamage";
                indexesToLoad.Add(Tuple.Create(trinketType, Slots.Trinket1));

                var armorType = GearConstants.ClassToArmorType[spec.ToClass()];
                foreach (var armorSlot in new[] { Slots.Head, Slots.Shoulder, Slots.Chest, Slots.Wrist, Slots.Hands, Slots.Waist, Slots.Legs, Slots.Feet })
                {
                    indexesToLoad.Add(Tuple.Create(armorType.ToString(), armorSlot));
                }

                // Only blobs not yet in _loadedItemIndexes are downloaded, and they download
                // concurrently. indexesNeeded and tasks are appended together, so results[i]
                // belongs to indexesNeeded[i].
                var indexesNeeded = new List<string>();
                var tasks = new List<Task<List<ItemDbEntry>>>();
                foreach (var index in indexesToLoad)
                {
                    var indexName = ItemListKey(index.Item1, index.Item2);
                    if (!this._loadedItemIndexes.ContainsKey(indexName))
                    {
                        indexesNeeded.Add(indexName);
                        tasks.Add(this._db.GetBlobAsync<List<ItemDbEntry>>(BlobItemDataIndexes, indexName));
                    }
                }

                if (tasks.Count > 0)
                {
                    var results = await Task.WhenAll(tasks);
                    for (var i = 0; i < indexesNeeded.Count; i++)
                    {
                        foreach (var itemEntry in results[i])
                        {
                            // inventory must use blizzard data, don't load items from the simcraft set.
                            if (itemEntry != null && !this._items.ContainsKey(itemEntry.Item.Id) && itemEntry.Item.BonusIds == null && itemEntry.Item.Suffix == null)
                            {
                                this._items.TryAdd(itemEntry.Item.Id, itemEntry);
                            }
                        }

                        // A blob is marked loaded only after its entries are merged.
                        this._loadedItemIndexes.TryAdd(indexesNeeded[i], indexesNeeded[i]);
                    }
                }

                list = new List<Item>();
                // A slot missing from the spec index gives an empty list.
                if (slotToIndexes.ContainsKey(slot))
                {
                    foreach (var itemId in slotToIndexes[slot])
                    {
                        Item item;
                        int id;
                        // Integer ids are served straight from _items when present. Entries with
                        // special-effect descriptions are cloned and their tooltip is scaled at
                        // their own item level; the others are added as stored.
                        if (int.TryParse(itemId, out id))
                        {
                            ItemDbEntry itemEntry;
                            if (this._items.TryGetValue(id, out itemEntry))
                            {
                                if (itemEntry.Item.SpecialEffectDescriptions?.Length > 0)
                                {
                                    item = itemEntry.Item.Clone();
                                    ItemUtility.ScaleTooltip(item, item.ItemLevel, this.RawScaleData(item.ItemLevel));
                                }
                                else
                                {
                                    item = itemEntry.Item;
                                }
                            }
                            else
                            {
                                // Ids not found in the merged indexes fall back to a normal
                                // ItemAsync lookup at Normal mode and level 110.
                                item = await this.ItemAsync(id, null, null, null, null, GameModes.Normal, 110);
                            }
                        }
                        else if (!this._itemVariations.TryGetValue(itemId, out item))
                        {
                            item = await this.ItemAsync(itemId, GameModes.Normal, 110);
                            this._itemVariations.TryAdd(itemId, item);
                            this._itemVariations.TryGetValue(itemId, out item);
                        }
                        list.Add(item);
                    }
                }

                // If a concurrent call stored a list first, that list is the one returned.
                this._itemLists.TryAdd(listName, list);
                this._itemLists.TryGetValue(listName, out list);
            }

            // Cached lists are at Normal mode and level 110. For any other mode or level, each
            // entry is rebuilt from its stored base and metadata, keeping its bonus ids, upgrade,
            // level and suffix, and the new list is not cached.
            if (mode != GameModes.Normal || playerLevel != 110)
            {
                // Needs modify.
                var newList = new List<Item>();
                foreach (var item in list)
                {
                    ItemDbEntry entry;
                    this._items.TryGetValue(item.Id, out entry);
                    var fixedEntry = this._itemUtil.ModifyItem(entry.Item, entry.Metadata, item.BonusIds, item.Upgrade, item.Level, item.Suffix, mode, playerLevel);
                    newList.Add(fixedEntry);
                }

                list = newList;
            }

            return list;
        }

        /// <summary>
        /// Returns the first candidate for the slot whose subspec set contains subSpec or None,
        /// taken in dictionary order. If there is none, returns a completed null task. The method
        /// is not async, so ItemAsync's task is returned as it is.
        /// </summary>
        public Task<Item> ItemFromTokenAsync(string partialId, Slots slot, SubSpecs subSpec)
        {
            Dictionary<Slots, Dictionary<string, HashSet<SubSpecs>>> map;
            Dictionary<string, HashSet<SubSpecs>> specs;
            if (this._tokenToItems.TryGetValue(partialId, out map)
                && map.TryGetValue(slot, out specs))
            {
                foreach (var spec in specs)
                {
                    if (spec.Value.Contains(subSpec) || spec.Value.Contains(SubSpecs.None))
                    {
                        return this.ItemAsync(spec.Key);
                    }
                }
            }
            return Task.FromResult<Item>(null);
        }

        /// <summary>
        /// Counts matching candidates across every slot of the token and returns true as soon as a
        /// second one is found. Example: two slots with one matching item each give a total of 2,
        /// so true.
        /// </summary>
        public bool TokenHasMultipleItems(string partialId, SubSpecs subSpec)
        {
            Dictionary<Slots, Dictionary<string, HashSet<SubSpecs>>> map;
            if (this._tokenToItems.TryGetValue(partialId, out map))
            {
                var total = 0;
                foreach (var slot in map)
                {
                    foreach (var specs in slot.Value)
                    {
                        if (specs.Value.Contains(subSpec) || specs.Value.Contains(SubSpecs.None))
                        {
                            total++;
                        }
                        if (total > 1)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a gem from a unique id like ItemAsync, but returns null for missing or non-gem
        /// items and has none of ItemAsync's fallbacks.
        /// </summary>
        public async Task<Item> GemAsync(string uniqueId, GameModes mode = GameModes.Normal, int playerLevel = 110)
        {
            var split = ItemBase.SplitUniqueId(uniqueId);
            ItemDbEntry itemEntry;
            if (!this._items.TryGetValue(split.Item1, out itemEntry))
            {
                await this.GetItemRecordAsync(split.Item1);
                this._items.TryGetValue(split.Item1, out itemEntry);
            }
            
            if (itemEntry == null || !itemEntry.Item.IsGem)
            {
                return null;
            }
            return this._itemUtil.ModifyItem(itemEntry.Item, itemEntry.Metadata, split.Item2, split.Item3, split.Item4, split.Item5, mode, playerLevel);
        }

        /// <summary>
        /// Loads the relevant-gem blob once and keys the result by item id as a string. A missing
        /// blob caches an empty dictionary. Only the call that wins the TryAdd copies the entries
        /// into _items, and there too existing entries are kept.
        /// </summary>
        public async Task<Dictionary<string, Item>> RelevantGemsAsync()
        {
            Dictionary<string, Item> blob;
            if (!this._relevantGems.TryGetValue(GemKeyRelevant, out blob))
            {
                var blobEntries = await this._db.GetBlobAsync<Dictionary<int, ItemDbEntry>>(BlobItemDataIndexes, GemKeyRelevant);
                if (blobEntries == null)
                {
                    blobEntries = new Dictionary<int, ItemDbEntry>();
                }
                if (this._relevantGems.TryAdd(GemKeyRelevant, blobEntries.ToDictionary(x => x.Key.ToString(), x => x.Value.Item)))
                {
                    foreach (var gem in blobEntries)
                    {
                        this._items.TryAdd(gem.Key, gem.Value);
                    }
                }
                this._relevantGems.TryGetValue(GemKeyRelevant, out blob);
            }
            return blob;
        }

        /// <summary>
        /// Builds, once per color, a dictionary from variant unique id to gem. Variants are
        /// resolved one after another through GemAsync, and any that are not gems are left out.
        /// </summary>
        public async Task<Dictionary<string, Item>> ArtifactRelicsAsync(GemColors type, GameModes mode = GameModes.Normal, int playerLevel = 110)
        {
            var key = WowDataRepository.GemRelicKey(type);
            var relicDict = default(Dictionary<string, Item>);
            if (!this._relevantGems.TryGetValue(key, out relicDict))
            {
                var records = await this._db.GetBlobAsync<List<ItemDbEntry>>(BlobItemDataIndexes, key);
                if (records == null)
                {
                    records = new List<ItemDbEntry>();
                }
                relicDict = new Dictionary<string, Item>();
                foreach (var relicRecord in records)
                {
                    // Each record is added to _items before its variants are resolved, so GemAsync
                    // finds it without a row read.
                    this._items.TryAdd(relicRecord.Item.Id, relicRecord);
                    foreach (var variant in relicRecord.IndexVariants)
                    {
                        var item = await this.GemAsync(variant);
                        if (item != null)
                        {
                            relicDict[variant] = item;
                        }
                    }
                }

                this._relevantGems.TryAdd(key, relicDict);
                this._relevantGems.TryGetValue(key, out relicDict);
            }
            
            // Cached relics are at Normal mode and level 110. Other modes are rebuilt from the
            // stored entries, keyed by each cached gem's UniqueId, and the result is not cached.
            if (mode != GameModes.Normal || playerLevel != 110)
            {
                // Needs modify.
                var newGems = new Dictionary<string, Item>();
                foreach (var item in relicDict.Values)
                {
                    ItemDbEntry entry;
                    this._items.TryGetValue(item.Id, out entry);
                    var fixedEntry = this._itemUtil.ModifyItem(entry.Item, entry.Metadata, item.BonusIds, item.Upgrade, item.Level, item.Suffix, mode, playerLevel);
                    newGems[item.UniqueId] = fixedEntry;
                }
                relicDict = newGems;
            }

            return relicDict;
        }

        /// <summary>
        /// The cache holds the enchant as read from the table. Any player level other than 110 goes
        /// through ModifyEnchant on every call.
        /// </summary>
        public async Task<Enchant> EnchantAsync(int id, int playerLevel = 110)
        {
            Enchant item;
            if (!this._enchants.TryGetValue(id, out item))
            {
                item = await this._db.GetRowAsync<Enchant>(WowDb.TableEnchants(this._settings.Value.ItemVersion), ItemDbEntry.CreatePartitionKey(id), ItemDbEntry.CreateRowKey(id));
                this._enchants.TryAdd(id, item);
                this._enchants.TryGetValue(id, out item);
            }

            if (playerLevel != 110)
            {
                item = this._itemUtil.ModifyEnchant(item, playerLevel);
            }
            return item;
        }

        /// <summary>
        /// Slots outside EnchantSlots cache an empty list without a read. Other slots read their
        /// blob once, use an empty list when it is null, and seed _enchants so EnchantAsync later
        /// finds those enchants.
        /// </summary>
        public async Task<List<Enchant>> RelevantEnchantsAsync(Slots slot)
        {
            List<Enchant> list;
            if (!this._enchantsBySlot.TryGetValue(slot, out list))
            {
                if (!GearConstants.EnchantSlots.Contains(slot))
                {
                    list = new List<Enchant>();
                    this._enchantsBySlot.TryAdd(slot, list);
                    return list;
                }

                list = await this._db.GetBlobAsync<List<Enchant>>(BlobItemDataIndexes, WowDataRepository.EnchantKeySlot(slot)) ?? new List<Enchant>();
                this._enchantsBySlot.TryAdd(slot, list);
                this._enchantsBySlot.TryGetValue(slot, out list);
                foreach (var record in list)
                {
                    this._enchants.TryAdd(record.Id, record);
                }
            }
            return list;
        }

        /// <summary>
        /// Spells use the same two-digit partition and id row key as items, in the spell table for
        /// the configured version.
        /// </summary>
        public async Task<Spell> SpellAsync(int id)
        {
            Spell spell;
            if (!this._spells.TryGetValue(id, out spell))
            {
                spell = await this._db.GetRowAsync<Spell>(WowDb.TableSpells(this._settings.Value.ItemVersion), ItemDbEntry.CreatePartitionKey(id), ItemDbEntry.CreateRowKey(id));
                this._spells.TryAdd(id, spell);
                this._spells.TryGetValue(id, out spell);
            }
            return spell;
        }

        public string RealmJson()
        {
            return this._realmJson;
        }

        public string ForeignRealmJson()
        {
            return this._foreignRealmJson;
        }

        /// <summary>
        /// Both default lookups throw NotSupportedException.
        /// </summary>
        public string DefaultTalents(SubSpecs subspec)
        {
            throw new NotSupportedException();
        }

        public Races DefaultRace(SubSpecs subspec)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Strategy blobs live in the "wow-strategies" container under the escaped, lowercased id.
        /// </summary>
        public Task<GearingStrategy> StrategyAsync(string id)
        {
            return this._db.GetBlobAsync<GearingStrategy>("wow-strategies", WowDataRepository.StrategyRowKey(id));
        }

        /// <summary>
        /// Built-in strategies come first, followed by the user's own. The built-in query starts
        /// before the custom one is awaited, so the two overlap. A null or empty username returns
        /// built-ins only.
        /// </summary>
        public async Task<IEnumerable<GearingStrategy>> StrategiesAsync(SubSpecs subspec, string username)
        {
            var strategiesTask = this._db.GetPartitionAsync<GearingStrategy>("WowStrategyIndex", WowDataRepository.AutoStrategyIndexPartitionKey(subspec));
            var list = new List<GearingStrategy>();
            if (!string.IsNullOrEmpty(username))
            {
                IEnumerable<GearingStrategy> customStrategies = await this._db.GetPartitionAsync<GearingStrategy>("WowStrategyIndex", WowDataRepository.StrategyIndexPartitionKey(subspec, username));
                list.AddRange(customStrategies);
            }
            var builtInstrategies = await strategiesTask;
            list.InsertRange(0, builtInstrategies);
            return list;
        }

        /// <summary>
        /// The blob is deleted only when the stored strategy's Username equals username. The index
        /// row in that user's partition is removed in every case.
        /// </summary>
        public async Task DeleteStrategyAsync(string id, SubSpecs subspec, string username)
        {
            var strategy = await this.StrategyAsync(id);
            if (strategy != null && strategy.Username == username)
            {
                await this._db.DeleteBlobAsync("wow-strategies", WowDataRepository.StrategyRowKey(id));
            }
            await this._db.DeleteRowAsync("WowStrategyIndex", WowDataRepository.StrategyIndexPartitionKey(subspec, username), WowDataRepository.StrategyRowKey(id));
        }

        public async Task UpdateStrategyAsync(GearingStrategy strategy)
        {
            // Clean runs on the clone, not on the argument.
            strategy = strategy.Clone();
            strategy.Clean();
            // The blob and the index row are written concurrently. The index row stores the
            // ToSimple form, whose SubSpec and Username choose its partition.
            var strategyTask = this._db.UpdateBlobAsync<GearingStrategy>("wow-strategies", WowDataRepository.StrategyRowKey(strategy.Id), strategy);
            var indexKey = strategy.ToSimple();
            var indexTask = this._db.UpdateRowAsync<GearingStrategy>("WowStrategyIndex", WowDataRepository.StrategyIndexPartitionKey(indexKey.SubSpec, indexKey.Username), WowDataRepository.StrategyRowKey(indexKey.Id), indexKey);
            await Task.WhenAll(strategyTask, indexTask);
        }

        /// <summary>
        /// Looks up the player's full talent string under the spec, boss and rotation core key to
        /// find its normalized cluster talents and version. It then reads that cluster's strategy
        /// ids and loads each strategy, reusing cached blobs whose ClusterVersion matches. A talent
        /// string with no row gives an empty list.
        /// </summary>
        public async Task<List<GearingStrategy>> StrategyClusterAsync(string boss, string rotation, CharacterProfile player)
        {
            // If the character's talents match any of the strategy's cluster keys, it will use that "cluster" of equal weight strategies.
            var talents = player.Talents.ToString();
            var clusterCoreKey = ClusterCoreKey(player.SubSpec, boss, rotation);
            var indexedTalents = await this._db.GetRowAsync<TalentIndexEntry>("WowStrategyTalents", clusterCoreKey, talents);
            if (indexedTalents == null)
            {
                return new List<GearingStrategy>();
            }

            var indexKey = this.ClusterIndexKey(player.SubSpec, boss, rotation, indexedTalents.Talents);
            HashSet<string> reference = null;
            int cachedVersion;
            // First sight of a core key records the version and leaves reference null, so the
            // index is read. A changed version drops this cluster's id set and every cached
            // strategy in it whose ClusterVersion differs. An unchanged version reuses the cached
            // id set.
            if (!this._strategyVersionCache.TryGetValue(clusterCoreKey, out cachedVersion))
            {
                this._strategyVersionCache[clusterCoreKey] = indexedTalents.Version;
            }
            else if (cachedVersion != indexedTalents.Version)
            {
                // Dump all matching blobs, clear cache.
                HashSet<string> badCache;
                if (this._strategyIndexCache.TryRemove(indexKey, out badCache))
                {
                    foreach (var strategyId in badCache)
                    {
                        GearingStrategy single;
                        if (this._strategyCache.TryGetValue(strategyId, out single) && single.ClusterVersion != indexedTalents.Version)
                        {
                            this._strategyCache.TryRemove(strategyId, out single);
                        }
                    }
                }
                this._strategyVersionCache[clusterCoreKey] = indexedTalents.Version;
            }
            else
            {
                this._strategyIndexCache.TryGetValue(indexKey, out reference);
            }

            if (reference == null)
            {
                // Strategy ids are stored as string rows in the cluster index partition.
                var indexResult = await this._db.GetPartitionAsync<string>("WowStrategyCluster", indexKey);
                reference = new HashSet<string>(indexResult);
                this._strategyIndexCache[indexKey] = reference;
            }
            var list = new List<GearingStrategy>();
            var tasks = new List<Task<GearingStrategy>>();
            foreach (var id in reference)
            {
                GearingStrategy strategy;
                // A cached strategy is reused only when its ClusterVersion equals the current
                // version; otherwise its blob is fetched, concurrently with the others.
                if (!this._strategyCache.TryGetValue(id, out strategy) || strategy.ClusterVersion != indexedTalents.Version)
                {
                    tasks.Add(this._db.GetBlobAsync<GearingStrategy>("wow-strategies", WowDataRepository.StrategyRowKey(id)));
                }
                else
                {
                    // Reusing cache.
                    list.Add(strategy);
                }
            }

            if (tasks.Count > 0)
            {
                var result = await Task.WhenAll(tasks);
                // Fetched strategies replace their cache entries and are added after the reused
                // ones.
                foreach (var strategy in result)
                {
                    this._strategyCache[strategy.Id] = strategy;
                    list.Add(strategy);
                }
            }

            return list;
        }

        /// <summary>
        /// Registers a strategy in every talent cluster it claims, then raises the cluster version.
        /// Each talent string whose normalized form is one of ClusterKeys goes to talentMap under
        /// that normalized key. The blob, the cluster index rows and the talent rows are then
        /// written in that order.
        /// </summary>
        public async Task UpdateStrategyClusterAsync(GearingStrategy strategy)
        {
            // Talent keys are required.
            // Boss/rotation come from strategy.
            var talentMap = new Dictionary<string, HashSet<string>>();
            void addTalent(string combo)
            {
                var normal = strategy.NormalizeTalents(combo, true);
                if (strategy.ClusterKeys.ContainsKey(normal))
                {
                    talentMap.GetOrAdd(normal).Add(combo);
                }
            }

            // Walks all 3^7 = 2187 strings from "1111111" to "3333333", one digit from 1 to 3 per
            // position.
            this.TraverseTalentCombos(0, new int[7], addTalent);
            var clusterCoreKey = this.ClusterCoreKey(strategy.SubSpec, strategy.Boss, strategy.Rotation);
            
            var newVersion = 1;
            // The current version is read from the row keyed by the first cluster key, as a talent
            // string. The new version is that plus one, or 1 when no row exists. ClusterKeys must
            // not be empty.
            var existing = await this._db.GetRowAsync<TalentIndexEntry>("WowStrategyTalents", clusterCoreKey, strategy.ClusterKeys.Keys.First());
            if (existing != null)
            {
                newVersion = existing.Version + 1;
            }
            strategy.ClusterVersion = newVersion;
            // The blob carrying the new ClusterVersion is written and awaited before any row
            // advertises that version.
            var strategyTask = this._db.UpdateBlobAsync<GearingStrategy>("wow-strategies", WowDataRepository.StrategyRowKey(strategy.Id), strategy);
            await strategyTask;
            var tasks = new List<Task>();
            foreach (var kvp in talentMap)
            {
                // Ensure id is in each index.
                var indexKey = this.ClusterIndexKey(strategy.SubSpec, strategy.Boss, strategy.Rotation, kvp.Key);
                tasks.Add(this._db.UpdateRowAsync<string>("WowStrategyCluster", indexKey, strategy.Id, strategy.Id));
            }

            await Task.WhenAll(tasks);
            tasks.Clear();

            // One batch write per normalized key, all in the core-key partition. It maps each full
            // talent string to the normalized key and the new version.
            foreach (var kvp in talentMap)
            {
                // Load/update talent index.
                var map = new Dictionary<string, TalentIndexEntry>();

                foreach (var val in kvp.Value)
                {
                    map[val] = new TalentIndexEntry()
                    {
                        Talents = kvp.Key,
                        Version = newVersion,
                    };
                }
                tasks.Add(this._db.BatchUpdateRowsAsync("WowStrategyTalents", clusterCoreKey, map));
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Reads the auto mapping row by the spec partition and IndexKey of boss, rotation and
        /// player. If there is no row, it returns a generic default with fixed stat weights, and
        /// that default is not stored.
        /// </summary>
        public async Task<GearingStrategy> BestStrategyAsync(string boss, string rotation, CharacterProfile player)
        {
            var mapping = await this._db.GetRowAsync<GearingStrategy>("WowStrategyAuto", AutoStrategyPartitionKey(player.SubSpec), GearingStrategy.IndexKey(boss, rotation, player));
            if (mapping == null)
            {
                // Uses type only.
                mapping = new GearingStrategy()
                {
                    SubSpec = player.SubSpec,
                    Id = "Default_Blank",
                    Abbreviation = "Auto",
                    Name = "Auto",
                    Description = "Auto",
                    Boss = "GarmetraSingleTarget",
                    BossTitle = "Single Target",
                    Weights = new Dictionary<WowStats, int>() {
                        { WowStats.Strength, 900 },
                        { WowStats.Agility, 900 },
                        { WowStats.Intellect, 900 },
                        { WowStats.MainHandDamage, 750 },
                        { WowStats.OffHandDamage, 750 },
                        { WowStats.CriticalStrike, 700 },
                        { WowStats.Haste, 600 },
                        { WowStats.Mastery, 500 },
                        { WowStats.Versatility, 400 },
                        { WowStats.Avoidance, 300 },
                        { WowStats.MovementSpeed, 250 },
                        { WowStats.Leech, 200 },
                        { WowStats.Indestructible, 50 },
                        { WowStats.BonusArmor, 0 },
                        { WowStats.Stamina, 0 },
                        { WowStats.Armor, 0 },
                    },
                    SpecialWeights = new Dictionary<string, GearingStrategy.SpecialWeight>()
                };
            }
            return mapping;
        }

        public async Task UpdateAutoStrategyAsync(GearingStrategy strategy, string key)
        {
            // A cleaned clone is written in sequence to three places: the auto row, the strategy
            // blob under key as given (not passed through StrategyRowKey), and the built-in index
            // row.
            strategy = strategy.Clone();
            strategy.Clean();
            await this._db.UpdateRowAsync<GearingStrategy>("WowStrategyAuto", AutoStrategyPartitionKey(strategy.SubSpec), key, strategy);
            await this._db.UpdateBlobAsync<GearingStrategy>("wow-strategies", key, strategy);

            // The index row copy drops SpecialWeights and MlList.
            var indexKey = strategy.Clone();
            indexKey.SpecialWeights = null;
            indexKey.MlList = null;

            await this._db.UpdateRowAsync<GearingStrategy>("WowStrategyIndex", AutoStrategyIndexPartitionKey(strategy.SubSpec), key, indexKey);
        }

        public static string AutoStrategyPartitionKey(SubSpecs subspec)
        {
            return subspec.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The "!_" prefix keeps built-in entries in a partition of their own, apart from user
        /// partitions shaped "username_subspec".
        /// </summary>
        public static string AutoStrategyIndexPartitionKey(SubSpecs subspec)
        {
            return $"!_{subspec}".ToLowerInvariant();
        }

        /// <summary>
        /// Example: username "Abc" and a subspec named X give "abc_x", after EscapeIfNecessary has
        /// handled the username.
        /// </summary>
        public static string StrategyIndexPartitionKey(SubSpecs subspec, string username)
        {
            return $"{Utility.EscapeIfNecessary(username)}_{subspec}".ToLowerInvariant();
        }

        public static string StrategyPartitionKey(string id)
        {
            return Utility.EscapeIfNecessary(id).ToLowerInvariant();
        }

        public static string StrategyRowKey(string id)
        {
            return Utility.EscapeIfNecessary(id).ToLowerInvariant();
        }

        /// <summary>
        /// Depth-first walk: each of the seven positions takes 1, 2 and 3 in turn, and the full
        /// string is passed to action at depth 7. Each position goes back to 0 after its loop.
        /// </summary>
        private void TraverseTalentCombos(int pos, int[] combo, Action<string> action)
        {
            const int MAX = 7;
            if (pos == MAX)
            {
                action(string.Join("", combo));
                return;
            }

            for (var i = 1; i <= 3; i++)
            {
                combo[pos] = i;
                this.TraverseTalentCombos(pos + 1, combo, action);
                combo[pos] = 0;
            }
        }

        /// <summary>
        /// Keys are lowercased, so the names differ only by case-insensitive matching of boss,
        /// rotation and talents.
        /// </summary>
        private string ClusterCoreKey(SubSpecs subspec, string boss, string rotation)
        {
            return $"{subspec}_{boss}_{rotation}".ToLowerInvariant();
        }

        private string ClusterIndexKey(SubSpecs subspec, string boss, string rotation, string talents)
        {
            return $"{subspec}_{boss}_{rotation}_{talents}".ToLowerInvariant();
        }

        /// <summary>
        /// The Raw* lookups are synchronous reads from the InitializeAsync dictionaries and return
        /// null for any id that is not present.
        /// </summary>
        public RawScaleData RawScaleData(int ilvl)
        {
            RawScaleData data;
            this._rawScaleData.TryGetValue(ilvl, out data);
            return data;
        }

        public Dictionary<int, RawScaleData> AllRawScaleData() => this._rawScaleData;

        public List<RawBonusId> RawBonusId(int bonusId)
        {
            List<RawBonusId> data;
            this._rawBonusIds.TryGetValue(bonusId, out data);
            return data;
        }

        public RawScaleDistribution RawDistribution(int id)
        {
            RawScaleDistribution data;
            this._distributions.TryGetValue(id, out data);
            return data;
        }

        public RawCurve RawCurve(int id)
        {
            RawCurve data;
            this._curves.TryGetValue(id, out data);
            return data;
        }

        public RawSuffix RawSuffix(int suffixId)
        {
            RawSuffix data;
            this._rawSuffixes.TryGetValue(suffixId, out data);
            return data;
        }

        /// <summary>
        /// Joins username, region, realm and name with "_" and lowercases the whole key. Kind and
        /// spec are appended later without lowercasing.
        /// </summary>
        private string OptCacheKeyPrefix(string username, WowRegions region, string realm, string name) => string.Join("_", username, region, realm, name).ToLower();

        /// <summary>
        /// Returns the cached result only when the stored CacheKey equals cacheKey. A missing blob
        /// or a different key counts as a miss and gives null.
        /// </summary>
        public async Task<OptResult> GetCachedBisResultAsync(string username, WowRegions region, string realm, string name, Specs spec, string cacheKey)
        {
            var kind = "bis";
            var key = string.Join("_", this.OptCacheKeyPrefix(username, region, realm, name), kind, spec);

            var cachedEntry = await this._db.GetBlobAsync<OptCacheEntry>("wow-optcache", key);
            if (cachedEntry == null || cachedEntry.CacheKey != cacheKey)
            {
                return null;
            }

            return cachedEntry.Result;
        }

        /// <summary>
        /// Overwrites the "bis" blob with just the result and its cache key. The "upg" entries use
        /// a different kind segment, so the two never overwrite each other.
        /// </summary>
        public Task UpdateCachedBisResultAsync(string username, WowRegions region, string realm, string name, Specs spec, OptResult result, string cacheKey)
        {
            var kind = "bis";
            var key = string.Join("_", this.OptCacheKeyPrefix(username, region, realm, name), kind, spec);

            var cachedEntry = new OptCacheEntry()
            {
                CacheKey = cacheKey,
                Result = result,
            };

            return this._db.UpdateBlobAsync("wow-optcache", key, cachedEntry);
        }

        /// <summary>
        /// Same rule as the bis cache: ranked results are returned only when the stored CacheKey
        /// matches, otherwise null.
        /// </summary>
        public async Task<List<OptRankResult>> GetCachedUpgradeResultsAsync(string username, WowRegions region, string realm, string name, Specs spec, string cacheKey)
        {
            var kind = "upg";
            var key = string.Join("_", this.OptCacheKeyPrefix(username, region, realm, name), kind, spec);

            var cachedEntry = await this._db.GetBlobAsync<OptCacheEntry>("wow-optcache", key);
            if (cachedEntry == null || cachedEntry.CacheKey != cacheKey)
            {
                return null;
            }

            return cachedEntry.RankResults;
        }

        /// <summary>
        /// Overwrites the "upg" blob with the ranked results and the cache key that later reads
        /// must match.
        /// </summary>
        public Task UpdateCachedUpgradeResultsAsync(string username, WowRegions region, string realm, string name, Specs spec, List<OptRankResult> results, string cacheKey)
        {
            var kind = "upg";
            var key = string.Join("_", this.OptCacheKeyPrefix(username, region, realm, name), kind, spec);

            var cachedEntry = new OptCacheEntry()
            {
                CacheKey = cacheKey,
                RankResults = results,
            };

            return this._db.UpdateBlobAsync("wow-optcache", key, cachedEntry);
        }
    }
}
