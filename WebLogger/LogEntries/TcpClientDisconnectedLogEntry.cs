/*
 * Records a TCP client disconnecting; DisconnectionState is a free string, which Logger's
 * documentation describes as which end closed the connection.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class TcpClientDisconnectedLogEntry : LogEntry, ILogEntry
  {
    public TcpClientDisconnectedLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.TCPSERVER;
      this.EventType = EVENTTYPE.CLIENT_DISCONNECTED;
    }

    [DataMember]
    public int ClientId { get; set; }
    [DataMember]
    public string DisconnectionState { get; set; }

  }
}
