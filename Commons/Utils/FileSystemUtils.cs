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

        /// <summary>
        /// Writes <paramref name="content"/> to a temporary file beside <paramref name="path"/> and
        /// then puts it in place, so a reader in another process sees the old file or the new one,
        /// never a missing or half-written one.
        /// </summary>
        internal static void ReplaceAllText(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + ".tmp";
            File.WriteAllText(temp, content);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
