/*
 * Holds every per-spec gear profile of one account, together with its optimizer setups, inventory
 * locks and cached optimizer results, in a form Newtonsoft.Json can round-trip. Validate repairs a
 * loaded collection: it fills null members, drops foreign or empty profiles and stale setups, and
 * picks an active spec. Results are cached against composite string keys built from the inventory,
 * the locks, the setups and the profiles; a cached result is returned only while its stored key
 * still equals a freshly built one. Upgrade and scrap results are stored as gzipped blobs in the
 * database, with only their keys kept here. After an inventory re-import, the Update methods remap
 * stored inventory ids onto the new items.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CyvaRa.Wow
{
    public class SpecProfileCollection
    {
        /// <summary>
        /// Used only as the first part of the database blob names built by ToUpgDbCacheKey and
        /// ToScrapDbCacheKey.
        /// </summary>
        public string Id { get; set; }
        public int Version { get; set; }
        public string Username { get; set; }
        public DateTime LastUpdated { get; set; }

        /// <summary>
        /// Keyed by spec, and each value's own Spec should equal its key. Validate removes values
        /// whose Spec is None.
        /// </summary>
        public Dictionary<Specs, SpecProfile> Profiles { get; set; } = new Dictionary<Specs, SpecProfile>();
        /// <summary>
        /// Specs.None means no profile is active; Validate resets it to a present key whenever one
        /// exists.
        /// </summary>
        public Specs ActiveSpec { get; set; }

        /// <summary>
        /// One setup per spec. Validate drops specs that have no profile and rewrites each value's
        /// Spec from its key.
        /// </summary>
        public Dictionary<Specs, OptSettings> ModSetups { get; set; } = new Dictionary<Specs, OptSettings>();

        public Dictionary<Specs, OptSettings> BisSetups { get; set; } = new Dictionary<Specs, OptSettings>();
        /// <summary>
        /// Ordered list of gear setups; several may share a spec. Their order matters, because
        /// ToBibCacheKey folds in every setup before the target one.
        /// </summary>
        public List<OptSettings> BibSetups { get; set; } = new List<OptSettings>();
        /// <summary>
        /// Cap on the number of extra setups beyond the first for each spec, summed over all specs.
        /// It is not a cap on the list length.
        /// </summary>
        public const int MAX_BIB_SETUPS = 3;

        /// <summary>
        /// The three lock maps are keyed by inventory id. UpdateInventoryLocks rebuilds them under
        /// new ids after an inventory change.
        /// </summary>
        public Dictionary<int, HashSet<int>> InvLockedAzerite { get; set; } = new Dictionary<int, HashSet<int>>();
        public Dictionary<int, string[]> InvLockedGems { get; set; } = new Dictionary<int, string[]>();
        public Dictionary<int, int> InvLockedEnchants { get; set; } = new Dictionary<int, int>();

        /// <summary>
        /// Validate keeps one entry for every profile key, and a new entry starts at 0.
        /// </summary>
        public Dictionary<Specs, double> EstimatedCombos { get; set; } = new Dictionary<Specs, double>();

        /// <summary>
        /// Maps a setup id to a map from upgrade type to the key the stored database blob was built
        /// under. Only these keys live here; the results themselves live in the database.
        /// </summary>
        public Dictionary<string, Dictionary<UpgradeFinderTypes, string>> UpgCacheKeys { get; set; }
        public string ScrapCacheKey { get; set; }

        /// <summary>
        /// Keyed by setup Id, not by spec, so two setups of one spec cache separately.
        /// </summary>
        public Dictionary<string, OptResult> BibCache { get; set; } = new Dictionary<string, OptResult>();
        public Dictionary<Specs, OptResult> BisCache { get; set; } = new Dictionary<Specs, OptResult>();

        /// <summary>
        /// Remembers which setups had a result before the caches were last cleared. It survives
        /// ClearCache and ClearInventoryCache even though the results themselves are discarded.
        /// </summary>
        public Dictionary<string, bool> BibHasResult { get; set; }

        public Dictionary<string, OptResult> PreviousBib { get; set; } = new Dictionary<string, OptResult>();

        public double Score { get; set; }

        public ScraptimizerSettings ScraptimizerOptions { get; set; }

        public SpecProfile ActiveProfile()
        {
            // Also returns null when ActiveSpec points at a spec whose profile was removed.
            if (ActiveSpec != Specs.None && Profiles.ContainsKey(ActiveSpec))
                return Profiles[ActiveSpec];
            return null;
        }

        public SpecProfile CreateProfile(Specs spec)
        {
            // Returns the existing profile unchanged, so calling this twice for one spec is
            // harmless.
            if (Profiles.TryGetValue(spec, out var profile))
                return profile;
            profile = Profiles[spec] = new SpecProfile();
            profile.Spec = spec;
            // The first created profile becomes active only when nothing is active yet.
            if (ActiveSpec == Specs.None)
                ActiveSpec = spec;
            return profile;
        }

        public void Validate(IWowDataRepository dataRepo, Classes cls = Classes.None)
        {
            // Make sure we never allow these to be null
            if (Profiles == null)
                Profiles = new Dictionary<Specs, SpecProfile>();
            if (EstimatedCombos == null)
                EstimatedCombos = new Dictionary<Specs, double>();

            // Profile validation
            foreach (var kvp in Profiles.ToList())
            {
                if (kvp.Value.Spec == Specs.None)
                {
                    Profiles.Remove(kvp.Key);
                    EstimatedCombos.Remove(kvp.Key);
                }
                if (!EstimatedCombos.ContainsKey(kvp.Key))
                    EstimatedCombos[kvp.Key] = 0;

                // The class is inferred only when the caller passes none. Once any profile has a
                // character, cls becomes non-None and later iterations reuse it without
                // recounting.
                if (cls == Classes.None)
                {
                    var clsMax = new Dictionary<Classes, int>();
                    // Tallies the class of each profile's character and takes the entry Best
                    // selects by its tally. For example, two mage characters and one warrior
                    // character give a tally of mage 2 and warrior 1.
                    foreach (var prof in Profiles)
                    {
                        if (prof.Value.Character != null)
                            clsMax.IncrementItem(prof.Value.Character.SubSpec.ToClass());
                    }
                    if (clsMax.Count > 0)
                    {
                        var maxClass = clsMax.Best(x => x.Value);
                        cls = maxClass.Key;
                    }
                }

                // Profiles whose character belongs to another class are dropped. Profiles without
                // a character are kept, because they have no class to compare.
                if (cls != Classes.None && kvp.Value.Character != null && kvp.Value.Character.SubSpec.ToClass() != cls)
                {
                    Profiles.Remove(kvp.Key);
                    if (ActiveSpec == kvp.Key)
                        ActiveSpec = Specs.None;
                }
            }

            foreach (var profile in Profiles.Values)
            {
                if (profile != null)
                {
                    profile.Validate(dataRepo);
                    var character = profile.Character;
                    // A missing thumbnail is borrowed from the first profile that has one, since
                    // all the kept characters share a class.
                    if (character != null && character.Thumbnail == null)
                        character.Thumbnail = Profiles.Values.FirstOrDefault(x => x.Character?.Thumbnail != null)?.Character?.Thumbnail;
                }
            }
            // If the active profile was removed above, this falls back to the first spec in
            // InOrder order, or to None when no profiles are left.
            if (!Profiles.ContainsKey(ActiveSpec))
            {
                ActiveSpec = Specs.None;
                if (Profiles.Count > 0)
                    ActiveSpec = Profiles.Keys.InOrder().First();
            }

            if (ModSetups == null)
                ModSetups = new Dictionary<Specs, OptSettings>();
            // Pruning happens before the default is added, so the active spec always ends up with
            // a setup while stale specs do not.
            ModSetups.RemoveWhere(x => !Profiles.ContainsKey(x.Key));
            foreach (var setup in ModSetups)
            {
                // Rewrites Spec from the dictionary key so that the two cannot disagree after
                // deserialization.
                setup.Value.Spec = setup.Key;
                setup.Value.Validate();
            }
            if (ActiveSpec != Specs.None && !ModSetups.ContainsKey(ActiveSpec))
            {
                // New setups get the default strategy of the spec's first subspec.
                ModSetups[ActiveSpec] = new OptSettings()
                {
                    Spec = ActiveSpec,
                    StrategyId = StrategyConstants.DefaultStrategyKey(ActiveSpec.ToSubSpecs().First()),
                };
            }

            if (BisSetups == null)
                BisSetups = new Dictionary<Specs, OptSettings>();
            BisSetups.RemoveWhere(x => !Profiles.ContainsKey(x.Key));
            foreach (var setup in BisSetups)
            {
                setup.Value.Spec = setup.Key;
                setup.Value.Validate();
            }
            if (ActiveSpec != Specs.None && !BisSetups.ContainsKey(ActiveSpec))
            {
                BisSetups[ActiveSpec] = new OptSettings()
                {
                    Spec = ActiveSpec,
                    StrategyId = StrategyConstants.DefaultStrategyKey(ActiveSpec.ToSubSpecs().First()),
                };
            }

            if (BibSetups == null)
                BibSetups = new List<OptSettings>();
            if (PreviousBib == null)
                PreviousBib = new Dictionary<string, OptResult>();
            // Groups the setups by spec in order to count duplicates.
            var specCounts = new Dictionary<Specs, List<OptSettings>>();
            foreach (var setup in BibSetups)
            {
                specCounts.GetOrAdd(setup.Spec).Add(setup);
            }
            // Counts only the extra setups beyond the first of each spec. For example, three
            // setups for spec A and three for spec B give 2 + 2 = 4 extras.
            var bibCount = 0;
            foreach (var kvp in specCounts)
            {
                if (kvp.Value.Count > 1)
                    bibCount += kvp.Value.Count - 1;
            }
            // Each pass removes the setup nearest the end whose spec still has more than one
            // setup, so the first setup of every spec survives. Continuing the example, 4 extras
            // lose one trailing duplicate and stop at 3. The for loop always finds a match here,
            // because a positive count of extras means some spec has more than one setup.
            while (bibCount > MAX_BIB_SETUPS)
            {
                for (int i = BibSetups.Count - 1; i >= 0; --i)
                {
                    if (specCounts[BibSetups[i].Spec].Count > 1)
                    {
                        specCounts[BibSetups[i].Spec].Remove(BibSetups[i]);
                        BibSetups.RemoveAt(i);
                        bibCount--;
                        break;
                    }
                }
            }
            // This runs after the cap, so setups of specs without a profile were still counted
            // above.
            BibSetups.RemoveAll(x => !Profiles.ContainsKey(x.Spec));
            if (ActiveSpec != Specs.None && !BibSetups.Any(x => x.Spec == ActiveSpec))
            {
                // The default Id follows the "{Spec}1" pattern, which the null-Id repair below
                // reuses.
                BibSetups.Add(new OptSettings()
                {
                    IsBib = true,
                    Spec = ActiveSpec,
                    StrategyId = StrategyConstants.DefaultStrategyKey(ActiveSpec.ToSubSpecs().First()),
                    Label = ActiveSpec.ToDisplayText(),
                    Id = $"{ActiveSpec}1",
                });
            }
            foreach (var setup in BibSetups)
            {
                // The flag is forced on every entry so that deserialized setups are always marked
                // as gear setups.
                setup.IsBib = true;
                setup.Validate();
                if (setup.Id == null)
                {
                    setup.Id = $"{setup.Spec}1";
                    setup.Label = setup.Spec.ToDisplayText();
                }
            }

            if (BisCache == null)
                BisCache = new Dictionary<Specs, OptResult>();
            if (BibCache == null)
                BibCache = new Dictionary<string, OptResult>();
            if (UpgCacheKeys == null)
                UpgCacheKeys = new Dictionary<string, Dictionary<UpgradeFinderTypes, string>>();
            // Cache entries are dropped once their spec or setup Id no longer exists; entries
            // whose keys are merely stale are left to the Get methods.
            BisCache.RemoveWhere(x => !Profiles.ContainsKey(x.Key));
            BibCache.RemoveWhere(x => !BibSetups.Any(y => y.Id == x.Key));
            UpgCacheKeys.RemoveWhere(x => !BibSetups.Any(y => y.Id == x.Key));

            if (InvLockedAzerite == null)
                InvLockedAzerite = new Dictionary<int, HashSet<int>>();
            if (InvLockedGems == null)
                InvLockedGems = new Dictionary<int, string[]>();
            if (InvLockedEnchants == null)
                InvLockedEnchants = new Dictionary<int, int>();

            if (ScraptimizerOptions == null)
                ScraptimizerOptions = new ScraptimizerSettings();
            // A zero cutoff is treated as unset and replaced with 30.
            if (ScraptimizerOptions.ItemLevelCutoff == 0)
                ScraptimizerOptions.ItemLevelCutoff = 30;
        }

        public void ClearCache()
        {
            // The old flags are read before being replaced, so a setup stays flagged across
            // repeated clears even when BibCache is already empty.
            var prevHasResult = BibHasResult;
            BibHasResult = new Dictionary<string, bool>();
            foreach (var setup in BibSetups.If())
            {
                // A setup is flagged when it has a cached result now or was flagged before.
                if (!BibCache.ContainsKey(setup.Id) && !(prevHasResult?.TryGetValue(setup.Id, out var val) == true && val))
                    continue;
                BibHasResult[setup.Id] = true;
            }
            // Clears everything, including gear results per spec, unlike ClearInventoryCache.
            BisCache = new Dictionary<Specs, OptResult>();
            BibCache = new Dictionary<string, OptResult>();
            UpgCacheKeys = new Dictionary<string, Dictionary<UpgradeFinderTypes, string>>();
            ScrapCacheKey = null;
        }

        /// <summary>
        /// Works like ClearCache but keeps BisCache. ToBisCacheKey does not include the inventory,
        /// so those results stay valid.
        /// </summary>
        public void ClearInventoryCache()
        {
            var prevHasResult = BibHasResult;
            BibHasResult = new Dictionary<string, bool>();
            foreach (var setup in BibSetups.If())
            {
                if (!BibCache.ContainsKey(setup.Id) && !(prevHasResult?.TryGetValue(setup.Id, out var val) == true && val))
                    continue;
                BibHasResult[setup.Id] = true;
            }
            BibCache = new Dictionary<string, OptResult>();
            UpgCacheKeys = new Dictionary<string, Dictionary<UpgradeFinderTypes, string>>();
            ScrapCacheKey = null;
        }

        /// <summary>
        /// Assigns references, so both collections share the same dictionaries afterwards, and a
        /// change made through one is seen by the other.
        /// </summary>
        public void CopyCache(SpecProfileCollection other)
        {
            BisCache = other.BisCache;
            BibCache = other.BibCache;
            UpgCacheKeys = other.UpgCacheKeys;
            ScrapCacheKey = other.ScrapCacheKey;
            PreviousBib = other.PreviousBib;
        }

        public string ToBibCacheKey(string setupId, CharacterInventory inventory, UpgradeFinderTypes upgType = UpgradeFinderTypes.None)
        {
            var setup = BibSetups.FirstOrDefault(x => x.Id == setupId);
            if (setup == null || !Profiles.TryGetValue(setup.Spec, out var profile))
                return null;

            // Falls back to TrUtil.NewGuid() when the inventory has no import string.
            var id = inventory.ImportString ?? TrUtil.NewGuid();
            var keys = new List<string>() { $"{id}@@{ToInvLockCacheKey()}" };
            var specs = new HashSet<Specs>();
            foreach (var bibSetup in BibSetups)
            {
                specs.Add(bibSetup.Spec);
                if (bibSetup == setup)
                {
                    // Only the target setup switches to its upgrade key; earlier setups always
                    // contribute their normal key.
                    if (upgType == UpgradeFinderTypes.None)
                        keys.Add($"{bibSetup.Id}@@{bibSetup.ToBibCacheKey()}");
                    else
                        keys.Add($"{bibSetup.Id}@@{bibSetup.ToUpgCacheKey(upgType)}");
                    break;
                }
                else
                    keys.Add($"{bibSetup.Id}@@{bibSetup.ToBibCacheKey()}");
            }
            // InOrder fixes the profile order so the key does not depend on the order in which
            // setups were listed.
            foreach (var spec in specs.InOrder())
            {
                if (Profiles.TryGetValue(spec, out profile))
                    keys.Add(profile.ToCacheKey());
            }
            return string.Join("^", keys);
        }

        public void CacheBibResult(string setupId, OptResult result, CharacterInventory inventory)
        {
            // Nothing is cached for a generic character.
            if (ActiveProfile().Character.IsGeneric())
                return;
            var setup = BibSetups.FirstOrDefault(x => x.Id == setupId);
            if (setup == null)
                return;
            if (result == null)
            {
                BibCache.Remove(setupId);
            }
            else
            {
                // The key is stamped on the result itself, so GetCachedBibResult can compare it
                // with a freshly built key later.
                result.CacheKey = ToBibCacheKey(setupId, inventory);
                BibCache[setup.Id] = result;
            }
        }

        public OptResult GetCachedBibResult(string setupId, CharacterInventory inventory)
        {
            if (ActiveProfile().Character.IsGeneric())
                return null;
            if (BibSetups.FirstOrDefault(x => x.Id == setupId) == null)
            {
                // Evicts the entries of setups that no longer exist.
                BibCache.Remove(setupId);
                return null;
            }
            // A key mismatch means that the inventory, the locks, an earlier setup or a profile
            // has changed; the stale entry is evicted.
            if (BibCache.TryGetValue(setupId, out var prev) && prev.CacheKey == ToBibCacheKey(setupId, inventory))
                return prev;
            else
                BibCache.Remove(setupId);
            return null;
        }

        /// <summary>
        /// Returns null when either the profile or the setup for the spec is missing. In that case
        /// a result cached afterwards carries a null key.
        /// </summary>
        public string ToBisCacheKey(Specs spec)
        {
            if (!Profiles.TryGetValue(spec, out var profile))
                return null;
            if (!BisSetups.TryGetValue(spec, out var setup))
                return null;
            return string.Join("^", setup.ToBisCacheKey(), profile.ToCacheKey());
        }

        public void CacheBisResult(Specs spec, OptResult result)
        {
            if (ActiveProfile().Character.IsGeneric())
                return;
            if (result == null)
                BisCache.Remove(spec);
            else
            {
                result.CacheKey = ToBisCacheKey(spec);
                BisCache[spec] = result;
            }
        }

        public OptResult GetCachedBisResult(Specs spec)
        {
            if (ActiveProfile().Character.IsGeneric())
                return null;
            // Validity is checked by recomputing the key, exactly as for gear results.
            if (BisCache.TryGetValue(spec, out var prev) && prev.CacheKey == ToBisCacheKey(spec))
                return prev;
            else
                BisCache.Remove(spec);
            return null;
        }

        public string ToUpgCacheKey(string setupId, CharacterInventory inventory, UpgradeFinderTypes upgType)
        {
            // Uses the same key as ToBibCacheKey, except that the target setup contributes its
            // upgrade key for upgType.
            return ToBibCacheKey(setupId, inventory, upgType);
        }

        /// <summary>
        /// The blob name contains no cache key, so each character, setup and upgrade type has only
        /// one stored blob; the key in UpgCacheKeys decides whether that blob is still current.
        /// </summary>
        private string ToUpgDbCacheKey(string setupId, UpgradeFinderTypes upgType)
        {
            var character = ActiveProfile().Character;
            return string.Join("_", Username, character.Region.ToString(), character.Realm, character.Name, "upg", setupId, upgType).ToLowerInvariant();
        }

        public async Task CacheUpgResultAsync(string setupId, OptRankCollection result, CharacterInventory inventory, UpgradeFinderTypes upgType, IWowDatabase db)
        {
            if (ActiveProfile().Character.IsGeneric())
                return;
            var setup = BibSetups.FirstOrDefault(x => x.Id == setupId);
            if (setup == null)
            {
                UpgCacheKeys.Remove(setupId);
                return;
            }
            // A null result removes only that upgrade type's key; the blob stays in the database
            // but can no longer be reached.
            if (result == null)
                UpgCacheKeys.GetOrAdd(setup.Id).Remove(upgType);
            else
            {
                // The key is recorded before the awaited write.
                UpgCacheKeys.GetOrAdd(setup.Id)[upgType] = ToUpgCacheKey(setupId, inventory, upgType);
                await db.UpdateGzippedBlobAsync("wow-optcache", ToUpgDbCacheKey(setupId, upgType), result);
            }
        }

        public async Task<OptRankCollection> GetCachedUpgResultAsync(string setupId, CharacterInventory inventory, UpgradeFinderTypes upgType, IWowDatabase db)
        {
            if (ActiveProfile().Character.IsGeneric())
                return null;
            if (BibSetups.FirstOrDefault(x => x.Id == setupId) == null)
                return null;
            // The blob is loaded only when a key is stored for this setup and type and still
            // equals the freshly built key.
            if (UpgCacheKeys.TryGetValue(setupId, out var dict) && dict.TryGetValue(upgType, out var key) && key == ToUpgCacheKey(setupId, inventory, upgType))
            {
                return await db.GetGzippedBlobAsync<OptRankCollection>("wow-optcache", ToUpgDbCacheKey(setupId, upgType), false);
            }
            // dict is null here when the setup had no entry, hence the null-conditional call.
            dict?.Remove(upgType);
            return null;
        }

        public string ToScrapCacheKey(CharacterInventory inventory)
        {
            // Folds in the key of the last gear setup, which by ToBibCacheKey's rule covers every
            // setup. With no setups, the key starts with an empty string.
            var setup = BibSetups.If().LastOrDefault();
            return (setup == null ? "" : ToBibCacheKey(setup.Id, inventory)) + "^" + ScraptimizerOptions.ToCacheKey();
        }

        /// <summary>
        /// One scrap blob per character, overwritten on each save.
        /// </summary>
        private string ToScrapDbCacheKey()
        {
            var character = ActiveProfile().Character;
            return string.Join("_", Username, character.Region.ToString(), character.Realm, character.Name, "scrap").ToLowerInvariant();
        }

        public async Task CacheScrapResultAsync(OptRankCollection result, CharacterInventory inventory, IWowDatabase db)
        {
            if (ActiveProfile().Character.IsGeneric())
                return;
            if (result == null)
                ScrapCacheKey = null;
            else
            {
                ScrapCacheKey = ToScrapCacheKey(inventory);
                await db.UpdateGzippedBlobAsync("wow-optcache", ToScrapDbCacheKey(), result);
            }
        }

        public async Task<OptRankCollection> GetCachedScrapResultAsync(CharacterInventory inventory, IWowDatabase db)
        {
            if (ActiveProfile().Character.IsGeneric())
                return null;
            // An empty or null stored key counts as no cached result.
            if (!string.IsNullOrEmpty(ScrapCacheKey) && ScrapCacheKey == ToScrapCacheKey(inventory))
            {
                return await db.GetGzippedBlobAsync<OptRankCollection>("wow-optcache", ToScrapDbCacheKey(), false);
            }
            else
                ScrapCacheKey = null;
            return null;
        }

        public string ToInvLockCacheKey()
        {
            // Each map is ordered by inventory id so the key is stable. The sections are
            // "~"-separated: azerite and gems as "id=a,b" joined by "|", enchants as "id=e" joined
            // by ",". For example, azerite {5: {1, 3}}, gems {5: [x, y]} and enchants {7: 42} give
            // "5=1,3~5=x,y~7=42".
            return string.Join("~", 
                string.Join("|", InvLockedAzerite.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={string.Join(",", x.Value.If().InOrder())}")),
                string.Join("|", InvLockedGems.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={string.Join(",", x.Value)}")),
                string.Join(",", InvLockedEnchants.If().OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"))
                );
        }

        /// <summary>
        /// oldItems must be the item list from before the re-import, because excluded ids are
        /// looked up there by their old inventory id.
        /// </summary>
        public void UpdateExcludedInventoryItems(CharacterInventory inventory, List<CharacterItem> oldItems)
        {
            foreach (var bib in BibSetups.If())
            {
                if (bib.ExcludedInventoryItems?.Count > 0)
                {
                    // Holds the new ids already claimed in this setup and is passed to
                    // FindMatchingItem, so two identical old items map to two different new items.
                    var oldLocations = new HashSet<int>();
                    var oldBibLocked = bib.ExcludedInventoryItems.ToList();
                    // The set is rebuilt from scratch, so old ids with no old item or no match in
                    // the new inventory are left out.
                    bib.ExcludedInventoryItems = new HashSet<int>();
                    foreach (var oldId in oldBibLocked)
                    {
                        var oldItem = oldItems.FirstOrDefault(x => x.InventoryId == oldId);
                        if (oldItem == null)
                            bib.ExcludedInventoryItems.Remove(oldId);
                        else
                        {
                            // The match uses the old item's own azerite, gems and enchant.
                            var invMatch = inventory.FindMatchingItem(oldItem, oldItem.Azerite, oldItem.GemIds, oldItem.EnchantId, oldLocations);
                            if (invMatch != null)
                            {
                                bib.ExcludedInventoryItems.Add(invMatch.InventoryId.Value);
                                oldLocations.Add(invMatch.InventoryId.Value);
                            }
                        }
                    }
                }
            }
            // The same remapping as for each gear setup, applied to the scrap exclusions.
            if (ScraptimizerOptions?.ExcludedItems?.Count > 0)
            {
                var oldLocations = new HashSet<int>();
                var oldBibLocked = ScraptimizerOptions.ExcludedItems.ToList();
                ScraptimizerOptions.ExcludedItems = new HashSet<int>();
                foreach (var oldId in oldBibLocked)
                {
                    var oldItem = oldItems.FirstOrDefault(x => x.InventoryId == oldId);
                    if (oldItem == null)
                        ScraptimizerOptions.ExcludedItems.Remove(oldId);
                    else
                    {
                        var invMatch = inventory.FindMatchingItem(oldItem, oldItem.Azerite, oldItem.GemIds, oldItem.EnchantId, oldLocations);
                        if (invMatch != null)
                        {
                            ScraptimizerOptions.ExcludedItems.Add(invMatch.InventoryId.Value);
                            oldLocations.Add(invMatch.InventoryId.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Setup locks must be remapped first, because they look up the lock maps by old inventory
        /// id before those maps are replaced at the end.
        /// </summary>
        public void UpdateInventoryLocks(CharacterInventory inventory, List<CharacterItem> oldItems)
        {
            var oldLocations = new HashSet<int>();
            foreach (var bib in BibSetups.If())
            {
                if (bib.Locks?.InventoryItems?.Count > 0)
                {
                    // Cleared for each setup: the same new item may be claimed by locks in
                    // different setups, but not twice within one setup.
                    oldLocations.Clear();
                    // ToList allows entries to be removed or replaced while iterating.
                    foreach (var entry in bib.Locks.InventoryItems.ToList())
                    {
                        var oldItem = oldItems.FirstOrDefault(x => x.InventoryId == entry.Value);
                        if (oldItem == null)
                            bib.Locks.InventoryItems.Remove(entry.Key);
                        else
                        {
                            // A missing entry leaves the default value: null for the azerite and
                            // gems, 0 for the enchant.
                            InvLockedAzerite.TryGetValue(entry.Value, out var lockedAzerite);
                            InvLockedGems.TryGetValue(entry.Value, out var gems);
                            InvLockedEnchants.TryGetValue(entry.Value, out var lockedEnchantId);
                            int? enchant = null;
                            // An enchant id of 0 is passed as null, which turns the enchant into
                            // no constraint.
                            if (lockedEnchantId != 0)
                                enchant = lockedEnchantId;
                            var invMatch = inventory.FindMatchingItem(oldItem, lockedAzerite, gems, enchant, oldLocations);
                            if (invMatch != null)
                            {
                                bib.Locks.InventoryItems[entry.Key] = invMatch.InventoryId.Value;
                                oldLocations.Add(invMatch.InventoryId.Value);
                            }
                            else
                                bib.Locks.InventoryItems.Remove(entry.Key);
                        }
                    }
                }
            }

            var newAzerite = new Dictionary<int, HashSet<int>>();
            var newGems = new Dictionary<int, string[]>();
            var newEnchants = new Dictionary<int, int>();
            // Each lock map is matched separately with its own claimed set, since one item may
            // carry locks in several maps.
            oldLocations.Clear();

            foreach (var entry in InvLockedAzerite)
            {
                var oldItem = oldItems.FirstOrDefault(x => x.InventoryId == entry.Key);
                if (oldItem != null)
                {
                    // Only the locked property is passed, and the other two are null.
                    var invMatch = inventory.FindMatchingItem(oldItem, entry.Value, null, null, oldLocations);
                    if (invMatch != null)
                    {
                        newAzerite[invMatch.InventoryId.Value] = entry.Value;
                        oldLocations.Add(invMatch.InventoryId.Value);
                    }
                }
            }
            oldLocations.Clear();
            foreach (var entry in InvLockedGems)
            {
                var oldItem = oldItems.FirstOrDefault(x => x.InventoryId == entry.Key);
                if (oldItem != null)
                {
                    var invMatch = inventory.FindMatchingItem(oldItem, null, entry.Value, null, oldLocations);
                    if (invMatch != null)
                    {
                        newGems[invMatch.InventoryId.Value] = entry.Value;
                        oldLocations.Add(invMatch.InventoryId.Value);
                    }
                }
            }
            oldLocations.Clear();
            foreach (var entry in InvLockedEnchants)
            {
                var oldItem = oldItems.FirstOrDefault(x => x.InventoryId == entry.Key);
                if (oldItem != null)
                {
                    var invMatch = inventory.FindMatchingItem(oldItem, null, null, entry.Value, oldLocations);
                    if (invMatch != null)
                    {
                        newEnchants[invMatch.InventoryId.Value] = entry.Value;
                        oldLocations.Add(invMatch.InventoryId.Value);
                    }
                }
            }
            // Entries whose old item or new match is missing are dropped, and the remaining
            // entries are now keyed by the new inventory ids.
            InvLockedAzerite = newAzerite;
            InvLockedGems = newGems;
            InvLockedEnchants = newEnchants;
        }
    }
}
