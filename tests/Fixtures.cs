/*
 * Shared scaffolding for the service tests: polling helpers, an HTTP listener that records every
 * log entry the service posts, and a fixture that builds devices from socat pty pairs and lists
 * them in the file named by CID_WMI_DEVICES. The System.Management classes read that file for
 * Win32_PnPEntity instances and poll it for plug and unplug events. The fixture hooks Manager's
 * events into a port map and an event queue, then creates one Service.Core. Tests plug, unplug and
 * send packets through the fixture and wait on those records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CollectingIDentifier;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    static class Wait
    {
        /// <summary>
        /// Checks the condition at once, then every 50 ms. It returns false only after a failed
        /// check made once more than the given milliseconds have passed, so a condition that is
        /// already true returns without sleeping.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static TcpClient Connect(int port)
        {
            TcpClient client = null;
            // Each attempt opens a new connection. A SocketException means nothing is listening
            // yet, so it retries until Until's 15 s run out and then fails the test with the port
            // in the message.
            Assert.True(Until(() =>
            {
                try { client = new TcpClient("127.0.0.1", port); return true; }
                catch (SocketException) { return false; }
            }), "no TCP server on port " + port);
            // A read that waits longer than 10 s fails instead of holding the test forever.
            client.GetStream().ReadTimeout = 10000;
            return client;
        }

        public static string Read(TcpClient client, int length)
        {
            byte[] buffer = new byte[length];
            // A stream read may return fewer bytes than asked, so this loops until exactly length
            // bytes are in. For example, asking for 6 bytes of "to all" may take one read of 2 and
            // one of 4.
            for (int read = 0; read < length; )
                read += client.GetStream().Read(buffer, read, length - read);
            return Encoding.ASCII.GetString(buffer);
        }
    }

    /// <summary>
    /// Listens where the LogServer setting points, and keeps each POST /LogEntry/{name} with its
    /// JSON body.
    /// </summary>
    public class LogListener : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        /// <summary>
        /// Pairs the last URL segment, which is the entry name, with the parsed body. The listener
        /// thread adds to this list while tests read it, hence the locks.
        /// </summary>
        private readonly List<Tuple<string, JObject>> _Entries = new List<Tuple<string, JObject>>();

        public LogListener(string logServer)
        {
            _Listener.Prefixes.Add("http://" + logServer + "/LogEntry/");
            _Listener.Start();
            new Thread(() =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext context;
                    // Close makes GetContext throw, and the throw ends this background thread.
                    try { context = _Listener.GetContext(); }
                    catch (Exception) { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (_Entries) _Entries.Add(Tuple.Create(context.Request.Url.Segments.Last(), JObject.Parse(body)));
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public List<JObject> All(string name)
        {
            // Returns a copy taken under the lock, so callers can enumerate it while entries keep
            // arriving.
            lock (_Entries) return _Entries.Where(e => e.Item1 == name).Select(e => e.Item2).ToList();
        }

        public JObject WaitFor(string name, Func<JObject, bool> match)
        {
            JObject entry = null;
            // Entries are never cleared, so the search covers everything logged since the listener
            // started. Tests therefore pick entries by fields that only their own action produces.
            Assert.True(Wait.Until(() => (entry = All(name).FirstOrDefault(match)) != null), "no such " + name);
            return entry;
        }

        public void Dispose()
        {
            _Listener.Close();
        }
    }

    /// <summary>
    /// A stand-in device: a socat pty pair whose first end is the port named in its WMI line and
    /// whose other end the test holds as the device.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// The socat link path the service opens. It is null for a Device built without socat, and
        /// so is End.
        /// </summary>
        public string PortName;
        public string WmiLine;
        public SerialPort End;
    }

    /// <summary>
    /// The process-wide parts as the service joins them: the WMI device file with one device
    /// present at start, Manager.SingleInstance, the log listener at the test config's LogServer
    /// and one Core.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A fresh directory per fixture keeps apart the pty links and device file of other runs.
        /// </summary>
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "cid-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _WmiFile;
        private readonly List<Device> _Devices = new List<Device>();
        private readonly List<Process> _Socats = new List<Process>();

        public readonly LogListener Log = new LogListener(ConfigurationManager.AppSettings["LogServer"]);
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        public readonly ConcurrentDictionary<string, CollectingIDentifierSerialPort> Ports = new ConcurrentDictionary<string, CollectingIDentifierSerialPort>();
        public readonly Device StartupDevice;
        public readonly int TcpPort = int.Parse(ConfigurationManager.AppSettings["TCPPort"]);

        public ServiceFixture()
        {
            Directory.CreateDirectory(_Dir);
            _WmiFile = Path.Combine(_Dir, "devices.txt");
            File.WriteAllText(_WmiFile, "");
            // Set before the first Plug and before Manager or Core exist, so the startup device is
            // already listed when they start.
            Environment.SetEnvironmentVariable("CID_WMI_DEVICES", _WmiFile);
            StartupDevice = Plug("0001");

            Manager manager = Manager.SingleInstance;
            // Ports is keyed by the socat link path, which WaitConnected looks up. The other
            // events become strings such as "data <port> <packet>" that tests count in Events.
            manager.DeviceConnected += (s, e) => Ports[e.CollectingIDentifier.PortName] = e.CollectingIDentifier;
            // The message tolerates a null CollectingIDentifier and then reads just "disconnected
            // ".
            manager.DeviceDisconnected += (s, e) => Events.Enqueue("disconnected " + e.CollectingIDentifier?.PortName);
            manager.DeviceIdentified += (s, e) => Events.Enqueue("identified " + e.CollectingIDentifier.PortName);
            manager.DataReceived += (s, e) => Events.Enqueue("data " + e.CollectingIDentifier.PortName + " " + e.Data);
            new Service.Core();
        }

        public Device Plug(string serial)
        {
            Device device = new Device { PortName = Path.Combine(_Dir, "tty" + serial) };
            string end = Path.Combine(_Dir, "device" + serial);
            // socat links two raw ptys with echo off: the service opens device.PortName and the
            // test holds the other end. For example, serial "0002" gives <dir>/tty0002 and
            // <dir>/device0002.
            Process socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", device.PortName, end)) { UseShellExecute = false });
            lock (_Socats) _Socats.Add(socat);
            // The links exist only once socat is running.
            Assert.True(Wait.Until(() => File.Exists(device.PortName) && File.Exists(end)));
            device.End = new SerialPort(end) { ReadTimeout = 10000 };
            device.End.Open();
            // DeviceId, a tab, then a caption ending with the port path in parentheses. In the C#
            // string "\\" is one backslash, so serial 0002 gives the DeviceId
            // USB\VID_2047&PID_0300\0002.
            device.WmiLine = string.Format("USB\\VID_2047&PID_0300\\{0}\tGallaDor Collecting IDentifier ({1})", serial, device.PortName);
            return Plug(device);
        }

        /// <summary>
        /// Adds the device's WMI line; a device made here with no socat has no port behind its line.
        /// </summary>
        public Device Plug(Device device)
        {
            // The lock keeps the list and the file written from it in step when tests plug or
            // unplug from different threads. The watcher sees the new line at its next poll and
            // raises a creation event.
            lock (_Devices)
            {
                _Devices.Add(device);
                WriteWmiFile();
            }
            return device;
        }

        public void Unplug(Device device)
        {
            lock (_Devices)
            {
                // The socat pair stays up and only the WMI line goes. The watcher reports the
                // removal as a deletion event.
                _Devices.Remove(device);
                WriteWmiFile();
            }
        }

        /// <summary>
        /// Replaced whole, so the stand-in never reads a half-written file.
        /// </summary>
        private void WriteWmiFile()
        {
            // File.Replace swaps the new file in place of the old one in a single step and keeps
            // no backup.
            File.WriteAllLines(_WmiFile + ".new", _Devices.Select(d => d.WmiLine));
            File.Replace(_WmiFile + ".new", _WmiFile, null);
        }

        public CollectingIDentifierSerialPort WaitConnected(Device device)
        {
            CollectingIDentifierSerialPort port = null;
            // Succeeds once the DeviceConnected handler has stored the port under this device's
            // link path.
            Assert.True(Wait.Until(() => Ports.TryGetValue(device.PortName, out port)), "not connected: " + device.PortName);
            return port;
        }

        /// <summary>
        /// The device sends a packet. Mono never raises SerialPort.DataReceived, so once the bytes
        /// are there this calls SerialPort's internal OnDataReceived on the connected port, as the
        /// framework does on Windows; all that follows is the project's own code.
        /// </summary>
        public static void Send(Device device, CollectingIDentifierSerialPort port, string packet)
        {
            device.End.Write(packet);
            // Waiting until every byte is on the service's side lets the handler read the whole
            // packet at once. Sending in parts gives one handler run per part.
            Assert.True(Wait.Until(() => port.BytesToRead >= packet.Length));
            // SerialDataReceivedEventArgs has no public constructor, so reflection builds one for
            // SerialData.Chars. OnDataReceived is then invoked on the port, which must derive from
            // SerialPort, and it runs the port's handlers on the test thread before Send returns.
            object args = typeof(SerialDataReceivedEventArgs).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialData) }, null).Invoke(new object[] { SerialData.Chars });
            typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null).Invoke(port, new[] { args });
        }

        public void Dispose()
        {
            Log.Dispose();
            // Killing socat removes the pty pairs the devices used.
            foreach (Process socat in _Socats)
                socat.Kill();
        }
    }

    /// <summary>
    /// Every test class marked [Collection("Service")] gets this one ServiceFixture instance. xUnit
    /// runs the tests of a single collection one after another, never in parallel.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    static class Packets
    {
        public static string Heartbeat(string code, string firmware)
        {
            // Code and firmware are inserted unescaped, so they must not contain quotes.
            // sequenceNumber 42 and debugStates [1,2] are fixed.
            return "{\"collectingIDentifier\":{\"identifierCode\":\"" + code + "\",\"identifierFirmware\":\"" + firmware + "\",\"identifierProtocol\":1,\"sequenceNumber\":42,\"packetType\":\"identifierheartbeat\",\"parameters\":{\"debugStates\":[1,2]}}}";
        }

        /// <summary>
        /// visitorID 123456789012 is beyond Int32, tourVariables holds a null, and tourStartTime is
        /// the number 86400. The tests check how each of these comes back.
        /// </summary>
        public const string Podcatcher = "{\"collectingIDentifier\":{\"identifierCode\":\"BARDOT\",\"identifierFirmware\":\"1.2.3\",\"identifierProtocol\":1,\"sequenceNumber\":43,\"packetType\":\"podcatcherdata\",\"parameters\":{\"visitorID\":123456789012,\"podcatcherID\":\"PC-7\",\"podcatcherFirmware\":\"2.0\",\"tourID\":5,\"tourLanguage\":\"nl\",\"tourStartTime\":86400,\"tourVariables\":[1,null,3]}}}";
    }
}
