/*
 * Records data read from a USB device, repeating the device's id, port, firmware and identifier
 * code so each entry is self-contained.
 */
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class UsbDataLogEntry : LogEntry, ILogEntry
  {
    public UsbDataLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.USBDATA;
      // Always DATA_IN: this entry only covers data received from a device.
      this.EventType = EVENTTYPE.DATA_IN;
    }

    [DataMember]
    public string DeviceId { get; set; }
    [DataMember]
    public string PortName { get; set; }
    [DataMember(IsRequired = false)]
    //Version info for connected device
    public string FirmwareVersion { get; set; }
    [DataMember(IsRequired = false)]
    //IDentiflex, BarDot, 
    public string IDentifierCode { get; set; }
    [DataMember]
    public string Data { get; set; }
  }
}
