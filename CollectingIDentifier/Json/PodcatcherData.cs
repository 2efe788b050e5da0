/*
 * Payload of a podcatcherdata packet as read on the Newtonsoft path.
 */
using System;
using System.Runtime.Serialization.Json;

namespace CollectingIDentifier.Json
{
    public class PodcatcherData : IParameters
    {
        public Int64 visitorID { get; set; }

        public string podcatcherID { get; set; }

        public string podcatcherFirmware { get; set; }

        public int tourID { get; set; }

        public string tourLanguage { get; set; }

        public int tourStartTime { get; set; }

        public DateTime tourStartDateTime
        {
            get
            {
                // tourStartTime counts seconds from the fixed epoch built here, so 3600 gives one
                // hour after it. The result has DateTimeKind.Unspecified.
                DateTime EpochDate = new DateTime(2009, 01, 01);
                return EpochDate.AddSeconds(tourStartTime);
            }
        }

        public Int32?[] tourVariables { get; set; }
    }
}
