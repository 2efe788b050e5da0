/*
 * Records a TCP client connecting under an integer ClientId, the same id that disconnect, data and
 * command entries carry.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class TcpClientConnectedLogEntry : LogEntry, ILogEntry
  {
    public TcpClientConnectedLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.TCPSERVER;
      this.EventType = EVENTTYPE.CLIENT_CONNECTED;
    }

    [DataMember]
    public int ClientId { get; set; }

  }
}
