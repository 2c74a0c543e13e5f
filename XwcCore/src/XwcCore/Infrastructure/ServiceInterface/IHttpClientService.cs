/*
 * Supplies the HttpMessageHandler that a platform's HTTP clients are built on.
 */
using System.Net.Http;

namespace RalvoTo.Xwc.Core.Infrastructure.ServiceInterface
{
    public interface IHttpClientService
    {
        HttpMessageHandler GetClientHandler();
    }
}
