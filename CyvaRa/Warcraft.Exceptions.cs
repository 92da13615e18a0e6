/*
 * Defines an empty marker interface and exception types that extend standard .NET exceptions while
 * also carrying that marker. A handler can test for the marker to tell expected failures from
 * other errors, and can still catch most of these by their usual base type, such as
 * FormatException or InvalidOperationException. DbRecordExistsException carries the same marker.
 */
using System;

namespace CyvaRa
{
  /// <summary>
  /// Marks an exception that is expected in normal use and is not reported as an error.
  /// </summary>
  public interface INonCriticalException { }

  /// <summary>
  /// Non-critical format exception.
  /// </summary>
  public class ChillFormatException : FormatException, INonCriticalException
  {
    /// <summary>
    /// Each constructor passes its arguments unchanged to the matching base constructor.
    /// </summary>
    public ChillFormatException() { }
    public ChillFormatException(string message) : base(message) {}
    public ChillFormatException(string message, Exception inner) : base(message, inner) { }
  }
  /// <summary>
  /// Non-critical argument exception.
  /// </summary>
  public class ChillArgumentException : ArgumentException, INonCriticalException
  {
    public ChillArgumentException() { }
    public ChillArgumentException(string message) : base(message) {}
    public ChillArgumentException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// The message comes first and the parameter name second, as in ArgumentException.
    /// </summary>
    public ChillArgumentException(string message, string paramName) : base(message, paramName) { }
    public ChillArgumentException(string message, string paramName, Exception inner) : base(message, paramName, inner) { }
  }
  /// <summary>
  /// Non-critical argument null exception.
  /// </summary>
  public class ChillArgumentNullException : ArgumentNullException, INonCriticalException
  {
    public ChillArgumentNullException() { }
    /// <summary>
    /// The single string goes to ArgumentNullException as the parameter name, not as the message.
    /// </summary>
    public ChillArgumentNullException(string paramName) : base(paramName) {}
    public ChillArgumentNullException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// The parameter name comes first here, the reverse of the two-string ChillArgumentException
    /// constructor.
    /// </summary>
    public ChillArgumentNullException(string paramName, string message) : base(paramName, message) { }
  }
  /// <summary>
  /// Non-critical not implemented exception.
  /// </summary>
  public class ChillNotImplementedException : NotImplementedException, INonCriticalException
  {
    public ChillNotImplementedException() { }
    public ChillNotImplementedException(string message) : base(message) {}
    public ChillNotImplementedException(string message, Exception inner) : base(message, inner) { }
  }
  /// <summary>
  /// Non-critical invalid operation exception.
  /// </summary>
  public class ChillInvalidOperationException : InvalidOperationException, INonCriticalException
  {
    public ChillInvalidOperationException() { }
    public ChillInvalidOperationException(string message) : base(message) {}
    public ChillInvalidOperationException(string message, Exception inner) : base(message, inner) { }
  }
  /// <summary>
  /// Non-critical timeout exception.
  /// </summary>
  public class ChillTimeoutException : Exception, INonCriticalException
  {
    /// <summary>
    /// This type derives from Exception rather than TimeoutException, so a catch of
    /// TimeoutException does not catch it; only its own type, Exception or the marker matches.
    /// </summary>
    public ChillTimeoutException() { }
    public ChillTimeoutException(string message) : base(message) {}
    public ChillTimeoutException(string message, Exception inner) : base(message, inner) { }
  }
  /// <summary>
  /// Non-critical warning exception.
  /// </summary>
  public class ChillWarningException : Exception, INonCriticalException
  {
    /// <summary>
    /// Like the timeout type, this has no more specific framework base than Exception.
    /// </summary>
    public ChillWarningException() { }
    public ChillWarningException(string message) : base(message) {}
    public ChillWarningException(string message, Exception inner) : base(message, inner) { }
  }
}
