/*
 * Builds one database object from the connection string at registration time and registers that
 * same instance as a singleton for service type T.
 */
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRa.Azure
{
    public static class AzureServiceCollectionExtensions
    {
        public static void AddAzureNoSqlDatabase<T>(this IServiceCollection services, string connectionString)
            where T : INoSqlDatabase
        {
            var database = new AzureNoSqlDatabase(new AzureCredentials(connectionString));
            services.AddSingleton(typeof(T), database);
        }
    }
}
