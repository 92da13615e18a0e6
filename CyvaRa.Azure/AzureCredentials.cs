using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Auth;

namespace CyvaRa.Azure
{
    /// <summary>
    /// The storage account and the credentials used to reach its blobs, queues and tables.
    /// </summary>
    public class AzureCredentials
    {
        public CloudStorageAccount Account { get; private set; }

        /// <summary>
        /// A full storage connection string, e.g. with an account key or UseDevelopmentStorage=true.
        /// </summary>
        public AzureCredentials(string connectionString)
        {
            Account = CloudStorageAccount.Parse(connectionString);
        }

        /// <summary>
        /// A shared-access token for an account. The account is either an account name (endpoints
        /// https://{account}.{service}.core.windows.net) or, when it contains '=', a connection
        /// string naming the endpoints, e.g. one for a local emulator; its own credentials are
        /// replaced by the token.
        /// </summary>
        public AzureCredentials(string account, string sasToken)
        {
            var credentials = new StorageCredentials(sasToken);
            if (account.Contains("="))
            {
                var endpoints = CloudStorageAccount.Parse(account);
                Account = new CloudStorageAccount(credentials, endpoints.BlobStorageUri, endpoints.QueueStorageUri,
                    endpoints.TableStorageUri, endpoints.FileStorageUri);
            }
            else
            {
                Account = new CloudStorageAccount(credentials, account, null, true);
            }
        }
    }
}
