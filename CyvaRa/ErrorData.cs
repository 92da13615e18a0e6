using System;

namespace CyvaRa
{
  /// <summary>
  /// Information about an error.
  /// </summary>
  public class ErrorData
  {
    /// <summary>
    /// Database RowKey
    /// </summary>
    public string Id { get; set; }
    /// <summary>
    /// Database Timestamp
    /// </summary>
    public DateTime? Date { get; set; }
    /// <summary>
    /// Message of exception if it exists.
    /// </summary>
    public string Message { get; set; }
    /// <summary>
    /// Type of exception if it exists.
    /// </summary>
    public string Type { get; set; }
    /// <summary>
    /// Stack trace of exception if it exists
    /// </summary>
    public string StackTrace { get; set; }
    /// <summary>
    /// Requesting username
    /// </summary>
    public string Username { get; set; }

    public ErrorData()
    {
      // Each new record gets a fresh id and a UTC timestamp, so callers only fill in the exception
      // and user fields.
      Id = TrUtil.NewGuid();
      Date = DateTime.UtcNow;
    }
  }
}
