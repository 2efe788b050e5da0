/*
 * Data-contract holder for an integer array of debug states.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;

namespace CollectingIDentifier
{
    [DataContract]
    public class HeartbeatDataObject
    {
        [DataMember]
        public int[] debugStates { get; set; }
    }
}
