/*
 * Data-contract shape of the inner packet that Manager reads from every incoming chunk: header
 * fields plus a parameters object.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace CollectingIDentifier
{
    [DataContract]
    public class Packet
    {
        [DataMember]
        public string identifierCode { get; set; }

        [DataMember]
        public string identifierFirmware { get; set; }

        [DataMember]
        public int identifierProtocol { get; set; }

        [DataMember]
        public long sequenceNumber { get; set; }

        [DataMember]
        public string packetType { get; set; }

        /// <summary>
        /// The JSON member parameters is read as PodcatcherDataObject whatever packetType says.
        /// </summary>
        [DataMember(Name = "parameters")]
        public PodcatcherDataObject PodcatcherData { get; set;}

        /// <summary>
        /// Declared without override, so it hides object.ToString and runs only through a
        /// Packet-typed reference.
        /// </summary>
        public string ToString()
        {
            return String.Format("Packet of type '{0}'. Sequence #: {1}", packetType, sequenceNumber);
        }
         
    }
}
