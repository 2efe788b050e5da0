/*
 * Finds, opens and tracks the serial ports of attached Collecting IDentifier devices and turns
 * their incoming JSON into events. The first read of SingleInstance scans every Plug and Play
 * entity once. It then starts two WMI watchers, for USB controller device creation and deletion,
 * and a 30-second timer that rescans on a task. All of these end in ConnectCollectingIDentifier or
 * DisconnectCollectingIDentifier, which share a static list of open ports under
 * ConnectDeviceLocker. Each opened port feeds SerialPort_DataReceived, which rejoins split
 * packets, raises DataReceived and, on heartbeats, updates the port's firmware and code and raises
 * DeviceIdentified.
 */
using CollectingIDentifier.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Timers;
using DataReceivedEventArgs = CollectingIDentifier.Events.DataReceivedEventArgs;

namespace CollectingIDentifier
{
    public class Manager
    {
        #region Locker Objects
        /// <summary>
        /// Guards the port list and makes connect scans take turns; it is taken by scans,
        /// disconnects, the model snapshot, SetIDentifierCode and Close.
        /// </summary>
        static object ConnectDeviceLocker = new object();
        #endregion

        #region Private Members
        
        /// <summary>
        /// Built on the first read of SingleInstance and then returned on every later read.
        /// </summary>
        private static Manager instance;

        /// <summary>
        /// Created by StartPollingCollectingIDentifiers; each Elapsed tick starts a full rescan on
        /// a new task.
        /// </summary>
        static System.Timers.Timer _PollTimer;
        #endregion

        #region Enumerations
        /// <summary>
        /// Tells DeviceConnectionChange whether a WMI event leads to a connect or a disconnect.
        /// </summary>
        enum DEVICE_CHANGE_EVENT_TYPE { CREATION, DELETION }
        #endregion

        #region Properties
        private static bool _Running { get; set; }

        /// <summary>
        /// Static, so the list is shared by the single instance; it is read and changed under
        /// ConnectDeviceLocker.
        /// </summary>
        private static List<CollectingIDentifierSerialPort> CollectingIDentifiers { get; set; }
        #endregion

        #region Events
        /// <summary>
        /// Raised on whichever thread ran the scan (constructor, WMI watcher or poll task) while
        /// ConnectDeviceLocker is still held.
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> DeviceConnected;
        /// <summary>
        /// Raised for every deletion event that reaches DisconnectCollectingIDentifier, including
        /// removals of unrelated USB devices; the args' port is then null.
        /// </summary>
        public event EventHandler<DeviceConnectionEventArgs> DeviceDisconnected;
        /// <summary>
        /// Raised on the serial event thread when a heartbeat changes a port's firmware or code.
        /// </summary>
        public event EventHandler<DeviceIdentificationEventArgs> DeviceIdentified;
        /// <summary>
        /// Raised with the full rejoined text for every chunk that parses as a PacketWrapper,
        /// before any heartbeat handling.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> DataReceived;
        #endregion

        #region Constructor
        /// <summary>
        /// The list must exist before the first scan adds to it. That scan runs synchronously
        /// before the instance is returned, so no handler can be attached yet, and ports found here
        /// raise DeviceConnected to nobody.
        /// </summary>
        private Manager()
        {
            _Running = true;

            CollectingIDentifiers = new List<CollectingIDentifierSerialPort>();

           // Let's see if a device is already connected
            ConnectCollectingIDentifier();
            // Subscribes to the device's events (connect/disconnect)
            MonitorDeviceChanges();
            // Polls Collecting IDentifier devices (connects missed ones, checks functionality)
            StartPollingCollectingIDentifiers();
        }
        #endregion

        public void TestRecompile()
        {
        }
        #region Singleton
        /// <summary>
        /// The first read blocks for the whole initial WMI scan and any port opens done by the
        /// constructor.
        /// </summary>
        public static Manager SingleInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Manager();
                }
                return instance;
            }
        }
        #endregion

        #region Public Methods
        public int ConnectedIDentifierCount
        {
            get
            {
                // Read without ConnectDeviceLocker, so during a scan it can trail the list by a
                // port.
                return CollectingIDentifiers.Count;
            }
        }

        public List<CollectingIDentifier.Models.CollectingIDentifier> CollectingIDentifierModels
        {
            get
            {
                // Each open port's name, firmware and code are copied into new model objects under
                // the lock, so the returned list does not change with later connects or
                // heartbeats.
                List<CollectingIDentifier.Models.CollectingIDentifier> ModelList = new List<Models.CollectingIDentifier>();

                lock (ConnectDeviceLocker)
                {
                    foreach (CollectingIDentifierSerialPort s in CollectingIDentifiers)
                    {
                        CollectingIDentifier.Models.CollectingIDentifier Model = new Models.CollectingIDentifier();
                        Model.PortName = s.PortName;
                        Model.FirmwareVersion = s.FirmwareVersion;
                        Model.IDentifierCode = s.IDentifierCode;
                        ModelList.Add(Model);
                    }
                }
                return ModelList;
            }
        }

        public void SetIDentifierCode(string PortName, string Code)
        {
            CollectingIDentifierSerialPort Port;
            // The port is found under the lock but written to outside it; an unknown port name
            // does nothing.
            lock (ConnectDeviceLocker) Port = CollectingIDentifiers.Where(c => c.PortName == PortName).FirstOrDefault();
            if (Port != null)
            {
                Port.Write("Collecting IDentifier Command: IDentifierCode " + Code + "\n");
            }
        }

        public void Close()
        {
            // Ports are closed but stay in the list, so they are still counted. A later scan finds
            // them by port name and does not reopen them.
            lock (ConnectDeviceLocker)
            {
                foreach (CollectingIDentifierSerialPort s in CollectingIDentifiers)
                {
                    if (s != null)
                    {
                        if (s.IsOpen) s.Close();
                    }
                }
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Runs on a serial port worker thread. ReadExisting returns whatever has arrived so far,
        /// so text that does not parse yet is kept while it can still be the start of a packet
        /// (it opens with "{" and does not yet close with "}"), and read again with what follows.
        /// </summary>
        void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Only ports created in ConnectCollectingIDentifier subscribe to this handler, so the
            // cast holds for every sender here.
            CollectingIDentifierSerialPort sp = (CollectingIDentifierSerialPort)sender;
            // PartialPacket is null until a chunk is held back, and concatenating null adds
            // nothing.
            string indata = sp.PartialPacket + sp.ReadExisting();     
    
            WriteDebug(string.Format("Collecting IDentifier {0} ({1}) DATA IN: {2}", sp.DeviceId, sp.PortName, indata), EventLogEntryType.Information);

            PacketWrapper outerShell = new Serialization().Deserialize<PacketWrapper>(indata);
            // Example: the chunk {"collectingIDentifier":{"packetType" fails, starts with "{" and
            // lacks a closing "}", so it is kept. A following :"x"}} is joined to it and parsed
            // again. Joined text that still fails but ends with "}" is dropped.
            sp.PartialPacket = outerShell == null && indata.TrimStart().StartsWith("{") && !indata.TrimEnd().EndsWith("}") ? indata : null;
            
            if (outerShell != null)
            {
                RaiseEventDataReceived(new DataReceivedEventArgs(sp, indata));
                
                // Compared case-sensitively here, unlike CIDObjectFromJson, which lower-cases the
                // type first.
                if (outerShell.collectingIDentifier.packetType == "identifierheartbeat")
                {
                    // Both fields are checked before raising, so a heartbeat that changes both
                    // raises DeviceIdentified once. The first heartbeat raises unless the device
                    // reports the literal "unknown" the port starts with.
                    bool DoRaiseEvent = false;
                    if (sp.FirmwareVersion != outerShell.collectingIDentifier.identifierFirmware)
                    {
                        DoRaiseEvent = true;
                        sp.FirmwareVersion = outerShell.collectingIDentifier.identifierFirmware;
                    }

                    if (sp.IDentifierCode != outerShell.collectingIDentifier.identifierCode)
                    {
                        DoRaiseEvent = true;
                        sp.IDentifierCode = outerShell.collectingIDentifier.identifierCode;
                    }
                    if(DoRaiseEvent) RaiseEventDeviceIdentified(new DeviceIdentificationEventArgs(sp));
                }               
            }
            else
            {
                // Chunks being held back in PartialPacket also reach this line.
                WriteDebug("OOPS: could not deserialize the data...", EventLogEntryType.Error);
            }

            return;
        }

        private void Serialport_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            CollectingIDentifierSerialPort sp = (CollectingIDentifierSerialPort)sender;
            // Only logs; an error does not close or remove the port.
            WriteDebug(string.Format("SerialPort ({0}) error received: {1}",sp.PortName, e.EventType.ToString()), EventLogEntryType.Information);
                        
        }
        #endregion

        #region Private Methods
        private void WriteDebug(string Message, EventLogEntryType EntryType = EventLogEntryType.Information)
        {
            // Debug.WriteLine calls are compiled only with the DEBUG symbol, so builds without it
            // log nothing from this class.
            System.Diagnostics.Debug.WriteLine(string.Format("{0} {1}", EntryType.ToString(), Message));
        }

        private void MonitorDeviceChanges()
        {
            // Each watcher has its own try, so one failing still lets the other start. Without the
            // deletion watcher nothing removes unplugged ports; without the creation watcher only
            // the poll finds new ones.
            try
            {
                var LocalSystemScope = new ManagementScope("root\\CIMV2");
                LocalSystemScope.Options.EnablePrivileges = true;

                // This query is for USB device creation, specifically device is not yet connected
                var DeviceCreationQuery = new WqlEventQuery();
                DeviceCreationQuery.EventClassName = ("__InstanceCreationEvent");
                // WITHIN 2 makes WMI check for new instances every two seconds, so an event can
                // arrive up to that long after the plug action.
                DeviceCreationQuery.WithinInterval = new TimeSpan(0, 0, 2);
                DeviceCreationQuery.Condition = ("TargetInstance ISA 'Win32_USBControllerDevice' ");

                // PnP events for USB device creation
                ManagementEventWatcher DeviceCreationWatcher = new ManagementEventWatcher(LocalSystemScope, DeviceCreationQuery);
                DeviceCreationWatcher.EventArrived += CreationWatcher_EventArrived;
                DeviceCreationWatcher.Start();
            }
            catch (Exception)
            {
            }

            try
            {
                var LocalSystemScope = new ManagementScope("root\\CIMV2");
                LocalSystemScope.Options.EnablePrivileges = true;

                // This query is for USB device deletion, specifically device IS CURRENTLY CONNECTED
                var DeviceDeletionQuery = new WqlEventQuery();
                DeviceDeletionQuery.EventClassName = ("__InstanceDeletionEvent");
                DeviceDeletionQuery.WithinInterval = new TimeSpan(0, 0, 2);
                DeviceDeletionQuery.Condition = ("TargetInstance ISA 'Win32_USBControllerDevice' ");

                // PnP events for USB device deletion
                ManagementEventWatcher DeviceDeletionWatcher = new ManagementEventWatcher(LocalSystemScope, DeviceDeletionQuery);
                DeviceDeletionWatcher.EventArrived += DeletionWatcher_EventArrived;
                DeviceDeletionWatcher.Start();
            }
            catch (Exception)
            {
            }
        }

        private void StartPollingCollectingIDentifiers()
        {
            // Poll every 30 seconds to see if something's connected
            _PollTimer = new System.Timers.Timer(30000);
            // AutoReset stays at its default, so ticks keep coming; a slow scan can overlap the
            // next tick, and the lock makes the two run one after the other.
            _PollTimer.Elapsed += PollTimer_Elapsed;
            _PollTimer.Start();
        }
        #endregion

        #region Events
        void CreationWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // The only properties we are interested in are in the TargetInstance property, that contains the specific device caption/name
            DeviceConnectionChange(e.NewEvent.Properties["TargetInstance"], DEVICE_CHANGE_EVENT_TYPE.CREATION);
        }

        void DeletionWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // The only properties we are interested in are in the TargetInstance property, that contains the specific device caption/name
            DeviceConnectionChange(e.NewEvent.Properties["TargetInstance"], DEVICE_CHANGE_EVENT_TYPE.DELETION);
        }

        /// <summary>
        /// Dependent holds a WMI object path such as ...Win32_PnPEntity.DeviceID="USB\\VID_...".
        /// The cut keeps the doubled backslashes and drops the quotes. If the marker is missing,
        /// IndexOf gives -1 and the cut starts at index 9 of the whole string.
        /// </summary>
        private void DeviceConnectionChange(PropertyData TargetInstanceData, DEVICE_CHANGE_EVENT_TYPE DeviceChangeEventType)
        {
            if (TargetInstanceData != null)
            {
                // We treat the TargetInstance property (device change event args) as a ManagementBaseObject type
                ManagementBaseObject ReturnedDataArgs = (ManagementBaseObject)TargetInstanceData.Value;

                if (ReturnedDataArgs != null)
                {
                    // Return "Dependent" property on connect/create event (purposed for polling all serial/USB devices), which is actually the "Windows USB Serial Driver" device (the driver, not the hardware)
                    String DependantString = ReturnedDataArgs.Properties["Dependent"].Value.ToString();

                    // Now grab everything after "DeviceID="
                    string DeviceId = DependantString.Substring(DependantString.IndexOf("DeviceID=\"") + "DeviceID=\"".Length).Replace("\"", "");

                    switch (DeviceChangeEventType)
                    {
                        case DEVICE_CHANGE_EVENT_TYPE.CREATION:
                            ConnectCollectingIDentifier(DeviceId);
                            break;
                        case DEVICE_CHANGE_EVENT_TYPE.DELETION:
                            DisconnectCollectingIDentifier(DeviceId);
                            break;
                    }
                }

                // Logged for every event with a TargetInstance, including USB devices that are not
                // IDentifiers.
                WriteDebug(string.Format("Now {0} devices connected", CollectingIDentifiers.Count), EventLogEntryType.Information);
            }           
        }

        /// <summary>
        /// The lock is held across the WQL query and every port open, not just the list update. A
        /// DeviceId from a creation event already has doubled backslashes, which WQL needs in a
        /// string literal; only quotes are escaped here.
        /// </summary>
        private void ConnectCollectingIDentifier(string DeviceId = "", bool IsPolling = false)
        {
            // Lock to ensure that only one attempt at a time is ongoing
            lock (ConnectDeviceLocker)
            {
                string QueryString = "SELECT * FROM Win32_PnPEntity";
                // An empty id means a full scan; the constructor and the poll both use that.
                if (!string.IsNullOrEmpty(DeviceId))
                    QueryString = QueryString + " WHERE DeviceId = '" + DeviceId.Replace("'", "\\'") + "'";

                ManagementObjectSearcher Win32Entity = new ManagementObjectSearcher("root\\CIMV2", QueryString);

                foreach (ManagementObject CollInstance in Win32Entity.Get())
                {
                    // A failed Caption read leaves it null, and the entity is then skipped.
                    string Caption = null;
                    try
                    {
                        Caption = (string)CollInstance.Properties["Caption"].Value;
                    }
                    catch { }
                    string tempDeviceId = (string)CollInstance.Properties["DeviceId"].Value;

                    if (!string.IsNullOrEmpty(Caption))
                    {
                        
                        // Compare to the Actual name of COlLecting IDentifier device ("GallaDor Collecting IDentifier"), PSoC PID and VID
                        if (Caption.StartsWith("GallaDor Collecting IDentifier") || tempDeviceId.StartsWith("USB\\VID_2047&PID_0300\\"))
                        {
                            // Doubling the backslashes makes this id match the form
                            // DeviceConnectionChange cuts from a WMI object path, so a later
                            // deletion event finds this port by DeviceId.
                            tempDeviceId = tempDeviceId.Replace("\\", "\\\\");

                            // Takes the text between the last-two-character bounds of "(…)", so
                            // "Device (COM5)" gives "COM5"; it assumes the caption ends with ")".
                            // A caption with no "(" names no port, so the entity is skipped.
                            int Position = Caption.IndexOf('(');
                            if (Position < 0) continue;
                            string PortName = Caption.Substring(Position + 1, (Caption.Length - Position) - 2);

                                // Compare to current collection to determine if this feeder is already connected.
                                CollectingIDentifierSerialPort ConnectedPort = CollectingIDentifiers.Where(cid => cid.PortName == PortName).FirstOrDefault();
                                // Create new CollectingIDentifier (SerialPort)
                                if (ConnectedPort == null)
                                {
                                    WriteDebug(string.Format("### Collecting IDentifier {0} ({1}) CONNECTED ###", tempDeviceId, PortName), EventLogEntryType.Information);

                                    CollectingIDentifierSerialPort tempCollSerialPort = new CollectingIDentifierSerialPort(tempDeviceId, PortName);
                                    // ErrorReceived is hooked before opening. DataReceived is
                                    // hooked only after DiscardInBuffer, so bytes that arrived
                                    // before the port was tracked are dropped unparsed.
                                    tempCollSerialPort.ErrorReceived += Serialport_ErrorReceived;
                                    // A port that fails to open (busy, missing or denied) is
                                    // neither added nor reported as connected.
                                    if (!tempCollSerialPort.Open()) continue;
                                    tempCollSerialPort.DiscardInBuffer();
                                    tempCollSerialPort.DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);

                                    CollectingIDentifiers.Add(tempCollSerialPort);

                                    // DeviceConnected handlers run while ConnectDeviceLocker is
                                    // held. A handler that waits on another thread taking the lock
                                    // blocks this scan.
                                    RaiseEventDeviceConnected(new DeviceConnectionEventArgs(tempCollSerialPort, IsPolling));
                                }
                                else
                                {
                                    if (IsPolling) WriteDebug(string.Format("While polling, we found that Collecting IDentifier {0} ({1}) was already connected. That's OK.", tempDeviceId, PortName), EventLogEntryType.Information);
                                }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// The port is looked up by the doubled-backslash device id. The finally block raises
        /// DeviceDisconnected in every case, with a null port when nothing matched or the lookup
        /// threw.
        /// </summary>
        private void DisconnectCollectingIDentifier(string DeviceId)
        {
            CollectingIDentifierSerialPort Port = null;

            try
            {
                WriteDebug("Disconnect of DeviceId: " + DeviceId, EventLogEntryType.Information);

                lock (ConnectDeviceLocker)
                {
                    WriteDebug("Number in collection: " + CollectingIDentifiers.Count, EventLogEntryType.Information);
                    foreach (var fi in CollectingIDentifiers)
                    {
                        WriteDebug(fi.DeviceId, EventLogEntryType.Information);
                    }

                    Port = CollectingIDentifiers.Where(sp => sp.DeviceId == DeviceId).FirstOrDefault();

                    if (Port != null)
                    {
                        WriteDebug(string.Format("### Collecting IDentifier {0} ({1}) DISCONNECTED ###", DeviceId, Port.PortName), EventLogEntryType.Information);
                        // Removed before disposing, inside the lock, so no other locked caller can
                        // reach a disposed port.
                        CollectingIDentifiers.Remove(Port);
                        Port.Dispose();
                    }
                    else
                    {
                        WriteDebug(string.Format("### Collecting IDentifier {0} DISCONNECTED while it was not connected !!!!!! :( ###", DeviceId), EventLogEntryType.Information);
                    }
                }
            }
            catch(Exception Ex)
            {
                WriteDebug(string.Format("ERROR in DisconnectCollectingIDentifier: {0}", Ex.Message), EventLogEntryType.Information);
            }
            finally
            {
                RaiseEventDeviceDisconnected(new DeviceConnectionEventArgs(Port, false));
            }
        }

        void PollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // This just launches a Task that polls for CollectingIDentifier devices, so that the UI doesn't freeze during polling
            Task PollTask = new Task(PollConnectCollectingIDentifier);
            // The task is not awaited, so an exception from the scan stays inside it.
            PollTask.Start();
        }
        #endregion

        #region Task Methods
        private void PollConnectCollectingIDentifier()
        {
            // IsPolling true is passed on to DeviceConnectionEventArgs.FoundByPolling and enables
            // the already-connected log line.
            ConnectCollectingIDentifier("", true);
        }
        #endregion

        #region Events Raising
        void RaiseEventDeviceConnected(DeviceConnectionEventArgs Args)
        {
            if (DeviceConnected != null)
                DeviceConnected(this, Args);
        }

        void RaiseEventDeviceDisconnected(DeviceConnectionEventArgs Args)
        {
            if (DeviceDisconnected != null)
                DeviceDisconnected(this, Args);
        }

        void RaiseEventDeviceIdentified(DeviceIdentificationEventArgs Args)
        {
            if (DeviceIdentified != null)
                DeviceIdentified(this, Args);
        }

        /// <summary>
        /// Handlers run synchronously on the raising thread, here the serial port's event thread.
        /// </summary>
        void RaiseEventDataReceived(DataReceivedEventArgs Args)
        {
            if (DataReceived != null)
                DataReceived(this, Args);
        }
        #endregion
    }
}
