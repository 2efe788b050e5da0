/*
 * Entry for data the command processor rejected: the constructor fixes category and type, and
 * callers add the client and raw data.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class InvalidDataLogEntry : LogEntry, ILogEntry
  {
    public InvalidDataLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.COMMANDPROCESSOR;
      this.EventType = EVENTTYPE.INVALID_DATA;
    }

    [DataMember]
    public int ClientId { get; set; }

    [DataMember]
    public string Data { get; set; }

  }
}
