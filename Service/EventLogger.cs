/*
 * Writes a message to the Windows Application event log under the service's own source. If that
 * source is not registered yet, it is created first, which needs administrative rights.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Service
{
    public class EventLogger
    {
        public static void Write(string Message, System.Diagnostics.EventLogEntryType EntryType = EventLogEntryType.Information)
        {
            String CIDeventSource = "Collecting IDentifier Service";
            String CIDeventLog = "Application";

            if (!EventLog.SourceExists(CIDeventSource))
                System.Diagnostics.EventLog.CreateEventSource(CIDeventSource, CIDeventLog);

            System.Diagnostics.EventLog.WriteEntry(CIDeventSource, Message, EntryType);
        }
    }
}
