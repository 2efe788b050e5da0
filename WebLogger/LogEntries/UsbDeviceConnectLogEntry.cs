/*
 * Records a USB device appearing on a port before it is identified; FoundByPolling is true when a
 * polling pass found it.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class UsbDeviceConnectLogEntry : LogEntry, ILogEntry
  {
    public UsbDeviceConnectLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.USBDEVICE;
      this.EventType = EVENTTYPE.DEVICE_CONNECT;
    }

    [DataMember]
    public string DeviceId { get; set; }
    [DataMember]
    public string PortName { get; set; }
    [DataMember]
    public bool FoundByPolling { get; set; }
  }
}
