using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using GalneLor.Common;
using GalneLor.Common.ServerData;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// PROPFIND of the quota properties of RFC 4331 on the entry, the root.
    /// </summary>
    public class QuotaDav : DavCommand
    {
        private QuotaInfo result = new QuotaInfo();

        public QuotaDav(ConnectionInfo connInfo) : base(connInfo, "PROPFIND")
        {
        }

        public override Object GetResult()
        {
            return result;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            request.Headers["Depth"] = "0";
            byte[] body = Encoding.UTF8.GetBytes("<?xml version='1.0' encoding='utf-8'?><D:propfind xmlns:D='DAV:'><D:prop><D:quota-available-bytes/><D:quota-used-bytes/></D:prop></D:propfind>");
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }

            WebResponse response = CreateResponse(request);
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(response.GetResponseStream());
            XmlNamespaceManager nsmnr = XmlSetNameSpaces(doc);
            result = new QuotaInfo(
                Convert.ToInt64(doc.SelectSingleNode("//webdav:quota-available-bytes", nsmnr).InnerText),
                Convert.ToInt64(doc.SelectSingleNode("//webdav:quota-used-bytes", nsmnr).InnerText));
            return response;
        }
    }
}
