using System;
using System.Collections.Generic;
using System.Net;
using GalneLor.Common;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// Reads the CRC of the folder the command is sent to (the root) into connInfo.Crc: the
    /// server sends it in a header with each folder's PROPFIND and it changes whenever anything
    /// below the folder changes. Without bFetchCrc the entries of the list are refreshed as well
    /// (id, hash, times, size); an entry that is gone from the server keeps what it had.
    /// </summary>
    public class RefreshDOW : PropfindDav
    {
        public const string CRC_HEADER = "X-DOWCRC";

        private readonly List<ComEntry> entries;
        private readonly List<ComEntry> found;
        private readonly bool fetchCrcOnly;
        private bool readCrc;

        public RefreshDOW(ConnectionInfo connInfo, List<ComEntry> resultList, bool bFetchCrc)
            : this(connInfo, resultList, bFetchCrc, new List<ComEntry>())
        {
        }

        private RefreshDOW(ConnectionInfo connInfo, List<ComEntry> resultList, bool bFetchCrc, List<ComEntry> found)
            : base(connInfo, found, false, 0)
        {
            entries = resultList;
            fetchCrcOnly = bFetchCrc;
            this.found = found;
        }

        public override Object DoCommand(ComEntry ce, CookieContainer cookieContainer)
        {
            readCrc = true;
            base.DoCommand(ce, cookieContainer);
            readCrc = false;
            if (fetchCrcOnly)
                return entries;

            foreach (ComEntry refreshed in entries)
            {
                found.Clear();
                try
                {
                    base.DoCommand(new ComEntry(refreshed.url, refreshed.isfile), cookieContainer);
                }
                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
                {
                    continue;
                }
                if (found.Count == 0)
                    continue;
                refreshed.id = found[0].id;
                refreshed.hash = found[0].hash;
                refreshed.creationDate = found[0].creationDate;
                refreshed.changeDate = found[0].changeDate;
                refreshed.lastWriteTime = found[0].lastWriteTime;
                refreshed.fileSize = found[0].fileSize;
            }
            return entries;
        }

        public override Object GetResult()
        {
            return entries;
        }

        protected override WebResponse DoSend(WebRequest request)
        {
            WebResponse response = base.DoSend(request);
            if (readCrc)
                connInfo.Crc = Convert.ToInt64(response.Headers[CRC_HEADER]);
            return response;
        }
    }
}
