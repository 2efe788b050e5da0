/*
 * Names the serial port whose firmware version or identifier code a heartbeat has just changed.
 */
using System;

namespace CollectingIDentifier.Events
{
    public class DeviceIdentificationEventArgs : EventArgs
    {
        public DeviceIdentificationEventArgs(CollectingIDentifierSerialPort CollectingIDentifier)
        {
            this.CollectingIDentifier = CollectingIDentifier;
        }
        
        public CollectingIDentifierSerialPort CollectingIDentifier { get; private set; }
    }
}
