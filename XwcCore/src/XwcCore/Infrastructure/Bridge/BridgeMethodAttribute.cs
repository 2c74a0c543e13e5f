/*
 * Marks a method for bridge registration and records its BridgeMethodType, which sets threading
 * and acknowledgement.
 */
using System;

namespace RalvoTo.Xwc.Core.Infrastructure.Bridge
{
    [AttributeUsage(AttributeTargets.Method)]
    public class BridgeMethodAttribute : Attribute
    {
        public BridgeMethodAttribute(BridgeMethodType type)
        {
            Type = type;
        }

        public BridgeMethodType Type { get; }
    }
}
