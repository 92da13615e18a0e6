/*
 * Holds settings for the simulation code: connection strings, hosts and URLs, thread counts,
 * version numbers with defaults, run limits and storage names. Besides holding values, it maps
 * simulator version aliases to real ids. ResolveSimVersionAlias looks the id up in
 * SimulatorVersionAliases, which starts with one entry for "live", and treats "beta" as that
 * default alias.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyvaRa.Wow
{
	public class WowSettings
	{
		public string ConnectionString { get; set; }
		public string LiveConnectionString { get; set; }
		public string SimDataConnectionString { get; set; }
		public string SimMetadataConnectionString { get; set; }
		public string LiveSimMetadataConnectionString { get; set; }
		public string SimQueueConnectionString { get; set; }
		public string GlobalNetworkConnectionString { get; set; }
		public int SimulationThreads { get; set; }
		public int GnSimulationThreads { get; set; }
		public string SimNotifierHost { get; set; }
		public string SimWebHost { get; set; }
		public string SimCsvUrl { get; set; }
		/// <summary>
		/// Where the client driver downloads client versions; null means the built-in address.
		/// </summary>
		public string ClientStaticUrl { get; set; }
		public bool SimCanBatch { get; set; }
		public string WarcraftLogsApiKey { get; set; }

		public string SimcPath { get; set; }
		public bool SimcLowPriority { get; set; }
		public bool DevBypassSimClient { get; set; }

		/// <summary>
		/// Default version numbers. Every property has a public setter, so configuration or a
		/// caller can overwrite each of them.
		/// </summary>
		public int StaticVersion { get; set; } = 32;
		public int ItemVersion { get; set; } = 4;
		public int AddonVersion { get; set; } = 76;
		public int OptimizerVersion { get; set; } = 143;
		public int SimVersion { get; set; } = 1165;
		public int SimpleStrategyVersion { get; set; } = 2;
		public int ClassicItemVersion { get; set; } = 1;
		public int ClassicStrategyVersion { get; set; } = 1;
		public int ReportStatusTableVersion { get; set; } = 1;

		public class SimVersionAlias
		{
			public string AliasId { get; set; }
			public string RealId { get; set; }
			public string Name { get; set; }
		}

		public const string SIM_VERSION_DEFAULT = "live";

		/// <summary>
		/// Starts with the single "live" entry. Assigning a new list drops that entry unless the
		/// new list includes it again.
		/// </summary>
		public List<SimVersionAlias> SimulatorVersionAliases { get; set; } = new List<SimVersionAlias>
		{
			new SimVersionAlias { AliasId = "live", RealId = "27326", Name = "Live" },
		};
		public string DefaultSimVersion { get; set; } = SIM_VERSION_DEFAULT;
		/// <summary>
		/// Returns null for null. Otherwise it returns the RealId of the first alias whose AliasId
		/// matches, or the input unchanged. With the default list, "live" gives "27326", "beta" is
		/// first rewritten to "live" and also gives "27326", and "12345" comes back as "12345".
		/// </summary>
		public string ResolveSimVersionAlias(string aliasId)
		{
			if (aliasId == null)
				return null;
			if (aliasId == "beta")
				aliasId = SIM_VERSION_DEFAULT;
			return SimulatorVersionAliases.FirstOrDefault(x => x.AliasId == aliasId)?.RealId ?? aliasId;
		}

		/// <summary>
		/// Defaults for run length in seconds, the iteration cap and the polling interval.
		/// </summary>
		public int SimulationMaxTimeSec { get; set; } = 60;
		public int SimulationMaxIterations { get; set; } = 20000;
		public int SimulationPollingInterval { get; set; } = 4;

		/// <summary>
		/// Storage names a simulation client works on, handed out by the server with their access tokens.
		/// </summary>
		public string CpuSimQueueName { get; set; }
		/// <summary>
		/// Like the queue name above, these are storage names the client works on.
		/// </summary>
		public string ChunkQueueName { get; set; }
		public string ChunkTableName { get; set; }
		public string GlobalNetworkChunkQueueName { get; set; }
		public string GlobalNetworkLockTableName { get; set; }
	}
}
