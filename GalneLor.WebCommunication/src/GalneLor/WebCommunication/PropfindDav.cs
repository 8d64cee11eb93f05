/*
 * Lists server entries with a WebDAV PROPFIND and appends them as ComEntry objects to the list the
 * caller supplied. DoSend writes a fixed XML body asking for dates, size, id, ETag and resource
 * type, and sets the Depth and offline headers. It then runs ParseXml on the response stream
 * before handing the response back. ParseXml walks each response element and drops those with an
 * error status, missing properties, or a local path that fails the length and name checks; the
 * rest are added to result. The list passed to the constructor is the one filled and returned by
 * GetResult, so entries are added to whatever it already holds.
 */
using System.Collections.Generic;
using System.Net;
using System.IO;
using System;
using System.Xml;
using GalneLor.Common;
using GalneLor.Logging;

namespace GalneLor.WebCommunication
{
    public class PropfindDav : DavCommand
    {
        /// <summary>
        /// The same list instance as the constructor argument; it is not cleared before parsing.
        /// </summary>
        List<ComEntry> result;
        protected ConnectionInfo _connInfo;
        protected bool boffline;
        /// <summary>
        /// Only zero versus nonzero matters here: nonzero sends Depth 1 and zero sends Depth 0.
        /// </summary>
        protected int depth = 0;

        public PropfindDav(ConnectionInfo connInfo, List<ComEntry> entryList, bool newoffline, int _depth) : base(connInfo, "PROPFIND")
        {
            this.result = entryList;
            this._connInfo = connInfo;
            this.boffline = newoffline;
            this.depth = _depth;
        }

        /// <summary>
        /// Always returns 0; the parsed entries go into result. Format errors, such as a
        /// non-numeric status, date, size or oid, throw out of this method, and DoSend then closes
        /// the response and rethrows.
        /// </summary>
        protected int ParseXml(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            // No resolver is set, so references in the response to external resources are not
            // fetched while loading.
            doc.XmlResolver = null;

            doc.Load(stream);

            XmlNamespaceManager nsmnr = XmlSetNameSpaces(doc);

            // Each direct child of the root is treated as one response element. Children without
            // an href or a propstat are skipped, and only the first propstat of each is read.
            for (XmlNode child = doc.DocumentElement.FirstChild; child != null; child = child.NextSibling)
            {
                XmlNode hrefNode = child.SelectSingleNode("webdav:href", nsmnr);
                if ((hrefNode == null))
                    continue;

                // profstat
                XmlNode propstatNode = child.SelectSingleNode("webdav:propstat", nsmnr);
                if ((propstatNode == null))
                    continue;

                // status
                XmlNode statusNode = propstatNode.SelectSingleNode("webdav:status", nsmnr);
                if ((statusNode != null))
                {
                    // evaluate status
                    string statusString = statusNode.InnerText;

                    // Example: "HTTP/1.1 404 Not Found" becomes "404 Not Found" after the first
                    // space and "404" before the next one, so the element is skipped. A status
                    // with no space is converted as it is.
                    int dwPoint = statusString.IndexOf(' ');
                    if (dwPoint >= 0)
                    {
                        statusString = statusString.Substring(dwPoint + 1);
                        dwPoint = statusString.IndexOf(' ');
                        if ((dwPoint >= 0))
                            statusString = statusString.Substring(0, dwPoint);
                    }

                    if (Convert.ToInt32(statusString) >= 400)
                        continue;
                }

                XmlNode propNode = propstatNode.SelectSingleNode("webdav:prop", nsmnr);
                if ((propNode == null))
                    continue;

                // creationdate
                XmlNode creationdateNode = propNode.SelectSingleNode("DOW:dow_creationdate", nsmnr);
                // The custom creation date wins over the standard one when both are present.
                if ((creationdateNode == null))
                {
                    creationdateNode = propNode.SelectSingleNode("webdav:creationdate", nsmnr);
                }

                // lastmodified
                bool bLastWriteTime = false;
                XmlNode lastWriteTimeNode = propNode.SelectSingleNode("webdav:lastwritetime", nsmnr);
                if (lastWriteTimeNode != null)
                {
                    bLastWriteTime = true;
                }

                // DOW_getlastmodified
                XmlNode getlastmodifiedNode = propNode.SelectSingleNode("webdav:getlastmodified", nsmnr);
                // The custom last-modified value takes precedence over the standard one. Without
                // either, the element yields no entry at all.
                XmlNode getlastmodifiedNode2 = propNode.SelectSingleNode("DOW:dow_getlastmodified", nsmnr);
                if (getlastmodifiedNode2 == null)
                    getlastmodifiedNode2 = getlastmodifiedNode;

                if ((getlastmodifiedNode2 != null))
                {
                    DateTime lastModified = DavConverHelper.GetDateTimeFromGMT(getlastmodifiedNode2.FirstChild.Value);
                    DateTime lastWriteTime;

                    if ((!bLastWriteTime))
                    {
                        // Without a lastwritetime node, the write time copies the last-modified
                        // ticks.
                        lastWriteTime = new DateTime(lastModified.Ticks);
                    }
                    else
                    {
                        lastWriteTime = DavConverHelper.GetDateTimeFromGMT(lastWriteTimeNode.FirstChild.Value);
                    }

                    DateTime creationDate;
                    if ((creationdateNode != null))
                    {
                        creationDate = DavConverHelper.GetDateTimeFromISO(creationdateNode.FirstChild.Value);
                    }
                    else
                    {
                        // A missing creation date becomes DateTime.MinValue.
                        creationDate = new DateTime();
                    }

                    bool isDocument = true;
                    XmlNode resourcetype = propNode.SelectSingleNode("webdav:resourcetype", nsmnr);
                    // A resource counts as a folder when the first child of resourcetype has
                    // "collection" in its name. An empty or missing resourcetype means a document.
                    if (resourcetype != null && resourcetype.ChildNodes.Count > 0 && resourcetype.FirstChild.Name.IndexOf("collection") >= 0)
                    {
                        isDocument = false;
                    }

                    XmlNode getcontentlengthNode = propNode.SelectSingleNode("DOW:dow_getcontentlength", nsmnr);
                    if ((getcontentlengthNode == null))
                    {
                        getcontentlengthNode = propNode.SelectSingleNode("webdav:getcontentlength", nsmnr);
                    }

                    long filesize = 0;
                    if ((getcontentlengthNode != null))
                        filesize = Convert.ToInt64(getcontentlengthNode.InnerText);

                    string fileurl = _connInfo.rootUrl.Substring(0, _connInfo.rootUrl.LastIndexOf("/")) + Uri.UnescapeDataString(hrefNode.InnerText);
                    string clientPath = DavConverHelper.GetFileNameFromUrl(_connInfo, fileurl);
                    // Documents whose local path is longer than 259 characters, and folders longer
                    // than 247, are logged, reported to the user and left out of result.
                    if (clientPath.Length > 259 || (!isDocument && clientPath.Length > 247))
                    {
                        Log.Write("WebDav", LogLevel.Warning, "Path too long: " + clientPath, clientPath);
                        Log.WarnUser(new Warning(WarningEnum.PathTooLong, "Path too long", clientPath));
                        continue;
                    }

                    // The name is taken after the last separator of the local path ("\\" on
                    // Windows).
                    string onlyLastName = clientPath.Substring(clientPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1);
                    // Names with leading or trailing spaces, or with characters invalid in file
                    // names, are reported the same way and skipped.
                    if (onlyLastName.EndsWith(" ") || onlyLastName.StartsWith(" "))
                    {
                        Log.Write("WebDav", LogLevel.Warning, "Space in element name: \"" + onlyLastName + "\"", clientPath);
                        Log.WarnUser(new Warning(WarningEnum.SpacesInElement, "Space in element name", clientPath));
                        continue;
                    }
                    else if (onlyLastName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                    {
                        Log.Write("WebDav", LogLevel.Warning, "Invalid character in element name: \"" + onlyLastName + "\"", clientPath);
                        Log.WarnUser(new Warning(WarningEnum.InvalidFileCharacter, "Invalid character in element name", clientPath));
                        continue;
                    }

                    // create entry
                    ComEntry entry = new ComEntry(clientPath, isDocument, creationDate, lastModified, lastWriteTime, filesize);

                    // ETag and oid are optional and are set on the entry only when present.
                    XmlNode hashNode = propNode.SelectSingleNode("webdav:ETag", nsmnr);
                    if (hashNode != null)
                    {
                        entry.hash = hashNode.InnerText;
                    }

                    XmlNode oidNode = propNode.SelectSingleNode("webdav:oid", nsmnr);
                    if (oidNode != null)
                    {
                        entry.id = Convert.ToInt64(oidNode.InnerText);
                    }

                    // add entry
                    result.Add(entry);
                }
            }

            return 0;
        }

        public override Object GetResult()
        {
            return result;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            // Requests both standard DAV: and custom urn:GalneLor: properties in one body; the
            // trailing newline is part of what is sent.
            string sBody = "<?xml version='1.0' encoding='utf-8'?><D:propfind xmlns:D='DAV:' xmlns:DOW='urn:GalneLor:'><D:prop><D:creationdate/><D:getlastmodified/><D:getcontentlength/><DOW:dow_creationdate/><DOW:dow_getlastmodified/><DOW:lastwritetime/><DOW:oid/><DOW:ETag/><D:resourcetype/></D:prop></D:propfind>\n";
            request.Headers.Add("Depth", depth != 0 ? "1" : "0");
            // X-OFFLINE is added only when the constructor was given true for offline.
            if (boffline)
                request.Headers.Add("X-OFFLINE", "1");
            using (Stream stream = request.GetRequestStream())
            {
                // Creiere stream writer

                using (StreamWriter sw = new StreamWriter(stream))
                {
                    // Sende Parameter
                    sw.Write(sBody);
                    sw.Flush();
                }
            }


            // Sende die Anfrage und bekomme die Antwort
            WebResponse response = CreateResponse(request);
            try
            {
                // Parsing happens before the response is returned, so result is complete once
                // DoSend returns.
                ParseXml(response.GetResponseStream());
            }
            catch
            {
                // On any parse failure the response is closed here, so the caller never receives a
                // half-read response; the exception then propagates unchanged.
                response.Close();
                throw;
            }
            return response;
        }
    }
}
