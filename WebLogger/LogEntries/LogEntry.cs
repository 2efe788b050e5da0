/*
 * Shared base for every log entry: its constructor stamps a process-wide sequence number, local
 * time, machine name, configured service id and entry-assembly version, and derived constructors
 * then overwrite category and type.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Runtime.Serialization;

namespace WebLogger.LogEntries
{
  /// <summary>
  /// Base class all entry sources
  /// </summary>
  [DataContract]
  public class LogEntry
  {
    public LogEntry()
    {
      // Taken from LongSequencer so numbers stay unique and rising across threads within one
      // process.
      SequenceNumber = LongSequencer.GetNextSequence();
      LogTime = DateTime.Now;

      //Set machine id, service id, and service version info
      MachineName = Environment.MachineName;
      // Null when the ServiceId app setting is missing.
      ServiceId = ConfigurationManager.AppSettings["ServiceId"];
      Assembly asm = Assembly.GetEntryAssembly();
      // GetEntryAssembly returns null when the code is hosted from unmanaged code, which leaves
      // ServiceVersion null.
      if(asm != null)
      ServiceVersion = asm.GetName().Version.ToString();
    }

    private static long _SequenceNumber = 0;

    #region Public DataMembers
    /// <summary>
    /// Categories of event logging
    /// </summary>
    public enum EVENTCATEGORY
    {
      /// <summary>
      /// The JSON serializer writes these enums as numbers, so inserting or reordering members
      /// changes what the server receives.
      /// </summary>
      USBDEVICE,
      USBDATA,
      TCPSERVER,
      TCPCLIENT,
      SERVICE,
      THIRDPARTY,
      COMMANDPROCESSOR,
    }

    /// <summary>
    /// Event types that can occur within categories above
    /// </summary>
    public enum EVENTTYPE
    {
      DEVICE_CONNECT,
      DEVICE_DISCONNECT,
      DEVICE_IDENTIFIED,
      DATA_IN,
      DATA_OUT,
      CLIENT_CONNECTED,
      CLIENT_DISCONNECTED,
      SERVICE_STARTING,
      SERVICE_STOPPING,
      HEARTBEAT,
      MESSAGE,
      INVALID_DATA,
      UNKNOWN_COMMAND,
      WARNING,
    }

    [DataMember]
    public string MachineName { get; set; }
    [DataMember]
    public string ServiceId { get; set; }
    [DataMember]
    public string ServiceVersion { get; set; }
    [DataMember]
    public long SequenceNumber { get; set; }
    [DataMember]
    public DateTime  LogTime { get; private set; }
    [DataMember]
    public EVENTCATEGORY EventCategory { get; set; }
    [DataMember]
    public EVENTTYPE EventType { get; set; }
    #endregion
  }

}
