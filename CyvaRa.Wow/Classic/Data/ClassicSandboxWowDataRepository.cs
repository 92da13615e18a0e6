/*
 * Adds a disk cache in the sandbox in front of both blob loads. The timestamps blob is read in the
 * initialization hook, which the base class awaits before the loads, because each load names its
 * cache file after a timestamp. An existing file is read instead of the database; otherwise the
 * directory is emptied, the blob is loaded and, if not null, written.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace CyvaRa.Wow.Classic.Data
{
    public class ClassicSandboxWowDataRepository : ClassicDbWowDataRepository
    {
        private readonly Sandbox _sandbox;
        private TimestampStore _timestamps;
        
        public ClassicSandboxWowDataRepository(Sandbox sandbox, WowSettings settings, IWowDatabase db) : base(settings, db)
        {
            _sandbox = sandbox;
        }

        protected override async Task OnInitializeAsync()
        {
            _timestamps = await _db.GetBlobAsync<TimestampStore>("wow-rawdata-classic", "timestamps");
        }

        protected override Task<RawDataStore> GetRawItemDataAsync()
        {
            return CheckCacheAsync("rawitemdata", _timestamps.RawItemData, base.GetRawItemDataAsync);
        }

        protected override Task<ItemStore> GetItemDataAsync()
        {
            return CheckCacheAsync("items", _timestamps.Items, base.GetItemDataAsync);
        }

        private async Task<T> CheckCacheAsync<T>(string dirName, DateTime timestamp, Func<Task<T>> dbFunc)
        {
            var dir = Path.Combine(_sandbox.SandboxPath, "classicwowrepocache", dirName);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The format uses hyphens in place of colons and the decimal point, so the name suits
            // common file systems and changes whenever the database timestamp changes.
            var fileName = timestamp.ToString("yyyy'-'MM'-'dd'T'HH'-'mm'-'ss'-'fff") + ".json";

            var rawItemData = _sandbox.Read<T>(Path.Combine(dir, fileName));
            if (rawItemData == null)
            {
                TrUtil.EmptyOrCreateDirectory(dir);
                rawItemData = await dbFunc();
                if (rawItemData != null)
                    _sandbox.Write(rawItemData, Path.Combine(dir, fileName));
            }

            return rawItemData;
        }
    }
}
