using RalvoTo.Xwc.Core.BridgeModules;
using Swan;
using Swan.Logging;
using System.IO;

// ReSharper disable InconsistentNaming

namespace RalvoTo.Xwc.Core.Infrastructure.Logging
{
    /// <summary>
    /// A debug logger that formats the caller file name but does not write any output
    /// </summary>
    public class DebugLogger : ILogger
    {
        /// <summary>
        /// The maximum length of the filename column.
        /// </summary>
        private const int FileNameMaxLength = 32;


        /// <inheritdoc />
        public void Dispose()
        {
            // nothing to do here.
        }

        /// <inheritdoc />
        public void Log(LogMessageReceivedEventArgs logEvent)
        {
            // Only the file name is kept and the directory part is dropped.
            var fileName = Path.GetFileName(logEvent.CallerFilePath);
            // Every name ends up exactly 32 characters long. Longer names keep their last 29
            // characters after "...", and shorter ones are right-aligned with leading spaces.
            fileName = fileName.Length > FileNameMaxLength
                ? $"...{fileName.Substring(fileName.Length - 29, 29)}"
                : fileName.PadLeft(FileNameMaxLength, ' ');
        }

        /// <inheritdoc />
        public LogLevel LogLevel => LogLevel.Trace;
    }
}
