/*
 * Hosts the Communication service for local GUI clients on a named-pipe endpoint called "GUI", and
 * opens it as soon as the provider is constructed. SendMessage forwards text to Communication's
 * static SendMessage. Close shuts down the host.
 */
using IPC.WCF;
using System;
using System.ServiceModel;

namespace Service.ServiceIPC.WCF
{
    public class WCFProvider
    {
        private readonly ServiceHost _ServiceProvider;

        public WCFProvider()
        {
            _ServiceProvider = new ServiceHost(typeof(IPC.WCF.Communication), new Uri[] { new Uri("net.pipe://localhost/CollectingIDentifier/") });
            _ServiceProvider.AddServiceEndpoint(typeof(ICommunication), new NetNamedPipeBinding(), "GUI");
            _ServiceProvider.Open();
        }

        public void SendMessage(string Message)
        {
            Communication.SendMessage(Message);
        }

        public void Close()
        {
            _ServiceProvider.Close();
        }
    }
}
