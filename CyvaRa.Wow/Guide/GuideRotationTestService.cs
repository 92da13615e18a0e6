/*
 * Stores guide rotation tests as rows in the "WowGuideRotationTests" table, each paired with a
 * gzipped data blob in "wow-guides" whose id comes from WowDb.BlobIdGuideRotations. Every method
 * rebuilds the same partition and row keys from subspec, AoE flag, base rotation and rotation.
 * Updating writes the row and copies its text fields into the existing blob. Publishing pushes a
 * finished test's blob to a separate live database, and deleting removes the row and both blobs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyvaRa.Wow;
using CyvaRa.Wow.Data;

namespace CyvaRa.Wow.Guide
{
    public enum GuideRotationTestStates
    {
        None = 0,
        Queued = 1,
        Running = 2,
        Finished = 3,
    }

    public enum GuideRotationTestConclusions
    {
        Neutral = 0,
        Good = 1,
        Bad = 2,
    }

    public class GuideRotationTestService
    {
        private readonly IWowDatabase _wowDb;

        public GuideRotationTestService(IWowDatabase wowDb)
        {
            _wowDb = wowDb;
        }

        /// <summary>
        /// Keeps AoE and single-target tests of one subspec in separate partitions, so aoe true
        /// gives "&lt;subspec&gt;_AoE" and false gives "&lt;subspec&gt;_Single".
        /// </summary>
        static string PartitionKey(SubSpecs subspec, bool aoe) => $"{subspec}_{(aoe ? "AoE" : "Single")}";
        /// <summary>
        /// Joins the two names with an underscore, so base "A" and rotation "B" give row key "A_B".
        /// </summary>
        static string RowKey(string baseRotation, string rotation) => baseRotation + "_" + rotation;

        public Task<IEnumerable<GuideRotationTest>> ListAsync(SubSpecs subspec, bool aoe)
        {
            return _wowDb.GetPartitionAsync<GuideRotationTest>("WowGuideRotationTests", PartitionKey(subspec, aoe), int.MaxValue);
        }

        public Task<GuideRotationTest> GetAsync(SubSpecs subspec, bool aoe, string baseRotation, string rotation)
        {
            return _wowDb.GetRowAsync<GuideRotationTest>("WowGuideRotationTests", PartitionKey(subspec, aoe), RowKey(baseRotation, rotation));
        }

        public async Task UpdateAsync(GuideRotationTest test)
        {
            var blobId = WowDb.BlobIdGuideRotations(test.SubSpec, test.Aoe, test.BaseRotation, test.Rotation);

            // The blob read is started before the row update and awaited only afterward, so the
            // two storage calls overlap.
            var dataTask = _wowDb.GetGzippedBlobAsync<GuideRotationData>("wow-guides", blobId, false);
            await _wowDb.UpdateRowAsync("WowGuideRotationTests", PartitionKey(test.SubSpec, test.Aoe), RowKey(test.BaseRotation, test.Rotation), test);
            var data = await dataTask;
            // With no blob yet, only the row is written; otherwise title, description and
            // conclusion from the row are copied into it with fresh timestamps.
            if (data != null)
            {
                data.LastUpdated = DateTime.UtcNow;
                data.LastReviewed = DateTime.UtcNow;
                data.Title = test.Title;
                data.Description = test.Description;
                data.Conclusion = test.Conclusion;

                await _wowDb.UpdateGzippedBlobAsync("wow-guides", blobId, data);
            }
        }

        public async Task DeleteAsync(SubSpecs subspec, bool aoe, string baseRotation, string rotation, INoSqlDatabase liveDb)
        {
            var blobId = WowDb.BlobIdGuideRotations(subspec, aoe, baseRotation, rotation);

            // The row, then the local blob, then the live blob are removed one after another.
            await _wowDb.DeleteRowAsync("WowGuideRotationTests", PartitionKey(subspec, aoe), RowKey(baseRotation, rotation));
            await _wowDb.DeleteBlobAsync("wow-guides", blobId);
            await liveDb.DeleteBlobAsync("wow-guides", blobId);
        }

        public async Task PublishAsync(SubSpecs subspec, bool aoe, string baseRotation, string rotation, INoSqlDatabase liveDb)
        {
            var test = await this.GetAsync(subspec, aoe, baseRotation, rotation);
            if (test == null)
            {
                throw new ArgumentException($"{subspec} {rotation} does not exist");
            }
            // Only Finished tests can be published; None, Queued and Running all throw.
            if (test.State != GuideRotationTestStates.Finished)
            {
                throw new ChillInvalidOperationException($"{subspec} {rotation} is not finished, it is {test.State}");
            }

            var blobId = WowDb.BlobIdGuideRotations(subspec, aoe, baseRotation, rotation);
            var data = await _wowDb.GetGzippedBlobAsync<GuideRotationData>("wow-guides", blobId, false);
            if (data == null)
            {
                throw new ArgumentException($"{subspec} {rotation} does not have any data");
            }

            // Only title and description are taken from the row; the rest of the locally stored
            // blob goes to the live database as is.
            data.LastUpdated = DateTime.UtcNow;
            data.LastReviewed = DateTime.UtcNow;
            data.Title = test.Title;
            data.Description = test.Description;

            await liveDb.UpdateGzippedBlobAsync("wow-guides", blobId, data);
        }
    }
}
