/*
 * Manages the client session token for the Telmeno backend from the bridge. It exposes the client
 * key and device identity. It loads a stored token from secure storage, and it checks a token
 * against the server and can store it. Logout clears both the stored entry and the in-memory
 * TelmenoProxy.SessionToken. The constructor subscribes to InstallationIdChanged, so a changed
 * installation id forces a logout.
 */
using System;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure.Telmeno;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth;
using RalvoTo.Xwc.Core.Models.BridgeModules.Storage;
using RalvoTo.Xwc.Core.Models.Internals;
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.BridgeModules
{
	public class ModClientAuth
	{
		public ModClientAuth()
		{
			Misc.AppEnvironment.InstallationIdChanged += (o, e) => { ClientAuthLogout(); };
		}

		/// <summary>
		/// True only when the API key, the API secret and the proxy base address are all non-empty.
		/// </summary>
		internal static bool HasCredentials =>
			!string.IsNullOrEmpty(TelmenoEnvironment.ClientApiKey) &&
			!string.IsNullOrEmpty(TelmenoEnvironment.ClientApiSecret) &&
			!string.IsNullOrEmpty(TelmenoProxy.BaseAddress);

		public BridgeDataResponse<AuthKeysRp> ClientAuthGetKeys()
		{
			if (!string.IsNullOrEmpty(TelmenoEnvironment.ClientApiKey))
			{
				return new AuthKeysRp
				{
					ClientKey  = TelmenoEnvironment.ClientApiKey,
					DeviceId   = Misc.AppEnvironment.InstallationId,
					DeviceInfo = Misc.AppEnvironment.DeviceInfoText
				};
			}

			// Without a client key the caller gets a FeatureUnavailable status code instead of
			// keys.
			return BridgeDataResponse<AuthKeysRp>.FromCode(BridgeStatusCode.FeatureUnavailable);
		}

		[BridgeMethod(BridgeMethodType.AsyncTask)]
		public async Task ClientAuthLoadSession(BiometricsRq request, InvocationContext context)
		{
			// Only a non-null item sets the token and replies. The null case sends no reply from
			// this method.
			var storageItem = await ModStorage.LoadSecureStoreItem(TelmenoEnvironment.SessionTokenStoreId, request, BridgeStatusCode.NoSessionStored, context);

			if (storageItem != null)
			{
				TelmenoProxy.SessionToken = storageItem.TextValue;
				context.SendOk(true);
			}
		}

		public IBridgeResponse ClientAuthLogout()
		{
			Xamarin.Essentials.SecureStorage.Remove(TelmenoEnvironment.SessionTokenStoreId);
			TelmenoProxy.SessionToken = null;

			return BridgeVoidResponse.Ack();
		}

		[BridgeMethod(BridgeMethodType.AsyncTask)]
		public async Task ClientAuthValidateLogin(UseTokenRq request, InvocationContext context)
		{
			// When the request gives neither flag, both are taken from the stored entry. Stored
			// text that does not start with '{' is not parsed as JSON, which leaves UseBiometrics
			// false and UsePinCode null.
			if (request.UseBiometrics == null && request.UsePinCode == null)
			{
				var serializedUserDataOrEmpty = await Xamarin.Essentials.SecureStorage.GetAsync(TelmenoEnvironment.SessionTokenStoreId);
				var storageItem = serializedUserDataOrEmpty != null && serializedUserDataOrEmpty.StartsWith('{')
					                  ? JsonConvert.DeserializeObject<SecureStorageItem>(serializedUserDataOrEmpty)
					                  : null;

				request.UseBiometrics = storageItem?.UseBiometrics ?? false;
				request.UsePinCode    = storageItem?.UsePinCode;
			}

			// Set before the test call, because TelmenoGet sends SessionToken as the bearer token.
			TelmenoProxy.SessionToken = request.SessionToken;

			await TelmenoProxy
				 .CoreAuth.TestClientLogin(context,
										   success =>
										   {
											   // Wait() blocks the callback until storing ends, so
											   // the token is stored before the success reply goes
											   // out.
											   if (success && request.Store)
												   SecureStorageExt.StoreSecureAsync(TelmenoEnvironment.SessionTokenStoreId,
																					 request.SessionToken,
																					 request.UseBiometrics ?? false,
																					 request.UsePinCode
																					).Wait();

											   if (success)
												   context.SendOk(true);
											   else
												   context.SendError(BridgeStatusCode.TelmenoClientAuthFailed);
										   });
		}
	}
}
