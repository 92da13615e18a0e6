// Stand-in for the web service, for local runs and tests: its side of the storage emulator (Azurite): names, SAS tokens, queue messages.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Microsoft.WindowsAzure.Storage.Queue;
using Microsoft.WindowsAzure.Storage.Table;
using Newtonsoft.Json.Linq;

namespace WebStandIn
{
    /// <summary>SasInfo as the client reads it: Account is the endpoints in connection-string form, Token has no leading '?'.</summary>
    public class SasInfo
    {
        public string Account { get; set; }
        public string Name { get; set; }
        public string Token { get; set; }
        public DateTime Expiration { get; set; }
    }

    public class Storage
    {
        private readonly CloudStorageAccount _account;
        private readonly string _endpoints;
        private readonly string _csvContainer;
        private readonly ConcurrentDictionary<string, bool> _created = new ConcurrentDictionary<string, bool>();

        public string GnChunkQueue { get; }
        public string GnLockTable { get; }

        public Storage(IConfiguration config)
        {
            var s = config.GetSection("Storage");
            _endpoints = $"BlobEndpoint={s["BlobEndpoint"]};QueueEndpoint={s["QueueEndpoint"]};TableEndpoint={s["TableEndpoint"]}";
            _account = CloudStorageAccount.Parse(
                $"DefaultEndpointsProtocol=http;AccountName={s["AccountName"]};AccountKey={s["AccountKey"]};{_endpoints}");
            _csvContainer = s["CsvContainer"];
            GnChunkQueue = s["GnChunkQueue"];
            GnLockTable = s["GnLockTable"];
        }

        // Names as the server side's SimQueueDb builds them from the user's guid.
        public static string UserQueue(Guid id) => "wowsim-" + id.ToString("N");
        public static string UserChunkQueue(Guid id) => "wowsim-chunk-" + id.ToString("N");
        public static string UserChunkTable(Guid id) => "Chunku" + id.ToString("N");

        private CloudQueue Queue(string name) => _account.CreateCloudQueueClient().GetQueueReference(name);

        public async Task<SasInfo> QueueSasAsync(string name, DateTime expiration)
        {
            var queue = Queue(name);
            if (!_created.ContainsKey("q:" + name))
            {
                await queue.CreateIfNotExistsAsync();
                _created["q:" + name] = true;
            }
            var token = queue.GetSharedAccessSignature(new SharedAccessQueuePolicy
            {
                Permissions = SharedAccessQueuePermissions.Read | SharedAccessQueuePermissions.Add
                    | SharedAccessQueuePermissions.Update | SharedAccessQueuePermissions.ProcessMessages,
                SharedAccessExpiryTime = expiration
            });
            return new SasInfo { Account = _endpoints, Name = name, Token = token.TrimStart('?'), Expiration = expiration };
        }

        public async Task<SasInfo> TableSasAsync(string name, DateTime expiration)
        {
            var table = _account.CreateCloudTableClient().GetTableReference(name);
            if (!_created.ContainsKey("t:" + name))
            {
                await table.CreateIfNotExistsAsync();
                _created["t:" + name] = true;
            }
            // An account SAS for the table service: Azurite checks a table SAS of a batch request against the batch URL
            // and refuses it, and the client writes chunk rows in batches.
            var token = _account.GetSharedAccessSignature(new SharedAccessAccountPolicy
            {
                Services = SharedAccessAccountServices.Table,
                ResourceTypes = SharedAccessAccountResourceTypes.Container | SharedAccessAccountResourceTypes.Object,
                Permissions = SharedAccessAccountPermissions.Read | SharedAccessAccountPermissions.Add | SharedAccessAccountPermissions.Update
                    | SharedAccessAccountPermissions.Delete | SharedAccessAccountPermissions.List | SharedAccessAccountPermissions.Write,
                SharedAccessExpiryTime = expiration
            });
            return new SasInfo { Account = _endpoints, Name = name, Token = token.TrimStart('?'), Expiration = expiration };
        }

        /// <summary>SAS URL of a new blob for the report's CSV, writable and readable for the given time.</summary>
        public async Task<string> CsvUrlAsync(string reportId, TimeSpan duration)
        {
            var container = _account.CreateCloudBlobClient().GetContainerReference(_csvContainer);
            await container.CreateIfNotExistsAsync();
            var blob = container.GetBlockBlobReference(reportId + ".csv");
            var token = blob.GetSharedAccessSignature(new SharedAccessBlobPolicy
            {
                Permissions = SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Create,
                SharedAccessExpiryTime = DateTime.UtcNow.Add(duration)
            });
            return blob.Uri.AbsoluteUri + token;
        }

        /// <summary>Adds a text message with the SDK's default encoding (EncodeMessage: Base64 of UTF-8 on the wire).</summary>
        public async Task AddMessageAsync(string queueName, string text)
        {
            var queue = Queue(queueName);
            await queue.CreateIfNotExistsAsync();
            await queue.AddMessageAsync(new CloudQueueMessage(text));
        }

        /// <summary>Deletes the queue's messages whose JSON Id is the given id; others show again after a second.</summary>
        public async Task RemoveMessagesAsync(string queueName, string id)
        {
            var queue = Queue(queueName);
            foreach (var message in await queue.GetMessagesAsync(32, TimeSpan.FromSeconds(1), null, null))
            {
                if ((string)JObject.Parse(message.AsString)["Id"] == id)
                {
                    await queue.DeleteMessageAsync(message);
                }
            }
        }

        public async Task ClearQueueAsync(string queueName)
        {
            var queue = Queue(queueName);
            if (await queue.ExistsAsync())
            {
                await queue.ClearAsync();
            }
        }
    }
}
