using System.Threading.Tasks;

namespace CyvaRa.Wow
{
	/// <summary>
	/// Loads, imports and saves character profiles, inventories and optimizer results per user.
	/// </summary>
	public interface IProfileService
	{
		/// <summary>
		/// Retrieve a set of profiles for the given character, along with all configurations
		/// </summary>
		/// <param name="region">Character's region</param>
		/// <param name="realm">Character's realm</param>
		/// <param name="name">Character's name</param>
		/// <param name="reload">Skip the cache and force reload from source data?</param>
		Task<SpecProfileCollection> GetAsync(string username, WowRegions region, string realm, string name, bool reload = false, SpecProfileCollection localProfile = null);

		/// <summary>
		/// Import a profile directly from a provided profile string.
		/// </summary>
		/// <param name="username">Username that's doing the optimizing.</param>
		/// <param name="region">Character's region</param>
		/// <param name="realm">Character's realm</param>
		/// <param name="name">Character's name</param>
		/// <param name="localProfile">The currently loaded profile collection</param>
		/// <param name="preserveSpec">Preserve options for the currently selected spec rather than overwrite them with defaults</param>
		Task<ImportResult> ImportAsync(string username, WowRegions? region, string realm, string name, string importString, SpecProfileCollection localProfile = null, bool preserveSpec = false);

		/// <summary>
		/// Save a profile and its configuration
		/// </summary>
		/// <param name="username">The Discord username that is doing this operation</param>
		/// <param name="copyCache">Do profile-level configurations have any values that should be copied on to the cache?</param>
		Task SaveAsync(string username, SpecProfileCollection profile, bool copyCache);

		/// <summary>
		/// Called when an optimizer returns a result to set configuration specific to the run.
		/// </summary>
		/// <param name="username">The Discord username that is doing this operation</param>
		Task SaveOptResultAsync(string username, SpecProfileCollection profile, CharacterInventory inventory, OptSettings setup, OptimizerActions action, OptResult result);

		/// <summary>
		/// Stores an upgrade-finder result of the given type for the profile.
		/// </summary>
		Task SaveUpgResultAsync(string username, SpecProfileCollection profile, CharacterInventory inventory, OptSettings setup, UpgradeFinderTypes upgType, OptRankCollection listResult);
		/// <summary>
		/// Stores a scrap ranking result for the profile.
		/// </summary>
		Task SaveScrapResultAsync(string username, SpecProfileCollection profile, CharacterInventory inventory, OptRankCollection result);

		/// <summary>
		/// Clear cached data for a character and refresh it with new data. Copies over profile configurations. Useful for settings new categories of data as needed.
		/// [Means that only character-specific configurations are saved, on cache]
		/// </summary>
		/// <param name="username">The Discord username that is doing this operation</param>
		Task ClearCache(string username, WowRegions region, string realm, string name);

		/// <summary>
		/// Create a SpecProfile without a set of configurations (should be mostly empty)
		/// This is typically useful for saving client settings
		/// </summary>
		Task<SpecProfileCollection> GetTemplateAsync(SubSpecs subspec);

		/// <summary>
		/// Retrieve a set of inventory for the given character, along with all configurations
		/// </summary>
		/// <param name="username">The Discord username that is doing this operation</param>
		/// <param name="profileCollection">Character profile</param>
		/// <param name="region">Character's region</param>
		/// <param name="realm">Character's realm</param>
		/// <param name="name">Character's name</param>
		Task<CharacterInventory> InventoryAsync(string username, SpecProfileCollection profileCollection, WowRegions? region, string realm, string name, bool createIfMissing = true);

		/// <summary>
		/// Writes the inventory back for the given profile collection.
		/// </summary>
		Task UpdateInventoryAsync(SpecProfileCollection profileCollection, CharacterInventory inventory);
	}
}
