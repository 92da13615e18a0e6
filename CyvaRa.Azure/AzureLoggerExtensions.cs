/*
 * Counts storage requests per type, action and container in a caller-owned concurrent dictionary
 * and logs each running total.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace CyvaRa.Azure
{
    public static class AzureLoggerExtensions
    {
        public static void LogAzureRequest(this ILogger logger, AzureStorageTypes type, AzureStorageActions action, string container, ConcurrentDictionary<string, double> counters)
        {
            // Blob, Get and "images" give the key "Blob#Get#images".
            string key = $"{type}#{action}#{container}";
            // Adds 1 atomically, starting at 1 for a new key; the returned total includes this
            // request.
            var totalCount = counters.AddOrUpdate(key, 1, (oldKey, oldValue) => oldValue + 1);

            // F0 drops decimals from the double count.
            logger.LogInformation($"{type} {action} {container} total count: {totalCount:F0}");
        }
    }

    public enum AzureStorageTypes
    {
        Blob,
        Queue,
        Table
    }

    public enum AzureStorageActions
    {
        Exists,
        Get,
        GetPartition,
        GetTable,
        Query,
        Update,
        Delete,
        BatchUpdate,
        BatchDelete,
        Initialize,
        Sas
    }
}
