/*
 * Puts a file cache in the sandbox folder in front of the database-backed repository, one folder
 * per data kind. OnInitializeAsync must load the timestamps blob before any getter runs, because
 * each getter reads its timestamp from it. On a miss, the folder is emptied of stale files, the
 * base database method runs, and a non-null result is saved under the file name for the current
 * timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Data
{
	public class SandboxWowDataRepository : DbWowDataRepository
	{
		private readonly Sandbox _sandbox;
		private TimestampStore _timestamps;

		public SandboxWowDataRepository(Sandbox sandbox, WowSettings settings, IWowDatabase db) : base(settings, db)
		{
			_sandbox = sandbox;
		}

		protected override async Task OnInitializeAsync()
		{
			_timestamps = await _db.GetBlobAsync<TimestampStore>("wow-rawdata", "timestamps");
		}

		protected override Task<RawDataStore> GetRawItemDataAsync()
		{
			return CheckCacheAsync<RawDataStore>("rawitemdata", _timestamps.RawItemData, base.GetRawItemDataAsync);
		}

		protected override Task<SpellStore> GetSpellDataAsync()
		{
			return CheckCacheAsync<SpellStore>("spells", _timestamps.Spells, base.GetSpellDataAsync);
		}

		protected override Task<ItemStore> GetItemDataAsync()
		{
			return CheckCacheAsync<ItemStore>("items", _timestamps.Items, base.GetItemDataAsync);
		}

		protected override Task<Dictionary<SubSpecs, TalentInfo>> GetTalentInfoAsync()
		{
			return CheckCacheAsync<Dictionary<SubSpecs, TalentInfo>>("talents", _timestamps.Talents, base.GetTalentInfoAsync);
		}

		private async Task<T> CheckCacheAsync<T>(string dirName, DateTime timestamp, Func<Task<T>> dbFunc)
		{
			var dir = Path.Combine(_sandbox.SandboxPath, "wowrepocache", dirName);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			// Date parts are joined by hyphens, with a T before the hour and milliseconds last, so
			// each timestamp maps to one file name.
			var fileName = timestamp.ToString("yyyy'-'MM'-'dd'T'HH'-'mm'-'ss'-'fff") + ".json";
			var data = _sandbox.Read<T>(Path.Combine(dir, fileName));
			if (data == null)
			{
				TrUtil.EmptyOrCreateDirectory(dir);
				data = await dbFunc();
				if (data != null)
					_sandbox.Write<T>(data, Path.Combine(dir, fileName));
			}

			return data;
		}
	}
}
