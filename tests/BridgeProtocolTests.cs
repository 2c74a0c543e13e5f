/*
 * Checks the bridge's reply protocol through the shared app: a call answered with its data, calls
 * refused with negative statuses and null data, and a script that still completes after the
 * renderer behind a JavaScriptBridge has been collected.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;
using XwcPlugin.Infrastructure;

namespace Xwc.Tests
{
    [Collection("app")]
    public class BridgeProtocolTests
    {
        private readonly AppFixture _app;

        public BridgeProtocolTests(AppFixture app)
        {
            _app = app;
        }

        [Fact]
        public void Ping_IsAnsweredWithItsValue()
        {
            var reply = _app.Call("Ping", "{\"pingValue\":7}");

            // Passing reply.Data back in makes the record comparison check only Success and
            // Status.
            Assert.Equal(new Reply(true, 1, reply.Data), reply);
            Assert.Equal(7, reply.Data.Value<int>("pongValue"));
        }

        [Fact]
        public void Requests_ThatCannotBeServed_AreRefusedWithTheirStatus()
        {
            Assert.Equal(new Reply(false, -1, null), _app.Call("NoSuchMethod"));
            // VibrateClick succeeds without arguments in the device tests, so here the refusal
            // follows from sending {}.
            Assert.Equal(new Reply(false, -2, null), _app.Call("VibrateClick", "{}"));
            Assert.Equal(new Reply(false, -7, null), _app.Call("Ping", "{\"pingValue\":\"seven\"}"));

            var mark = _app.Mark();
            _app.Device.BridgeInvoke("undecodable", "Ping", "not base64!");
            Assert.Equal(new Reply(false, -5, null), _app.ReplyTo("undecodable", mark));
        }

        [Fact]
        public async Task Scripts_AreAnsweredWhenTheWebViewIsGone()
        {
            var bridge = BridgeOfAGoneRenderer();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            var script = bridge.AppBridgeExecuteJs("AppBridge.msgToMobileInit()", false);
            Assert.Same(script, await Task.WhenAny(script, Task.Delay(5000)));
        }

        /// <summary>
        /// NoInlining keeps the renderer's creation in its own frame, so once it returns nothing in
        /// the test holds the renderer and the collection can reclaim it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static JavaScriptBridge BridgeOfAGoneRenderer() => new JavaScriptBridge(new HybridWebViewRenderer(null));
    }
}
