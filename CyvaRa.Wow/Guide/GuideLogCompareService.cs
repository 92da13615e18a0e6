/*
 * Manages saved guide log comparisons, each stored as a table row plus a gzipped blob in the
 * "wow-guides" container of a working database. Rows are partitioned by subspec and single-target
 * or AoE, and keyed by report ID. The blob ID is derived from the same three values. UpdateAsync
 * writes the row and refreshes or creates the blob. PublishAsync copies the working blob, with the
 * row's title, description and log URL, into a separate live database. DeleteAsync removes the row
 * and both blobs, and publishing throws unless UpdateAsync has already created both the row and
 * the blob.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRa.Wow.Data;

namespace CyvaRa.Wow.Guide
{
    public class GuideLogCompareService
    {
        private readonly IWowDatabase _wowDb;

        public GuideLogCompareService(IWowDatabase wowDb)
        {
            _wowDb = wowDb;
        }

        /// <summary>
        /// Example: with aoe true the key is the subspec's enum text followed by "_AoE"; with aoe
        /// false it is followed by "_Single", so the two modes never share a partition.
        /// </summary>
        static string PartitionKey(SubSpecs subspec, bool aoe)
        {
            return $"{subspec}_{(aoe ? "AoE" : "Single")}";
        }

        public Task<IEnumerable<GuideRotationTest>> ListAsync(SubSpecs subspec, bool aoe)
        {
            return _wowDb.GetPartitionAsync<GuideRotationTest>("WowGuideLogCompare", PartitionKey(subspec, aoe), int.MaxValue);
        }

        public Task<GuideRotationTest> GetAsync(SubSpecs subspec, bool aoe, string reportId)
        {
            return _wowDb.GetRowAsync<GuideRotationTest>("WowGuideLogCompare", PartitionKey(subspec, aoe), reportId);
        }

        public async Task UpdateAsync(GuideRotationTest test)
        {
            // ReportId is both the row key and part of the blob ID, so it is checked before
            // anything is written.
            if (string.IsNullOrEmpty(test.ReportId)) throw new ArgumentNullException("Report ID is required, it is the unique identifier for this comparison.");
            if (string.IsNullOrEmpty(test.LogUrl)) throw new ArgumentNullException("Log URL is required.");

            var blobId = WowDb.BlobIdGuideLogCompare(test.SubSpec, test.Aoe, test.ReportId);
            // The blob read is started before the row write and awaited after it, so the two
            // overlap; the row is already saved if the later blob write fails.
            var dataTask = _wowDb.GetGzippedBlobAsync<GuideRotationData>("wow-guides", blobId, false);
            await _wowDb.UpdateRowAsync("WowGuideLogCompare", PartitionKey(test.SubSpec, test.Aoe), test.ReportId, test);
            var data = await dataTask;
            // An existing blob keeps its rotation, conclusion and scores; only these three text
            // fields are overwritten from the row.
            if (data != null)
            {
                data.Title = test.Title;
                data.Description = test.Description;
                data.LogUrl = test.LogUrl;
            } else
            {
                // On a first save the blob gets only identity and text fields, and Rotation,
                // Scores and the other fields keep their defaults.
                data = new GuideRotationData
                {
                    SubSpec = test.SubSpec,
                    Aoe = test.Aoe,
                    ReportId = test.ReportId,
                    Title = test.Title,
                    Description = test.Description,
                    LogUrl = test.LogUrl
                };
            }
            // Both timestamps are set in UTC on every save, whether the blob is new or existing.
            data.LastUpdated = DateTime.UtcNow;
            data.LastReviewed = DateTime.UtcNow;
            await _wowDb.UpdateGzippedBlobAsync("wow-guides", blobId, data);
        }

        public async Task DeleteAsync(SubSpecs subspec, bool aoe, string reportId, INoSqlDatabase liveDb)
        {
            var blobId = WowDb.BlobIdGuideLogCompare(subspec, aoe, reportId);
            // Deletes run in order: row, working blob, then live blob, so a comparison that was
            // never published still has its live blob delete attempted.
            await _wowDb.DeleteRowAsync("WowGuideLogCompare", PartitionKey(subspec, aoe), reportId);
            await _wowDb.DeleteBlobAsync("wow-guides", blobId);
            await liveDb.DeleteBlobAsync("wow-guides", blobId);
        }

        public async Task PublishAsync(SubSpecs subspec, bool aoe, string reportId, INoSqlDatabase liveDb)
        {
            var test = await GetAsync(subspec, aoe, reportId);
            if (test == null) throw new ArgumentException($"{subspec} {reportId} does not exist");

            // Load the existing data

            var blobId = WowDb.BlobIdGuideLogCompare(subspec, aoe, reportId);
            // The row supplies only text fields and the blob holds the rest, so publishing stops
            // here if the blob is missing.
            var data = await _wowDb.GetGzippedBlobAsync<GuideRotationData>("wow-guides", blobId, false);
            if (data == null) throw new ArgumentException($"{subspec} {reportId} does not have any data");

            // These changes go only to the in-memory copy; the working blob is not rewritten, only
            // the live one.
            data.LastUpdated = DateTime.UtcNow;
            data.LastReviewed = DateTime.UtcNow;
            data.Title = test.Title;
            data.Description = test.Description;
            data.LogUrl = test.LogUrl;

            // Copy to guide database
            await liveDb.UpdateGzippedBlobAsync("wow-guides", blobId, data);
        }
    }

    // This is how we store the data when it's published
    public class GuideRotationData
    {
        public SubSpecs SubSpec { get; set; }
        public bool Aoe { get; set; }
        /// <summary>
        /// Rotation, Conclusion, BaseRotation and Scores are never set by the service methods shown
        /// and pass through from the existing blob unchanged.
        /// </summary>
        public string Rotation { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public GuideRotationTestConclusions Conclusion { get; set; }
        public string BaseRotation { get; set; }
        public DateTime LastUpdated { get; set; }
        public DateTime LastReviewed { get; set; }
        public string ReportId { get; set; }
        public Dictionary<int, double[]> Scores { get; set; }
        public string LogUrl { get; set; }
    }

    // Used for the gui for saving rotations
    public class GuideRotationTest
    {
        public SubSpecs SubSpec { get; set; }
        public bool Aoe { get; set; }
        public string Rotation { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public GuideRotationTestConclusions Conclusion { get; set; }
        /// <summary>
        /// State, RequiredTalents and RequiredAzerites live only on the row and are not copied into
        /// the blob by UpdateAsync or PublishAsync.
        /// </summary>
        public GuideRotationTestStates State { get; set; }
        public string RequiredTalents { get; set; }
        public string RequiredAzerites { get; set; }
        public string BaseRotation { get; set; }
        public string ReportId { get; set; }
        public string LogUrl { get; set; }
    }

    public class GuideTalentData
    {
        public DateTime LastUpdated { get; set; }
        public DateTime LastReviewed { get; set; }
        public string ReportId { get; set; }
        public Dictionary<string, double> Scores { get; set; }
        public Dictionary<string, double> ScoresDps { get; set; }
    }

}
