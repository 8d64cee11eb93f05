/*
 * Brings a folder's entries in the connection up to date with the server. refreshDirIf decides
 * whether a refresh is due: 300 seconds after the last one, or after an F5 press recorded on the
 * connection. refreshDir reads the listing, merges it into the entries and drops those the server
 * no longer lists. The instance owns a CommunicationHelper that Dispose releases, so callers wrap
 * it in a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalneLor.Common;
using GalneLor.Common.Tools;
using GalneLor.Online;

namespace NordeTor
{
    partial class Refresh : IDisposable
    {
        private DirEntry dir;
        private COnlineConnection conn;
        /// <summary>
        /// When true, F5 presses never trigger a refresh from refreshDirIf.
        /// </summary>
        private bool bIgnoreF5;
        private CommunicationHelper chService;

        public Refresh(COnlineConnection conn, ICommunicationService service, DirEntry dir, bool bIgnoreF5)
        {
            this.conn = conn;
            this.dir = dir;
            this.bIgnoreF5 = bIgnoreF5;
            this.chService = new CommunicationHelper(conn, service);
        }

        #region IDisposable Support
        private void PutAway()
        {
            // The helper is disposed only if it implements IDisposable, and the field is cleared
            // so a second Dispose does nothing.
            if (chService is IDisposable)
                ((IDisposable)chService).Dispose();
            chService = null;
        }
        #endregion

        public int refreshDirIf()
        {
            if (mustItBeRefreshedBecauseOfTimeOut())
            {
                // A timeout refresh also clears the recorded F5 click, so the same press does not
                // cause a second refresh.
                COnlineConnection.lastTimeF5Clicked = 0;
                return refreshDir(false);
            }
            else if (!bIgnoreF5 && mustItBeRefreshedBecauseOfF5())
            {
                return refreshDir(true);
            }
            return MyWorkerClass.STATUS_SUCCESS;
        }

        public bool mustItBeRefreshedBecauseOfTimeOut()
        {
            // Only folders that were already listed and are not deleted on the server can time
            // out.
            if (0 != (dir.Options & DirEntry.OverlayOption.cCheckedExists) && 0 == (dir.Options & DirEntry.OverlayOption.cDirDeleted))
            {
                DateTime LastRefreshTime = dir.refreshStamp;

                TimeSpan ts = DateTime.Now.ToUniversalTime() - LastRefreshTime;
                // For the root, the quota is also fetched once more than 30 seconds have passed,
                // whether or not the listing is due.
                if (conn.IsRoot(dir) && ts.TotalSeconds > 30)
                {
                    chService.GetQuota();
                }

                // A refresh 299 seconds ago is not due yet; one 300 seconds ago is.
                if (ts.TotalSeconds >= 300)
                {
                    return true;
                }
            }

            return false;
        }

        private bool mustItBeRefreshedBecauseOfF5()
        {
            if (dir != null && 0 != (dir.Options & DirEntry.OverlayOption.cF5Pressed))
            {
                // With no click recorded, F5 causes no refresh.
                if (COnlineConnection.lastTimeF5Clicked == 0)
                    return false;

                DateTime curTime = ConvertHelper.FromFileTime(COnlineConnection.lastTimeF5Clicked, DateTime.UtcNow);
                DateTime lastTime = dir.refreshStamp;
                TimeSpan ts = curTime - lastTime;
                long seconds = (long)ts.TotalSeconds;
                // The seconds are truncated, so a click 1.0 to 2.99 seconds after the last refresh
                // counts as already served. A click under one second or three seconds or more away
                // triggers a refresh and clears the click.
                if (seconds >= 1 && seconds <= 2)
                {
                    return false;
                }
                COnlineConnection.lastTimeF5Clicked = 0;
                return true;
            }

            return false;
        }


        /// <summary>
        /// Reads the folder's listing from the server into the connection's entries: new ones are
        /// added, known ones take the server's values unless they are written here, and those
        /// gone from the server are dropped unless new here or open.
        /// </summary>
        public int refreshDir(bool bF5)
        {
            var list = new List<ComEntry>();
            // A failed listing leaves the entries unchanged and returns the error.
            int x = chService.Dir(dir, list);
            if (x != MyWorkerClass.STATUS_SUCCESS)
                return x;

            // The listing names entries by their local path below the connection's folder, in the
            // form the path converter gives it.
            var local = new OfflinePathConverter(Path.Combine(conn.startPath, conn.GetPathExtension()), conn.rootUrl);
            var converter = new OfflinePathConverter(local.GetPathFromUrl(conn.rootUrl), conn.rootUrl);
            var seen = new HashSet<string>();
            foreach (ComEntry ce in list)
            {
                // The listed url holds a local path; it is turned into a server URL before the
                // drive path is taken from it.
                ce.url = converter.GetUrlFromPath(ce.url);
                string childPath = conn.GetPathFromUrl(ce.url);
                // The listing includes the folder itself, and only its id is taken from it.
                if (childPath.TrimEnd('\\') == dir.path.TrimEnd('\\'))
                {
                    dir.id = ce.id;
                    continue;
                }
                DirEntry child = conn.FindDirEntryByName(childPath);
                // Entries with local changes or a nonzero dref keep their own values. Every listed
                // entry still gets the server change time, this parent and cCheckedExists.
                if (child == null)
                {
                    child = conn.CreateDirEntry(ce, childPath);
                }
                else if (0 == (child.Options & (DirEntry.OverlayOption.cFlaggedDirty | DirEntry.OverlayOption.cFlaggedAdded)) && child.dref == 0)
                {
                    child.id = ce.id;
                    child.hash = ce.hash;
                    child.fileSize = child.ServerEndOfFile = ce.fileSize;
                    child.changeDate = ce.changeDate;
                    child.creationDate = ce.creationDate;
                }
                child.serverChangeTime = ce.changeDate;
                child.parent = dir;
                child.Options |= DirEntry.OverlayOption.cCheckedExists;
                seen.Add(childPath);
            }

            // Entries the listing no longer contains are removed unless they are new or changed
            // locally or still in use. ToList copies the children first, so the deletions do not
            // disturb the enumeration.
            foreach (DirEntry gone in conn.GetChildren(dir).Where(e => !seen.Contains(e.path)
                && 0 == (e.Options & (DirEntry.OverlayOption.cFlaggedAdded | DirEntry.OverlayOption.cFlaggedDirty)) && e.UseCount == 0).ToList())
            {
                conn.DeleteDirEntry(gone);
            }

            // The stamp is in UTC, matching the UTC times that the timeout and F5 checks compare
            // it against.
            dir.refreshStamp = DateTime.UtcNow;
            dir.Options |= DirEntry.OverlayOption.cCheckedExists;
            return MyWorkerClass.STATUS_SUCCESS;
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                PutAway();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
