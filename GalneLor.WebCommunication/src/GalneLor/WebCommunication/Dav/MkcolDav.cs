using GalneLor.Common;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// MKCOL: creates the folder; the server answers with its new id.
    /// </summary>
    public class MkcolDav : DavCommand
    {
        public MkcolDav(ConnectionInfo connInfo, ComEntry ce) : base(connInfo, "MKCOL")
        {
        }
    }
}
