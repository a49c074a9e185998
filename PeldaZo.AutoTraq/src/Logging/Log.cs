using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PeldaZo.Cradle;

namespace PeldaZo.AutoTraq.Logging
{
    /// <summary>
    /// The application log. Lines go to one file per day under the machine-wide application data
    /// folder, opened for sharing so the crash handler can read the file being written.
    /// Levels follow the cradle scale: 0 critical, 1 error, 2 warning, 3 info, 4 info plus,
    /// 5 verbose, 6 verbose plus. Errors, warnings and messages are always written; verbose and
    /// DBO lines only when their level is at or below the current log level.
    /// </summary>
    internal static class Log
    {
        private const string _LOG_FILE_PREFIX = "AutoTraq_";
        private const string _LOG_FILE_EXTENSION = ".log";

        private static readonly object _SYNC_OBJ = new object();
        private static readonly CradleLogger _cradleLogger = new CradleLogger();
        private static string _logFolder;
        private static StreamWriter _writer;
        private static int _logLevel = 2;
        private static int _cradleLogLevel = 2;

        /// <summary>
        /// Opens (or creates) today's log file and starts taking the cradle's messages.
        /// </summary>
        public static void InitLog()
        {
            InitLog(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PeldaZo", "AutoTraq", "Logs"));
        }

        internal static void InitLog(string logFolder)
        {
            lock (_SYNC_OBJ)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }

                _logFolder = logFolder;
                Directory.CreateDirectory(_logFolder);
                string logFile = Path.Combine(_logFolder, _LOG_FILE_PREFIX + DateTime.Now.ToString("yyyyMMdd") + _LOG_FILE_EXTENSION);
                FileStream stream = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                _writer = new StreamWriter(stream, new UTF8Encoding(false));
                _writer.AutoFlush = true;
            }

            CradleManager.RegisterLogger(_cradleLogger);
        }

        /// <summary>
        /// A level above 0 is the station's own; 0 or below is the configured level negated. Either
        /// way the level in force is its magnitude.
        /// </summary>
        public static void SetLogLevel(int level)
        {
            _logLevel = Math.Abs(level);
        }

        /// <summary>
        /// Same sign rule as SetLogLevel. The cradle manager passes every message on, so the
        /// cradle's messages are filtered here.
        /// </summary>
        public static void SetCradleLogLevel(int level)
        {
            _cradleLogLevel = Math.Abs(level);
        }

        /// <summary>
        /// Full paths of the log files, newest first; null before the log is initialized.
        /// </summary>
        public static IEnumerable<string> GetLogFiles()
        {
            string folder = _logFolder;
            if (folder == null || !Directory.Exists(folder))
            {
                return null;
            }

            return new DirectoryInfo(folder).GetFiles(_LOG_FILE_PREFIX + "*" + _LOG_FILE_EXTENSION)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Select(f => f.FullName)
                .ToList();
        }

        public static void LogError(string category, string format, params object[] args)
        {
            Write("ERROR", category, Format(format, args));
        }

        public static void LogWarning(string category, string format, params object[] args)
        {
            Write("WARNING", category, Format(format, args));
        }

        public static void LogMessage(string category, string format, params object[] args)
        {
            Write("INFO", category, Format(format, args));
        }

        public static void LogMessageVerbose(int level, string category, string format, params object[] args)
        {
            if (level <= _logLevel)
            {
                Write("VERBOSE" + level, category, Format(format, args));
            }
        }

        /// <summary>
        /// The sink of the data objects' loggers; level is their verbosity (1 errors .. 5 traces).
        /// </summary>
        public static void LogDBO(string category, int level, string message)
        {
            if (level <= _logLevel)
            {
                Write("DBO" + level, category, message);
            }
        }

        /// <summary>
        /// The exception and its inner exceptions on one line: type, message and failing method.
        /// </summary>
        public static string LinePrintException(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" ---> ");
                }
                sb.AppendFormat("{0}: {1}", e.GetType().FullName, e.Message);
                if (e.TargetSite != null)
                {
                    sb.AppendFormat(" at {0}.{1}", e.TargetSite.DeclaringType, e.TargetSite.Name);
                }
            }
            return sb.Replace("\r", " ").Replace("\n", " ").ToString();
        }

        private static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return String.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " " + String.Join(", ", args);
            }
        }

        private static void Write(string kind, string category, string message)
        {
            lock (_SYNC_OBJ)
            {
                if (_writer == null)
                {
                    return;
                }
                _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff zzz} [{1}] {2,-8} {3}: {4}",
                    DateTimeOffset.Now, Thread.CurrentThread.ManagedThreadId, kind, category, message);
            }
        }

        /// <summary>
        /// Takes the cradle manager's messages and writes those within the cradle log level.
        /// </summary>
        private sealed class CradleLogger : ICradleLogger
        {
            public void LogCradleMessage(Guid cradleid, string comPort, CradleState state, string category, LogLevel level, string formattedMessage)
            {
                if ((int)level <= _cradleLogLevel)
                {
                    Write("CRADLE" + (int)level, category, String.Format("{0} {1} ({2}): {3}", comPort, cradleid, state, formattedMessage));
                }
            }

            public void LogSessionMessage(Guid cradleid, string comPort, Guid sessionid, string category, LogLevel level, string formattedMessage)
            {
                if ((int)level <= _cradleLogLevel)
                {
                    Write("CRADLE" + (int)level, category, String.Format("{0} {1} session {2}: {3}", comPort, cradleid, sessionid, formattedMessage));
                }
            }
        }
    }
}
