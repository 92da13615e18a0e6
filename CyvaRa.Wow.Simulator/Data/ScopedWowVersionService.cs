/*
 * Wraps the database-backed version service and keeps, per instance, the strategy cluster version
 * and each simulator version's timestamp, so that repeated calls skip the base lookups.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CyvaRa.Wow.Simulator.Config;

namespace CyvaRa.Wow.Simulator.Data
{
	public class ScopedWowVersionService : DbWowVersionService
	{
		int _clusterVersion;
		readonly ConcurrentDictionary<string,string> _simVersionTimestamps = new ConcurrentDictionary<string,string>();

		public ScopedWowVersionService(WowSettings wowSettings, IWowDatabase wowDb, IWowSimMetadataDatabase metaDb) : base(wowSettings, wowDb, metaDb)
		{

		}

		public override async Task<int> StrategyClusterVersionAsync()
		{
			// Zero means not loaded yet, so if the base itself returns 0, every call queries it
			// again.
			if (_clusterVersion == 0)
				_clusterVersion = await base.StrategyClusterVersionAsync();
			return _clusterVersion;
		}

		public override async Task<int> FlipStrategyClusterVersionAsync()
		{
			// Flipping always goes to the base and replaces the cached value with the result.
			_clusterVersion = await base.FlipStrategyClusterVersionAsync();
			return _clusterVersion;
		}

		public override async Task<string> SimulatorVersionTimestampAsync(string version)
		{
			// A null version is resolved to the default alias first, so it shares a cache entry
			// with that explicit version.
			if (version == null)
				version = _wowSettings.ResolveSimVersionAlias(_wowSettings.DefaultSimVersion);
			if (!_simVersionTimestamps.TryGetValue(version, out var timestamp))
			{
				timestamp = await base.SimulatorVersionTimestampAsync(version);
				_simVersionTimestamps.TryAdd(version, timestamp);
			}
			return timestamp;
		}
	}
}
