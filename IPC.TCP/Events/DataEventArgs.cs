/*
 * Pairs a client with data sent to or received from it, already decoded to a string.
 */
using System;

namespace IPC.TCP.Events
{
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(IdentifiedClient client, string Data)
        {
            this.Client = client;
            this.Data = Data;
        }

        public IdentifiedClient Client { get; set; }
        public string Data { get; set; }
    }
}
