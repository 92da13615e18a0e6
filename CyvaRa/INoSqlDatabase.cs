using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CyvaRa
{
    // The database that backups of other databases are written to
    public interface IBackupDatabase : INoSqlDatabase { }

    // The interface all NoSql databases make available
    public interface INoSqlDatabase
    {
        // Get the JSON data for a specific row from Azure table or local file
        Task<T> GetRowAsync<T>(string table, string partition, string row);

        // Put a row in the Azure table or local file
        Task UpdateRowAsync<T>(string table, string partition, string row, T data);

        // Set the row as raw JSON
        Task UpdateRowAsJsonAsync(string table, string partition, string row, string json);

        // Insert a row
        Task CreateRowAsync<T>(string table, string partition, string row, T data);

        // Delete a row
        Task DeleteRowAsync(string table, string partition, string row);

        // Get the JSON data for a partition from Azure table or local directory
        Task<IEnumerable<T>> GetPartitionAsync<T>(string table, string partition, int count = Int32.MaxValue);

        // Get a range of partitions into an ordered collection of rows
        Task<IEnumerable<T>> GetPartitionRangeAsync<T>(string table, string minPartition, string maxPartition, int count = Int32.MaxValue);

        // Process a JSON partition returning rows until the callback returns false
        Task ProcessPartitionAsJsonAsync(string table, string partition, Func<string, string, bool> processCallback);

        // Process a partition of rows until the callback returns false
        Task ProcessPartitionAsync<T>(string table, string partition, Func<T, string, bool> processCallback);

        // Process a range of partitions of rows until the callback returns false
        Task ProcessPartitionRangeAsync<T>(string table, string minPartition, string maxPartition, Func<T, string, string, bool> processCallback);

        // Process a partition of rows until the callback returns false
        Task ProcessPartitionAsync<T>(string table, string partition, Func<T, string, DateTime, bool> processCallback);

        // Copy a table in JSON format from source to destination
        Task CopyJsonTableAsync(string sourceTable, string destTable, INoSqlDatabase source);

        // Copy a partition in JSON format from source to destination overwriting the rows
        Task CopyJsonPartitionAsync(string sourceTable, string sourcePartition, string destTable, string destPartition, INoSqlDatabase source);

        // Process a table returning rows until the callback returns false
        Task ProcessTableAsJsonAsync(string table, Func<string, string, string, Task<bool>> processCallback);

        // Process a table returning rows until the callback returns false
        Task ProcessTableAsync<T>(string table, Func<T, string, string, Task<bool>> processCallback);

        // Update rows in batches
        Task BatchUpdateRowsAsync<T>(string table, string partition, Dictionary<string, T> data);

        // Update rows as JSON in batches
        Task BatchUpdateRowsAsJsonAsync(string table, string partition, Dictionary<string, string> data);

        // Delete rows in batches
        Task BatchDeleteRowsAsync(string table, string partition, IEnumerable<string> rows);

        ///////////////////////////////////
        // BLOBS

        // Get the url/path to a blob in storage
        string BlobUrl(string containerName, string blobId);

        // Check if a blob exists
        Task<bool> BlobExistsAsync(string containerName, string blobId);

        // Get the JSON object for a blob
        Task<T> GetBlobAsync<T>(string containerName, string blobId);

        // Get a blob as text
        Task<string> GetBlobAsStringAsync(string containerName, string blobId);

        // Get a blob as a byte array
        Task<byte[]> GetBlobAsByteArrayAsync(string containerName, string blobId);

        // Get a blob to a stream
        Task<bool> GetBlobToStreamAsync(string containerName, string blobId, System.IO.Stream stream);

        // Open a blob for reading
        Task<System.IO.Stream> OpenBlobAsync(string containerName, string blobId);

        // Get a directory of blobs returning the data specified in type T
        Task<List<T>> GetBlobDirectoryAsync<T>(string containerName, string directoryName, bool isCompressed = false);

        // Get a list of items in a directory
        Task<List<string>> ListBlobsAsync(string containerName);

        // Delete a blob from azure
        Task DeleteBlobAsync(string containerName, string blobId);

        // Create a blob and return the SAS token for public to access for a period of time
        Task<string> CreateBlobForPublicAccessAsync(string containerName, string blobId, TimeSpan duration, string contentType = null, string contentEncoding = null, string cacheControl = null);

        // Update a JSON object for a blob
        Task UpdateBlobAsync<T>(string containerName, string blobId, T data);

        // Update from a file stream
        Task UpdateBlobFromFileAsync(string containerName, string blobId, string fileName, string contentType = null, string contentEncoding = null, string cacheControl = null);

        // Update from a memory stream
        Task UpdateBlobFromStreamAsync(string containerName, string blobId, System.IO.Stream data, string contentType = null, string contentEncoding = null, string cacheControl = null);

        // Process a blob directory
        Task ProcessBlobDirectoryAsync(string containerName, string directoryName, Func<string, bool, Task<bool>> processCallback);

        /// Create all tables
        Task InitializeTablesAsync(params string[] tableNames);

        /// Create all blob containers
        Task InitializeBlobContainersAsync(params string[] containerNames);

        /// Create all blob containers we want public access to
        Task InitializePublicBlobContainersAsync(bool checkExists, params string[] containerNames);

        /// Create all queues
        Task InitializeQueuesAsync(params string[] queueNames);

        //////////////////////////////
        // NEW COLUMNS VERSIONS

        // Get the data for a specific row from Azure table or local file
        Task<T> GetRowFromColumnsAsync<T>(string table, string partition, string row) where T : new();

        // Put a row in the Azure table or local file
        Task UpdateRowAsColumnsAsync<T>(string table, string partition, string row, T data);

        // Update rows in batches
        Task BatchUpdateRowsAsColumnsAsync<T>(string table, string partition, Dictionary<string, T> data);

        // Get the JSON data for a partition from Azure table or local directory
        Task<IEnumerable<T>> GetPartitionFromColumnsAsync<T>(string table, string partition, int count = Int32.MaxValue) where T : new();

        // Process a table returning rows until the callback returns false
        Task ProcessTableFromColumnsAsync<T>(string table, Func<T, string, string, Task<bool>> processCallback) where T : new();

        // Delete an Azure table
        Task DeleteTableAsync(string table);

        // Backup an entire azure database to another Azure databse
        Task BackupAsync(IBackupDatabase backupDb, IEnumerable<string> jsonTables);

        // Backup a single table from columns (to JSON)
        Task BackupTableFromColumnsAsync<T>(IBackupDatabase backupDb, string table, int skip) where T : new();

        // Get a blob token
        string GetBlobReadSasToken(string container, string id, TimeSpan duration);

        // Get a table token
        string GetTableSasToken(string table, TimeSpan duration);

        // Get a queue token
        string GetQueueSasToken(string queue, TimeSpan duration);

        // Queue
        Task AddQueueMessageAsync(string queue, string message);
        /// <summary>
        /// Deleting takes a TrQueueMessage rather than a message id, so a message must first be
        /// fetched with one of the get methods below before it can be removed.
        /// </summary>
        Task DeleteQueueMessageAsync(string queue, TrQueueMessage message);
        /// <summary>
        /// A null visibilityTimeout leaves the timeout choice to the implementing backend; binary
        /// selects whether the message body is read as binary rather than text.
        /// </summary>
        Task<TrQueueMessage> GetQueueMessageAsync(string queue, bool binary = false, TimeSpan? visibilityTimeout = null);
        /// <summary>
        /// The count argument sets how many messages are requested in one call, and binary and
        /// visibilityTimeout have the same meaning as in the single-message get.
        /// </summary>
        Task<List<TrQueueMessage>> GetQueueMessagesAsync(string queue, int count, bool binary = false, TimeSpan? visibilityTimeout = null);
        /// <summary>
        /// This changes the visibility timeout of a message already received, so it also needs the
        /// TrQueueMessage returned by a get.
        /// </summary>
        Task UpdateMessageVisibilityAsync(string queue, TrQueueMessage message, TimeSpan visibilityTimeout);
        /// <summary>
        /// Returns the message count for the queue as an int.
        /// </summary>
        Task<int> GetQueueApproximateMessageCountAsync(string queue);
        /// <summary>
        /// Clears the whole queue named by the argument.
        /// </summary>
        Task ClearQueueAsync(string queue);
    }

}
