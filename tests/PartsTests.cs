/*
 * Tests Serialization, Processor and Server on their own; each test builds its own instance and
 * none uses ServiceFixture. The server tests listen on separate ports (17801, 17803 and 17804) and
 * use Wait.Connect to retry until the listener is up. They then check events, client IDs, targeted
 * and broadcast sends, and that the server keeps working when a handler throws or clients come and
 * go.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CollectingIDentifier;
using CollectingIDentifier.Json;
using CommandProcessor;
using IPC.TCP;
using Xunit;

namespace Tests
{
    public class SerializationTests
    {
        [Fact]
        public void DeserializeReadsPacketsAndGivesNullForUnreadableText()
        {
            Serialization serialization = new Serialization();

            // Deserialize reads the outer object, whose collectingIDentifier member is the packet
            // itself.
            Packet heartbeat = serialization.Deserialize<PacketWrapper>(Packets.Heartbeat("BARDOT", "1.2.3")).collectingIDentifier;
            Assert.Equal("identifierheartbeat", heartbeat.packetType);
            Assert.Equal("BARDOT", heartbeat.identifierCode);
            Assert.Equal("1.2.3", heartbeat.identifierFirmware);

            // PodcatcherData reads the packet's parameters as podcatcher data. The 12-digit
            // visitorID needs a long, and the number 86400 in tourStartTime comes back as a
            // DateTime.
            PodcatcherDataObject podcatcher = serialization.Deserialize<PacketWrapper>(Packets.Podcatcher).collectingIDentifier.PodcatcherData;
            Assert.Equal("PC-7", podcatcher.podcatcherID);
            Assert.Equal(123456789012, podcatcher.visitorID);
            Assert.Equal(new DateTime(2009, 1, 2), podcatcher.tourStartTime);
            // A null in tourVariables stays null in the int? array.
            Assert.Equal(new int?[] { 1, null, 3 }, podcatcher.tourVariables);

            // Text that is not JSON gives null rather than an exception.
            Assert.Null(serialization.Deserialize<PacketWrapper>("not a packet"));
        }

        [Fact]
        public void CIDObjectFromJsonDispatchesOnPacketType()
        {
            Serialization serialization = new Serialization();
            string packetType;

            // The packetType here is in mixed case, yet it still dispatches to the heartbeat type,
            // and the reported packetType comes back in lower case.
            IcidObject heartbeat = serialization.CIDObjectFromJson(Packets.Heartbeat("BARDOT", "1.2.3").Replace("identifierheartbeat", "IDentifierHeartbeat"), out packetType);
            Assert.Equal("identifierheartbeat", packetType);
            // IsType checks the exact runtime type and returns the object cast to it.
            CIDObject<IDentifierHeartbeat>.CollectingIDentifier<IDentifierHeartbeat> heartbeatPacket = Assert.IsType<CIDObject<IDentifierHeartbeat>>(heartbeat).collectingIDentifier;
            Assert.Equal("BARDOT", heartbeatPacket.identifierCode);
            Assert.Equal(new[] { 1, 2 }, heartbeatPacket.parameters.debugStates);

            IcidObject podcatcher = serialization.CIDObjectFromJson(Packets.Podcatcher, out packetType);
            Assert.Equal("podcatcherdata", packetType);
            PodcatcherData parameters = Assert.IsType<CIDObject<PodcatcherData>>(podcatcher).collectingIDentifier.parameters;
            Assert.Equal("PC-7", parameters.podcatcherID);
            Assert.Equal(new DateTime(2009, 1, 2), parameters.tourStartDateTime);

            // An unrecognised packetType gives null and reports "unknown".
            Assert.Null(serialization.CIDObjectFromJson(Packets.Podcatcher.Replace("podcatcherdata", "other"), out packetType));
            Assert.Equal("unknown", packetType);
        }
    }

    public class ProcessorTests
    {
        /// <summary>
        /// Each row gives input text and the events it should raise, joined with "|". Command names
        /// match in any case, and the parameter key may be PortName or portName. An unknown name
        /// raises UnknownCommand with the name as Data, and text that is not JSON raises
        /// InvalidData with the text. {"testThing":1} logs a fixed message, and setIDentifierCode
        /// without a code raises nothing, hence the empty string.
        /// </summary>
        [Theory]
        [InlineData("{\"thirdpartyCommand\":{\"name\":\"logMessage\",\"parameters\":{\"message\":\"hi\"}}}", "LogMessage 7 hi")]
        [InlineData("{\"thirdpartyCommand\":{\"name\":\"SETIDENTIFIERCODE\",\"parameters\":{\"PortName\":\"COM5\",\"code\":\"BARDOT\"}}}", "SetIDentifierCode 7 COM5 BARDOT")]
        [InlineData("{\"thirdpartyCommand\":{\"name\":\"reboot\",\"parameters\":{}}}", "UnknownCommand 7 reboot")]
        [InlineData("not json", "InvalidData 7 not json")]
        [InlineData("{\"testThing\":1}", "LogMessage 7 TEST THING !!!!")]
        [InlineData("{\"thirdpartyCommand\":{\"name\":\"setIDentifierCode\",\"parameters\":{\"portName\":\"COM5\"}}}", "")]
        public void EachCommandRaisesItsEvent(string data, string expected)
        {
            Processor processor = new Processor();
            List<string> raised = new List<string>();
            processor.LogMessage += (s, e) => raised.Add("LogMessage " + e.ClientID + " " + e.Message);
            processor.SetIDentifierCode += (s, e) => raised.Add("SetIDentifierCode " + e.ClientID + " " + e.PortName + " " + e.Code);
            processor.UnknownCommand += (s, e) => raised.Add("UnknownCommand " + e.ClientID + " " + e.Data);
            processor.InvalidData += (s, e) => raised.Add("InvalidData " + e.ClientID + " " + e.Data);

            // Client ID 7 must come back unchanged in every event.
            processor.Process(7, data);

            Assert.Equal(expected, string.Join("|", raised));
        }
    }

    public class ServerTests
    {
        [Fact]
        public void ServerConnectsReceivesSendsAndDisconnects()
        {
            // Nothing else starts the listener, yet clients connect, so the constructor starts it.
            // Wait.Connect retries until it is up.
            Server server = new Server(17801);
            ConcurrentQueue<string> events = new ConcurrentQueue<string>();
            server.ClientConnected += (s, e) => events.Enqueue("connected " + e.Client.ClientID);
            server.DataReceived += (s, e) => events.Enqueue("data " + e.Client.ClientID + " " + e.Data);
            server.ClientDisconnected += (s, e) => events.Enqueue("disconnected " + e.Client.ClientID + " " + e.DisconnectionState);

            using (TcpClient first = Wait.Connect(17801))
            using (TcpClient second = Wait.Connect(17801))
            {
                // Client IDs count from 1 in the order the two clients connected.
                Assert.True(Wait.Until(() => events.Contains("connected 1") && events.Contains("connected 2")));
                first.GetStream().Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
                Assert.True(Wait.Until(() => events.Contains("data 1 hello")));

                // SendData to ID 2 reaches only the second client, while -1 sends to every
                // connected client.
                server.SendData(2, "to two");
                Assert.Equal("to two", Wait.Read(second, 6));
                server.SendData(-1, "to all");
                Assert.Equal("to all", Wait.Read(first, 6));
                Assert.Equal("to all", Wait.Read(second, 6));

                first.Close();
                // A client that closes its end is reported with the GRACEFUL disconnection state.
                Assert.True(Wait.Until(() => events.Contains("disconnected 1 GRACEFUL")));
            }
        }

        [Fact]
        public void ListenerGoesOnAfterAFailingConnectHandler()
        {
            Server server = new Server(17803);
            int connected = 0;
            // Only the first handler call throws. A second connection still raising the event
            // shows that a throwing handler does not stop the listener. Interlocked is used
            // because handlers run on the server's threads.
            server.ClientConnected += (s, e) => { if (Interlocked.Increment(ref connected) == 1) throw new InvalidOperationException("handler fault"); };
            using (TcpClient first = Wait.Connect(17803))
            using (TcpClient second = Wait.Connect(17803))
                Assert.True(Wait.Until(() => connected == 2));
        }

        [Fact]
        public void BroadcastGoesOnWhileClientsLeave()
        {
            Server server = new Server(17804);
            using (TcpClient first = Wait.Connect(17804))
            using (TcpClient second = Wait.Connect(17804))
            {
                Assert.True(Wait.Until(() => server.ConnectedClientCount == 2));
                // Close(1) drops the first client, and the broadcast after it must still reach the
                // second.
                server.Close(1);
                server.SendData(-1, "to all");
                Assert.Equal("to all", Wait.Read(second, 6));

                // Fifty clients connect and leave while the loop broadcasts nonstop, so the client
                // list changes during SendData. Any exception from SendData fails the test.
                Task churn = Task.Run(() => { for (int i = 0; i < 50; i++) using (Wait.Connect(17804)) { } });
                while (!churn.IsCompleted)
                    server.SendData(-1, "x");
                churn.Wait();
            }
        }
    }
}
