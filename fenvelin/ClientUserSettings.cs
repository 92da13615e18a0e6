/*
 * Stores one user's client settings and saves them as the ClientUserSettings section of a shared
 * settings.json, keeping the file's other sections. It also keeps a quantile digest of normalized
 * runtimes for each subspec and boss pair. SettingsPath picks the folder, and SaveToFile reads,
 * replaces and rewrites the file.
 */
using System.Collections.Generic;
using System.IO;
using CyvaRa;
using CyvaRa.Wow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.IO.Path;

namespace fenvelin {

	public class ClientUserSettings {

		private const string SETTINGS_PATH = "settings.json";

		public string Username { get; set; }
		public string Token { get; set; }
		public RunModes RunMode { get; set; }
		public int Threads { get; set; }
		public RunModes GlobalNetworkRunMode { get; set; }
		public int GlobalNetworkThreads { get; set; }
		public List<double> GlobalNetworkSchedule { get; set; }
		public string ClientId { get; set; }
		public Dictionary<string, QDigest> ClientRuntimeMs { get; set; }
		public Dictionary<string, int> RuntimeMs { get; set; }
		/// <summary>
		/// In worker mode the file sits one folder up: "/app/w1/" is trimmed to "/app/w1" and then
		/// cut to "/app", giving "/app/settings.json".
		/// </summary>
		public static string SettingsPath(string basePath, bool worker) {
			if (worker) {
				basePath = basePath.TrimEnd(DirectorySeparatorChar);
				basePath = basePath.Substring(0, basePath.LastIndexOf(DirectorySeparatorChar));
			}
			return Combine(basePath, SETTINGS_PATH);
		}

		public void SaveToFile(string basePath, bool worker) {
			var path = SettingsPath(basePath, worker);
			// Other sections of the file (e.g. WowSettings) are kept as they are.
			var container = File.Exists(path) ? JsonUtility.DeserializeObject<SavedSettings>(File.ReadAllText(path)) : new SavedSettings();
			container.ClientUserSettings = this;
			File.WriteAllText(path, JsonUtility.SerializeObject(container, true, true, true));
		}

		private string RuntimeKey(SubSpecs subspec, string bossName) {
			return $"{subspec}_{bossName}";
		}

		/// <summary>
		/// Each runtime is divided by count/10, using integer division. For example, 5000 ms over
		/// 100 units becomes 5000 / 10 = 500, with a floor of 1. A digest is created lazily the
		/// first time each key is seen.
		/// </summary>
		public void RecordClientRuntime(int runtimeMs, long count, SubSpecs subspec, string bossName) {
			var key = RuntimeKey(subspec, bossName);
			if (ClientRuntimeMs == null) {
				ClientRuntimeMs = new Dictionary<string, QDigest>();
			}
			if (!ClientRuntimeMs.TryGetValue(key, out QDigest digest)) {
				digest = ClientRuntimeMs[key] = new QDigest(100d);
			}

			//track outliers at .1% resolution (10x default) and normalize to 10,000s worth of runtime
			var ms = System.Math.Max((int)System.Math.Round((double)runtimeMs / (double)(count / 10)), 1);

			//const in subspec.cs 
			if (ms > 1073741823) { 
				// Values above the limit are stored as one less than it.
				ms = 1073741822;
			}
			digest.AddValue(ms);
		}


		/// <summary>
		/// Returns the stored dictionary itself, creating it if needed, so a caller's changes
		/// persist and are saved.
		/// </summary>
		public Dictionary<string, int> GetRuntimeMs() {
			if (RuntimeMs == null) {
				RuntimeMs = new Dictionary<string, int>();
			}
			return RuntimeMs;
		}

		// a wrapper around settings to give them a schema
		public class SavedSettings {
			public ClientUserSettings ClientUserSettings { get; set; }
			/// <summary>
			/// Unknown top-level properties are collected here on read and written back on save, so
			/// other sections survive the round trip.
			/// </summary>
			[JsonExtensionData]
			public IDictionary<string, JToken> OtherSections { get; set; }
		}

	}
}
