using System;
using System.Net;
using GalneLor.Common;

namespace GalneLor.WebCommunication
{
    /// <summary>
    /// Base of the commands that transfer a file with a WebClient.
    /// </summary>
    public abstract class DavWebClient : HttpCommand
    {
        /// <summary>
        /// Milliseconds a transfer may go without progress.
        /// </summary>
        protected int timeout;

        protected DavWebClient(ConnectionInfo connInfo) : base(connInfo)
        {
            timeout = RequestTimeout;
        }

        /// <summary>
        /// A new client for each transfer, with the connection's proxy and cookies.
        /// </summary>
        protected DOWWebClient CreateWebClient(CookieContainer cookieContainer)
        {
            var client = new DOWWebClient(this, cookieContainer, timeout);
            client.Proxy = GetProxy();
            return client;
        }
    }

    /// <summary>
    /// A WebClient that keeps the service's cookies and timeout and reports each response to its
    /// command.
    /// </summary>
    public class DOWWebClient : WebClient
    {
        private readonly HttpCommand command;
        private readonly CookieContainer cookieContainer;
        private readonly int timeout;

        public DOWWebClient(HttpCommand command, CookieContainer cookieContainer, int timeout)
        {
            this.command = command;
            this.cookieContainer = cookieContainer;
            this.timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            var httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.CookieContainer = cookieContainer;
                httpRequest.Timeout = timeout;
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            WebResponse response = base.GetWebResponse(request);
            command.ReadResponse(response);
            return response;
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            WebResponse response = base.GetWebResponse(request, result);
            command.ReadResponse(response);
            return response;
        }
    }
}
