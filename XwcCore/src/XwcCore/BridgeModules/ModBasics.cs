/*
 * Bridge methods for device information and simple platform actions, built on Xamarin.Essentials
 * and Xamarin.Forms. The void methods are tagged AckOnMain and return nothing to the caller. The
 * other methods return a BridgeDataResponse.
 */
using System;
using System.Globalization;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Misc;
using RalvoTo.Xwc.Core.Models.BridgeModules.Basics;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core.BridgeModules
{
	public class ModBasics
	{
		public BridgeDataResponse<string> AppGetDeviceLanguage()
		{
			// Gives the two-letter code of the UI culture, for example "de" when the UI runs in
			// German.
			return new BridgeDataResponse<string>(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
		}


		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void AppOpenExternalBrowser(UriRq wrappedUriRq)
		{
			// A malformed or relative string makes the Uri constructor throw. The OpenAsync task
			// is not awaited, so the method returns before the browser opens.
			var uri = new Uri(wrappedUriRq.Uri);
			Browser.OpenAsync(uri, BrowserLaunchMode.External);
		}

		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void AppOpenNativeSettings()
		{
			AppInfo.ShowSettingsUI();
		}

		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void AppRestartWithContent(BridgeContentRq contentRq)
		{
			XwcContext.WebServerIntegration.WebServer.RestartWithContent(contentRq.Content);
		}

		public BridgeDataResponse<string> GetRuntimeEnvironment()
		{
			// The string is turned into a BridgeDataResponse through an implicit conversion, and
			// HasBiometricFeature does the same with a bool.
			return DependencyService.Get<IXwcPlatform>().BundleEnvironment;
		}

		public BridgeDataResponse<bool> HasBiometricFeature()
		{
			// .Result blocks the calling thread until the biometric check finishes.
			return Biometrics.CanUseBiometrics().Result;
		}

		public BridgeDataResponse<PingPongRqRp> Ping(PingPongRqRp ping)
		{
			// Echoes the request back, with PingValue copied into PongValue.
			return new BridgeDataResponse<PingPongRqRp>(new PingPongRqRp() {PongValue = ping.PingValue});
		}

		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void VibrateClick()
		{
			Vibration.Vibrate();
		}

		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void VibrateLong()
		{
			// 5000 ms is five seconds of vibration.
			Vibration.Vibrate(TimeSpan.FromMilliseconds(5000));
		}

		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void HapticFeedbackClick()
		{
			HapticFeedback.Perform(HapticFeedbackType.Click);
		}

		[BridgeMethod(BridgeMethodType.AckOnMain)]
		public void HapticFeedbackLong()
		{
			HapticFeedback.Perform(HapticFeedbackType.LongPress);
		}
	}
}
