/*
 * Serves game data such as items, gems, enchants, spells, talents, item scaling tables and gearing
 * strategies from gzipped blobs and table rows in the injected database. InitializeAsync must
 * complete before any other member is used, because nearly every lookup reads the item, spell, raw
 * scale and talent stores it loads. Item lookups parse stored JSON on demand, cache the parsed
 * entries, and apply bonus ids, player level and item level scaling through ItemUtility, passing
 * this repository back in for the raw scale data. Strategy methods read and write blobs in several
 * containers and keep a per-user index table in step with them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyvaRa.Wow.Raw;

namespace CyvaRa.Wow.Data
{
	/// <summary>
	/// One class backs five repository interfaces, so gear, raw scale and realm lookups all share
	/// the stores loaded once by InitializeAsync.
	/// </summary>
	public class DbWowDataRepository : RealmRepositoryBase, IWowDataRepository, IGearRepository, IRawDataRepository, IRealmRepository
	{
		protected readonly WowSettings _settings;
		protected readonly IWowDatabase _db;

		public DbWowDataRepository(WowSettings settings, IWowDatabase db)
		{
			_settings = settings;
			_db = db;
		}

		public class RawDataStore
		{
			/// <summary>
			/// Rows are indexed directly by item level: every scale method reads
			/// RawScaleData[ilvl], so an item level must be a valid row index.
			/// </summary>
			public double[][] RawScaleData;

			public Dictionary<int, RawBonusId[]> RawBonuses;
			public Dictionary<int, int[]> Distributions;
			public Dictionary<int, double[]> Curves;

			/// <summary>
			/// Realm data is only needed at startup; InitializeAsync hands it to
			/// InitializeRealmLookups and then sets both fields to null.
			/// </summary>
			public Dictionary<WowRegions, Dictionary<string, string>> Realms;
			public Dictionary<WowRegions, Dictionary<string, Dictionary<string, string>>> ForeignRealmMap;
		}
		private RawDataStore _rawItemData;

		public class SpellStore
		{
			/// <summary>
			/// Maps a spell id to a position shared by the parallel arrays Names, Schools and
			/// Icons; Icons holds indexes into IconMap rather than icon strings.
			/// </summary>
			public Dictionary<int, int> IdToIndex;
			public string[] Names;
			public SpellSchools[] Schools;
			public int[] Icons;
			public string[] IconMap;

			public Dictionary<int, int> AzeriteToSpellId;
			public Dictionary<int, TooltipPreParser.PreParsedTooltip> Tooltips;
		}
		private SpellStore _spells;

		public class ItemStore
		{
			/// <summary>
			/// ItemMap, SetMap and EnchantMap map a game id to an index into RawItems, RawSets and
			/// RawEnchants, which hold unparsed JSON that is deserialized per lookup.
			/// </summary>
			public Dictionary<int, int> ItemMap;
			public string[] RawItems;
			public Dictionary<int, int> SetMap;
			public string[] RawSets;
			public Dictionary<SubSpecs, Dictionary<int, int>> TierToSetMap;
			public Dictionary<int, int> EnchantMap;
			public string[] RawEnchants;

			public string[] RawIndexes;
			/// <summary>
			/// Each (start, len) pair covers the entries RawIndexes[start] to RawIndexes[start +
			/// len - 1], which are item unique id strings for that spec and slot.
			/// </summary>
			public Dictionary<SubSpecs, Dictionary<Slots, (int start, int len)>> IndexMap;
			public string[] GemIndex;

			public int[] RawEnchantIndexes;
			/// <summary>
			/// Same layout as IndexMap, but the range points into RawEnchantIndexes, which holds
			/// enchant ids.
			/// </summary>
			public Dictionary<SubSpecs, Dictionary<Slots, (int start, int len)>> EnchantIndexMap;
		}
		private ItemStore _items;

		public class TimestampStore
		{
			public DateTime RawItemData;
			public DateTime Spells;
			public DateTime Items;
			public DateTime Talents;
		}

		/// <summary>
		/// Holds up to 5000 parsed item entries keyed by the item id as a string; callers only ever
		/// receive clones of the cached Item.
		/// </summary>
		private readonly LruCache<ItemStoreEntry> _itemStoreCache = new LruCache<ItemStoreEntry>(5000);
		/// <summary>
		/// Keyed by Item.PartialId; entries are added but never removed in this class.
		/// </summary>
		private readonly ConcurrentDictionary<string, ItemVariationData> _variantData = new ConcurrentDictionary<string, ItemVariationData>();
		private readonly ConcurrentDictionary<string, string> _azeriteTooltipCache = new ConcurrentDictionary<string, string>();

		private Dictionary<SubSpecs, TalentInfo> _talentInfos;
		/// <summary>
		/// Filled by CreateTrinketBudgetLookup and read by TrinketBudgetToItemLevel.
		/// </summary>
		private int[] _trinketBudgetToIlvl;

		public async Task InitializeAsync()
		{
			// The hook runs before any load starts, so a subclass can prepare state that the
			// overridable Get...Async loaders then rely on.
			await OnInitializeAsync();

			// All four loads are started before any is awaited, so they run concurrently.
			var rawItemDataTask = GetRawItemDataAsync();
			var spellTask = GetSpellDataAsync();
			var itemTask = GetItemDataAsync();
			var talentTask = GetTalentInfoAsync();

			// get raw data
			_rawItemData = await rawItemDataTask;
			if (_rawItemData != null)
			{
				// The trinket lookup and realm setup run only when the raw blob was found; if it
				// was not, later scale lookups will fail on the null store.
				InitializeRealmLookups(_rawItemData.Realms, _rawItemData.ForeignRealmMap);
				_rawItemData.Realms = null;
				_rawItemData.ForeignRealmMap = null;

				CreateTrinketBudgetLookup();
			}

			_spells = await spellTask;
			_items = await itemTask;
			_talentInfos = await talentTask;
		}

		private void CreateTrinketBudgetLookup()
		{
			// Entry i is the highest item level whose slot-type-0 budget is at most i * 100, so
			// budgets up to 20000 have a starting point.
			_trinketBudgetToIlvl = new int[201]; // index = budget / 100; value = highest ilvl whose budget does not exceed index * 100

			_trinketBudgetToIlvl[0] = 0;
			int ilvl = 1;
			int budgetMin = RawScaleDataConstants.Budget(_rawItemData.RawScaleData[ilvl], 0);

			// For each threshold, ilvl advances until its budget first exceeds the threshold, and
			// the level just below is stored. Suppose ilvl 10 has budget 290 and ilvl 11 has 305:
			// for threshold 300 the loop stops at 11 and stores 10. Since ilvl only moves forward,
			// this assumes budgets grow with item level.
			for (int i = 1; i <= 200; i++)
			{
				var threshold = i * 100;
				while (budgetMin <= threshold)
				{
					ilvl++;
					budgetMin = RawScaleDataConstants.Budget(_rawItemData.RawScaleData[ilvl], 0);
				}
				_trinketBudgetToIlvl[i] = ilvl - 1;
			}
		}

		protected virtual Task OnInitializeAsync()
		{
			return Task.FromResult(0);
		}

		/// <summary>
		/// Each loader reads one gzipped blob from the wow-rawdata container, keyed by the
		/// configured item version; talent data uses the simple strategy version instead.
		/// </summary>
		protected virtual Task<RawDataStore> GetRawItemDataAsync()
		{
			return _db.GetGzippedBlobAsync<RawDataStore>("wow-rawdata", WowDb.BlobIdRawItemData(_settings.ItemVersion));
		}

		protected virtual Task<SpellStore> GetSpellDataAsync()
		{
			return _db.GetGzippedBlobAsync<SpellStore>("wow-rawdata", WowDb.BlobIdSpellData(_settings.ItemVersion));
		}

		protected virtual Task<ItemStore> GetItemDataAsync()
		{
			return _db.GetGzippedBlobAsync<ItemStore>("wow-rawdata", WowDb.BlobIdItemData(_settings.ItemVersion));
		}

		protected virtual Task<Dictionary<SubSpecs, TalentInfo>> GetTalentInfoAsync()
		{
			return _db.GetGzippedBlobAsync<Dictionary<SubSpecs, TalentInfo>>("wow-rawdata", WowDb.BlobIdTalentData(_settings.SimpleStrategyVersion));
		}

		#region Persisted Data

		public TalentInfo TalentInfo(SubSpecs subspec)
		{
			// Indexing the dictionary directly means a spec with no stored talent info throws
			// rather than returning null.
			return _talentInfos[subspec];
		}

		public async Task<IOptimizerStrategy> StrategyAsync(string id)
		{
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}

			// The suffix check is case-sensitive and runs on the id as given, but the blob key is
			// always lowercased, so saves and loads agree on the key.
			if (id.EndsWith("__slim"))
			{
				return await _db.GetGzippedBlobAsync<GearingStrategySlim>("wow-strategies", id.ToLowerInvariant());
			}
			return await _db.GetGzippedBlobAsync<GearingStrategySimple>("wow-strategies", id.ToLowerInvariant());
		}

		public async Task<IEnumerable<GearingStrategyIndex>> StrategiesAsync(SubSpecs subspec, string username)
		{
			List<GearingStrategyIndex> ret = new List<GearingStrategyIndex>();

			// Two built-in adaptive strategies, single-target and multi-target at Heroic, always
			// come first, ordered by AdaptiveOrder; the user's stored index rows are appended
			// after them, unsorted.
			ret.Add(CreateSimplePlaceholder(subspec, false, Difficulties.Heroic));
			ret.Add(CreateSimplePlaceholder(subspec, true, Difficulties.Heroic));
			ret.Sort((a, b) => a.AdaptiveOrder.CompareTo(b.AdaptiveOrder));

			if (!string.IsNullOrEmpty(username))
			{
				ret.AddRange(await _db.GetPartitionAsync<GearingStrategyIndex>("WowStrategyIndex", StrategyIndexPartitionKey(subspec, username)));
			}

			return ret;
		}

		private GearingStrategyIndex CreateSimplePlaceholder(SubSpecs subspec, bool aoe, Difficulties diff)
		{
			var gsi = new GearingStrategyIndex
			{
				Id = StrategyConstants.AdaptiveUiKey(subspec, aoe, diff, null),
				StrategyVersion = _settings.SimpleStrategyVersion,
				AdaptiveOrder = (subspec.IsHealer() ? (aoe ? 1 : 2) : (aoe ? 2 : 1)),
				SubSpec = subspec,
				Version = "live",
				VersionTitle = "Live",
				Boss = StrategyConstants.ClusterBossDefault(subspec, aoe),
				Difficulty = diff,
			};
			gsi.Rotation = StrategyConstants.ClusterRotationDefault(subspec, gsi.Boss);
			gsi.RotationTitle = "GARMETRA Rotation";

			if (subspec.IsTank())
			{
				if (aoe)
				{
					// Tanks use 1 or 3 at Heroic and 2 or 4 otherwise, so raid tanking sorts ahead
					// of Mythic+ at the same difficulty.
					gsi.AdaptiveOrder = (diff == Difficulties.Heroic ? 3 : 4);
					gsi.Name = "Mythic+";
					gsi.BossTitle = "Mythic+";
					gsi.Description =
						"Designed around a representative Mythic+ scenario with several packs of enemies that do mostly melee damage, little to no downtime, and a short but hard-hitting boss fight at the end.";
				}
				else
				{
					gsi.AdaptiveOrder = (diff == Difficulties.Heroic ? 1 : 2);
					gsi.Name = "Raid Tanking";
					gsi.BossTitle = "Raid Tanking";
					gsi.Description = 
						"A representative raid boss tanking strategy that will work well for most raid encounters. This is based on a harder scenario with a tank swap, but no downtime (you are always tanking).";
				}
			}
			else if (subspec.IsHealer())
			{
				if (aoe)
				{
					gsi.Name = "Raid Healing";
					gsi.BossTitle = "Raid Healing";
					gsi.Description =
						"An all-around healing strategy that should serve you well in any raiding situation.";
				}
				else
				{
					gsi.Name = "Mythic+";
					gsi.BossTitle = "Mythic+";
					gsi.RotationTitle = "Mythic+";
					gsi.Description =
						"This strategy is designed to gear for difficult mythic+ pulls with random targets taking high damage that continues to increase the longer the pull lasts.";
				}
			}
			else
			{
				if (aoe)
				{
					gsi.Name = "Multi-Target";
					gsi.BossTitle = "Mythic+";
					gsi.Description =
						"This strategy works well for any multi-target fight, with an emphasis on Mythic+ style packs of enemies. Uses a realistic scenario that has enemies dying off at different rates, and single target stretches to plan around.";
				}
				else
				{
					gsi.Name = "Single Target";
					gsi.BossTitle = "Single Target";
					gsi.Description =
						"Designed to adapt well to any single-target damage scenario, particularly raid bosses. Takes into account realistic movement and targeting requirements that you would encounter in real fights.";
				}
			}

			return gsi;
		}

		public Task<GearingStrategyDisplay> StrategyDisplayAsync(string id, string tals)
		{
			// Built-in adaptive ids are turned back into a database key: the id is split into
			// spec, aoe flag, difficulty and subtype, and the talents are normalized for the
			// default boss, so different talent strings can resolve to the same stored record.
			// User ids and ids ending in simple are looked up directly.
			if (!StrategyConstants.IsUserStrategy(id) && !id.ToLowerInvariant().EndsWith("simple"))
			{
				var (subspec, aoe, diff, subtype) = StrategyConstants.SplitAdaptiveUiKey(id);
				var boss = StrategyConstants.ClusterBossDefault(subspec, aoe);
				tals = _talentInfos[subspec].NormalizeTalents(tals, boss, diff, aoe, true);
				var key = StrategyConstants.AdaptiveDatabaseKey(_settings.SimpleStrategyVersion, subspec, aoe, diff, subtype, tals);
				return _db.GetGzippedBlobAsync<GearingStrategyDisplay>("wow-stratdisplay", key);
			}
			return _db.GetGzippedBlobAsync<GearingStrategyDisplay>("wow-stratdisplay", id.ToLowerInvariant());
		}

		public async Task DeleteStrategyAsync(string id, SubSpecs subspec, string username)
		{
			// The strategy and display blobs are deleted only when the stored strategy belongs to
			// the caller; the index row under the caller's own partition is deleted in every case.
			var strat = await StrategyAsync(id);
			Task displayTask = Task.CompletedTask;
			if (strat != null && strat.Username == username)
			{
				await _db.DeleteBlobAsync("wow-strategies", id.ToLowerInvariant());
				// The display delete is started but not awaited here, so it overlaps with the
				// index row delete and is awaited last.
				displayTask = _db.DeleteBlobAsync("wow-stratdisplay", id.ToLowerInvariant());
			}
			await _db.DeleteRowAsync("WowStrategyIndex", StrategyIndexPartitionKey(subspec, username), id.ToLowerInvariant());
			await displayTask;
		}

		public async Task UpdateStrategyAsync<T>(T strategy, bool index = true) where T : IOptimizerStrategy
		{
			GearingStrategyDisplay data;
			// Only slim and simple strategies are supported; any other type throws before anything
			// is written.
			if (strategy is GearingStrategySlim)
			{
				data = new GearingStrategyDisplay(strategy as GearingStrategySlim);
			}
			else if (strategy is GearingStrategySimple)
			{
				data = new GearingStrategyDisplay(strategy as GearingStrategySimple);
			}
			else
			{
				throw new NotImplementedException();
			}
			// The display write starts at once and runs alongside the comparison below; it is
			// awaited together with the other writes at the end.
			var displayTask = _db.UpdateGzippedBlobAsync("wow-stratdisplay", data.Id.ToLowerInvariant(), data);
			// This flag is set before the comparison, so it takes part in the serialized form that
			// is compared with the stored copy.
			strategy.HasDisplayRecord = true;

			Task stratTask;

			// only save strategy if it changed: give the old strategy the new version number and compare the serialized forms
			var oldStrat = await StrategyAsync(strategy.Id);
			// A strategy that was never stored counts as version 0, so its first save gets version
			// 1.
			var oldVersion = oldStrat?.StrategyVersion ?? 0;
			if (oldStrat != null)
			{
				oldStrat.StrategyVersion = strategy.StrategyVersion;
			}
			if (oldStrat == null || JsonUtility.SerializeObject(oldStrat, false, true) != JsonUtility.SerializeObject(strategy, false, true))
			{
				// if something besides version changed bump the version and save
				strategy.StrategyVersion = oldVersion + 1;
				stratTask = _db.UpdateGzippedBlobAsync("wow-strategies", strategy.Id.ToLowerInvariant(), strategy);
			}
			else
			{
				// otherwise restore the version and don't save
				strategy.StrategyVersion = oldVersion;
				stratTask = Task.CompletedTask;
			}

			// Index rows are written only for strategies with a username, under the same partition
			// key that StrategiesAsync and DeleteStrategyAsync read.
			if (index && !string.IsNullOrEmpty(strategy.Username))
			{
				GearingStrategyIndex stratIndex;
				if (strategy is GearingStrategySimple)
				{
					stratIndex = new GearingStrategyIndex(strategy as GearingStrategySimple);
				}
				else if (strategy is GearingStrategySlim)
				{
					stratIndex = new GearingStrategyIndex(strategy as GearingStrategySlim);
				}
				else
				{
					throw new NotImplementedException();
				}
				var indexTask = _db.UpdateRowAsync("WowStrategyIndex", StrategyIndexPartitionKey(stratIndex.SubSpec, stratIndex.Username), stratIndex.Id.ToLowerInvariant(), stratIndex);
				await Task.WhenAll(stratTask, indexTask, displayTask);
			}
			else
			{
				await Task.WhenAll(stratTask, displayTask);
			}
		}

		public async Task<IOptimizerStrategy> SimpleStrategyAsync(string id, SubSpecs subspec, bool aoe)
		{
			if (string.IsNullOrEmpty(id))
			{
				// With no id, a default name is built, such as {subspec}SingleTargetSimple, and
				// then lowercased like every other key in this container.
				id = $"{subspec}{(aoe ? "Aoe" : "SingleTarget")}Simple";
			}
			return await _db.GetGzippedBlobAsync<GearingStrategySlim>("wow-stratsimple", id.ToLowerInvariant());
		}

		public async Task<IOptimizerStrategy> AdaptiveStrategyAsync(SubSpecs subspec, bool aoe, Difficulties diff, string subtype, string tals)
		{
			var boss = StrategyConstants.ClusterBossDefault(subspec, aoe);
			// Talents are normalized against the spec's default boss before building the key,
			// matching how StrategyDisplayAsync builds its adaptive keys.
			tals = _talentInfos[subspec].NormalizeTalents(tals, boss, diff, aoe, true);
			var key = StrategyConstants.AdaptiveDatabaseKey(_settings.SimpleStrategyVersion, subspec, aoe, diff, subtype, tals);
			return await _db.GetGzippedBlobAsync<GearingStrategySlim>("wow-stratadaptive", key);
		}

		public static string StrategyIndexPartitionKey(SubSpecs subspec, string username)
		{
			// The username is passed through TrUtil.EscapeIfNecessary, joined to the spec with an
			// underscore, and the whole key is lowercased.
			return $"{TrUtil.EscapeIfNecessary(username)}_{subspec}".ToLowerInvariant();
		}

		#endregion

		#region Freshly-Baked Data

		public class ItemStoreEntry
		{
			public Item Item { get; set; }
			public ItemMetadata Meta { get; set; }
		}

		private ItemStoreEntry GetItemStoreEntry(int id)
		{
			// Ids missing from ItemMap return null without touching the cache.
			if (!_items.ItemMap.TryGetValue(id, out var mapIndex))
			{
				return null;
			}

			if (!_itemStoreCache.TryGet(id.ToString(), out var entry))
			{
				entry = JsonUtility.DeserializeObject<ItemStoreEntry>(_items.RawItems[mapIndex]);
				_itemStoreCache.Add(id.ToString(), entry);
			}
			// The Item is cloned so that ModifyItem and later scaling never change the cached
			// copy, while Meta is returned as the cached instance itself and must be treated as
			// read-only.
			return new ItemStoreEntry { Item = entry.Item.Clone(), Meta = entry.Meta };
		}

		public Item Item(CharacterItem desc, int playerLevel = 120, SubSpecs subspec = SubSpecs.None)
		{
			if (desc == null)
			{
				return null;
			}

			return Item(desc.UniqueId, playerLevel, subspec);
		}

		public Item Item(string uniqueId, int playerLevel = 120, SubSpecs subspec = SubSpecs.None)
		{
			if (string.IsNullOrEmpty(uniqueId))
			{
				return null;
			}

			// The unique id carries the base id, bonus ids, reforge and tinker ids and an optional
			// item level override; placeholder trinkets and blank items are built by GearConstants
			// and skip the store and all modification.
			var (id, origBonusIds, reforgeId, tinkerId, ilvlOverride) = ItemBase.SplitUniqueId(uniqueId);
			if (GearConstants.IsFakeTrinket(id))
			{
				return GearConstants.GetFakeProcTrinket(id);
			}
			else if (GearConstants.IsBlankItem(id))
			{
				return GearConstants.GetBlankItem(id);
			}

			var entry = GetItemStoreEntry(id);
			if (entry == null)
			{
				return null;
			}

			if (entry.Item.IsGem)
			{
				// A gem with bonus ids goes through the full item path; a plain gem is only scaled
				// for the player level by ModifyGem.
				if (origBonusIds?.Length > 0)
				{
					ItemUtility.ModifyItem(entry.Item, entry.Meta, origBonusIds, reforgeId, tinkerId, playerLevel, subspec, this);
				}
				else
				{
					ItemUtility.ModifyGem(entry.Item, this, playerLevel);
				}
			}
			else
			{
				ItemUtility.ModifyItem(entry.Item, entry.Meta, origBonusIds, reforgeId, tinkerId, playerLevel, subspec, this);
			}

			// The override is applied last, after bonus ids: FakeIlvl records it, and
			// ScaleItemOnly rescales the already-modified item to that level.
			if (ilvlOverride != null)
			{
				entry.Item.FakeIlvl = ilvlOverride.Value;
				ItemUtility.ScaleItemOnly(entry.Item, entry.Meta, ilvlOverride.Value, entry.Item.Quality, this);
			}
			return entry.Item;
		}

		public ItemMetadata ItemMetadata(int id)
		{
			var entry = GetItemStoreEntry(id);
			return entry?.Meta;
		}

		public List<Item> ItemList(SubSpecs subspec, Slots slot, int playerLevel = 120)
		{
			// Finger2 and Trinket2 are mapped to their paired slot, so both slots of a pair share
			// one index range.
			if (slot == Slots.Finger2 || slot == Slots.Trinket2)
			{
				slot = slot.OtherSlot();
			}
			// The spec must be a key of IndexMap, since it is indexed directly; a slot with no
			// range returns an empty list.
			if (subspec == SubSpecs.None || slot == Slots.None || !_items.IndexMap[subspec].ContainsKey(slot))
			{
				return new List<Item>();
			}
			var ret = new List<Item>();
			var (index, len) = _items.IndexMap[subspec][slot];
			var max = index + len;
			for (var i = index; i < max; i++)
			{
				// Entries that no longer resolve to an item are skipped, so the result can be
				// shorter than len.
				var item = Item(_items.RawIndexes[i], playerLevel, subspec);
				if (item != null)
				{
					ret.Add(item);
				}
			}
			return ret;
		}

		public List<Item> GemList(SubSpecs subspec, int playerLevel = 120)
		{
			// return only gems that have primary stats that match the subspec; any gem with the wrong primary stat is ignored
			var ret = new List<Item>();
			// The spec must be a key of PrimaryStatBySpec; when its primary stat is None, no gems
			// are filtered out.
			var statType = StatConstants.PrimaryStatBySpec[subspec];
			foreach (var gemId in _items.GemIndex)
			{
				// Gems are built with SubSpecs.None, so spec filtering comes only from the primary
				// stat check below.
				var item = Item(gemId, playerLevel, SubSpecs.None);
				if (item != null)
				{
					if (statType != WowStats.None)
					{
						// A gem is dropped only when it has some other primary stat; gems with no
						// primary stat at all are kept.
						if (item.Stats.Keys.Any(x => x.IsPrimary() && x != statType))
						{
							continue;
						}
					}
					ret.Add(item);
				}
			}
			return ret;
		}

		public List<Enchant> EnchantList(SubSpecs subspec, Slots slot, int playerLevel = 120)
		{
			if (slot == Slots.Finger2 || slot == Slots.Trinket2)
			{
				slot = slot.OtherSlot();
			}
			if (subspec == SubSpecs.None || slot == Slots.None || !_items.EnchantIndexMap[subspec].ContainsKey(slot))
			{
				return new List<Enchant>();
			}
			var ret = new List<Enchant>();
			var (index, len) = _items.EnchantIndexMap[subspec][slot];
			var max = index + len;
			for (var i = index; i < max; i++)
			{
				// Ids 0 and -1 and ids missing from EnchantMap give null from Enchant and are
				// skipped.
				var item = Enchant(_items.RawEnchantIndexes[i], playerLevel);
				if (item != null)
				{
					ret.Add(item);
				}
			}
			return ret;
		}

		public ItemVariationData ItemVariations(Item item)
		{
			// Results are shared per PartialId, so items that differ only in parts not in
			// PartialId get the same variation data.
			if (_variantData.TryGetValue(item.PartialId, out var ret))
			{
				return ret;
			}

			var store = GetItemStoreEntry(item.Id);
			var baseItem = store.Item;
			var baseMeta = store.Meta;

			ret = new ItemVariationData
			{
				Id = item.Id,
				PartialId = item.PartialId,
				MaxUpgrade = item.MaxUpgrade,
			};

			if (item.MaxUpgrade > 0)
			{
				// Upgrade levels are filled only for upgradeable items; see GetUpgradeItemLevels
				// for the per-step increments.
				ret.UpgradeItemLevels = GetUpgradeItemLevels(item, baseMeta);
			}

			var titanforged = baseMeta.IsTitanforged;
			if (!baseMeta.IsTitanforged || titanforged)
			{
				ret.SocketBonusId = baseMeta.SocketVariant;
				ret.HasMinorStats = baseMeta.HasMinorStatVariants;
			}

			if (baseMeta.ItemLevelVariants?.Length > 0 || baseMeta.RandomVariants?.Length > 0 || titanforged)
			{
				var boostedBase = baseItem;
				// Best scores each major variant by how many of its bonus ids the item already
				// carries; variations are then computed on a clone that has that variant applied.
				var variant = baseMeta.MajorVariants?.Best(x => x.Count(y => item.BonusIds?.Contains(y) == true));
				if (variant != null)
				{
					boostedBase = baseItem.Clone();
					ItemUtility.ModifyItem(boostedBase, baseMeta, variant, null, null, 120, SubSpecs.None, this);
				}

				var statKeys = new List<string>();
				if (baseMeta.ItemLevelVariants?.Length > 0 || titanforged)
				{
					// Titanforged items get a generated list of bonus id sets, passing the base
					// and boosted item levels; other items use the stored ItemLevelVariants.
					var bonusLists = titanforged ? BonusIds.TitanforgedList(baseItem.ItemLevel, boostedBase.ItemLevel, 425, boostedBase.Quality, baseMeta.NoZeroTitanforgedId, baseItem.IsWeapon) : baseMeta.ItemLevelVariants;
					if (bonusLists.Length > 0)
					{
						ret.ItemLevels = new ItemVariationData.ItemLevelVariation[bonusLists.Length];
					}
					for (var i = 0; i < bonusLists.Length; i++)
					{
						var v = ret.ItemLevels[i] = new ItemVariationData.ItemLevelVariation
						{
							BonusIds = bonusLists[i],
						};
						var vi = baseItem.Clone();
						// Each variant's bonus ids are combined with those of the boosted base and
						// applied to a fresh clone of the unmodified base, so variants do not
						// build on one another.
						ItemUtility.ModifyItem(vi, baseMeta, BonusIds.CombineBonusIds(boostedBase.BonusIds, v.BonusIds), null, null, 120, SubSpecs.None, this);
						v.ItemLevel = vi.ItemLevel;
						v.Quality = vi.Quality;
						statKeys.Clear();
						// The title is built from Title-type bonus descriptors that appear in
						// TitleTextMap, joined with spaces in the order given by InOrder.
						foreach (var bid in v.BonusIds)
						{
							var desc = RawBonusId(bid);
							if (desc != null)
							{
								foreach (var bi3 in desc.Where(x => x.Type == BonusIdTypes.Title))
								{
									if (BonusIds.TitleTextMap.TryGetValue(bi3.Value1, out var s))
									{
										statKeys.Add(s);
									}
								}
							}
						}
						v.Title = string.Join(" ", statKeys.InOrder());
					}
				}

				var randomVariants = GetRandomVariants(baseMeta);
				if (randomVariants != null)
				{
					ret.RandomVariants = new Dictionary<string, ItemVariationData.RandomVariantData[]>();
					foreach (var kvp in randomVariants)
					{
						var key = kvp.Key;
						ret.RandomVariants[key] = new ItemVariationData.RandomVariantData[kvp.Value.Count];
						for (var i = 0; i < kvp.Value.Count; i++)
						{
							var bonus = kvp.Value[i];
							var xboost = baseItem.Clone();
							ItemUtility.ModifyItem(xboost, baseMeta, ItemBase.AddBonusId(boostedBase.BonusIds, bonus), null, null, 120, SubSpecs.None, this);

							var variantStats = new Dictionary<WowStats, int>();
							// Only stats the random bonus raises above the boosted base are
							// recorded. For example, if the base has 100 of a stat and the variant
							// has 130, the entry stores 30; stats that stay the same or drop are
							// left out.
							foreach (var kvp2 in xboost.Stats)
							{
								var orig = boostedBase.Stats.GetOrDefault(kvp2.Key);
								var delta = kvp2.Value - orig;
								if (delta > 0)
								{
									variantStats.IncrementItem(kvp2.Key, delta);
								}
							}

							ret.RandomVariants[key][i] = new ItemVariationData.RandomVariantData
							{
								BonusId = bonus,
								Stats = variantStats,
							};
						}
						// The sort stat is the alphabetically first stat of the first variant as
						// built, before sorting, and variants are ordered by how much of that stat
						// they add, ascending.
						var firstStat = ret.RandomVariants[key][0].Stats.Keys.ToList();
						if (firstStat.Count > 0)
						{
							firstStat.Sort((a, b) => a.ToString().CompareTo(b.ToString()));
							Array.Sort(ret.RandomVariants[key], delegate (ItemVariationData.RandomVariantData a, ItemVariationData.RandomVariantData b) {
								return a.Stats.GetOrDefault(firstStat[0]).CompareTo(b.Stats.GetOrDefault(firstStat[0]));
							});
						}
					}
				}
			}

			// If another thread stored this PartialId first, its entry is returned instead, so
			// every caller sees the same instance.
			if (!_variantData.TryAdd(item.PartialId, ret))
			{
				_variantData.TryGetValue(item.PartialId, out ret);
			}

			return ret;
		}

		private Dictionary<string, List<int>> GetRandomVariants(ItemMetadata meta)
		{
			if (meta?.RandomVariants == null || meta.RandomVariants.Length == 0)
			{
				return null;
			}

			var ret = new Dictionary<string, List<int>>();

			// Each random bonus id is grouped under a title; ids 603 to 607 use the fixed titles
			// below, others use the first Name descriptor found in TitleTextMap, and ids with no
			// title are dropped.
			foreach (var orig in meta.RandomVariants)
			{
				string s = null;
				switch (orig)
				{
					case 603: s = "of the Decimator"; break;
					case 604: s = "of the Impatient"; break;
					case 605: s = "of the Savant"; break;
					case 606: s = "of the Relentless"; break;
					case 607: s = "of the Adaptable"; break;
					default:
						var rawBonus = RawBonusId(orig);
						if (rawBonus != null)
						{
							foreach (var desc in rawBonus)
							{
								if (desc.Type == BonusIdTypes.Name)
								{
									if (BonusIds.TitleTextMap.TryGetValue(desc.Value1, out s))
									{
										// This break leaves only the foreach over descriptors; the
										// break after it then leaves the switch.
										break;
									}
								}
							}
						}
						break;
				}

				if (s != null)
				{
					ret.GetOrAdd(s).Add(orig);
				}
			}

			if (ret.Count == 0)
			{
				return null;
			}

			// Ids are sorted ascending within each title, which fixes the order of the random
			// variant arrays built in ItemVariations.
			foreach (var kvp in ret)
			{
				kvp.Value.Sort();
			}

			return ret;
		}

		private int[] GetUpgradeItemLevels(Item item, ItemMetadata meta)
		{
			if (meta?.UpgradeIds?.Length < 1)
			{
				return null;
			}

			var ret = new int[meta.UpgradeIds.Length];
			// Entry 0 stays 0 for the base step. From step 1 on, ids 530 and 531 give fixed
			// increments of 5 and 10, and any other id gives i * 8 for Rare items or i * 4
			// otherwise; for example, a Rare item's step 3 is 24.
			for (var i = 1; i < meta.UpgradeIds.Length; i++)
			{
				var id = meta.UpgradeIds[i];
				if (id == 530)
				{
					ret[i] = 5;
				}
				else if (id == 531)
				{
					ret[i] = 10;
				}
				else if (item.Quality == ItemQualities.Rare)
				{
					ret[i] = i * 8;
				}
				else
				{
					ret[i] = i * 4;
				}
			}

			return ret;
		}

		public ItemSet ItemSet(int id)
		{
			if (!_items.SetMap.TryGetValue(id, out var mapIndex))
			{
				return null;
			}
			// Sets are deserialized on every call and are not cached.
			return JsonUtility.DeserializeObject<ItemSet>(_items.RawSets[mapIndex]);
		}

		public ItemSet ItemSetByTier(SubSpecs subspec, int tier)
		{
			if (_items.TierToSetMap.TryGetValue(subspec, out var dict) && dict.TryGetValue(tier, out var id))
			{
				return ItemSet(id);
			}
			return null;
		}

		public Enchant Enchant(int id, int playerLevel = 120)
		{
			// Zero and -1 are treated as "no enchant" before the map lookup.
			if (id == 0 || id == -1)
			{
				return null;
			}

			if (!_items.EnchantMap.TryGetValue(id, out var mapIndex))
			{
				return null;
			}
			// Each call deserializes a new Enchant, so scaling it for playerLevel never affects
			// other callers.
			var ret = JsonUtility.DeserializeObject<Enchant>(_items.RawEnchants[mapIndex]);
			ItemUtility.ModifyEnchant(ret, this, playerLevel);
			return ret;
		}

		public Spell Spell(int id)
		{
			if (_spells.IdToIndex.TryGetValue(id, out var mapIndex))
			{
				return new Spell
				{
					Id = id,
					Name = _spells.Names[mapIndex],
					School = _spells.Schools[mapIndex],
					Icon = _spells.IconMap[_spells.Icons[mapIndex]],
				};
			}
			return null;
		}

		public Spell AzeriteSpell(int id, Item item, int playerLevel = 120, SubSpecs subspec = SubSpecs.None)
		{
			var spell = Spell(id);
			if (spell == null)
			{
				return null;
			}

			if (_spells.Tooltips.TryGetValue(id, out var parsedTooltip))
			{
				// The cache key uses the item level but not the item itself, so different items at
				// the same level share a tooltip.
				var cacheKey = $"{id}_{item.ItemLevel}_{subspec}_{playerLevel}";
				if (!_azeriteTooltipCache.TryGetValue(cacheKey, out string tooltip))
				{
					// ParseAzerite writes its result into spell.Tooltip, and that value is what
					// gets cached.
					TooltipPostParser.ParseAzerite(parsedTooltip, spell, item, subspec, playerLevel, this);
					_azeriteTooltipCache[cacheKey] = spell.Tooltip;
				}
				else
				{
					spell.Tooltip = tooltip;
				}
			}

			return spell;
		}

		public int AzeriteIdToSpellId(int azeriteId)
		{
			// Unknown azerite ids return 0.
			_spells.AzeriteToSpellId.TryGetValue(azeriteId, out var ret);
			return ret;
		}

		#endregion 

		#region Raw Item Data Access

		public int TrinketBudgetToItemLevel(int budget)
		{
			// The table gives a starting item level whose budget is at most (budget / 100) * 100;
			// budgets of 20100 or more are outside the table and throw.
			var min = budget / 100;
			if (min >= _trinketBudgetToIlvl.Length)
			{
				throw new ArgumentOutOfRangeException("budget was too high to look up item level.");
			}
			var bestIlvl = _trinketBudgetToIlvl[min];

			var ret = bestIlvl;
			var retBudget = min;
			// Item levels are scanned upward from that start. An exact budget match returns that
			// level; otherwise the result is interpolated linearly between the last level below
			// the budget and the first level above it. For budget 350 with ilvl 40 at 340 and ilvl
			// 41 at 360, frac is 0.5, giving 40.5, which Convert.ToInt32 rounds to even, returning
			// 40.
			for (var i = bestIlvl; i < 1300; i++)
			{
				var b = RawScaleDataConstants.Budget(_rawItemData.RawScaleData[i], 0);
				if (b < budget)
				{
					ret = i;
					retBudget = b;
				}
				else if (b == budget)
				{
					return i;
				}
				else if (b > budget)
				{
					var frac = (budget - retBudget) / (double)(b - retBudget);
					return Convert.ToInt32(ret + frac * (i - ret));
				}
			}
			throw new ArgumentOutOfRangeException("budget was too high to look up item level.");
		}

		public int Budget(int ilvl, int gameSlotType)
		{
			// Slot types 0 to 4 are read from the scale row; any other value gives a budget of 0
			// instead of throwing.
			if (gameSlotType < 0 || gameSlotType > 4)
			{
				return 0;
			}
			return RawScaleDataConstants.Budget(_rawItemData.RawScaleData[ilvl], gameSlotType);
		}

		public int EffectBudget(int ilvl)
		{
			return RawScaleDataConstants.EffectBudget(_rawItemData.RawScaleData[ilvl]);
		}

		public double ShieldArmor(int ilvl)
		{
			return RawScaleDataConstants.ShieldArmor(_rawItemData.RawScaleData[ilvl]);
		}

		public double ShieldBlockAmount(int ilvl)
		{
			return RawScaleDataConstants.ShieldBlockAmount(_rawItemData.RawScaleData[ilvl]);
		}

		public double Armor(int ilvl, int armorType)
		{
			// Armor types 0 to 3 are read from the scale row; any other value gives 0.
			if (armorType < 0 || armorType > 3)
			{
				return 0;
			}
			return RawScaleDataConstants.Armor(_rawItemData.RawScaleData[ilvl], armorType);
		}

		public double WeaponDps(int ilvl, ItemSubclasses subclass, bool isCaster)
		{
			return RawScaleDataConstants.WeaponDps(_rawItemData.RawScaleData[ilvl], subclass, isCaster);
		}

		public double ScaleTrinket(int ilvl, double coefficient)
		{
			// Trinket scaling always uses the slot-type-0 budget, the same column the budget
			// lookup table is built from.
			return WowConstants.ApplyBudgetMultiplier(coefficient, RawScaleDataConstants.Budget(_rawItemData.RawScaleData[ilvl], 0));
		}

		public double ScaleTrinketEffect(int ilvl, double coefficient)
		{
			return WowConstants.ApplyBudgetMultiplier(coefficient, RawScaleDataConstants.EffectBudget(_rawItemData.RawScaleData[ilvl]));
		}

		public double ScaleTrinketRating(int ilvl, double coefficient, Slots slot = Slots.Trinket1)
		{
			return WowConstants.ApplyRatingMultiplier(coefficient, RawScaleDataConstants.Budget(_rawItemData.RawScaleData[ilvl], 0), slot, ilvl);
		}

		public double[][] AllRawScaleData()
		{
			return _rawItemData.RawScaleData;
		}

		/// <summary>
		/// These raw lookups return null when the id is absent, and callers such as
		/// GetRandomVariants check for it.
		/// </summary>
		public RawBonusId[] RawBonusId(int bonusId)
		{
			_rawItemData.RawBonuses.TryGetValue(bonusId, out var val);
			return val;
		}

		public int[] RawDistribution(int id)
		{
			_rawItemData.Distributions.TryGetValue(id, out var val);
			return val;
		}

		public double[] RawCurve(int id)
		{
			_rawItemData.Curves.TryGetValue(id, out var val);
			return val;
		}

		#endregion
	}
}
