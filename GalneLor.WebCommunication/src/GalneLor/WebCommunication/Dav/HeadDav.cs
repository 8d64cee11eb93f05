using System;
using System.Net;
using GalneLor.Common;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// HEAD: tells whether the element exists and gives its id. With a label on the entry the
    /// server answers for that version of the file, which is how a version's id is found.
    /// </summary>
    public class HeadDav : DavCommand
    {
        public HeadDav(ConnectionInfo connInfo, ComEntry ce) : base(connInfo, "HEAD")
        {
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            if (!String.IsNullOrEmpty(entry.label))
                request.Headers["Label"] = entry.label;
            WebResponse response = CreateResponse(request);
            // Size and time of the element, or of the version asked for.
            if (entry.isfile)
                entry.fileSize = response.ContentLength;
            if (response.Headers["Last-Modified"] != null)
                entry.changeDate = DavConverHelper.GetDateTimeFromGMT(response.Headers["Last-Modified"]);
            return response;
        }
    }
}
