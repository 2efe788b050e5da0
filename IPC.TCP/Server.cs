using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IPC.TCP.Events;

namespace IPC.TCP
{
    public class Server
    {
        #region PROPERTIES
        /// Port on which the server listens
        public int Port { get; private set; }        

        /// Number of connected clients
        public int ConnectedClientCount { get { return _IdentifiedClients.Count; } }
        #endregion


        #region MEMBERS
        private TcpListener tcpListener;
        private Thread listenThread;
        private int _ClientCounter = 0;
        private List<IdentifiedClient> _IdentifiedClients = new List<IdentifiedClient>();
        private Object _SendLock = new Object();
        #endregion


        #region CONSTRUCTOR
        public Server(int ListenOnPort)
        {
            Port = ListenOnPort;

            try
            {
                // Start Listner Thread (accepts connections)
                this.tcpListener = new TcpListener(IPAddress.Any, ListenOnPort);
                this.listenThread = new Thread(new ThreadStart(ListenForClients));
                listenThread.Name = "Listenthread (TCPServer)";
                listenThread.IsBackground = true;
                this.listenThread.Start();   
            }
            catch (Exception)
            {
            }
        }
        #endregion
        

        #region EVENTHANDLING
        public event EventHandler<ClientConnectionEventArgs> ClientConnected;
        public event EventHandler<ClientConnectionEventArgs> ClientDisconnected;
        public event EventHandler<DataEventArgs> DataReceived;
        public event EventHandler<DataEventArgs> DataSent;
        #endregion

        
        #region MAIN METHODS      

        /// Send data
        /// If clientID is -1, the data is sent to all connected clients
        public void SendData(int ClientID, byte[] Data)
        {
            // Encoding.Default is the machine's ANSI code page, so the DataSent text can differ
            // from what the string overload encoded as ASCII.
            string DataASString = System.Text.Encoding.Default.GetString(Data);

            // Any ID of zero or less, not only -1, takes the broadcast branch; IDs start at 1, so
            // no single client has one of these.
            if (ClientID > 0)
            {
                // First throws InvalidOperationException when no client holds this ID, including
                // one already removed after a disconnect.
                IdentifiedClient IDC;
                lock (_IdentifiedClients) IDC = _IdentifiedClients.First(idc => idc.ClientID == ClientID);
                NetworkStream clientStream = IDC.TCPClient.GetStream();

                // One write at a time, so two senders' bytes never interleave on a stream.
                lock (_SendLock) clientStream.Write(Data, 0, Data.Length);

                RaiseEventDataSent(new DataEventArgs(IDC, DataASString));
            }
            else
            {
                // Reader threads remove clients from the list meanwhile, so the broadcast goes over
                // a copy of it; a client that is gone or fails to take the data is skipped.
                IdentifiedClient[] Clients;
                lock (_IdentifiedClients) Clients = _IdentifiedClients.ToArray();
                foreach (var IDC in Clients)
                {
                    try
                    {
                        NetworkStream clientStream = IDC.TCPClient.GetStream();
                        lock (_SendLock) clientStream.Write(Data, 0, Data.Length);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    RaiseEventDataSent(new DataEventArgs(IDC, DataASString));
                }
            }    
        }

        /// Send string data
        /// If clientID is -1, the data is sent to all connected clients
        public void SendData(int ClientID, string Data)
        {
            // ASCII turns every character above 127 into '?', so non-ASCII text arrives altered.
            ASCIIEncoding encoder = new ASCIIEncoding();
            SendData(ClientID, encoder.GetBytes(Data));
        }
        
        /// Closes a specific connection.
        public void Close(int ClientID)
        {
            IdentifiedClient IDC;
            lock (_IdentifiedClients) IDC = _IdentifiedClients.FirstOrDefault(idc => idc.ClientID == ClientID);
            if (IDC != null)
            {
                // Only the socket is closed here; the reader thread then fails or reads zero,
                // raises ClientDisconnected and removes the entry.
                IDC.TCPClient.Close();            
            }
        }
        #endregion


        #region CLIENT HANDLING
        private void ListenForClients()
        {
            try
            {
                // Inside the try, so a port already in use ends this thread, not the process.
                this.tcpListener.Start();
                while (true)
                {
                    //blocks until a client has connected to the server
                    TcpClient Client;
                    try
                    {
                        Client = this.tcpListener.AcceptTcpClient();
                    }
                    // A failed accept (such as a connection reset before it was taken) costs that
                    // connection alone; the listener goes on.
                    catch (SocketException)
                    {
                        continue;
                    }
                    // Only this thread increments the counter, so IDs run 1, 2, 3 and are never
                    // reused within one Server.
                    _ClientCounter += 1;
                    IdentifiedClient IDC = new IdentifiedClient(_ClientCounter, Client);
                    // The client is listed before its reader thread starts, because that thread
                    // looks itself up by ID in this list.
                    lock (_IdentifiedClients) _IdentifiedClients.Add(IDC);
         
                    //create a thread to handle client-communication
                    Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientConnection));
                    clientThread.Name = "TCPServer handle client thread";
                    clientThread.IsBackground = true;
                    // The ID is passed by value, so the thread finds its own client even after the
                    // counter moves on.
                    clientThread.Start(_ClientCounter);

                    // ClientConnected is raised after the reader starts, so DataReceived for this
                    // client can come first. A handler that throws does not end the listener.
                    try
                    {
                        RaiseEventClientConnected(new ClientConnectionEventArgs(IDC));
                    }
                    catch (Exception)
                    {}
                }
            }
            catch (ThreadAbortException)
            {
                
            }
            catch (Exception)
            {}
        }

        private void HandleClientConnection(object clientID)
        {
            int ClientID = (int)clientID;

            // First throws rather than returning null, so this check never fails; the entry is
            // always present because it was added before the thread started.
            IdentifiedClient IDC;
            lock (_IdentifiedClients) IDC = _IdentifiedClients.First(idc => idc.ClientID == ClientID);
            if (IDC != null)
            {
                NetworkStream clientStream = IDC.TCPClient.GetStream();
                // A read returns at most 4096 bytes, so one message the client sent may arrive as
                // several DataReceived events, or several as one.
                byte[] message = new byte[4096];
                while (true)
                {
                    int bytesRead = 0;
                    
                    try
                    {
                        //blocks until a client sends a message
                        bytesRead = clientStream.Read(message, 0, message.Length);
                    }
                    catch (Exception)
                    {
                        RaiseEventClientDisconnected(new ClientConnectionEventArgs(IDC, ClientConnectionEventArgs.DISCONNECTIONSTATE.UNGRACEFUL));
                        lock (_IdentifiedClients) _IdentifiedClients.Remove(IDC);
                        break;
                    }
                    
                    // Read returning 0 means the peer shut down its side in order, hence GRACEFUL.
                    if (bytesRead == 0)
                    {
                        RaiseEventClientDisconnected(new ClientConnectionEventArgs(IDC, ClientConnectionEventArgs.DISCONNECTIONSTATE.GRACEFUL));
                        lock (_IdentifiedClients) _IdentifiedClients.Remove(IDC);
                        break;
                    }

                    byte[] ReceivedData = new byte[bytesRead];
                    Array.Copy(message, ReceivedData, bytesRead);
                    var DataASString = System.Text.Encoding.Default.GetString(ReceivedData);     

                    RaiseEventDataReceived(new DataEventArgs(IDC, DataASString));
                }

                IDC.TCPClient.Close();
                // The client was already removed before the break; removing again is harmless, as
                // Remove on a missing item returns false.
                lock (_IdentifiedClients) _IdentifiedClients.Remove(IDC);
            }
        }
        #endregion


        #region RAISE EVENTS
        private void RaiseEventClientConnected(ClientConnectionEventArgs Args)
        {
            // Handlers run on the listener or reader thread, not the thread that created the
            // Server.
            if (ClientConnected != null) ClientConnected(this, Args);
        }

        private void RaiseEventClientDisconnected(ClientConnectionEventArgs Args)
        {
            if (ClientDisconnected != null) ClientDisconnected(this, Args);
        }

        private void RaiseEventDataReceived(DataEventArgs Args)
        {
            if (DataReceived != null) DataReceived(this, Args);
        }

        private void RaiseEventDataSent(DataEventArgs Args)
        {
            if (DataSent != null) DataSent(this, Args);
        }
        #endregion
    }
}
