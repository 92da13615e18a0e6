using System;

namespace CyvaRa
{
  /// <summary>
  /// Identifies a save exception caused by a matching record in DB
  /// that has a different timestamp than the item being saved.
  /// Mostly used to detect duplicate record errors.
  /// </summary>
  public class DbRecordExistsException : Exception, INonCriticalException
  {
    /// <summary>
    /// Implements INonCriticalException so handlers can tell a duplicate record save apart from a
    /// real failure by interface rather than by type.
    /// </summary>
    public DbRecordExistsException() { }
    public DbRecordExistsException(string message) : base(message) { }
    public DbRecordExistsException(string message, Exception inner) : base(message, inner) { }
  }
}
