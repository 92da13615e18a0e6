/*
 * Tracks a user's live clients as rows in one NoSQL table partition, one row per client id, keyed
 * by the lower-cased, escaped username. ConnectAsync writes a row with a new id. ReconnectAsync
 * rewrites that row with the current time and the client's runtime digests, then calls
 * IsConnectedAsync. IsConnectedAsync reads the whole partition, counts rows pinged within the last
 * 70 seconds, deletes the stale rest and reports the median of each key's merged digests.
 * UpdateGloNetStateAsync refreshes or removes a client row, prunes stale rows the same way, and
 * adds seconds and iterations to a separate stats table under the same partition and row key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace CyvaRa.Wow.Data
{
    public class ClientIdentifier
    {
        /// <summary>
        /// Rows whose last ping is older than this plus a 10-second grace period, 70 seconds in
        /// all, count as stale.
        /// </summary>
        public const int PING_SEC = 60;

        public string Id { get; set; }

        public DateTime LastPing { get; set; }

        /// <summary>
        /// Runtime digests keyed per simulation; ReconnectAsync stores only digests whose
        /// compression factor is 100.
        /// </summary>
        public Dictionary<string, QDigest> MsPerSimulation { get; set; }

        public class ConnectionState
        {
            public int ClientCount { get; set; }

            public Dictionary<string, int> RuntimeMs { get; set; }
        }

        public static async Task<ConnectionState> IsConnectedAsync(
            string username,
            string tableName,
            INoSqlDatabase db)
        {
            var partitionKey = PartitionKey(username);
            // Reads every client row stored under the user's partition.
            var existing = await db.GetPartitionAsync<ClientIdentifier>(tableName, partitionKey, int.MaxValue);
            var closedIds = new List<ClientIdentifier>();
            var result = new ConnectionState();
            var aggMap = new Dictionary<string, QDigest>();
            // The cutoff is now minus 70 seconds: at 12:00:00 UTC, a row last pinged at 11:58:49
            // is stale and one pinged at 11:58:51 is live.
            var staleTimeUtc = DateTime.UtcNow.AddSeconds((PING_SEC * -1) - 10);
            foreach (var item in existing)
            {
                // Digests are merged from every row, stale ones included, because staleness is
                // only checked afterwards.
                if (item.MsPerSimulation != null)
                {
                    foreach (var pair in item.MsPerSimulation)
                    {
                        // Digests with compression factor 0 are skipped. The first digest seen for
                        // a key is kept, and a later one is merged only when its compression
                        // factor matches; otherwise it is ignored.
                        if (pair.Value.CompressionFactor != 0)
                        {
                            if (!aggMap.TryGetValue(pair.Key, out var current))
                            {
                                aggMap[pair.Key] = pair.Value;
                            }
                            else if (current.CompressionFactor == pair.Value.CompressionFactor)
                            {
                                aggMap[pair.Key] = QDigest.unionOf(current, pair.Value);
                            }
                        }
                    }
                }

                // A row pinged at exactly the cutoff still counts as live, because only strictly
                // older rows are collected.
                if (item.LastPing < staleTimeUtc)
                {
                    closedIds.Add(item);
                }
                else
                {
                    result.ClientCount++;
                }
            }

            result.RuntimeMs = new Dictionary<string, int>();
            foreach (var pair in aggMap)
            {
                if (pair.Value.CompressionFactor != 0)
                {
                    try
                    {
                        // The result is the median (quantile 0.5) of the merged digest, truncated
                        // to an int; if the digest throws, that key is left out of the result.
                        result.RuntimeMs[pair.Key] = (int)pair.Value.getQuantile(0.5);
                    }
                    catch
                    {
                    }
                }
            }

            if (closedIds.Count > 0)
            {
                // Stale rows are deleted in one batch by their ids, but only after the whole
                // partition has been scanned and counted.
                await db.BatchDeleteRowsAsync(tableName, partitionKey, closedIds.Select(x => x.Id));
            }

            return result;
        }

        public static async Task<ClientIdentifier> ConnectAsync(
            string username,
            string tableName,
            INoSqlDatabase db)
        {
            var newId = new ClientIdentifier
            {
                Id = Guid.NewGuid().ToString("N").ToLower(),
                LastPing = DateTime.UtcNow,
            };
            await db.UpdateRowAsync(tableName, PartitionKey(username), newId.Id, newId);
            return newId;
        }

        public static async Task<ConnectionState> ReconnectAsync(
            string username,
            string clientId,
            Dictionary<string, QDigest> clientRuntimeMs,
            string tableName,
            INoSqlDatabase db)
        {
            // A null map is treated as empty. Only digests with compression factor 100 are kept,
            // so the unions in IsConnectedAsync combine matching digests.
            var runtimeDigests = (clientRuntimeMs ?? new Dictionary<string, QDigest>())
                .Where(x => x.Value.CompressionFactor == 100)
                .ToDictionary(x => x.Key, x => x.Value);
            var clientIdModel = new ClientIdentifier
            {
                Id = clientId,
                LastPing = DateTime.UtcNow,
                MsPerSimulation = runtimeDigests,
            };

            // The ping is written before the partition is read, so this client counts as live in
            // the returned state.
            await db.UpdateRowAsync(tableName, PartitionKey(username), clientIdModel.Id, clientIdModel);
            return await IsConnectedAsync(username, tableName, db);
        }

        public static Task DisconnectAsync(
            string username,
            string clientId,
            string tableName,
            INoSqlDatabase db)
        {
            return db.DeleteRowAsync(tableName, PartitionKey(username), clientId);
        }

        public class GloNetStats
        {
            public double Seconds { get; set; }

            public double Iterations { get; set; }
        }

        public static async Task UpdateGloNetStateAsync(
            string username,
            string clientId,
            bool isConnected,
            double sec,
            double iterations,
            string tableName,
            string statsTableName,
            INoSqlDatabase db)
        {
            // Started without being awaited so it runs alongside the row update and pruning; it is
            // awaited at the end so its errors still surface.
            var statsTask = UpdateGloNetStatsAsync(
                username, clientId, sec, iterations, statsTableName, db);
            var partitionKey = PartitionKey(username);
            if (isConnected)
            {
                var model = new ClientIdentifier
                {
                    Id = clientId,
                    LastPing = DateTime.UtcNow,
                };
                await db.UpdateRowAsync(tableName, partitionKey, clientId, model);
            }
            else
            {
                await db.DeleteRowAsync(tableName, partitionKey, clientId);
            }

            var closedIds = new List<ClientIdentifier>();
            // Uses the same 70-second cutoff as IsConnectedAsync, but digests are neither read nor
            // merged here.
            var staleTimeUtc = DateTime.UtcNow.AddSeconds((PING_SEC * -1) - 10);
            var existing = await db.GetPartitionAsync<ClientIdentifier>(tableName, partitionKey, int.MaxValue);
            foreach (var item in existing)
            {
                if (item.LastPing < staleTimeUtc)
                {
                    closedIds.Add(item);
                }
            }

            if (closedIds.Count > 0)
            {
                await db.BatchDeleteRowsAsync(tableName, partitionKey, closedIds.Select(x => x.Id));
            }

            await statsTask;
        }

        private static async Task UpdateGloNetStatsAsync(
            string username,
            string clientId,
            double sec,
            double iterations,
            string tableName,
            INoSqlDatabase db)
        {
            // Nothing is written when both amounts are zero or negative. If only one is positive,
            // the other is still added, even if it is negative.
            if (sec <= 0 && iterations <= 0)
            {
                return;
            }

            var current = await db.GetRowAsync<GloNetStats>(
                tableName, PartitionKey(username), clientId);
            // A missing stats row starts from zero: stored values of 30 s and 5 iterations, plus
            // 10 s and 2, give 40 s and 7.
            var model = current ?? new GloNetStats();
            model.Seconds += sec;
            model.Iterations += iterations;
            await db.UpdateRowAsync(tableName, PartitionKey(username), clientId, model);
        }

        public static string PartitionKey(string username)
        {
            // Lower-casing first makes usernames that differ only in case share one partition.
            return Utility.EscapeIfNecessary(username.ToLower());
        }
    }
}
