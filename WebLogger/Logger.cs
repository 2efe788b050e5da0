using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using WebLogger.LogEntries;

namespace WebLogger
{
  /// <summary>
  /// The Logger class is the interface for Clients using this logging API.
  /// Use the individual public LogXXXXX methods to record events.
  /// </summary>
  public class Logger
  {
    /// <summary>
    /// Record the Service starting
    /// </summary>
    public void LogServiceStarting()
    {
      ServiceStartingLogEntry entry = new ServiceStartingLogEntry();
      // Returns before the entry is sent; delivery happens on a background task.
      LogToServer(entry);
    }

    /// <summary>
    /// Record the Service stopping
    /// </summary>
    public void LogServiceStopping()
    {
      ServiceStoppingLogEntry entry = new ServiceStoppingLogEntry();
      // Sent before returning: the process may end as soon as the service stops, which would cut
      // off a send on a background task.
      LogToServerTask(entry);
    }

    /// <summary>
    /// Record a service Warning event (i.e. to capture if a service is not responding)
    /// </summary>
    /// <param name="Data">detailed information to log</param>
    public void LogServiceWarning(string Data)
    {
      ServiceWarningLogEntry entry = new ServiceWarningLogEntry();
      // A null Data is serialized as a JSON null rather than rejected.
      entry.Data = Data;

      LogToServer(entry);
    }

    /// <summary>
    /// Record a USB device connection event (not identified yet)
    /// </summary>
    /// <param name="DeviceId">Device Id in form USB\\VID_xxxx+PID_xxxx\\NNNNNNNNNNNNNNN where xxxx=USB Vendor code</param>
    /// <param name="PortName">Serial port to which device is connected</param>
    /// <param name="FoundByPolling">True if device was found by polling, false if by change poll</param>
    public void LogDeviceConnected(string DeviceId, string PortName, bool FoundByPolling)
    {
      UsbDeviceConnectLogEntry entry = new UsbDeviceConnectLogEntry();
      entry.DeviceId = DeviceId;
      entry.PortName = PortName;
      entry.FoundByPolling = FoundByPolling;

      LogToServer(entry);
    }

    /// <summary>
    /// Record a USB device disconnection event
    /// </summary>
    /// <param name="DeviceId">Device Id in form USB\\VID_xxxx+PID_xxxx\\NNNNNNNNNNNNNNN where xxxx=USB Vendor code</param>
    /// <param name="PortName">Serial port to which device is connected</param>
    public void LogDeviceDisconnected(string DeviceId, string PortName)
    {
      UsbDeviceDisconnectLogEntry entry = new UsbDeviceDisconnectLogEntry();

      entry.DeviceId = DeviceId;
      entry.PortName = PortName;

      LogToServer(entry);
    }

    /// <summary>
    /// Record a USB device identification event (after identifying as IDentiflex or BarDot)
    /// </summary>
    /// <param name="DeviceId">Device Id in form USB\\VID_xxxx+PID_xxxx\\NNNNNNNNNNNNNNN where xxxx=USB Vendor code</param>
    /// <param name="PortName">Serial port to which device is connected</param>
    /// <param name="FirmwareVersion">Version string of device's firmware</param>
    /// <param name="IDentifierCode">This is either BARDOT or IDENTIFLEX for BarDot or IDentiflex devices respectively</param>
    public void LogDeviceIdentified(string DeviceId, string PortName, string FirmwareVersion, string IDentifierCode)
    {
      UsbDeviceIdentifiedLogEntry entry = new UsbDeviceIdentifiedLogEntry();
      entry.DeviceId = DeviceId;
      entry.PortName = PortName;
      entry.FirmwareVersion = FirmwareVersion;
      entry.IDentifierCode = IDentifierCode;

      LogToServer(entry);
    }

    /// <summary>
    /// Record info about data recieved from a specific BarDot or IDentiflex device
    /// </summary>
    /// <param name="DeviceId">Device Id in form USB\\VID_xxxx+PID_xxxx\\NNNNNNNNNNNNNNN where xxxx=USB Vendor code</param>
    /// <param name="PortName">Serial port to which device is connected</param>
    /// <param name="FirmwareVersion">Version string of device's firmware</param>
    /// <param name="IDentifierCode">This is either BARDOT or IDENTIFLEX for BarDot or IDentiflex devices respectively</param>
    public void LogUsbDeviceDataReceived(string DeviceId, string PortName, string FirmwareVersion, string IDentifierCode, string Data)
    {
      UsbDataLogEntry entry = new UsbDataLogEntry();
      entry.DeviceId = DeviceId;
      entry.PortName = PortName;
      entry.FirmwareVersion = FirmwareVersion;
      entry.IDentifierCode = IDentifierCode;
      entry.Data = Data;

      LogToServer(entry);
    }

    /// <summary>
    /// Record a TCP client connection event
    /// </summary>
    /// <param name="ClientID">An ID number identifying the TCP Client</param>
    public void LogTcpClientConnected(int ClientID)
    {
      TcpClientConnectedLogEntry entry = new TcpClientConnectedLogEntry();

      entry.ClientId = ClientID;

      LogToServer(entry);
    }

    /// <summary>
    /// Record a TCP client disconnection event
    /// </summary>
    /// <param name="ClientID">An ID number identifying the TCP Client</param>
    /// <param name="DisconnectionState">Which end disconnected</param>
    public void LogTcpClientDisconnected(int ClientID, string DisconnectionState)
    {
      TcpClientDisconnectedLogEntry entry = new TcpClientDisconnectedLogEntry();

      entry.ClientId = ClientID;
      entry.DisconnectionState = DisconnectionState;

      LogToServer(entry);
    }

    public void LogTcpDataReceived(int ClientID, string Data)
    {
      // Passing true selects the DATA_IN event type; the parameterless constructor gives DATA_OUT.
      TcpDataLogEntry entry = new TcpDataLogEntry(true);

      entry.ClientId = ClientID;
      entry.Data = Data;

      LogToServer(entry);
    }

    /// <summary>
    /// Record data sent to a TCP client (i.e. response to a request for id data)
    /// </summary>
    /// <param name="ClientID">An ID number identifying the TCP Client</param>
    /// <param name="Data">Data to be recorded</param>
    public void LogTcpDataSent(int ClientID, string Data)
    {
      // The parameterless constructor gives DATA_OUT, marking data sent to the client.
      TcpDataLogEntry entry = new TcpDataLogEntry();

      entry.ClientId = ClientID;
      entry.Data = Data;

      LogToServer(entry);
    }

    public void LogCommandProcessorInvalidDataReceived(int ClientID, string Data)
    {
      InvalidDataLogEntry entry = new InvalidDataLogEntry();

      entry.ClientId = ClientID;
      entry.Data = Data;
      LogToServer(entry);
    }


    public void LogCommandProcessorUnknownCommandReceived(int ClientID, string Data)
    {
      UnknownCommandLogEntry entry = new UnknownCommandLogEntry();

      entry.ClientId = ClientID;
      entry.Data = Data;

      LogToServer(entry);
    }

    public void LogThirdPartyMessage(int ClientID, string Message)
    {
      ThirdPartyMessageLogEntry entry = new ThirdPartyMessageLogEntry();

      entry.ClientId = ClientID;
      entry.Message = Message;

      LogToServer(entry);
    }

    public void LogHeartbeat(int ConnectedIDentifierCount, int ConnectedTcpClientCount)
    {
      ServiceHeartbeatLogEntry entry = new ServiceHeartbeatLogEntry();

      entry.ConnectedIDentifierCount = ConnectedIDentifierCount;
      entry.ConnectedTcpClientCount = ConnectedTcpClientCount;

      LogToServer(entry);
    }

    /// <summary>
    /// Records a log entry to a Logging server
    /// </summary>
    /// <param name="entry">The entry to be logged</param>
    private void LogToServer(ILogEntry entry)
    {
      //Serialize the object, and then send to logging server through a task
      //so as not to delay the caller
      Task tsk = new Task(() => LogToServerTask(entry));
      // Start() queues the work on the thread pool and returns at once, so the caller never waits
      // on the network; nothing awaits or observes the task.
      tsk.Start();
    }

    /// <summary>
    /// This local method wraps the log serialization and send to server as a task
    /// </summary>
    /// <param name="entry"></param>
    private void LogToServerTask(ILogEntry entry)
    {
      // This runs on a pool thread, so entries can reach the server out of order; SequenceNumber,
      // set at construction, keeps the call order.
      Debug.WriteLine("Logging entry Category:{0}, Type:{1}", entry.EventCategory, entry.EventType);
      try
      {
        //Serialize the entry object to Json
        Type t = entry.GetType();

        //Determine the WebService Operation Name
        string[] tn_parts = t.ToString().Split('.');
        // The operation name is the entry's short type name, e.g.
        // WebLogger.LogEntries.TcpDataLogEntry gives /LogEntry/TcpDataLogEntry, so renaming an
        // entry class changes its endpoint.
        string operationName = tn_parts.Last();

        //Serialize the object
        DataContractJsonSerializer js = new DataContractJsonSerializer(t);
        // The host comes from the LogServer app setting, logserver.example when it is absent; the
        // scheme is fixed.
        string targetUri = String.Format("http://{0}/LogEntry/{1}", ConfigurationManager.AppSettings["LogServer"] ?? "logserver.example", operationName);

        //Write the serialized data to a stream
        System.IO.MemoryStream stream1 = new System.IO.MemoryStream();
        js.WriteObject(stream1, entry);

        //Copy the data to a streamreader so we can convert it to a string and upload it.
        System.IO.StreamReader sr = new System.IO.StreamReader(stream1);
        // WriteObject leaves the position at the end of the stream; without this rewind ReadToEnd
        // would return an empty string.
        stream1.Position = 0;
        string json = sr.ReadToEnd();
        sr.Close();
        stream1.Dispose();

        //Upload the content to the specified URI on the Logging Interface WebService
        using (System.Net.WebClient client = new System.Net.WebClient())
        {
          //Tell the server the content being sent is UTF-8 encoded JSon   
          client.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
          // and encode it so; WebClient would otherwise use the system's default code page.
          client.Encoding = System.Text.Encoding.UTF8;
          //Write the bytes
          string s = client.UploadString(targetUri, json);
          // The server's response body goes only to debug output; it is not checked.
          Debug.WriteLine(s);

        }
      }
      catch (Exception e)
      {
        // Every failure, including serialization and network errors, is swallowed so a logging
        // fault never reaches the caller; the entry is then lost.
        Debug.WriteLine("Error sending entry to server: " + e.Message);
      }
    }

  }
}
