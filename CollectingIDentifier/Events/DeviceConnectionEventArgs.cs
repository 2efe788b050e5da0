/*
 * Describes a device connecting or disconnecting: the port involved, null on an unmatched
 * disconnect, and whether a periodic poll rather than a WMI event found it.
 */
using System;

namespace CollectingIDentifier.Events
{
    public class DeviceConnectionEventArgs : EventArgs
    {
        public DeviceConnectionEventArgs()
        {
        }

        public DeviceConnectionEventArgs(CollectingIDentifierSerialPort CollectingIDentifier, bool FoundByPolling = false)
        {
            this.CollectingIDentifier = CollectingIDentifier;
            this.FoundByPolling = FoundByPolling;
        }

        public CollectingIDentifierSerialPort CollectingIDentifier { get; private set; }

        public bool FoundByPolling { get; set; }
    }
}
