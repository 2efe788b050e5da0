/*
 * Event argument types that Processor raises to report the outcome of an input; each carries the
 * ClientID passed to Processor.Process plus data for its own case.
 */
using System;

namespace CommandProcessor.Events
{
    public class CommandProcessorEventArgs:EventArgs
    {
        public int ClientID { get; set; }
    }
    public class LogMessageEventArgs : CommandProcessorEventArgs
    {
        public LogMessageEventArgs(int ClientID,String Message)
        {
            this.ClientID = ClientID;
            this.Message = Message;
        }
         public String Message{get;set;}
    }
    public class SetIDentifierCodeEventArgs : CommandProcessorEventArgs
    {
        public SetIDentifierCodeEventArgs(int ClientID, String PortName, String Code)
        {
            this.ClientID = ClientID;
            this.PortName = PortName;
            this.Code = Code;
        }
        public String PortName { get; set; }
        public String Code { get; set; }
    }
    public class UnknownCommandEventArgs : CommandProcessorEventArgs
    {
        public UnknownCommandEventArgs(int ClientID, String Data)
        {
            this.ClientID = ClientID;
            this.Data = Data;
        }
        /// <summary>
        /// Holds the command name as the client sent it, before any upper-casing.
        /// </summary>
        public String Data { get; set; }
    }
    public class InvalidDataEventArgs : CommandProcessorEventArgs
    {
        public InvalidDataEventArgs(int ClientID, string Data)
        {
            this.ClientID = ClientID;
            this.Data = Data;
        }
        /// <summary>
        /// The raw input text, or that text followed by the exception message when processing
        /// threw.
        /// </summary>
        public string Data { get; set; }
    }
}
