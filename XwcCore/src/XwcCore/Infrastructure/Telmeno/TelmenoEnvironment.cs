/*
 * Static holder for a settable client API key and secret and a constant session-token store
 * identifier.
 */
namespace RalvoTo.Xwc.Core.Infrastructure.Telmeno
{
    public static class TelmenoEnvironment
    {
        public const string SessionTokenStoreId = "telmeno.session-token";
        
        public static string ClientApiKey { get; set; }
        public static string ClientApiSecret { get; set; }
    }
}
