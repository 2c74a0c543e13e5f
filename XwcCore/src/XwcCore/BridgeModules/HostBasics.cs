/*
 * Forwards log text to the frontend console as a bridge event, but only when the DebugToJsConsole
 * setting is on.
 */
namespace RalvoTo.Xwc.Core.BridgeModules
{
	public class HostBasics
	{
		public const string EventNameConsoleLogRequest = "ConsoleLogRequest";
		public const string EventNameAppDidResume = "AppStateDidResume";
		public const string EventNameAppWillPause = "AppStateWillPause";

		public static void LogToFrontendConsole(string text)
		{
			if (!XwcContext.Settings.DebugToJsConsole)
				return;

			// Each single quote is escaped with a backslash, and null text is sent as an empty
			// string.
			XwcContext.BridgeInvocationHelper?.SendLogEvent(EventNameConsoleLogRequest, text?.Replace("'", "\\'") ?? "");
		}
	}
}
