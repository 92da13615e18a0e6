using System.Collections.Generic;

namespace CyvaRa.Wow
{
	/// <summary>
	/// Realm listing and name resolution.
	/// </summary>
	public interface IRealmRepository
	{
		/// <summary>
		/// Retrieves a list of pairs of regions and sub-lists of realms associated with those regions
		/// </summary>
		Dictionary<WowRegions, List<string>> Realms();

		/// <summary>
		/// Given some realm name, formatted or not, and an option region to scope the search, returns an existing realm name in correct formatting
		/// </summary>
		string ResolveRealm(string realmText, WowRegions? region = null);
	}
}
