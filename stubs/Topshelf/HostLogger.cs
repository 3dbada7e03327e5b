// Stands in for Topshelf.Logging.HostLogger and LogWriter (Topshelf) and the NLog writer that
// Topshelf.NLog plugs in. Only the members NorvaTra calls are here.
using System;
using System.Globalization;
using System.Threading;

namespace Topshelf.Logging
{
    /// <summary>
    /// Hands out named log writers. Writers are handed out early (static field initializers), so
    /// each one decides on every call where to write: through NLog once UseNLog() has been
    /// called, to the console until then.
    /// </summary>
    public static class HostLogger
    {
        static volatile bool _useNLog;

        public static LogWriter Get<T>() => Get(typeof(T).FullName);

        public static LogWriter Get(string name) => new LogWriter(name);

        internal static bool NLogEnabled => _useNLog;

        internal static void UseNLog() => _useNLog = true;

        internal static void Flush()
        {
            if (_useNLog)
                NLog.LogManager.Flush();
        }
    }

    /// <summary>A named log writer.</summary>
    public sealed class LogWriter
    {
        readonly string _name;
        NLog.Logger _nlog;

        internal LogWriter(string name)
        {
            _name = name ?? string.Empty;
        }

        public void Debug(object message) => Write(NLog.LogLevel.Debug, message);
        public void Info(object message) => Write(NLog.LogLevel.Info, message);
        public void Error(object message) => Write(NLog.LogLevel.Error, message);

        public void InfoFormat(string format, params object[] args) => WriteFormat(NLog.LogLevel.Info, format, args);
        public void ErrorFormat(string format, params object[] args) => WriteFormat(NLog.LogLevel.Error, format, args);

        void Write(NLog.LogLevel level, object message)
        {
            string text = message?.ToString() ?? "(null)";
            NLog.Logger nlog = NLogger();
            if (nlog != null)
                nlog.Log(level, text);
            else
                WriteConsole(level, text);
        }

        void WriteFormat(NLog.LogLevel level, string format, object[] args)
        {
            NLog.Logger nlog = NLogger();
            if (nlog != null && args != null && args.Length > 0)
            {
                nlog.Log(level, CultureInfo.InvariantCulture, format, args);
                return;
            }
            string text = Format(format, args);
            if (nlog != null)
                nlog.Log(level, text);
            else
                WriteConsole(level, text);
        }

        static string Format(string format, object[] args)
        {
            if (format == null)
                return "(null)";
            if (args == null || args.Length == 0)
                return format;
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        NLog.Logger NLogger()
        {
            if (!HostLogger.NLogEnabled)
                return null;
            NLog.Logger logger = _nlog;
            if (logger == null)
            {
                logger = NLog.LogManager.GetLogger(_name);
                Interlocked.CompareExchange(ref _nlog, logger, null);
            }
            return logger;
        }

        /// <summary>
        /// Until UseNLog is called, this stub writes each line straight to standard output, or to
        /// standard error for Error and above; Topshelf's own default writer sends log lines to
        /// System.Diagnostics.Trace instead.
        /// </summary>
        void WriteConsole(NLog.LogLevel level, string text)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff", CultureInfo.InvariantCulture)
                + " " + level.Name.ToUpperInvariant() + " " + _name + " " + text;
            if (level >= NLog.LogLevel.Error)
                Console.Error.WriteLine(line);
            else
                Console.Out.WriteLine(line);
        }
    }
}
