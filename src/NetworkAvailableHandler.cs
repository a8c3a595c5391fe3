using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace ObriZa
{
    /// <summary>
    /// Answers 503 at once, without waiting for a timeout, when the machine has no network connection.
    /// Calls to this machine itself need none.
    /// </summary>
    public class NetworkAvailableHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri?.IsLoopback != true && !NetworkInterface.GetIsNetworkAvailable())
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { RequestMessage = request, ReasonPhrase = "Geen netwerkverbinding" });
            return base.SendAsync(request, cancellationToken);
        }
    }
}
