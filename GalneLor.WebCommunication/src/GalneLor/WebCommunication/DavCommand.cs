using System;
using System.IO;
using System.Net;
using System.Xml;
using GalneLor.Common;
using GalneLorWebDav;

namespace GalneLor.WebCommunication
{
    /// <summary>
    /// A WebDAV request with the given method on the entry's url. Subclasses write a body or read
    /// the answer in DoSend; used as it is for requests without either (DELETE, UNLOCK, CHECKIN,
    /// CHECKOUT, UNCHECKOUT, VERSION-CONTROL).
    /// </summary>
    public class DavCommand : HttpCommand
    {
        /// <summary>
        /// Namespace of the server's own properties, prefix DOW.
        /// </summary>
        public const string DOW_NAMESPACE = "urn:GalneLor:";

        protected readonly string method;

        public DavCommand(ConnectionInfo connInfo, string method) : base(connInfo)
        {
            this.method = method;
        }

        public override Object DoCommand(ComEntry ce, CookieContainer cookieContainer)
        {
            entry = ce;
            var request = (HttpWebRequest)WebRequest.Create(HttpBase.EncodeUri(ce.url));
            request.Method = method;
            request.CookieContainer = cookieContainer;
            request.Timeout = RequestTimeout;
            request.Proxy = GetProxy();
            request.ContentType = "text/xml; charset=utf-8";
            AddHeaders(request.Headers, ce.id, ce.locktoken, method == "UNLOCK");

            using (DoSend(new BufferedRequest(request)))
            {
            }
            return GetResult();
        }

        /// <summary>
        /// Collects a body and sends it with its length: Mono's HttpWebRequest sends the body of a
        /// method other than POST and PUT without Content-Length, which the server cannot read.
        /// </summary>
        protected sealed class BufferedRequest : WebRequest
        {
            private readonly MemoryStream body = new MemoryStream();
            private bool hasBody;

            public BufferedRequest(HttpWebRequest request)
            {
                Http = request;
            }

            public HttpWebRequest Http { get; }

            public override WebHeaderCollection Headers
            {
                get { return Http.Headers; }
                set { Http.Headers = value; }
            }

            public override string Method
            {
                get { return Http.Method; }
                set { Http.Method = value; }
            }

            public override Uri RequestUri => Http.RequestUri;

            public override Stream GetRequestStream()
            {
                hasBody = true;
                return body;
            }

            public override WebResponse GetResponse()
            {
                if (hasBody)
                {
                    byte[] bytes = body.ToArray();
                    Http.ContentLength = bytes.Length;
                    using (Stream stream = Http.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                return Http.GetResponse();
            }
        }

        /// <summary>
        /// Sends the request; overrides write the body first and read the answer before it is
        /// closed.
        /// </summary>
        protected virtual WebResponse DoSend(WebRequest request)
        {
            return CreateResponse(request);
        }

        protected WebResponse CreateResponse(WebRequest request)
        {
            WebResponse response = request.GetResponse();
            ReadResponse(response);
            return response;
        }

        protected XmlNamespaceManager XmlSetNameSpaces(XmlDocument doc)
        {
            var nsmnr = new XmlNamespaceManager(doc.NameTable);
            nsmnr.AddNamespace("webdav", "DAV:");
            nsmnr.AddNamespace("DOW", DOW_NAMESPACE);
            return nsmnr;
        }
    }
}
