using System;
using System.ComponentModel;
using GalneLor.Logging;
using System.Threading;
using GalneLor.Common;
using System.Net;
using System.IO;
using GalneLorWebDav;
using Microsoft.Win32;

namespace GalneLor.WebCommunication
{

    /// <summary>
    /// Upload file with PUT command
    /// </summary>
    public class PutDav : DavWebClient
    {
        /// <summary>
        /// Update Work can run on UI process or WebCom process
        /// This object is used to lock different parts of the system from access at the same time
        /// </summary>
        private Object locker = new Object();

        /// <summary>
        /// the web client doing the upload
        /// </summary>
        private DOWWebClient webClient;

        /// <summary>
        /// the file to upload
        /// </summary>
        private string fileToUpload;

        /// <summary>
        /// Absolute path to client file. This is nessesary to copy and retrieve version information
        /// </summary>
        private string realPath;

        /// <summary>
        /// This bool will be set to true on completion and is returned by GetResult
        /// </summary>
        private bool bCompleted;

        /// <summary>
        /// This ComEntry is the same value as passed to DoCommand
        /// We need it in AsyncUploadCompleted to create a result and invoce action
        /// </summary>
        private ComEntry thisCe;

        /// <summary>
        /// do we run async or run on current process
        /// async is used by UI and works with callbacks
        /// </summary>
        bool async = true;

        /// <summary>
        /// This action is executed after completed. 
        /// Takes one parameter: EntryServerInfo with info about the upload
        /// </summary>
        private Action<EntryServerInfo> execute;

        /// <summary>
        /// This timer detects timeouts of an async upload
        /// It is restarted after every progress change
        /// </summary>
        private System.Threading.Timer timer;
        /// <summary>
        /// Set once under the lock by whichever of timeout or completion comes first. The other
        /// path then returns, so cleanup and callbacks run exactly once.
        /// </summary>
        private bool finished;

        /// <summary>
        /// We send the Filesize in the request so the server can check immediatelly
        /// There is no need to wait until transfer ends (if transfer ends!)
        /// </summary>
        private readonly string DOW_FILELENGTH = "X-DOWFILELENGTH";

        /// <summary>
        /// When true, a temp copy is uploaded so the source can change during transfer, and the
        /// copy is deleted when the upload finishes or times out.
        /// </summary>
        bool copyForUpload = true;

        public PutDav(ConnectionInfo conInfo, string filePath, Action<EntryServerInfo> execute, bool async, bool copyForUpload) : base(conInfo)
        {
            this.realPath = filePath;
            this.copyForUpload = copyForUpload;
            this.execute = execute;
            this.async = async;
        }

        public delegate void UploadCompletedEventHandler(object sender, EntryServerInfo uploadInfo);

        public event UploadCompletedEventHandler UploadCompleted;

        public override Object GetResult()
        {
            return bCompleted;
        }

        /// <summary>
        /// uploads the file with PUT, either asynchronously or on the current thread
        /// </summary>
        /// <param name="webClient">web client</param>
        /// <param name="url">url of the file on the server</param>
        protected virtual void UploadFile(WebClient webClient, string url)
        {
            if (async)
            {
                // Completion arrives later through AsyncUploadCompleted. The synchronous branch
                // calls CompletePut directly with any caught exception, so errors reach the
                // callback instead of being thrown.
                webClient.UploadFileAsync(new Uri(GalneLorWebDav.HttpBase.EncodeUri(url)), "PUT", fileToUpload);
            }
            else
            {
                Exception exc = null;
                try
                {
                    webClient.UploadFile(new Uri(GalneLorWebDav.HttpBase.EncodeUri(url)), "PUT", fileToUpload);
                }catch(Exception e)
                {
                    exc = e;
                }

                CompletePut(webClient, exc);
            }
        }

        public override Object DoCommand(ComEntry ce, CookieContainer cookieContainer)
        {

            // The copy must exist before the upload starts. A failed copy throws before any client
            // or timer is created.
            fileToUpload = copyForUpload ? TempFileHelper.GetInstance().GetTempPath() : this.realPath;

            if (copyForUpload && !TempFileHelper.GetInstance().CopyFile(realPath, fileToUpload))
            {
                throw new DOWException("Cannot copy file");
            }

            //Creates a fresh webclient. Please NEVER reuse a webclient.
            webClient = CreateWebClient(cookieContainer);

            // The next 2 lines are the important ones!
            webClient.UploadFileCompleted += new UploadFileCompletedEventHandler(AsyncUploadCompleted);
            // Each progress event restarts the timeout, so it bounds idle time rather than total
            // upload time.
            webClient.UploadProgressChanged += new UploadProgressChangedEventHandler(WebClient_UploadProgressChanged);

            // AddHeaders is given the entry id and lock token.
            AddHeaders(webClient.Headers, ce.id, ce.locktoken);

            // Send file length
            SetFileLength(webClient.Headers, realPath);

            //Give the client som metainformation about the file to be uploaded
            SetMimeType(webClient.Headers, ce.url);

            thisCe = ce;

            if (async)
            {
                // The timer is created inactive and armed only after it is assigned, so an early
                // progress callback always sees a non-null timer.
                timer = new System.Threading.Timer(Timer_Elapsed, null, Timeout.Infinite, Timeout.Infinite);
                // Only async uploads get a timeout. The synchronous call relies on the client's
                // own limits.
                timer.Change(timeout, Timeout.Infinite);
            }
            
            UploadFile(webClient, ce.url);
        
            return webClient;
        }

        private void SetFileLength(System.Net.WebHeaderCollection headers, string realPath)
        {
            if (string.IsNullOrEmpty(realPath))
                return;

            headers.Add(DOW_FILELENGTH, new FileInfo(realPath).Length.ToString());
        }

        /// <summary>
        /// The Content-Type is looked up from the registry by extension, for example ".pdf" under
        /// HKEY_CLASSES_ROOT. Unknown extensions send no type.
        /// </summary>
        private void SetMimeType(WebHeaderCollection headers, string fileName)
        {
            if (fileName == null) return;
            int dotPosition = fileName.LastIndexOf('.');
            if (dotPosition == -1) return;
            string extension = fileName.Substring(dotPosition);

            using (RegistryKey regkey = Registry.ClassesRoot.OpenSubKey(extension, false))
            {
                if (regkey == null)
                {
                    return;
                }
                string ct = (string)(regkey.GetValue("Content Type"));
                if (ct != null)
                {
                    headers.Add("Content-Type", ct);
                }
            }
        }

        /// <summary>
        /// Reached only once per upload, through the finished guard. Disposal and nulling happen
        /// under the lock so a concurrent progress event does not re-arm a disposed timer.
        /// </summary>
        private void CleanUp()
        {
            // Clean up
            webClient.CancelAsync();
            webClient.UploadFileCompleted -= new UploadFileCompletedEventHandler(AsyncUploadCompleted);
            webClient.UploadProgressChanged -= new UploadProgressChangedEventHandler(WebClient_UploadProgressChanged);

            lock (locker)
            {
                webClient.Dispose();
                webClient = null;

                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void WebClient_UploadProgressChanged(object sender, UploadProgressChangedEventArgs e)
        {
            lock (locker)
            {
                if (timer != null)
                {
                    // Re-arms for one more full timeout period from now.
                    timer.Change(timeout, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Runs on a thread pool thread. It reports a TimeoutException with no ComEntry attached,
        /// and bCompleted stays false.
        /// </summary>
        private void Timer_Elapsed(Object sender)
        {
            lock (locker)
            {
                if (finished)
                    return;
                finished = true;
            }

            CleanUp();


            try
            {

                if (copyForUpload)
                {
                    GalneLor.Common.TempFileHelper.GetInstance().DeleteFile(fileToUpload);
                }
            }
            catch (Exception ee)
            {
                // A failed delete is only traced, so the completion callbacks still run.
                Log.Trace(LogSource, "Could not delete temporary file: " + ee.ToString(), fileToUpload);
            }

            EntryServerInfo uploadCompletedInfo = new EntryServerInfo(this.realPath);            
            uploadCompletedInfo.CustomException = new System.TimeoutException();

            // event
            if (UploadCompleted != null) UploadCompleted(this, uploadCompletedInfo);

            // call action
            if (execute != null) execute(uploadCompletedInfo);
        }

        /// <summary>
        /// Callback for AsyncUploadFile method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void AsyncUploadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancellation and failure both arrive here with e.Error set, which CompletePut turns
            // into the server exception.
            WebClient client = sender as WebClient;

            Exception exc = null;
            
            // parse exception
            if (e != null)
            {
                exc = e.Error;
            }

            CompletePut(client, exc);
        }

        /// <summary>
        /// bCompleted is set even when e is non-null, so it means the upload ended rather than
        /// succeeded.
        /// </summary>
        private void CompletePut(WebClient wc, Exception e)
        {
            lock (locker)
            {
                if (finished)
                    return;
                finished = true;
            }
            CleanUp();


            try
            {

                if (copyForUpload)
                {
                    GalneLor.Common.TempFileHelper.GetInstance().DeleteFile(fileToUpload);
                }
            }
            catch (Exception ee)
            {
                Log.Trace(LogSource, "Could not delete temporary file: " + ee.ToString(), fileToUpload);
            }

            // yes, complete
            bCompleted = true;

            EntryServerInfo uploadCompletedInfo = new EntryServerInfo(this.realPath);

            uploadCompletedInfo.ComEntry = thisCe;
            uploadCompletedInfo.ServerException = ServerException.CreateFromException(e);

            if (wc != null && wc.ResponseHeaders != null)
            {
                int id = 0;
                // A missing or non-numeric X-DOWID leaves DowId unset.
                if (wc.ResponseHeaders[ID_HEADER] != null && Int32.TryParse(wc.ResponseHeaders[ID_HEADER], out id))
                {
                    uploadCompletedInfo.DowId = id;
                }
                uploadCompletedInfo.Hash = wc.ResponseHeaders["ETag"];
            }


            // A known entry id overrides the X-DOWID header, so the server id is used only for
            // entries without one.
            if (uploadCompletedInfo.ComEntry != null && uploadCompletedInfo.ComEntry.id != 0 )
            {
                uploadCompletedInfo.DowId = uploadCompletedInfo.ComEntry.id;
            }

            // event
            if (UploadCompleted != null) UploadCompleted(this, uploadCompletedInfo);

            // call action
            if (execute != null) execute(uploadCompletedInfo);

        }
    }
}
