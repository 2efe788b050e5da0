using System;
using System.IO.Ports;
using System.IO;

namespace CollectingIDentifier
{
    /// <summary>
    /// SerialPort subclass that carries the PnP device id and the last reported firmware and code,
    /// both "unknown" until a heartbeat arrives.
    /// </summary>
    public class CollectingIDentifierSerialPort : SerialPort
    {
        #region Fields
        Stream theBaseStream;
        #endregion

        #region Properties
        public string DeviceId { get; private set; }
        public string FirmwareVersion { get; set; }
        public string IDentifierCode { get; set; }
        /// <summary>
        /// The start of a packet whose rest has not arrived yet; null when there is none.
        /// </summary>
        public string PartialPacket { get; set; }
        #endregion

        #region Constructors
        public CollectingIDentifierSerialPort(string DeviceId, string portName) : base(portName)
        {
            this.DeviceId = DeviceId;
            FirmwareVersion = "unknown";
            IDentifierCode = "unknown";
        }
        #endregion

        #region Methods
        /// <summary>
        /// Hides SerialPort.Open rather than overriding it; returns false when the port could not
        /// be opened (busy, missing or denied).
        /// </summary>
        public bool Open()
        {
            try
            {
                base.Open();
                // Keeps the base stream and suppresses its finalizer, so it is not finalized on
                // its own after an unplug; Dispose closes it and re-registers it.
                theBaseStream = this.BaseStream;
                GC.SuppressFinalize(this.BaseStream);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// theBaseStream is null when Open failed; the resulting exception is caught, so base
        /// disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.Container != null)
            {
                this.Container.Dispose();
            }
            try
            {
                if (theBaseStream.CanRead)
                {
                    theBaseStream.Close();
                    GC.ReRegisterForFinalize(theBaseStream);
                }
            }
            catch
            {
            }
            base.Dispose(disposing);
        }
        #endregion

    }
}
