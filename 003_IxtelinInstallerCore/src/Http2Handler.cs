/*
 * Forces every request sent through this WinHttpHandler subclass to HTTP/2 by overwriting the
 * request's version before handing it to the base handler.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ixtelin.Installer.Core
{
    public class Http2Handler : WinHttpHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Version = HttpVersion.Version20;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
