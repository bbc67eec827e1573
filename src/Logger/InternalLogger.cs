using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Lanvarel.MSTAR.Explorer;

namespace Lanvarel.MSTAR.Logger
{
    /// <summary>
    /// Derives from MarshalByRefObject so one instance can be shared across AppDomains through
    /// SetData.
    /// </summary>
    class InternalLogger : MarshalByRefObject
    {
        // Created private event source name
        private const string EventSourceName = "Lanvarel MStar-TK Fiscal Printer";
        private EventLog _eventLog;
        public bool Enabled;
        private bool _initialized;
        private static readonly object SyncRoot = new Object();
        private StreamWriter _logStream;
        /// <summary>
        /// Default 10 MB cap; the registry value MaxLogFileSizeMB replaces it.
        /// </summary>
        private long _logFileMaxSize = 10 * 1024 * 1024;
        private string _logFilePath = "";
        private string _processName = "";
        /// <summary>
        /// Entries are padded to the same width so the severity column lines up in the log file;
        /// Log compares severities by reference against these entries.
        /// </summary>
        public static string[] SeverityTable = new[] {"ERROR  ", "WARNING", "INFO   "};
        /// <summary>
        /// Uses Constructor to initialize
        /// </summary>
        public  InternalLogger()
        {
            Initialize();
        }
        /// <summary>Closes the log file</summary>
        public void CloseLog()
        {
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    // Clearing _initialized makes the next Log call run Initialize again and open
                    // a new file.
                    _initialized = false;

                    if (_logStream != null) {
                        _logStream.Close();
                        _logStream = null;
                    }

                    // The stop marker is appended by reopening the file, since the main stream is
                    // already closed.
                    if (_logFilePath.Length > 0)
                    {
                        // Write entry in log file only if the log file was opened
                        if (Enabled)
                        {
                            StreamWriter sw=null;
                            try
                            {
                                sw = File.AppendText(_logFilePath);
                                sw.WriteLine("=== Logging stopped at:\t" + DateTime.Now.ToString("G", CultureInfo.CurrentUICulture) + " ===");
                            }
                            finally
                            {
                                sw?.Close();
                            }
                        }
                        using (var el = new EventLog())
                        {
                            el.Source = EventSourceName;
                            try
                            {
                                el.WriteEntry("Closed log file: " + _logFilePath, EventLogEntryType.Information);
                            }
                            catch (Win32Exception) { /* ignore exception */ }
                        }
                      }
                }
            } // lock

        }
        
        /// <summary>
        /// Returns a Timestamp
        /// </summary>
        /// <returns></returns>
        private static string GetTimeStamp()
        {
            // Colons are replaced because they are not allowed in file names; the result is used
            // in the log file name.
            return DateTime.Now.ToString("u", CultureInfo.CurrentUICulture).Replace(@":", "-");
        }


        /// <summary>
        /// Initializes Fields
        /// </summary>
        private void Initialize()
        {
            // Starts from the temp folder; ApplicationData is used only when the temp path cannot
            // be read.
            var logLocation = string.Empty;
            try
            {
                logLocation = Path.GetTempPath();
            }
            catch (System.Security.SecurityException) { /* ignore, logLocation will be set to ApplicationData folder */ }

            if (logLocation.Length == 0)  // temp folder is not accessible - use ApplicationData folder
            {
                logLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }

            try
            {
                var currentProcess = Process.GetCurrentProcess();
                // Get the file name of the executable used to start the CURRENT application. In case of a ClickOnce application, this name will be .exe.deploy instead of the .exe name
                // This name is used as a default name when the log file is saved on disk
                try
                {
                    // MainModule can throw for access reasons, so the process name is the
                    // fallback.
                    _processName = currentProcess.MainModule.ModuleName;
                }
                catch (Exception) { _processName = currentProcess.ProcessName; }
                // Create an EventLog instance and assign its source.
                _eventLog = new EventLog{Source = EventSourceName};
                // Set before the registry is read so an early return still leaves the logger
                // marked initialized and Log does not retry.
                _initialized = true;

                // Try to read log file path from Registry
                using (var rk = Registry.LocalMachine.OpenSubKey(RegistryPath))
                {
                    if (rk != null)
                    {
                        var path = (string)rk.GetValue(@"Location");
                        if (!string.IsNullOrEmpty(path))
                        {
                            logLocation = Environment.ExpandEnvironmentVariables(path);
                            if (!Directory.Exists(logLocation))
                            {
                                // A configured folder that does not exist disables file logging
                                // for this run instead of falling back.
                                Enabled = false;
                                _eventLog.WriteEntry("The registry key : " + rk + " contains an invalid log file location: " + logLocation + ".  No log file will be created.", EventLogEntryType.Error);
                                _logFilePath = "";
                                return;
                            }
                        }

                        path = (string)rk.GetValue(@"Name");
                        if (!string.IsNullOrEmpty(path))
                        {
                            if (!IsFileNameValid(path))
                            {
                                //Neccessary error handling for file name
                                _logFilePath = logLocation + "\\" + _processName + "(" + GetTimeStamp() + ").txt";
                                _eventLog.WriteEntry("The registry key : " + rk + " contains an invalid log file name: " + path + ".  " + _logFilePath + " will be used instead.", EventLogEntryType.Error);
                            }
                            else
                            {
                                _logFilePath = logLocation + "\\" + path + "(" + GetTimeStamp() + ").txt";
                            }
                        }

                        // Enabled is true unless the registry value Enabled is a DWORD equal to 0;
                        // a missing or non-integer value enables logging.
                        var val = rk.GetValue(@"Enabled");
                        Enabled = val == null || !(val is int) || ((int)val) != 0;
                        
                        var dwordValue = ReadDwordValue(rk, @"MaxLogFileSizeMB");
                        // A size of 0 or an unreadable value keeps the default; for example 5
                        // gives 5 * 1024 * 1024 = 5242880 bytes.
                        if (dwordValue > 0) _logFileMaxSize = dwordValue * 1024L * 1024;
                    }
                }

                if (Enabled)
                {
                    // Without a Name value the file is named after the process, for example
                    // app.exe(2024-01-02 03-04-05Z).txt.
                    if (_logFilePath.Length == 0)  // if file name was not obtained from registry - form the path here
                    {
                        _logFilePath = logLocation + "\\" + _processName + "(" + GetTimeStamp() + ").txt";
                    }
                    _logFilePath = Path.GetFullPath(_logFilePath);
                    try
                    {
                        _logStream = File.AppendText(_logFilePath);
                    }
                    catch (IOException)
                    {   // It is possible that file already exists in which case the precise file name could be generated by adding number in parentheses at the end
                        // One retry with "(2)" added before the extension; a second failure falls
                        // to the outer IOException handler, which disables logging.
                        var logDir = Path.GetDirectoryName(_logFilePath);
                        _logFilePath = Path.Combine(logDir ?? @"\", Path.GetFileNameWithoutExtension(_logFilePath) + @"(2)" + Path.GetExtension(_logFilePath));
                        _logStream = File.AppendText(_logFilePath);
                    }

                    // AutoFlush keeps the file current, so BaseStream.Length in WriteLogFile
                    // reflects what was written.
                    _logStream.AutoFlush = true;

                    _initialized = true; // From this point on we could use _eventLog

                    _eventLog.WriteEntry("Opened log file: " + _logFilePath, EventLogEntryType.Information);
                    var curUser = WindowsIdentity.GetCurrent();
                    if (curUser!=null)
                    {
                        var userPrincipal = new WindowsPrincipal(curUser);

                        _logStream.WriteLine("=== Logging started at:\t" + DateTime.Now.ToString("G", CultureInfo.CurrentUICulture) + " ===");
                        _logStream.WriteLine(@"Current user:      " + userPrincipal.Identity.Name);
                        _logStream.WriteLine(@"Computer name:     " + Environment.MachineName);
                        _logStream.WriteLine(@"OS version:        " + Environment.OSVersion);
                        _logStream.WriteLine(@".Net runtime:      " + Environment.Version);
                        _logStream.WriteLine(@"Process Id:        " + currentProcess.Id);
                        _logStream.WriteLine(@"Thread Id:         " + Thread.CurrentThread.ManagedThreadId);
                        _logStream.WriteLine(@"Max log file size: " + _logFileMaxSize.ToString(CultureInfo.InvariantCulture) + @" bytes");        
                        _logStream.WriteLine(@"A400N assembly:     " + Assembly.GetExecutingAssembly().FullName);
                    }
                    try
                    {
                        _logStream.WriteLine(currentProcess.MainModule.FileVersionInfo.ToString());
                    }
                    catch (Win32Exception) { /* ignore exception */ }
                    _logStream.WriteLine("\r\n" + @"[<TimeStamp>, <ThreadId>, <Severity>] <Caller>] <Message>");
                }
            }
            catch (Exception exception)
            {
                // IOException disables file logging; Win32Exception, such as a failing event log
                // write, is ignored; anything else is rethrown.
                if (exception is IOException)
                {   // Some other application holds the file... disable logging
                    Enabled = false;
                    if (_eventLog!=null)
                        _eventLog.WriteEntry("Unable to open log file: " + _logFilePath + ".  No log file will be created.  Reason: " + exception.Message, EventLogEntryType.Error);
                    _logFilePath = "";
                }
                else if (!(exception is Win32Exception))  // Win32Exception is ignored
                {
                    if (_eventLog!=null)
                        _eventLog.WriteEntry(exception + " Exception occurred in Logger.Initialize(): " + exception.Message, EventLogEntryType.Error);
                    throw;
                }
            }
        }
        /// <summary>
        /// Rejects null, empty, names starting with a dot, and any path or wildcard character.
        /// </summary>
        private static bool IsFileNameValid(string filename)
        {
            // For some reason Path.GetInvalidFileNameChars() does not restrict '*' and '?' characters and since it is easier to check for invalid characters, provide an additional check
            // also filename should not start from . (Unix hidden file)
            return (!string.IsNullOrEmpty(filename) && !filename.StartsWith(@".", StringComparison.Ordinal) && (-1 == filename.IndexOfAny(Path.GetInvalidFileNameChars())) && (-1 == filename.IndexOfAny("\\/:*?\"<>|".ToCharArray())));
        }
        /// <summary>Logs message</summary>
        /// <param name="severity">of the message</param>
        /// <param name="caller">source of the message</param>
        /// <param name="message">Message Text</param>
        /// <param name="eventLog">If 'true' message will also be written to Event Log</param>
        public  void Log(string severity, string caller, string message, bool eventLog)
        {
            // Double-checked so only one thread reinitializes after CloseLog.
            if (!_initialized)  // could be uninitialized as a result of Registry change or removal
            {
                lock (SyncRoot)
                {
                    if (!_initialized)
                        Initialize();
                }
            }

            if (eventLog && (_eventLog != null))
            {
                EventLogEntryType logEntryType;
                if (SeverityTable[0]==severity)
                    logEntryType=EventLogEntryType.Error;
                else if (SeverityTable[1] == severity)
                    logEntryType=EventLogEntryType.Warning;
                else logEntryType = EventLogEntryType.Information;
                try
                {
                    _eventLog.WriteEntry(message, logEntryType);
                }
                catch (Win32Exception e)
                {// If something went really wrong we don't want to loose messages - write it to the log file in that case
                    WriteLogFile(SeverityTable[0], @"Logger", @"Exception writing Event Log: " + e.Message);
                }
            }

            WriteLogFile(severity, caller, message);
        }

        /// <summary>
        /// Returns 0 when the value is missing, not a DWORD or string, unparsable or out of range;
        /// callers treat 0 as not set.
        /// </summary>
        private static uint ReadDwordValue(RegistryKey rk, string value)
        {
            uint val=0;
            var o = rk.GetValue(value);
            if (o == null) return 0;
            try
            {
                // The DWORD goes through hex text so negative Int32 values read back as their
                // unsigned bit pattern.
                if (o is Int32)  // dword
                    return uint.Parse(String.Format(CultureInfo.InvariantCulture, @"{0:x}", (Int32) o), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                else if (o is String) // REG_SZ
                    val = uint.Parse((string) o, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { /* do nothing - 0 will be returned */ }
            catch (OverflowException) { /* do nothing - 0 will be returned */ }

            return val;
        }

        /// <summary>Internal write method. Writes a message if there is one loaded log file</summary>
        /// <param name="severity">of the message</param>
        /// <param name="caller">source of the message</param>
        /// <param name="message">Message Text</param>
        private void WriteLogFile(string severity, string caller, string message)
        {
            if (Enabled)
            {
                try
                {
                    // Get the text to write, with parameters ("{x}") substituted with the appropriate values...
                    lock (SyncRoot)
                    {
                        if (_logStream != null)
                        {
                            _logStream.WriteLine("[{0}\t{1,5}\t{2}\t{3}]\t{4}", DateTime.Now.ToString("G",CultureInfo.CurrentUICulture), Thread.CurrentThread.ManagedThreadId, severity, caller, message);
                            
                            // The size check is made after writing, so the file can pass the limit
                            // by one entry plus the notice below.
                            if (_logStream.BaseStream.Length >= _logFileMaxSize)
                            {
                                // Stop logging so that large file lengths that may be due to overlogging do not fill the user's hard drive.
                                Enabled = false;
                                var errMsg = @"Logging will be suspended because the maximum log file size was reached.  The maximum log file size is specified in the registry key: " + RegistryPath + @"\MaxLogFileSizeMB";
                                if (_eventLog!=null)
                                    _eventLog.WriteEntry(errMsg, EventLogEntryType.Information);
                                _logStream.WriteLine("[{0}\t{1,5}\t{2}\t{3}]\t{4}", DateTime.Now.ToString("G", CultureInfo.CurrentUICulture), Thread.CurrentThread.ManagedThreadId, SeverityTable[1], "Logger", errMsg);
                            }
                        }
                    } //lock
                }
                catch (Exception exception)
                {
                    if (exception is IOException)
                    {
                        // Some other application holds the file... do not throw exception
                        if (_eventLog!=null)
                            _eventLog.WriteEntry("Unable to write to log file: " + _logFilePath + ".  Reason: " + exception.Message, EventLogEntryType.Error);
                    }
                    else
                    {
                        // Note that the Failure Exception is not logged because an exception may occur in logging when an application exit/shutdown is interrupted
                        if (_eventLog!=null)
                            _eventLog.WriteEntry("Caught Exception in Logger.Log(): " + exception.Message, EventLogEntryType.Error);
                        // Non-I/O errors are rethrown; the SyncLogger wrappers swallow them.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Check Registry Path
        /// </summary>
        public static string RegistryPath
        {
            get { return MStarExplorer.RegistryKey+@"\Logging"; }
        }
    }
}
