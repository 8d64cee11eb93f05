using System;

namespace GalneLor.Common.ServerData
{
    /// <summary>
    /// Vesionship of a file of v3
    /// </summary>
    public class FileVersion
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FileVersion()
        {

        }

        /// <summary>
        /// Version id of the file
        /// </summary>
        public string VersionName { get; set; }

        /// <summary>
        /// Email adress of the creator of the file version
        /// </summary>
        public string Creator { get; set; }

        /// <summary>
        /// Custom label
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// URL of the successor version
        /// </summary>
        public string SuccessorHref { get; set; }

        /// <summary>
        /// Label of the version with extension
        /// </summary>
        public string FileName
        {
            // The name is the Label, an underscore and the last URL segment; Label "1.2" with url
            // ".../docs/a.pdf" gives "1.2_a.pdf". With no ComEntry the result is an empty string.
            get
            {
                if(this.ComEntry != null)
                {
                    string baseName = this.ComEntry.url;
                    return this.Label + "_" + baseName.Substring(baseName.LastIndexOf("/") + 1);
                }

                return "";
            }
        }

        /// <summary>
        /// Complete file information 
        /// </summary>
        public ComEntry ComEntry { get; set; }


        /// <summary>
        /// Filesize in byte
        /// </summary>
        public long FileSize
        {
            // A version that has no ComEntry reports size 0 and a null ChangeDate, not an error.
            get { return (this.ComEntry != null) ? this.ComEntry.fileSize : 0; }
        }

        /// <summary>
        /// Time of last change to file
        /// </summary>
        public DateTime? ChangeDate
        {
            get { return (this.ComEntry != null) ? (DateTime?)this.ComEntry.changeDate : null; }
        }
    }
}
