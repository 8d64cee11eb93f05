using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GalneLor.Common.Tools;
using GalneLor.Logging;

namespace GalneLor.Common
{
    public class TempFileHelper
    {
        #region Variables declaration

        private static TempFileHelper _tempFileHelper = new TempFileHelper(new FileSystemService());
        private static readonly string onlineTMPDirectory = "DOW_OnlineCache";

        private readonly IFileSystemService _fileSystemService;

        #endregion

        #region Constructor

        public TempFileHelper(IFileSystemService fileSystemService)
        {
            _fileSystemService = fileSystemService;
        }

        #endregion

        #region TempFileHelper methods

        public static TempFileHelper GetInstance()
        {
            return _tempFileHelper;
        }

        public static String GetRandomNumber(int length)
        {
            if(length <= 0)
            {
                return "";
            }

            string chars = "";

            Random random = new Random();

            for(int i = 1; i <= length; i++)
            {
                chars += random.Next(1, 9);
            }

            return chars;
        }


        public string GetTempPath()
        {
            return Path.GetTempPath() + Guid.NewGuid().ToString() + ".dow";
        }

        public static string GetTempOnlineCachePath()
        {
            return Path.Combine(Path.GetTempPath(), onlineTMPDirectory);
        }

        #endregion

        #region Delete

        public void CleanTempDirectory()
        {
            DeleteDowFiles();
            DeleteTempFiles();
        }

        public void DeleteTempFiles()
        {
            DeleteTempFilesInPath(Path.GetTempPath());
            DeleteTempFilesInPath(Path.Combine(Path.GetTempPath(), onlineTMPDirectory));
        }

        public void DeleteTempFilesInPath(string path)
        {
            if(Directory.Exists(path))
            {
                var reg = new Regex(@"^DOW{1}([0-9A-F]{2,4}?).tmp$");
                var files = _fileSystemService.GetFiles(path, "*.tmp").Where(pathString => reg.IsMatch(Path.GetFileName(pathString))).ToList();
                foreach(string f in files)
                {
                    try
                    {
                        DeleteFile(f);
                    }
                    catch
                    {
                        //I retry another time
                    }
                }
            }
        }


        public void DeleteDowFiles()
        {
            DeleteDowFilesInPath(Path.GetTempPath());
            DeleteDowFilesInPath(Path.Combine(Path.GetTempPath(), onlineTMPDirectory));
        }

        public void DeleteDowFilesInPath(string path)
        {
            if(Directory.Exists(path))
            {
                var reg = new Regex(@"^[{(]?[0-9a-fA-F]{8}[-]?([0-9a-fA-F]{4}[-]?){3}[0-9a-fA-F]{12}[)}]?.dow$");
                var files = _fileSystemService.GetFiles(path, "*.dow").Where(pathString => reg.IsMatch(Path.GetFileName(pathString))).ToList();
                foreach(string f in files)
                {
                    try
                    {
                        DeleteFile(f);
                    }
                    catch
                    {
                        //I retry another time
                    }
                }
            }
        }

        #endregion

        #region Exists & CopyFile & MoveFile

        public bool Exists(string src)
        {
            return _fileSystemService.ExistsFile(src);
        }

        public bool CopyFile(string src, string dest)
        {
            if (!Exists(src))
                return false;
            

            DeleteFile(dest);

            _fileSystemService.CopyFile(src, dest);

            return true;
        }

        public bool MoveFile(string src, string dest)
        {
            if (!Exists(src))
                return false;

            try
            {
                DeleteFile(dest);
                _fileSystemService.Move(false, src, dest);
            }
            catch (Exception e)
            {
                Log.WriteError("TempFileHelper", "Move src=" + src + " dest=" + dest + " " + e);
                return false;
            }

            return true;
        }

        #endregion

        #region DeleteFile

        public void DeleteFile(String path)
        {
            if(!Exists(path))
                return;
            _fileSystemService.DeleteFile(path, false);
        }

        #endregion
    }
}
