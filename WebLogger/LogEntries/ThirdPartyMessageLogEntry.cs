/*
 * Carries a message attributed to a third party for a given client; category THIRDPARTY, type
 * MESSAGE, with the text in Message rather than Data.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class ThirdPartyMessageLogEntry : LogEntry, ILogEntry
  {

    public ThirdPartyMessageLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.THIRDPARTY;
      this.EventType = EVENTTYPE.MESSAGE;
    }

    [DataMember]
    public int ClientId { get; set; }
    [DataMember]
    public string Message { get; set; }
  }
}
