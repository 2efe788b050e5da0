/*
 * Ties a server-assigned ID, counting up from 1, to an accepted TCP connection.
 */
using System.Net.Sockets;

namespace IPC.TCP
{
    public class IdentifiedClient
    {
        public IdentifiedClient(int clientid, TcpClient tcpclient)
        {
            ClientID = clientid;
            TCPClient = tcpclient;
        }

        public int ClientID { get; set; }
        public TcpClient TCPClient { get; set; }
    }
}
