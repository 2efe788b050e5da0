/*
 * Generic packet envelope read by Newtonsoft: one collectingIDentifier member holding code,
 * firmware, protocol, sequence number and packet type, with the type-specific payload typed as T
 * in parameters.
 */
using System;
using System.Runtime.Serialization.Json;

namespace CollectingIDentifier.Json
{
    public class CIDObject<T> : IcidObject where T: IParameters
    {
        public CollectingIDentifier<T> collectingIDentifier { get; set; }

        public class CollectingIDentifier<T1>
        {
            public string identifierCode { get; set; }

            public string identifierFirmware { get; set; }

            public int identifierProtocol { get; set; }

            public Int64 sequenceNumber { get; set; }

            public string packetType { get; set; }

            public T1 parameters { get; set; }
        }
    }
}
