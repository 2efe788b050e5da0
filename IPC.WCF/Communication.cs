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
        /// from static code. Calls come on pool threads, so it is read and changed under its own
        /// lock.
        /// </summary>
        static readonly List<IClientCallback> _CallbackChannels = new List<IClientCallback>();

        public void SubscribeClient()
        {
            IClientCallback Callback = OperationContext.Current.GetCallbackChannel<IClientCallback>();
            // Hooks are attached on every call, even for a client already in the list.
            OperationContext.Current.Channel.Faulted += new System.EventHandler(Channel_Faulted);
            OperationContext.Current.Channel.Closed += new System.EventHandler(Channel_Closed);

            // Subscribing twice adds nothing and sends no second welcome.
            lock (_CallbackChannels)
            {
                if (!_CallbackChannels.Contains(Callback))
                {
                    _CallbackChannels.Add(Callback);
                    // The number is the list count after adding, so it can repeat once earlier
                    // clients leave: three subscribe, one leaves, the next is told #3.
                    Callback.OnMessage("Welcome, client #" + _CallbackChannels.Count);
                }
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

        /// <summary>
        /// Goes over a copy of the list; a subscriber whose channel has faulted, and is not yet
        /// removed, is passed over so the others are still told.
        /// </summary>
        public static void SendMessage(string Message)
        {
            IClientCallback[] Items;
            lock (_CallbackChannels) Items = _CallbackChannels.ToArray();
            foreach (IClientCallback Item in Items)
            {
                try { Item.OnMessage(Message); } catch (System.Exception) { }
            }
        }

        public static void DeviceChanged()
        {
            IClientCallback[] Items;
            lock (_CallbackChannels) Items = _CallbackChannels.ToArray();
            foreach (IClientCallback Item in Items)
            {
                try { Item.OnDeviceChange(); } catch (System.Exception) { }
            }
        }

        private void Channel_Closed(object sender, System.EventArgs e)
        {
            // The sender is the channel object from OperationContext, cast to the callback type.
            IClientCallback Callback = (IClientCallback)sender;
            lock (_CallbackChannels) _CallbackChannels.Remove(Callback);
        }

        private void Channel_Faulted(object sender, System.EventArgs e)
        {
            IClientCallback Callback = (IClientCallback)sender;
            lock (_CallbackChannels) _CallbackChannels.Remove(Callback);
        }
    }
}
