using System;

namespace WebLogger.LogEntries
{
  /// <summary>
  /// Basic interface for log entries which can be 
  /// polymorphically serialized to JSON and sent to server.
  /// Fields in this interface are serialized as base class
  /// fields
  /// </summary>
  public interface ILogEntry
  {
    /// <summary>
    /// Read-only here, but the LogEntry setters remain public on the concrete types.
    /// </summary>
    string MachineName { get; }
    string ServiceId { get; }
    string ServiceVersion { get; }
    /// <summary>
    /// Settable so each entry constructor can assign its category and type.
    /// </summary>
    LogEntry.EVENTCATEGORY EventCategory { get; set; }
    LogEntry.EVENTTYPE EventType { get; set;}
    DateTime LogTime { get; }
    long SequenceNumber { get; set; }
  }
}
