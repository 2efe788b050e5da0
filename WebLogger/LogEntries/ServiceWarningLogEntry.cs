/*
 * Service warning with free-text Data, for example a service that stops responding; category
 * SERVICE, type WARNING.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class ServiceWarningLogEntry : LogEntry, ILogEntry
  {
    public ServiceWarningLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.SERVICE;
      this.EventType = EVENTTYPE.WARNING;
    }

    [DataMember]
    public string Data { get; set; }

  }
}
