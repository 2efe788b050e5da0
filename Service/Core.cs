/*
 * Builds the service's parts once and then links them through their events. Device data is logged
 * and passed to the TCP server. TCP input is logged and handed to the command processor. The
 * processor's set-code requests go back to the device manager. Device connect, disconnect and
 * identify events also notify pipe clients through Communication.DeviceChanged. The constructor's
 * order matters: the logger is used by every handler and the heartbeat, and the heartbeat reads
 * both the device manager and the TCP server, so it has to be set up last.
 */
using IPC.TCP;
using IPC.TCP.Events;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Timers;
using WebLogger;
using Service.ServiceIPC.WCF;
using CommandProcessor;
using CollectingIDentifier;
using CollectingIDentifier.Events;
using CommandProcessor.Events;


namespace Service
{
    class Core
    {
#region Fields
        private Service.ServiceIPC.WCF.WCFProvider _WCFProvider;
        private CollectingIDentifier.Manager _CIDmanager;
        private Processor _CommandProcessor;
        private Server _TCPServer;
        private Logger _WebLogger;
        private Timer _HeartbeatTimer;
        /// <summary>
        /// True only from SetupHeartbeat until the first SendHeartbeat returns, so the startup
        /// check runs once.
        /// </summary>
        private bool _FirstHeartbeat = false;
#endregion

#region Public Methods
        public Core()
        {
            // Created first because the start is logged a few lines down, and every handler wired
            // later writes through it.
            SetupWebLogger();
            SetupServiceId();
            _WebLogger.LogServiceStarting();
            SetupWCFProvider();
            SetupCollectingIDentifierManager();
            SetupCommandProcessor();
            SetupTCPServer();
            SetupHeartbeat();
        }

        public void LogServiceStopping()
        {
            _WebLogger.LogServiceStopping();
        }
#endregion

#region Private Methods
        private void SetupServiceId()
        {
            // If ServiceId is missing or empty, a new GUID is saved into the executable's config
            // file, so later starts reuse the same id. RefreshSection drops the cached appSettings
            // so reads in this process see the new value without a restart.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["ServiceId"]))
            {
                string id = Guid.NewGuid().ToString();
                var cfg = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                cfg.AppSettings.Settings.Add(new KeyValueConfigurationElement("ServiceId", id));
                cfg.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        private void SetupHeartbeat()
        {
            _FirstHeartbeat = true;
            _HeartbeatTimer = new Timer(60000);
            _HeartbeatTimer.Elapsed += HeartbeatTimer_Elapsed;
            // The first heartbeat is sent synchronously before the timer starts. It reports the
            // counts right after setup and is the one that carries the startup check; after it,
            // the timer fires every 60000 ms.
            SendHeartbeat();
            _HeartbeatTimer.Start();
        }

        private void SetupWCFProvider()
        {
            // The provider opens its pipe host in its constructor; it is kept in _WCFProvider, so
            // the host can be closed.
            _WCFProvider = new Service.ServiceIPC.WCF.WCFProvider();
        }

        private void SetupCollectingIDentifierManager()
        {
            _CIDmanager = CollectingIDentifier.Manager.SingleInstance;
            _CIDmanager.DeviceConnected += CIDmanager_DeviceConnected;
            _CIDmanager.DeviceDisconnected += CIDmanager_DeviceDisconnected;
            _CIDmanager.DeviceIdentified += CIDmanager_DeviceIdentified;
            _CIDmanager.DataReceived += CIDmanager_DataReceived;
        }

        private void SetupWebLogger()
        {
            _WebLogger = new Logger();
        }

        private void SetupCommandProcessor()
        {
            _CommandProcessor = new Processor();
            _CommandProcessor.LogMessage += CommandProcessor_LogMessage;
            _CommandProcessor.SetIDentifierCode += _CommandProcessor_SetIDentifierCode;
            _CommandProcessor.UnknownCommand += CommandProcessor_UnknownCommand;
            _CommandProcessor.InvalidData += CommandProcessor_InvalidData;
        }

        private void SetupTCPServer()
        {
            string appsetting = ConfigurationManager.AppSettings.Get("TCPPort");
            int port = 777;
            // TryParse sets port to 0 when it fails, hence the reassignment. A missing setting, ""
            // or "abc" all end up as 777, while "8080" gives 8080.
            if (!Int32.TryParse(appsetting, out port))
            {
                port = 777;
            }
            _TCPServer = new Server(port);
            _TCPServer.ClientConnected += TCPServer_ClientConnected;
            _TCPServer.ClientDisconnected += TCPServer_ClientDisconnected;
            _TCPServer.DataReceived += TCPServer_DataReceived;
            _TCPServer.DataSent += TCPServer_DataSent;
        }

#endregion

#region 3rd-party Manager Event Handlers

        private void CIDmanager_DataReceived(object sender, CollectingIDentifier.Events.DataReceivedEventArgs e)
        {
            _WebLogger.LogUsbDeviceDataReceived(e.CollectingIDentifier.DeviceId, e.CollectingIDentifier.PortName, e.CollectingIDentifier.FirmwareVersion, e.CollectingIDentifier.IDentifierCode, e.Data);
            _TCPServer.SendData(0, e.Data);
        }

        private void CIDmanager_DeviceIdentified(object sender, DeviceIdentificationEventArgs e)
        {
            _WebLogger.LogDeviceIdentified(e.CollectingIDentifier.DeviceId, e.CollectingIDentifier.PortName, e.CollectingIDentifier.FirmwareVersion, e.CollectingIDentifier.IDentifierCode);
            // Subscribed GUI clients refresh their device list.
            IPC.WCF.Communication.DeviceChanged();
        }

        private void CIDmanager_DeviceConnected(object sender, DeviceConnectionEventArgs e)
        {
            _WebLogger.LogDeviceConnected(e.CollectingIDentifier.DeviceId, e.CollectingIDentifier.PortName, e.FoundByPolling);
            IPC.WCF.Communication.DeviceChanged();
        }

        private void CIDmanager_DeviceDisconnected(object sender, DeviceConnectionEventArgs e)
        {
            // Disconnect events may arrive without a device object; both log fields then read
            // "unknown" instead of dereferencing null.
            string deviceId = "unknown";
            string portName = "unknown";
            if (e.CollectingIDentifier != null)
            {
                deviceId = e.CollectingIDentifier.DeviceId;
                portName = e.CollectingIDentifier.PortName;
            }
            _WebLogger.LogDeviceDisconnected(deviceId, portName);
            IPC.WCF.Communication.DeviceChanged();
        }
#endregion

#region TCP Server Event Handlers
        private void TCPServer_DataSent(object sender, DataEventArgs e)
        {
            _WebLogger.LogTcpDataSent(e.Client.ClientID, e.Data);
        }

        private void TCPServer_DataReceived(object sender, DataEventArgs e)
        {
            _WebLogger.LogTcpDataReceived(e.Client.ClientID, e.Data);
            // The processor reports its outcome through the LogMessage, SetIDentifierCode,
            // UnknownCommand and InvalidData events handled below.
            _CommandProcessor.Process(e.Client.ClientID, e.Data);
        }

        private void TCPServer_ClientDisconnected(object sender, IPC.TCP.Events.ClientConnectionEventArgs e)
        {
            _WebLogger.LogTcpClientDisconnected(e.Client.ClientID, e.DisconnectionState.ToString());
        }

        private void TCPServer_ClientConnected(object sender, IPC.TCP.Events.ClientConnectionEventArgs e)
        {
            _WebLogger.LogTcpClientConnected(e.Client.ClientID);
        }
#endregion

#region CommandProcessor Event Handlers
        private void CommandProcessor_LogMessage(object sender, LogMessageEventArgs e)
        {
            _WebLogger.LogThirdPartyMessage(e.ClientID, e.Message);
        }

        private void _CommandProcessor_SetIDentifierCode(object sender, SetIDentifierCodeEventArgs e)
        {
            // The code is applied to the device on the named port first; only then is the request
            // logged under the sending client's id.
            _CIDmanager.SetIDentifierCode(e.PortName, e.Code);
            _WebLogger.LogThirdPartyMessage(e.ClientID, string.Format("SETIDENTIFIERCODE {0} : {1}", e.PortName, e.Code));
        }

        private void CommandProcessor_InvalidData(object sender, CommandProcessor.Events.InvalidDataEventArgs e)
        {
            _WebLogger.LogCommandProcessorInvalidDataReceived(e.ClientID, e.Data);
        }

        private void CommandProcessor_UnknownCommand(object sender, CommandProcessor.Events.UnknownCommandEventArgs e)
        {
            _WebLogger.LogCommandProcessorUnknownCommandReceived(e.ClientID, e.Data);
        } 
#endregion

#region Private: Timer Functions

        private void HeartbeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread every 60000 ms, separate from the device and TCP event
            // threads.
            SendHeartbeat();
        }

        private void SendHeartbeat()
        {
            int connectedIDsCount = _CIDmanager.ConnectedIDentifierCount;
            int connectedClientsCount = _TCPServer.ConnectedClientCount;
            Debug.WriteLine("ConnectedIDentifierCount: {0}, ConnectedClientCount: {1}", connectedIDsCount, connectedClientsCount);
            _WebLogger.LogHeartbeat(connectedIDsCount, connectedClientsCount);
            // The warning is considered only on the first heartbeat. A start with 0 connected
            // devices logs it once; 0 devices at a later heartbeat shows only in the logged
            // counts.
            if (_FirstHeartbeat)
            {
                _FirstHeartbeat = false;
                if (connectedIDsCount == 0)
                {
                    _WebLogger.LogServiceWarning("NO IDENTIFIERS AT STARTUP");
                }
            }
        } 
#endregion

    }
}
