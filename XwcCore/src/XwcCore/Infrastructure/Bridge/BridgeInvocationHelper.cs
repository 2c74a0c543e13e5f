/*
 * Routes calls from the web view's JavaScript bridge to native module methods and sends results
 * and events back as JavaScript snippets. The constructor registers modules and indexes their
 * eligible public methods by bare name. ProcessMessage looks up that name and decodes the base64,
 * URL-encoded JSON argument. It then invokes the method by reflection on the caller's thread, the
 * main thread or the thread pool, as its BridgeMethodAttribute says, and turns the return value
 * into an ack, a data reply or nothing. Every reply is queued through JsExecCallback and by
 * default waits for the permit that OnWebServerStarted grants and OnWebServerStopped withdraws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RalvoTo.Xwc.Core.BridgeModules;
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using RalvoTo.Xwc.Core.Models.BridgeModules.Content;
using RalvoTo.Xwc.Core.Models.Internals;
using Newtonsoft.Json;
using Swan.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
    public class BridgeInvocationHelper
    {
        private const string LogSource = nameof(BridgeInvocationHelper);
        
        /// <summary>
        /// Set by OnWebServerStarted and cleared by OnWebServerStopped, both under _webServerLock;
        /// it makes each transition act once, so _webServerAvLock is released or taken at most once
        /// per start or stop.
        /// </summary>
        private bool _webServerAvailable;

        /// <summary>
        /// Invoker instances created on demand by GetEventInvoker, keyed by the invoker type's
        /// simple name, so each is created once and then reused.
        /// </summary>
        private readonly Dictionary<string, object> _knownEventInvokers = new Dictionary<string, object>();
        /// <summary>
        /// Maps a bare method name to its module instance, MethodInfo and attribute; the key has no
        /// module part, so names must be unique across all registered modules.
        /// </summary>
        private readonly Dictionary<string, BridgeMethod> _knownMethods = new Dictionary<string, BridgeMethod>();

        /// <summary>
        /// Module instances in registration order; GetModule returns the first one assignable to
        /// the requested type.
        /// </summary>
        private readonly List<object> _moduleInstances = new List<object>();
        private readonly ThreadQueue _queue = new ThreadQueue();

        /// <summary>
        /// The script permit: it starts at zero, so UsingWebServer blocks until OnWebServerStarted
        /// releases it, and with a maximum of one only one server-dependent script runs at a time.
        /// </summary>
        private readonly Semaphore _webServerAvLock = new Semaphore(0, 1);
        /// <summary>
        /// Initial and maximum count one, so it serializes OnWebServerStarted and
        /// OnWebServerStopped around the _webServerAvailable check.
        /// </summary>
        private readonly Semaphore _webServerLock = new Semaphore(1, 1);

        public BridgeInvocationHelper()
        {
            RegisterModule<ModBasics>();
            
            // Without credentials the auth module is not registered, so requests for its methods
            // get a MethodNotKnown ack.
            if (ModClientAuth.HasCredentials)
                RegisterModule<ModClientAuth>();
            
            RegisterModule<ModContent>();
            RegisterModule<ModContentPack>();
            RegisterModule<ModMedia>();
            RegisterModule<ModNetwork>();
            RegisterModule<ModPermissions>();
            RegisterModule<ModStorage>();

            // The event arguments are ignored; the handler reads the current local config itself.
            XwcContext.CloudConfigManager.CloudConfigUpdateAvailable +=
                (sender, config) => EventRouteCloudConfigUpdateAvailable();
            // Creates and caches the network events invoker now rather than on first use; the
            // return value is not needed.
            GetEventInvoker<ModNetworkEvents>(); // routes connectivity changes
        }

        /// <summary>
        /// Primitives and strings pass through PrimitiveWrapper first; the JSON is URL-encoded,
        /// then its UTF-8 bytes are base64-encoded, the reverse of the decoding in
        /// ProcessGetInvokeParams. JSON {"a":1} becomes %7B%22a%22%3A1%7D before the base64 step.
        /// Null Data makes GetType throw, which the callers catch.
        /// </summary>
        private static string GetSerializedResponse(IBridgeDataResponse response)
        {
            var serialized = response.Data.GetType().IsPrimitive || response.Data is string
                ? JsonConvert.SerializeObject(new PrimitiveWrapper(response.Data))
                : JsonConvert.SerializeObject(response.Data);

            var encoded = WebUtility.UrlEncode(serialized);
            var text64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(encoded));

            return text64;
        }

        /// <summary>
        /// Json.NET serializes a string as a double-quoted, escaped literal that JavaScript
        /// accepts; null becomes the empty literal "" instead of null.
        /// </summary>
        private static string ToJsStringLiteral(string value)
        {
            return JsonConvert.SerializeObject(value ?? string.Empty);
        }

        /// <summary>
        /// Reports only the success flag and the status as an int, and the trailing false tells the
        /// page there is no data. Request "7" with a failure yields
        /// AppBridge.msgToMobileWithData("7", false, &lt;status int&gt;, false).
        /// </summary>
        private static string ToAppBridgeAck(string id, bool success, Enum status)
        {
            Logger.Info(@$"-[TRX]> ({id}) ack success: {success}, status: {status}", LogSource);
            var intVal = Convert.ToInt32(status);
            return $"AppBridge.msgToMobileWithData({ToJsStringLiteral(id)}, {(success ? "true" : "false")}, {intVal}, false)";
        }

        private static string ToAppBridgeData(string id, bool success, Enum status, string dataText)
        {
            Logger.Info(@$"-[TRX]> ({id}) data success: {success}, status: {status}, data: `{dataText}`", LogSource);
            var intVal = Convert.ToInt32(status);
            // Null or whitespace text sends false and a JS null. Other text goes inside single
            // quotes unescaped, which works for base64 output because its alphabet has no quotes
            // or backslashes.
            var validTextData = !string.IsNullOrWhiteSpace(dataText);
            return
                $"AppBridge.msgToMobileWithData({ToJsStringLiteral(id)}, {(success ? "true" : "false")}, {intVal}, {(validTextData ? "true" : "false")}, {(validTextData ? "'" + dataText + "'" : "null")})";
        }

        /// <summary>
        /// Unlike the ack and data scripts, this one first tests AppBridge and calls it only when
        /// that value is truthy; a null request id becomes the empty string literal.
        /// </summary>
        private static string ToAppBridgeEvent(string name, string rqId, string dataText = null, bool log = true)
        {
            if (log) Logger.Info($"-[TRX]> ({name}) event for request {rqId ?? "<unrelated>"}, data: {dataText ?? "-"}", LogSource);
            var validTextData = !string.IsNullOrWhiteSpace(dataText);
            return
                $"if (AppBridge) AppBridge.msgToMobileWithEvent({ToJsStringLiteral(name)}, {(validTextData ? "true" : "false")}, {ToJsStringLiteral(rqId)}, {(validTextData ? "'" + dataText + "'" : "null")})";
        }

        private static string ToAppBridgeEventChainCompleted(string name, string rqId)
        {
            Logger.Info($"-[TRX]> ({name}) event chain {rqId} completed", LogSource);
            return $"AppBridge.msgToMobileEventCompleted({ToJsStringLiteral(name)}, {ToJsStringLiteral(rqId)})";
        }

        /// <summary>
        /// The first request creates TInvoker with its parameterless constructor; later requests
        /// return the cached instance.
        /// </summary>
        public TInvoker GetEventInvoker<TInvoker>() where TInvoker : class
        {
            var invokerName = typeof(TInvoker).Name;
            if (_knownEventInvokers.TryGetValue(invokerName, out var invoker))
                return invoker as TInvoker;

            invoker = Activator.CreateInstance<TInvoker>();
            _knownEventInvokers.Add(invokerName, invoker);

            return (TInvoker) invoker;
        }

        /// <summary>
        /// Returns null when no registered module matches, as with ModClientAuth when no
        /// credentials exist.
        /// </summary>
        public TModule GetModule<TModule>() where TModule : class
        {
            return _moduleInstances.FirstOrDefault(h => h is TModule) as TModule;
        }

        /// <summary>
        /// A second call while already available returns early, since releasing _webServerAvLock
        /// again would exceed its maximum of one and throw SemaphoreFullException; the finally
        /// releases _webServerLock on every path.
        /// </summary>
        public void OnWebServerStarted()
        {
            try
            {
                _webServerLock.WaitOne();

                if (_webServerAvailable)
                    return;

                _webServerAvailable = true;
                _webServerAvLock.Release();
            }
            finally
            {
                _webServerLock.Release();
            }
        }

        /// <summary>
        /// Taking the permit back blocks until a script running under UsingWebServer returns it;
        /// after that, queued server-dependent scripts wait for the next start.
        /// </summary>
        public void OnWebServerStopped()
        {
            try
            {
                _webServerLock.WaitOne();

                if (!_webServerAvailable)
                    return;

                _webServerAvailable = false;
                _webServerAvLock.WaitOne();
            }
            finally
            {
                _webServerLock.Release();
            }
        }

        /// <summary>
        /// Failures before invocation (unknown name, undecodable or unconvertible data) send a
        /// failure ack and stop. Exceptions from the invoked method or from task handling become
        /// NativeMethodInvocationFailed acks.
        /// </summary>
        public void ProcessMessage(string rqId, string fn, string data)
        {
            Logger.Trace($"request {rqId} received, fn: `{fn}`, data: `{data}`", LogSource);

            // Turns each '~' into '=' so the base64 decode in ProcessGetInvokeParams receives '='
            // characters.
            if (!string.IsNullOrWhiteSpace(data)) 
                data = data.Replace('~', '=');

            Logger.Info($"<[RCV]- ({rqId}) {fn} ; data: {data}", LogSource);

            if (!_knownMethods.TryGetValue(fn, out var method))
            {
                JsExecCallback(ToAppBridgeAck(rqId, false, BridgeStatusCode.MethodNotKnown), true);
                return;
            }

            // The context carries the request id and collects the arguments, and is itself passed
            // to methods that take an InvocationContext.
            var context = new InvocationContext(method, rqId);
                
            // False means a failure ack was already queued.
            if (!ProcessGetInvokeParams(data, context))
                return;

            object result;
            try
            {
                // An AckOnMain method called off the main thread is marshalled to it, and this
                // thread blocks on .Result until it returns. Every other method runs on this
                // thread, and AsyncMain and AsyncTask methods only start their Task here.
                result = context.BridgeMethod.Attribute?.Type == BridgeMethodType.AckOnMain && !MainThread.IsMainThread
                    ? Device.InvokeOnMainThreadAsync(() =>
                        context.BridgeMethod.MethodInfo
                            .Invoke(context.BridgeMethod.Instance, context.Parameters.ToArray())).Result
                    : context.BridgeMethod.MethodInfo
                        .Invoke(context.BridgeMethod.Instance, context.Parameters.ToArray());

                // A Task result is finished elsewhere; if the method lacks a task-type attribute,
                // ProcessHandleTaskResult throws inside this try and the page gets an invocation
                // failure ack.
                if (result is Task resultTask)
                {
                    ProcessHandleTaskResult(context, resultTask);
                    return;
                }
            }
            catch (Exception ex)
            {
                LogAndReportInvocationException(rqId, ex);
                return;
            }

            ProcessHandleResult(rqId, result, context);
        }

        /// <summary>
        /// Makes one instance with the parameterless constructor and registers each public method,
        /// static, instance or inherited, that has BridgeMethodAttribute or returns IBridgeResponse
        /// or a type implementing it. All those methods share that instance.
        /// </summary>
        public void RegisterModule<TModule>()
        {
            Logger.Trace($"registering module {typeof(TModule).Name}", LogSource);
            var module = Activator.CreateInstance<TModule>();

            var moduleMethods = typeof(TModule).GetMethods();

            var resultType = typeof(IBridgeResponse);

            foreach (var mdInfo in moduleMethods)
            {
                var mAttribute = mdInfo.GetCustomAttribute<BridgeMethodAttribute>();

                // Task does not implement IBridgeResponse, so Task-returning methods are
                // registered only through the attribute.
                if (mAttribute == null && mdInfo.ReturnType != typeof(IBridgeResponse) &&
                    !mdInfo.ReturnType.GetInterfaces().Contains(resultType))
                    // not applicable
                    continue;

                // A name already used, whether by an overload or by another module, throws here.
                if (_knownMethods.ContainsKey(mdInfo.Name))
                    throw new Exception(
                        $"key `{mdInfo.Name}` already in use, method overloading is now allowed and scoping not supported yet");

                _knownMethods.Add(mdInfo.Name, new BridgeMethod(module, mdInfo, mAttribute));
            }

            _moduleInstances.Add(module);
        }

        /// <summary>
        /// Turns a bare status code into a void response, which goes out as an ack carrying that
        /// code.
        /// </summary>
        public void SendContextResponse(BridgeStatusCode code, InvocationContext context)
        {
            SendContextResponse(BridgeVoidResponse.FromCode(code), context);
        }

        public void SendContextResponse(IBridgeResponse result, InvocationContext context)
        {
            SendContextResponse(result, context.RequestId);
        }

        /// <summary>
        /// BridgeAsyncResponse sends nothing. A response that is not IBridgeDataResponse gets a
        /// NoBridgeMethodResponse failure ack, null Data gets a success ack with the response's
        /// Status, and anything else is serialized as data. So BridgeVoidResponse.FromAppError(5)
        /// arrives as success true with status AppSpecificError, and its AppErrorCode is not sent
        /// on this path.
        /// </summary>
        public void SendContextResponse(IBridgeResponse result, string requestId)
        {
            if (result is BridgeAsyncResponse)
            {
                Logger.Info($"request {requestId} is async, no callback is generated", LogSource);
                return;
            }

            var dataResponse = result as IBridgeDataResponse;
            if (dataResponse == null)
            {
                JsExecCallback(ToAppBridgeAck(requestId, false, BridgeStatusCode.NoBridgeMethodResponse), true);
            }
            else if (dataResponse.Data == null)
            {
                JsExecCallback(ToAppBridgeAck(requestId, true, dataResponse.Status), true);
            }
            else
                JsExecCallbackForDataResponse(dataResponse, requestId);
        }

        /// <summary>
        /// If serialization fails the event is dropped with a warning and nothing reaches the page;
        /// requireWebServer false sends without waiting for the permit.
        /// </summary>
        public void SendEvent(string eventName, string rqId = null, IBridgeDataResponse data = null, bool requireWebServer = true, bool log = true)
        {
            string serializedData = null;

            if (data != null)
            {
                try
                {
                    serializedData = GetSerializedResponse(data);
                }
                catch (Exception)
                {
                    Logger.Warn($"could not serialize event data for event {eventName}", LogSource);
                    return;
                }
            }
                
            JsExecCallback(ToAppBridgeEvent(eventName, rqId, serializedData, log), requireWebServer, log);
        }

        /// <summary>
        /// Uses the default requireWebServer, so it waits for the web server permit.
        /// </summary>
        public void SendEventChainCompleted(string eventName, string requestId)
        {
            JsExecCallback(ToAppBridgeEventChainCompleted(eventName, requestId));
        }

        /// <summary>
        /// Wraps the object with status Ok and no request id; a null object makes serialization
        /// throw, so SendEvent drops the event.
        /// </summary>
        public void SendLeanEvent(string eventName, object data, bool log = true)
        {
            this.SendEvent(eventName, null, new BridgeDataResponse<object>(data), log: log);
        }

        /// <summary>
        /// Carries no data and skips the permit wait, so it can be sent while the server is not
        /// marked started.
        /// </summary>
        public void SendLifecycleEvent(string eventName)
        {
            JsExecCallback(ToAppBridgeEvent(eventName, null), false);
        }

        /// <summary>
        /// Skips both the permit wait and the per-event log line.
        /// </summary>
        public void SendLogEvent(string eventName, object data)
        {
            SendEvent(eventName, null, new BridgeDataResponse<object>(data), false, log: false);
        }

        private void EventRouteCloudConfigUpdateAvailable()
        {
            var invoker = this.GetEventInvoker<ModContentEvents>();
            // NOTE: probably not the most elegant way but there are probably less messages sent to the app this way...
            invoker.ContentUpdateAvailable(new ContentInfo(XwcContext.LocalConfig));
        }

        /// <summary>
        /// Only enqueues a delegate on _queue, so the caller returns before the script runs and
        /// never sees web view errors. With requireWebServer the delegate first waits for the
        /// permit in UsingWebServer.
        /// </summary>
        private void JsExecCallback(string jsToExecute, bool requireWebServer = true, bool log = true)
        {
            _queue.Enqueue(async () =>
            {
                if (requireWebServer)
                    await UsingWebServer(async () => await XwcContext.HybridWebView.JsExecCallback(jsToExecute, log));
                else
                    await XwcContext.HybridWebView.JsExecCallback(jsToExecute, log);
            });
        }

        private void JsExecCallbackErrorConvertFailed(Exception ex, InvocationContext context)
        {
            Logger.Warn($"{nameof(BridgeStatusCode.MethodArgumentConvertFailed)}: {ex.Message}", LogSource);
            JsExecCallback(ToAppBridgeAck(context.RequestId, false, BridgeStatusCode.MethodArgumentConvertFailed));
        }

        private void JsExecCallbackForDataResponse(IBridgeDataResponse response, string requestId)
        {
            string serialized;
            try
            {
                serialized = GetSerializedResponse(response);
            }
            catch (Exception)
            {
                JsExecCallback(ToAppBridgeAck(requestId, false, BridgeStatusCode.ResponseSerializationFailed));
                return;
            }

            JsExecCallback(ToAppBridgeData(requestId, true, response.Status, serialized));
        }

        /// <summary>
        /// MethodInfo.Invoke wraps the method's own exception in TargetInvocationException, so the
        /// inner exception line shows the actual error. The stack trace is logged only when a
        /// debugger is attached.
        /// </summary>
        private void LogAndReportInvocationException(string rqId, Exception ex)
        {
            Logger.Error($"error invoking native method: {ex.GetType().Name} => {ex.Message}", LogSource);

            if (ex.InnerException != null)
                Logger.Error($" ... inner exception: {ex.InnerException.GetType().Name} => {ex.InnerException.Message}", LogSource);

            if (Debugger.IsAttached)
                Logger.Error(ex.StackTrace, LogSource);
            
            JsExecCallback(ToAppBridgeAck(rqId, false, BridgeStatusCode.NativeMethodInvocationFailed));
        }

        private bool ProcessGetInvokeParams(string data, InvocationContext context)
        {
            // Raises the integration state to BridgeActive when it is lower and leaves higher
            // states alone.
            if (XwcContext.State.IntegrationState < KnownState.BridgeActive)
                XwcContext.State.UpdateState(KnownState.BridgeActive);
            
            var methodInfoParams = context.BridgeMethod.MethodInfo.GetParameters();
            // A method whose only parameter is InvocationContext receives the context, and any
            // data is ignored.
            if (methodInfoParams.Length == 1 && methodInfoParams[0].ParameterType == typeof(InvocationContext))
            {
                context.Parameters.Add(context);
                return true;
            }

            // A method that still needs parameters then throws a parameter count mismatch in
            // Invoke, reported as an invocation failure.
            if (string.IsNullOrWhiteSpace(data) || data == "<null>")
                // empty data must not contain any arguments, since missing params are not optional
                return true;
                
            string json;
            try
            {
                // Invalid base64 throws FormatException, which yields a
                // RequestDeserializationFailed ack.
                var serialized = Encoding.UTF8.GetString(Convert.FromBase64String(data));
                json = WebUtility.UrlDecode(serialized);
            }
            catch (Exception e)
            {
                Logger.Warn($"{BridgeStatusCode.RequestDeserializationFailed}: {e.Message}", LogSource);
                JsExecCallback(ToAppBridgeAck(context.RequestId, false, BridgeStatusCode.RequestDeserializationFailed));
                return false;
            }

            // Data sent to a parameterless method is refused rather than ignored.
            if (context.BridgeMethod.MethodInfo.GetParameters().Length < 1)
            {
                JsExecCallback(ToAppBridgeAck(context.RequestId, false, BridgeStatusCode.MethodDoesNotAcceptData));
                return false;
            }

            // fill JSON params
            if (!ProcessMapParam(context, methodInfoParams[0], json))
                return false;

            // Only an InvocationContext second parameter is filled; any other second or third
            // parameter gets no argument, and Invoke then throws a parameter count mismatch.
            if (methodInfoParams.Length > 1)
                if (methodInfoParams[1].ParameterType == typeof(InvocationContext))
                    // add requester's request id as 2nd param
                    context.Parameters.Add(context);

            return true;
        }

        private void ProcessHandleResult(string rqId, object result, InvocationContext context)
        {
            // MethodInfo.Invoke returns null for void methods, so null counts as Ok only for Ack
            // and AckOnMain. Any other null falls through to the NoBridgeMethodResponse ack.
            if (result == null)
            {
                switch (context.BridgeMethod.Attribute?.Type)
                {
                    // ahh the void result ghosts...
                    case BridgeMethodType.Ack:
                    case BridgeMethodType.AckOnMain:
                        JsExecCallback(ToAppBridgeAck(rqId, true, BridgeStatusCode.Ok));
                        return;
                }
            }

            var response = result as IBridgeResponse;
            if (response == null)
            {
                JsExecCallback(ToAppBridgeAck(rqId, false, BridgeStatusCode.NoBridgeMethodResponse));
                return;
            }

            SendContextResponse(response, context);
        }

        private void ProcessHandleTaskResult(InvocationContext context, Task resultTask)
        {
            var mAttr = context.BridgeMethod.Attribute;
            // Both throws happen inside ProcessMessage's try and become
            // NativeMethodInvocationFailed acks.
            if (mAttr == null)
                throw new Exception("native method returned Task but is not attributed");

            switch (mAttr.Type)
            {
                case BridgeMethodType.AsyncMain:
                case BridgeMethodType.AsyncTask:
                    ProcessWrapTaskInvocation(resultTask, context);
                    break;
                default:
                    throw new Exception("native method returned Task but attribute type is not of task type");
            }
        }

        /// <summary>
        /// Returns false after queuing a MethodArgumentConvertFailed ack.
        /// </summary>
        private bool ProcessMapParam(InvocationContext context, ParameterInfo param, string jsonString)
        {
            if (param.ParameterType == typeof(string))
            {
                // Cuts off the first and last character, the JSON quotes, without unescaping:
                // "abc" gives abc, "" gives an empty string, and an escaped quote stays as
                // backslash plus quote.
                context.Parameters.Add(jsonString.Length > 2 ? jsonString.Substring(1, jsonString.Length - 2) : "");
                return true;
            }

            // int.Parse reads the raw text: 42 gives 42, while 4.2 or a quoted "42" throws and is
            // reported as a conversion failure.
            if (param.ParameterType == typeof(int))
                // the JS variant of deserialization
                try
                {
                    context.Parameters.Add(int.Parse(jsonString));
                    return true;
                }
                catch (Exception e)
                {
                    JsExecCallbackErrorConvertFailed(e, context);
                    return false;
                }
            
            try
            {
                // Other types go through Json.NET; the JSON literal null yields null and is
                // treated as a failure, so a null argument is never passed.
                var obj = JsonConvert.DeserializeObject(jsonString, param.ParameterType);
                if (obj == null)
                    throw new Exception("json deserialization failed");

                context.Parameters.Add(obj);
                return true;
            }
            catch (Exception e)
            {
                JsExecCallbackErrorConvertFailed(e, context);
                return false;
            }
        }

        /// <summary>
        /// The invoked method already started the task. The wrapper awaits it only to turn an
        /// exception into a failure ack, and on success it sends nothing.
        /// </summary>
        private void ProcessWrapTaskInvocation(Task task, InvocationContext context)
        {
            async Task TmpTaskAction()
            {
                try
                {
                    await task;
                }
                catch (Exception ex)
                {
                    LogAndReportInvocationException(context.RequestId, ex);
                }
            }

            // AsyncMain starts the wrapper on the main thread and AsyncTask on the thread pool;
            // neither is awaited, so ProcessMessage returns at once.
            switch (context.BridgeMethod.Attribute.Type)
            {
                case BridgeMethodType.AsyncMain:
                    Device.BeginInvokeOnMainThread(() => _ = TmpTaskAction());
                    break;
                case BridgeMethodType.AsyncTask:
                    Task.Run(TmpTaskAction);
                    break;
            }
        }

        /// <summary>
        /// The finally always returns the permit for the next script. A failing script is logged
        /// and yields false instead of throwing.
        /// </summary>
        private async Task<bool> UsingWebServer(Func<Task> action)
        {
            try
            {
                _webServerAvLock.WaitOne();
                await action();
                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"failed executing script in the web view with error: {e.Message}", LogSource);
                return false;
            }
            finally
            {
                _webServerAvLock.Release();
            }
        }
    }
}
