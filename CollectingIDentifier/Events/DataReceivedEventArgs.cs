/*
 * Carries one rejoined chunk of received text together with the serial port it came from, for the
 * manager's DataReceived event.
 */
using System;

namespace CollectingIDentifier.Events
{
    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(CollectingIDentifierSerialPort CollectingIDentifier, string data)
        {
            this.CollectingIDentifier = CollectingIDentifier;
            Data = data;
        }

        public CollectingIDentifierSerialPort CollectingIDentifier { get; private set; }

        public string Data { get; private set; }
    }

    
}
