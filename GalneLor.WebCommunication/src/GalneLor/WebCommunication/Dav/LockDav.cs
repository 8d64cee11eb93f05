using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using GalneLor.Common;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// LOCK: an exclusive write lock for the connection's user; the result is the lock token.
    /// When another user holds the lock (423), FileLocked names that owner before the error is
    /// passed on.
    /// </summary>
    public class LockDav : DavCommand
    {
        private string token;

        public event FileLockedEventHandler FileLocked;

        public LockDav(ConnectionInfo connInfo) : base(connInfo, "LOCK")
        {
        }

        public override Object GetResult()
        {
            return token;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            request.Headers["Timeout"] = "Infinite";
            byte[] body = Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8'?><D:lockinfo xmlns:D='DAV:'><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner>" + System.Security.SecurityElement.Escape(connInfo.login ?? "") + "</D:owner></D:lockinfo>");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            try
            {
                WebResponse response = CreateResponse(request);
                token = response.Headers["Lock-Token"]?.Trim('<', '>', ' ');
                return response;
            }
            catch (WebException e)
            {
                var response = e.Response as HttpWebResponse;
                if (response != null && (int)response.StatusCode == 423)
                    FileLocked?.Invoke(this, entry.url, ReadOwner(response));
                throw;
            }
        }

        /// <summary>
        /// The owner in the lockdiscovery the server sends with a refused lock, or null.
        /// </summary>
        private string ReadOwner(WebResponse response)
        {
            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(response.GetResponseStream());
                return doc.SelectSingleNode("//webdav:owner", XmlSetNameSpaces(doc))?.InnerText;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
