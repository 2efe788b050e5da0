/*
 * Records a USB device after identification, adding its firmware version and identifier code to
 * the device id and port.
 */
using System;
using System.Runtime.Serialization;
using WebLogger.LogEntries;

namespace WebLogger.LogEntries
{
  [DataContract]
  public class UsbDeviceIdentifiedLogEntry : LogEntry, ILogEntry
  {
    public UsbDeviceIdentifiedLogEntry()
    {
      this.EventCategory = EVENTCATEGORY.USBDEVICE;
      this.EventType = EVENTTYPE.DEVICE_IDENTIFIED;
    }

    [DataMember]
    public string DeviceId { get; set; }
    [DataMember]
    public string PortName { get; set; }
    [DataMember]
    //Version info for connected device
    public string FirmwareVersion { get; set; }
    /// <summary>
    /// IDentifierCode is a plain string; per Logger's documentation, callers pass BARDOT or
    /// IDENTIFLEX.
    /// </summary>
    [DataMember]
    //IDentiflex, BarDot, 
    public string IDentifierCode { get; set; }
  }
}
