/*
 * Periodic service heartbeat carrying counts of connected TCP clients and identifier devices; the
 * class name becomes the upload route's last segment.
 */
using System.Runtime.Serialization;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class ServiceHeartbeatLogEntry : LogEntry, ILogEntry
  {
    public ServiceHeartbeatLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.SERVICE;
      this.EventType = EVENTTYPE.HEARTBEAT;
    }

    [DataMember]
    public int ConnectedTcpClientCount { get; set; }
    [DataMember]
    public int ConnectedIDentifierCount { get; set; }

  }
}
