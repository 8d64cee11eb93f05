/*
 * Fetches a file's version history with a WebDAV REPORT version-tree request and turns each
 * returned version into a FileVersion. DoSend writes the body from GetBody, gets the response and
 * parses it into result before returning the response. GetResult hands back that list.
 */
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml;
using GalneLor.Common;
using GalneLor.Common.ServerData;

namespace GalneLor.WebCommunication
{
    public class ReportDav : DavCommand
    {
        /// <summary>
        /// Created once per instance, so a second send appends to the versions from the first.
        /// </summary>
        List<FileVersion> result = new List<FileVersion>();

        public ReportDav(ConnectionInfo con) : base(con, "REPORT")
        { }

        public override object GetResult()
        {
            return result;
        }

        /// <summary>
        /// Each direct child of the root is read as one version, and only its first propstat and
        /// that propstat's prop are looked at.
        /// </summary>
        protected void ParseXml(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;

            doc.Load(stream);

            XmlNamespaceManager nsmnr = XmlSetNameSpaces(doc);

            // An element is kept only when version name, creator, label set and successor set are
            // all present. If any one is missing, the whole version is skipped silently. An empty
            // history therefore gives an empty list, not null.
            for (XmlNode child = doc.DocumentElement.FirstChild; child != null; child = child.NextSibling)
            {
                // Only successor can stay empty; the other three are always overwritten before a
                // version is added.
                string versionname = "";
                string creator = "";
                string labels = "";
                string successor = "";

                // profstat
                XmlNode propstatNode = child.SelectSingleNode("webdav:propstat", nsmnr);
                if ((propstatNode == null))
                    continue;


                XmlNode propNode = propstatNode.SelectSingleNode("webdav:prop", nsmnr);
                if ((propNode == null))
                    continue;

                XmlNode versionnameNode = propNode.SelectSingleNode("webdav:version-name", nsmnr);

                if ((versionnameNode == null))
                    continue;

                versionname = versionnameNode.InnerText;


                // creator
                XmlNode creatorNode = propNode.SelectSingleNode("webdav:creator-displayname", nsmnr);
                if ((creatorNode == null))
                    continue;

                creator = creatorNode.InnerText;

                XmlNode labelsNode = propNode.SelectSingleNode("webdav:label-name-set", nsmnr);
                if ((labelsNode == null))
                    continue;

                // InnerText joins the text of all label elements without a separator.
                labels = labelsNode.InnerText;

                XmlNode successorNode = propNode.SelectSingleNode("webdav:successor-set", nsmnr);
                if ((successorNode == null))
                    continue;

                // Only the first successor href is kept; the newest version has none.
                XmlNode hrefNode = successorNode.SelectSingleNode("webdav:href", nsmnr);
                if ((hrefNode != null))
                    successor = hrefNode.InnerText;
                var version = new FileVersion();
                version.Label = labels;
                version.VersionName = versionname;
                version.Creator = creator;
                version.SuccessorHref = successor;
                result.Add(version);
            }

        }


        protected override WebResponse DoSend(WebRequest request)
        {
            string requestBody = GetBody();

            using (Stream stream = request.GetRequestStream())
            {
                using (StreamWriter streamWriter = new StreamWriter(stream))
                {
                    streamWriter.Write(requestBody);
                    streamWriter.Flush();
                }
            }


            // send reqest and get response
            WebResponse response = CreateResponse(request);
            // Parsing happens before the response is returned, so result is filled by the time
            // DoSend returns. A parse error propagates to the caller.
            ParseXml(response.GetResponseStream());
            return response;
        }

        private string GetBody()
        {
            // Requests exactly the four properties ParseXml needs: version name, creator display
            // name, successor set and label set.
            return "<?xml version='1.0' encoding='utf-8'?>" +
"<D:version-tree xmlns:D='DAV:'>" +
"<D:prop>" +
"<D:version-name/>" +
"<D:creator-displayname/>" +
"<D:successor-set/>" +
"<D:label-name-set/>" +
"</D:prop>" +
"</D:version-tree>\n";
        }
    }
}
