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
        /// Hides SerialPort.Open rather than overriding it and swallows failures, so callers cannot
        /// tell whether the port opened.
        /// </summary>
        public void Open()
        {
            try
            {
                base.Open();
                // Keeps the base stream and suppresses its finalizer, so it is not finalized on
                // its own after an unplug; Dispose closes it and re-registers it.
                theBaseStream = this.BaseStream;
                GC.SuppressFinalize(this.BaseStream);
            }
            catch
            {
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
