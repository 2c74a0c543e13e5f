/*
 * Holds one bridge call: the resolved BridgeMethod, the caller's request id and the argument list.
 * Each Send method answers the call by passing a response it builds, plus this context, to
 * XwcContext.BridgeInvocationHelper.SendContextResponse.
 */
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RalvoTo.Xwc.Core.Models.Internals
{
    public class InvocationContext
    {
        public InvocationContext(BridgeMethod bridgeMethod, string requestId)
        {
            this.BridgeMethod = bridgeMethod;
            this.RequestId = requestId;
        }

        public BridgeMethod BridgeMethod { get; }
        public List<object> Parameters { get; } = new List<object>();
        public string RequestId { get; }

        /// <summary>
        /// Convert.ToInt32 turns the enum into its number, and a value outside int range throws.
        /// </summary>
        public void SendAppError<TCode>(TCode code, string error = null) where TCode : struct, Enum
        {
            XwcContext.BridgeInvocationHelper.SendContextResponse(BridgeVoidResponse.FromAppError(Convert.ToInt32(code), error), this);
        }

        public void SendError(BridgeStatusCode code, string message = null)
        {
            // Without a message, the bare BridgeStatusCode is handed over as the response.
            XwcContext.BridgeInvocationHelper.SendContextResponse(message != null
                                                                      ? BridgeDataResponse<string>.FromCode(code, message)
                                                                      : code, this);
        }

        public void SendOk<T>(T data)
        {
            XwcContext.BridgeInvocationHelper.SendContextResponse(new BridgeDataResponse<T>(data), this);
        }
    }

    /// <summary>
    /// Serializes one value as an object under "__primitive", so 5 becomes {"__primitive":5}.
    /// </summary>
    class PrimitiveWrapper
    {
        public PrimitiveWrapper(object data)
        {
            Primitive = data;

        }

        [JsonProperty("__primitive")]
        public object Primitive { get; }
    }
}
