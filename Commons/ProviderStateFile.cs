using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Security;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    /// <summary>
    /// The file where a provider keeps what it needs between runs. A missing file is an empty
    /// state (a first run).
    /// </summary>
    public class ProviderStateFile
    {
        private readonly FileInfo _file;

        public ProviderStateFile(FileInfo file)
        {
            _file = file;
        }

        /// <summary>
        /// Replaces the state with <paramref name="content"/> and records the file's hash, so that
        /// the next run accepts it.
        /// </summary>
        public void WriteToFile(string content)
        {
            FileSystemUtils.ReplaceAllText(_file.FullName, content);
            HashStore.Instance.UpdateHash(_file.FullName);
        }
    }
}
