using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;

namespace Diagnostics {
    /// <summary>
    /// Static logger configured once from appSettings in the type initializer. If no log path is
    /// configured and no Log folder exists next to the executable, the level is forced to Off and
    /// every Write call becomes a no-op.
    /// </summary>
    public class Log {
        private static bool _createDailyFile = true;
        private static string _baseLogPath;

        /// <summary>
        /// Order matters: a message is written when its level is less than or equal to the
        /// configured level, so Off (0) writes nothing and Diagnostic writes everything.
        /// </summary>
        public enum Level { Off, Fatal, Error, Warning, Info, Verbose, Diagnostic };
        private static Level _level;
        public static Level LogLevel {
            get { return _level; }
        }

        private static bool _logInXmlFormat = false;

        private static TimeSpan _daysToRetainLogFiles;

        static Log() {
            // Read the configured log level
            if (!Level.TryParse(System.Configuration.ConfigurationManager.AppSettings["Log.Level"], true, out _level))
                _level = Level.Error;

            // Read the value for number of days to retain the log files.
            // Default value DaysToRetainLogFiles is 10 days.
            short days = 0;
            // A missing or non-numeric value falls back to 10 days; zero or negative values become
            // 0, which disables purging.
            if (!short.TryParse(System.Configuration.ConfigurationManager.AppSettings["Log.DaysToRetainLogFiles"], out days))
                days = 10;
            if (days <= 0)
                days = 0;

            _daysToRetainLogFiles = TimeSpan.FromDays(days);

            // Check if we should log in XML format instead of the classic text format
            try {
                // An empty or missing setting means XML format; only an explicit "false" selects
                // the tab-separated text format, and an unparsable value also falls back to XML.
                string value = System.Configuration.ConfigurationManager.AppSettings["Log.InXmlFormat"];
                if (!string.IsNullOrEmpty(value))
                    _logInXmlFormat = Convert.ToBoolean(value);
                else
                    _logInXmlFormat = true;
            }
            catch { _logInXmlFormat = true; }

            // Check where the application wants the log file saved.
            // Should be: x:\Program Files\x\x\x\logfile.log
            _baseLogPath = System.Configuration.ConfigurationManager.AppSettings["Log.Path"];
            // If the path is not configured in app.config,
            // Check if we can use a default. Location: x:\Program Files\x\x\log\x.log  (where x is the assembly name)
            if (string.IsNullOrEmpty(_baseLogPath)) {
                // BaseDirectory normally ends with a separator, so this yields "...\Log" without
                // adding one.
                string directory = AppDomain.CurrentDomain.BaseDirectory + "Log";

                if (Directory.Exists(directory))
                    _baseLogPath = string.Format("{0}\\{1}", directory, Assembly.GetEntryAssembly().GetName().Name);
            }

            // The path is normalised in a fixed order: force the .log extension, insert the %Date%
            // placeholder before the extension, then expand %HostName%. For example, "C:\Logs\svc"
            // becomes "C:\Logs\svc_%Date%.log".
            if (!string.IsNullOrEmpty(_baseLogPath)) {
                // Validate logging path is with correct extension (.log)
                if (!_baseLogPath.EndsWith(".log")) _baseLogPath += ".log";

                // Modify the file name with the current date if logging to daily files is enabled (default)
                if (_createDailyFile && !_baseLogPath.Contains("%Date%"))
                    _baseLogPath = AppendStringToPath(_baseLogPath, "%Date%");

                // Replace any ocurrence of the %HostName% wildcard with the actual machine name.
                // To make this more controlable, i've added this here, so the remote systems
                // are pusing loggs for themselves.
                _baseLogPath = _baseLogPath.Replace("%HostName%", Environment.MachineName);
            }
            else { 
                // Returning here also skips the purge job, so nothing is scheduled when logging
                // has no target.
                _level = Level.Off; return;
            }

            // Enable the purge of the old log files if logging is enabled and DaysToRetainLogFiles>0
            if (_daysToRetainLogFiles > TimeSpan.Zero) {
                StartPurgeOldLogFilesJob();
            }
        }

        private static object _getLogFileNameSync = new object();
        private static string _currentLogPath;
        private static DateTime _currentLogDate = new DateTime(0);
        /// <summary>
        /// Caches the resolved file name and rebuilds it only when the day changes or it is not yet
        /// set. For example, "svc_%Date%.log" becomes "svc_2024-01-31.log". The lock keeps the date
        /// and path pair consistent across threads.
        /// </summary>
        private static string GetLogFileName() {
            bool getLogFileNameSyncLocked = false;
            try {
                Monitor.Enter(_getLogFileNameSync, ref getLogFileNameSyncLocked);
                // DateTime.Today is the local date, so the rollover happens at local midnight.
                if ((_createDailyFile && _currentLogDate != DateTime.Today) || string.IsNullOrEmpty(_currentLogPath)) {
                    if (_createDailyFile) {
                        _currentLogDate = DateTime.Today;
                        _currentLogPath = _baseLogPath.Replace("%Date%", _currentLogDate.ToString("yyyy-MM-dd"));
                    }
                    else {
                        _currentLogPath = RemoveStringFromPath(_baseLogPath, "%Date%");
                    }
                }

                return _currentLogPath;
            }
            finally {
                if (getLogFileNameSyncLocked)
                    Monitor.Exit(_getLogFileNameSync);
            }
        }

        /// <summary>
        /// Public fields with a parameterless constructor so XmlSerializer can emit a message as an
        /// element.
        /// </summary>
        public class LogMessage {
            public string Time;
            public Level Level;
            public string CallerIpAddress;
            public string EntryContractName;
            public string Source;
            public string Message;
            public List<ExceptionDetail> Exceptions;
            public class ExceptionDetail {
                public string Message;
                public string Type;
                public string[] Data;
                public string StackTrace;

                public ExceptionDetail() { }
                /// <summary>
                /// Flattens each Data entry into one string, because IDictionary cannot be
                /// serialized by XmlSerializer.
                /// </summary>
                public ExceptionDetail(Exception exception) {
                    Message = exception.Message;
                    Type = exception.GetType().ToString();
                    StackTrace = exception.StackTrace;
                    if (exception.Data != null) {
                        Data = new string[exception.Data.Count];
                        int i = 0;
                        foreach (DictionaryEntry entry in exception.Data) {
                            Data[i] = string.Format("Key=\"{0}\" Value=\"{1}\"", entry.Key, entry.Value);
                            i++;
                        }
                    }
                }
            }

            /// <summary>
            /// These statics are shared by every message and are locked while in use. They make
            /// timestamps sortable within one hundredth of a second.
            /// </summary>
            private static object _lastWriteTimeSync = new object();
            private static string _lastWriteTime = "";
            private static int _lastWriteTimeCounter = 0;
            private static XmlSerializerNamespaces _noNamespace;

            /// <summary>
            /// An empty prefix and namespace stop the serializer from adding the xsi and xsd
            /// attributes to every entry.
            /// </summary>
            static LogMessage() {
                _noNamespace = new XmlSerializerNamespaces();
                _noNamespace.Add("", "");
            }

            public LogMessage() { }
            public LogMessage(string message, Level level, string source) : this(message, null, level, source) { }
            public LogMessage(Exception exception, Level level, string source) : this(null, exception, level, source) { }
            public LogMessage(string message, Exception exception, Level level, string source) {
                this.Message = message;
                this.Level = level;
                this.Source = source;

                if (exception != null) {
                    Exceptions = new List<ExceptionDetail>();
                    // Walks the InnerException chain outermost first, one ExceptionDetail per
                    // level.
                    while (exception != null) {
                        Exceptions.Add(new ExceptionDetail(exception));
                        exception = exception.InnerException;
                    }
                }
            }

            public override string ToString() {
                return ToString(false);
            }
            public string ToString(bool asXml) {
                string result;

                lock (_lastWriteTimeSync) {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff");
                    if (_lastWriteTime == Time)
                        _lastWriteTimeCounter++;
                    else {
                        _lastWriteTime = Time;
                        _lastWriteTimeCounter = 0;
                    }
                    // Appends a two-digit sequence number. For example, a third message at 12:00:00.45
                    // gets Time "12:00:00.4502". Above 99 the field grows to three digits.
                    Time = string.Format("{0}{1:D2}", Time, _lastWriteTimeCounter);
                }

                if (asXml) {
                    using (StringWriter stringWriter = new StringWriter()) {
                        XmlSerializer serializer = new XmlSerializer(typeof(LogMessage));
                        XmlWriterSettings settings = new XmlWriterSettings();
                        settings.Indent = true;
                        settings.OmitXmlDeclaration = true;
                        using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings)) {
                            serializer.Serialize(xmlWriter, this, _noNamespace);
                            // Each entry is a standalone fragment without a declaration, so the
                            // file is a series of elements with no single root.
                            result = stringWriter.ToString() + "\r\n";
                        }
                    }
                }
                else
                    result = string.Format("{0}\t{1}\t{2}\t{3}\r\n",
                        Time,
                        this.Level,
                        Source,
                        ToMessageAndExceptionString());

                return result;
            }
            public string ToMessageAndExceptionString() {
                if (Exceptions == null || Exceptions.Count == 0)
                    return Message;
                else {
                    // Each exception's message, type and stack trace are written on separate
                    // lines, with no separator between consecutive exceptions.
                    System.Text.StringBuilder result = new System.Text.StringBuilder(Message + "\r\n");
                    
                    for(int i = 0; i < Exceptions.Count; i++)
                        result.AppendFormat("{0}\r\n{1}\r\n{2}", Exceptions[i].Message, Exceptions[i].Type, Exceptions[i].StackTrace);

                    return result.ToString();
                }
            }
        }

        private static object _logFileLock = new object();
        // Writes the content to disk
        private static void WriteMessageToFile(LogMessage message) {
            try {
                string logFileName = GetLogFileName();
                // Formatting is done before taking the file lock, keeping the time under the lock
                // short.
                string contents = message.ToString(_logInXmlFormat);

                // Lock access to the log file to be shared with other threads (web methods, timer, etc.)
                bool writeLockTaken = false;
                try {
                    Monitor.Enter(_logFileLock, ref writeLockTaken);
                    // Open log file for writing.
                    File.AppendAllText(logFileName, contents);
                }
                finally {
                    if (writeLockTaken)
                        Monitor.Exit(_logFileLock);
                }
            }
            catch {
                return; // gets eaten;)
            }
        }

        public static void WriteFormat(Level level, string format, params object[] args) {
            if (level <= _level)
                PrivateWrite(string.Format(format, args), null, level, null);
        }

        public static void WriteFormat(Exception exception, Level level, string format, params object[] args) {
            if (level <= _level)
                PrivateWrite(string.Format(format, args), exception, level, null);
        }

        public static void Write(string message, Level level) {
            if (level <= _level)
                PrivateWrite(message, null, level, null);
        }
        public static void Write(string message, Level level, string source) {
            if (level <= _level)
                PrivateWrite(message, null, level, source);
        }

        public static void Write(Exception exception, Level level) {
            if (level <= _level)
                PrivateWrite(null, exception, level, null);
        }
        public static void Write(Exception exception, Level level, string source) {
            if (level <= _level)
                PrivateWrite(null, exception, level, source);
        }

        public static void Write(string message, Exception exception, Level level) {
            if (level <= _level)
                PrivateWrite(message, exception, level, null);
        }
        public static void Write(string message, Exception exception, Level level, string source) {
            if (level <= _level)
                PrivateWrite(message, exception, level, source);
        }

        /// <summary>
        /// Takes the exception and recursively writes the messages from
        /// each inner exception to get the "real" error.
        /// </summary>
        /// <param name="message">A message to be written to log file.</param>
        private static void PrivateWrite(string message, Exception exception, Level level, string source) {
            try {
                WriteMessageToFile(new LogMessage(message, exception, level, source));
            }
            catch { /* who cares */ }
        }


        #region Log file rotation management
        /// <summary>
        /// Removes a substring from a path.
        /// </summary>
        /// <param name="path">Full folder path.</param>
        /// <param name="stringToRemove">Substring to remove from the path.</param>
        /// <returns>The path without the substring</returns>
        private static string RemoveStringFromPath(string path, string stringToRemove) {
            // A placeholder at index 0 is never removed, because the test requires index > 0. This
            // also means the index == 0 branch below is never reached.
            int index = path.IndexOf(stringToRemove);
            if (index > 0) {
                int removingCharIndex = -1;
                // When the placeholder starts the file name, the character after it is the removal
                // candidate; otherwise it is the character before it. Only a space, underscore,
                // hyphen or slash is actually removed, so "svc_%Date%.log" becomes "svc.log".
                if (index == 0 || (index > 1 && path[index - 1] == Path.DirectorySeparatorChar)) {// It is the first position of the file name
                    removingCharIndex = index + stringToRemove.Length;
                }
                else {// Should have a separator caracter before the %Date% string (- " _ /)
                    removingCharIndex = index - 1;
                }

                // Finds the "-" removing caracter between the string and the date
                if (removingCharIndex != -1)
                    if (path.IndexOfAny(" _-/".ToCharArray(), removingCharIndex, 1) == -1)
                        removingCharIndex = -1;

                // Removes the removing caracter
                if (removingCharIndex != -1)
                    path = path.Remove(removingCharIndex, 1);

                // Removes the %Date% string
                path = path.Replace(stringToRemove, "");
            }

            return path;
        }

        /// <summary>
        /// Runs one purge synchronously at startup. The timer then reschedules itself one-shot each
        /// time.
        /// </summary>
        private static void StartPurgeOldLogFilesJob() {
            if (_purgeOldLogFilesTimer == null) {
                _purgeOldLogFilesTimer = new Timer(PurgeOldLogFiles);
                PurgeOldLogFiles(null);
            }
        }
        private static Timer _purgeOldLogFilesTimer;
        private static void PurgeOldLogFiles(object state) {
            try {
                // For example, "svc_%Date%.log" becomes the pattern "svc_*.log". A path with no
                // placeholder matches only the current file itself.
                string searchPattern = Path.GetFileName(_baseLogPath).Replace("%Date%", "*");
                FileInfo[] files = new DirectoryInfo(Path.GetDirectoryName(_baseLogPath)).GetFiles(searchPattern);
                foreach (FileInfo file in files) {
                    try {
                        DateTime date = file.LastWriteTime;
                        // Age is judged by last write time, not the date in the name. With 10 days
                        // retained, a file last written on the 1st is deleted on the 11th.
                        if (date.Date <= DateTime.Now.Date - _daysToRetainLogFiles)
                            file.Delete();
                    }
                    catch { }
                }
            }
            catch { }
            finally {
                // Check log files again tomorrow at 1 AM.
                DateTime nextTimeToCheck = DateTime.Today + TimeSpan.FromDays(1) + TimeSpan.FromHours(1);
                // A period of -1 milliseconds disables periodic signalling. The purge then runs
                // again at 01:00 the next day, rearmed from finally even if the purge failed.
                _purgeOldLogFilesTimer.Change(nextTimeToCheck - DateTime.Now, TimeSpan.FromMilliseconds(-1.0));
            }
        }

        /// <summary>
        /// Inserts "_" plus the text before the last dot. That dot may lie in a directory name if
        /// the file name has none, but the constructor always adds ".log" first.
        /// </summary>
        private static string AppendStringToPath(string path, string stringToAppend) {
            int extensionPosition;
            if (path.Contains(".")) {
                extensionPosition = path.LastIndexOf('.');
            }
            else {
                extensionPosition = path.Length;
            }
            path = path.Insert(extensionPosition, '_' + stringToAppend);

            return path;
        }
        #endregion

        private static Random _sleepRandom = new Random();
    }
}
