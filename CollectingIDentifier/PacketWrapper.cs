/*
 * Outer JSON shape that Manager deserializes every incoming chunk into; its one member holds the
 * packet.
 */
using System.Runtime.Serialization;

namespace CollectingIDentifier
{
    [DataContract]
    public class PacketWrapper
    {
        [DataMember]
        public Packet collectingIDentifier { get; set; }
       
    }
}
