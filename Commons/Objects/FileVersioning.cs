using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    /// <summary>
    /// Groups the client's file changes into units of work: a file scheduled for deletion is
    /// deleted only at the next commit, so a run that stops half way loses no input. Transactions
    /// may nest; only the outermost commit deletes. A thread taken out of versioning (a snapshot)
    /// deletes nothing.
    /// </summary>
    public class FileVersioning
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(FileVersioning));

        [ThreadStatic]
        private static bool _threadIgnored;

        private readonly object _lock = new object();
        private readonly List<FileInfo> _scheduledForDeletion = new List<FileInfo>();
        private int _depth;

        public static FileVersioning Instance { get; } = new FileVersioning();

        private FileVersioning()
        {
        }

        /// <summary>
        /// Starts a unit of work.
        /// </summary>
        public void BeginTransaction()
        {
            lock (_lock)
            {
                _depth++;
            }
        }

        /// <summary>
        /// Ends the unit of work; when it is the outermost one, the files scheduled for deletion
        /// are deleted now.
        /// </summary>
        public void Commit()
        {
            List<FileInfo> files;
            lock (_lock)
            {
                if (_depth > 0)
                {
                    _depth--;
                }
                if (_depth > 0)
                {
                    return;
                }
                files = new List<FileInfo>(_scheduledForDeletion);
                _scheduledForDeletion.Clear();
            }
            files.ForEach(Delete);
        }

        /// <summary>
        /// Takes the calling thread out of versioning: its deletions are ignored.
        /// </summary>
        public void IgnoreThisThread()
        {
            _threadIgnored = true;
        }

        /// <summary>
        /// Deletes <paramref name="file"/> at the next commit; ignored on a thread taken out of
        /// versioning.
        /// </summary>
        public void ScheduleForDeletion(FileInfo file)
        {
            if (_threadIgnored)
            {
                LOG.DebugFormat("Not deleting {0}: this thread is out of versioning", file.FullName);
                return;
            }
            lock (_lock)
            {
                _scheduledForDeletion.Add(file);
            }
        }

        private static void Delete(FileInfo file)
        {
            try
            {
                file.Delete();
            }
            catch (IOException e)
            {
                LOG.Warn("Unable to delete " + file.FullName + ": " + e.Message);
            }
        }
    }
}
