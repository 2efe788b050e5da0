/*
 * Records a USB device removal with only DeviceId and PortName, the same identifying fields a
 * connect entry carries.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class UsbDeviceDisconnectLogEntry : LogEntry, ILogEntry
  {
    public UsbDeviceDisconnectLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.USBDEVICE;
      this.EventType = EVENTTYPE.DEVICE_DISCONNECT;
    }

    [DataMember]
    public string DeviceId { get; set; }
    [DataMember]
    public string PortName { get; set; }
  }
}
