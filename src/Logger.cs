/*
 * Writes information, error and warning entries to the Windows event log through one shared
 * EventLog instance. The static constructor runs before any write method. It reads the log name
 * and source from the EventLogName and EventLogSource app settings, keeping the field defaults
 * when a key is missing. It then registers the source and opens the log.
 */
using System;
using System.Diagnostics;
using System.Configuration;

namespace BLL.Workflows
{
    public class Logger
    {
        private static EventLog _EventLog;
        private static readonly string _LogName = "WORKFLOW ENGINE";
        private static readonly string _LogSource = "Workflow";

        static Logger()
        {
            // The field initializers have already set the defaults, so a null setting falls back
            // to them. These overrides must come before RegisterEventLog so the source is created
            // under the configured names.
            _LogName = ConfigurationManager.AppSettings.Get("EventLogName") ?? _LogName;
            _LogSource = ConfigurationManager.AppSettings.Get("EventLogSource") ?? _LogSource;
            RegisterEventLog();
        }

        static void RegisterEventLog()
        {
            // CreateEventSource throws for a source that already exists, so it is called only when
            // the source is missing.
            if(!EventLog.SourceExists(_LogSource))
            {
                EventLog.CreateEventSource(_LogSource, _LogName);
            }
            // "." targets the local machine. Info, Error and Warn all write through this one
            // instance.
            _EventLog = new EventLog(_LogName, ".", _LogSource);
            // Caps the log at 4096 KB and, when full, overwrites entries older than 7 days, where
            // the event log supports it; Mono's file-based log throws NotSupportedException.
            try
            {
                _EventLog.MaximumKilobytes = 4096;
                _EventLog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 7);
            }
            catch (NotSupportedException) { }
        }

        /// <summary>
        /// Each writer differs only in the entry type attached to the message.
        /// </summary>
        public static void Info(String info)
        {
            _EventLog.WriteEntry(info, EventLogEntryType.Information);            
        }

        public static void Error(String error)
        {
            
            _EventLog.WriteEntry(error, EventLogEntryType.Error);
            
        }

        public static void Warn(String warn)
        {
            
            _EventLog.WriteEntry(warn, EventLogEntryType.Warning);
            
        }
    }
}
