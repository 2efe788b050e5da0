/*
 * Defines the duplex service contract that clients call, with IClientCallback as the contract for
 * calls back to them.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace IPC.WCF
{
    [ServiceContract(CallbackContract = typeof(IClientCallback))]
    public interface ICommunication
    {
        [OperationContract]
        string HelloWorld();

        /// <summary>
        /// Clients get callbacks only after calling this.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SubscribeClient();

        [OperationContract]
        List<CollectingIDentifier.Models.CollectingIDentifier> GetCollectingIDentifiers();

        [OperationContract(IsOneWay = true)]
        void SetIDentifierCode(string PortName, string Code);
    }
}
