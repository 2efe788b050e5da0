/*
 * Declares the one-way calls the service makes back to each subscribed client.
 */
using System.ServiceModel;

namespace IPC.WCF
{
    public interface IClientCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnMessage(string Message);

        [OperationContract(IsOneWay = true)]
        void OnDeviceChange();
    }
}
