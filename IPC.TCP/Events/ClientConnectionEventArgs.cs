/*
 * Carries the client a connect or disconnect event concerns, plus how any disconnect came about.
 */
using System;

namespace IPC.TCP.Events
{
    public class ClientConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// The one-argument constructor sets IRRELEVANT, as for connect events; the server reports
        /// UNGRACEFUL when a read throws and GRACEFUL when a read returns zero bytes.
        /// </summary>
        public enum DISCONNECTIONSTATE
        {
            IRRELEVANT = 0,
            GRACEFUL = 1,
            UNGRACEFUL = 2,
        }

        public ClientConnectionEventArgs(IdentifiedClient client, DISCONNECTIONSTATE DisconnectionState)
        {
            Client = client;
            this.DisconnectionState = DisconnectionState;
        }

        public ClientConnectionEventArgs(IdentifiedClient client)
        {
            this.Client = client;
            DisconnectionState = DISCONNECTIONSTATE.IRRELEVANT;
        }

        public IdentifiedClient Client { get; set; }
        public DISCONNECTIONSTATE DisconnectionState { get; set; }
    }
}
