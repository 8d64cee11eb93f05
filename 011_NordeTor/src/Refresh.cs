using System;
using GalneLor.Common;
using GalneLor.Online;

namespace NordeTor
{
    partial class Refresh : IDisposable
    {
        private DirEntry dir;
        private COnlineConnection conn;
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
            if (chService is IDisposable)
                ((IDisposable)chService).Dispose();
            chService = null;
        }
        #endregion

        /// <summary>
        /// The timeout check comes first and also clears the global F5 time, so one refresh covers
        /// both causes.
        /// </summary>
        public int refreshDirIf()
        {
            if (mustItBeRefreshedBecauseOfTimeOut())
            {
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
            if (0 != (dir.Options & DirEntry.OverlayOption.cCheckedExists) && 0 == (dir.Options & DirEntry.OverlayOption.cDirDeleted))
            {
                DateTime LastRefreshTime = dir.refreshStamp;

                // refreshStamp is compared with the current UTC time, so it must be stored as UTC.
                TimeSpan ts = DateTime.Now.ToUniversalTime() - LastRefreshTime;
                // The root also refreshes its quota every 30 s; contents refresh after 300 s, e.g.
                // a stamp 301 s old triggers both.
                if (conn.IsRoot(dir) && ts.TotalSeconds > 30)
                {
                    chService.GetQuota();
                }

                if (ts.TotalSeconds >= 300)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only entries marked cF5Pressed react to a recorded F5 time; zero means no press.
        /// </summary>
        private bool mustItBeRefreshedBecauseOfF5()
        {
            if (dir != null && 0 != (dir.Options & DirEntry.OverlayOption.cF5Pressed))
            {
                if (COnlineConnection.lastTimeF5Clicked == 0)
                    return false;

                DateTime curTime = (DateTime)ConvertHelper.FromFileTime(COnlineConnection.lastTimeF5Clicked, DateTime.UtcNow);
                DateTime lastTime = dir.refreshStamp;
                TimeSpan ts = curTime - lastTime;
                long seconds = (long)ts.TotalSeconds;
                // A press 1 to 2 s after the last refresh is ignored, which keeps the refresh just
                // done from repeating; otherwise the F5 time is cleared so only one entry per
                // press refreshes.
                if (seconds >= 1 && seconds <= 2)
                {
                    return false;
                }
                COnlineConnection.lastTimeF5Clicked = 0;
                return true;
            }

            return false;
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
