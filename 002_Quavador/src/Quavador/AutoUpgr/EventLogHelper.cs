/*
 * Records diagnostics for the upgrade launcher in the Windows Application event log under a fixed
 * source name. When the source cannot be found or created, messages go to message boxes instead.
 * CreateSource must run first, because the flag it sets starts false.
 */
using System;
using System.Diagnostics;
using System.Media;

namespace Quavador.AutoUpgr
{
    public static class EventLogHelper
    {
        public const string EventSource = "QuavadorStart";
        /// <summary>
        /// Set only by CreateSource, and read by WriteEntry to choose between the event log and the
        /// message-box fallback.
        /// </summary>
        private static bool _canWriteToEventLog= false;
        /// <summary>
        /// Sets the flag true if the source already exists or is created here. It sets the flag
        /// false if either step throws, for example when the process lacks the rights to register a
        /// source.
        /// </summary>
        public static void CreateSource()
        {
            try
            {
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, "Application");
                    _canWriteToEventLog = true;
                }
                else
                    _canWriteToEventLog = true;
            }
            catch (Exception ex)
            {
                _canWriteToEventLog = false;
            }
        }

        /// <summary>
        /// Without the event log, Information and SuccessAudit entries are dropped. Every other
        /// entry type is shown in a message box.
        /// </summary>
        public static void WriteEntry(String message, EventLogEntryType entryType)
        {
            if (_canWriteToEventLog)
                EventLog.WriteEntry(EventSource, message, entryType);
            else
                switch (entryType)
                {
                    case EventLogEntryType.Information:
                    case EventLogEntryType.SuccessAudit:
                        break;
                    default:
                        System.Windows.Forms.MessageBox.Show(message);
                        break;
                }
        }
    }
}
