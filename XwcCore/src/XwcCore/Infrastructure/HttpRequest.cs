/*
 * Wraps one HttpClient for JSON GET and POST calls, which report their outcome both as a (Success,
 * Result) tuple and through optional callbacks. Callers set handlers and headers with the chaining
 * setters, then call HttpGet or HttpPost. InvokeHttpRequest sends the request and passes error
 * statuses to HandleResultError. HandleResponseString then deserializes the body and fires the
 * completion callback. Failures go to HandleException. Handlers and headers are shared by every
 * call made through the same instance.
 */
using RalvoTo.Xwc.Core.Infrastructure.ServiceInterface;
using Newtonsoft.Json;
using Swan.Logging;
using Xamarin.Forms;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RalvoTo.Xwc.Core.Infrastructure
{
    public class HttpRequest
    {
        #region Constants

        private const string LogSource = nameof(HttpRequest);

        #endregion

        public HttpRequest(string baseUrl = default, bool useJson = true)
        {
            // The handler comes from the platform's registered IHttpClientService, so each
            // platform decides how the client connects.
            _clientHandler = DependencyService.Get<IHttpClientService>().GetClientHandler();
            _client = new HttpClient(_clientHandler);
            // Relative URLs are joined to BaseUrl by plain concatenation, so a BaseUrl of "base/"
            // plus "items" gives "base/items"; a null base acts as empty.
            BaseUrl = baseUrl ?? string.Empty;
        }

        public string BaseUrl { get; }

        public async Task<(bool Success, T Result)> HttpGet<T>(string url, Guid requestId)
        {
            Logger.Trace($"[{_id}] GET {_client.BaseAddress}{url}", LogSource);

            // A null response string means an error status or an exception was already handed to
            // the callbacks.
            var responseString = await InvokeHttpRequest<T>(url, () => _client.GetAsync(BaseUrl + url), requestId);
            return HandleResponseString<T>(url, responseString, requestId);
        }

        public async Task<(bool Success, T Result)> HttpPost<T>(string url, object data, Guid requestId)
        {
            Logger.Trace($"[{_id}] POST {_client.BaseAddress}{url}", LogSource);
            var responseString = await InvokeHttpRequest<T>(url,
                                                            () => _client.PostAsync(
                                                                  BaseUrl + url,
                                                                  new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")),
                                                            requestId);
            return HandleResponseString<T>(url, responseString, requestId);
        }

        /// <summary>
        /// This setter and the other On setters each keep one handler slot, so a later call
        /// replaces the earlier handler; each returns this for chaining.
        /// </summary>
        public HttpRequest OnCompleted(Action<Guid> action)
        {
            _onCompleted = action;
            return this;
        }

        public HttpRequest OnException(Action<Exception, Guid> action)
        {
            _onException = action;
            return this;
        }

        public HttpRequest OnForbidden(Action<HttpContent, Guid> action)
        {
            _onForbidden = action;
            return this;
        }

        public HttpRequest OnOtherError(Action<HttpStatusCode, HttpContent, Guid> action)
        {
            _onOtherError = action;
            return this;
        }

        public HttpRequest SetBearerToken(string token)
        {
            _client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return this;
        }

        public HttpRequest SetHeaderValue(string key, string value)
        {
            // Removing the key first makes repeated calls replace the value instead of adding a
            // second one.
            if (_client.DefaultRequestHeaders.Contains(key))
                _client.DefaultRequestHeaders.Remove(key);
            
            _client.DefaultRequestHeaders.Add(key, value);
            return this;
        }

        private T DeserializeResponse<T>(string url, string responseString, Guid requestId)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(responseString);
            }
            catch (Exception e)
            {
                Logger.Error($"http response deserialization failed for relative URL `{url}` with error: `{e.Message}`", LogSource);
                // When a handler absorbs the failure, the call yields default for T; with no
                // handlers, the exception escapes HttpGet or HttpPost.
                return HandleException<T>(e, requestId);
            }
        }

        private T HandleException<T>(Exception ex, Guid requestId)
        {
            // The exception callback takes precedence; otherwise the other-error callback receives
            // BadGateway with no content.
            if (_onException != null)
            {
                _onException?.Invoke(ex, requestId);
                return default;
            }
            if (_onOtherError != null)
            {
                _onOtherError?.Invoke(HttpStatusCode.BadGateway, default, requestId);
                return default;
            }

            Logger.Warn("no error handler registered for previous call", LogSource);
            // With neither callback registered, the exception is rethrown to the caller.
            throw ex;
        }

        private (bool Success, T Result) HandleResponseString<T>(string url, string response, Guid requestId)
        {
            if (response == null)
            {
                Logger.Warn($"no response returned for request to url '{url}' with base url '{BaseUrl}", LogSource);
                return (false, default);
            }

            var result = DeserializeResponse<T>(url, response, requestId);

            // Fires once a body has arrived, even when deserialization failed and a handler
            // absorbed the failure.
            _onCompleted?.Invoke(requestId);

            // A null result, such as from the JSON literal null, reports Success false.
            if (result == null)
                return (false, result);
            return (true, result);
        }

        private bool HandleResultError(HttpResponseMessage message, Guid requestId)
        {
            Logger.Trace($"[{_id}] => status code: {message.StatusCode}", LogSource);

            // A 403 goes to the forbidden callback only if one is set; otherwise it falls through
            // to the general branch for 400 and above.
            if ((message.StatusCode == HttpStatusCode.Forbidden) && (_onForbidden != null))
            {
                _onForbidden?.Invoke(message.Content, requestId);
                return true;
            }

            // Any status of 400 or more counts as handled even with no callback registered, so the
            // caller sees Success false; for statuses below 400 the body is read.
            if ((int)message.StatusCode >= 400)
            {
                _onOtherError?.Invoke(message.StatusCode, message.Content, requestId);
                return true;
            }

            return false;
        }

        private async Task<string> InvokeHttpRequest<T>(string url, Func<Task<HttpResponseMessage>> resultFetcher, Guid requestId)
        {
            try
            {
                var response = await resultFetcher();
                if (HandleResultError(response, requestId))
                    return default;

                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                Logger.Error($"http request failed for relative URL `{url}` with error: `{e.Message}`", LogSource);
                // Called for its side effects; it may rethrow, in which case the exception leaves
                // this method.
                HandleException<T>(e, requestId);
                return default;
            }
        }

        #region local variables

        private readonly HttpClient _client;
        private readonly HttpMessageHandler _clientHandler;
        /// <summary>
        /// Construction time in ticks, used only as a tag that tells instances apart in trace logs.
        /// </summary>
        private long _id = DateTime.Now.Ticks;
        private Action<Guid> _onCompleted;
        private Action<Exception, Guid> _onException;
        private Action<HttpContent, Guid> _onForbidden;
        private Action<HttpStatusCode, HttpContent, Guid> _onOtherError;
        #endregion
    }
}
