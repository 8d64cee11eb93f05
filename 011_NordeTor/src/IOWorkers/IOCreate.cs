using System;
using GalneLor.Online;

namespace NordeTor.IOWorkers
{
    partial class IOCreate : AIOBase
    {
        /// <summary>
        /// Asks the server about a file only for open and overwrite of a non-directory.
        /// </summary>
        unsafe private int CheckRemoteFile(uint disp, int bDir, GalneLor.Online.DirEntry dir, char* url)
        {
            if (0 == bDir && (disp == MyWorkerClass.FILE_OPEN || disp == MyWorkerClass.FILE_OVERWRITE))
            {
                // and requested creating NOT A DIRECTORY (so it is a file) - then check if this file already exists on server
                if (-1 == dir.path.LastIndexOf('.'))
                    return 0;

                dir.Options |= DirEntry.OverlayOption.cCheckedExists;
                int x = chService.Head(dir, url);
                return x;
            }

            return 0;
        }

        /// <summary>
        /// False for dispositions that need an existing file; true for those that may create one.
        /// </summary>
        private bool CheckOptions(uint disp)
        {
            switch (disp)
            {
                case MyWorkerClass.FILE_OPEN:
                case MyWorkerClass.FILE_OVERWRITE:
                    return false;
            }

            return true;
        }

        public IOCreate(ValueType pars) : base(pars)
        {

        }
    }
}
