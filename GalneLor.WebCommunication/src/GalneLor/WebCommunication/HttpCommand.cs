using System;
using System.Net;
using System.Text;
using GalneLor.Common;

namespace GalneLor.WebCommunication
{
    /// <summary>
    /// One request to the storage server. WebCommunicationService sets the log sources, runs
    /// DoCommand and reads httpStatus, CurrentID and GetResult afterwards; failures leave
    /// DoCommand as exceptions.
    /// </summary>
    public abstract class HttpCommand
    {
        /// <summary>
        /// The element id, sent with requests and answered by the server.
        /// </summary>
        public const string ID_HEADER = "X-DOWID";

        /// <summary>
        /// Used when the connection sets no timeout, as the connections' builders do.
        /// </summary>
        public const int DEFAULT_TIMEOUT = 100000;

        protected readonly ConnectionInfo connInfo;

        /// <summary>
        /// The entry of the last DoCommand, for ToString.
        /// </summary>
        protected ComEntry entry;

        protected HttpCommand(ConnectionInfo connInfo)
        {
            this.connInfo = connInfo;
        }

        public string LogSource { get; set; }

        public string ConnectionSource { get; set; }

        /// <summary>
        /// The status of the last response, a successful one included.
        /// </summary>
        public HttpStatusCode httpStatus { get; set; }

        /// <summary>
        /// The id the server gave in its last response, or null when it gave none.
        /// </summary>
        public long? CurrentID { get; protected set; }

        protected int RequestTimeout => connInfo.timeout > 0 ? connInfo.timeout : DEFAULT_TIMEOUT;

        public abstract Object DoCommand(ComEntry ce, CookieContainer cookieContainer);

        public virtual Object GetResult()
        {
            return null;
        }

        /// <summary>
        /// Basic credentials of the connection, the element id and the lock token: "If" carries
        /// the token, except for UNLOCK, which names the lock to remove in "Lock-Token".
        /// </summary>
        protected void AddHeaders(WebHeaderCollection headers, long id, string locktoken, bool unlock = false)
        {
            headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(connInfo.login + ":" + connInfo.password));
            if (id > 0)
                headers[ID_HEADER] = id.ToString();
            if (!String.IsNullOrEmpty(locktoken))
            {
                if (unlock)
                    headers["Lock-Token"] = "<" + locktoken + ">";
                else
                    headers["If"] = "(<" + locktoken + ">)";
            }
        }

        protected IWebProxy GetProxy()
        {
            if (!connInfo.useProxy)
                return WebRequest.DefaultWebProxy;
            var proxy = new WebProxy(connInfo.proxyServer, connInfo.proxyPort);
            if (!String.IsNullOrEmpty(connInfo.proxyLogin))
                proxy.Credentials = new NetworkCredential(connInfo.proxyLogin, connInfo.proxyPassword);
            return proxy;
        }

        /// <summary>
        /// Takes status and id from a response that arrived.
        /// </summary>
        protected internal void ReadResponse(WebResponse response)
        {
            if (response is HttpWebResponse)
                httpStatus = ((HttpWebResponse)response).StatusCode;
            long id;
            CurrentID = long.TryParse(response.Headers[ID_HEADER], out id) ? id : (long?)null;
        }

        public override string ToString()
        {
            return GetType().Name + (entry == null ? "" : " " + entry) + " status=" + (int)httpStatus;
        }
    }
}
