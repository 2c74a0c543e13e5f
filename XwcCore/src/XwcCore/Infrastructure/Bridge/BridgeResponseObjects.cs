/*
 * Defines what bridge methods return and how SendContextResponse reads it. BridgeDataResponse
 * holds data as object plus a status and optional app error fields; Json.NET names these fields in
 * camelCase and omits them when null if the response itself is serialized. Implicit conversions
 * let a method return a bare value or a status code. The subclasses set Data through the protected
 * setter in static factories, and BridgeAsyncResponse is a shared marker for which no reply is
 * sent.
 */
using Newtonsoft.Json;

namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
    // purpose: wrapping up / zipping parameters to web client
    public class BridgeDataResponse<T> : IBridgeDataResponse
    {
        /// <summary>
        /// Lets subclasses build instances through object initializers and set Data themselves.
        /// </summary>
        protected BridgeDataResponse()
        {
        }
        
        /// <summary>
        /// Data is stored as object, so value types are boxed; with the defaults the status is Ok
        /// and no app error is set.
        /// </summary>
        public BridgeDataResponse(T data, BridgeStatusCode code = BridgeStatusCode.Ok, long? appErrorCode = null, string appErrorMessage = null)
        {
            Data = data;
            Status = code;
            AppErrorCode = appErrorCode;
            AppErrorMessage = appErrorMessage;
        }
        
        public object Data { get; protected set; }
        
        public BridgeStatusCode Status { get; set; }
        
        [JsonProperty("appErrorCode", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long? AppErrorCode { get; set; }
        [JsonProperty("appErrorMessage", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string AppErrorMessage { get; set; }

        public static BridgeDataResponse<T> FromCode(BridgeStatusCode code, T data = default)
        {
            return new BridgeDataResponse<T>(data, code);
        }
        
        /// <summary>
        /// A method declared to return BridgeDataResponse&lt;int&gt; can return 5, which gives Data
        /// 5 and status Ok.
        /// </summary>
        public static implicit operator BridgeDataResponse<T>(T value)
        {
            return new BridgeDataResponse<T>(value);
        }
        /// <summary>
        /// Data becomes default(T): null for reference types, which goes out as a plain ack with
        /// the code, but 0 for int, which is non-null and is sent as data.
        /// </summary>
        public static implicit operator BridgeDataResponse<T>(BridgeStatusCode code)
        {
            return new BridgeDataResponse<T>(default, code);
        }
    }
    
    // shorthands
    public class BridgeVoidResponse : BridgeDataResponse<object>
    {
        public static BridgeVoidResponse Ack()
        {
            return new BridgeVoidResponse {Data = null, Status = BridgeStatusCode.Ok};
        }
        public static BridgeVoidResponse FromAppError(long? appErrorCode, string error = null)
        {
            return new BridgeVoidResponse {Data = null, Status = BridgeStatusCode.AppSpecificError, AppErrorCode = appErrorCode, AppErrorMessage = error};
        }
        /// <summary>
        /// Null Data makes SendContextResponse send an ack with success true, whatever the code.
        /// </summary>
        public static BridgeVoidResponse FromCode(BridgeStatusCode code)
        {
            return new BridgeVoidResponse {Data = null, Status = code};
        }
    }

    public class BridgeRawResponse : BridgeDataResponse<object>
    {
        public static BridgeRawResponse Custom(object data, BridgeStatusCode code)
        {
            return new BridgeRawResponse {Data = data, Status = code};
        }

        /// <summary>
        /// Null Data, so these arrive as acks with their status and no payload.
        /// </summary>
        public static BridgeRawResponse NoContent()
        {
            return new BridgeRawResponse {Data = null, Status = BridgeStatusCode.EmptyResponse};
        }

        public static BridgeRawResponse NotFound()
        {
            return new BridgeRawResponse {Data = null, Status = BridgeStatusCode.RequestedDataNotFound};
        }
        
        public static BridgeRawResponse Ok(object data = null)
        {
            return new BridgeRawResponse {Data = data, Status = BridgeStatusCode.Ok};
        }
    }
    
    public class BridgeAsyncResponse : IBridgeResponse
    {
        /// <summary>
        /// The private constructor leaves this as the only instance; SendContextResponse checks for
        /// it by type.
        /// </summary>
        public static readonly BridgeAsyncResponse Instance = new BridgeAsyncResponse(); // SINGLETON
        
        private BridgeAsyncResponse()
        {
        }   
    }
}
