/*
 * Supplies the simulator on a client machine with scale data, game data and reports by calling the
 * web API over HTTP, and hands chunk results either to the API or to the local chunk queue and
 * table. InitializeAsync must run first: it downloads the per-item-level scale table that every
 * budget, armor and weapon lookup reads. CreatePayloadAsync fills a payload from in-memory LRU
 * caches and, when any entry is missing, posts one request naming every missing key, then merges
 * and caches the server's answer. Requests to the client endpoints carry the user name and token
 * from the user settings as query parameters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using CyvaRa;
using CyvaRa.Azure;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator;
using CyvaRa.Wow.Simulator.Config;
using CyvaRa.Wow.Simulator.Data;
using CyvaRa.Wow.Simulator.Input;
using CyvaRa.Wow.Simulator.Parser;

namespace fenvelin
{
    public class ClientSimDataProvider : ISimDataProvider
    {
        private readonly IOptions<WowSettings> _wowSettings;
        private readonly IOptions<ClientUserSettings> _userSettings;
        private readonly System.Net.Http.HttpClient _httpWeb;
        private readonly IErrorLogger _logger;
        private readonly IWowSimChunkQueueDatabase _chunkDb;
        private readonly IWowSimChunkTableDatabase _chunkTableDb;
        /// <summary>
        /// Scale rows keyed by item level, filled by InitializeAsync; it stays null until then, so
        /// every scale lookup below needs that call first.
        /// </summary>
        private Dictionary<int, CyvaRa.Wow.Raw.RawScaleData> _rawScaleData;
        /// <summary>
        /// The caches outlive a single run, so a payload for gear already seen needs no request;
        /// each cache is keyed by the string form of the id, matching CheckCache.
        /// </summary>
        private readonly LruCache<MechanicsCollection> _mechanicsCache = new LruCache<MechanicsCollection>(50);
        private readonly LruCache<Item> _itemCache = new LruCache<Item>(1000);
        private readonly LruCache<ItemMetadata> _metaCache = new LruCache<ItemMetadata>(1000);
        private readonly LruCache<ItemSet> _setCache = new LruCache<ItemSet>(100);
        private readonly LruCache<Enchant> _enchantCache = new LruCache<Enchant>(100);
        /// <summary>
        /// Gems are items, but they are kept in their own cache and request map; on return they are
        /// merged into the payload's item map.
        /// </summary>
        private readonly LruCache<Item> _gemCache = new LruCache<Item>(500);
        private readonly LruCache<SimDataLookup> _dataLookupCache = new LruCache<SimDataLookup>(5);
        /// <summary>
        /// Created once in the constructor and passed to GameText with every chunk result sent over
        /// the global network.
        /// </summary>
        private readonly System.Security.Cryptography.MD5 _m;

        public ClientSimDataProvider(IOptions<WowSettings> wowSettings, IOptions<ClientUserSettings> userSettings,
            System.Net.Http.HttpClient httpWeb, IErrorLogger logger, IWowSimChunkQueueDatabase chunkDb, IWowSimChunkTableDatabase chunkTableDb)
        {
            _wowSettings = wowSettings;
            _userSettings = userSettings;
            _httpWeb = httpWeb;
            _logger = logger;
            _chunkDb = chunkDb;
            _chunkTableDb = chunkTableDb;
            _m = MD5.Create();
        }

        public async Task InitializeAsync()
        {
            // The relative path resolves against the HttpClient's base address; the table is
            // fetched for the configured item data version.
            _rawScaleData = JsonUtility.DeserializeObject<Dictionary<int, CyvaRa.Wow.Raw.RawScaleData>>(
                    await _httpWeb.GetStringAsync($"api/wow/rawscaledata?version={_wowSettings.Value.ItemVersion}"));
        }

        /// <summary>
        /// Gives null for an item level missing from the table; the lookups below dereference the
        /// row directly, so they need a level that is present.
        /// </summary>
        public CyvaRa.Wow.Raw.RawScaleData RawScaleData(int ilvl)
        {
            CyvaRa.Wow.Raw.RawScaleData value;
            _rawScaleData.TryGetValue(ilvl, out value);
            return value;
        }

        // The downloaded tables are per quality (Budget keyed by quality number, the shield and
        // weapon tables indexed by it). These lookups take no quality, so they read the epic one.
        private const int SCALE_QUALITY = (int)ItemQualities.Epic;

        public int EffectBudget(int ilvl)
        {
            // The effect budget is a single value per level, so no quality index is applied here.
            return RawScaleData(ilvl).EffectBudget;
        }

        public int Budget(int ilvl, int gameSlotType)
        {
            // Slot types outside 0 to 4 yield 0, as on the server.
            if (gameSlotType < 0 || gameSlotType > 4)
            {
                return 0;
            }
            // Indexed by quality first, then by slot type, within the row of the item level.
            return RawScaleData(ilvl).Budget[SCALE_QUALITY][gameSlotType];
        }

        /// <summary>
        /// The server's search over the levels in order: an exact budget gives its level, otherwise
        /// the level is interpolated between the last level below the budget and the first above.
        /// </summary>
        public int TrinketBudgetToItemLevel(int budget)
        {
            // ret and retBudget hold the last level whose budget is below the target; before any
            // such level they are 0, so a budget below the lowest level is interpolated from level
            // 0 with budget 0.
            var ret = 0;
            var retBudget = 0;
            // Levels are walked in ascending order, which the interpolation relies on: the first
            // level at or above the budget ends the search.
            foreach (var ilvl in _rawScaleData.Keys.OrderBy(x => x))
            {
                var b = Budget(ilvl, RawScaleDataConstants.SLOT_TRINKET_BUDGET);
                if (b < budget)
                {
                    ret = ilvl;
                    retBudget = b;
                }
                else if (b == budget)
                {
                    return ilvl;
                }
                else
                {
                    // Example: level 400 with budget 100 and level 405 with budget 110; a budget
                    // of 105 gives frac 5 / 10 = 0.5 and 400 + 0.5 * 5 = 402.5, which
                    // Convert.ToInt32 rounds to the even 402.
                    var frac = (budget - retBudget) / (double)(b - retBudget);
                    return Convert.ToInt32(ret + frac * (ilvl - ret));
                }
            }
            // Reached only when every level's budget is below the target, or when the table is
            // empty.
            throw new ArgumentOutOfRangeException("budget was too high to look up item level.");
        }

        public double Armor(int ilvl, int armorType)
        {
            // Armor types outside 0 to 3 yield 0, as on the server.
            if (armorType < 0 || armorType > 3)
            {
                return 0;
            }
            // Armor is indexed by armor type alone, with no quality.
            return RawScaleData(ilvl).Armor[armorType];
        }

        public double ShieldArmor(int ilvl)
        {
            return RawScaleData(ilvl).ShieldArmor[SCALE_QUALITY];
        }

        /// <summary>
        /// The client's scale data carries no block values; nothing the client runs asks for them.
        /// </summary>
        public double ShieldBlockAmount(int ilvl)
        {
            throw new NotSupportedException("The client's scale data has no shield block amounts.");
        }

        public double WeaponDps(int ilvl, ItemSubclasses subclass, bool isCaster)
        {
            var data = RawScaleData(ilvl);
            // One-hand, main-hand and off-hand subclasses share the one-hand tables; caster
            // variants exist only for one- and two-handers, so isCaster is ignored for ranged and
            // wands, and any other subclass gives 0.
            switch (subclass)
            {
                case ItemSubclasses.OneHand:
                case ItemSubclasses.MainHand:
                case ItemSubclasses.OffHand:
                    return (isCaster ? data.OneHandCasterDps : data.OneHandDps)[SCALE_QUALITY];
                case ItemSubclasses.TwoHand:
                    return (isCaster ? data.TwoHandCasterDps : data.TwoHandDps)[SCALE_QUALITY];
                case ItemSubclasses.Ranged:
                    return data.RangedDps[SCALE_QUALITY];
                case ItemSubclasses.Wand:
                    return data.WandDps[SCALE_QUALITY];
                default:
                    return 0;
            }
        }

        public double ScaleTrinket(int ilvl, double coefficient)
        {
            // Trinket stat from the trinket slot budget, rounded away from zero; e.g. coefficient
            // 0.25 with budget 250 gives 62.5, rounded to 63.
            return WowConstants.ApplyBudgetMultiplier(coefficient, Budget(ilvl, RawScaleDataConstants.SLOT_TRINKET_BUDGET));
        }

        public double ScaleTrinketEffect(int ilvl, double coefficient)
        {
            // Same rounding, but from the effect budget rather than the slot budget.
            return WowConstants.ApplyBudgetMultiplier(coefficient, EffectBudget(ilvl));
        }

        public double ScaleTrinketRating(int ilvl, double coefficient, Slots slot = Slots.Trinket1)
        {
            // The slot only selects the rating multiplier; the budget is always the trinket
            // slot's.
            return WowConstants.ApplyRatingMultiplier(coefficient, Budget(ilvl, RawScaleDataConstants.SLOT_TRINKET_BUDGET), slot, ilvl);
        }

        public async Task<SimPayload> CreatePayloadAsync(SimRunSetup runSetup)
        {
            // payload collects what the caches already hold and becomes the result; local names
            // each missing key with a null value and is what the server fills. dirty records
            // whether anything is missing, and only then is one request made.
            var payload = new SimPayload();
            var profile = runSetup.Setup.ProfileCollection.ActiveProfile();
            var character = profile.Character;
            // local carries the spec, level and game mode alongside the missing keys.
            var local = new SimPayload { SubSpec = character.SubSpec, PlayerLevel = character.Level, GameMode = profile.Options.GameMode };
            var dirty = false;
            payload.Rotations = runSetup.Rotations;
            payload.Bosses = runSetup.Bosses;
            payload.Mechanics = new Dictionary<string, MechanicsCollection>();
            local.Mechanics = new Dictionary<string, MechanicsCollection>();
            foreach (var version in runSetup.Versions.Values)
            {
                // Mechanics are cached per spec and version id; an entry whose timestamp differs
                // from the version's, or no entry at all, is requested again.
                var name = $"{character.SubSpec}_{version.Id}";

                var inMemory = _mechanicsCache.Get(name);
                if (inMemory?.Timestamp != version.Timestamp)
                {
                    local.Mechanics[version.Id] = null;
                    dirty = true;
                }
                else
                    payload.Mechanics[version.Id] = inMemory;
            }
            payload.Items = new Dictionary<string, Item>();
            payload.ItemMetadatas = new Dictionary<int, ItemMetadata>();
            payload.ItemSets = new Dictionary<int, ItemSet>();
            payload.Enchants = new Dictionary<int, Enchant>();
            local.Items = new Dictionary<string, Item>();
            local.ItemMetadatas = new Dictionary<int, ItemMetadata>();
            local.ItemSets = new Dictionary<int, ItemSet>();
            local.Enchants = new Dictionary<int, Enchant>();
            local.Gems = new Dictionary<string, Item>();
            
            foreach (var kv in character.Items)
            {
                var item = kv.Value;

                // For the item whose id is the spec's OtherArtifactItemId, a clone takes the gem
                // ids of the item in the other hand, so its cache key below is computed with those
                // gems; the character's own item stays untouched.
                if (item.Id == GearConstants.OtherArtifactItemId(character.SubSpec))
                {
                    var otherSlot = kv.Key == Slots.MainHand ? Slots.OffHand : Slots.MainHand;
                    var refItem = character[otherSlot];
                    if (refItem != null)
                    {
                        item = kv.Value.Clone();
                        item.GemIds = refItem.GemIds;
                    }
                }

                // Artifact items are keyed by ToKey(true, true, true) instead of UniqueId, and
                // that string is both the cache key and the payload key.
                var itemId = GearConstants.ItemIds.Artifacts.ContainsKey(item.Id)
                    ? item.ToKey(true, true, true) : item.UniqueId;
                var foundItem = CheckCache(itemId, _itemCache, payload.Items, local.Items);
                if (foundItem == null)
                    dirty = true;
                else
                {
                    // The set is checked only for a cached item, because its set id is read from
                    // the item itself.
                    if (foundItem.SetId.HasValue)
                        dirty |= CheckCache(foundItem.SetId.Value, _setCache, payload.ItemSets, local.ItemSets) == null;
                }

                // Gem ids and the enchant are read from the character's own item; empty gem ids
                // and "0" are skipped.
                if (kv.Value.GemIds != null)
                {
                    for (var j = 0; j < kv.Value.GemIds.Length; j++)
                    {
                        var gemId = kv.Value.GemIds[j];
                        if (!string.IsNullOrEmpty(gemId) && gemId != "0")
                            dirty |= CheckCache(gemId, _gemCache, payload.Items, local.Gems) == null;
                    }
                }

                if (kv.Value.EnchantId != null)
                    dirty |= CheckCache(kv.Value.EnchantId.Value, _enchantCache, payload.Enchants, local.Enchants) == null;
            }
            // Batch parameters may name further enchants, items and sets beyond the equipped gear;
            // none of these are checked when there is no batch.
            var batch = runSetup.Setup.BatchParameters;
            if (batch != null)
            {
                foreach (var enchantId in batch.GetReferencedEnchantIds())
                {
                    if (enchantId <= 0)
                        continue;
                    dirty |= CheckCache(enchantId, _enchantCache, payload.Enchants, local.Enchants) == null;
                }
                var itemIds = batch.GetReferencedItemUniqueIds();
                itemIds.AddRange(runSetup.ExtraItemIds.If());
                foreach (var itemId in itemIds)
                {
                    if (string.IsNullOrEmpty(itemId) || itemId == "0")
                        continue;
                    
                    // Item metadata is keyed by the first part of the split unique id and the item
                    // by the whole unique id, so unique ids with the same first part share one
                    // metadata entry.
                    var id = ItemBase.SplitUniqueId(itemId);
                    dirty |= CheckCache(id.Item1, _metaCache, payload.ItemMetadatas, local.ItemMetadatas) == null;
                    var foundItem = CheckCache(itemId, _itemCache, payload.Items, local.Items);
                    if (foundItem == null)
                        dirty = true;
                    else
                    {
                        if (foundItem.SetId.HasValue)
                            dirty |= CheckCache(foundItem.SetId.Value, _setCache, payload.ItemSets, local.ItemSets) == null;
                    }
                }
                foreach (var setId in SimBatchParameters.GetReferencedItemSetIds(batch, character.SubSpec))
                {
                    if (setId == 0)
                        continue;
                    dirty |= CheckCache(setId, _setCache, payload.ItemSets, local.ItemSets) == null;
                }
            }
            payload.DataLookups = new Dictionary<string, SimDataLookup>();
            local.DataLookups = new Dictionary<string, SimDataLookup>();
            // Only parameters of the rotation named by the setup are scanned, and that name must
            // be a key of runSetup.Rotations. A lookup needs both a report id and a view id and is
            // keyed as report_view.
            foreach (var v in runSetup.Rotations[runSetup.Setup.Parameters.Rotation].Parameters.If())
            {
                if (v.DataLookupReportId == null || v.DataLookupViewId == null)
                    continue;
                var id = $"{v.DataLookupReportId}_{v.DataLookupViewId}";
                dirty |= CheckCache(id, _dataLookupCache, payload.DataLookups, local.DataLookups) == null;
            }
            if (dirty)
            {
                // Only local is sent, so the request carries the missing keys and the run context,
                // not what the caches already supplied.
                var payloadJson = JsonUtility.SerializeObject(local, false, true, true);
                var res = await _httpWeb.PostAsync(
                    $"api/wow/client/payload?{UserQuery()}",
                    new System.Net.Http.StringContent(payloadJson, Encoding.UTF8, "application/json"));
                // A failed request throws here, before any cache is touched.
                res.EnsureSuccessStatusCode();
                var remote = await res.Content.ReadAsStringAsync();
                // The reply replaces local; entries still null are skipped below, so they stay
                // absent from the payload and uncached and are asked for again on the next run.
                local = JsonUtility.DeserializeObject<SimPayload>(remote);
                // Cache keys mirror the lookups above: spec plus version id for mechanics, and the
                // string form of int ids for metadata, sets and enchants.
                foreach (var v in local.Mechanics.If().Where(x => x.Value != null))
                {
                    payload.Mechanics[v.Key] = v.Value;
                    _mechanicsCache.Add($"{character.SubSpec}_{v.Key}", v.Value);
                }

                foreach (var v in local.Items.If().Where(x => x.Value != null))
                {
                    payload.Items[v.Key] = v.Value;
                    _itemCache.Add(v.Key, v.Value);
                }

                foreach (var v in local.ItemMetadatas.If().Where(x => x.Value != null))
                {
                    payload.ItemMetadatas[v.Key] = v.Value;
                    _metaCache.Add(v.Key.ToString(), v.Value);
                }

                foreach (var v in local.ItemSets.If().Where(x => x.Value != null))
                {
                    payload.ItemSets[v.Key] = v.Value;
                    _setCache.Add(v.Key.ToString(), v.Value);
                }

                foreach (var v in local.Enchants.If().Where(x => x.Value != null))
                {
                    payload.Enchants[v.Key] = v.Value;
                    _enchantCache.Add(v.Key.ToString(), v.Value);
                }

                foreach (var v in local.Gems.If().Where(x => x.Value != null))
                {
                    // Gems returned in their own map join the payload's item map.
                    payload.Items[v.Key] = v.Value;
                    _gemCache.Add(v.Key, v.Value);
                }

                foreach (var v in local.DataLookups.If().Where(x => x.Value != null))
                {
                    payload.DataLookups[v.Key] = v.Value;
                    _dataLookupCache.Add(v.Key, v.Value);
                }
            }
            // When nothing was missing, no request is made and the payload comes only from the
            // caches.
            return payload;
        }

        public async Task<RawGearingStrategy> TransformRawStrategyAsync(RawGearingStrategy raw)
        {
            var payloadJson = JsonUtility.SerializeObject(raw, false, true, true);
            var res = await _httpWeb.PostAsync(
                    $"api/wow/client/transformstrategy?{UserQuery()}",
                    new System.Net.Http.StringContent(payloadJson, Encoding.UTF8, "application/json"));
            // Every unsuccessful status code is reported as this exception with the regression
            // message.
            if (!res.IsSuccessStatusCode)
                throw new ChillFormatException("No solution to the regression could be found.");
            var remote = await res.Content.ReadAsStringAsync();
            return JsonUtility.DeserializeObject<RawGearingStrategy>(remote);
        }

        /// <summary>
        /// Looks the key up by its string form; a miss records the key with a null value in
        /// missing, a hit copies the value into found, and the value or null is returned so callers
        /// can mark the payload dirty.
        /// </summary>
        private TValue CheckCache<TKey, TValue>(TKey key, LruCache<TValue> cache, Dictionary<TKey, TValue> found, Dictionary<TKey, TValue> missing)
            where TValue : class
        {
            var value = cache.Get(key.ToString());
            if (value == null)
                missing[key] = null;
            else
                found[key] = value;
            return value;
        }

        public async Task<SimReport> GetReportAsync(string reportId)
        {
            var remote =
                await _httpWeb.GetStringAsync($"api/wow/client/report/{reportId}?{UserQuery()}");

            return JsonUtility.DeserializeObject<SimReport>(remote);
        }

        public async Task UpdateReportAsync(SimReport report)
        {
            var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
                $"api/wow/client/report?{UserQuery()}");
            // The report is sent as gzipped JSON; the Content-Encoding header tells the server to
            // unzip the body.
            using (var bytes = JsonUtility.SerializeObjectToGzippedStream(report, true))
                req.Content = new System.Net.Http.ByteArrayContent(bytes.ToArray());
            req.Content.Headers.Add("Content-Type", "application/json");
            req.Content.Headers.Add("Content-Encoding", "gzip");
            var res = await _httpWeb.SendAsync(req);
            res.EnsureSuccessStatusCode();
        }

        public async Task UpdateReportCsvAsync(string id, Stream stream)
        {
            // A POST with no body asks the server where to put the CSV; the reply's CsvUrl is a
            // blob URI to which the stream is then uploaded directly.
            var res = await _httpWeb.PostAsync($"api/wow/client/report/csv/{id}?{UserQuery()}", null);
            res.EnsureSuccessStatusCode();
            var data = Newtonsoft.Json.Linq.JObject.Parse(await res.Content.ReadAsStringAsync());
            var csvUri = new Uri((string)data["CsvUrl"]);
            var csvBlock = new Microsoft.WindowsAzure.Storage.Blob.CloudBlockBlob(csvUri);
            csvBlock.Properties.ContentType = "text/csv";
            // 90 days in seconds: 90 * 24 * 60 * 60 = 7,776,000.
            csvBlock.Properties.CacheControl = $"public, max-age={90 * 24 * 60 * 60}";
            await csvBlock.UploadFromStreamAsync(stream);
        }

        public async Task FinishChunkAsync(SimChunkResult result, string chunkQueueName, string chunkTableName)
        {
            // Results of chunks from the global network go to the server, gzipped, as the text
            // GameText builds from the client id and the serialized result; other chunks are
            // finished against this client's chunk queue and table by the server provider's static
            // code.
            if (result.IsGlobalNetwork)
            {
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post,
                    $"api/wow/client/report/chunk/{_userSettings.Value.ClientId}?{UserQuery()}");
                var g = _wowSettings.Value.GameText(_userSettings.Value.ClientId, JsonUtility.SerializeObject(result, false, true, true), _m);
                using (var resStream = new MemoryStream(Encoding.UTF8.GetBytes(g)))
                using (var resZip = new MemoryStream())
                {
                    // The GZipStream is disposed before ToArray so that its final block is flushed
                    // into resZip.
                    using (var compressionStream = new System.IO.Compression.GZipStream(resZip, System.IO.Compression.CompressionMode.Compress))
                        resStream.CopyTo(compressionStream);
                    req.Content = new System.Net.Http.ByteArrayContent(resZip.ToArray());
                }
                req.Content.Headers.Add("Content-Type", "text/plain");
                req.Content.Headers.Add("Content-Encoding", "gzip");
                var res = await _httpWeb.SendAsync(req);
                res.EnsureSuccessStatusCode();
            }
            else
                await ServerSimDataProvider.FinishChunkAsync(result, chunkQueueName, chunkTableName, _chunkDb, _chunkTableDb);
        }

        public async Task<SimReport> ChunkErrorAsync(SimChunkResult result, string chunkTableName)
        {
            // Same body as FinishChunkAsync, but sent with DELETE; this path returns null because
            // no report is fetched.
            if (result.IsGlobalNetwork)
            {
                var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete,
                    $"api/wow/client/report/chunk/{_userSettings.Value.ClientId}?{UserQuery()}");
                var g = _wowSettings.Value.GameText(_userSettings.Value.ClientId, JsonUtility.SerializeObject(result, false, true, true), _m);
                using (var resStream = new MemoryStream(Encoding.UTF8.GetBytes(g)))
                using (var resZip = new MemoryStream())
                {
                    using (var compressionStream = new System.IO.Compression.GZipStream(resZip, System.IO.Compression.CompressionMode.Compress))
                        resStream.CopyTo(compressionStream);
                    req.Content = new System.Net.Http.ByteArrayContent(resZip.ToArray());
                }
                req.Content.Headers.Add("Content-Type", "text/plain");
                req.Content.Headers.Add("Content-Encoding", "gzip");
                var res = await _httpWeb.SendAsync(req);
                res.EnsureSuccessStatusCode();
                return null;
            }

            // Other chunks need the report, fetched from the server, before the shared error
            // handling runs against the local chunk table; that report is returned.
            var report = await GetReportAsync(result.ReportId);
            await ServerSimDataProvider.ChunkErrorAsync(report, result, chunkTableName, this, _chunkTableDb);
            return report;
        }

        public Task<string> LogExceptionAsync(Exception ex)
        {
            return _logger.LogExceptionAsync(ex);
        }

        public string LogException(Exception ex)
        {
            // Blocks the calling thread until the logger's task completes.
            return _logger.LogExceptionAsync(ex).GetAwaiter().GetResult();
        }

        public Task DalekCompletedAsync(string dalekId, string reportId)
        {
            // Nothing is done on the client when a dalek completes; an already completed task is
            // returned.
            return Task.FromResult(0);
        }

        private string UserQuery()
        {
            // Appended to every client endpoint call; the values are inserted as they are, without
            // URL encoding.
            return $"username={_userSettings.Value.Username}&token={_userSettings.Value.Token}";
        }
    }
}
