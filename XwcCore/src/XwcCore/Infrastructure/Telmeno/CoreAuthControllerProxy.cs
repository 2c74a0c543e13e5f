/*
 * Proxy for the client-auth controller. TestClientLogin sends a GET to BaseAddress +
 * "core-api/v1/client-auth/test" and passes the bool to onResult only when the request succeeds.
 */
using System;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Misc;
using RalvoTo.Xwc.Core.Models.BridgeModules.ClientAuth;
using RalvoTo.Xwc.Core.Models.Internals;

namespace RalvoTo.Xwc.Core.Infrastructure.Telmeno
{
	public class CoreAuthControllerProxy : TelmenoProxy
	{
		public CoreAuthControllerProxy() : base("core-api/v1/client-auth")
		{
		}

		public async Task TestClientLogin(InvocationContext invocationContext, Action<bool> onResult) =>
			await TelmenoGet<bool>("/test", invocationContext, onResult);
	}
}
