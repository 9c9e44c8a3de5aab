using System;
using System.Diagnostics;
using System.IO;

namespace SAP.VE.FileTransfer
{
    /// <summary>
    /// Ordered from the most severe: a configured level lets through itself and all that come
    /// before it.
    /// </summary>
    enum LogSeverity
    {
        Error,
        Warning,
        Info,
        Verbose
    }

    /// <summary>
    /// Appends messages within ISettings.LoggerSeverityLevel to a log file beside Settings.xml.
    /// </summary>
    static class Logger
    {
        internal static readonly string _logFileLocation =
            Path.Combine(Path.GetDirectoryName(Settings._settingsFileLocation), "FileTransfer.log");

        private static readonly object _syncRoot = new object();

        public static void Write(LogSeverity severity, string source, string message)
        {
            if (severity > CompContainer.Current.GetExportedValue<ISettings>().LoggerSeverityLevel) return;

            lock (_syncRoot)
            {
                try
                {
                    File.AppendAllText(_logFileLocation, Format(severity, source, message) + Environment.NewLine);
                }
                catch (IOException)
                {
                    // A log that cannot be written must not stop the work that is being logged.
                }
            }
        }

        internal static string Format(LogSeverity severity, string source, string message)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, severity, source, message);
        }
    }

    /// <summary>
    /// Writes messages within ISettings.TracerSeverityLevel to System.Diagnostics.Trace.
    /// </summary>
    static class Tracer
    {
        public static void Write(LogSeverity severity, string source, string message)
        {
            if (severity > CompContainer.Current.GetExportedValue<ISettings>().TracerSeverityLevel) return;

            Trace.WriteLine(Logger.Format(severity, source, message));
        }
    }
}
