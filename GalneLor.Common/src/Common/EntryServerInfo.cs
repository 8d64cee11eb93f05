/*
 * Collects what is known about one server entry: path, optional id, hash and entry, plus any
 * error; HasError is true when either exception slot is set.
 */
using System;

namespace GalneLor.Common
{
    public class EntryServerInfo
    {
        public EntryServerInfo(string path)
        {
            RealPath = path;
        }

        public String RealPath { get; set; }
        public Nullable<long> DowId { get; set; }

        public String Hash { get; set; }

        public Exception CustomException { get; set; }
        public ServerException ServerException { get; set; }

        public ComEntry ComEntry { get; set; }

        public bool HasError
        {
            get
            {
                return (CustomException != null || ServerException != null) ? true : false;
            }
        }
    }
}
