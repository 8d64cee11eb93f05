/*
 * Implements ICommunicationService with two kinds of back end: HTTP/DAV command objects and a REST
 * client. Most DAV operations build a command for the current ConnectionInfo and pass it to
 * DoCommandInt. DoCommandInt turns away ignored file names and converts a
 * WebCommunicationException into a Result code and ServerException. DoCommand is the one place
 * that runs a command with the shared cookie container and maps web failures to
 * WebCommunicationException. Info, path, sharing and droppoint calls use a lazily built
 * RestService; assigning connInfo or a credentials change drops the cookies and that service.
 * Download and GetQuota work on their own threads, report through callbacks and return an empty
 * Result at once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Runtime.ExceptionServices;
using System.IO;
using GalneLor.Common;
using GalneLor.Common.ServerData;
using GalneLor.WebCommunication.Dav;
using RalraRo.Rest;
using RalraRo.Rest.Json;
using GalneLor.Logging;
using static GalneLor.Common.Data;

namespace GalneLor.WebCommunication
{
    public class WebCommunicationService : ICommunicationService
    {
        /// <summary>
        /// The cookie container created first is replaced straight away, because assigning connInfo
        /// through its setter creates another one and also subscribes to CredentialsChanged.
        /// </summary>
        public WebCommunicationService(string login, string pass, string connName, string rootUrl, string startPath, string logSource = "")
        {
            LogSource = logSource;
            Cookies = new CookieContainer();
            connInfo = new ConnectionInfo(login, pass, connName, rootUrl, startPath);
        }

        /// <summary>
        /// Leaves connInfo null. RestService, Refresh and GetQuota read connInfo.rootUrl, so
        /// connInfo must be assigned before they are used.
        /// </summary>
        public WebCommunicationService()
        {
            Cookies = new CookieContainer();
        }

        /// <summary>
        /// Only GetQuota sets this, at the moment a quota request is started rather than when it
        /// finishes; DateTime.MinValue means no request has been made yet.
        /// </summary>
        private DateTime _quotaTimestamp = DateTime.MinValue;
        public DateTime QuotaTimestamp
        {
            get
            {
                return _quotaTimestamp;
            }
            private set
            {
                _quotaTimestamp = value;
            }
        }

        /// <summary>
        /// When false, Upload skips the Lock before the PUT and the Unlock after it.
        /// </summary>
        private bool bUseExtension = true;
        public bool UseExtension
        {
            get
            {
                return bUseExtension;
            }
            set
            {
                bUseExtension = value;
            }
        }

        public string LogSource
        {
            get;
            set;
        }

        public string ConnectionSource { get; set; }

        /// <summary>
        /// Ignored names get a 403 Result without any request. Otherwise code is 0 only when the
        /// command's httpStatus is OK, and any other status that did not throw, such as 201 or 207,
        /// is reported as 400.
        /// </summary>
        protected Result DoCommandInt(ComEntry ce, HttpCommand dav)
        {
            if (IsElementIgnored(ce))
                return GetIgnoredResult();

            Result res = new Result();
            try
            {
                var result = DoCommand(ce, dav);
                // An entry with no id yet (0) takes the id the command reported, so later calls on
                // the same ComEntry can use it; Upload and Report depend on this through Exists.
                if (
                    ce.id == 0 &&
                    result.CurrentID != null
                    )
                {
                    ce.id = result.CurrentID.Value;
                }
                
                res.code = result.httpStatus == HttpStatusCode.OK ? 0 : 400;
            }
            catch (WebCommunicationException wex)
            {
                // A code of 0 means no HTTP status was attached (see DoCommand) and is reported as
                // 700; otherwise the HTTP status itself becomes the code.
                res.ServerEx = new ServerException(wex.Message, ServerException.GetExType(wex.HttpCode), wex.InnerException);
                res.code = wex.HttpCode == 0 ? 700 : wex.HttpCode;
            }
            return res;
        }

        private ConnectionInfo _connInfo = null;
        public ConnectionInfo connInfo
        {
            get
            {
                return _connInfo;
            }
            // Any assignment drops the cookie jar and the REST service, because both belong to
            // the previous connection.
            set
            {
                // Unsubscribing the old instance stops it from resetting this service's cookies
                // later. Assigning the same instance again still resets the cookies and the REST
                // service.
                if (value != _connInfo &&
                    _connInfo != null)
                    _connInfo.CredentialsChanged -= ConnInfo_CredentialsChanged;
                _connInfo = value;
                Cookies = new CookieContainer();
                _restService = null;
                if (_connInfo != null)
                    _connInfo.CredentialsChanged += ConnInfo_CredentialsChanged;
            }
        }

        #region Rest
        RestService _restService = null;
        /// <summary>
        /// Built lazily from the current connection and cleared when the connection is assigned and
        /// in ConnInfo_CredentialsChanged, so the next access uses the new server, login and
        /// password.
        /// </summary>
        private RestService RestService
        {
            get
            {
                if (_restService != null)
                    return _restService;

                // some rest-service recognise a dav uri, but some don't
                string u = this.connInfo.rootUrl;
                if (u.Contains("/probdav"))
                {
                    u = u.Replace("/probdav", "");
                }

                _restService = new RestService(u, this.connInfo.login, this.connInfo.password);
                return _restService;
            }
        }
        #endregion

        /// <summary>
        /// Shared by every command through DoCommand; on a connection or credentials change it is
        /// replaced with a new container, not cleared.
        /// </summary>
        private CookieContainer Cookies
        {
            get;
            set;
        }

        /// <summary>
        /// Sends HEAD; through DoCommandInt it also fills ce.id when that was 0, which is how
        /// Upload and Report learn server ids.
        /// </summary>
        public Result Exists(ComEntry ce)
        {
            HeadDav dav = new HeadDav(this.connInfo, ce);

            return DoCommandInt(ce, dav);
        }


        /// <summary>
        /// A null info or one without a Parent is reported as NotFound with obj left null. On
        /// success ce.oldname becomes parent id, backslash, name, e.g. parent 12 and "a.txt" give
        /// "12\a.txt"; exceptions are caught and converted by CreateFromException.
        /// </summary>
        public Result GetInfo(ComEntry ce)
        {
            Exception exception = null;
            ElementInfo info = null;
            Result res = new Result();
            try
            {
                info = RestService.GetInfo(ce.id, ce.isfile);
                if (info == null
                    || info.Parent == null)
                {
                    res.ServerEx = new ServerException("no element received", ServerExceptionType.NotFound);
                    return res;
                }

                // set names
                ce.oldname = String.Concat(
                    info.Parent.Id, @"\", info.Name
                );
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            res.obj = info;
            res.ServerEx = ServerException.CreateFromException(exception);
            return res;
        }

        /// <summary>
        /// A null or blank path is reported as NotFound. Otherwise slashes become backslashes, e.g.
        /// "/docs/a.txt" is stored in ce.fullPath as "\docs\a.txt".
        /// </summary>
        public Result GetPath(ComEntry ce)
        {
            Exception exception = null;
            ElementInfoPath eip = null;
            Result res = new Result();
            try
            {
                eip = RestService.GetPath(ce.id, ce.isfile);
                if (eip == null || String.IsNullOrWhiteSpace(eip.Path))
                {
                    res.ServerEx = new ServerException("no element received", ServerExceptionType.NotFound);
                    return res;
                }

                ce.fullPath = eip.Path.Replace('/', '\\');
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            res.obj = eip;
            res.ServerEx = ServerException.CreateFromException(exception);
            return res;
        }

        /// <summary>
        /// The PROPFIND command fills resultList with the entries it reads; depth and boffline are
        /// passed through unchanged.
        /// </summary>
        public Result Dir(ComEntry ce, List<ComEntry> resultList, bool boffline = false, int depth = 1)
        {
            PropfindDav dav = new PropfindDav(this.connInfo, resultList, boffline, depth);

            return DoCommandInt(ce, dav);
        }

        /// <summary>
        /// The command is run against a ComEntry for the root URL, since the refresh covers the
        /// entries in resultList rather than a single target.
        /// </summary>
        public Result Refresh(List<ComEntry> resultList, bool bFetchCrc)
        {
            RefreshDOW dav = new RefreshDOW(this.connInfo, resultList, bFetchCrc);

            return DoCommandInt(new ComEntry(connInfo.rootUrl, false), dav);
        }

        /// <summary>
        /// Checks the name, then locks when UseExtension is set; a lock failure other than NotFound
        /// aborts the upload. The returned Result is the PUT's own; the results of the later
        /// PROPPATCH, Unlock and HEAD in the handler are not returned.
        /// </summary>
        public Result Upload(ComEntry ce, string filePath, Action<EntryServerInfo> execute, bool async, bool copyForUpload, bool skipProppatch)
        {
            if (IsElementIgnored(ce))
                return GetIgnoredResult();

            var dav = new PutDav(this.connInfo, filePath, execute, async, copyForUpload);
            Result temp = UseExtension ? Lock(ce) : null;
            if (temp != null &&
                temp.ServerEx != null &&
                temp.ServerEx.Code != ServerExceptionType.NotFound)
                return temp;

            // Declared as null first so the lambda can refer to itself and unsubscribe once it has
            // run.
            PutDav.UploadCompletedEventHandler handler = null;
            handler = (object s, EntryServerInfo e) =>
            {
                if (!e.HasError && !skipProppatch)
                    temp = SetProperties(ce); // also includes the locktoken!!!

                // Failures from Unlock are swallowed so the entry is still refreshed and the
                // handler still unsubscribes.
                try
                {
                    temp = UseExtension ? Unlock(ce) : null;
                }
                catch
                {
                }

                // Resetting the id makes DoCommandInt copy the id that the following HEAD reports,
                // so ce gets the uploaded file's server id.
                ce.id = 0;
                Exists(ce);
                dav.UploadCompleted -= handler;
            };

            dav.UploadCompleted += handler;
            return DoCommandInt(ce, dav);
        }

        /// <summary>
        /// Returns an empty Result at once; the outcome reaches the caller only through execute,
        /// which runs on the worker thread. DoCommand wraps failures in WebCommunicationException,
        /// and GetResult is still read on failure so the callback gets the command's result object.
        /// </summary>
        public Result Download(ComEntry ce, string filePath, Action<EntryServerInfo> execute, Action<DownloadProgressChangedEventArgs> progressChanged = null)
        {
            // do async
            Thread workerThread = new Thread(() =>
            {
                EntryServerInfo result = new EntryServerInfo(filePath);

                GetAsyncDav dav = new GetAsyncDav(this.connInfo, filePath, progressChanged, LogSource);

                try
                {
                    DoCommand(ce, dav);
                    result = (EntryServerInfo)dav.GetResult();
                }
                catch (WebCommunicationException wex)
                {
                    result = (EntryServerInfo)dav.GetResult();

                    // Compares the exact type, so only a plain WebException with Timeout status
                    // becomes a TimeoutException; every other failure becomes a ServerException
                    // from the HTTP code.
                    if (wex.InnerException != null &&
                        wex.InnerException.GetType() == typeof(System.Net.WebException) &&
                        (wex.InnerException as System.Net.WebException).Status == WebExceptionStatus.Timeout
                        )
                        result.CustomException = new TimeoutException(wex.Message, wex);
                    else
                        result.ServerException = new ServerException(wex.Message, ServerException.GetExType(wex.HttpCode));
                }

                if (execute != null)
                    execute(result);
            });

            workerThread.Start();

            return new Result();
        }

        /// <summary>
        /// Unlike the DoCommandInt-based methods, failures propagate to the caller as
        /// WebCommunicationException. On success stream receives the response stream, and the
        /// caller then owns it.
        /// </summary>
        public Result Download(ComEntry ce, Range range, ref Stream stream)
        {
            GetRangeDav dav = new GetRangeDav(this.connInfo, range);

            DoCommand(ce, dav);
            stream = (Stream)dav.GetResult();

            // NOTE: DO NOT DISPOSE THE RESPONSE HERE!!! Its needed by the upstreaming single file task
            return new Result();
        }

        #region ICommunicationService Members
        /// <summary>
        /// The command's FileLocked is forwarded to this service's FileLocked while it runs. The
        /// lock token is stored on ce for the PROPPATCH and UNLOCK that follow; failures are
        /// reported only through ServerEx, and res.code keeps its default.
        /// </summary>
        public Result Lock(ComEntry ce)
        {
            if (IsElementIgnored(ce))
                return GetIgnoredResult();

            Result res = new Result();
            try
            {
                var dav = new LockDav(this.connInfo);
                dav.FileLocked += LockDav_FileLocked;

                DoCommand(ce, dav);
                ce.locktoken = (String)dav.GetResult();

                dav.FileLocked -= LockDav_FileLocked;
            }
            catch (WebCommunicationException ex)
            {
                res.ServerEx = new ServerException(ex.Message, ServerException.GetExType(ex.HttpCode));
            }
            return res;
        }

        void LockDav_FileLocked(object sender, string file, string owner)
        {
            OnFileLocked(file, owner);
        }

        public event FileLockedEventHandler FileLocked;

        /// <summary>
        /// Copying the delegate to a local keeps an unsubscribe between the null check and the call
        /// from causing a null invocation.
        /// </summary>
        protected void OnFileLocked(String file, String owner)
        {
            var handler = FileLocked;
            if (handler != null)
                handler(this, file, owner);
        }

        /// <summary>
        /// The destination's url, entry and id all go to the command, while the request targets the
        /// source entry; Restore uses the same entry for both.
        /// </summary>
        public Result Move(ComEntry source, ComEntry destination)
        {
            MoveDav dav = new MoveDav(this.connInfo, destination.url, destination);
            dav.SetDestinationID(destination.id);

            return DoCommandInt(source, dav);
        }
        public Result CheckIn(ComEntry ce)
        {
            DavCommand dav = new DavCommand(this.connInfo, "CHECKIN");

            return DoCommandInt(ce, dav);
        }

        /// <summary>
        /// Sends VERSION-CONTROL first and ignores its result; only the CHECKOUT result is
        /// returned.
        /// </summary>
        public Result CheckOut(ComEntry ce)
        {
            DoCommandInt(ce, new DavCommand(this.connInfo, "VERSION-CONTROL"));
            DavCommand dav = new DavCommand(this.connInfo, "CHECKOUT");

            return DoCommandInt(ce, dav);
        }

        public Result UnCheckOut(ComEntry ce)
        {
            DavCommand dav = new DavCommand(connInfo, "UNCHECKOUT");

            return DoCommandInt(ce, dav);
        }

        public Result Unlock(ComEntry ce)
        {
            DavCommand dav = new DavCommand(connInfo, "UNLOCK");

            return DoCommandInt(ce, dav);
        }

        /// <summary>
        /// options is assigned only when the command succeeds, so on failure the caller's array is
        /// left unchanged.
        /// </summary>
        public Result GetOptions(ComEntry ce, ref ComEntryOptions[] options)
        {
            OptionsDav dav = new OptionsDav(this.connInfo);

            Result res = new Result();
            try 
            {
                DoCommand(ce, dav);
                options = (ComEntryOptions[])dav.GetResult();
            }
            catch (WebCommunicationException ex)
            {
                res.ServerEx = new ServerException(ex.Message, ServerException.GetExType(ex.HttpCode));
            }
            return res;
        }

        public Result MkDir(ComEntry ce)
        {
            MkcolDav dav = new MkcolDav(this.connInfo, ce);

            return DoCommandInt(ce, dav);
        }

        public Result Delete(ComEntry ce)
        {
            DavCommand del = new DavCommand(this.connInfo, "DELETE");

            return DoCommandInt(ce, del);
        }

        public Result Restore(ComEntry ce)
        {
            return Move(ce, ce);
        }

        public Result SetProperties(ComEntry ce)
        {
            ProppatchDav prop = new ProppatchDav(this.connInfo, ce);

            return DoCommandInt(ce, prop);
        }

        /// <summary>
        /// Each version then gets its own HEAD on the same url with its label set, one request per
        /// version, so each version's ComEntry receives its id through Exists; the result of Exists
        /// is not checked.
        /// </summary>
        public Result Report(ComEntry ce, ref List<FileVersion> resultList)
        {
            ReportDav dav = new ReportDav(this.connInfo);
            Result res = new Result();
            try
            {
                DoCommand(ce, dav);
                resultList = (List<FileVersion>)dav.GetResult();

                foreach(FileVersion v in resultList)
                {
                    ComEntry version = new ComEntry(ce.url, true);
                    version.label = v.Label;
                    Exists(version);
                    v.ComEntry = version;
                }
            }
            catch (WebCommunicationException ex)
            {
                res.ServerEx = new ServerException(ex.Message, ServerException.GetExType(ex.HttpCode));
            }
            return res;
        }

        /// <summary>
        /// The timestamp is set before the thread starts. On failure the callback gets an empty
        /// QuotaInfo with ServerEx set, and it runs on the worker thread.
        /// </summary>
        public Result GetQuota(Action<Result, QuotaInfo> execute)
        {
            QuotaTimestamp = DateTime.Now;

            Thread workerThread = new Thread(() =>
            {
                Result res = new Result();
                QuotaInfo quotaInfo = new QuotaInfo();

                try
                {
                    ComEntry ce = new ComEntry(connInfo.rootUrl, false);
                    QuotaDav dav = new QuotaDav(connInfo);
                    DoCommand(ce, dav);
                    quotaInfo = (QuotaInfo)dav.GetResult();
                }
                catch (WebCommunicationException ex)
                {
                    res.ServerEx = new ServerException(ex.Message, ServerException.GetExType(ex.HttpCode));
                }
                if (execute != null)
                    execute(res, quotaInfo);
            });

            workerThread.Start();

            return new Result();
        }
        #endregion

        #region REST
        /// <summary>
        /// A null reply is treated as an error just like a thrown one; both are logged or captured
        /// and converted with CreateFromException.
        /// </summary>
        public Result GetShareInfo(ComEntry ce)
        {
            Exception exception = null;
            PublishContent shareInfo = null;

            try
            {
                shareInfo = RestService.GetPublish(ce.id, ce.isfile);
                if (shareInfo == null)
                {
                    exception = new Exception("No publish info recieved");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(LogSource, ex.ToString());
                exception = ex;
            }

            return new Result()
            {
                obj = shareInfo,
                ServerEx = ServerException.CreateFromException(exception)
            };
        }

        /// <summary>
        /// obj carries whatever Publish returned; a null URI is reported as an error.
        /// </summary>
        public Result Share(ComEntry ce, String password, DateTime? expirationDate)
        {
            Exception exception = null;
            string shareUri = "";

            try
            {
                shareUri = RestService.Publish(ce.id, ce.isfile, password, expirationDate);
                if (shareUri == null)
                {
                    exception = new Exception("No share-URI recieved");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(LogSource, ex.ToString());
                exception = ex;
            }

            return new Result()
            {
                obj = shareUri,
                ServerEx = ServerException.CreateFromException(exception)
            };
        }

        #region Droppoints
        /// <summary>
        /// Looks up an existing droppoint first and creates one from ce.Name only if none is found.
        /// REST exceptions are not caught here and reach the caller.
        /// </summary>
        public Result GetOrCreateDroppoint(ComEntry ce)
        {
            Result result = new Result();

            Droppoint droppoint = RestService.GetDroppoint(ce.id);
            if (droppoint != null)
            {
                result.obj = droppoint;
                return result;
            }

            droppoint = RestService.CreateDroppoint(ce.id, ce.Name, false);
            if (droppoint != null)
            {
                result.obj = droppoint;
                return result;
            }

            result.ServerEx = ServerException.CreateFromException(new Exception("Could not create droppoint"));
            return result;
        }

        /// <summary>
        /// A null reply from the REST call becomes a "Could not update droppoint" ServerException;
        /// exceptions propagate.
        /// </summary>
        public Result UpdateDroppoint(long droppointId, string name, bool sendEmail)
        {
            Result result = new Result();

            Droppoint droppoint = RestService.UpdateDroppoint(droppointId, name, sendEmail);
            if (droppoint != null)
            {
                result.obj = droppoint;
                return result;
            }

            result.ServerEx = ServerException.CreateFromException(new Exception("Could not update droppoint"));
            return result;
        }

        /// <summary>
        /// A false return becomes a ServerException; on success the Result is left empty.
        /// </summary>
        public Result DeleteDroppoint(long droppointId)
        {
            bool success = RestService.DeleteDroppoint(droppointId);

            Result result = new Result();
            if (!success)
            {
                result.ServerEx = ServerException.CreateFromException(new Exception("Could not delete droppoint"));
            }

            return result;
        }
        #endregion Droppoints

        #endregion

        /// <summary>
        /// Copies the log and connection sources onto the command, then runs it with the shared
        /// cookies. An HTTP error response sets the command's httpStatus and becomes that status
        /// code; NameResolutionFailure becomes 503, and any other failure gets no code. The
        /// original exception stays as InnerException, which Download inspects for timeouts. On
        /// success the same command is returned so callers can read httpStatus and CurrentID.
        /// </summary>
        protected HttpCommand DoCommand(ComEntry ce, HttpCommand dav)
        {
            try
            {
                dav.LogSource = LogSource;
                dav.ConnectionSource = ConnectionSource;

                dav.DoCommand(ce, Cookies);
            }
            catch (Exception ex)
            {
                if (ex is WebException &&
                    (ex as WebException).Response is HttpWebResponse)
                {
                    HttpStatusCode status = ((HttpWebResponse)(ex as WebException).Response).StatusCode;
                    dav.httpStatus = status;

                    Log.Trace(LogSource, "Exception:(DAV) status=" + status + " " + ex.Message, ce.url, ce.id);

                    throw new WebCommunicationException("Exception:" + dav.ToString() + " status=" + status.ToString(), (int)(status), ex);
                }
                else
                    if (ex is WebException)
                    {
                        WebException wex = ex as WebException;
                        if (wex.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            Log.Trace(LogSource, "Exception:(DAV) status=" + wex.Status + " " + ex.Message, ce.url, ce.id);
                            throw new WebCommunicationException("Exception:" + dav.ToString() + " status=" + ServerExceptionType.ServiceNotAvailable, 503, ex);
                        }
                        else
                        {
                            Log.Trace(LogSource, "Exception:(DAV) status=" + wex.Status + " " + ex.Message, ce.url, ce.id);
                            throw new WebCommunicationException("Exception:" + dav.ToString(), ex);
                        }
                    }
                    else
                    {
                        Log.Trace(LogSource, "Exception:(DAV)" + ex, ce.url, ce.id);
                        throw new WebCommunicationException("Exception:" + dav.ToString(), ex);
                    }
            }

            return dav;
        }

        /// <summary>
        /// Also drops the REST service, so the next call builds it with the new login and password.
        /// </summary>
        private void ConnInfo_CredentialsChanged(object sender, EventArgs e)
        {
            // tell our cookie-fetching routine to rebuild the cookies
            Cookies = new CookieContainer();
            _restService = null;
        }

        #region helper

        /// <summary>
        /// The name is the text after the last '/'. A url with no '/' gives -1 + 1 = 0, so the
        /// whole url is checked, and a trailing '/' checks an empty name.
        /// </summary>
        private Boolean IsElementIgnored(ComEntry ce)
        {
            var fileName = ce.url.Substring(ce.url.LastIndexOf("/") + 1);
            if (FileSystemService.IsFileNameIgnored(fileName))
                return true;

            return false;
        }

        private Result GetIgnoredResult()
        {
            return new Result()
            {
                code = 403,
                ServerEx = new ServerException("Invalid filename", ServerExceptionType.Forbidden)
            };
        }

        /// <summary>
        /// Builds RootUrl + "/webclient/" + the session part. For extra parameters it appends "?"
        /// when that part is blank and "&amp;" otherwise, so a nonblank session part is joined as
        /// though it already carries a query.
        /// </summary>
        private string GetWebClientUri(bool additionalParameters = false)
        {
            string webClientUri = RestService.GetSessionUri();
            string uriWithSession = RestService.RootUrl + "/webclient/" + webClientUri;

            if (additionalParameters)
            {
                if (String.IsNullOrWhiteSpace(webClientUri))
                {
                    uriWithSession += "?";
                }
                else
                {
                    uriWithSession += "&";
                }
            }

            return uriWithSession;
        }

        #region actions

        public string GetWebClientUpgradeUri()
        {
            return GetWebClientUri(true) +
                "open=upgrade";
        }

        /// <summary>
        /// The id is appended in decimal, e.g. 42 gives "...open=invite_42"; the version and folder
        /// variants below follow the same pattern.
        /// </summary>
        public string GetWebClientInviteUri(Int64 id)
        {
            return GetWebClientUri(true) +
                "open=invite_" + id.ToString();
        }

        public string GetWebClientVersionHistoryUri(Int64 id)
        {
            return GetWebClientUri(true) +
                "open=version_" + id.ToString();
        }

        public string GetWebclientOpenFolderUri(Int64 id)
        {
            return GetWebClientUri(true) +
                "open=folder_" + id.ToString();
        }

        #endregion actions
        #endregion helper
    }
}
