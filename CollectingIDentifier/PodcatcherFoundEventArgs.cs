/*
 * Event data and matching handler delegate for reporting a podcatcher by its id, tour number and
 * tour language.
 */
using System;

namespace CollectingIDentifier
{
    public delegate void PodcatcherFoundEventHandler(object sender, PodcatcherFoundEventArgs e);
    public class PodcatcherFoundEventArgs : EventArgs
    {
        public PodcatcherFoundEventArgs()
        {
        }

        /// <summary>
        /// Copies three fields from the payload; a null argument throws NullReferenceException.
        /// </summary>
        public PodcatcherFoundEventArgs(PodcatcherDataObject PodcatcherData)
        {
            PodcatcherId = PodcatcherData.podcatcherID;
            TourId = PodcatcherData.tourID;
            TourLanguage = PodcatcherData.tourLanguage;
        }

        public string PodcatcherId { get; set; }
        public int TourId { get; set; }
        public string TourLanguage { get; set; }
    }
}
