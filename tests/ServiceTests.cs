/*
 * Tests Manager and Core through the shared ServiceFixture. Every test here sees the same
 * Manager.SingleInstance, device file and LogListener, one test at a time and in no set order.
 * Each test therefore plugs a device with a serial no other test uses, counts relative to the
 * state it finds, and picks log entries by fields only its own action produces. Devices plugged by
 * one test stay plugged for the rest, and each line the startup device receives is read by the
 * test that caused it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using CollectingIDentifier;
using Newtonsoft.Json.Linq;
using WebLogger;
using Xunit;

namespace Tests
{
    [Collection("Service")]
    public class ManagerTests
    {
        private readonly ServiceFixture _Service;

        public ManagerTests(ServiceFixture service)
        {
            _Service = service;
        }

        [Fact]
        public void DevicePresentAtStartIsConnected()
        {
            // At least one, because devices plugged by tests that ran earlier stay connected.
            Assert.True(Manager.SingleInstance.ConnectedIDentifierCount >= 1);
            CollectingIDentifier.Models.CollectingIDentifier model = Manager.SingleInstance.CollectingIDentifierModels.Single(m => m.PortName == _Service.StartupDevice.PortName);
            // The startup device never sends a heartbeat here, so both values stay "unknown".
            // SetIDentifierCode only writes a command to the device, as the WCF test also shows.
            Assert.Equal("unknown", model.FirmwareVersion);
            Assert.Equal("unknown", model.IDentifierCode);
        }

        [Fact]
        public void PluggedDeviceConnectsAndTakesACode()
        {
            Device device = _Service.Plug("0002");
            _Service.WaitConnected(device);
            // Among all connect entries logged so far, the one for this port with FoundByPolling
            // false must be present.
            _Service.Log.WaitFor("UsbDeviceConnectLogEntry", e => (string)e["PortName"] == device.PortName && !(bool)e["FoundByPolling"]);

            Manager.SingleInstance.SetIDentifierCode(device.PortName, "BARDOT");

            // The command arrives as one newline-ended line at the test's end of the pty pair.
            Assert.Equal("Collecting IDentifier Command: IDentifierCode BARDOT", device.End.ReadLine());
        }

        [Fact]
        public void PacketsRaiseDataAndIdentification()
        {
            Device device = _Service.Plug("0003");
            CollectingIDentifierSerialPort port = _Service.WaitConnected(device);
            string heartbeat = Packets.Heartbeat("IDENTIFLEX", "4.5.6");

            // Send runs the port's handlers before it returns, so Events is checked below without
            // waiting.
            ServiceFixture.Send(device, port, heartbeat);
            // The same heartbeat again, arriving in two reads.
            ServiceFixture.Send(device, port, heartbeat.Substring(0, 40));
            ServiceFixture.Send(device, port, heartbeat.Substring(40));
            // Not JSON, so it must raise no data event.
            ServiceFixture.Send(device, port, "garbage");

            // Two data events carrying the whole heartbeat show that the two parts were joined
            // before the event was raised.
            Assert.Equal(2, _Service.Events.Count(e => e == "data " + device.PortName + " " + heartbeat));
            // Two heartbeats from one device give only one identification.
            Assert.Equal(1, _Service.Events.Count(e => e == "identified " + device.PortName));
            Assert.DoesNotContain(_Service.Events, e => e.Contains("garbage"));
            CollectingIDentifier.Models.CollectingIDentifier model = Manager.SingleInstance.CollectingIDentifierModels.Single(m => m.PortName == device.PortName);
            Assert.Equal("4.5.6", model.FirmwareVersion);
            Assert.Equal("IDENTIFLEX", model.IDentifierCode);
            // Log entries arrive over HTTP on the listener's thread, so they are waited for.
            _Service.Log.WaitFor("UsbDeviceIdentifiedLogEntry", e => (string)e["PortName"] == device.PortName && (string)e["IDentifierCode"] == "IDENTIFLEX");
        }

        [Fact]
        public void UnpluggedDeviceIsDropped()
        {
            Device device = _Service.Plug("0004");
            _Service.WaitConnected(device);
            // Read after the device connects, so the count must fall by exactly one.
            int count = Manager.SingleInstance.ConnectedIDentifierCount;

            _Service.Unplug(device);

            // Removing the WMI line is enough to drop the device, even though its pty stays open.
            Assert.True(Wait.Until(() => _Service.Events.Contains("disconnected " + device.PortName)));
            Assert.Equal(count - 1, Manager.SingleInstance.ConnectedIDentifierCount);
            _Service.Log.WaitFor("UsbDeviceDisconnectLogEntry", e => (string)e["PortName"] == device.PortName);
        }

        [Fact]
        public void DevicesWithNoPortToOpenAreNotTracked()
        {
            // The first line's port is not there; the second's caption names no port.
            _Service.Plug(new Device { WmiLine = "USB\\VID_2047&PID_0300\\0007\tGallaDor Collecting IDentifier (/nonexistent/ttyCID7)" });
            _Service.Plug(new Device { WmiLine = "USB\\VID_2047&PID_0300\\0008\tUSB Serial Device" });
            // Each plug rewrites the whole file, so any read that holds this third line also holds
            // the first two. Once this device connects, the watcher has reported all three.
            Device device = _Service.Plug("0009");

            _Service.WaitConnected(device);

            // Neither port-less device may appear as a model, whether by the missing path or by a
            // caption taken as the port name.
            Assert.DoesNotContain(Manager.SingleInstance.CollectingIDentifierModels, m => m.PortName.Contains("ttyCID7") || m.PortName.StartsWith("USB Serial"));
        }
    }

    [Collection("Service")]
    public class CoreTests
    {
        private readonly ServiceFixture _Service;

        public CoreTests(ServiceFixture service)
        {
            _Service = service;
        }

        [Fact]
        public void StartIsLoggedWithTheHeartbeatCounts()
        {
            // "test-service" is the ServiceId the test configuration gives.
            _Service.Log.WaitFor("ServiceStartingLogEntry", e => (string)e["ServiceId"] == "test-service");
            // Matches the heartbeat logged while only the startup device and no TCP client were
            // connected. Entries are kept from the start, so it matches even when this test runs
            // late.
            _Service.Log.WaitFor("ServiceHeartbeatLogEntry", e => (int)e["ConnectedIDentifierCount"] == 1 && (int)e["ConnectedTcpClientCount"] == 0);
        }

        [Fact]
        public void TcpClientCommandsAreLogged()
        {
            string port = _Service.StartupDevice.PortName;
            int clientId;
            using (TcpClient client = Wait.Connect(_Service.TcpPort))
            {
                Send(client, "{\"thirdpartyCommand\":{\"name\":\"logMessage\",\"parameters\":{\"message\":\"hello\"}}}");
                // The service assigns the client ID. It is read from this entry and used to pick
                // out this client's later entries.
                clientId = (int)_Service.Log.WaitFor("ThirdPartyMessageLogEntry", e => (string)e["Message"] == "hello")["ClientId"];

                // Each Send waits for the log entry of the one before, so no two commands are
                // written to the socket back to back.
                Send(client, "{\"thirdpartyCommand\":{\"name\":\"setIDentifierCode\",\"parameters\":{\"portName\":\"" + port + "\",\"code\":\"BARDOT\"}}}");
                Assert.Equal("Collecting IDentifier Command: IDentifierCode BARDOT", _Service.StartupDevice.End.ReadLine());
                // The command writes its line to the startup device and is also logged, naming the
                // port and the code.
                _Service.Log.WaitFor("ThirdPartyMessageLogEntry", e => (string)e["Message"] == "SETIDENTIFIERCODE " + port + " : BARDOT");

                Send(client, "{\"thirdpartyCommand\":{\"name\":\"reboot\",\"parameters\":{}}}");
                _Service.Log.WaitFor("UnknownCommandLogEntry", e => (string)e["Data"] == "reboot" && (int)e["ClientId"] == clientId);

                Send(client, "not json");
                _Service.Log.WaitFor("InvalidDataLogEntry", e => (string)e["Data"] == "not json");
                // The raw text is logged as incoming TCP data as well.
                _Service.Log.WaitFor("TcpDataLogEntry", e => (string)e["Data"] == "not json" && (int)e["EventType"] == (int)WebLogger.LogEntries.LogEntry.EVENTTYPE.DATA_IN);
            }
            // Leaving the using block closes the client, and the service logs that as a GRACEFUL
            // disconnect for the same ID.
            _Service.Log.WaitFor("TcpClientDisconnectedLogEntry", e => (int)e["ClientId"] == clientId && (string)e["DisconnectionState"] == "GRACEFUL");
        }

        [Fact]
        public void DevicePacketReachesTheTcpClients()
        {
            Device device = _Service.Plug("0005");
            CollectingIDentifierSerialPort port = _Service.WaitConnected(device);
            // Connect entries from earlier tests are counted first, so the wait below is for this
            // client's own entry.
            int connected = _Service.Log.All("TcpClientConnectedLogEntry").Count;
            using (TcpClient client = Wait.Connect(_Service.TcpPort))
            {
                // The client must be registered before the packet is sent; otherwise the broadcast
                // could miss it.
                Assert.True(Wait.Until(() => _Service.Log.All("TcpClientConnectedLogEntry").Count > connected));

                ServiceFixture.Send(device, port, Packets.Podcatcher);

                // The TCP client must receive the packet byte for byte as the device sent it.
                Assert.Equal(Packets.Podcatcher, Wait.Read(client, Packets.Podcatcher.Length));
            }
            _Service.Log.WaitFor("UsbDataLogEntry", e => (string)e["PortName"] == device.PortName && (string)e["Data"] == Packets.Podcatcher);
            _Service.Log.WaitFor("TcpDataLogEntry", e => (string)e["Data"] == Packets.Podcatcher && (int)e["EventType"] == (int)WebLogger.LogEntries.LogEntry.EVENTTYPE.DATA_OUT);
        }

        [Fact]
        public void WcfOperationsReachTheDevices()
        {
            // Created directly, with no WCF host, yet it sees the devices the fixture tracks.
            IPC.WCF.Communication api = new IPC.WCF.Communication();

            Assert.Equal("Hello World!", api.HelloWorld());
            Assert.Contains(api.GetCollectingIDentifiers(), m => m.PortName == _Service.StartupDevice.PortName && m.IDentifierCode == "unknown");
            api.SetIDentifierCode(_Service.StartupDevice.PortName, "IDENTIFLEX");
            Assert.Equal("Collecting IDentifier Command: IDentifierCode IDENTIFLEX", _Service.StartupDevice.End.ReadLine());
        }

        /// <summary>
        /// No client can subscribe under Mono (it has no duplex-session channel), so the test's
        /// callback is listed where SubscribeClient lists a subscriber's.
        /// </summary>
        [Fact]
        public void SubscribedClientsHearMessagesAndDeviceChanges()
        {
            RecordingCallback callback = new RecordingCallback();
            // The private static subscriber list, reached by reflection.
            List<IPC.WCF.IClientCallback> subscribers = (List<IPC.WCF.IClientCallback>)typeof(IPC.WCF.Communication).GetField("_CallbackChannels", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // A subscriber whose channel has faulted, still listed ahead of the others.
            FaultedCallback faulted = new FaultedCallback();
            // Listed first, so the message and the device change must reach the recording callback
            // even after this one throws.
            subscribers.Add(faulted);
            subscribers.Add(callback);

            IPC.WCF.Communication.SendMessage("to the GUI");
            // Plugging a device triggers OnDeviceChange. The call may come after the connect,
            // hence the wait below.
            _Service.WaitConnected(_Service.Plug("0006"));

            Assert.Contains("to the GUI", callback.Calls);
            Assert.True(Wait.Until(() => callback.Calls.Contains("device change")));
            // Only the faulted callback is removed; the recording one stays listed for later
            // tests.
            subscribers.Remove(faulted);
        }

        private class FaultedCallback : IPC.WCF.IClientCallback
        {
            public void OnMessage(string Message)
            {
                // Both methods throw, as a subscriber whose channel has faulted would.
                throw new System.ServiceModel.CommunicationObjectFaultedException();
            }

            public void OnDeviceChange()
            {
                throw new System.ServiceModel.CommunicationObjectFaultedException();
            }
        }

        private class RecordingCallback : IPC.WCF.IClientCallback
        {
            public readonly ConcurrentQueue<string> Calls = new ConcurrentQueue<string>();

            public void OnMessage(string Message)
            {
                Calls.Enqueue(Message);
            }

            public void OnDeviceChange()
            {
                Calls.Enqueue("device change");
            }
        }

        [Fact]
        public void LoggerPostsEachEntryAsJsonToTheLogServer()
        {
            // The third argument is logged as FoundByPolling. COM9 belongs to no device, so no
            // other entry has that PortName.
            new Logger().LogDeviceConnected("USB\\VID_2047&PID_0300\\9999", "COM9", true);

            JObject entry = _Service.Log.WaitFor("UsbDeviceConnectLogEntry", e => (string)e["PortName"] == "COM9");
            Assert.Equal("USB\\VID_2047&PID_0300\\9999", (string)entry["DeviceId"]);
            Assert.True((bool)entry["FoundByPolling"]);
            // Category and type are sent as the enums' integer values.
            Assert.Equal((int)WebLogger.LogEntries.LogEntry.EVENTCATEGORY.USBDEVICE, (int)entry["EventCategory"]);
            Assert.Equal((int)WebLogger.LogEntries.LogEntry.EVENTTYPE.DEVICE_CONNECT, (int)entry["EventType"]);
            Assert.True((long)entry["SequenceNumber"] > 0);
            Assert.Equal("test-service", (string)entry["ServiceId"]);
        }

        private static void Send(TcpClient client, string text)
        {
            // ASCII encodes one byte per character, so text.Length is also the byte count.
            client.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
        }
    }
}
