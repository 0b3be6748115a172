using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Small file and folder helpers.
    /// </summary>
    public static class FileSystemUtils
    {
        /// <summary>
        /// Total size in bytes of the files in <paramref name="dir"/> and its sub-folders; 0 when
        /// the folder does not exist.
        /// </summary>
        public static long FolderSize(DirectoryInfo dir)
        {
            if (!dir.Exists)
            {
                return 0;
            }
            return dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }

        /// <summary>
        /// The first line of the file (its whole content for the one-line files the client
        /// writes), or null when the file is empty.
        /// </summary>
        public static string ReadLine(string path)
        {
            return File.ReadLines(path).FirstOrDefault();
        }
    }
}
