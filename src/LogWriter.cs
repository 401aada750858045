using System;
using System.Diagnostics;

namespace PwdMailerService
{
    /// <summary>
    /// Classs for writing logs
    /// </summary>
    public class LogWriter
    {
        //thsi object represents Windows Event Log/File to writelogs
        EventLog eventlog;
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="strpSource">strSource – The source of the log. This is used to separate sources of the log entries.</param>
        /// <param name="strpLogFileName">Name of the log file.</param>
        /// <param name="strpMachineName">Name of the machine.</param>
        public LogWriter(string strpSource, string strpLogFileName, string strpMachineName)
        {
            //check whether source Exists
            if (!EventLog.SourceExists(strpSource, strpMachineName))
            {
                // Creating a source needs administrative rights, so the first run on a machine
                // must have them. The new source only becomes usable once the system registers it.
                EventLog.CreateEventSource(strpSource, strpLogFileName, strpMachineName);
            }
            // Source, Log and machine must match the registration made above; a source already tied
            // to another log makes writes fail.
            eventlog = new EventLog();
            eventlog.Source = strpSource;
            eventlog.Log = strpLogFileName;
            eventlog.MachineName = strpMachineName;

            // set the overflow policy to overwrite old entries as needed
            // Mono's event log does not support overflow policies and throws here.
            try { eventlog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 2); } catch (NotSupportedException) { }
        }
        /// <summary>
        /// Writes logs/exceptions whwere messages are strings
        /// </summary>
        /// <param name="strpModuleName">Module WCFService</param>
        /// <param name="strpClassName">Name of Class in which exception has happened</param>
        /// <param name="strpMethodName">Name of method in which exception has happened</param>
        /// <param name="strpMessage">Exception Message</param>
        /// <param name="peventtype">EventType</param>
        public void WriteLog(string strpModuleName, string strpClassName, string strpMethodName, string strpMessage, EventType peventtype)
        {
            // Any failure while writing, for example a message too long for one entry, is
            // swallowed so logging never throws into the caller; that entry is lost without any
            // signal.
            try
            {
                // Only these three EventType values write an entry; any other value writes nothing
                // but still closes the log.
                if (peventtype == EventType.Information)
                {
                    // The local date and time are put into the text as well, so entries carry the
                    // server's local time and culture formatting in addition to the log's own
                    // timestamp.
                    eventlog.WriteEntry(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() +
                       " : " + strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strpMessage,
                       EventLogEntryType.Information);
                }
                else if (peventtype == EventType.Error)
                {
                    eventlog.WriteEntry(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() +
                        " : " + strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strpMessage,
                        EventLogEntryType.Error);
                }
                else if (peventtype == EventType.Warning)
                {
                    eventlog.WriteEntry(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() +
                       " : " + strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strpMessage,
                       EventLogEntryType.Warning);
                }
                // Close releases the handle after every call; the next WriteEntry reopens it
                // through the Source and Log set in the constructor.
                eventlog.Close();
            }
            catch (Exception)
            {
                eventlog.Close();
            }
        }
        /// <summary>
        /// Writes log/exception where message is byte array
        /// </summary>
        /// <param name="strpModuleName">Module WCFService</param>
        /// <param name="strpClassName">Name of Class in which exception has happened</param>
        /// <param name="strpMethodName">Name of method in which exception has happened</param>
        /// <param name="bapData">Exception Byte Array</param>
        /// <param name="peventtype">EventType</param>
        public void WriteLog(string strpModuleName, string strpClassName, string strpMethodName, byte[] bapData, EventType peventtype)
        {
            try
            {
                // An empty array leaves the message part empty and the entry ends with " : ". A
                // null array throws and is swallowed below, so nothing is written.
                string strMessage = "";
                for (int i = 0; i < bapData.Length; i++)
                {
                    strMessage = strMessage + (char)bapData[i];
                }
                if (peventtype == EventType.Information)
                {
                    eventlog.WriteEntry(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() +
                    " : " + strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strMessage,
                    EventLogEntryType.Information);
                }
                else if (peventtype == EventType.Error)
                {
                    eventlog.WriteEntry(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() +
                    " : " + strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strMessage,
                    EventLogEntryType.Error);
                }
                else if (peventtype == EventType.Warning)
                {
                    eventlog.WriteEntry(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() +
                    " : " + strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strMessage,
                    EventLogEntryType.Warning);
                }
                eventlog.Close();
            }
            catch (Exception)
            {
                eventlog.Close();
            }
        }
    }
}
