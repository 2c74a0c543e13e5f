/*
 * Pairs a bridge-exposed method's reflection info with the object it runs on and its
 * BridgeMethodAttribute, so the three travel together as one value.
 */
using RalvoTo.Xwc.Core.Infrastructure.Bridge;
using System.Reflection;

namespace RalvoTo.Xwc.Core.Models.Internals
{
    public struct BridgeMethod
    {
        public object Instance;
        public MethodInfo MethodInfo;
        public BridgeMethodAttribute Attribute;

        public BridgeMethod(object instance, MethodInfo methodInfo, BridgeMethodAttribute attribute)
        {
            this.Instance = instance;
            this.MethodInfo = methodInfo;
            this.Attribute = attribute;
        }
    }
}
