/*
 * Writes a file's creation date, last write time and size to the server as WebDAV properties using
 * a PROPPATCH request. DoSend builds the body from the ComEntry given to the constructor and sends
 * it through CreateResponse.
 */
using System.Net;
using GalneLor.Common;
using System.Text;
using System.IO;
using System;

namespace GalneLor.WebCommunication
{
    public class ProppatchDav : DavCommand
    {
        private ComEntry ppparam;

        public ProppatchDav(ConnectionInfo con, ComEntry param)
            : base(con, "PROPPATCH")
        {
            ppparam = param;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            // The body text is built before the request stream is opened.
            string body = CreateXml();

            // write request
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(Encoding.Default.GetBytes(body), 0, body.Length);
                stream.Flush();
            }

            return CreateResponse(request);
        }

        protected string CreateXml()
        {
            // Only a set block is produced, so no property is removed. The creation date goes out
            // in ISO form, the last write time in GMT form and the size as a plain number.
            string sFirstBody = "<?xml version='1.0' encoding='utf-8'?>" +
                "<D:propertyupdate xmlns:D='DAV:' xmlns:DOW='urn:GalneLor:'><D:set><D:prop>";

            string creationDate = "<DOW:dow_creationdate>" + DavConverHelper.GetISOStringFromDateTime(ppparam.creationDate) + "</DOW:dow_creationdate>";
            sFirstBody += creationDate;
            if (ppparam.lastWriteTime != null)
            {
                string lastWriteTime = "<DOW:lastwritetime>" + DavConverHelper.GetGMTStringFromDateTime(ppparam.lastWriteTime) + "</DOW:lastwritetime>";
                sFirstBody += lastWriteTime;
            }

            string getcontentlength = "<D:getcontentlength>" + ppparam.fileSize + "</D:getcontentlength>";
            sFirstBody += getcontentlength;

            sFirstBody += "</D:prop></D:set></D:propertyupdate>";

            return sFirstBody;
        }
    }
}
