namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    using log4net;
    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// To avoid uploading enormous volumes of data during boot time (and therefore block the next login of the user on the next reboot) while emulating the historical
    /// ETL volume-based folder classification by filling up the folders to a hard size limit, this class handles the size of the backlogs, and where it applies shrinks
    /// them to their size limit
    /// </summary>
    internal class FolderSizeManager
    {
        private long _maxSize;

        private const int OFFSET = 0;
        private DirectoryInfo _folder;

        #region Utility methods
        /// <summary>
        /// Only the top-level files are summed; subfolders are not included. On any error the
        /// method returns the size counted so far, which may be 0.
        /// </summary>
        public static long CalculateFolderSize(string folder)
        {
            long size = 0;

            // Checking whether the folder exists
            try
            {
                if (!Directory.Exists(folder))
                {
                    return size;
                }

                // Add file sizes
                foreach (var file in Directory.GetFiles(folder))
                {
                    // Check if the file still exists
                    if (File.Exists(file))
                    {
                        var fileInfo = new FileInfo(file);
                        size += fileInfo.Length;
                    }
                }
            }
            catch (Exception)
            {
                // Something wrong happened, keep 0 and move on
            }

            return size;
        }
        #endregion


        private static readonly ILog LOG = LogManager.GetLogger(typeof(FolderSizeManager));


        #region ctor
        public FolderSizeManager(DirectoryInfo folder, float maxSize)
        {
            this._folder = folder;
            // Ceiling rounds partial bytes up. For example, 0.5 MB becomes 524288 bytes.
            this._maxSize = this.MegabytesToBytes(maxSize);

            LOG.DebugFormat("Initializing size manager for folder {0} with capacity {1}kb", folder.FullName, this._maxSize / 1024);
            // This runs in the constructor, so any excess is removed before the first MakeRoomFor
            // call.
            this.ShrinkIfNeeded();
        }
        #endregion


        /// <summary>
        /// Given a file to store, will tell if there's enough space on the folder to store that file with regard to the maximum size allowed. If not, it deletes until
        /// there is really space for a new file
        /// </summary>
        public void MakeRoomFor(FileInfo file)
        {

            long currentSize = this.CalculateCurrentSize();

            LOG.DebugFormat("Making room if needed for a {0}kb file. Current capacity: {1}kb/{2}kb", file.Length / 1024, currentSize / 1024, this._maxSize / 1024);

            // This is the number of bytes missing once the free space is used. For example, with a
            // 100 MB limit, 95 MB already used and a 10 MB file, it is 5 MB.
            long needExtra = file.Length - (this._maxSize - currentSize);

            // When the file exactly fills the remaining space, needExtra is 0 and one old file is
            // still deleted.
            if (needExtra < 0)
            {
                return;
            }

            LOG.DebugFormat("Need an extra {0}kb", needExtra / 1024);

            // Oldest files are deleted first, by creation time, until enough space is freed. If
            // the incoming file alone is larger than the limit, every file is deleted.
            foreach (var f in this.ContainedFiles())
            {
                LOG.InfoFormat("Deleting a {0}kb file from {1:dd/MM/yy H:mm:ss} to make room for the new one", f.Length / 1024, f.CreationTime);
                needExtra -= f.Length;
                f.Delete();

                if (needExtra < 0)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Simple conversion utiity method that converts megabytes to bytes
        /// </summary>
        private long MegabytesToBytes(float megabytes)
        {
            return (long)Math.Ceiling(megabytes * 1024 * 1024);
        }

        /// <summary>
        /// Calculates the current size of the folder managed by this instance
        /// </summary>
        private long CalculateCurrentSize()
        {
            return FolderSizeManager.CalculateFolderSize(this._folder.FullName);
        }

        /// <summary>
        /// Gets all the files contained in this folder, sorted by date
        /// </summary>
        private FileInfo[] ContainedFiles(bool newerFirst = false)
        {
            // Ordering is by creation time, not by name. A copied file gets a new creation time,
            // while a moved file usually keeps the one it already had.
            FileInfo[] files = this._folder.GetFiles().OrderBy(p => p.CreationTime).ToArray();

            if (newerFirst)
            {
                files = files.Reverse().ToArray();
            }

            return files;
        }

        /// <summary>
        /// Shrinks the folder to its folder size
        /// </summary>
        private void ShrinkIfNeeded()
        {
            long needExtra = this.CalculateCurrentSize() - this._maxSize;

            if (needExtra < 0)
            {
                return;
            }

            LOG.WarnFormat("Directory is above current maximum capacity by {0}kb, shrinking it", needExtra / 1024);

            foreach (var f in this.ContainedFiles())
            {
                LOG.InfoFormat("Deleting a {0}kb file from {1:dd/MM/yy H:mm:ss} to be under the limit of {2}kb", f.Length / 1024, f.CreationTime, this._maxSize / 1024);

                // The check comes before the delete, so deleting stops once the folder is at least
                // one byte under the limit.
                if (needExtra < 0)
                {
                    break;
                }

                needExtra -= f.Length;
                f.Delete();
            }
        }
    }
}
