/*
 * Data-contract snapshot of one open port's name, firmware and identifier code, built fresh by
 * Manager.CollectingIDentifierModels.
 */
using System.Runtime.Serialization;

namespace CollectingIDentifier.Models
{
    [DataContract]
    public class CollectingIDentifier
    {
        [DataMember]
        public string PortName { get; set; }

        [DataMember]
        public string FirmwareVersion { get; set; }

        [DataMember]
        public string IDentifierCode { get; set; }

    }
}
