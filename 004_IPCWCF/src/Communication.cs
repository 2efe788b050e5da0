using CollectingIDentifier;
using System.Collections.Generic;
using System.ServiceModel;

namespace IPC.WCF
{
    /// <summary>
    /// Reentrant lets a callback made from inside an operation return to the service without
    /// deadlocking; with no synchronization context, calls run on pool threads.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class Communication : ICommunication
    {
        /// <summary>
        /// Shared by every service instance, so SendMessage and DeviceChanged reach all subscribers
        /// from static code.
        /// </summary>
        static readonly List<IClientCallback> _CallbackChannels = new List<IClientCallback>();

        public void SubscribeClient()
        {
            IClientCallback Callback = OperationContext.Current.GetCallbackChannel<IClientCallback>();
            // Hooks are attached on every call, even for a client already in the list.
            OperationContext.Current.Channel.Faulted += new System.EventHandler(Channel_Faulted);
            OperationContext.Current.Channel.Closed += new System.EventHandler(Channel_Closed);

            // Subscribing twice adds nothing and sends no second welcome.
            if (!_CallbackChannels.Contains(Callback))
            {
                _CallbackChannels.Add(Callback);
                // The number is the list count after adding, so it can repeat once earlier clients
                // leave: three subscribe, one leaves, the next is told #3.
                Callback.OnMessage("Welcome, client #" + _CallbackChannels.Count);
            }
        }

        public List<CollectingIDentifier.Models.CollectingIDentifier> GetCollectingIDentifiers()
        {
            return Manager.SingleInstance.CollectingIDentifierModels;
        }

        public string HelloWorld()
        {
            return "Hello World!";
        }

        public void SetIDentifierCode(string PortName, string Code)
        {
            Manager.SingleInstance.SetIDentifierCode(PortName, Code);
        }

        public static void SendMessage(string Message)
        {
            foreach (IClientCallback Item in _CallbackChannels)
            {
                Item.OnMessage(Message);
            }
        }

        public static void DeviceChanged()
        {
            foreach (IClientCallback Item in _CallbackChannels)
            {
                Item.OnDeviceChange();
            }
        }

        private void Channel_Closed(object sender, System.EventArgs e)
        {
            // The sender is the channel object from OperationContext, cast to the callback type.
            IClientCallback Callback = (IClientCallback)sender;
            _CallbackChannels.Remove(Callback);
        }

        private void Channel_Faulted(object sender, System.EventArgs e)
        {
            IClientCallback Callback = (IClientCallback)sender;
            _CallbackChannels.Remove(Callback);
        }
    }
}
