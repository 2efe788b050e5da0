/*
 * Data-contract payload of a podcatcher packet, with tour start held as raw seconds and exposed as
 * a DateTime.
 */
using System;
using System.Runtime.Serialization;

namespace CollectingIDentifier
{
    [DataContract]
    public class PodcatcherDataObject
    {
        [DataMember]
        public Int64 visitorID { get; set; } 

        [DataMember]
        public string podcatcherID { get; set; }

        [DataMember]
        public string podcatcherFirmware { get; set; }

        [DataMember]
        public int tourID { get; set; }

        [DataMember]
        public string tourLanguage { get; set; }

        /// <summary>
        /// The JSON name tourStartTime is mapped onto this field, leaving the name free for the
        /// computed DateTime below.
        /// </summary>
        [DataMember(Name = "tourStartTime")]
        public int tourStartTimeEpoch { get; set; }

        public DateTime tourStartTime 
        {
            get
            {
                DateTime EpochDate = new DateTime(2009, 01, 01);
                // Seconds from the fixed epoch built on the line above, so 86400 gives the day
                // after it.
                return EpochDate.AddSeconds(tourStartTimeEpoch);
            }
        }

        /// <summary>
        /// Nullable entries let a JSON null in the array stay null instead of failing the read.
        /// </summary>
        [DataMember]
        public int?[] tourVariables { get; set; }
    }

    
}
