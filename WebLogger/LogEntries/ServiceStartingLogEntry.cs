/*
 * Marks service start; it carries only the base fields, with category SERVICE and type
 * SERVICE_STARTING.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class ServiceStartingLogEntry : LogEntry, ILogEntry
  {
    public ServiceStartingLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.SERVICE;
      this.EventType = EVENTTYPE.SERVICE_STARTING;
    }

  }
}
