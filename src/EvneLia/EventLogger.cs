/*
 * Writes messages to the Windows event log under one fixed source in the Application log, as
 * errors, audits, information or warnings. Every public Log method goes through getInstance, which
 * on first use registers the source if it is missing and caches one EventLog for all later writes.
 */
using System;
using System.Diagnostics;
using System.IO;



namespace EvneLia
{
    public class EventLogger
    {
        private static readonly string LOG_SOURCE = "Easy USB Transfer";

        private static EventLog myLog;

        /// <summary>
        /// Once myLog is set, later calls skip the source check entirely.
        /// </summary>
        private static EventLog getInstance()
        {
            if (myLog == null)
            {
                if (!EventLog.SourceExists(LOG_SOURCE))
                {

                    EventLog.CreateEventSource(LOG_SOURCE, "Application");
                    //Need a bit of time for the source to be available...
                    System.Threading.Thread.Sleep(1500);
                }

                myLog = new EventLog();
                myLog.Source = LOG_SOURCE;
            }
            return myLog;
        }

        public static EventLog Log
        {
            // Returns the cached instance without creating it, so it is null until some Log method
            // has run.
            get { return myLog; }
        }

        public static void LogException(String msg, Exception exc)
        {
            // The entry holds the message, exception message, stack trace and help link, separated
            // by blank lines; a null help link leaves only an empty line.
            StringWriter sw = new StringWriter();
            sw.WriteLine(msg);
            sw.WriteLine();
            sw.WriteLine(exc.Message);
            sw.WriteLine();
            sw.WriteLine(exc.StackTrace);
            sw.WriteLine();
            sw.WriteLine(exc.HelpLink);
            getInstance().WriteEntry(sw.ToString(), EventLogEntryType.Error);
        }

        public static void LogAudit(String msg)
        {
            getInstance().WriteEntry(msg, EventLogEntryType.SuccessAudit);
        }

        public static void LogInfo(String msg)
        {
            getInstance().WriteEntry(msg, EventLogEntryType.Information);
        }

        public static void LogWarning(String msg)
        {
            getInstance().WriteEntry(msg, EventLogEntryType.Warning);
        }

        private static string GetFormatedDate(DateTime dateTime)
        {
            // The "f" pattern gives the full date with a short time, spelled in the current UI
            // culture.
            return dateTime.ToString("f", System.Globalization.CultureInfo.CurrentUICulture);
        }
    }
}
