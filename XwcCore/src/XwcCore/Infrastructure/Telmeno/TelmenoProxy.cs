/*
 * Base for Telmeno controller proxies. Each proxy owns one HttpRequest that carries the
 * client-secret header and the status hooks. Each call stores its InvocationContext under a new
 * Guid, so the hooks can send a matching bridge error for a failure. BaseAddress and SessionToken
 * are static and shared by every proxy.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Misc;
using RalvoTo.Xwc.Core.Models.Internals;

namespace RalvoTo.Xwc.Core.Infrastructure.Telmeno
{
	public abstract class TelmenoProxy
	{
		public const string HttpHeaderNameXClientSecret = "x-client-secret";

		public static readonly CoreAuthControllerProxy CoreAuth = new CoreAuthControllerProxy();

		private static string _baseAddress;
		private readonly Dictionary<Guid, InvocationContext> _requests = new Dictionary<Guid, InvocationContext>();

		protected TelmenoProxy(string prefix)
		{
			Prefix = prefix;

			// The secret value is read once, when the proxy is built. For the static CoreAuth that
			// happens at type initialization.
			Http = new HttpRequest(null, true)
					.SetHeaderValue(HttpHeaderNameXClientSecret, TelmenoEnvironment.ClientApiSecret)
					.OnCompleted(OnCompleted)
					.OnException(OnException)
					.OnForbidden(OnForbidden)
					.OnOtherError(OnAnyError)
				;
		}

		public static string BaseAddress
		{
			get => _baseAddress;
			// A trailing slash is added when missing, so "host/api" becomes "host/api/". Since
			// Prefix has no leading slash, BaseAddress + Prefix joins correctly. Setting null
			// throws.
			set => _baseAddress = value.EndsWith('/') ? value : value + "/";
		}

		public static string SessionToken { get; set; }
		protected HttpRequest Http { get; }
		protected string Prefix { get; }

		protected async Task TelmenoGet<T>(string path, InvocationContext invocationContext, Action<T> onResult)
		{
			var http = RegisterContext(invocationContext, out var requestId);
			var result = await http
					.SetBearerToken(SessionToken)
					.HttpGet<T>(BaseAddress + Prefix + path, requestId)
				;

			// Only a successful result reaches onResult. Failures are answered by the error hooks
			// through the stored context.
			HandleResult(result, onResult);
		}

		private void HandleResult<T>((bool Success, T Value) result, Action<T> handler)
		{
			if (result.Success)
				handler(result.Value);
		}

		private void OnAnyError(HttpStatusCode httpStatusCode, HttpContent httpContent, Guid requestId)
		{
			if (_requests.TryGetValue(requestId, out var context))
				context.SendError(BridgeStatusCode.TelmenoGenericError);
		}

		private void OnCompleted(Guid requestId)
		{
			// The finished request's context is dropped from _requests.
			_requests.Remove(requestId);
		}

		private void OnException(Exception obj, Guid requestId)
		{
			if (_requests.TryGetValue(requestId, out var context))
				context.SendError(BridgeStatusCode.InternalProcessingError);
		}


		private void OnForbidden(HttpContent httpContent, Guid requestId)
		{
			if (_requests.TryGetValue(requestId, out var context))
				context.SendError(BridgeStatusCode.TelmenoForbidden);
		}

		private HttpRequest RegisterContext(InvocationContext context, out Guid requestId)
		{
			requestId = Guid.NewGuid();
			_requests.Add(requestId, context);
			// Every call on a proxy shares this single Http instance. Only the request Guid tells
			// the calls apart.
			return Http;
		}
	}
}
