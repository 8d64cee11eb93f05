using System.Net;
using GalneLor.Common;
using GalneLorWebDav;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// MOVE of the entry to destinationUrl. A move onto the entry's own url is a restore: the
    /// destination id then names the version to bring back (0 for the latest).
    /// </summary>
    public class MoveDav : DavCommand
    {
        public const string DESTINATION_ID_HEADER = "X-DOWID-DESTINATION";

        private readonly string destinationUrl;
        private readonly ComEntry destination;
        private long destinationId;

        public MoveDav(ConnectionInfo connInfo, string destinationUrl, ComEntry destination) : base(connInfo, "MOVE")
        {
            this.destinationUrl = destinationUrl;
            this.destination = destination;
        }

        public void SetDestinationID(long id)
        {
            destinationId = id;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            request.Headers["Destination"] = HttpBase.EncodeUri(destinationUrl);
            request.Headers["Overwrite"] = "F";
            request.Headers[DESTINATION_ID_HEADER] = destinationId.ToString();
            WebResponse response = CreateResponse(request);
            // The moved element keeps its id; the destination entry learns it.
            if (CurrentID != null)
                destination.id = CurrentID.Value;
            return response;
        }
    }
}
