/*
 * Records one completed move of a file or directory from Source to Destination, so it can later be
 * undone by moving it back or discarded by deleting the destination. Both operations go through
 * the passed IFileSystemService and log failures, returning false instead of throwing.
 */
using GalneLor.Common.Tools;
using GalneLor.Logging;
using System;
using GalneLor.Data;

namespace GalneLor.Wrapper
{
    public class MovedElement
    {
        public string Source { get; internal set;  }
        public string Destination { get; internal set; }
        public bool IsFile { get; internal set; }

        public MovedElement(string source, string destination, bool isFile)
        {
            this.Source = source;
            this.Destination = destination;
            this.IsFile = isFile;
        }

        public bool Rollback(IFileSystemService fileSystemService)
        {
            try
            {
                // Destination and Source are swapped relative to the recorded move, reversing it.
                fileSystemService.MoveSecure(!IsFile, Destination, Source);
                return true;
            } catch (Exception e)
            {
                Log.WriteError(Global.LOG_SOURCE, "Error rolling back move: " + e);
                return false;
            }
        }

        public bool Delete(IFileSystemService fileSystemService)
        {
            try
            {
                // Only the destination copy is removed; Source is not touched.
                fileSystemService.Delete(!IsFile, Destination);
                return true;
            }
            catch (Exception e)
            {
                Log.WriteError(Global.LOG_SOURCE, "Error deleting moved element: " + e);
                return false;
            }
        }


    }
}
