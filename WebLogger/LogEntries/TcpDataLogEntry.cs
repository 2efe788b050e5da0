/*
 * Records TCP traffic for one client; the direction lives only in EventType, as DATA_IN or
 * DATA_OUT.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class TcpDataLogEntry : LogEntry, ILogEntry
  {
    public TcpDataLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.TCPSERVER;
      this.EventType = EVENTTYPE.DATA_OUT;
    }
    /// <summary>
    /// new TcpDataLogEntry() binds to the parameterless constructor, so DATA_IN needs an explicit
    /// true, as LogTcpDataReceived passes.
    /// </summary>
    public TcpDataLogEntry(bool Received = false)
    {
      this.EventCategory = EVENTCATEGORY.TCPSERVER;
      if (Received)
        this.EventType = EVENTTYPE.DATA_IN;
      else
        this.EventType = EVENTTYPE.DATA_OUT;
    }

    [DataMember]
    public int ClientId { get; set; }

    [DataMember]
    public string Data { get; set; }

  }
}
