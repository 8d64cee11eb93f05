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
        private readonly ComEntry ce;

        public HeadDav(ConnectionInfo connInfo, ComEntry ce) : base(connInfo, "HEAD")
        {
            this.ce = ce;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            if (!String.IsNullOrEmpty(ce.label))
                request.Headers["Label"] = ce.label;
            WebResponse response = CreateResponse(request);
            // Size and time of the element, or of the version asked for.
            if (ce.isfile)
                ce.fileSize = response.ContentLength;
            if (response.Headers["Last-Modified"] != null)
                ce.changeDate = DavConverHelper.GetDateTimeFromGMT(response.Headers["Last-Modified"]);
            return response;
        }
    }
}
