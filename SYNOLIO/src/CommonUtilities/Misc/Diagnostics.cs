using System.Reflection;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;

namespace CommonUtilities.Misc
{
    public class Diagnostics
    {
        /// <summary>
        /// Writes an entry in the Application event log
        /// </summary>
        /// <param name="strMyApp">Application name, used as the event source</param>
        /// <param name="strEvent">Event to be printed</param>
        /// <param name="rawData">Extra Raw Data to be printed</param>
        /// <param name="type">Type of event (info, error, warn, etc)</param>
        public static void WriteEventToWindowsLog(string strMyApp, string strEvent, byte[] rawData, EventLogEntryType type)
        {
            try
            {
                // Only the exceptions caught below are swallowed, so logging cannot fail the
                // caller for those reasons. Any other exception type still propagates.
                if (!EventLog.SourceExists(strMyApp))
                {
                    try
                    {
                        // If another process registers the same source after the check,
                        // CreateEventSource throws ArgumentException. That exception is ignored
                        // here and the write still goes ahead.
                        EventLog.CreateEventSource(strMyApp, "Application");
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                }

                using (EventLog eventLog = new EventLog())
                {
                    eventLog.Source = strMyApp;
                    try
                    {
                        // Event id and category are always 0. rawData may be null, as the overload
                        // below passes.
                        eventLog.WriteEntry(strEvent, type, 0, 0, rawData);
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                }
            }
            catch (System.Security.SecurityException) { }
        }

        /// <summary>
        /// Writes an entry in the Application event log
        /// </summary>
        /// <param name="strMyApp">Application name, used as the event source</param>
        /// <param name="strEvent">Event to be printed</param>
        /// <param name="type">Type of event (info, error, warn, etc)</param>
        public static void WriteEventToWindowsLog(string strMyApp, string strEvent, EventLogEntryType type)
        {
            WriteEventToWindowsLog(strMyApp, strEvent, null, type);
        }

        /// <summary>
        /// Writes an entry in the Application event log, using the executing assembly name as source
        /// </summary>
        /// <param name="strEvent">Event to be printed</param>
        /// <param name="type">Type of event (info, error, warn, etc)</param>
        public static void WriteEventToWindowsLog(string strEvent, EventLogEntryType type)
        {
            // The executing assembly is the one holding this code, not the caller's. Every entry
            // from this overload logs under this library's full name, including version, culture
            // and key token.
            WriteEventToWindowsLog(Assembly.GetExecutingAssembly().FullName, strEvent, type);
        }

        /// <summary>
        /// Initialize an AppDomain with a given name
        /// </summary>
        /// <param name="name">App domain's name</param>
        /// <returns>The created app domain</returns>
        public static AppDomain InitAppDomain(string name)
        {
            System.AppDomainSetup setup = new System.AppDomainSetup();
            System.Security.Policy.Evidence baseEvidence = AppDomain.CurrentDomain.Evidence;
            // The new domain reuses the current domain's evidence and a default AppDomainSetup.
            return AppDomain.CreateDomain(name, baseEvidence, setup);
        }
    }
}
