/*
 * Marks service stop with only the base fields; Logger sends it synchronously, not on a background
 * task.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class ServiceStoppingLogEntry : LogEntry, ILogEntry
  {
    public ServiceStoppingLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.SERVICE;
      this.EventType = EVENTTYPE.SERVICE_STOPPING;
    }
  }
}
