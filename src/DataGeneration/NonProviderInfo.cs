/*
 * Describes one set of files outside the providers: a folder path plus a file-name search pattern,
 * with optional lock callbacks. GetFiles lists matching files, and SetMutex and ReleaseMutex run
 * the callbacks if they are set. FileEncrypted is worked out again on every read from the folder's
 * own name. Every member swallows its exceptions, so a failure shows up only as null, false or a
 * skipped callback.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace IXVEVO.TouchpointAnalyticsClient.API.DataGeneration
{
    class NonProviderInfo
    {
        public NonProviderInfo()
        {
            SetMutexFunction   = null;
            ReleaseMutexFunction = null;
        }

        public String FolderPath { get; set; }
        public String FileName { get; set; }

        public MutexFunction SetMutexFunction { get; set; }
        public MutexFunction ReleaseMutexFunction { get; set; }

        public Boolean FileEncrypted
        {
            get { return GetDecryptionRequired(FolderPath); }
        }

        public IEnumerable<string> GetFiles()
        {
            try
            {
                // FileName is a search pattern and may hold wildcards. If this call throws, the
                // method returns null instead, so callers must check for null before iterating.
                return Directory.EnumerateFiles(FolderPath, FileName);
            }
            catch { }

            return null;
        }

        public void SetMutex()
        {
            try
            {
                // The callbacks are optional. An exception thrown by a callback is dropped, so the
                // caller cannot tell that taking or releasing the lock failed.
                if (null != SetMutexFunction)
                {
                    SetMutexFunction();
                }
            }
            catch { }
        }

        public void ReleaseMutex()
        {
            try
            {
                if (null != ReleaseMutexFunction)
                {
                    ReleaseMutexFunction();
                }
            }
            catch { }
        }


        private bool GetDecryptionRequired(String folderPath)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(folderPath);
                if (null != di && di.Exists)
                {
                    // The name is trimmed and upper-cased before comparing, so "history " or
                    // "Monitor-History" both return true.
                    String finalName = di.Name.Trim();
                    if (finalName.Trim().ToUpper().Equals("MONITOR-HISTORY"))
                    {
                        return true;
                    }
                    if (finalName.Trim().ToUpper().Equals("HISTORY"))
                    {
                        return true;
                    }
                }
            }
            catch { }
            // Also reached when the path is null or invalid, because the DirectoryInfo exception
            // is caught, and when the folder does not exist.
            return false;
        }
    }
}
