// Stand-in for Unosquare.Swan.Lite (Swan.Logging): Logger hands each message to the registered loggers
// whose level it reaches; the console logger writes to stderr. A logger that fails is skipped.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Swan
{
    /// <summary>
    /// Only four of Swan's levels are kept here, with Swan's numbers; None, Debug and Fatal are
    /// absent.
    /// </summary>
    public enum LogLevel
    {
        Trace = 1,
        Info = 3,
        Warning = 4,
        Error = 5
    }
}

namespace Swan.Logging
{
    public interface ILogger : IDisposable
    {
        LogLevel LogLevel { get; }

        void Log(LogMessageReceivedEventArgs logEvent);
    }

    public class LogMessageReceivedEventArgs : EventArgs
    {
        internal LogMessageReceivedEventArgs(LogLevel messageType, string message, string source, string callerFilePath)
        {
            MessageType = messageType;
            Message = message;
            Source = source;
            CallerFilePath = callerFilePath;
        }

        public LogLevel MessageType { get; }

        public string Message { get; }

        public string Source { get; }

        public string CallerFilePath { get; }
    }

    public class ConsoleLogger : ILogger
    {
        public static ConsoleLogger Instance { get; } = new ConsoleLogger();

        public LogLevel LogLevel { get; set; } = LogLevel.Info;

        public void Log(LogMessageReceivedEventArgs logEvent) =>
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {logEvent.MessageType,-7} [{logEvent.Source}] {logEvent.Message}");

        public void Dispose()
        {
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Swan registers its console logger from the start, but this list starts empty, so no
        /// message is written until a logger is registered.
        /// </summary>
        private static List<ILogger> _loggers = new List<ILogger>();

        public static void RegisterLogger<T>()
            where T : ILogger, new() => RegisterLogger(new T());

        public static void RegisterLogger(ILogger logger)
        {
            lock (_loggers)
            {
                if (_loggers.Any(l => l.GetType() == logger.GetType()))
                    throw new InvalidOperationException($"a logger of type {logger.GetType().Name} is registered already");

                _loggers = _loggers.Append(logger).ToList();
            }
        }

        public static void Trace(this string message, string source = null, [CallerFilePath] string callerFilePath = "") =>
            Log(LogLevel.Trace, message, source, callerFilePath);

        public static void Info(this string message, string source = null, [CallerFilePath] string callerFilePath = "") =>
            Log(LogLevel.Info, message, source, callerFilePath);

        public static void Warn(this string message, string source = null, [CallerFilePath] string callerFilePath = "") =>
            Log(LogLevel.Warning, message, source, callerFilePath);

        public static void Error(this string message, string source = null, [CallerFilePath] string callerFilePath = "") =>
            Log(LogLevel.Error, message, source, callerFilePath);

        private static void Log(LogLevel level, string message, string source, string callerFilePath)
        {
            var logEvent = new LogMessageReceivedEventArgs(level, message, source, callerFilePath);
            foreach (var logger in _loggers.Where(l => level >= l.LogLevel))
            {
                try
                {
                    logger.Log(logEvent);
                }
                catch (Exception)
                {
                    // a failing logger must not fail the caller
                }
            }
        }
    }
}
