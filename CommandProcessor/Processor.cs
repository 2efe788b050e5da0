/*
 * Parses one client message as JSON and turns it into events for subscribers. Process deserializes
 * the text into CommandWrapper and picks a branch. Third-party commands are dispatched by their
 * upper-cased name to handlers that look up their parameters without regard to case. Results leave
 * only through the four events, each raised with this Processor as sender and only when it has
 * subscribers; a command that lacks a required parameter raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandProcessor.Commands;
using CommandProcessor.Events;
using CommandProcessor.Json;

namespace CommandProcessor
{
    public class Processor
    {
        public event EventHandler<LogMessageEventArgs> LogMessage;
        public event EventHandler<SetIDentifierCodeEventArgs> SetIDentifierCode;
        public event EventHandler<UnknownCommandEventArgs> UnknownCommand;
        public event EventHandler<InvalidDataEventArgs> InvalidData;

        /// <summary>
        /// A command takes priority over testThing; input that fails to deserialize or has neither
        /// raises InvalidData with the unchanged text.
        /// </summary>
        public void Process(int ClientID, string Data)
        {
            try
            {
                var commandContainer = Serialization.Deserialize<CommandWrapper>(Data);
                if (commandContainer != null)
                {
                    if (commandContainer.thirdpartyCommand != null)
                    {
                        ProcessThirdPartyCommand(ClientID,commandContainer.thirdpartyCommand);
                    }
                    else if (commandContainer.testThing != null)
                    {
                        RaiseEventLogMessage(new LogMessageEventArgs(ClientID,"TEST THING !!!!"));
                    }
                    else
                    {
                        RaiseEventInvalidData(new InvalidDataEventArgs(ClientID,Data));
                    }
                }
                else
                {
                    RaiseEventInvalidData(new InvalidDataEventArgs(ClientID, Data));
                }
            }
            catch (Exception ex)
            {
                // Failures while handling are reported as InvalidData with the message appended,
                // such as a null command name, a missing parameters dictionary or an exception
                // thrown by a subscriber.
                string sData = String.Format("{0} (Exception: {1})", Data, ex.Message);
                RaiseEventInvalidData(new InvalidDataEventArgs(ClientID, sData));
            }
        }

        private void ProcessThirdPartyCommand(int ClientID, ThirdPartyCommand ThirdpartyCommand)
        {
            String commandName = ThirdpartyCommand.name;
            // Matching ignores case, so "logMessage" and "LOGMESSAGE" both reach
            // ExecuteLogMessage.
            switch(commandName.ToUpper())
            {
                case "LOGMESSAGE":
                    ExecuteLogMessage(ClientID,ThirdpartyCommand);
                    break;
                case "SETIDENTIFIERCODE":
                    ExecuteSetIDentifierCode(ClientID,ThirdpartyCommand);
                    break;
                default:
                    RaiseEventUnknownCommand(new UnknownCommandEventArgs(ClientID, commandName));
                    break;
            }
        }

        private void ExecuteLogMessage(int ClientID,ThirdPartyCommand command)
        {
            // Keys are compared upper-cased; if several keys differ only in case, the first one
            // enumerated is used.
            KeyValuePair<String,String> message = command.parameters.Where(p=>p.Key.ToUpper()=="MESSAGE").FirstOrDefault();
            // A found pair always has a non-null key, so it equals the default pair only when no
            // key matched, and then nothing is raised. Example: parameters {"message":"hi"} raises
            // LogMessage with "hi".
            if(!message.Equals(default(KeyValuePair<String,String>)))
            {
                RaiseEventLogMessage(new LogMessageEventArgs(ClientID,message.Value));
            }
        }

        private void ExecuteSetIDentifierCode(int ClientID,ThirdPartyCommand command)
        {
            KeyValuePair<String, String> portName = command.parameters.Where(p => p.Key.ToUpper() == "PORTNAME").FirstOrDefault();
            KeyValuePair<String, String> code = command.parameters.Where(p => p.Key.ToUpper() == "CODE").FirstOrDefault();
            // PORTNAME and CODE must both be present; if either is missing, the command is dropped
            // with no event.
            if (!portName.Equals(default(KeyValuePair<String, String>)) && !code.Equals(default(KeyValuePair<String, String>)))
            {
                RaiseEventSetIDentifierCode(new SetIDentifierCodeEventArgs(ClientID, portName.Value, code.Value));
            }
        }

        /// <summary>
        /// Each raiser checks for subscribers first, because invoking an event that has none would
        /// throw.
        /// </summary>
        private void RaiseEventLogMessage(LogMessageEventArgs Args)
        {
            if (LogMessage != null) LogMessage(this, Args);
        }
        private void RaiseEventSetIDentifierCode(SetIDentifierCodeEventArgs Args)
        {
            if (SetIDentifierCode != null) SetIDentifierCode(this, Args);
        }
        private void RaiseEventUnknownCommand(UnknownCommandEventArgs Args)
        {
            if (UnknownCommand != null) UnknownCommand(this, Args);
        }
        private void RaiseEventInvalidData(InvalidDataEventArgs Args)
        {
            if(InvalidData != null) InvalidData(this,Args);
        }
    }
}
