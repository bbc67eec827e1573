using System;

namespace Lanvarel.MSTAR.Logger
{
    /// <summary>
    /// This class contains static methods that write messages to the log file.
    /// </summary>
    public sealed class SyncLogger
    {
        /// <summary>
        /// Volatile so that the double-checked read in SLogger sees a fully constructed instance.
        /// </summary>
        private static volatile InternalLogger _instance;

        private static readonly object SyncRoot = new Object();

        internal SyncLogger()
        {
        }

        /// <summary>Closes the log file</summary>
        public static void Close()
        {
            try
            {
                SLogger.CloseLog();
            }
            catch
            {
                // Ignore all exceptions
            }
        }
        /// <summary>Logs error message</summary>
        /// <param name="caller">Source of the message</param>
        /// <param name="message">Message Text</param>
        public static void Error(string caller, string message)
        {
            try
            {
                SLogger.Log(InternalLogger.SeverityTable[0], caller, message, true);
            }
            catch
            {
                // Ignore all exceptions
            }
        }
        /// <summary>Logs error message</summary>
        /// <param name="caller">Source of the message</param>
        /// <param name="message">Message Text</param>
        /// <param name="e">Exception</param>
        public static void Error(string caller, string message, Exception e)
        {
            if (e == null)
            {
                Error(caller, message);
                return;
            }
            try
            {
                Error(caller, message + @" " + e + ".\r\nStack Trace:\r\n" + e.StackTrace);
            }
            catch
            {
                // Ignore all exceptions
            }
        }
        /// <summary>Logs info message</summary>
        /// <param name="caller">Source of the message</param>
        /// <param name="message">Message Text</param>
        public static void Info(string caller, string message)
        {
            // This overload skips the call while logging is disabled; the eventLog overloads
            // always call Log so event log entries still go out.
            if (SLogger.Enabled)
            {
                try
                {
                    SLogger.Log(InternalLogger.SeverityTable[2], caller, message, false);
                }
                catch
                {
                    // Ignore all exceptions
                }
            } //enabled
        }
        /// <summary>Logs info message</summary>
        /// <param name="caller">Source of the message</param>
        /// <param name="message">Message Text</param>
        /// <param name="eventLog">If 'true' message will also be written to Event Log</param>
        public static void Info(string caller, string message, bool eventLog)
        {
            try
            {
                SLogger.Log(InternalLogger.SeverityTable[2], caller, message, eventLog);
            }
            catch
            {
                // Ignore all exceptions
            }
        }

        internal static void SetLogger(AppDomain domain)
        {
            // Publishes this domain's logger so a new AppDomain reuses it instead of opening a
            // second file.
            domain.SetData("InternalLoggerInstance", SLogger);
        }
        /// <summary>Logs warning message</summary>
        /// <param name="caller">Source of the message</param>
        /// <param name="message">Message Text</param>
        public static void Warn(string caller, string message)
        {
            if (SLogger.Enabled)
            {
                try
                {
                    SLogger.Log(InternalLogger.SeverityTable[1], caller, message, false);
                }
                catch
                {
                    // Ignore all exceptions
                }
            }
        }
        /// <summary>Logs warning message</summary>
        /// <param name="caller">Source of the message</param>
        /// <param name="message">Message Text</param>
        /// <param name="eventLog">If 'true' message will also be written to Event Log</param>
        public static void Warn(string caller, string message, bool eventLog)
        {
            try
            {
                SLogger.Log(InternalLogger.SeverityTable[1], caller, message, eventLog);
            }
            catch
            {
                // Ignore all exceptions
            }
        }
        /// <summary>
        /// Enable or disable logging
        /// </summary>
        public static bool Enabled
        {
            get { return SLogger.Enabled; }
            set { SLogger.Enabled = value; }
        }

        private static InternalLogger SLogger
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        //It can be set externally - via AppDomain.SetData..Do not re-create it
                        var s = _instance ?? AppDomain.CurrentDomain.GetData(@"InternalLoggerInstance") as InternalLogger;

                        /* create one only if it has not been already created as a result
                         * of us being in AppDomain which has logger already preset
                        */
                        if (s == null)
                            s = new InternalLogger();
                        _instance = s;
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Check Registry Path
        /// </summary>
        public static string RegistryPath
        {
            get { return InternalLogger.RegistryPath; }
        }
    }
}
