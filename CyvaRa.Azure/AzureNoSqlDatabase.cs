/*
 * Implements table, blob and queue storage on Azure Storage through three clients built from one
 * AzureCredentials account. Every table scan goes through QueryAsync, which pages through query
 * segments and stops when a callback returns true or a row limit is reached. Multi-row writes go
 * through ExecuteBatchesAsync in transactions of at most BatchSize operations. Rows are kept
 * either as one JSON column (JsonEntity) or as one column per property (the "Columns" methods),
 * and the copy and backup methods stream rows from one database into another, grouping them by
 * partition. Blob and queue reads turn a missing item into null, false or default, and queue
 * messages become TrQueueMessage objects whose pop receipt later deletes or updates calls need.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using CyvaRa.Wow;
using CyvaRa.Wow.Simulator.Data;

namespace CyvaRa.Azure
{
    /// <summary>
    /// INoSqlDatabase on Azure Storage: rows are JsonEntity rows in tables, blobs hold JSON and
    /// queues hold text messages. Scan callbacks return true to stop the scan, as all callers do.
    /// </summary>
    public class AzureNoSqlDatabase : INoSqlDatabase, IGeneralDatabase, IBackupDatabase, IWowDatabase, IWowSimQueueDatabase, IWowSimChunkQueueDatabase, IWowSimChunkTableDatabase, IWowSimMetadataDatabase, IWowSimDataDatabase, IWowSimGlobalNetworkDatabase
    {
        // Azure accepts at most 100 operations in one entity group transaction.
        private const int BatchSize = 100;

        /// <summary>
        /// Every helper reads these fields at call time, so after RefreshCredentials each later
        /// call uses the new credentials. Calls that are already running keep the references they
        /// built.
        /// </summary>
        private CloudTableClient _tables;
        private CloudBlobClient _blobs;
        private CloudQueueClient _queues;

        /// <summary>
        /// Calls RefreshCredentials so that all three clients are set before any other member can
        /// run.
        /// </summary>
        public AzureNoSqlDatabase(AzureCredentials credentials)
        {
            RefreshCredentials(credentials);
        }

        /// <summary>
        /// Swaps the clients for ones using new credentials, e.g. a renewed SAS token.
        /// </summary>
        public void RefreshCredentials(AzureCredentials credentials)
        {
            // All three clients come from the same CloudStorageAccount and so share its endpoints
            // and credentials.
            _tables = credentials.Account.CreateCloudTableClient();
            _blobs = credentials.Account.CreateCloudBlobClient();
            _queues = credentials.Account.CreateCloudQueueClient();
        }

        /// <summary>
        /// Only builds a reference object; no request is sent until an operation runs on it.
        /// </summary>
        private CloudTable Table(string table) => _tables.GetTableReference(table);

        private CloudBlockBlob Blob(string containerName, string blobId) => _blobs.GetContainerReference(containerName).GetBlockBlobReference(blobId);

        private CloudQueue Queue(string queue) => _queues.GetQueueReference(queue);

        /// <summary>
        /// True only for a 404 response. When RequestInformation is null the comparison is against
        /// null, so the result is false and the exception is not caught.
        /// </summary>
        private static bool IsNotFound(StorageException ex) => ex.RequestInformation?.HttpStatusCode == (int) HttpStatusCode.NotFound;

        /// <summary>
        /// Produces a filter such as PartitionKey eq 'abc', escaping any quotes in the value.
        /// </summary>
        private static string PartitionFilter(string partition) => TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.Equal, partition);

        /// <summary>
        /// Both ends are inclusive and keys compare as strings. For example, min "a" and max "c"
        /// match "b7" and "c" but not "c1", because "c1" sorts after "c".
        /// </summary>
        private static string PartitionRangeFilter(string minPartition, string maxPartition) => TableQuery.CombineFilters(
            TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.GreaterThanOrEqual, minPartition),
            TableOperators.And,
            TableQuery.GenerateFilterCondition("PartitionKey", QueryComparisons.LessThanOrEqual, maxPartition));

        /// <summary>
        /// Runs a query page by page until the callback returns true or count rows were seen; a
        /// missing table reads as empty.
        /// </summary>
        private async Task QueryAsync<TEntity>(string table, string filter, int count, Func<TEntity, Task<bool>> callback)
            where TEntity : ITableEntity, new()
        {
            // Without a filter the query reads every row in the table.
            var query = new TableQuery<TEntity>();
            if (filter != null)
            {
                query = query.Where(filter);
            }
            // A segment never holds more than 1000 entities, so Take only lowers the page size for
            // smaller counts. The seen counter below enforces the real limit across pages.
            if (count < 1000)
            {
                query = query.Take(count);
            }

            TableContinuationToken token = null;
            // Counts rows across all segments, not only within one page.
            int seen = 0;
            do
            {
                TableQuerySegment<TEntity> segment;
                try
                {
                    // A null token asks for the first page, and a later token asks for the page
                    // after it.
                    segment = await Table(table).ExecuteQuerySegmentedAsync(query, token);
                }
                catch (StorageException ex) when (IsNotFound(ex))
                {
                    // A 404 ends the scan quietly. This applies to any page, not only the first.
                    return;
                }

                foreach (var entity in segment.Results)
                {
                    // Post-increment makes count the number of callbacks. With count 2, the rows
                    // seen at 0 and 1 are passed on, and the third row (seen 2) stops the scan
                    // before its callback. Count 0 passes on no rows.
                    if (seen++ >= count || await callback(entity))
                    {
                        return;
                    }
                }
                // A null token means the last page was read, and the loop ends.
                token = segment.ContinuationToken;
            }
            while (token != null);
        }

        /// <summary>
        /// Adapts a synchronous callback by wrapping its result in an already-finished task.
        /// </summary>
        private Task QueryAsync<TEntity>(string table, string filter, int count, Func<TEntity, bool> callback)
            where TEntity : ITableEntity, new()
        {
            return QueryAsync<TEntity>(table, filter, count, entity => Task.FromResult(callback(entity)));
        }

        /// <summary>
        /// Its callback never stops early, so every matching row up to count is deserialized from
        /// JSON into the list.
        /// </summary>
        private async Task<List<T>> ListAsync<T>(string table, string filter, int count)
        {
            var ret = new List<T>();
            await QueryAsync<JsonEntity>(table, filter, count, entity =>
            {
                ret.Add(entity.FromJson<T>());
                return false;
            });
            return ret;
        }

        /// <summary>
        /// Same as ListAsync, but each row is rebuilt from its separate columns instead of one JSON
        /// value.
        /// </summary>
        private async Task<List<T>> ListFromColumnsAsync<T>(string table, string filter, int count) where T : new()
        {
            var ret = new List<T>();
            await QueryAsync<DynamicTableEntity>(table, filter, count, entity =>
            {
                ret.Add(FromColumns<T>(entity));
                return false;
            });
            return ret;
        }

        /// <summary>
        /// Copies columns onto matching public properties of a new T. Properties with no column
        /// keep their default values, and columns with no matching property are ignored.
        /// </summary>
        private static T FromColumns<T>(DynamicTableEntity entity) where T : new()
        {
            var ret = new T();
            TableEntity.ReadUserObject(ret, entity.Properties, new OperationContext());
            return ret;
        }

        /// <summary>
        /// Turns each public property of data into its own column.
        /// </summary>
        private static DynamicTableEntity ToColumns<T>(string partition, string row, T data)
        {
            return new DynamicTableEntity(partition, row, "*", TableEntity.WriteUserObject(data, new OperationContext()));
        }

        /// <summary>
        /// Executes operations on one partition in transactions of at most BatchSize operations.
        /// </summary>
        private async Task ExecuteBatchesAsync(string table, IEnumerable<TableOperation> operations)
        {
            var cloudTable = Table(table);
            // Azure requires every operation in one batch to share a partition; callers pass
            // operations for a single partition.
            var batch = new TableBatchOperation();
            foreach (var operation in operations)
            {
                batch.Add(operation);
                // Sends a transaction each time BatchSize operations have been added. For example,
                // 250 operations go out as 100, 100 and then the remaining 50 below. Each batch
                // commits on its own, so a failure in a later batch leaves earlier batches
                // written.
                if (batch.Count == BatchSize)
                {
                    await cloudTable.ExecuteBatchAsync(batch);
                    batch = new TableBatchOperation();
                }
            }
            // Sends the leftover operations. When the input is empty, no request is made at all.
            if (batch.Count > 0)
            {
                await cloudTable.ExecuteBatchAsync(batch);
            }
        }

        public async Task<T> GetRowAsync<T>(string table, string partition, string row)
        {
            try
            {
                // The typed Retrieve reads the row into a JsonEntity; a missing row leaves Result
                // null.
                var result = await Table(table).ExecuteAsync(TableOperation.Retrieve<JsonEntity>(partition, row));
                var entity = result.Result as JsonEntity;
                // A null Result and a 404 exception both end as default(T), so callers cannot tell
                // an absent row from a stored default.
                return entity == null ? default(T) : entity.FromJson<T>();
            }
            catch (StorageException ex) when (IsNotFound(ex))
            {
                return default(T);
            }
        }

        public Task UpdateRowAsync<T>(string table, string partition, string row, T data)
        {
            // InsertOrReplace overwrites any existing row without checking ETags, so the last
            // writer wins.
            return Table(table).ExecuteAsync(TableOperation.InsertOrReplace(JsonEntity.ToJson(partition, row, data)));
        }

        public Task UpdateRowAsJsonAsync(string table, string partition, string row, string json)
        {
            // The JSON text is stored exactly as given, without serializing or checking it.
            return Table(table).ExecuteAsync(TableOperation.InsertOrReplace(new JsonEntity(partition, row, json)));
        }

        public async Task CreateRowAsync<T>(string table, string partition, string row, T data)
        {
            try
            {
                // Insert, unlike InsertOrReplace, fails with 409 when the row already exists.
                await Table(table).ExecuteAsync(TableOperation.Insert(JsonEntity.ToJson(partition, row, data)));
            }
            catch (StorageException ex) when (ex.RequestInformation?.HttpStatusCode == (int) HttpStatusCode.Conflict)
            {
                // Only the conflict is translated; all other storage errors propagate unchanged.
                throw new DbRecordExistsException($"{table}/{partition}/{row} already exists", ex);
            }
        }

        public async Task DeleteRowAsync(string table, string partition, string row)
        {
            try
            {
                // ETag "*" makes the delete unconditional, whatever version is stored. Deleting a
                // missing row is a no-op, so calling this twice is harmless.
                await Table(table).ExecuteAsync(TableOperation.Delete(new TableEntity(partition, row) { ETag = "*" }));
            }
            catch (StorageException ex) when (IsNotFound(ex))
            {
                // already gone
            }
        }

        public async Task<IEnumerable<T>> GetPartitionAsync<T>(string table, string partition, int count = Int32.MaxValue)
        {
            // The default count of Int32.MaxValue adds no Take and reads the whole partition into
            // memory.
            return await ListAsync<T>(table, PartitionFilter(partition), count);
        }

        public async Task<IEnumerable<T>> GetPartitionRangeAsync<T>(string table, string minPartition, string maxPartition, int count = Int32.MaxValue)
        {
            // Rows from all partitions in the inclusive range come back in one list, in the order
            // the service returns them.
            return await ListAsync<T>(table, PartitionRangeFilter(minPartition, maxPartition), count);
        }

        public Task ProcessPartitionAsJsonAsync(string table, string partition, Func<string, string, bool> processCallback)
        {
            // The callback receives the raw JSON and the row key, and returning true stops the
            // scan.
            return QueryAsync<JsonEntity>(table, PartitionFilter(partition), Int32.MaxValue,
                entity => processCallback(entity.GetJson(), entity.RowKey));
        }

        public Task ProcessPartitionAsync<T>(string table, string partition, Func<T, string, bool> processCallback)
        {
            return QueryAsync<JsonEntity>(table, PartitionFilter(partition), Int32.MaxValue,
                entity => processCallback(entity.FromJson<T>(), entity.RowKey));
        }

        public Task ProcessPartitionRangeAsync<T>(string table, string minPartition, string maxPartition, Func<T, string, string, bool> processCallback)
        {
            // The partition key is passed on because a range covers several partitions.
            return QueryAsync<JsonEntity>(table, PartitionRangeFilter(minPartition, maxPartition), Int32.MaxValue,
                entity => processCallback(entity.FromJson<T>(), entity.PartitionKey, entity.RowKey));
        }

        public Task ProcessPartitionAsync<T>(string table, string partition, Func<T, string, DateTime, bool> processCallback)
        {
            // Timestamp is the time the service last wrote the row, converted to UTC.
            return QueryAsync<JsonEntity>(table, PartitionFilter(partition), Int32.MaxValue,
                entity => processCallback(entity.FromJson<T>(), entity.RowKey, entity.Timestamp.UtcDateTime));
        }

        /// <summary>
        /// Reads the source table in key order and writes each partition here in batches.
        /// </summary>
        public async Task CopyJsonTableAsync(string sourceTable, string destTable, INoSqlDatabase source)
        {
            // partition holds the partition of the buffered rows, and rows holds at most BatchSize
            // rows of that partition.
            string partition = null;
            var rows = new Dictionary<string, string>();
            await source.ProcessTableAsJsonAsync(sourceTable, async (json, rowPartition, row) =>
            {
                // The buffer is flushed when the partition changes or when it is full, because a
                // batch may hold only one partition and at most 100 operations. This relies on the
                // source returning rows grouped by partition. Example: rows A1..A150 then B1 flush
                // 100 rows when A101 arrives and 50 rows when B1 arrives.
                if (rows.Count > 0 && (rowPartition != partition || rows.Count == BatchSize))
                {
                    await BatchUpdateRowsAsJsonAsync(destTable, partition, rows);
                    rows = new Dictionary<string, string>();
                }
                // Set after the flush, so the flushed batch kept its own partition name.
                partition = rowPartition;
                rows[row] = json;
                return false;
            });
            // Writes the last partial buffer. For an empty source table nothing is written.
            if (rows.Count > 0)
            {
                await BatchUpdateRowsAsJsonAsync(destTable, partition, rows);
            }
        }

        public async Task CopyJsonPartitionAsync(string sourceTable, string sourcePartition, string destTable, string destPartition, INoSqlDatabase source)
        {
            // Reads the whole source partition into memory before writing, so it can be written
            // under a different partition name.
            var rows = new Dictionary<string, string>();
            await source.ProcessPartitionAsJsonAsync(sourceTable, sourcePartition, (json, row) =>
            {
                rows[row] = json;
                return false;
            });
            // ExecuteBatchesAsync splits the rows into transactions of 100. An empty source
            // partition sends nothing.
            await BatchUpdateRowsAsJsonAsync(destTable, destPartition, rows);
        }

        public Task ProcessTableAsJsonAsync(string table, Func<string, string, string, Task<bool>> processCallback)
        {
            // Azure returns a full-table scan in partition key, then row key order, which
            // CopyJsonTableAsync depends on.
            return QueryAsync<JsonEntity>(table, null, Int32.MaxValue,
                entity => processCallback(entity.GetJson(), entity.PartitionKey, entity.RowKey));
        }

        public Task ProcessTableAsync<T>(string table, Func<T, string, string, Task<bool>> processCallback)
        {
            // The callback is awaited for each row before the next row is handed over.
            return QueryAsync<JsonEntity>(table, null, Int32.MaxValue,
                entity => processCallback(entity.FromJson<T>(), entity.PartitionKey, entity.RowKey));
        }

        public Task BatchUpdateRowsAsync<T>(string table, string partition, Dictionary<string, T> data)
        {
            // Every operation uses the single partition argument, with the dictionary keys as row
            // keys, which meets the one-partition rule of batches.
            return ExecuteBatchesAsync(table, data.Select(x => TableOperation.InsertOrReplace(JsonEntity.ToJson(partition, x.Key, x.Value))));
        }

        public Task BatchUpdateRowsAsJsonAsync(string table, string partition, Dictionary<string, string> data)
        {
            return ExecuteBatchesAsync(table, data.Select(x => TableOperation.InsertOrReplace(new JsonEntity(partition, x.Key, x.Value))));
        }

        public Task BatchDeleteRowsAsync(string table, string partition, IEnumerable<string> rows)
        {
            // Deletes are unconditional through ETag "*". The 404 handling in DeleteRowAsync does
            // not apply here, so any error from a batch propagates.
            return ExecuteBatchesAsync(table, rows.Select(x => TableOperation.Delete(new TableEntity(partition, x) { ETag = "*" })));
        }

        ///////////////////////////////////
        // BLOBS

        public string BlobUrl(string containerName, string blobId)
        {
            // The URL is built locally without a request and carries no SAS token.
            return Blob(containerName, blobId).Uri.AbsoluteUri;
        }

        public Task<bool> BlobExistsAsync(string containerName, string blobId)
        {
            // Sends a request to check whether the blob exists.
            return Blob(containerName, blobId).ExistsAsync();
        }

        /// <summary>
        /// Returns default(T) when the blob does not exist.
        /// </summary>
        public async Task<T> GetBlobAsync<T>(string containerName, string blobId)
        {
            using (var ms = new MemoryStream())
            {
                // The blob is downloaded fully into memory before it is parsed.
                if (!await GetBlobToStreamAsync(containerName, blobId, ms))
                {
                    return default(T);
                }
                // The download leaves the position at the end, so the stream is rewound before
                // deserializing.
                ms.Seek(0, SeekOrigin.Begin);
                return JsonUtility.DeserializeObject<T>(ms);
            }
        }

        public async Task<string> GetBlobAsStringAsync(string containerName, string blobId)
        {
            try
            {
                // Returns the blob content as text; a missing blob gives null instead of throwing.
                return await Blob(containerName, blobId).DownloadTextAsync();
            }
            catch (StorageException ex) when (IsNotFound(ex))
            {
                return null;
            }
        }

        public async Task<byte[]> GetBlobAsByteArrayAsync(string containerName, string blobId)
        {
            using (var ms = new MemoryStream())
            {
                // ToArray copies the whole buffer whatever its position, so no rewind is needed.
                return await GetBlobToStreamAsync(containerName, blobId, ms) ? ms.ToArray() : null;
            }
        }

        /// <summary>
        /// Writes the stored bytes as they are (no decompression); false when the blob does not
        /// exist.
        /// </summary>
        public async Task<bool> GetBlobToStreamAsync(string containerName, string blobId, Stream stream)
        {
            try
            {
                // Bytes are written at the stream's current position; callers who read the stream
                // afterwards must rewind it.
                await Blob(containerName, blobId).DownloadToStreamAsync(stream);
                return true;
            }
            catch (StorageException ex) when (IsNotFound(ex))
            {
                return false;
            }
        }

        public async Task<Stream> OpenBlobAsync(string containerName, string blobId)
        {
            try
            {
                // Returns a stream that reads from the service as it is consumed; the caller owns
                // it and must dispose it. A missing blob gives null.
                return await Blob(containerName, blobId).OpenReadAsync();
            }
            catch (StorageException ex) when (IsNotFound(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Collects every page of the listing into memory. With flat true, all blobs under the
        /// prefix are returned at any depth; with flat false, only direct children are returned,
        /// with subfolders as CloudBlobDirectory items.
        /// </summary>
        private async Task<List<IListBlobItem>> ListAsync(CloudBlobContainer container, string prefix, bool flat)
        {
            var ret = new List<IListBlobItem>();
            BlobContinuationToken token = null;
            do
            {
                BlobResultSegment segment;
                try
                {
                    segment = await container.ListBlobsSegmentedAsync(prefix, flat, BlobListingDetails.None, null, token, null, null);
                }
                catch (StorageException ex) when (IsNotFound(ex))
                {
                    // A missing container gives an empty or partial list instead of an error.
                    break;
                }
                ret.AddRange(segment.Results);
                token = segment.ContinuationToken;
            }
            while (token != null);
            return ret;
        }

        /// <summary>
        /// Adds the trailing slash so that "logs" matches "logs/a" but not "logs2/a".
        /// </summary>
        private static string DirectoryPrefix(string directoryName) => directoryName.EndsWith("/") ? directoryName : directoryName + "/";

        public async Task<List<T>> GetBlobDirectoryAsync<T>(string containerName, string directoryName, bool isCompressed = false)
        {
            var container = _blobs.GetContainerReference(containerName);
            var ret = new List<T>();
            // A flat listing yields only blobs; OfType also skips any other item kinds. Blobs are
            // downloaded one after another.
            foreach (var blob in (await ListAsync(container, DirectoryPrefix(directoryName), true)).OfType<CloudBlob>())
            {
                using (var ms = new MemoryStream())
                {
                    await blob.DownloadToStreamAsync(ms);
                    ms.Seek(0, SeekOrigin.Begin);
                    // isCompressed means the stored bytes are gzip data, which is decompressed
                    // here rather than through HTTP content encoding.
                    if (isCompressed)
                    {
                        using (var gzip = new GZipStream(ms, CompressionMode.Decompress))
                        {
                            ret.Add(JsonUtility.DeserializeObject<T>(gzip));
                        }
                    }
                    else
                    {
                        ret.Add(JsonUtility.DeserializeObject<T>(ms));
                    }
                }
            }
            return ret;
        }

        public async Task<List<string>> ListBlobsAsync(string containerName)
        {
            var container = _blobs.GetContainerReference(containerName);
            // A null prefix lists the whole container. Names are full paths, including any virtual
            // directories.
            return (await ListAsync(container, null, true)).OfType<CloudBlob>().Select(x => x.Name).ToList();
        }

        public Task DeleteBlobAsync(string containerName, string blobId)
        {
            // Succeeds whether or not the blob exists.
            return Blob(containerName, blobId).DeleteIfExistsAsync();
        }

        /// <summary>
        /// Null arguments clear the matching properties. These properties are set before an upload
        /// so they are sent with it.
        /// </summary>
        private static void SetProperties(CloudBlob blob, string contentType, string contentEncoding, string cacheControl)
        {
            blob.Properties.ContentType = contentType;
            blob.Properties.ContentEncoding = contentEncoding;
            blob.Properties.CacheControl = cacheControl;
        }

        /// <summary>
        /// Creates an empty blob and returns its full URL with a SAS token that allows reading and
        /// writing it for the duration.
        /// </summary>
        public async Task<string> CreateBlobForPublicAccessAsync(string containerName, string blobId, TimeSpan duration, string contentType = null, string contentEncoding = null, string cacheControl = null)
        {
            var blob = Blob(containerName, blobId);
            SetProperties(blob, contentType, contentEncoding, cacheControl);
            // Uploading zero bytes makes the blob exist before the token is handed out.
            await blob.UploadFromByteArrayAsync(new byte[0], 0, 0);
            // Signing a blob SAS needs account-key credentials. The token has no start time, so it
            // is valid immediately and until now plus duration.
            var sas = blob.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Create,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.Add(duration)
            });
            // The signature string starts with '?', so it is appended directly to the URL.
            return blob.Uri.AbsoluteUri + sas;
        }

        public async Task UpdateBlobAsync<T>(string containerName, string blobId, T data)
        {
            // The serialized data is uploaded with content type application/json and no encoding
            // or cache control.
            using (var stream = JsonUtility.SerializeObjectToStream(data))
            {
                await UpdateBlobFromStreamAsync(containerName, blobId, stream, "application/json");
            }
        }

        public async Task UpdateBlobFromFileAsync(string containerName, string blobId, string fileName, string contentType = null, string contentEncoding = null, string cacheControl = null)
        {
            // The file is streamed from disk and closed after the upload finishes.
            using (var stream = File.OpenRead(fileName))
            {
                await UpdateBlobFromStreamAsync(containerName, blobId, stream, contentType, contentEncoding, cacheControl);
            }
        }

        public Task UpdateBlobFromStreamAsync(string containerName, string blobId, Stream data, string contentType = null, string contentEncoding = null, string cacheControl = null)
        {
            var blob = Blob(containerName, blobId);
            SetProperties(blob, contentType, contentEncoding, cacheControl);
            // Uploads from the stream's current position to its end and replaces any existing
            // blob.
            return blob.UploadFromStreamAsync(data);
        }

        /// <summary>
        /// Calls back with each name directly under the directory and whether it is a
        /// subdirectory, until the callback returns true.
        /// </summary>
        public async Task ProcessBlobDirectoryAsync(string containerName, string directoryName, Func<string, bool, Task<bool>> processCallback)
        {
            var container = _blobs.GetContainerReference(containerName);
            // The non-flat listing yields direct children only.
            foreach (var item in await ListAsync(container, DirectoryPrefix(directoryName), false))
            {
                // directory.Prefix and blob Name are full paths from the container root, not names
                // relative to directoryName; a directory prefix ends with '/'.
                var stop = item is CloudBlobDirectory directory
                    ? await processCallback(directory.Prefix, true)
                    : await processCallback(((CloudBlob) item).Name, false);
                if (stop)
                {
                    return;
                }
            }
        }

        public Task InitializeTablesAsync(params string[] tableNames)
        {
            // All tables are created in parallel and existing ones are left alone; the task faults
            // if any creation fails.
            return Task.WhenAll(tableNames.Select(x => Table(x).CreateIfNotExistsAsync()));
        }

        public Task InitializeBlobContainersAsync(params string[] containerNames)
        {
            return Task.WhenAll(containerNames.Select(x => _blobs.GetContainerReference(x).CreateIfNotExistsAsync()));
        }

        /// <summary>
        /// Containers allow anonymous reads of blobs. With checkExists an existing container is
        /// left as it is; otherwise its access level is set again.
        /// </summary>
        public Task InitializePublicBlobContainersAsync(bool checkExists, params string[] containerNames)
        {
            return Task.WhenAll(containerNames.Select(async x =>
            {
                var container = _blobs.GetContainerReference(x);
                // Returns true only when this call created the container, which already gets
                // blob-level public access.
                var created = await container.CreateIfNotExistsAsync(BlobContainerPublicAccessType.Blob, null, null);
                // An existing container skips the permission change only when checkExists is true.
                if (!created && !checkExists)
                {
                    // Sets blob-level anonymous read access on the existing container.
                    await container.SetPermissionsAsync(new BlobContainerPermissions { PublicAccess = BlobContainerPublicAccessType.Blob });
                }
            }));
        }

        public Task InitializeQueuesAsync(params string[] queueNames)
        {
            return Task.WhenAll(queueNames.Select(x => Queue(x).CreateIfNotExistsAsync()));
        }

        //////////////////////////////
        // NEW COLUMNS VERSIONS

        public async Task<T> GetRowFromColumnsAsync<T>(string table, string partition, string row) where T : new()
        {
            try
            {
                // The untyped Retrieve gives a DynamicTableEntity holding every column.
                var result = await Table(table).ExecuteAsync(TableOperation.Retrieve(partition, row));
                var entity = result.Result as DynamicTableEntity;
                // Missing rows and 404s both give default(T), as in GetRowAsync.
                return entity == null ? default(T) : FromColumns<T>(entity);
            }
            catch (StorageException ex) when (IsNotFound(ex))
            {
                return default(T);
            }
        }

        public Task UpdateRowAsColumnsAsync<T>(string table, string partition, string row, T data)
        {
            // Each property of data becomes its own column, not one JSON value.
            return Table(table).ExecuteAsync(TableOperation.InsertOrReplace(ToColumns(partition, row, data)));
        }

        public Task BatchUpdateRowsAsColumnsAsync<T>(string table, string partition, Dictionary<string, T> data)
        {
            // Rows are written in batches of BatchSize, all in the given partition.
            return ExecuteBatchesAsync(table, data.Select(x => TableOperation.InsertOrReplace(ToColumns(partition, x.Key, x.Value))));
        }

        public async Task<IEnumerable<T>> GetPartitionFromColumnsAsync<T>(string table, string partition, int count = Int32.MaxValue) where T : new()
        {
            // Rows are rebuilt from their columns; the count works as in GetPartitionAsync.
            return await ListFromColumnsAsync<T>(table, PartitionFilter(partition), count);
        }

        public Task ProcessTableFromColumnsAsync<T>(string table, Func<T, string, string, Task<bool>> processCallback) where T : new()
        {
            // Scans the whole table in key order, rebuilding each row from its columns before
            // calling back.
            return QueryAsync<DynamicTableEntity>(table, null, Int32.MaxValue,
                entity => processCallback(FromColumns<T>(entity), entity.PartitionKey, entity.RowKey));
        }

        public Task DeleteTableAsync(string table)
        {
            // Succeeds whether or not the table exists.
            return Table(table).DeleteIfExistsAsync();
        }

        public async Task BackupAsync(IBackupDatabase backupDb, IEnumerable<string> jsonTables)
        {
            // Tables are copied one at a time, and each is created in the backup first so batch
            // writes have a target.
            foreach (var table in jsonTables)
            {
                await backupDb.InitializeTablesAsync(table);
                await backupDb.CopyJsonTableAsync(table, table, this);
            }
        }

        /// <summary>
        /// Writes the table's rows, after the first skip rows, to the backup as JSON rows.
        /// </summary>
        public async Task BackupTableFromColumnsAsync<T>(IBackupDatabase backupDb, string table, int skip) where T : new()
        {
            // The backup table is created before any batch is written to it.
            await backupDb.InitializeTablesAsync(table);
            int index = 0;
            string partition = null;
            var rows = new Dictionary<string, T>();
            await ProcessTableFromColumnsAsync<T>(table, async (data, rowPartition, row) =>
            {
                // index counts every row in scan order, skipped ones included. With skip 2, the
                // first two rows are dropped and the third is the first one written.
                if (index++ < skip)
                {
                    return false;
                }
                // Uses the same flush rule as CopyJsonTableAsync: a new partition or a full buffer
                // of 100 rows sends the buffered batch first.
                if (rows.Count > 0 && (rowPartition != partition || rows.Count == BatchSize))
                {
                    // Rows read as columns are written to the backup as JSON rows through
                    // BatchUpdateRowsAsync.
                    await backupDb.BatchUpdateRowsAsync(table, partition, rows);
                    rows = new Dictionary<string, T>();
                }
                partition = rowPartition;
                rows[row] = data;
                return false;
            });
            // Flushes the final partial batch; nothing is written when every row was skipped.
            if (rows.Count > 0)
            {
                await backupDb.BatchUpdateRowsAsync(table, partition, rows);
            }
        }

        public string GetBlobReadSasToken(string container, string id, TimeSpan duration)
        {
            // Returns only the token string for reading this one blob; BlobUrl gives the URL to
            // append it to.
            return Blob(container, id).GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.Add(duration)
            });
        }

        public string GetTableSasToken(string table, TimeSpan duration)
        {
            // The token allows reading, adding, updating and deleting rows in this one table, but
            // not managing the table.
            return Table(table).GetSharedAccessSignature(new SharedAccessTablePolicy
            {
                Permissions = SharedAccessTablePermissions.Query | SharedAccessTablePermissions.Add | SharedAccessTablePermissions.Update | SharedAccessTablePermissions.Delete,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.Add(duration)
            });
        }

        public string GetQueueSasToken(string queue, TimeSpan duration)
        {
            // The token allows peeking, adding, updating and receiving or deleting messages in
            // this one queue.
            return Queue(queue).GetSharedAccessSignature(new SharedAccessQueuePolicy
            {
                Permissions = SharedAccessQueuePermissions.Read | SharedAccessQueuePermissions.Add | SharedAccessQueuePermissions.Update | SharedAccessQueuePermissions.ProcessMessages,
                SharedAccessExpiryTime = DateTimeOffset.UtcNow.Add(duration)
            });
        }

        ///////////////////////////////////
        // QUEUES

        private static TrQueueMessage ToTrMessage(CloudQueueMessage message, bool binary)
        {
            // The service returns no message when the queue is empty, and that maps to null here.
            if (message == null)
            {
                return null;
            }
            // Only one payload is filled: Bytes when binary is true, otherwise String.
            return new TrQueueMessage
            {
                MessageId = message.Id,
                PopReceipt = message.PopReceipt,
                Bytes = binary ? message.AsBytes : null,
                String = binary ? null : message.AsString,
                InsertionTime = message.InsertionTime,
                NextVisibleTime = message.NextVisibleTime,
                DequeueCount = message.DequeueCount
            };
        }

        public Task AddQueueMessageAsync(string queue, string message)
        {
            // The text is sent as the message body.
            return Queue(queue).AddMessageAsync(new CloudQueueMessage(message));
        }

        public Task DeleteQueueMessageAsync(string queue, TrQueueMessage message)
        {
            // Needs the pop receipt from the latest receive or visibility update; an older receipt
            // no longer matches.
            return Queue(queue).DeleteMessageAsync(message.MessageId, message.PopReceipt);
        }

        public async Task<TrQueueMessage> GetQueueMessageAsync(string queue, bool binary = false, TimeSpan? visibilityTimeout = null)
        {
            // A null visibility timeout uses the service default. The result is null when the
            // queue is empty.
            return ToTrMessage(await Queue(queue).GetMessageAsync(visibilityTimeout, null, null), binary);
        }

        public async Task<List<TrQueueMessage>> GetQueueMessagesAsync(string queue, int count, bool binary = false, TimeSpan? visibilityTimeout = null)
        {
            // The service returns at most 32 messages per call, and an empty queue gives an empty
            // list.
            var messages = await Queue(queue).GetMessagesAsync(count, visibilityTimeout, null, null);
            return messages.Select(x => ToTrMessage(x, binary)).ToList();
        }

        /// <summary>
        /// The message gets the new pop receipt, so it can still be deleted afterwards.
        /// </summary>
        public async Task UpdateMessageVisibilityAsync(string queue, TrQueueMessage message, TimeSpan visibilityTimeout)
        {
            // Only the id and pop receipt are needed, because only the visibility field is updated
            // and the content stays as it is.
            var cloudMessage = new CloudQueueMessage(message.MessageId, message.PopReceipt);
            await Queue(queue).UpdateMessageAsync(cloudMessage, visibilityTimeout, MessageUpdateFields.Visibility);
            // The SDK stores the new receipt on cloudMessage, and copying it back keeps the
            // caller's message usable for deleting.
            message.PopReceipt = cloudMessage.PopReceipt;
            message.NextVisibleTime = cloudMessage.NextVisibleTime;
        }

        public async Task<int> GetQueueApproximateMessageCountAsync(string queue)
        {
            var cloudQueue = Queue(queue);
            await cloudQueue.FetchAttributesAsync();
            // A null count from the attributes is reported as 0.
            return cloudQueue.ApproximateMessageCount ?? 0;
        }

        public Task ClearQueueAsync(string queue)
        {
            // Removes every message from the queue.
            return Queue(queue).ClearAsync();
        }

        /// <summary>
        /// Peeks the next message as T (the text itself when T is string); null when the queue is
        /// empty or the token is cancelled.
        /// </summary>
        public async Task<T> PeekMessageAsync<T>(string queue, CancellationToken cancellationToken)
        {
            var message = await PeekTrMessageAsync(queue, cancellationToken);
            if (message == null)
            {
                return default(T);
            }
            // Strings are returned as they are, without JSON parsing.
            if (typeof(T) == typeof(string))
            {
                return (T) (object) message.String;
            }
            return JsonUtility.DeserializeObject<T>(message.String);
        }

        /// <summary>
        /// Peeks the next message without hiding it; null when the queue is empty or the token is
        /// cancelled.
        /// </summary>
        public async Task<TrQueueMessage> PeekTrMessageAsync(string queue, CancellationToken cancellationToken)
        {
            try
            {
                // Peeking leaves the message visible and gives no pop receipt, so the result
                // cannot be used to delete the message.
                return ToTrMessage(await Queue(queue).PeekMessageAsync(null, null, cancellationToken), false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }

        /// <summary>
        /// Receives the next message, hiding it for the visibility timeout; null when the queue is
        /// empty or the token is cancelled.
        /// </summary>
        public async Task<TrQueueMessage> ReceiveTrMessageAsync(string queue, TimeSpan visibilityTimeout, CancellationToken cancellationToken)
        {
            try
            {
                // The message stays hidden for visibilityTimeout and comes back with a higher
                // DequeueCount unless it is deleted within that time.
                return ToTrMessage(await Queue(queue).GetMessageAsync(visibilityTimeout, null, null, cancellationToken), false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return null;
            }
        }
    }
}
