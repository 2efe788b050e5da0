/*
 * Heartbeat payload type for CIDObject: an integer array of debug states.
 */
using System.Runtime.Serialization.Json;

namespace CollectingIDentifier.Json
{
    public class IDentifierHeartbeat : IParameters
    {
        public int[] debugStates { get; set; }
    }
}
