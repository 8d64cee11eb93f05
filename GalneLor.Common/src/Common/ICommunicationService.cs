using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using GalneLor.Common;
using GalneLor.Common.ServerData;


namespace GalneLor.Common
{
    /// <summary>
    /// Service containing all communication methods and communication information to provide webdav and the extension 
    /// in one interface
    /// </summary>
    public interface ICommunicationService
    {
        /// <summary>
        /// indicates which part of the application invokes the communication service
        /// </summary>
        String LogSource { get; set; }

        //from old web_dav
        String ConnectionSource { get; set; }

        /// <summary>
        /// container that hols the connection data
        /// </summary>
        ConnectionInfo connInfo { get; set; }

        /// <summary>
        /// indicates whether the extension is responsible for this communication
        /// </summary>
        Boolean UseExtension { get; set; }

        /// <summary>
        /// Time of the last quota fetch, which lets callers decide if cached QuotaInfo has gone
        /// stale.
        /// </summary>
        DateTime QuotaTimestamp { get; }

        /// <summary>
        /// simulates the dir unix command
        /// </summary>
        /// <param name="offline"> dir only local</param>
        /// <param name="path">relative path to the folder</param>
        /// <param name="resultList">list containing the represantations of the directory</param>
        Result Dir(ComEntry ce, List<ComEntry> resultList , Boolean offline = false, int depth = 1);

        /// <summary>
        /// updates the informations about the entries of the list
        /// </summary>
        /// <param name="resultList">The entries that shall be refreshed</param>
        Result Refresh(List<ComEntry> resultList, bool bFetchCRC = false);

        /// <summary>
        /// Simulates the mkdir unix command
        /// </summary>
        /// <param name="path">The path to the directory</param>
        Result MkDir(ComEntry ce);

        /// <summary>
        /// moves a file from source to destination an 
        /// </summary>
        Result Move(ComEntry source, ComEntry destination);

        /// <summary>
        /// Deletes a given file
        /// </summary>
        /// <param name="path">the path of the file to delete</param>
        /// <returns>The result of the delete</returns>
        Result Delete(ComEntry ce);

        /// <summary>
        /// Uploads a file to the specified relative uri.
        /// If flag is true, the upload will be queued in the WebClients download/upload queue and the
        /// methode returns immediately. Otherwise the upload will be made by the calling thread or task.
        /// </summary>
        /// <param name="s">The file to upload</param>
        /// <param name="path">the detsination path of the file</param>
        /// <param name="overwrite">should older existing versions be overwritten</param>
        /// <param name="execute">function to execute, after the file is uploaded uccessfully</param>
        /// <param name="async">if set to true the the uoload should be made asynchronously otherwise synchronously</param>
        /// <param name="copyForUpload">indicates whether or not the file should be copied before uploading it.</param>
        ///<param name="skipProppatch">Skips the property patch for the file upload by setting the optional header Create-Only</param>
        Result Upload(ComEntry ce, String filePath, Action<EntryServerInfo> execute, bool async, Boolean copyForUpload, bool skipProppatch);

        /// <summary>
        /// Downloads a file - Synchronous only
        /// </summary>
        /// <param name="path">the path to the file</param>
        /// <param name="execute">function to execute if the forlder is downloaded</param>
        /// <param name="progressCanged">Delegate for download progress changed</param>
        Result Download(ComEntry ce, String filePath, Action<EntryServerInfo> execute, Action<DownloadProgressChangedEventArgs> progressChanged = null);

        /// <summary>
        /// Downloads a file to the into the stream - Synchronous only
        /// </summary>
        /// <param name="range">Data range to download</param>
        /// <param name="stream">Stream to write to</param>
        /// <param name="path">path to file locally</param>
        /// <returns>The result of the download</returns>
        Result Download(ComEntry ce, Range range, ref Stream stream);
       
        /// <summary>
        /// Locks the remote resource meaning other users cannot edit the resource while the lock is active
        /// and the lock can only be removed by the user that issued the lock or an adminstrator
        /// </summary>
        /// <param name="path">the path of the resource</param>
        Result Lock(ComEntry ce);

        /// <summary>
        /// Unlocks a locked file. If the file is not locked the function will return false
        /// </summary>
        /// <param name="path">the path of the file</param>
        Result Unlock(ComEntry ce);

        /// <summary>
        /// Checks if a resource at the specified uri exists
        /// </summary>
        /// <param name="path">The path to the resource. Is allowed to reference a folder</param>
        Result Exists(ComEntry ce);

        /// <summary>
        /// Checks in a file on the server
        /// </summary>
        /// <param name="path">the path of the file</param>
        Result CheckIn(ComEntry ce);

        /// <summary>
        /// Checks out a file from the server store
        /// </summary>
        /// <param name="path">the path to the file</param>
        Result CheckOut(ComEntry ce);

        /// <summary>
        /// Reverts checkout for the given file
        /// </summary>
        /// <param name="path">the path to the file</param>
        Result UnCheckOut(ComEntry ce);

        /// <summary>
        /// Returns the options available for the specified resource
        /// </summary>
        /// <param name="path">The path to the resource</param>
        Result GetOptions(ComEntry ce, ref ComEntryOptions[] options);

        /// <summary>
        /// Sets read-write properties for the specified resource
        /// </summary>
        /// <param name="path">The path of the resource</param>
        Result SetProperties(ComEntry ce);

        /// <summary>
        /// Restores the latest version of the file
        /// </summary>
        /// <param name="path">The path of the file</param>
        /// <param name="crc">A hash of the content of the latest version</param>
        Result Restore(ComEntry ce);

        /// <summary>
        /// Simualtes the server report feature. It retrieves all information about the available versions of a file
        /// </summary>
        /// <param name="path">Path of a file</param>
        /// <param name="resultList">list containing the file versions</param>
        Result Report(ComEntry ce, ref List<FileVersion> resultList);

        /// <summary>
        /// Results are delivered through the callback together with the Result and the QuotaInfo.
        /// </summary>
        Result GetQuota(Action<Result, QuotaInfo> execute);

        /// <summary>
        /// Version 3. Retrieves information about the resource.
        /// </summary>
        /// <param name="path">Path of the resource</param>
        /// <returns></returns>
        Result GetInfo(ComEntry ce);

        /// <summary>
        /// Version 3. Returns link to the resource.
        /// </summary>
        /// <param name="path">Path to the resource</param>
        /// <returns>Address to open resource in browser</returns>
        Result GetPath(ComEntry ce);




        /// <summary>
        /// Version 3. Returns invitation link.
        /// </summary>
        /// <param name="path">Path to the resource</param>
        /// <returns>Link</returns>
        Result GetShareInfo(ComEntry ce);

        /// <summary>
        /// Invites users to the resource
        /// </summary>
        /// <param name="path">Path to the resource</param>
        Result Share(ComEntry ce, string password, DateTime? expirationDate);

        /// <summary>
        /// Version 3. Gets or creates drop point
        /// </summary>
        /// <param name="path">Folder on which the drop point is to be created</param>
        /// <returns>True if success</returns>
        Result GetOrCreateDroppoint(ComEntry ce);

        /// <summary>
        /// Version 3. Updates drop point
        /// </summary>
        /// <param name="path">Path of the drop point</param>
        /// <param name="name">New name</param>
        /// <param name="sendEmail">Should an email be send to all invited people</param>
        /// <returns>True if success</returns>
        Result UpdateDroppoint(long droppointId, string name, bool sendEmail);

        /// <summary>
        /// Version 3. Deletes a drop point
        /// </summary>
        /// <param name="id">Path of the drop point</param>
        /// <returns>True if success</returns>
        Result DeleteDroppoint(long id);


        /// <summary>
        /// Raised with the file path and the owner of the lock when an operation runs into a locked
        /// file.
        /// </summary>
        event FileLockedEventHandler FileLocked;
        string GetWebClientUpgradeUri();
        string GetWebClientInviteUri(long id);
        string GetWebClientVersionHistoryUri(long id);
        string GetWebclientOpenFolderUri(long id);
    }


    /// <summary>
    /// simple delegate for an event to notify about locked file
    /// </summary>
    /// <param name="file">the path of the locked file</param>
    /// <param name="owner">the owner of the lock</param>
    public delegate void FileLockedEventHandler(Object sender, String file, String owner);
}
