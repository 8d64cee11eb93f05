using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using GalneLor.Common;
using GalneLorWebDav;

namespace GalneLor.WebCommunication.Dav
{
    /// <summary>
    /// GET of a file into filePath. The transfer runs on the web client's own thread and reports
    /// progress; DoCommand waits for its end and throws what it failed with. The result, an
    /// EntryServerInfo for filePath, exists from the start, so a failed download has one too.
    /// </summary>
    public class GetAsyncDav : DavWebClient
    {
        private readonly string filePath;
        private readonly Action<DownloadProgressChangedEventArgs> progressChanged;
        private readonly EntryServerInfo result;

        public GetAsyncDav(ConnectionInfo connInfo, string filePath, Action<DownloadProgressChangedEventArgs> progressChanged, string logSource) : base(connInfo)
        {
            this.filePath = filePath;
            this.progressChanged = progressChanged;
            LogSource = logSource;
            result = new EntryServerInfo(filePath);
        }

        public override Object GetResult()
        {
            return result;
        }

        public override Object DoCommand(ComEntry ce, CookieContainer cookieContainer)
        {
            entry = ce;
            result.ComEntry = ce;
            Exception error = null;
            using (DOWWebClient client = CreateWebClient(cookieContainer))
            using (var done = new ManualResetEvent(false))
            {
                AddHeaders(client.Headers, 0, null);
                if (progressChanged != null)
                    client.DownloadProgressChanged += (s, e) => progressChanged(e);
                client.DownloadFileCompleted += (s, e) =>
                {
                    error = e.Error;
                    done.Set();
                };
                client.DownloadFileAsync(new Uri(HttpBase.EncodeUri(ce.url)), filePath);
                done.WaitOne();

                if (error == null)
                {
                    result.DowId = CurrentID;
                    result.Hash = client.ResponseHeaders["ETag"];
                }
            }
            if (error != null)
                throw error;
            return result;
        }
    }
}
