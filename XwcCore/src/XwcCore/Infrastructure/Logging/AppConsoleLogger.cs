using RalvoTo.Xwc.Core.BridgeModules;
using Swan;
using Swan.Logging;

// ReSharper disable InconsistentNaming

namespace RalvoTo.Xwc.Core.Infrastructure.Logging
{
    /// <summary>
    /// A simple logger that forwards the output to the frontend console
    /// </summary>
    public class AppConsoleLogger : ILogger
    {
        /// <inheritdoc />
        public void Dispose()
        {
            // nothing to do here.
        }

        /// <inheritdoc />
        public void Log(LogMessageReceivedEventArgs logEvent)
        {
            // The message type is left-aligned in six columns so messages line up, e.g. "[Error ]
            // ...".
            HostBasics.LogToFrontendConsole($"[{logEvent.MessageType.ToString(),-6}] {logEvent.Message}");
        }

        /// <inheritdoc />
        public LogLevel LogLevel => LogLevel.Warning;

        
    }
}
