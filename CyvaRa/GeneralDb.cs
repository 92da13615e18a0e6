using System.Threading.Tasks;

namespace CyvaRa
{
  /// <summary>
  /// The database that holds the general purpose tables and blobs.
  /// </summary>
  public interface IGeneralDatabase : INoSqlDatabase { }

  /// <summary>
  /// General purpose database. 
  /// Used for some low-rate blob and tables that aren't otherwise tied to a specific service.
  /// </summary>
  public static class GeneralDb
  {
    /// <summary>
    /// BLOB container that holds index keys.
    /// </summary>
    public const string BLOB_KEYRING = "keyring";
    /// <summary>
    /// Table that hold site notifications
    /// </summary>
    public const string TABLE_SITE_NOTIFICATIONS = "SiteNotifications";
    /// <summary>
    /// Table partition for site notifications
    /// </summary>
    public const string PARTITION_SITE_NOTIFICATIONS = "sitenotifications";

    /// <summary>
    /// Initializes all potential GeneralDb tables and containers.
    /// </summary>
    public static async Task InitializeAsync(IGeneralDatabase db)
    {
      // Tables and blob containers are created concurrently; if either fails the awaited task
      // faults, and the other may still have completed.
      await Task.WhenAll(
        db.InitializeTablesAsync(new[] { TABLE_SITE_NOTIFICATIONS }),
        db.InitializeBlobContainersAsync(new[] { BLOB_KEYRING }));
    }
  }
}
