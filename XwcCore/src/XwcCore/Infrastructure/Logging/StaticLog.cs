/*
 * Offers a static trace helper that logs the caller's file, line and member, and a switch that
 * registers the debug, app-console and console loggers when debug logging is enabled in the
 * settings.
 */
using System.Runtime.CompilerServices;
using Swan;
using Swan.Logging;

namespace RalvoTo.Xwc.Core.Infrastructure.Logging
{
    public class StaticLog
    {
        public static void Trace([CallerFilePath] string file = "",
            [CallerMemberName] string member = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // The fallback is used only for a null path. The default empty path gives an empty
            // name.
            var filename = System.IO.Path.GetFileName(file) ?? "<unknown file>";
            Logger.Trace($"{filename}:{lineNumber} > {member} called", "StaticLog");
        }
        
        
        /// <summary>
        /// Does nothing unless EnableDebugLogging is set.
        /// </summary>
        internal static void EnsureDebugLoggerIsRegistered()
        {
            if (!XwcContext.Settings.EnableDebugLogging)
            {
                return;
            }

            // Any exception is swallowed. A failure part way leaves the loggers registered before
            // it in place. The console logger's level is raised to Trace before it is registered.
            try
            {
                Logger.RegisterLogger<DebugLogger>();
                Logger.RegisterLogger<AppConsoleLogger>();
                ConsoleLogger.Instance.LogLevel = LogLevel.Trace;
                Logger.RegisterLogger(ConsoleLogger.Instance);
            }
            catch
            {
                // ignore
            }
        }
    }
}
