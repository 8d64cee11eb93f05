using System;
using System.IO;
using System.Net;
using GalneLor.Common;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// GET of the bytes range.start to range.end (both included) of a file; the result is a
    /// stream of those bytes, which stays readable after the response is closed.
    /// </summary>
    public class GetRangeDav : DavCommand
    {
        private readonly Range range;
        private MemoryStream result;

        public GetRangeDav(ConnectionInfo connInfo, Range range) : base(connInfo, "GET")
        {
            this.range = range;
        }

        public override Object GetResult()
        {
            return result;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            ((BufferedRequest)request).Http.AddRange(range.start, range.end);
            WebResponse response = CreateResponse(request);
            result = new MemoryStream();
            using (Stream stream = response.GetResponseStream())
            {
                stream.CopyTo(result);
            }
            result.Position = 0;
            return response;
        }
    }
}
