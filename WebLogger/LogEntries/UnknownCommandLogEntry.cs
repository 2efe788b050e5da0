/*
 * Records a command the processor did not recognise, with the sending client and its raw text; it
 * mirrors InvalidDataLogEntry apart from EventType.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class UnknownCommandLogEntry : LogEntry, ILogEntry
  {
    public UnknownCommandLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.COMMANDPROCESSOR;
      this.EventType = EVENTTYPE.UNKNOWN_COMMAND;
    }

    [DataMember]
    public int ClientId { get; set; }

    [DataMember]
    public string Data { get; set; }

  }
}
