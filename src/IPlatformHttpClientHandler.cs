/*
 * Supplies an HttpMessageHandler that an HttpClient can be built on.
 */
using System.Net.Http;

namespace Lorvinix.Mobile
{
    public interface IPlatformHttpClientHandler
    {
        HttpMessageHandler Handler { get; }
    }
}
